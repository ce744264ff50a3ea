/*
 * Adds fighter rows to the skeleton raid's spawn list and rewires the native spawn loop so that
 * the raid's skeleton row can spawn those fighters instead. The transpiler in Patches sends four
 * calls in SpawnSystem.UpdateSpawnList to Count, InRange, GroupSize and Spawn. These act only for
 * the anchor row, which is the skeleton row of the active skeleton raid. Refresh needs the patch
 * to have succeeded: it tracks the defined, running and active skeleton raids, strips rows from
 * raids no longer tracked, and has OssuaryRaidRules rebuild the variant rows. Clear removes every
 * variant row it can reach and resets the tracked state.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using CyriBex.Core;
using UnityEngine;

namespace CyriBex.Creatures;

/// <summary>The native Skeleton Surprise roster for the bundled fighters.</summary>
internal static class OssuaryRaid
{
    /// <summary>
    /// The skeleton raid as defined in the event list, as currently running, and as active; each is
    /// null when no matching event exists, and each is kept so its rows can be stripped once it
    /// stops being tracked.
    /// </summary>
    private static RandomEvent _definition, _running, _active;
    /// <summary>
    /// The skeleton row of _active. It is non-null only when _active is, which Spawn relies on when
    /// it reads _active.m_spawn.
    /// </summary>
    private static SpawnSystem.SpawnData _anchor;
    /// <summary>
    /// Set by the transpiler; false when the native loop didn't match, which turns off Refresh and
    /// IsEnabledRaidFighter.
    /// </summary>
    private static bool _patched;

    internal static void Refresh(Func<string, string, GameObject> resolve)
    {
        // Runs at most once per frame; Clear resets the frame to -1 so a refresh right after
        // clearing is not skipped.
        if (!_patched || Time.frameCount == _lastRefreshFrame) return;
        _lastRefreshFrame = Time.frameCount;
        RandEventSystem events = RandEventSystem.instance;
        // Without an event system, or when creatures are not allowed, every variant row is
        // stripped.
        if (events == null || !CreatureSession.Allowed)
        {
            Clear();
            return;
        }
        RandomEvent definition = events.m_events.Find(IsSkeletonSurprise);
        RandomEvent running = events.GetCurrentRandomEvent(), active = events.GetActiveEvent();
        if (!IsSkeletonSurprise(running)) running = null;
        if (!IsSkeletonSurprise(active)) active = null;
        // Any event tracked last time that matches none of the three new ones has its variant rows
        // removed before the fields are overwritten.
        ClearRetired(_definition, definition, running, active);
        ClearRetired(_running, definition, running, active);
        ClearRetired(_active, definition, running, active);
        _definition = definition;
        _running = running;
        _active = active;
        // The anchor comes only from the active event; the running and defined events get the same
        // rows but are refreshed only when they are different objects, so no list is rebuilt
        // twice.
        _anchor = Refresh(active, resolve);
        if (running != active) Refresh(running, resolve);
        if (definition != active && definition != running) Refresh(definition, resolve);
    }

    private static bool IsSkeletonSurprise(RandomEvent raid) => raid?.m_name == "skeletons";

    /// <summary>
    /// Rebuilds one event's variant rows from its skeleton row and returns that row, or returns
    /// null for a null event.
    /// </summary>
    private static SpawnSystem.SpawnData Refresh(RandomEvent raid, Func<string, string, GameObject> resolve)
    {
        if (raid == null) return null;
        SpawnSystem.SpawnData skeleton = FindSkeleton(raid);
        OssuaryRaidRules.Refresh(raid.m_spawn, skeleton, resolve);
        return skeleton;
    }

    /// <summary>
    /// True only when patching succeeded, the event is the skeleton raid with a usable skeleton
    /// row, creatures are allowed, and the hash belongs to a fighter whose switch is on.
    /// </summary>
    internal static bool IsEnabledRaidFighter(RandomEvent raid, int prefabHash) =>
        _patched && IsSkeletonSurprise(raid) && CreatureSession.Allowed &&
        OssuaryRaidRules.IsEnabledFighter(prefabHash, CreatureDefs.RaidSwitchOn) &&
        FindSkeleton(raid) != null;

    /// <summary>
    /// Prefers an enabled Skeleton row and falls back to Skeleton_NoArcher; variant rows are
    /// disabled clones, so they are never returned.
    /// </summary>
    private static SpawnSystem.SpawnData FindSkeleton(RandomEvent raid) =>
        raid.m_spawn.Find(row => IsSkeleton(row, "Skeleton")) ??
        raid.m_spawn.Find(row => IsSkeleton(row, "Skeleton_NoArcher"));

    private static bool IsSkeleton(SpawnSystem.SpawnData row, string name) =>
        row != null && row.m_enabled && row.m_prefab != null && row.m_prefab.name == name;

    /// <summary>
    /// A null previous event is harmless because Clear accepts a null list.
    /// </summary>
    private static void ClearRetired(RandomEvent previous, RandomEvent definition, RandomEvent running, RandomEvent active)
    {
        if (previous != definition && previous != running && previous != active) OssuaryRaidRules.Clear(previous?.m_spawn);
    }

    /// <summary>
    /// Also clears the system's current, active and forced events, which may hold variant rows even
    /// when they are not tracked.
    /// </summary>
    internal static void Clear()
    {
        OssuaryRaidRules.Clear(_definition?.m_spawn);
        OssuaryRaidRules.Clear(_running?.m_spawn);
        OssuaryRaidRules.Clear(_active?.m_spawn);
        RandEventSystem events = RandEventSystem.instance;
        if (events != null)
        {
            OssuaryRaidRules.Clear(events.GetCurrentRandomEvent()?.m_spawn);
            OssuaryRaidRules.Clear(events.GetActiveEvent()?.m_spawn);
            OssuaryRaidRules.Clear(events.m_forcedEvent?.m_spawn);
        }
        _active = null;
        _running = null;
        _definition = null;
        _anchor = null;
        _lastRefreshFrame = -1;
    }

    internal static class Patches
    {
        [HarmonyPatch(typeof(SpawnSystem), nameof(SpawnSystem.UpdateSpawnList))]
        [HarmonyTranspiler]
        private static IEnumerable<CodeInstruction> ShareSkeletonSpawns(IEnumerable<CodeInstruction> instructions)
        {
            // Finds the single calls to GetNrOfZDOInstances, HaveInstanceInRange and Spawn, plus
            // the last int Mathf.Min, so that the spawn-row load four instructions before the
            // count call can be copied as an extra argument.
            List<CodeInstruction> code = instructions.ToList();
            MethodInfo min = AccessTools.Method(typeof(Mathf), nameof(Mathf.Min), new[] { typeof(int), typeof(int) });
            int countCall = FindCall(code, AccessTools.Method(typeof(SpawnSystem), nameof(SpawnSystem.GetNrOfZDOInstances))),
                rangeCall = FindCall(code, AccessTools.Method(typeof(SpawnSystem), nameof(SpawnSystem.HaveInstanceInRange))),
                spawnCall = FindCall(code, AccessTools.Method(typeof(SpawnSystem), nameof(SpawnSystem.Spawn))),
                minCall = code.FindLastIndex(i => i.Calls(min));
            // Requires the spawner local and its m_prefab field before the count call, then a
            // store, two local loads and an add after it. It also requires exactly two int Min
            // calls, in the order count, range check, Min, Spawn. Any mismatch leaves the method
            // untouched.
            if (countCall < 4 || countCall + 4 >= code.Count || !code[countCall - 4].IsLdloc() ||
                !code[countCall - 3].LoadsField(AccessTools.Field(typeof(SpawnSystem.SpawnData), nameof(SpawnSystem.SpawnData.m_prefab))) ||
                !code[countCall + 1].IsStloc() || !code[countCall + 2].IsLdloc() ||
                !code[countCall + 3].IsLdloc() ||
                code[countCall + 4].opcode != OpCodes.Add ||
                rangeCall <= countCall || minCall <= rangeCall || spawnCall <= minCall ||
                code.Count(i => i.Calls(min)) != 2)
            {
                MwLog.WarnOnce("creatures.ossuary.raid",
                    "Skeleton surprise roster unavailable: native spawn loop changed");
                _patched = false; return code;
            }
            // This copied load becomes GroupSize's spawnedThisPass argument;
            // Ldarg_3 (argument 3, counting this) supplies the eventSpawners flag to GroupSize and
            // InRange.
            CodeInstruction spawnedThisPass = new CodeInstruction(code[countCall + 3].opcode, code[countCall + 3].operand);
            // Calls are replaced from the highest index down, because inserting arguments shifts
            // every later instruction. Spawn's static signature matches the instance call with the
            // SpawnSystem first, so only its target changes.
            ReplaceCall(code, spawnCall, nameof(Spawn));
            ReplaceCall(code, minCall, nameof(GroupSize), spawnedThisPass,
                new CodeInstruction(code[countCall - 4].opcode, code[countCall - 4].operand), new CodeInstruction(OpCodes.Ldarg_3));
            ReplaceCall(code, rangeCall, nameof(InRange),
                new CodeInstruction(code[countCall - 4].opcode, code[countCall - 4].operand), new CodeInstruction(OpCodes.Ldarg_3));
            ReplaceCall(code, countCall, nameof(Count), new CodeInstruction(code[countCall - 4].opcode, code[countCall - 4].operand));
            _patched = true;
            return code;
        }

        /// <summary>
        /// Returns -1 unless the target exists and is called exactly once.
        /// </summary>
        private static int FindCall(List<CodeInstruction> code, MethodInfo target) =>
            target != null && code.Count(i => i.Calls(target)) == 1 ? code.FindIndex(i => i.Calls(target)) : -1;

        private static void ReplaceCall(List<CodeInstruction> code, int index, string name, params CodeInstruction[] args)
        {
            CodeInstruction instruction = code[index];
            if (args.Length > 0)
            {
                // Labels and exception blocks move to the first inserted load, so branches that
                // jumped to the call also run the added loads.
                args[0].labels.AddRange(instruction.labels);
                args[0].blocks.AddRange(instruction.blocks);
                instruction.labels.Clear(); instruction.blocks.Clear();
                code.InsertRange(index, args);
            }
            // Becomes a static call to the OssuaryRaid method of that name, which takes the
            // original arguments followed by the inserted ones.
            instruction.opcode = OpCodes.Call;
            instruction.operand = AccessTools.Method(typeof(OssuaryRaid), name);
        }
    }
    private static int _lastRefreshFrame = -1;

    /// <summary>
    /// Only the anchor row, spawned for an event while creatures are allowed, uses the roster.
    /// </summary>
    private static bool UsesRoster(SpawnSystem.SpawnData spawner, bool eventSpawners) =>
        eventSpawners && spawner == _anchor && CreatureSession.Allowed;

    /// <summary>
    /// For the anchor, fighters in the nearby list that are flagged as event creatures are added to
    /// the native count, so they use up the skeleton row's limit.
    /// </summary>
    private static int Count(GameObject prefab, List<ZDO> nearby, bool eventSpawners, SpawnSystem.SpawnData spawner)
    {
        int count = SpawnSystem.GetNrOfZDOInstances(prefab, nearby, eventSpawners);
        if (UsesRoster(spawner, eventSpawners))
            foreach (ZDO zdo in nearby)
                if (OssuaryRaidRules.IsFighter(zdo.GetPrefab()) &&
                    zdo.GetBool(ZDOVars.s_eventCreature, false)) ++count;
        return count;
    }

    /// <summary>
    /// For the anchor, a fighter flagged as an event creature within distance, measured on the XZ
    /// plane, also counts as an instance in range.
    /// </summary>
    private static bool InRange(GameObject prefab, Vector3 center, float distance,
        SpawnSystem.SpawnData spawner, bool eventSpawners)
    {
        if (SpawnSystem.HaveInstanceInRange(prefab, center, distance)) return true;
        if (!UsesRoster(spawner, eventSpawners)) return false;
        foreach (BaseAI instance in BaseAI.BaseAIInstances)
            if (instance is MonsterAI ai)
            {
                ZDO zdo = ai.m_nview?.GetZDO();
                if (zdo != null && OssuaryRaidRules.IsFighter(zdo.GetPrefab()) &&
                    zdo.GetBool(ZDOVars.s_eventCreature, false) && Utils.DistanceXZ(ai.transform.position, center) < distance)
                    return true;
            }
        return false;
    }

    /// <summary>
    /// Example for the anchor: desired 3, remaining 5 and spawnedThisPass 4 give Min(3, 1) = 1, and
    /// with 6 already spawned the result is 0. Other rows, and an anchor with m_maxSpawned 0, keep
    /// Min(desired, remaining).
    /// </summary>
    private static int GroupSize(int desired, int remaining, int spawnedThisPass,
        SpawnSystem.SpawnData spawner, bool eventSpawners) =>
        UsesRoster(spawner, eventSpawners) && spawner.m_maxSpawned > 0
            ? OssuaryRaidRules.GroupSize(desired, remaining, spawnedThisPass) : Math.Min(desired, remaining);

    /// <summary>
    /// Swaps the anchor for a random variant row of the active raid. Headsman rows are held back
    /// while a headsman is alive, so this path never adds a second one.
    /// </summary>
    private static void Spawn(SpawnSystem system, SpawnSystem.SpawnData spawner, Vector3 point, bool eventSpawners)
    {
        if (UsesRoster(spawner, eventSpawners) && !SpawnSystem.m_nospawn)
            spawner = OssuaryRaidRules.Select(_active.m_spawn, spawner,
                max => UnityEngine.Random.Range(0, max), row => OssuaryRaidRules.IsHeadsman(row) && HeadsmanAlive());
        system.Spawn(spawner, point, eventSpawners);
    }

    /// <summary>
    /// Counts only event creatures with the headsman prefab hash whose character exists and is not
    /// dead.
    /// </summary>
    private static bool HeadsmanAlive()
    {
        int hash = StringExtensionMethods.GetStableHashCode(OssuaryRaidRules.Headsman);
        foreach (BaseAI instance in BaseAI.BaseAIInstances)
            if (instance is MonsterAI ai)
            {
                ZDO zdo = ai.m_nview?.GetZDO();
                if (zdo != null && zdo.GetPrefab() == hash && zdo.GetBool(ZDOVars.s_eventCreature, false) &&
                    ai.m_character != null && !ai.m_character.IsDead()) return true;
            }
        return false;
    }
}

/// <summary>Pure Skeleton Surprise retention and replacement rules.</summary>
public static class OssuaryRaidRules
{
    private const string EntryPrefix = "MW_SkeletonSurprise_";
    public const string Headsman = "MW_CryptHeadsman";
    /// <summary>
    /// Pairs a definition key, passed to resolve and to the switch check, with the prefab name that
    /// forms both the row name and the hash key.
    /// </summary>
    private static readonly (string, string)[] Fighters =
    {
        ("ossuary_archer", "MW_OssuaryArcher"), ("ossuary_blademan", "MW_OssuaryBlademan"),
        ("ossuary_bolter", "MW_OssuaryBolter"), ("ossuary_crusher", "MW_OssuaryCrusher"),
        ("ossuary_hewer", "MW_OssuaryHewer"), ("ossuary_knifer", "MW_OssuaryKnifer"),
        ("ossuary_lancer", "MW_OssuaryLancer"), ("ossuary_reaper", "MW_OssuaryReaper"),
        ("crypt_headsman", Headsman)
    };
    /// <summary>
    /// Keyed by the stable hash of the prefab name; a duplicate name would make ToDictionary throw
    /// when the type initializes.
    /// </summary>
    private static readonly Dictionary<int, (string, string)> FightersByHash = Fighters.ToDictionary(
        fighter => StringExtensionMethods.GetStableHashCode(fighter.Item2));

    internal static bool IsFighter(int prefabHash) => FightersByHash.ContainsKey(prefabHash);

    internal static bool IsEnabledFighter(int prefabHash, Func<string, bool> enabled) =>
        FightersByHash.TryGetValue(prefabHash, out (string, string) fighter) && enabled(fighter.Item1);

    /// <summary>
    /// Variant rows are recognised only by the ordinal name prefix.
    /// </summary>
    public static bool IsVariant(SpawnSystem.SpawnData row) =>
        row != null && row.m_name?.StartsWith(EntryPrefix, StringComparison.Ordinal) == true;

    public static void Refresh(List<SpawnSystem.SpawnData> spawns, SpawnSystem.SpawnData skeleton,
        Func<string, string, GameObject> resolve)
    {
        // With no skeleton row to copy, every variant row is removed.
        if (skeleton == null) { Clear(spawns); return; }
        foreach ((string def, string id) in Fighters)
        {
            string name = EntryPrefix + id;
            int existing = spawns.FindIndex(row => row?.m_name == name);
            GameObject prefab = resolve(def, id);
            // A fighter that does not resolve loses its row. The is null pattern tests the
            // reference only, not Unity's destroyed-object equality.
            if (prefab is null)
            {
                if (existing >= 0) spawns.RemoveAt(existing);
                continue;
            }
            // A row is rebuilt only when it is missing or its prefab object has changed. Otherwise
            // the earlier clone, with the skeleton settings it had when copied, stays in place.
            if (existing < 0 || !ReferenceEquals(spawns[existing].m_prefab, prefab))
            {
                SpawnSystem.SpawnData clone = skeleton.Clone();
                clone.m_name = name; clone.m_prefab = prefab;
                // Disabled, so FindSkeleton never matches it, and given a zero m_maxSpawned.
                clone.m_enabled = false; clone.m_maxSpawned = 0;
                if (existing < 0) spawns.Add(clone); else spawns[existing] = clone;
            }
        }
    }

    public static void Clear(List<SpawnSystem.SpawnData> spawns) => spawns?.RemoveAll(IsVariant);

    /// <summary>
    /// Example: nine variants with the headsman held back leave 8 pickable, so roll(16) is called.
    /// A result of 0–7 picks that variant in list order, and 8–15 keeps the skeleton; with a
    /// uniform roll, the skeleton keeps half the spawns.
    /// </summary>
    public static SpawnSystem.SpawnData Select(List<SpawnSystem.SpawnData> spawns,
        SpawnSystem.SpawnData skeleton, Func<int, int> roll, Func<SpawnSystem.SpawnData, bool> held = null)
    {
        int available = 0;
        foreach (SpawnSystem.SpawnData row in spawns) if (Pickable(row, held)) ++available;
        if (available == 0) return skeleton;
        int choice = roll(available * 2);
        if (choice >= available) return skeleton;
        foreach (SpawnSystem.SpawnData row in spawns) if (Pickable(row, held) && choice-- == 0) return row;
        // Reached only if roll returns a negative number.
        return skeleton;
    }

    private static bool Pickable(SpawnSystem.SpawnData row, Func<SpawnSystem.SpawnData, bool> held) =>
        IsVariant(row) &&
        (held == null || !held(row));

    /// <summary>
    /// Matches the row name that Refresh builds from EntryPrefix and Headsman.
    /// </summary>
    public static bool IsHeadsman(SpawnSystem.SpawnData row) => row?.m_name == "MW_SkeletonSurprise_MW_CryptHeadsman";

    /// <summary>
    /// Clamped at zero, so a pass that has already spawned the remaining count yields no group.
    /// </summary>
    public static int GroupSize(int desired, int remaining, int spawnedThisPass) =>
        Math.Min(desired, Math.Max(0, remaining - spawnedThisPass));
}
