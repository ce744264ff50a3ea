/*
 * Registers the creature rules table, keeps one rule index built from its rows, and patches
 * character health and incoming damage so that index takes effect. Init registers the table and
 * builds the index, then rebuilds it each time the table raises Changed. The Harmony patches and
 * EliteChance all read the shared static _index, which is swapped for a new one rather than
 * edited. A SetupMaxHealth prefix and postfix pass a flag between them so that a mob at full
 * health stays full when its maximum moves. A ledger entry unsubscribes, disposes the table and
 * puts the empty index back.
 */
using System;
using HarmonyLib;
using CyriBex.Core;
using UnityEngine;

namespace CyriBex.Creatures;

/// <summary>Per creature damage and health, and elite chance per creature or per biome.</summary>
public static class CreatureTable
{
    /// <summary>
    /// Null when registration threw or after the ledger cleanup has run, and Build treats null as
    /// an empty index.
    /// </summary>
    private static BulkTable<CreatureRow> _table;
    private static Harmony _harmony;

    /// <summary>The live rules, rebuilt only when the table changes.</summary>
    private static CreatureRuleIndex _index = CreatureRuleIndex.Empty;

    public static void Init()
    {
        try
        {
            // If this throws, the table stays unused but the patches below are still applied, and
            // with the empty index every patch falls back to factor 1 or no change.
            _table = BulkTables.Register<CreatureRow>("creatures", CreatureTableRules.Name,
                CreatureTableRules.Read, new BulkTableBounds(262144, 512, 65536, 6), null);
            // The index is built before subscribing, so the first Changed has the rules already in
            // force to compare against.
            _index = Build();
            _table.Changed += Changed;
        }
        catch (Exception error)
        {
            MwLog.WarnOnce("creatures rule table",
                "The creature rules table is not in use: " + error.Message);
        }

        _harmony = new Harmony("miteren.cyribex.creatures.rules");
        _harmony.PatchAll(typeof(Patches));
        LedgerTrack.Patch(_harmony, "creatures rule table");
        // Cleanup unsubscribes before Dispose, so no Changed can reach a disposed table, then
        // drops the index so the patches go neutral.
        Ledger.Add("creatures rule table state", () =>
        {
            if (_table != null)
            {
                _table.Changed -= Changed;
                _table.Dispose();
                _table = null;
            }
            _index = CreatureRuleIndex.Empty;
            _harmony = null;
        });
    }

    /// <summary>A preset's elite chance, a row's overrides it.</summary>
    internal static float EliteChance(float preset, bool presetOff, int prefab, int biome)
    {
        // An index with no rules gives None, whose Chance of -1 leaves the preset chance in
        // charge.
        var ruleUsed = _index.Count == 0 ? CreatureRule.None : _index.For(prefab, biome);
        return CreatureTableRules.EliteChance(preset, presetOff, ruleUsed);
    }

    private static CreatureRuleIndex Build()
    {
        // Rows are keyed by the stable hash of the prefab name, and the patches look rules up by
        // ZDO.GetPrefab, so both sides have to use this same hash.
        return _table == null ? CreatureRuleIndex.Empty : CreatureRuleIndex.Build(_table.Rows,
            name => name.GetStableHashCode());
    }

    /// <summary>Rebuilds the rules and refits the owned mobs whose health factor changed.</summary>
    private static void Changed()
    {
        // The previous index is kept so that each mob's old and new health factors can be
        // compared.
        var before = _index;
        _index = Build();
        // If neither the old nor the new rules change any health, no maximum has moved and the
        // walk over characters is skipped.
        if (!before.AnyHealth && !_index.AnyHealth)
        {
            return;
        }
        // Walk the mobs once and skip the ones no rule touches.
        foreach (var character in Character.GetAllCharacters())
        {
            // Only non-player characters whose valid network view this client owns are considered.
            if (character == null || character.IsPlayer() || character.m_nview == null ||
                !character.m_nview.IsValid() || !character.m_nview.IsOwner())
            {
                continue;
            }
            var owned = character.m_nview.GetZDO();
            var creature = owned.GetPrefab();
            var old = before.Health(creature);
            // For example, a Troll row going from 150 to 200 gives an old factor of 1.5 and a new
            // one of 2.0, so that troll is refitted, while a mob at 1 both times is skipped.
            var relevant = old != _index.Health(creature);
            if (relevant)
            {
                Elites.Refit(character);
            }
        }
    }

    /// <summary>The index, unless it is off or this mob is not one to change.</summary>
    private static float HealthFactor(Character character)
    {
        // Players, a closed session or an index with no health rule all give 1, which the patches
        // read as no change.
        if (!_index.AnyHealth || character == null || character.IsPlayer() || !CreatureSession.Allowed)
        {
            return 1f;
        }
        // A missing or invalid network view also ends in 1.
        var zdo = character.m_nview != null && character.m_nview.IsValid()
            ? character.m_nview.GetZDO() : null;
        return zdo == null ? 1f : _index.Health(zdo.GetPrefab());
    }

    /// <summary>Scales a hit by the damage row of its attacker's prefab.</summary>
    private static void ScaleDamage(HitData hit)
    {
        // Hits with no attacker, no ZDOMan or no damage rules pass through unscaled.
        if (!_index.AnyDamage || hit == null || hit.m_attacker == ZDOID.None ||
            ZDOMan.instance == null || !CreatureSession.Allowed)
        {
            return;
        }
        var attacker = ZDOMan.instance.GetZDO(hit.m_attacker);
        if (attacker == null)
        {
            return;
        }
        // Example: a damage row of 150 gives 1.5 and the hit's damage is multiplied by it, while a
        // factor of exactly 1 leaves the hit untouched.
        var factor = _index.Damage(attacker.GetPrefab());
        if (factor != 1f)
        {
            hit.m_damage.Modify(factor);
        }
    }

    private static class Patches
    {
        [HarmonyPatch(typeof(Character), nameof(Character.GetMaxHealthBase))]
        [HarmonyPostfix]
        private static void BaseHealth(Character __instance, ref float __result)
        {
            // The factor scales the base maximum the game computed; for example, base 300 with a
            // health row of 50 becomes 150.
            var factor = HealthFactor(__instance);
            if (factor != 1f)
            {
                __result *= factor;
            }
        }

        /// <summary>A mob at full health stays at full health when its maximum changes.</summary>
        [HarmonyPatch(typeof(Character), nameof(Character.SetupMaxHealth))]
        [HarmonyPrefix, HarmonyPriority(Priority.First)]
        private static void BeforeMaxHealth(Character __instance, out bool __state)
        {
            // The factor is tested first, and a value other than 1 means the view was valid, so
            // IsOwner is never reached on a missing view; the flag is true only for an owned mob
            // already at full health.
            __state = HealthFactor(__instance) != 1f && __instance.m_nview.IsOwner() &&
                      __instance.GetHealth() >= __instance.GetMaxHealth();
        }

        [HarmonyPatch(typeof(Character), nameof(Character.SetupMaxHealth))]
        [HarmonyPostfix, HarmonyPriority(Priority.Last)]
        private static void AfterMaxHealth(Character __instance, bool __state)
        {
            if (!__state)
            {
                return;
            }
            // Example: a mob full at 300 whose maximum rises to 450 is raised to 450, while a
            // maximum that falls leaves health already at or above it, so nothing is written.
            var ceiling = __instance.GetMaxHealth();
            if (__instance.GetHealth() >= ceiling)
            {
                return;
            }
            // Both the synced ZDO health and the local m_lastHealth are set to the new maximum.
            __instance.m_nview.GetZDO().Set(ZDOVars.s_health, ceiling);
            __instance.m_lastHealth = ceiling;
        }

        /// <summary>
        /// Prefixes, so each hit is scaled before the game's RPC_Damage applies it.
        /// </summary>
        [HarmonyPatch(typeof(Character), nameof(Character.RPC_Damage)), HarmonyPrefix]
        private static void CharacterDamage(HitData hit) => ScaleDamage(hit);

        [HarmonyPatch(typeof(WearNTear), nameof(WearNTear.RPC_Damage)), HarmonyPrefix]
        private static void PieceDamage(HitData hit) => ScaleDamage(hit);

        [HarmonyPatch(typeof(Destructible), nameof(Destructible.RPC_Damage)), HarmonyPrefix]
        private static void DestructibleDamage(HitData hit) => ScaleDamage(hit);
    }
}
