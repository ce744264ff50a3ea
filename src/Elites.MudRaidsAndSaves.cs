/*
 * Elite creature logic split across a static partial class, sharing hashed keys for values stored
 * on each creature's ZDO and several static tables. A throttled tick has each owning peer ask the
 * host for mud patches under creatures with mutation M129, and every peer then draws the patch
 * list it holds. Raid spawns are checked against a per-world count kept in global keys, and the
 * host broadcasts a message when the elite level cap rises. When the StarLevelSystem plugin is
 * loaded, its health method is patched so that its six Character health calls go through
 * redirectors here. During a save, a PrepareSave postfix plans health values per ZDO and a later
 * SaveChunks prefix writes them into the rows being saved, so the two patches must run in that
 * order on the same save data.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Linq;
using BepInEx.Bootstrap;
using HarmonyLib;
using JetBrains.Annotations;
using UnityEngine;
using CyriBex.Core;
using Debug = UnityEngine.Debug;
using Random = UnityEngine.Random;
namespace CyriBex.Creatures
{
public static partial class Elites
{
    /// <summary>
    /// Keyed weakly by the save data object, so a plan lives only as long as that save;
    /// PlanHealthProjection fills it and ProjectSavedHealth reads it.
    /// </summary>
    static readonly ConditionalWeakTable<ZDOMan.SaveData, Dictionary<ZDOID, HealthProjection>> HealthProjections = new();
    /// <summary>
    /// GetStableHashCode gives the same int on every peer, so host and clients read and write these
    /// ZDO values under matching keys.
    /// </summary>
    static readonly int LevelKey = "cyribex.elite".GetStableHashCode();
    static readonly int AffixKey = "cyribex.elite_affix".GetStableHashCode();
    static readonly int MutationsKey = "cyribex.elite_mutations".GetStableHashCode();
    static readonly int SplinterGenKey = "cyribex.splinter_gen".GetStableHashCode();
    static readonly int LineageUserKey = "cyribex.elite_lineage_user".GetStableHashCode();
    static readonly int LineageIdKey = "cyribex.elite_lineage_id".GetStableHashCode();
    static readonly int LineageKindKey = "cyribex.elite_lineage_kind".GetStableHashCode();
    static readonly string[] BroodIds = { "M14" };
    static readonly int SpawnPosKey = "cyribex.elite_spawn".GetStableHashCode();
    static readonly int VeiledUntilKey = "cyribex.veiled_until_network".GetStableHashCode();
    static readonly int RevivePendingKey = "mw.revive_pending".GetStableHashCode();
    static readonly int DeathRattleKey = "mw.death_rattle_until".GetStableHashCode();
    static readonly int OpeningKey = "mw.strike.opening".GetStableHashCode();
    static readonly int FlurryKey = "mw.strike.flurry".GetStableHashCode();
    static readonly int StrikeLastKey = "mw.strike.last".GetStableHashCode();
    static readonly int ColdHash = "Cold".GetStableHashCode();
    static readonly int FreezingHash = "Freezing".GetStableHashCode();
    static readonly List<GameObject> BeaconLights = new();
    static readonly List<ItemTime> AttackTimeScratch = new();
    static readonly AuraCarrierRules AuraScan = new();
    static float _frostUntil = float.NegativeInfinity;

    /// <summary>
    /// GetHashZDOID yields a pair of hash keys, because a ZDOID is stored on a ZDO as two separate
    /// values.
    /// </summary>
    static readonly KeyValuePair<int, int> CloneChild = ZDO.GetHashZDOID("MW_CloneChild");
    static readonly KeyValuePair<int, int> CloneParent = ZDO.GetHashZDOID("MW_CloneParent");
    static readonly int LuckyKey = "cyribex.lucky".GetStableHashCode();
    static readonly EliteAuthorityRules<ZDOID> Authority = new();
    static readonly HashSet<ZDOID> GrantedCarriers = new();
    static readonly GrowthReceiptRules<ZDOID> Growth = new();
    static readonly SunderCooldownRules<ZDOID> SunderReceived = new();
    static readonly SunderRelayRules<ZDOID> SunderRelay = new();
    static readonly KillReceiptRules<ZDOID> GiftReceipts = new();
    /// <summary>
    /// Per-connection entries are held weakly, so an entry goes away together with its ZRpc.
    /// </summary>
    static ConditionalWeakTable<ZRpc, object> GiftPeers = new();
    static readonly string[] GiftCleared = { "Poison", "Cold", "Freezing", "Wet" };
    static readonly string[] HarvestPrefabs = { "RaspberryBush", "BlueberryBush", "CloudberryBush", "Pickable_Mushroom", "Pickable_Mushroom_yellow" };
    static readonly KillReceiptRules<ZDOID> HarvestReceipts = new();
    static readonly HarvestRefusalRules<ZDOID> HarvestRefusals = new();
    static readonly List<ZDO> HarvestNearby = new();

    /// <summary>
    /// Runs once per call site tick but does work at most four times a second: the host prunes
    /// expired patches, clients poll the host, owned M129 creatures standing on walkable ground
    /// request a patch, and the held patch list is then drawn.
    /// </summary>
    static void TickMudbound()
    {
        // A new or vanished scene clears all mud state once and remembers the new scene, so
        // patches from a previous world are never drawn in the next one.
        if (ZNetScene.instance != _mudScene) { ClearMudbound(); _mudScene = ZNetScene.instance; }
        // Clearing both the host list and the client copy here means nothing is drawn while the
        // mutation or the feature is off.
        if (_mudScene == null || !CreatureSession.Allowed || !Enabled || !MutationOn("M129"))
        { MudPatches.Clear(); MudReceived.Clear(); return; }
        // Throttle: at Time.time 10.1 the next pass is allowed at 10.35.
        if (Time.time < _mudNext) return;
        _mudNext = Time.time + 0.25f;
        // Without a routed RPC instance there is no way to reach the host, so the tick stops
        // before touching creatures.
        RegisterRpc(); if (_rpc == null) return;
        // The host owns the patch list and prunes it at MudNow, while a client asks for the list
        // at most every 0.5 s, sending ZDOID.None and 0f in place of a creature id and height.
        if (ServerAuthority) PruneMud(MudNow);
        else if (Time.time >= _mudSync)
        { _mudSync = Time.time + 0.5f;
          _rpc.InvokeRoutedRPC(_rpc.GetServerPeerID(), MudRequestRpc, ZDOID.None, 0f); }
        foreach (var c in Character.GetAllCharacters())
        {
            // Players never request patches, and a creature is only handled on the peer for which
            // Owned returns true.
            if (!Owned(c) || c.IsPlayer()) continue;
            if (!MutationRules.Has(Of(c).MutationIds, "M129")) continue;
            var id = c.m_nview.GetZDO().m_uid;
            if (c.IsTamed() || !c.IsOnGround()) continue;
            var here = c.transform.position;
            // Step gets the time and the horizontal position, and a false result skips this
            // creature for the current pass.
            if (!MudOwners.GetOrCreateValue(c).Step(Time.timeAsDouble, here.x, here.z)) continue;
            var mask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain");
            // The ray starts half a metre above the feet, and hits whose normal.y is below 0.65
            // (slopes steeper than about 49 degrees) are rejected, so patches only form on fairly
            // flat ground.
            if (!Physics.Raycast(here + Vector3.up * .5f, Vector3.down, out var hit, 1f, mask,
                    QueryTriggerInteraction.Ignore) || hit.normal.y < .65f) continue;
            // On the host the request is handled directly with its own server peer id instead of
            // routing an RPC to itself.
            if (ServerAuthority) RequestMud(_rpc.GetServerPeerID(), id, hit.point.y);
            else _rpc.InvokeRoutedRPC(_rpc.GetServerPeerID(), MudRequestRpc, id, hit.point.y);
        }
        // The host draws its authoritative list and a client draws its last received copy, each
        // with the remaining lifetime Until minus MudNow.
        IReadOnlyList<MudboundPatches<ZDOID>.Patch> patches = ServerAuthority ? MudPatches.Active : MudReceived;
        foreach (var patch in patches)
            MutationVisuals.Mud(patch.Source, patch.Sequence, new Vector3(patch.X, patch.Y, patch.Z), patch.Until - MudNow);
    }

    /// <summary>
    /// With Conditional("DEBUG"), calls are dropped and their arguments not evaluated in builds
    /// without that symbol.
    /// </summary>
    [Conditional("DEBUG")]
    static void TraceMud(string stage, ZDOID id, string reason, long sender = 0L, float floor = 0f, float detail = 0f)
    {
    }

    /// <summary>
    /// True for ZDOs flagged as event creatures, or for ones inside the active raid area whose
    /// prefab is enabled kin or matches the hashed prefab name of a raid spawn row that is not a
    /// kin row.
    /// </summary>
    static bool RaidCandidate(ZDO zdo)
    {
        if (zdo.GetBool(ZDOVars.s_eventCreature, false)) return true;
        var raid = RandEventSystem.instance?.m_randomEvent;
        if (raid == null || !RandEventSystem.instance.IsInsideRandomEventArea(raid, zdo.GetPosition())) return false;
        if (RaidRoster.IsEnabledKin(raid, zdo.GetPrefab())) return true;
        foreach (var spawn in raid.m_spawn)
            if (spawn.m_prefab != null && !RaidRosterRules.IsKinRow(spawn)
                && Utils.GetPrefabName(spawn.m_prefab).GetStableHashCode() == zdo.GetPrefab()) return true;
        return false;
    }

    /// <summary>
    /// Non-raid or non-elite results pass unchanged, and a raid elite with no zone system or no
    /// active event returns default. A surviving elite advances the counter: with used at 2, the
    /// key for 3 is set, so the next raid check reads the higher count.
    /// </summary>
    static EliteRules.Elite LimitRaid(EliteRules.Elite elite, Vector3 position, bool raid)
    {
        if (!raid || !elite.Is) return elite;
        var zone = ZoneSystem.instance;
        if (zone == null || RandEventSystem.instance?.m_randomEvent == null) return default;
        var used = RaidEliteRules.Used(zone.GetGlobalKey("MWRaidEliteUsed", out var value), value);
        elite = RaidEliteRules.Limit(elite, true, BossDefeatedAt(zone, position), used,
            RaidEliteRules.Allowance(DefeatedBosses(), HarderRaids));
        if (elite.Is) zone.SetGlobalKey(RaidEliteRules.UsedKeyFor(used + 1));
        return elite;
    }

    /// <summary>
    /// A biome with no boss key yields null, which counts as no boss defeated.
    /// </summary>
    static bool BossDefeatedAt(ZoneSystem zone, Vector3 position)
    {
        var key = RaidEliteRules.BossKey(BiomeAt(position));
        return key != null && zone.GetGlobalKey(key);
    }

    static readonly string[] HostileEffectIds = { "M78", "M83", "M57", "M61", "M63", "M64" };
    static readonly string[] HostileAuraIds = { "M57", "M61", "M63", "M64" };
    static float _auraScan = float.NegativeInfinity;
    static readonly TemplateListRules<StatusEffect> HostileSlowLists = new();
    static readonly List<StatusEffect> HostileSlowTemplates = new();
    static readonly Dictionary<string, int> HostileHashes = BuildHostileHashes();

    static MutationSelectionRules SelectionRules(ZDO zdo) => Selection(zdo).Rules;
    /// <summary>
    /// State is attached weakly per ZDO object. If the stored Id differs from the ZDO's uid, the
    /// object now stands for another entity, so its rules and pending reconcile are reset instead
    /// of leaking over.
    /// </summary>
    static SelectionState Selection(ZDO zdo)
    {
        var state = Selections.GetValue(zdo, key => new SelectionState { Id = key.m_uid });
        if (state.Id != zdo.m_uid)
        {
            state.Id = zdo.m_uid;
            state.Rules = new MutationSelectionRules();
            state.RollReconcile = null;
        }
        return state;
    }
    static void InvalidateMutations() => _mutationGeneration++;
    /// <summary>
    /// The roll delegate is only evaluated if ReadSelection calls it, so no random roll happens
    /// unless that path needs one.
    /// </summary>
    static string[] ReadLegacySelection(ZDO zdo, int level)
        => MutationRules.ReadSelection(false, null, zdo.GetInt(AffixKey, 0), zdo.IsOwner(),
            () => MutationRules.Roll(level, BiomeAt(zdo.GetPosition()), () => Random.value, MutationPool(zdo.GetPrefab()), 100));

    /// <summary>
    /// Runs only on the host. Missing config entries fall back to "Normal", chance 5 and max level
    /// 3. A level of zero or less means no rise, and peer id 0L sends the message to every peer.
    /// </summary>
    static void AnnounceTier(int before)
    {
        if (!ServerAuthority || !Enabled || _tiers == null) return;
        var level = WorldTierRules.Rise(true, _tiers.Value, _preset == null ? "Normal" : _preset.Value,
            _chance == null ? 5f : _chance.Value, _maxLevel == null ? EliteRules.DefaultMaxLevel : Mathf.RoundToInt(_maxLevel.Value),
            before, DefeatedBosses());
        var rpc = ZRoutedRpc.instance;
        if (level <= 0 || rpc == null) return;
        rpc.InvokeRoutedRPC(0L, "ShowMessage", (int)MessageHud.MessageType.TopLeft,
            Lang.T("creatures.tier_rise", "Elite creatures grow stronger: they can now reach level {0}.", level));
    }

    static void RefreshStarHealthPatch()
    {
        // Binds at most once and only when the plugin is loaded; ClearStarHealthPatch resets the
        // field so a later call can bind again.
        if (_starHealthPatch != null || !Chainloader.PluginInfos.TryGetValue(StarLevelSystemGuid, out var info)) return;
        try
        {
            var assembly = info.Instance?.GetType().Assembly;
            var method = FindStarHealthMethod(assembly, StarHealthType, StarHealthCache, typeof(Character));
            if (method == null) { WarnStarHealthMismatch(); return; }
            StarHealthHarmony.Patch(method, transpiler: new HarmonyMethod(typeof(Elites), nameof(UseBaselineStarHealth)));
            _starHealthPatch = method;
            var lookup = assembly.GetType("StarLevelSystem.Data.CompositeLazyCache")
                ?.GetMethod("GetCacheEntry", BindingFlags.Public | BindingFlags.Static | BindingFlags.ExactBinding,
                    null, new[] { typeof(ZDOID) }, null);
            // The cache getter is kept only if it returns exactly the patched method's second
            // parameter type, so its result can be passed straight into that method in
            // RefreshUnconfirmedStarMaximum.
            if (lookup?.ReturnType == method.GetParameters()[1].ParameterType) _getStarCacheEntry = lookup;
        }
        catch (Exception) { WarnStarHealthMismatch(); }
    }
    /// <summary>
    /// Unpatch is limited to this Harmony id, so other patches on the same method stay. All three
    /// binding fields are reset together.
    /// </summary>
    static void ClearStarHealthPatch()
    {
        if (_starHealthPatch == null) return;
        StarHealthHarmony.Unpatch(_starHealthPatch, HarmonyPatchType.Transpiler, StarHealthHarmony.Id);
        _starHealthPatch = null; _getStarCacheEntry = null; _starHealthShapeMatched = false;
    }
    static void RefreshUnconfirmedStarMaximum(Character c, ZDO zdo)
    {
        // Only stand-down creatures whose star baseline is still unconfirmed and whose live level
        // equals the stored level are refreshed, and only when the transpile matched all calls.
        if (!_starHealthShapeMatched || _getStarCacheEntry == null || !TryStandDownMutation(c, out _)
            || zdo.GetBool(EliteHealthRules.StarBaselineConfirmedKey, false)
            || c.GetLevel() != zdo.GetInt(ZDOVars.s_level, c.GetLevel())) return;
        try
        {
            // Both members are static, so they are invoked with a null target. After a failure the
            // getter is dropped, so later calls return at the guard instead of failing again.
            var cached = _getStarCacheEntry.Invoke(null, new object[] { zdo.m_uid });
            if (cached != null) _starHealthPatch.Invoke(null, new object[] { c, cached });
        }
        catch (Exception) { _getStarCacheEntry = null; MwLog.WarnOnce("creatures.starhealth.refresh",
            "Creatures could not refresh health from the installed StarLevelSystem."); }
    }
    internal static bool HasStarHealthBinding => _starHealthPatch != null && _starHealthShapeMatched;

    /// <summary>
    /// Requires the exact static signature (character type, cache type), a void return and no open
    /// generics; any other shape yields null.
    /// </summary>
    internal static MethodInfo FindStarHealthMethod(Assembly assembly, string healthType, string cacheType, Type characterType)
    {
        var cache = assembly?.GetType(cacheType);
        if (cache == null) return null;
        var method = assembly.GetType(healthType)?.GetMethod("ApplyHealthModifications",
            BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.ExactBinding,
            null, new[] { characterType, cache }, null);
        return method?.ReturnType == typeof(void) && !method.ContainsGenericParameters ? method : null;
    }

    static void WarnStarHealthMismatch()
        => MwLog.WarnOnce("creatures.starhealth", "Creatures could not bind the installed StarLevelSystem health update.");

    /// <summary>
    /// Harmony calls this while patching, and the out argument records whether all six calls were
    /// found.
    /// </summary>
    static IEnumerable<CodeInstruction> UseBaselineStarHealth(IEnumerable<CodeInstruction> instructions)
        => RewriteStarHealthCalls(instructions, typeof(Character), out _starHealthShapeMatched);

    static IEnumerable<CodeInstruction> RewriteStarHealthCalls(
        IEnumerable<CodeInstruction> instructions, Type characterType, out bool matched)
    {
        var code = instructions.ToList();
        var calls = new[]
        {
            (AccessTools.Method(characterType, nameof(Character.GetMaxHealth), Type.EmptyTypes), AccessTools.Method(typeof(Elites), nameof(ReadStarMaximum))),
            (AccessTools.Method(characterType, nameof(Character.GetMaxHealthBase), Type.EmptyTypes), AccessTools.Method(typeof(Elites), nameof(ReadStarGuardBase))),
            (AccessTools.Method(characterType, nameof(Character.GetHealth), Type.EmptyTypes), AccessTools.Method(typeof(Elites), nameof(ReadStarHealth))),
            (AccessTools.Method(characterType, nameof(Character.SetMaxHealth), new[] { typeof(float) }), AccessTools.Method(typeof(Elites), nameof(WriteStarMaximum))),
            (AccessTools.Method(characterType, nameof(Character.SetHealth), new[] { typeof(float) }), AccessTools.Method(typeof(Elites), nameof(WriteStarHealth))),
            (AccessTools.Method(characterType, nameof(Character.Heal), new[] { typeof(float), typeof(bool) }), AccessTools.Method(typeof(Elites), nameof(HealStarHealth))),
        };
        // Each of the six Character calls must appear exactly once; with zero or two copies of
        // any, the body is returned unchanged and the binding stays unconfirmed.
        matched = calls.All(p => p.Item1 != null && code.Count(i => i.Calls(p.Item1)) == 1);
        if (!matched) { WarnStarHealthMismatch(); return code; }
        IEnumerable<CodeInstruction> current = code;
        // Each instance call is swapped for a static method that takes the Character as its first
        // argument, so for example callvirt GetMaxHealth becomes call ReadStarMaximum(Character).
        foreach (var pair in calls) current = Transpilers.MethodReplacer(current, pair.Item1, pair.Item2);
        return current;
    }

    /// <summary>
    /// Stand-down and full-star creatures report their stored baseline to the other plugin, and all
    /// other creatures report the live maximum.
    /// </summary>
    static float ReadStarMaximum(Character c)
        => TryStandDownMutation(c, out var value) || TryFullStarHealth(c, out value)
            ? StarBaseline(c, c.m_nview.GetZDO(), value) : c.GetMaxHealth();

    static float ReadStarGuardBase(Character c)
    {
        var raw = c.GetMaxHealthBase();
        if (!TryStandDownMutation(c, out var value) && !TryFullStarHealth(c, out value)) return raw;
        var zdo = c.m_nview.GetZDO();
        return StarModRules.GuardBase(raw, StarBaseline(c, zdo, value),
            zdo.GetBool(EliteHealthRules.StarBaselineConfirmedKey, false),
            zdo.GetInt(EliteHealthRules.StarLevelKey, 0), c.GetLevel());
    }

    /// <summary>
    /// During a refit the baseline itself is returned; otherwise current health is rescaled from
    /// the live maximum onto the baseline scale.
    /// </summary>
    static float ReadStarHealth(Character c)
    {
        if (!TryStandDownMutation(c, out var value) && !TryFullStarHealth(c, out value)) return c.GetHealth();
        var baseline = StarBaseline(c, c.m_nview.GetZDO(), value);
        return _inRefit ? baseline : StarModRules.ScaleCurrentHealth(c.GetHealth(), c.GetMaxHealth(), baseline);
    }

    static void WriteStarMaximum(Character c, float maximum)
    {
        if (TryStandDownMutation(c, out var value)) SetStarMaximum(c, c.m_nview.GetZDO(), maximum, value, c.GetLevel(), true);
        else if (TryFullStarHealth(c, out value)) WriteFullStarMaximum(c, c.m_nview.GetZDO(), maximum, value, c.GetLevel(), true);
        else c.SetMaxHealth(maximum);
    }

    /// <summary>
    /// Converts a value on the baseline scale back to the live maximum scale, with the same
    /// arguments as ReadStarHealth but in reverse order.
    /// </summary>
    static float DisplayStarHealth(Character c, float health)
        => TryStandDownMutation(c, out var value)
            ? StarModRules.ScaleCurrentHealth(health, StarBaseline(c, c.m_nview.GetZDO(), value), c.GetMaxHealth())
            : health;

    /// <summary>
    /// Health writes from the other plugin are dropped for full-star creatures.
    /// </summary>
    static void WriteStarHealth(Character c, float health)
    {
        if (!TryFullStarHealth(c, out _)) c.SetHealth(DisplayStarHealth(c, health));
    }

    /// <summary>
    /// Heals from the other plugin are dropped for full-star creatures and for stand-down creatures
    /// during a refit. Other stand-down heals are rescaled, and the resulting live maximum is then
    /// written back through DayScale.
    /// </summary>
    static void HealStarHealth(Character c, float health, bool showText)
    {
        if (TryFullStarHealth(c, out _)) return;
        if (!TryStandDownMutation(c, out _)) { c.Heal(health, showText); return; }
        if (_inRefit) return;
        c.Heal(DisplayStarHealth(c, health), showText);
        DayScale.WriteHealth(c, c.m_nview.GetZDO(), c.GetMaxHealth());
    }

    static readonly MudboundPatches<ZDOID> MudPatches = new();
    static readonly List<MudboundPatches<ZDOID>.Patch> MudReceived = new();
    static ConditionalWeakTable<ZRpc, MudPeer> MudPeers = new();
    static MudPeer MudHost = new();
    static ConditionalWeakTable<ZDO, SelectionState> Selections = new();
    /// <summary>
    /// A separate Harmony id lets ClearStarHealthPatch remove only this transpiler.
    /// </summary>
    static readonly Harmony StarHealthHarmony = new("miteren.cyribex.creatures.starhealth");

    static partial class Patches
    {
        /// <summary>
        /// HitReceiptBegin pushes these values onto HitMarks before resetting them, so an
        /// RPC_Damage that starts while another is being handled keeps the outer values on the
        /// stack.
        /// </summary>
        static bool HitAccepted, BlockHeld; static long HitSender;

        [HarmonyPatch(typeof(ZDOMan), "PrepareSave"), HarmonyPostfix, HarmonyPriority(Priority.Last)]
        static void PlanHealthProjection(ZDOMan __instance)
        {
            var data = __instance.m_saveData; var scene = ZNetScene.instance;
            if (!ServerAuthority || !CreatureSession.Allowed || data?.m_objectsByChunk == null || scene == null) return;
            var standingDown = StandingDown;
            var projections = new Dictionary<ZDOID, HealthProjection>();
            foreach (var chunk in data.m_objectsByChunk)
                foreach (var zdo in chunk.Item2)
                {
                    if (zdo.GetInt(LevelKey, 0) <= 0 || BossAspects.IsAspectSpawn(zdo) || HeadsmanSummons.Marked(zdo))
                        continue;
                    var stored = zdo.GetFloat(ZDOVars.s_maxHealth, 0f);
                    // While standing down, only ZDOs whose stored maximum equals the applied
                    // health value are projected.
                    if (stored <= 0f || standingDown && !stored.Equals(zdo.GetFloat(EliteHealthRules.AppliedHealthKey, 0f))) continue;
                    var prefab = scene.GetPrefab(zdo.GetPrefab());
                    if (prefab == null || prefab.name.StartsWith("MW_", StringComparison.Ordinal)
                        || RuntimePrefabs.Defined(prefab.name)) continue;
                    var defaults = prefab.GetComponent<Character>(); if (defaults == null || defaults.IsPlayer() || defaults.IsBoss()) continue;
                    // Levels of zero or below are treated as 1, so the plain maximum is never zero
                    // from the level alone.
                    var level = Math.Max(1, zdo.GetInt(ZDOVars.s_level, 1));
                    var starBaseline = standingDown ? zdo.GetFloat(EliteHealthRules.StarBaselineKey, 0f) : ConfirmedFullStarBaseline(zdo, level);
                    var plain = starBaseline > 0f ? starBaseline : defaults.GetMaxHealthBase() * level;
                    var meal = StoredMeal(zdo);
                    var measured = meal > 0f ? EliteRules.MeasuredHealthMaximum(stored, starBaseline > 0f ? stored : FormulaMaximum(zdo, defaults, level), meal) : stored;
                    float savedHealth; var hasHealth = zdo.GetFloat(ZDOVars.s_health, out savedHealth);
                    if (EliteRules.SaveProjectsHealth(standingDown, true, stored, plain, meal, hasHealth, savedHealth))
                        projections[zdo.m_uid] = new HealthProjection { Plain = plain, Measured = measured };
                }
            // Nothing is attached for an empty plan. ConditionalWeakTable.Add throws if this save
            // data already carries a plan.
            if (projections.Count > 0) HealthProjections.Add(data, projections);
        }

        [HarmonyPatch(typeof(ZDOMan), "SaveChunks"), HarmonyPrefix, HarmonyPriority(Priority.Last)]
        static void ProjectSavedHealth(ZDOMan __instance, bool __runOriginal = true)
        {
            var data = __instance.m_saveData; var rows = ZDOExtraData.s_saveFloats;
            if (!__runOriginal || data == null || rows == null || !HealthProjections.TryGetValue(data, out var plan)) return;
            foreach (var pair in plan)
                if (rows.TryGetValue(pair.Key, out var row) && EliteHealthRules.ProjectHealthRow(row, pair.Value.Plain, pair.Value.Measured) is { } projected)
                    rows[pair.Key] = projected;
        }

        [HarmonyPatch(typeof(Character), "RPC_Damage"), HarmonyPrefix]
        static void HitReceiptBegin(long sender, out bool __state) { __state = true;
            HitMarks.Push(new HitMark { Accepted = HitAccepted, BlockHeld = BlockHeld, Sender = HitSender });
            HitAccepted = false; BlockHeld = false; HitSender = sender; }

        static bool PlayerHitByCreature(Character victim, HitData hit)
            => victim != null && hit != null && victim.IsPlayer() && hit.GetAttacker() is var attacker && attacker != null && !attacker.IsPlayer();
        static void SkipNote(Character victim, HitData hit, string reason)
        {
            if (PlayerHitByCreature(victim, hit)) MwLog.Debug($"elite contact: skipped, {reason}, victim={victim.name} attacker={hit.GetAttacker().name}");
        }

        [HarmonyPatch(typeof(Character), "ApplyDamage"), HarmonyPrefix]
        static void LeechBefore(Character __instance, HitData hit, out LeechMark __state)
        {
            __state = new LeechMark { Health = -1f };
            if (HitMarks.Count == 0 || __instance == null || __instance.m_nview == null || !__instance.m_nview.IsValid()
                || !__instance.m_nview.IsOwner())
            {
                if (PlayerHitByCreature(__instance, hit)) MwLog.Debug($"elite hit: ApplyDamage on {__instance.name} skipped by the receipt, marks={HitMarks.Count} owner={__instance.m_nview != null && __instance.m_nview.IsValid() && __instance.m_nview.IsOwner()}");
                return;
            }
            __state.Health = __instance.GetHealth();
        }
    }
}
}
