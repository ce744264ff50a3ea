/*
 * Rewrites the native SpawnSystem.UpdateSpawnList loop so that its instance count, in-range check,
 * group-size Mathf.Min, spawn call and spawn-interval load go through this class. Refresh tracks
 * the active raid on a throttle. It rebuilds the hidden kin rows in that raid's spawn list and
 * records anchor rows and rising rows in static lists. The hooks then look up each spawner by
 * reference in those lists: for anchor rows, kin creatures count toward the anchor's caps and may
 * replace it at spawn time. If the transpiler rejects the loop's shape, _patched stays false, and
 * Refresh and IsEnabledKin do nothing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using UnityEngine;
using SpawnData = SpawnSystem.SpawnData;

namespace CyriBex.Creatures
{
    internal static class RaidRoster
    {
        /// <summary>
        /// One entry per anchor row across all lines of the active roster. A line's entries are
        /// contiguous, with Index running 0..Shared-1, which Count relies on to reach its siblings
        /// as slot - Index + i.
        /// </summary>
        private static readonly List<Anchor> Anchors = new List<Anchor>(4);
        /// <summary>
        /// Scratch buffer refilled for each line during Refresh.
        /// </summary>
        private static readonly List<SpawnData> Found = new List<SpawnData>(2);
        /// <summary>
        /// Enabled non-kin rows with a BaseAI prefab, filled only while the rising global key is
        /// set for the current event.
        /// </summary>
        private static readonly List<SpawnData> RisingRows = new List<SpawnData>(4);
        /// <summary>
        /// Event whose spawn list was last refreshed; kin rows are stripped from it when the event
        /// changes.
        /// </summary>
        private static RandomEvent _active;
        private static bool _patched;
        /// <summary>
        /// Time before which an unchanged raid is not rebuilt again.
        /// </summary>
        private static float _nextRefresh;
        /// <summary>
        /// Index is this row's position among its line's anchors, and Shared is how many anchors
        /// the line found.
        /// </summary>
        private struct Anchor
        {
            public SpawnData Row;
            public RaidRosterRules.Line Line;
            public int Index;
            public int Shared;
        }

        internal static void Refresh(Func<string, string, GameObject> resolve)
        {
            if (!_patched) { return; }
            RandEventSystem system = RandEventSystem.instance;
            if (system == null || !CreatureSession.Allowed)
            {
                // Clears only when something is still held, so repeated calls while disallowed
                // cost nothing.
                if (_active != null || Anchors.Count != 0 || RisingRows.Count != 0) { Clear(); }
                return;
            }
            RandomEvent raid = system.GetActiveEvent();
            // The same raid is rebuilt at most once per second, while a changed raid is rebuilt at
            // once.
            if (raid == _active && Time.time < _nextRefresh) { return; }
            _nextRefresh = Time.time + 1f;
            // Strips kin rows from the previous event's list before tracking the new one.
            if (raid != _active) { RaidRosterRules.Clear(_active?.m_spawn); }
            _active = raid;
            Anchors.Clear();
            RisingRows.Clear();
            if (raid == null) { return; }
            // Rising rows apply only when the active event is also the current random event and
            // the global key is set.
            if (raid == system.GetCurrentRandomEvent() && ZoneSystem.instance != null && ZoneSystem.instance.GetGlobalKey("MWRaidRising"))
            {
                foreach (SpawnData row in raid.m_spawn)
                {
                    if (row != null && row.m_enabled && !RaidRosterRules.IsKinRow(row) && row.m_prefab != null && row.m_prefab.GetComponent<BaseAI>() != null) { RisingRows.Add(row); }
                }
            }
            // Events without a roster keep their rising rows but get no anchors.
            RaidRosterRules.Roster roster = RaidRosterRules.For(raid.m_name);
            if (roster == null) { return; }
            foreach (RaidRosterRules.Line line in roster.Lines)
            {
                Found.Clear();
                RaidRosterRules.FindAnchors(raid.m_spawn, line, PrefabName, Found);
                // The first anchor is the template for kin rows; when none is found, null is
                // passed and Refresh removes that line's kin rows.
                RaidRosterRules.Refresh(raid.m_spawn, line, Found.Count > 0 ? Found[0] : null, resolve);
                for (int i = 0; i < Found.Count; i++) { Anchors.Add(new Anchor { Row = Found[i], Line = line, Index = i, Shared = Found.Count }); }
            }
        }

        private static string PrefabName(SpawnData row)
        {
            return row.m_prefab != null ? row.m_prefab.name : null;
        }

        /// <summary>
        /// True only when the loop is patched, the session allows it, and the prefab is a keyed kin
        /// of this event's roster whose gate and switch pass.
        /// </summary>
        internal static bool IsEnabledKin(RandomEvent raid, int prefabHash)
        {
            return _patched && raid != null && CreatureSession.Allowed && RaidRosterRules.IsEnabledKin(raid.m_name, prefabHash, CreatureDefs.RaidSwitchOn, Elites.HarderRaids);
        }

        /// <summary>
        /// Strips kin rows from every event the system may hold: last tracked, current, active and
        /// forced. Resetting _nextRefresh lets the next Refresh rebuild without waiting.
        /// </summary>
        internal static void Clear()
        {
            RaidRosterRules.Clear(_active?.m_spawn);
            RandEventSystem system = RandEventSystem.instance;
            if (system != null)
            {
                RaidRosterRules.Clear(system.GetCurrentRandomEvent()?.m_spawn);
                RaidRosterRules.Clear(system.GetActiveEvent()?.m_spawn);
                RaidRosterRules.Clear(system.m_forcedEvent?.m_spawn);
            }
            _active = null;
            Anchors.Clear();
            RisingRows.Clear();
            _nextRefresh = 0f;
        }

        /// <summary>
        /// Returns -1 for non-event spawning or a disallowed session, so every hook falls back to
        /// native behaviour for such rows.
        /// </summary>
        private static int Slot(SpawnData spawner, bool eventSpawners)
        {
            if (!eventSpawners || !CreatureSession.Allowed) { return -1; }
            for (int i = 0; i < Anchors.Count; i++) { if (Anchors[i].Row == spawner) { return i; } }
            return -1;
        }

        /// <summary>
        /// Replaces GetNrOfZDOInstances. For anchor rows it adds nearby kin event creatures, split
        /// across the line's anchors by free room. Example: two anchors with caps 5 and 4 already
        /// have 3 and 1 natives, and 4 kin are nearby, giving rooms [2, 3]. The first anchor is
        /// charged 2 (count 5), and the second gets the remaining 2 (count 3).
        /// </summary>
        private static int Count(GameObject prefab, List<ZDO> nearby, bool eventSpawners, SpawnData spawner)
        {
            int natives = SpawnSystem.GetNrOfZDOInstances(prefab, nearby, eventSpawners);
            int slot = Slot(spawner, eventSpawners);
            if (slot < 0) { return natives; }
            Anchor anchor = Anchors[slot];
            int kin = 0;
            foreach (ZDO zdo in nearby) { if (anchor.Line.IsKin(zdo.GetPrefab()) && zdo.GetBool(ZDOVars.s_eventCreature, false)) { kin++; } }
            // With a single anchor, every nearby kin is charged to it.
            if (kin == 0 || anchor.Shared == 1) { return natives + kin; }
            int[] rooms = new int[anchor.Shared];
            for (int i = 0; i < rooms.Length; i++)
            {
                SpawnData row = Anchors[slot - anchor.Index + i].Row;
                // The caller's own row reuses the count already taken.
                int spawned = i == anchor.Index ? natives : SpawnSystem.GetNrOfZDOInstances(row.m_prefab, nearby, eventSpawners);
                // Room can be negative when a row is over its cap; KinCharge treats it as zero.
                rooms[i] = row.m_maxSpawned - spawned;
            }
            return natives + RaidRosterRules.KinCharge(kin, rooms, anchor.Index);
        }

        /// <summary>
        /// Replaces HaveInstanceInRange. For anchor rows, a live kin event MonsterAI within the XZ
        /// distance also counts as in range.
        /// </summary>
        private static bool InRange(GameObject prefab, Vector3 center, float distance, SpawnData spawner, bool eventSpawners)
        {
            if (SpawnSystem.HaveInstanceInRange(prefab, center, distance)) { return true; }
            int slot = Slot(spawner, eventSpawners);
            if (slot < 0) { return false; }
            RaidRosterRules.Line line = Anchors[slot].Line;
            foreach (BaseAI instance in BaseAI.BaseAIInstances)
            {
                MonsterAI monster = instance as MonsterAI;
                if (monster == null) { continue; }
                ZDO zdo = monster.m_nview?.GetZDO();
                if (zdo != null && line.IsKin(zdo.GetPrefab()) && zdo.GetBool(ZDOVars.s_eventCreature, false) && Utils.DistanceXZ(monster.transform.position, center) < distance) { return true; }
            }
            return false;
        }

        private static bool Rising(SpawnData spawner, bool eventSpawners)
        {
            return eventSpawners && RisingRows.Count != 0 && CreatureSession.Allowed && RisingRows.Contains(spawner);
        }

        private static float Interval(float interval, SpawnData spawner, bool eventSpawners)
        {
            return RaidWaveRules.Interval(interval, Rising(spawner, eventSpawners));
        }

        /// <summary>
        /// Replaces the last Mathf.Min of the loop. desired and remaining are that call's own
        /// operands. When the row has a positive cap and is rising, or is an anchor of an ungated
        /// line or a raid with harder raids, remaining is first reduced by spawnedThisPass. For
        /// example, 5 remaining with 2 spawned leaves 3, and 2 with 4 leaves 0.
        /// </summary>
        private static int GroupSize(int desired, int remaining, int spawnedThisPass, SpawnData spawner, bool eventSpawners)
        {
            int slot = Slot(spawner, eventSpawners);
            bool rising = Rising(spawner, eventSpawners);
            bool cap = spawner.m_maxSpawned > 0 && (rising || slot >= 0 && (!Anchors[slot].Line.Gated || Elites.HarderRaids));
            return RaidWaveRules.Group(desired, cap ? RaidRosterRules.Room(remaining, spawnedThisPass) : remaining, rising);
        }

        /// <summary>
        /// Replaces SpawnSystem.Spawn; the native receiver becomes the first argument. Only anchor
        /// rows are changed, and only while spawning is allowed and an event is tracked. Gated
        /// lines also need Gate to pass before Select may swap in a kin row.
        /// </summary>
        private static void Spawn(SpawnSystem system, SpawnData spawner, Vector3 point, bool eventSpawners)
        {
            int slot = Slot(spawner, eventSpawners);
            if (slot >= 0 && !SpawnSystem.m_nospawn && _active != null)
            {
                RaidRosterRules.Line line = Anchors[slot].Line;
                if (!line.Gated || Gate(point))
                {
                    SpawnData selected = RaidRosterRules.Select(_active.m_spawn, line, spawner, Roll, HeldNow);
                    // A kin row with a different ground offset is checked at a copy of the point.
                    // On success it is raised by that row's offset; on failure the anchor spawns
                    // at the original point.
                    if (selected != spawner && selected.m_groundOffset != spawner.m_groundOffset)
                    {
                        Vector3 checkedPoint = point;
                        if (system.IsSpawnPointGood(selected, ref checkedPoint)) { point = checkedPoint + Vector3.up * selected.m_groundOffset; }
                        else { selected = spawner; }
                    }
                    spawner = selected;
                }
            }
            system.Spawn(spawner, point, eventSpawners);
        }

        /// <summary>
        /// Needs harder raids and a set boss key for the biome at the point; a biome with no boss
        /// key fails.
        /// </summary>
        private static bool Gate(Vector3 point)
        {
            if (!Elites.HarderRaids || ZoneSystem.instance == null) { return false; }
            string key = RaidEliteRules.BossKey(Elites.BiomeAt(point));
            return key != null && ZoneSystem.instance.GetGlobalKey(key);
        }

        /// <summary>
        /// Unity's integer Range excludes max, so picks run 0..max-1, which Select's pick &gt;=
        /// total test expects.
        /// </summary>
        private static readonly Func<int, int> Roll = delegate(int max) { return UnityEngine.Random.Range(0, max); };
        /// <summary>
        /// Stored once so each spawn reuses the same delegate instances.
        /// </summary>
        private static readonly Func<RaidRosterRules.Kin, bool> HeldNow = Held;

        /// <summary>
        /// A kin is withheld when it is night-only and it is not night, or when it is one-alive and
        /// a living event instance exists.
        /// </summary>
        private static bool Held(RaidRosterRules.Kin kin)
        {
            return kin.NightOnly && !EnvMan.IsNight() || kin.OneAlive && Alive(kin.Hash);
        }

        private static bool Alive(int prefabHash)
        {
            foreach (BaseAI instance in BaseAI.BaseAIInstances)
            {
                MonsterAI monster = instance as MonsterAI;
                if (monster == null) { continue; }
                ZDO zdo = monster.m_nview?.GetZDO();
                // Only living event creatures of that prefab count.
                if (zdo != null && zdo.GetPrefab() == prefabHash && zdo.GetBool(ZDOVars.s_eventCreature, false) && monster.m_character != null && !monster.m_character.IsDead()) { return true; }
            }
            return false;
        }

        internal static class Patches
        {
            /// <summary>
            /// The patch locates the count, in-range and spawn calls, each of which must occur
            /// exactly once. It checks that four instructions before the count call a local is
            /// loaded and then its m_prefab field, and that after the call comes a store, two loads
            /// and an add. It also needs one m_spawnInterval load before that, the order count &lt;
            /// inRange &lt; group &lt; spawn, and exactly two Mathf.Min(int, int) calls. Any
            /// mismatch leaves the IL untouched and logs a warning.
            /// </summary>
            [HarmonyPatch(typeof(SpawnSystem), "UpdateSpawnList")]
            [HarmonyTranspiler]
            private static IEnumerable<CodeInstruction> ShareRaidSpawns(IEnumerable<CodeInstruction> instructions)
            {
                var code = new List<CodeInstruction>(instructions);
                int count = FindCall(code, AccessTools.Method(typeof(SpawnSystem), "GetNrOfZDOInstances"));
                int inRange = FindCall(code, AccessTools.Method(typeof(SpawnSystem), "HaveInstanceInRange"));
                int spawn = FindCall(code, AccessTools.Method(typeof(SpawnSystem), "Spawn"));
                MethodInfo min = AccessTools.Method(typeof(Mathf), "Min", new[] { typeof(int), typeof(int) });
                int group = code.FindLastIndex(i => i.Calls(min));
                FieldInfo intervalField = AccessTools.Field(typeof(SpawnData), "m_spawnInterval");
                int interval = code.Count(i => i.LoadsField(intervalField)) == 1 ? code.FindIndex(i => i.LoadsField(intervalField)) : -1;
                if (count >= 4 && count + 4 < code.Count && code[count - 4].IsLdloc() && code[count - 3].LoadsField(AccessTools.Field(typeof(SpawnData), "m_prefab"))
                    && code[count + 1].IsStloc() && code[count + 2].IsLdloc() && code[count + 3].IsLdloc() && code[count + 4].opcode == OpCodes.Add
                    && interval >= 0 && interval < count - 4 && count < inRange && inRange < group && group < spawn && code.Count(i => i.Calls(min)) == 2)
                {
                    // Each use needs a fresh instruction copying the load of the spawn row that
                    // the m_prefab read uses.
                    CodeInstruction prefab() { return new CodeInstruction(code[count - 4].opcode, code[count - 4].operand); }
                    // Copy of the second local load before the add, passed to GroupSize as
                    // spawnedThisPass.
                    CodeInstruction spawnedThisPass = new CodeInstruction(code[count + 3].opcode, code[count + 3].operand);
                    // Edits run from the highest index down, so inserted instructions never shift
                    // an index that is still to be used.
                    ReplaceCall(code, spawn, "Spawn");
                    // Extra arguments go after the operands already on the stack. Argument 3 of
                    // the instance method is what each hook takes as eventSpawners.
                    ReplaceCall(code, group, "GroupSize", spawnedThisPass, prefab(), new CodeInstruction(OpCodes.Ldarg_3));
                    ReplaceCall(code, inRange, "InRange", prefab(), new CodeInstruction(OpCodes.Ldarg_3));
                    ReplaceCall(code, count, "Count", prefab());
                    // The loaded interval stays on the stack and, with the row and flag, passes
                    // through Interval, whose result takes its place.
                    code.InsertRange(interval + 1, new[] { prefab(), new CodeInstruction(OpCodes.Ldarg_3), new CodeInstruction(OpCodes.Call, AccessTools.Method(typeof(RaidRoster), "Interval")) });
                    _patched = true;
                }
                else
                {
                    CyriBex.Core.MwLog.WarnOnce("creatures.raid.roster", "Raid rosters unavailable: native spawn loop changed");
                    _patched = false;
                }
                return code;
            }

            private static int FindCall(List<CodeInstruction> code, MethodInfo target)
            {
                // Returns -1 unless the target resolves and is called exactly once.
                return target != null && code.Count(i => i.Calls(target)) == 1 ? code.FindIndex(i => i.Calls(target)) : -1;
            }

            private static void ReplaceCall(List<CodeInstruction> code, int index, string name, params CodeInstruction[] args)
            {
                // Labels and exception blocks move to the first inserted instruction, so branches
                // that targeted the call still run the new argument loads. The call is then
                // retargeted to the named static hook.
                CodeInstruction original = code[index];
                if (args.Length != 0)
                {
                    args[0].labels.AddRange(original.labels);
                    args[0].blocks.AddRange(original.blocks);
                    original.labels.Clear();
                    original.blocks.Clear();
                    code.InsertRange(index, args);
                }
                original.opcode = OpCodes.Call;
                original.operand = AccessTools.Method(typeof(RaidRoster), name);
            }
        }
    }
}
