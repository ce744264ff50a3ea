/*
 * Wires the boss-aspect network messages and implements the summoned-minion, twin and Stormbound
 * strike behaviours, plus small tether lookups. The peer that owns a boss runs the Tick methods.
 * These write schedule timestamps into the boss ZDO and send spawn requests to the server peer.
 * The server checks each request in ReceiveSpawn, creates children through SpawnChild and hands
 * their ownership to the requester. Spawned children and request timers live in shared static
 * collections that ClearSpawns and CleanupChildren tear down. Timestamps are stored as longs in
 * units of 1e-7 of the Now clock, and each Tick method calls Register before invoking an RPC.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using HarmonyLib;
using CyriBex.Core;
using UnityEngine;

namespace CyriBex.Creatures;

public static partial class BossAspects
{
    /// <summary>
    /// Returns early when there is no routed RPC instance or the handlers are already bound to this
    /// same instance. Otherwise it strips handlers from any previous instance and binds all eleven
    /// to the current one.
    /// </summary>
    private static void Register()
    {
        if (ZRoutedRpc.instance is not { } rpc || ReferenceEquals(_rpc, rpc))
            return;
        // Unregister works on the instance held in _rpc, so it clears the previous instance and
        // leaves the new one untouched.
        Unregister();
        rpc.Register<ZDOID, int, string, int>(StampRpc, Receive);
        rpc.Register<ZDOID>(DeathRpc, ReceiveDeath);
        rpc.Register<ZDOID, long>(AltarStartedRpc, AltarStarted);
        rpc.Register<ZDOID, double>(AltarPressRpc, AltarPressed);
        rpc.Register<ZDOID, Vector3>(StormRpc, StormWarning);
        rpc.Register<ZDOID, Vector3, double>(GravityRpc, GravityWarning);
        rpc.Register<ZPackage>(EchoRpc, ReceiveEcho);
        rpc.Register<ZPackage>(SpawnRpc, ReceiveSpawn);
        rpc.Register<ZDOID>(SpawnStampRpc, ReceiveSpawnStamp);
        rpc.Register<ZDOID, ZDOID>(TetherAdmitRpc, OnTetherAdmit);
        rpc.Register<ZDOID>(TetherTickRpc, OnTetherTick);
        // Stored only after every binding succeeds, so a second call with the same instance
        // becomes a no-op.
        _rpc = rpc;
    }
    private static void Unregister()
    {
        // Each handler is removed from the function table by the stable hash of its RPC name, the
        // same name used when it was registered.
        _rpc?.m_functions.Remove(StampRpc.GetStableHashCode());
        _rpc?.m_functions.Remove(DeathRpc.GetStableHashCode());
        _rpc?.m_functions.Remove(AltarStartedRpc.GetStableHashCode());
        _rpc?.m_functions.Remove(AltarPressRpc.GetStableHashCode());
        _rpc?.m_functions.Remove(StormRpc.GetStableHashCode());
        _rpc?.m_functions.Remove(GravityRpc.GetStableHashCode());
        _rpc?.m_functions.Remove(EchoRpc.GetStableHashCode());
        _rpc?.m_functions.Remove(SpawnRpc.GetStableHashCode());
        _rpc?.m_functions.Remove(SpawnStampRpc.GetStableHashCode());
        _rpc?.m_functions.Remove(TetherAdmitRpc.GetStableHashCode());
        _rpc?.m_functions.Remove(TetherTickRpc.GetStableHashCode());
        // The tether clock is stopped together with the handlers, so it does not keep running
        // after they are gone.
        StopTetherClock();
        _rpc = null;
    }
    /// <summary>
    /// Applies an aspect stamp (selection and star count) to a boss ZDO. The ZDO must exist and
    /// still carry the sent prefab hash, which rejects a stamp aimed at a different object. The
    /// authority rule then weighs the sender against the server peer, local ownership and server
    /// role. Values are normalized and clamped before storage, and a locally instantiated object is
    /// refit at once.
    /// </summary>
    private static void Receive(long sender, ZDOID id, int prefab, string selection, int stars)
    {
        try
        {
            if (!CreatureSession.Allowed || _rpc == null || ZDOMan.instance == null)
                return;
            var zdo = ZDOMan.instance.GetZDO(id);
            if (zdo == null || zdo.GetPrefab() != prefab
                || !BossAspectAuthorityRules<ZDOID>.CanApply(sender, _rpc.GetServerPeerID(),
                    zdo.IsOwner(), Server))
                return;
            zdo.Set(SelectionKey, BossAspectRules.Normalize(selection));
            zdo.Set(StarsKey, BossStarRules.Clamp(stars));
            var obj = ZNetScene.instance == null ? null : ZNetScene.instance.FindInstance(id);
            if (obj) Refit(obj.GetComponent<Character>(), false);
        }
        catch (Exception error) { Warn("receive", error); }
    }
    /// <summary>
    /// Accepts a boss broadcast only from a nonzero sender that currently owns the boss ZDO. The
    /// boss must also have stored health above zero (an unset value counts as 1) and a non-empty
    /// aspect selection.
    /// </summary>
    private static bool BossEventSender(long sender, ZDOID id)
    {
        var zdo = ZDOMan.instance == null ? null : ZDOMan.instance.GetZDO(id);
        return sender != 0L && zdo != null && sender == zdo.GetOwner()
            && zdo.GetFloat(ZDOVars.s_health, 1f) > 0f && Selection(zdo).Length > 0;
    }
    /// <summary>
    /// Warns once per path key, so a failure repeated on every tick logs a single warning.
    /// </summary>
    private static void Warn(string path, Exception error) =>
        MwLog.WarnOnce("bossaspects." + path, $"Boss aspects {path} failed: {error.Message}");
    /// <summary>
    /// The second test recognizes a child by the parent id stored on its ZDO, even when this peer's
    /// local index has no entry for it.
    /// </summary>
    internal static bool IsAspectSpawn(ZDO zdo) =>
        zdo != null && (SpawnIndex.Entries.ContainsKey(zdo.m_uid)
            || !zdo.GetZDOID(SpawnParentHashes).IsNone());
    /// <summary>
    /// Registers ClearSpawns with the ledger so that summon state is torn down through it.
    /// </summary>
    private static void InitSpawns()
    {
        var harmony = new Harmony("miteren.cyribex.creatures.bossaspectspawns");
        harmony.PatchAll(typeof(SpawnPatches));
        LedgerTrack.Patch(harmony, "creatures boss aspect spawns");
        Ledger.Add("creatures boss summons", ClearSpawns);
    }
    /// <summary>
    /// Destroys ability objects and clears their maps. Next it destroys spawned ZDOs that this peer
    /// may remove: every one on the server, only owned ones on clients. Finally it clears all
    /// indexes regardless, so unowned children are forgotten locally but not destroyed.
    /// </summary>
    private static void ClearSpawns()
    {
        foreach (var ability in new List<SpawnAbility>(SpawnAbilities.Keys))
            if (ability) UnityEngine.Object.Destroy(ability.gameObject);
        SpawnAbilities.Clear();
        ParentAbilities.Clear();
        // Iterates a snapshot because DestroySpawn removes entries from SpawnIndex while the loop
        // runs.
        foreach (var id in new List<ZDOID>(SpawnIndex.Entries.Keys))
        {
            var zdo = ZDOMan.instance?.GetZDO(id);
            if (Server || (zdo != null && zdo.IsOwner()))
                DestroySpawn(id);
        }
        ZDOMan.instance?.SendDestroyed();
        SpawnIndex.Clear();
        SummonGrants.Clear();
        TwinRequests.Clear();
        Minions.Clear();
        TwinUsed.Clear();
        // Clears the marker that tags instantiations in progress, in case teardown interrupted a
        // spawn.
        _spawningBoss = ZDOID.None;
    }
    /// <summary>
    /// Marks the ZDO non-persistent and takes ownership with this session's id before destroying
    /// it. A live scene instance whose view holds this same ZDO is destroyed through the scene.
    /// Otherwise the bare ZDO is destroyed. The index entries are removed even when the ZDO is
    /// already gone.
    /// </summary>
    private static void DestroySpawn(ZDOID id)
    {
        var zdo = ZDOMan.instance == null ? null : ZDOMan.instance.GetZDO(id);
        if (zdo != null)
        {
            zdo.Persistent = false;
            zdo.SetOwner(ZDOMan.GetSessionID());
            var obj = ZNetScene.instance == null ? null : ZNetScene.instance.FindInstance(id);
            var view = obj == null ? null : obj.GetComponent<ZNetView>();
            if (view != null && view.GetZDO() == zdo) ZNetScene.instance.Destroy(obj);
            else ZDOMan.instance.DestroyZDO(zdo);
        }
        SpawnIndex.Remove(id);
        Minions.Remove(id);
        EchoSpawns.Remove(id);
    }
    /// <summary>
    /// The storm, gravity and echo state is local to each peer and is cleared everywhere. Twin
    /// timers, abilities and child spawns are server-held, so only the server drops them.
    /// </summary>
    private static void CleanupChildren(ZDOID parent)
    {
        PruneAbilities();
        ClearStorm(parent);
        ClearGravity(parent);
        ClearEcho(parent);
        if (!Server) return;
        TwinRequests.Remove(parent);
        if (ParentAbilities.TryGetValue(parent, out var abilities))
        {
            ParentAbilities.Remove(parent);
            foreach (var ability in new List<SpawnAbility>(abilities))
            {
                SpawnAbilities.Remove(ability);
                if (ability) UnityEngine.Object.Destroy(ability.gameObject);
            }
        }
        var children = SpawnIndex.Children(parent);
        // A null result means no children are recorded for this parent.
        if (children == null) return;
        foreach (var child in children) DestroySpawn(child);
    }
    /// <summary>
    /// Server-only. _spawningBoss holds the boss id during Instantiate so code that runs while the
    /// object is created can tell which boss it belongs to. The finally block restores the previous
    /// value, even after an exception or a nested spawn. Drops are disabled so summoned creatures
    /// yield no loot.
    /// </summary>
    private static Character SpawnChild(ZDO boss, GameObject prefab, Vector3 point)
    {
        if (!Server || !prefab || ZNetScene.instance == null) return null;
        var previous = _spawningBoss;
        _spawningBoss = boss.m_uid;
        try
        {
            var obj = UnityEngine.Object.Instantiate(prefab, point, boss.GetRotation());
            var character = obj.GetComponent<Character>();
            if (!Valid(character))
            {
                // An instance without a valid Character is destroyed immediately so no half-usable
                // object stays in the scene.
                if (obj) ZNetScene.instance.Destroy(obj);
                return null;
            }
            var drop = character.GetComponent<CharacterDrop>();
            if (drop) drop.SetDropsEnabled(false);
            return character;
        }
        finally { _spawningBoss = previous; }
    }
    /// <summary>
    /// Builds candidates from the biome pool at the given position. It keeps only registered
    /// prefabs that have a Character and MonsterAI and are neither player nor boss. It returns one
    /// uniformly at random (the integer Range excludes its upper bound), or null when none qualify.
    /// </summary>
    private static GameObject MinionPrefab(Vector3 position)
    {
        if (ZNetScene.instance == null) return null;
        var options = new List<GameObject>();
        foreach (var name in BossSpawnRules.MinionPool(Elites.BiomeAt(position)))
        {
            var prefab = ZNetScene.instance.GetPrefab(name);
            var character = prefab == null ? null : prefab.GetComponent<Character>();
            if (character == null || character.IsPlayer() || character.IsBoss() || prefab.GetComponent<MonsterAI>() == null) continue;
            options.Add(prefab);
        }
        return options.Count == 0 ? null : options[UnityEngine.Random.Range(0, options.Count)];
    }
    /// <summary>
    /// Owner-side summon timer. The schedule is stored as Now times 1e7, so Now 1234.5 is stored as
    /// 12345000000. On the first run (stored value 0) it only schedules, so the first batch comes
    /// one interval later instead of immediately.
    /// </summary>
    private static void TickSummoner(Character boss, string selection)
    {
        if (!Owned(boss) || boss.IsDead() || !BossAspectRules.Has(selection, "Summoner")) return;
        var source = boss.m_nview.GetZDO();
        var next = source.GetLong(SummonNextKey) / 1e7d;
        var now = Now;
        if (next != 0d && !BossSpawnRules.Due(now, next)) return;
        source.Set(SummonNextKey, (long)(BossSpawnRules.SummonNext(now) * 1e7));
        if (next == 0d) return;
        // The package holds the parent id, twin flag false and the request time, then exactly
        // SummonBatch pairs of prefab hash and position, which is the layout ReceiveSpawn reads
        // back.
        var package = new ZPackage();
        package.Write(boss.GetZDOID()); package.Write(false); package.Write((long)(now * 1e7));
        for (var i = 0; i < BossSpawnRules.SummonBatch; i++)
        {
            // The random point in a sphere is only a first guess; TrySpawnGround replaces it with
            // a checked ground point.
            var candidate = boss.transform.position + UnityEngine.Random.insideUnitSphere * BossSpawnRules.SpawnRadius;
            var prefab = MinionPrefab(boss.transform.position);
            if (prefab == null || !TrySpawnGround(boss, candidate, out candidate))
            {
                package.Write(0); package.Write(boss.transform.position);
                continue;
            }
            package.Write(prefab.name.GetStableHashCode()); package.Write(candidate);
        }
        Register(); _rpc?.InvokeRoutedRPC(_rpc.GetServerPeerID(), SpawnRpc, package);
    }
    /// <summary>
    /// Asks for the twin once TwinDue passes for the current health percentage and used flag.
    /// TwinRequests holds the next allowed retry time. It is set before the ground search, so a
    /// failed search also waits out the retry delay instead of searching every tick.
    /// </summary>
    private static void TickTwin(Character boss, string selection)
    {
        if (!Owned(boss) || boss.IsDead() || !BossAspectRules.Has(selection, "Twin")) return;
        var source = boss.m_nview.GetZDO();
        if (!BossSpawnRules.TwinDue(boss.GetHealthPercentage(), source.GetBool(TwinUsedKey))) return;
        TwinRequests.TryGetValue(source.m_uid, out var last);
        if (!BossSpawnRules.TwinProbeDue(Now, last)) return;
        TwinRequests[source.m_uid] = BossSpawnRules.TwinRetry(Now);
        var candidate = boss.transform.position + boss.transform.right * BossSpawnRules.SpawnRadius;
        if (!TrySpawnGround(boss, candidate, out candidate)) return;
        var package = new ZPackage();
        package.Write(source.m_uid); package.Write(true); package.Write((long)(Now * 1e7));
        package.Write(source.GetPrefab()); package.Write(candidate);
        Register(); _rpc?.InvokeRoutedRPC(_rpc.GetServerPeerID(), SpawnRpc, package);
    }
    /// <summary>
    /// The first attempt uses the given point; later attempts choose random horizontal offsets
    /// within SpawnRadius of the boss. On failure, point keeps the last value tried.
    /// </summary>
    private static bool TrySpawnGround(Character boss, Vector3 first, out Vector3 point)
    {
        var position = boss.transform.position;
        point = first;
        if (ZoneSystem.instance == null) return false;
        var bossHeight = position.y;
        // For a flying boss, the reference height is the solid ground below it rather than its own
        // y. The search fails at once if that height cannot be found.
        if (boss.IsFlying() && !ZoneSystem.instance.GetSolidHeight(
            position + Vector3.up * 2f, out bossHeight)) return false;
        for (var attempt = 0; attempt < BossSpawnRules.GroundAttempts; attempt++)
        {
            if (attempt > 0)
            {
                var offset = UnityEngine.Random.insideUnitCircle * BossSpawnRules.SpawnRadius;
                point = position + new Vector3(offset.x, 0f, offset.y);
            }
            // The height is sampled from 2 units above the boss's height, so terrain under the
            // candidate is found from about the boss's level.
            if (!ZoneSystem.instance.GetSolidHeight(new Vector3(point.x, position.y + 2f, point.z),
                out var terrain)) continue;
            point.y = terrain + BossSpawnRules.GroundOffset;
            var liquid = Floating.GetLiquidLevel(point, 0f, LiquidType.All);
            // The line-of-sight test runs from one unit above the boss to one unit above the
            // point, ignoring triggers. The result is one of the four inputs to the Ground rule.
            var visible = !Physics.Linecast(position + Vector3.up, point + Vector3.up,
                SolidMask, QueryTriggerInteraction.Ignore);
            if (BossSpawnRules.Ground(terrain, bossHeight, liquid, visible)) return true;
        }
        return false;
    }
    /// <summary>
    /// Server-side check of a spawn request. The 256-byte cap bounds how much a single request can
    /// make the server read.
    /// </summary>
    private static void ReceiveSpawn(long sender, ZPackage request)
    {
        try
        {
            if (!Server || ZDOMan.instance == null || ZNetScene.instance == null || request == null || request.Size() > 256)
                return;
            var parent = request.ReadZDOID();
            var twin = request.ReadBool();
            var requestedAt = request.ReadLong();
            var boss = ZDOMan.instance.GetZDO(parent);
            if (boss == null || boss.GetFloat(ZDOVars.s_health, 1f) <= 0f
                || !BossAspectRules.Has(Selection(boss), twin ? "Twin" : "Summoner")) return;
            SummonGrants.TryGetValue(parent, out var grant);
            // The grant is the later of the in-memory and ZDO-stored last accepted summon time, so
            // losing either source does not reset the cooldown.
            grant = Math.Max(grant, boss.GetLong(SummonGrantKey));
            // Both times are in 1e-7 units; the two windows, 50000000 and 10000000, equal 5 and 1
            // units of Now. Twins pass a grant of 0, so only summons are limited by the previous
            // grant.
            if (!BossEventRules.Accept(sender, boss.GetOwner(), requestedAt,
                twin ? 0L : grant, (long)(Now * 1e7), 50000000L, 10000000L))
                return;
            // A twin that was already used is refused, but the stamp is sent again so the
            // requester marks it used and stops asking.
            if (twin && (TwinUsed.Contains(parent) || boss.GetBool(TwinUsedKey)))
            {
                _rpc?.InvokeRoutedRPC(sender, SpawnStampRpc, parent);
                return;
            }
            // Summons closer than 2.9 units to the last grant are dropped. For example, grant
            // 100e7 and request 102e7 gives 2e7, so the request is refused.
            if (!twin && grant > 0L && requestedAt - grant < 2.9e7) return;
            // Counts living minions of this parent, which SummonCount uses to decide how many more
            // may spawn.
            var count = 0;
            foreach (var entry in SpawnIndex.Entries)
            {
                var minion = ZDOMan.instance.GetZDO(entry.Key);
                if (entry.Value == parent && Minions.Contains(entry.Key) && minion != null
                    && minion.GetFloat(ZDOVars.s_health, 1f) > 0f) count++;
            }
            var wanted = twin ? 1 : BossSpawnRules.SummonCount(count);
            // The grant is recorded before spawning, so a request that spawns nothing still uses
            // up the window.
            if (!twin)
            {
                SummonGrants[parent] = requestedAt;
                ZDOExtraData.Set(parent, SummonGrantKey, requestedAt);
            }
            var spawned = 0;
            var bossPrefab = ZNetScene.instance.GetPrefab(boss.GetPrefab());
            var bossFlies = bossPrefab != null && bossPrefab.GetComponent<Character>() is { } bossCharacter && bossCharacter.IsFlying();
            // Every pair is read even after the wanted count is reached, because the loop reads
            // first and then skips.
            for (var i = 0; i < (twin ? 1 : BossSpawnRules.SummonBatch); i++)
            {
                var prefabId = request.ReadInt();
                var point = request.ReadVector3();
                var delta = point - boss.GetPosition();
                if (spawned >= wanted
                    || !BossSpawnRules.SpawnPoint(delta.x, delta.y, delta.z, bossFlies)) continue;
                var prefab = ZNetScene.instance.GetPrefab(prefabId);
                var character = prefab == null ? null : prefab.GetComponent<Character>();
                if (character == null || character.IsPlayer()) continue;
                // A twin must use the boss's own prefab. A minion must be a non-boss MonsterAI
                // creature allowed in the biome at the boss.
                if (twin
                    ? prefabId != boss.GetPrefab()
                    : character.IsBoss() || prefab.GetComponent<MonsterAI>() == null
                        || !BossSpawnRules.MinionAllowed(Elites.BiomeAt(boss.GetPosition()), prefab.name))
                    continue;
                var child = SpawnChild(boss, prefab, point);
                if (!Valid(child)) continue;
                spawned++;
                if (twin)
                {
                    // Twin use is recorded both in server memory and in the boss's extra data
                    // before the requester is told through the stamp.
                    TwinUsed.Add(parent);
                    ZDOExtraData.Set(parent, TwinUsedKey.GetStableHashCode(), 1);
                    _rpc?.InvokeRoutedRPC(sender, SpawnStampRpc, parent);
                }
                if (!twin) Minions.Add(child.GetZDOID());
                else
                {
                    // The twin's health is derived from the boss's stored max health and also
                    // written to its ZDO under TwinHealthKey.
                    var health = BossSpawnRules.TwinHealth(boss.GetFloat(ZDOVars.s_maxHealth));
                    child.m_nview.GetZDO().Set(TwinHealthKey, health);
                    child.SetMaxHealth(health); child.SetHealth(health);
                }
                // Ownership goes to the requesting peer, which is the owner ReceiveSpawn required
                // to match the boss.
                child.m_nview.GetZDO().SetOwner(sender);
            }
        }
        catch (Exception error) { Warn("spawn-request", error); }
    }
    /// <summary>
    /// Accepted only from the server peer. Setting the flag on an owned boss makes TwinDue see the
    /// twin as used.
    /// </summary>
    private static void ReceiveSpawnStamp(long sender, ZDOID id)
    {
        if (_rpc == null || sender != _rpc.GetServerPeerID() || ZDOMan.instance == null) return;
        var zdo = ZDOMan.instance.GetZDO(id);
        if (zdo != null && zdo.IsOwner()) zdo.Set(TwinUsedKey, true);
    }
    private static void InitSteadfast()
    {
        var harmony = new Harmony("miteren.cyribex.creatures.steadfast");
        harmony.PatchAll(typeof(SteadfastPatches));
        LedgerTrack.Patch(harmony, "creatures steadfast");
    }
    /// <summary>
    /// Builds the stable hashes of slots 0 and 1 for the given storm key kind.
    /// </summary>
    private static int[] StormKeys(string kind) => new[] { $"cyribex.boss.storm.{kind}.0".GetStableHashCode(), $"cyribex.boss.storm.{kind}.1".GetStableHashCode() };
    /// <summary>
    /// The source material is resolved only once, and the flag caches a null result so the search
    /// is not repeated. Each call returns a new copy that the caller owns and must destroy.
    /// </summary>
    private static Material StormMaterial()
    {
        if (!_stormMaterialResolved)
        {
            _stormMaterialSource = ResolveStormMaterial();
            _stormMaterialResolved = true;
        }
        return _stormMaterialSource == null ? null : new Material(_stormMaterialSource);
    }
    /// <summary>
    /// Tries the Sprites/Default shader first, then any supported line-renderer material, then any
    /// loaded material whose shader name contains particle or sprite. It returns null after warning
    /// if none works.
    /// </summary>
    private static Material ResolveStormMaterial()
    {
        var shader = Shader.Find("Sprites/Default");
        if (shader != null && shader.isSupported) return new Material(shader);
        Warn("storm-shader", new InvalidOperationException(
            "Storm warning shader unavailable; checking loaded line and particle materials"));
        foreach (var line in Resources.FindObjectsOfTypeAll<LineRenderer>())
        {
            var source = line.sharedMaterial;
            if (source != null && source.shader != null && source.shader.isSupported)
                return new Material(source);
        }
        foreach (var material in Resources.FindObjectsOfTypeAll<Material>())
        {
            if (material == null || material.shader == null || !material.shader.isSupported) continue;
            var shaderName = material.shader.name;
            if (shaderName.IndexOf("particle", StringComparison.OrdinalIgnoreCase) >= 0
                || shaderName.IndexOf("sprite", StringComparison.OrdinalIgnoreCase) >= 0)
                return new Material(material);
        }
        Warn("storm-material", new InvalidOperationException(
            "No loaded material can render the Stormbound warning"));
        return null;
    }
    /// <summary>
    /// With no argument it also destroys the cached source and resets the flag, so the next
    /// StormMaterial call resolves again. Markers for the given boss, or already expired ones, are
    /// removed; iterating backwards keeps indices valid during RemoveAt.
    /// </summary>
    private static void ClearStorm(ZDOID? boss = null)
    {
        if (boss == null)
        {
            if (_stormMaterialSource != null) UnityEngine.Object.Destroy(_stormMaterialSource);
            _stormMaterialSource = null;
            _stormMaterialResolved = false;
        }
        for (var i = StormMarkers.Count - 1; i >= 0; i--)
            if (boss == null || StormMarkers[i].Boss == boss.Value
                || !(Now < StormMarkers[i].Until))
            {
                if (StormMarkers[i].Object) UnityEngine.Object.Destroy(StormMarkers[i].Object);
                if (StormMarkers[i].Material) UnityEngine.Object.Destroy(StormMarkers[i].Material);
                StormMarkers.RemoveAt(i);
            }
    }
    /// <summary>
    /// Draws a warning ring on every peer that receives the broadcast. The sender must own a living
    /// boss that has an aspect selection, and non-finite coordinates are rejected. Peers with no
    /// graphics device skip drawing.
    /// </summary>
    private static void StormWarning(long sender, ZDOID boss, Vector3 point)
    {
        try
        {
            if (_rpc == null || !BossEventSender(sender, boss) || !Enabled
                || float.IsNaN(point.x) || float.IsInfinity(point.x)
                || float.IsNaN(point.y) || float.IsInfinity(point.y)
                || float.IsNaN(point.z) || float.IsInfinity(point.z)) return;
            if (SystemInfo.graphicsDeviceType == UnityEngine.Rendering.GraphicsDeviceType.Null) return;
            var go = new GameObject("CyriBex Stormbound");
            var line = go.AddComponent<LineRenderer>();
            var material = StormMaterial();
            if (material == null) { UnityEngine.Object.Destroy(go); return; }
            line.sharedMaterial = material;
            line.startColor = line.endColor = new(1f, .75f, .2f);
            line.startWidth = line.endWidth = BossStormRules.RingWidth; line.positionCount = BossStormRules.RingSegments;
            line.loop = true; line.useWorldSpace = true;
            for (var i = 0; i < BossStormRules.RingSegments; i++)
            {
                // Points are spaced evenly around a circle of StrikeRadius at RingHeight above the
                // target; with 4 segments the angles would be 0, π/2, π and 3π/2.
                var angle = i * Mathf.PI * 2f / BossStormRules.RingSegments;
                line.SetPosition(i, point + new Vector3(Mathf.Cos(angle) * BossStormRules.StrikeRadius, BossStormRules.RingHeight, Mathf.Sin(angle) * BossStormRules.StrikeRadius));
            }
            StormMarkers.Add(new StormMarker { Boss = boss, Object = go, Material = material, Until = Now + BossStormRules.Telegraph });
            // Unity destroys the ring after 1.5 seconds, while the marker stays listed until
            // Telegraph for ClearStorm. Both cleanup paths check whether the object is already
            // destroyed.
            UnityEngine.Object.Destroy(go, 1.5f);
            UnityEngine.Object.Destroy(material, 1.5f);
        }
        catch (Exception error) { Warn("storm-warning", error); }
    }
    /// <summary>
    /// Expired markers are removed on every caller, but only the owner schedules and resolves
    /// strikes. When the boss dies or loses the aspect, its markers are cleared and every due slot
    /// is zeroed.
    /// </summary>
    private static void TickStorm(Character boss, string selection)
    {
        for (var i = StormMarkers.Count - 1; i >= 0; i--)
            if (!(Now < StormMarkers[i].Until))
            {
                if (StormMarkers[i].Object) UnityEngine.Object.Destroy(StormMarkers[i].Object);
                if (StormMarkers[i].Material) UnityEngine.Object.Destroy(StormMarkers[i].Material);
                StormMarkers.RemoveAt(i);
            }
        if (!Owned(boss)) return;
        var id = boss.GetZDOID();
        var source = boss.m_nview.GetZDO();
        if (boss.IsDead() || !BossAspectRules.Has(selection, "Stormbound"))
        {
            ClearStorm(id);
            foreach (var key in StormDueKeys)
            {
                if (source.GetLong(key) != 0) source.Set(key, 0L);
            }
            return;
        }
        for (var index = 0; index < BossStormRules.Targets; index++)
        {
            // A slot's due time is zeroed before the hit test, so each strike resolves at most
            // once even if the target has moved away.
            var due = source.GetLong(StormDueKeys[index]) / 1e7d;
            if (due == 0d || !BossStormRules.Due(Now, due)) continue;
            source.Set(StormDueKeys[index], 0L);
            var player = ZDOMan.instance.GetZDO(source.GetZDOID(StormPlayerKeys[index]));
            var point = source.GetVec3(StormPointKeys[index], Vector3.zero);
            // The player ZDO must have an owner, be alive, and still stand within hit range of the
            // recorded point, measured by squared distance.
            if (player == null || player.GetOwner() == 0 || player.GetFloat(ZDOVars.s_health, 1f) <= 0f
                || !BossStormRules.Hit((player.GetPosition() - point).sqrMagnitude)) continue;
            // Lightning damage with the minimum tool tier is routed to the peer that owns the
            // player's ZDO.
            var hit = new HitData { m_point = player.GetPosition(), m_hitType = HitData.HitType.EnemyHit,
                m_ranged = true, m_toolTier = short.MinValue };
            hit.m_damage.m_lightning = source.GetFloat(StormDamageKeys[index], 0f);
            hit.SetAttacker(boss);
            ZRoutedRpc.instance?.InvokeRoutedRPC(player.GetOwner(), player.m_uid, "RPC_Damage", hit);
        }
        var next = source.GetLong(StormNextKey) / 1e7d;
        if (next != 0d && !BossStormRules.Due(Now, next)) return;
        // The next time is written before the checks below, so a failed material probe or a zero
        // base damage still waits a full interval before trying again.
        source.Set(StormNextKey, (long)((Now + BossStormRules.Interval) * 1e7));
        if (next == 0d) return;
        // A peer that can draw but has no usable warning material schedules no strikes; peers
        // without a graphics device skip this probe.
        if (SystemInfo.graphicsDeviceType != UnityEngine.Rendering.GraphicsDeviceType.Null)
        {
            var probe = StormMaterial();
            if (probe == null) return;
            UnityEngine.Object.Destroy(probe);
        }
        var prefab = ZNetScene.instance.GetPrefab(source.GetPrefab());
        var humanoid = prefab == null ? null : prefab.GetComponent<Humanoid>();
        if (humanoid == null || humanoid.m_defaultItems == null) return;
        var weaponDamage = new List<float>();
        foreach (var item in humanoid.m_defaultItems)
            if (item != null && item.GetComponent<ItemDrop>() is { } drop)
                weaponDamage.Add(drop.m_itemData.GetDamage().GetTotalDamage());
        // Base damage comes from the total damage of the default items on the boss prefab's
        // Humanoid component.
        var baseDamage = BossStormRules.BaseDamage(weaponDamage);
        if (baseDamage <= 0f) return;
        var nearby = new List<ZDO>();
        if (ZNet.instance != null)
            foreach (var peer in ZNet.instance.GetPlayerList())
                if (ZDOMan.instance.GetZDO(peer.m_characterID) is { } candidate
                    && candidate.GetFloat(ZDOVars.s_health, 1f) > 0f
                    && BossStormRules.InRange((candidate.GetPosition()
                        - boss.transform.position).sqrMagnitude))
                    nearby.Add(candidate);
        var wanted = BossStormRules.TargetCount(nearby.Count);
        for (var index = 0; index < wanted; index++)
        {
            // Targets are picked at random without replacement, so one player gets only one slot
            // per round.
            var pick = UnityEngine.Random.Range(0, nearby.Count);
            var player = nearby[pick];
            nearby.RemoveAt(pick);
            var point = player.GetPosition();
            source.Set(StormPlayerKeys[index], player.m_uid);
            source.Set(StormPointKeys[index], point);
            source.Set(StormDamageKeys[index], baseDamage);
            source.Set(StormDueKeys[index], (long)((Now + BossStormRules.Telegraph) * 1e7));
            Register();
            // The warning is broadcast with target 0 so every peer can draw it, while the due time
            // lets the strike land after Telegraph.
            _rpc?.InvokeRoutedRPC(0L, StormRpc, id, point);
        }
    }
    private static void InitSundering()
    {
        var harmony = new Harmony("miteren.cyribex.creatures.sundering");
        harmony.PatchAll(typeof(SunderingPatches));
        LedgerTrack.Patch(harmony, "creatures sundering");
        // The ledger resets the cached block field when it runs.
        Ledger.Add("creatures sundering state", () => _sunderingBlock = null);
    }
    /// <summary>
    /// Removes every tie for the boss, walking backwards so removals do not skip entries.
    /// </summary>
    private static void ForgetTether(ZDOID boss)
    {
        for (var i = Ties.Count - 1; i >= 0; i--) if (Ties[i].Boss == boss) Ties.RemoveAt(i);
    }
    /// <summary>
    /// Linear search that returns the index of the first tie matching both boss and player, or -1
    /// when there is none.
    /// </summary>
    private static int FindTie(ZDOID boss, ZDOID player)
    {
        for (var i = 0; i < Ties.Count; i++) if (Ties[i].Boss == boss && Ties[i].Player == player) return i;
        return -1;
    }
}
