/*
 * Gives a boss one extra loot set for each additional player near it when it dies, through two
 * Harmony postfixes. On CharacterDrop.OnDeath the boss owner drops the extra sets as items at the
 * boss's center. On Ragdoll.SaveLootList the ragdoll owner appends them to the loot stored on the
 * ragdoll's ZDO. Both paths count players with PlayersInRange, turn that count into a set count
 * with BossLootRules, and build each set with ExtraDropList. Init must run first, because Enabled
 * stays false while the setting is null.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using CyriBex.Core;
using UnityEngine;

namespace CyriBex.Creatures
{
    public static class BossLoot
    {
        /// <summary>
        /// Null until Init runs, and null again after the ledger callback clears it; Enabled treats
        /// null as off.
        /// </summary>
        private static Setting<bool> _everyPlayer;
        private static Harmony _harmony;

        public static bool Enabled => CreatureSession.Allowed && _everyPlayer?.Value == true;

        public static void Init(SettingsPage page)
        {
            _everyPlayer = page.Toggle("boss_loot_every_player", "Boss loot for every player", true);
            _harmony = new Harmony("miteren.cyribex.creatures.bossloot");
            _harmony.PatchAll(typeof(Patches));
            LedgerTrack.Patch(_harmony, "creatures boss loot");
            // The callback registered here clears both fields, after which Enabled reads false.
            Ledger.Add("creatures boss loot state", () => { _everyPlayer = null; _harmony = null; });
        }

        /// <summary>
        /// Always the fixed default of 50 units from BossLootRules, which compares it squared.
        /// </summary>
        private static float Range() => BossLootRules.ResolveRange();

        /// <summary>
        /// Counts distinct players within range of pos. Each peer adds one squared distance under
        /// its character ZDOID string, and every ZDO from GetAllCharacterZDOS is added again under
        /// its own id. The HashSet in CountInRange merges entries with equal keys, so a player
        /// found both ways counts once. Returns 0 when there is no ZNet.
        /// </summary>
        internal static int PlayersInRange(Vector3 pos)
        {
            var net = ZNet.instance;
            if (net == null) return 0;
            var distances = new List<KeyValuePair<string, float?>>();
            var players = net.GetPlayerList();
            for (var i = 0; i < players.Count; i++)
            {
                var info = players[i];
                // The live ZDO position is preferred; the published position is used only when the
                // peer shares it. Otherwise the distance stays null and CountInRange skips this
                // entry.
                float? zdoDistance = null;
                if (!info.m_characterID.IsNone() && ZDOMan.instance != null)
                {
                    var character = ZDOMan.instance.GetZDO(info.m_characterID);
                    if (character != null) zdoDistance = (character.GetPosition() - pos).sqrMagnitude;
                }
                var published = info.m_publicPosition ? (float?)(info.m_position - pos).sqrMagnitude : null;
                // Peers without a character get a per-index key, so they never merge with one
                // another.
                var key = info.m_characterID.IsNone() ? "peer" + i : info.m_characterID.ToString();
                distances.Add(new KeyValuePair<string, float?>(key, BossLootRules.PlayerDistanceSquared(zdoDistance, published)));
            }
            foreach (var character in net.GetAllCharacterZDOS())
                distances.Add(new KeyValuePair<string, float?>(character.m_uid.ToString(), (character.GetPosition() - pos).sqrMagnitude));
            return BossLootRules.CountInRange(distances, Range());
        }

        /// <summary>
        /// Counts the sets beyond the normal drop. With 3 players in range DropSetCount gives 3, so
        /// 2 are extra. With 0 or 1 players, a non-boss, or the feature off, the result is 0.
        /// </summary>
        private static int ExtraSets(Character boss)
        {
            if (boss == null || !boss.IsBoss()) return 0;
            return BossLootRules.DropSetCount(Enabled ? PlayersInRange(boss.transform.position) : 0, Enabled) - 1;
        }

        private static void DropOneSet(CharacterDrop drop, Character boss)
        {
            var stripped = ExtraDropList(drop);
            // Uses the same spawn point as the normal drop: the boss center plus the drop
            // component's offset converted to world space.
            var point = boss.GetCenterPoint() + drop.transform.TransformVector(drop.m_spawnOffset);
            CharacterDrop.DropItems(stripped, point, 0.5f, drop.m_cheated);
        }

        // Mirror CharacterDrop.GenerateDropList with one_drop_per_player rows elided, so we
        // do not duplicate a network drop the boss already fans out to every online player.
        private static List<KeyValuePair<GameObject, int>> ExtraDropList(CharacterDrop drop)
        {
            var all = drop.m_drops;
            if (all == null) return new List<KeyValuePair<GameObject, int>>();
            var kept = new List<CharacterDrop.Drop>(all.Count);
            foreach (var item in all)
                if (item != null && !item.m_onePerPlayer) kept.Add(item);
            // Nothing was filtered out, so the list is generated as it is, without touching
            // m_drops.
            if (kept.Count == all.Count) return drop.GenerateDropList();
            // m_drops holds the filtered list only during the GenerateDropList call, and finally
            // restores it, so a throw cannot leave the component with rows removed.
            drop.m_drops = kept;
            try { return drop.GenerateDropList(); }
            finally { drop.m_drops = all; }
        }

        /// <summary>
        /// Reads the private m_dropsEnabled field through reflection on every call.
        /// </summary>
        private static bool DropsEnabled(CharacterDrop drop) =>
            (bool)AccessTools.Field(typeof(CharacterDrop), "m_dropsEnabled").GetValue(drop);

        /// <summary>
        /// Only the ragdoll's valid, owning ZNetView writes the loot, so a single peer appends it.
        /// New entries go after the existing drop_hash/drop_amount pairs: with 4 stored and 3
        /// extras they take indices 4 to 6, and the count becomes 7.
        /// </summary>
        private static void AppendToRagdoll(Ragdoll ragdoll, CharacterDrop drop, int extraSets)
        {
            var view = ragdoll.GetComponent<ZNetView>();
            if (view == null || !view.IsValid() || !view.IsOwner() || ZNetScene.instance == null) return;
            var sets = new List<IList<KeyValuePair<GameObject, int>>>();
            for (var i = 0; i < extraSets; i++) sets.Add(ExtraDropList(drop));
            // ExtraEntries removes null prefabs and non-positive amounts across all sets.
            var extra = BossLootRules.ExtraEntries(sets);
            if (extra.Count == 0) return;
            var zdo = view.GetZDO();
            var offset = zdo.GetInt(ZDOVars.s_drops, 0);
            for (var i = 0; i < extra.Count; i++)
            {
                zdo.Set("drop_hash" + (offset + i), ZNetScene.instance.GetPrefabHash(extra[i].Key));
                zdo.Set("drop_amount" + (offset + i), extra[i].Value);
            }
            // The count is written only after the pairs it covers.
            zdo.Set(ZDOVars.s_drops, offset + extra.Count);
        }

        /// <summary>
        /// Both postfixes catch every exception and log it once per key, so an exception never
        /// propagates out of the patched game methods.
        /// </summary>
        private static class Patches
        {
            [HarmonyPatch(typeof(CharacterDrop), nameof(CharacterDrop.OnDeath)), HarmonyPostfix]
            private static void CharacterDropOnDeathPostfix(CharacterDrop __instance)
            {
                try
                {
                    if (__instance == null) return;
                    var creature = __instance.GetComponent<Character>();
                    if (creature == null || !creature.IsBoss()) return;
                    // Only the owner of the boss's network view drops the extra sets; other peers
                    // running OnDeath add none.
                    if (creature.m_nview == null || !creature.m_nview.IsValid() || !creature.m_nview.IsOwner()) return;
                    // Respects the game's own drop switch, which is read only after the boss and
                    // owner tests pass.
                    if (!DropsEnabled(__instance)) return;
                    var sets = ExtraSets(creature);
                    for (var i = 0; i < sets; i++) DropOneSet(__instance, creature);
                }
                catch (Exception error)
                {
                    MwLog.WarnOnce("bossloot.death", "Boss extra loot failed: " + error.Message);
                }
            }

            [HarmonyPatch(typeof(Ragdoll), nameof(Ragdoll.SaveLootList)), HarmonyPostfix]
            private static void RagdollSaveLootListPostfix(Ragdoll __instance, CharacterDrop characterDrop)
            {
                try
                {
                    if (__instance == null || characterDrop == null) return;
                    // The boss is the Character on the same object as the drop component;
                    // ExtraSets returns 0 when that Character is missing or is not a boss.
                    var sets = ExtraSets(characterDrop.GetComponent<Character>());
                    if (sets > 0) AppendToRagdoll(__instance, characterDrop, sets);
                }
                catch (Exception error)
                {
                    MwLog.WarnOnce("bossloot.ragdoll", "Boss ragdoll loot failed: " + error.Message);
                }
            }
        }
    }
}
