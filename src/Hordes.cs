/*
 * Enlarges natural spawn groups by a server-synced multiplier and compensates on each member. A
 * Harmony prefix on SpawnSystem.UpdateSpawnList swaps in scaled group sizes, and the postfix
 * restores the originals, so the change lasts for that one call. A Spawn prefix arms a one-shot
 * mark, which the next Character.Awake consumes if its name matches the prefab. It writes the
 * multiplier to that creature's ZDO. The mark divides the creature's maximum health and every hit
 * it deals, and taming clears it. HordeRules holds the arithmetic; Hordes holds the state and
 * patches.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using CyriBex.Core;
using UnityEngine;

namespace CyriBex.Creatures
{
    // scale spawn group sizes and weaken each marked creature's health and damage to match
    public static class HordeRules
    {
        public const string ZdoKey = "MW_horde";
        /// <summary>
        /// Only finite multipliers above 1 count; 1, NaN and infinities leave everything unchanged.
        /// </summary>
        public static bool Scales(float mult) { return !float.IsNaN(mult) && !float.IsInfinity(mult) && mult > 1f; }

        // one roll per spawn group: the fractional part rounds up at a tick-derived threshold
        public static void GroupSize(int min, int max, float mult, int tick, out int newMin, out int newMax)
        {
            // Both bounds roll with the same tick, so they round at the same threshold.
            newMin = ScaledCount(min, mult, tick);
            newMax = ScaledCount(max, mult, tick);
            // Keeps the minimum at or below the maximum and not negative after rounding.
            if (newMin > newMax) newMin = newMax;
            if (newMin < 0) newMin = 0;
        }

        private static int ScaledCount(int count, float mult, int tick)
        {
            if (count <= 0 || !Scales(mult)) return count;
            double scaled = count * (double)mult;
            // A product at or beyond int range falls back to the unscaled count.
            if (scaled >= int.MaxValue) return count;
            int whole = (int)Math.Floor(scaled);
            // Keeps the fraction to thousandths; 0 or 1000 needs no roll.
            int thousandths = (int)Math.Round((scaled - whole) * 1000);
            if (thousandths <= 0) return whole;
            if (thousandths >= 1000) return whole + 1;
            // Rounds up when ((tick % 1000) * thousandths) % 1000 is below thousandths. Example: 3 ×
            // 2.5 = 7.5 gives thousandths 500. Tick 2 gives 0, so the count is 8; tick 1 gives 500,
            // so it is 7.
            return whole + (tick % 1000 * thousandths % 1000 < thousandths ? 1 : 0);
        }

        // live count toward the live limit, never beyond it
        public static int RoomClamp(int count, int maxSpawned, int existing)
        {
            if (count <= 0) return 0;
            // A limit of 0 or less means no limit. Example: count 8, limit 5 and 2 existing give
            // room 3, so 3 is returned.
            if (maxSpawned <= 0) return count;
            int room = maxSpawned - Math.Max(0, existing);
            return room <= 0 ? 0 : Math.Min(count, room);
        }

        // the base that times the multiplier lands on the creature's own maximum
        public static float HealthScale(float maxHealth, float mult)
        {
            // A maximum of 200 with multiplier 2 gives 100. Maxima that are NaN or not positive
            // come back unchanged.
            return !Scales(mult) || float.IsNaN(maxHealth) || maxHealth <= 0f ? maxHealth : maxHealth / mult;
        }

        public static float DamageFactor(float mult)
        {
            // Multiplier 2 gives 0.5, halving a marked creature's hits.
            return Scales(mult) ? 1f / mult : 1f;
        }

        /// <summary>
        /// Spawns from event spawners never qualify.
        /// </summary>
        public static bool SourceQualifies(bool eventSpawner) { return !eventSpawner; }

        public static bool PrefabQualifies(bool hasCharacter, bool isPlayer, bool isBoss, bool hostile)
        {
            return hasCharacter && hostile && !isPlayer && !isBoss;
        }

        /// <summary>
        /// Only a creature that is now tamed and still carries a scaling mark needs clearing.
        /// </summary>
        public static bool ClearsOnTame(bool tamed, float mark) { return tamed && Scales(mark); }
    }

    public static class Hordes
    {
        /// <summary>
        /// Integer hash of the key, shared by every read and write of the mark.
        /// </summary>
        private static readonly int HordeKey = StringExtensionMethods.GetStableHashCode(HordeRules.ZdoKey);
        /// <summary>
        /// Advanced for each scaled group and passed to GroupSize as its rounding seed.
        /// </summary>
        private static int _tick;
        /// <summary>
        /// Limits the debug log to once per stretch of active scaling; reset when scaling is off.
        /// </summary>
        private static bool _announced;
        // set for exactly one MarkNextSpawn/Character.Awake pair so a paused external Awake
        // cannot consume a later, unrelated multiplier
        private static bool _marking;
        private static float _markMult;
        private static string _markPrefab;
        // group sizes scoped to one UpdateSpawnList call
        private sealed class Scaled { public SpawnSystem.SpawnData Data; public int Min; public int Max; }
        /// <summary>
        /// Original sizes of the groups changed for the current UpdateSpawnList call.
        /// </summary>
        private static readonly List<Scaled> ScaledGroups = new List<Scaled>();
        private static Setting<bool> _on;
        private static Setting<float> _mult;
        private static Harmony _harmony;

        /// <summary>
        /// Needs the creature session to allow it and the setting to exist and be on.
        /// </summary>
        public static bool Enabled { get { return global::CyriBex.Creatures.CreatureSession.Allowed && _on != null && _on.Value; } }

        public static void Init(SettingsPage page)
        {
            _on = page.Toggle("horde_spawns", "Horde spawns", false, SettingPolicy.ServerSynced, false);
            _mult = page.Slider("horde_multiplier", "Horde size", 2f, 1f, 4f, 0.5f, SettingPolicy.ServerSynced, true);
            _harmony = new Harmony("miteren.cyribex.creatures.hordes");
            _harmony.PatchAll(typeof(Patches));
            LedgerTrack.Patch(_harmony, "creatures hordes");
            Ledger.Add("creatures hordes state", delegate
            {
                _on = null; _mult = null; _harmony = null; _marking = false; _markPrefab = null;
                _tick = 0; _announced = false; ScaledGroups.Clear();
            });
        }

        /// <summary>
        /// Falls back to 2, the slider's default, before Init or after teardown.
        /// </summary>
        private static float Multiplier() { return _mult == null ? 2f : _mult.Value; }

        /// <summary>The horde multiplier marked on a creature, 0 when it is not part of a horde.</summary>
        internal static float Multiplier(ZDO zdo) { return zdo == null ? 0f : zdo.GetFloat(HordeKey, 0f); }

        /// <summary>A maximum health as a horde-marked creature carries it.</summary>
        internal static float WeakenedMaximum(ZDO zdo, float maximum) { return HordeRules.HealthScale(maximum, Multiplier(zdo)); }

        private static bool PrefabQualifies(GameObject prefab)
        {
            Character character = prefab.GetComponent<Character>();
            // The hostile test here is whether the prefab has a MonsterAI.
            return HordeRules.PrefabQualifies(character != null, character != null && character.IsPlayer(), character != null && character.IsBoss(), prefab.GetComponent<MonsterAI>() != null);
        }

        private static void Failed(string path, Exception e)
        {
            MwLog.WarnOnce("hordes." + path, "Horde spawns " + path + " failed, vanilla spawning continues: " + e.GetType().Name + ": " + e.Message);
        }

        // each UpdateSpawnList call scales its own batch
        private static void ScaleGroups(List<SpawnSystem.SpawnData> spawners)
        {
            // Undoes any earlier scaling first, so sizes never compound.
            RestoreGroups();
            if (!Enabled || !HordeRules.Scales(Multiplier()) || spawners == null) { _announced = false; return; }
            int scaled = 0;
            foreach (SpawnSystem.SpawnData spawner in spawners)
            {
                if (spawner == null || spawner.m_prefab == null || spawner.m_groupSizeMax <= 0) continue;
                if (!PrefabQualifies(spawner.m_prefab)) continue;
                // Each qualifying group advances the tick, so neighbouring groups roll different
                // thresholds.
                _tick++;
                HordeRules.GroupSize(spawner.m_groupSizeMin, spawner.m_groupSizeMax, Multiplier(), _tick,
                    out int newMin, out int newMax);
                // Caps the group maximum at the spawner's live limit, counting no existing
                // creatures.
                int maxNow = HordeRules.RoomClamp(newMax, spawner.m_maxSpawned, 0);
                // Originals are recorded before the fields are overwritten.
                ScaledGroups.Add(new Scaled { Data = spawner, Min = spawner.m_groupSizeMin, Max = spawner.m_groupSizeMax });
                spawner.m_groupSizeMin = Math.Min(newMin, maxNow);
                spawner.m_groupSizeMax = maxNow;
                scaled++;
            }
            // Adds one step when an even number of groups was scaled, so each call advances the
            // tick by an odd amount.
            if ((scaled & 1) == 0) _tick++;
            if (scaled > 0 && !_announced)
            {
                _announced = true;
                MwLog.Debug("hordes scaled " + scaled + " spawn groups");
            }
        }

        private static void MarkNextSpawn(SpawnSystem.SpawnData critter, bool eventSpawner)
        {
            if (!Enabled || !HordeRules.SourceQualifies(eventSpawner) || critter == null || critter.m_prefab == null) return;
            if (!PrefabQualifies(critter.m_prefab)) return;
            _markMult = Multiplier();
            // The multiplier is captured here, so a setting change between Spawn and Awake does
            // not change the mark.
            if (!HordeRules.Scales(_markMult)) return;
            _markPrefab = critter.m_prefab.name;
            _marking = true;
        }

        private static void RestoreGroups()
        {
            foreach (Scaled scaled in ScaledGroups)
            {
                if (scaled.Data == null) continue;
                scaled.Data.m_groupSizeMin = scaled.Min; scaled.Data.m_groupSizeMax = scaled.Max;
            }
            ScaledGroups.Clear();
        }

        // weakens hits the marked creature deals to anything
        private static void ScaleMarkedDamage(HitData hit)
        {
            if (!global::CyriBex.Creatures.CreatureSession.Allowed) return;
            // Hits with no attacker ZDO are left as they are.
            if (hit == null || hit.m_attacker == ZDOID.None || ZDOMan.instance == null) return;
            ZDO zdo = ZDOMan.instance.GetZDO(hit.m_attacker);
            if (zdo == null) return;
            float mult = zdo.GetFloat(HordeKey, 0f);
            if (!HordeRules.Scales(mult)) return;
            // Modify scales every damage type of the hit by the factor.
            hit.m_damage.Modify(HordeRules.DamageFactor(mult));
        }

        private static class Patches
        {
            [HarmonyPatch(typeof(SpawnSystem), "UpdateSpawnList")]
            [HarmonyPrefix]
            private static void SpawnListPrefix(List<SpawnSystem.SpawnData> spawners, bool eventSpawners)
            {
                // Event spawn lists are not scaled.
                if (eventSpawners) return;
                // A failure is logged once per path, and the game's spawning goes on.
                try { ScaleGroups(spawners); }
                catch (Exception e) { Failed("spawn list", e); }
            }

            [HarmonyPatch(typeof(SpawnSystem), "UpdateSpawnList")]
            [HarmonyPostfix]
            private static void SpawnListPostfix()
            {
                // Restoring in the postfix confines the scaled sizes to this one call.
                try { RestoreGroups(); }
                catch (Exception e) { Failed("spawn list restore", e); }
            }

            [HarmonyPatch(typeof(SpawnSystem), "Spawn")]
            [HarmonyPrefix]
            private static void SpawnPrefix(SpawnSystem.SpawnData critter, bool eventSpawner)
            {
                // Cleared first, so a flag left over from an earlier Spawn cannot mark this spawn.
                _marking = false;
                try { MarkNextSpawn(critter, eventSpawner); }
                catch (Exception e) { _marking = false; Failed("spawn mark", e); }
            }

            [HarmonyPatch(typeof(SpawnSystem), "Spawn")]
            [HarmonyPostfix]
            private static void SpawnPostfix() { _marking = false; }

            [HarmonyPatch(typeof(Character), "Awake")]
            [HarmonyPostfix]
            private static void MarkHorde(Character __instance)
            {
                // The first Character.Awake after arming consumes the flag, even when it does not
                // match.
                if (!_marking) return;
                _marking = false;
                if (!global::CyriBex.Creatures.CreatureSession.Allowed) return;
                Character character = __instance;
                // The name must be the prefab's clone name: prefab X gives X(Clone).
                if (character == null || character.name != _markPrefab + "(Clone)") return;
                // Only the owner writes the mark.
                if (character.m_nview == null || !character.m_nview.IsValid() || !character.m_nview.IsOwner()) return;
                ZDO zdo = character.m_nview.GetZDO();
                if (zdo == null || character.IsPlayer() || character.IsBoss() || character.IsTamed()) return;
                zdo.Set(HordeKey, _markMult);
                // Running SetupMaxHealth again lets WeakenMaxHealth apply the new mark. Health is
                // then set to the lowered maximum, so the creature starts full.
                character.SetupMaxHealth();
                zdo.Set(ZDOVars.s_health, character.GetMaxHealth());
                // Brings m_lastHealth into line with the reset health.
                character.m_lastHealth = character.GetHealth();
            }

            [HarmonyPatch(typeof(Character), "SetupMaxHealth")]
            [HarmonyPostfix]
            private static void WeakenMaxHealth(Character __instance)
            {
                if (!global::CyriBex.Creatures.CreatureSession.Allowed) return;
                Character character = __instance;
                if (character == null || character.IsPlayer() || character.m_nview == null || !character.m_nview.IsValid() || !character.m_nview.IsOwner()) return;
                ZDO zdo = character.m_nview.GetZDO();
                if (zdo == null) return;
                float mult = zdo.GetFloat(HordeKey, 0f);
                if (!HordeRules.Scales(mult)) return;
                // Divides the maximum the game just set: with mark 2, 300 becomes 150.
                character.SetMaxHealth(HordeRules.HealthScale(character.GetMaxHealth(), mult));
            }

            [HarmonyPatch(typeof(Character), "RPC_SetTamed")]
            [HarmonyPostfix]
            private static void RestoreOnTame(Character __instance, bool tamed)
            {
                if (!global::CyriBex.Creatures.CreatureSession.Allowed) return;
                Character character = __instance;
                if (character == null || character.IsPlayer() || character.m_nview == null || !character.m_nview.IsValid() || !character.m_nview.IsOwner()) return;
                ZDO zdo = character.m_nview.GetZDO();
                // Checks both the RPC argument and the character's own tamed state.
                if (zdo == null || !HordeRules.ClearsOnTame(tamed && character.IsTamed(), zdo.GetFloat(HordeKey, 0f))) return;
                // A mark of 0 fails Scales, so health and damage scaling stop; Elites.Refit then
                // runs for the character.
                zdo.Set(HordeKey, 0f);
                Elites.Refit(character);
            }

            // before each damage path applies the hit: creatures, building pieces and destructibles
            [HarmonyPatch(typeof(Character), "RPC_Damage")]
            [HarmonyPrefix]
            private static void WeakenCharacterDamage(HitData hit) { ScaleMarkedDamage(hit); }

            [HarmonyPatch(typeof(WearNTear), "RPC_Damage")]
            [HarmonyPrefix]
            private static void WeakenPieceDamage(HitData hit) { ScaleMarkedDamage(hit); }

            [HarmonyPatch(typeof(Destructible), "RPC_Damage")]
            [HarmonyPrefix]
            private static void WeakenDestructibleDamage(HitData hit) { ScaleMarkedDamage(hit); }
        }
    }
}
