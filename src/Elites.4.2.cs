/*
 * Carries an elite creature's level and mutations between the world data, the server and the
 * clients, and relays the effects that elite mutations deliver. The server rebuilds its
 * authoritative records from saved objects at load. It checks each replicated object against those
 * records, and when they differ it overwrites the object and sends the correct roll to the
 * object's owner. Clients send effect requests (slow, frost, sunder, strike, death rattle, gifts,
 * harvest nodes) to the server. The server validates each request against the record, distance and
 * ownership, then routes the effect to the peer that owns the target. Growing cubs are registered
 * with Growth so their elite roll can follow them into the grown form.
 */
using System;
using System.Collections.Generic;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using BepInEx.Bootstrap;
using HarmonyLib;
using CyriBex.Core;
using UnityEngine;
using UnityEngine.UI;

namespace CyriBex.Creatures;

public static partial class Elites
{
    /// <summary>
    /// Registers a cub whose prefab inherits tameness on growing up. Nothing happens unless the
    /// prefab is eligible, has a Growup component with m_inheritTame, and the authority already
    /// holds a roll for it. When Growth.Update reports the cub as already handled, the method stops
    /// there. Otherwise it builds the list of possible grown prefabs and the time the cub is due to
    /// grow, and registers both through Growth.Observe.
    /// </summary>
    private static void ObserveCub(ZDO zdo, bool disk = false)
    {
        var cub = EligiblePrefab(zdo.GetPrefab());
        var growup = cub == null ? null : cub.GetComponent<Growup>();
        if (growup == null || !growup.m_inheritTame || !Authority.TryRead(zdo.m_uid, zdo.GetPrefab(), out var elite))
            return;
        var position = zdo.GetPosition();
        var tamed = zdo.GetBool(ZDOVars.s_tamed);
        // A missing health value reads as positive infinity, so a cub with no stored health counts
        // as alive.
        var alive = EliteTameRules.Alive(zdo.GetFloat(ZDOVars.s_health, float.PositiveInfinity));
        if (Growth.Update(zdo.m_uid, position.x, position.y, position.z, tamed, alive, elite))
            return;
        var grownPrefabs = new List<int>();
        // Alternative grown prefabs take precedence over the single grown prefab, and null entries
        // are skipped. If neither is set, the array passed on is empty.
        if (growup.m_altGrownPrefabs != null && growup.m_altGrownPrefabs.Count > 0)
        {
            foreach (var entry in growup.m_altGrownPrefabs)
                if (entry.m_prefab != null) grownPrefabs.Add(Utils.GetPrefabName(entry.m_prefab).GetStableHashCode());
        }
        else if (growup.m_grownPrefab != null)
        {
            grownPrefabs.Add(Utils.GetPrefabName(growup.m_grownPrefab).GetStableHashCode());
        }

        // Only a load from disk subtracts the time already lived, measured from the stored spawn
        // time. A live observation always gets the full grow time from now. Example: growTime 3000
        // and a spawn 1200 seconds ago gives a due time of now plus 1800. A cub older than its
        // grow time gets plus 0, so it is due at once.
        var lived = 0d;
        if (disk)
        {
            var spawned = zdo.GetLong(ZDOVars.s_spawnTime);
            if (spawned > 0L) lived = Math.Max(0d, (ZNet.instance.GetTime().Ticks - spawned) / (double)TimeSpan.TicksPerSecond);
        }
        Growth.Observe(zdo.m_uid, zdo.GetPrefab(), grownPrefabs.ToArray(), Time.timeAsDouble +
            Math.Max(0d, growup.m_growTime - lived), position.x, position.y, position.z, tamed, alive, elite);
    }

    /// <summary>
    /// Rolls a fresh elite for a creature at a position. The current plan's chance is adjusted per
    /// prefab and biome, and forced by the "Off" preset, before it goes to plan.Roll. Roll takes
    /// two independent random values. Mutations are rolled only when the result is an elite, using
    /// the plan's mutation percent. LimitRaid applies last, so raid limits can override everything
    /// rolled here.
    /// </summary>
    internal static EliteRules.Elite RollNew(Vector3 position, int prefab, bool raid = false)
    {
        var plan = CurrentPlan();
        var biomeId = BiomeAt(position);
        var off = _preset != null && ElitePresetRules.NormalizePreset(_preset.Value) == "Off";
        var elite = plan.Roll(CreatureTable.EliteChance(plan.Chance, off, prefab, biomeId),
            UnityEngine.Random.value, UnityEngine.Random.value);
        if (elite.Is)
            elite.Mutations = MutationRules.Roll(elite.Level, biomeId,
                () => UnityEngine.Random.value, MutationOn, plan.MutationPercent);
        return LimitRaid(elite, position, raid);
    }

    /// <summary>
    /// The "Normal" preset is used while the preset setting is unbound.
    /// </summary>
    internal static ElitePresetRules.Plan CurrentPlan()
    {
        return PlanFor(_preset == null ? "Normal" : _preset.Value);
    }

    /// <summary>
    /// Builds a plan from the named preset and the other settings, with each unbound setting
    /// falling back to a default: chance 5, empty custom weights, mutations 100 and max level 3.
    /// The max level slider is rounded to the nearest integer. Defeated bosses are only counted
    /// when tiers are on; otherwise 0 is passed.
    /// </summary>
    internal static ElitePresetRules.Plan PlanFor(string preset)
    {
        var tiers = _tiers != null && _tiers.Value;
        return ElitePresetRules.Resolve(preset,
            _chance == null ? 5f : _chance.Value,
            _customWeights == null ? "" : _customWeights.Value,
            _customMutations == null ? 100f : _customMutations.Value,
            _maxLevel == null ? 3 : Mathf.RoundToInt(_maxLevel.Value),
            tiers, tiers ? DefeatedBosses() : 0);
    }

    /// <summary>
    /// Returns 0 when no zone system exists yet, for example before a world is loaded. Otherwise it
    /// counts defeated bosses by passing the zone system's global key lookup to the rules.
    /// </summary>
    internal static int DefeatedBosses()
    {
        var zones = ZoneSystem.instance;
        return zones == null ? 0 : ElitePresetRules.CountDefeated(zones.GetGlobalKey);
    }

    /// <summary>
    /// Produces a one-line summary of the active plan for diagnostics. Chance is printed as a
    /// percentage with at most one decimal, so a Chance of 0.125 prints as 12.5. Unbound preset or
    /// slider settings print as "?".
    /// </summary>
    internal static string DescribePlan()
    {
        var plan = CurrentPlan();
        return "preset=" + (_preset == null ? "?" : _preset.Value) +
            " chance=" + (plan.Chance * 100f).ToString("0.#") +
            " maxLevel=" + plan.MaxLevel +
            " slider=" + (_maxLevel == null ? "?" : _maxLevel.Value.ToString("0")) +
            " tiers=" + (_tiers != null && _tiers.Value) +
            " bosses=" + DefeatedBosses() +
            " weights=" + ElitePresetRules.FormatWeights(plan.Weights) +
            " mutations%=" + plan.MutationPercent;
    }

    /// <summary>
    /// Runs once per world load, on the server only, and rebuilds the authority from saved objects
    /// after clearing it. Objects without a stored level (read as -1) are skipped. Level 0 objects
    /// get no mutations. For higher levels the stored selection is read back, and a mutation roll
    /// at 100 percent serves as the fallback. Each record is written back to the object, and the
    /// object is then checked as a possible cub using its saved spawn time.
    /// </summary>
    private static void ImportWorld(ZDOMan manager)
    {
        if (!ServerAuthority) return;
        Authority.Clear();
        foreach (var zdo in manager.m_objectsByID.Values)
        {
            var level = zdo.GetInt(LevelKey, -1);
            if (level < 0) continue;
            var present = zdo.GetString(MutationsKey, out var encoded);
            var elite = new EliteRules.Elite
            {
                Level = EliteRules.ClampLevel(level),
                Mutations = level > 0 ? MutationRules.ReadSelection(present, encoded,
                    zdo.GetInt(AffixKey), true, () => MutationRules.Roll(level,
                        BiomeAt(zdo.GetPosition()), () => UnityEngine.Random.value, MutationOn, 100)) : Array.Empty<string>()
            };
            Authority.Observe(zdo.m_uid, zdo.GetPrefab(), elite, true, false, null);
            Write(zdo, elite);
            ObserveCub(zdo, true);
        }
    }

    /// <summary>
    /// Server-side check of an object that a client replicated. Dead objects are ignored. An
    /// eligible creature the authority does not know yet is enrolled. A tamed bred offspring may
    /// instead be held back until its parent is destroyed; it then gets zeroed fields and no roll.
    /// After enrollment the object's fields are compared with the stamp. On a mismatch they are
    /// overwritten and the roll is sent to the owning client. No roll is sent when the owner is 0
    /// or the server itself.
    /// </summary>
    private static void ValidateReplicatedRoll(ZDO zdo, long sender)
    {
        if (!ServerAuthority || ZNetScene.instance == null || ZDOMan.instance == null ||
            ZDOMan.instance.m_deadZDOs.ContainsKey(zdo.m_uid))
            return;
        var prefab = zdo.GetPrefab();
        if (EligiblePrefab(prefab) != null && !Authority.TryReadStamp(zdo.m_uid, prefab, out _))
        {
            if (zdo.GetInt(LineageKindKey) == LineageKinds.Bred && zdo.GetBool(ZDOVars.s_tamed))
            {
                // The parent's id is rebuilt from two stored longs, and the id part is narrowed to
                // uint.
                var parent = new ZDOID(zdo.GetLong(LineageUserKey), (uint)zdo.GetLong(LineageIdKey));
                var position = zdo.GetPosition();
                if (Growth.WaitForDestruction(parent, zdo.m_uid, zdo.GetPrefab(), Time.timeAsDouble,
                    position.x, position.y, position.z, sender, ZDOMan.instance.GetZDO(parent)?.GetOwner() ?? 0))
                {
                    // A default stamp zeroes the level, lucky and affix fields while the offspring
                    // waits on its parent.
                    ApplyReplicatedStamp(zdo, default, false);
                    return;
                }
            }
            var elite = EnrollRemoteRoll(zdo, EligiblePrefab(prefab), sender);
            // A newly enrolled creature that can carry an aura makes the cached aura scan stale,
            // so the scan is invalidated.
            if (AuraCarrierRules.CanCarry(elite.Level, elite.MutationIds))
                AuraScan.Invalidate();
            Authority.TryReadStamp(zdo.m_uid, prefab, out _);
        }

        ObserveCub(zdo);
        var learning = Enabled && MutationOn(Ids.Learning);
        // An eligible creature with no stored level reads as -1 instead of 0, so a missing value
        // is not taken as a level 0 stamp. The method stops when no stamp exists or the object
        // already matches it.
        if (!Authority.TryReadStamp(zdo.m_uid, prefab, out var stamp) || stamp.Matches(
                zdo.GetInt(LevelKey, EligiblePrefab(prefab) == null ? 0 : -1),
                zdo.GetString(MutationsKey), zdo.GetBool(LuckyKey), zdo.GetInt(AffixKey), learning))
            return;

        ApplyReplicatedStamp(zdo, stamp, learning);
        RegisterRpc();
        var owner = zdo.GetOwner();
        if (_rpc != null && owner != 0 && owner != _rpc.GetServerPeerID())
            _rpc.InvokeRoutedRPC(owner, RollRpc, zdo.m_uid, prefab, stamp.Level, stamp.Mutations);
    }

    /// <summary>
    /// Writes the stamp straight into the object's extra data by id. Lucky is set only when the
    /// stamp has it and the learning mutation is on. The affix is always cleared to 0.
    /// </summary>
    private static void ApplyReplicatedStamp(ZDO zdo, EliteAuthorityRules<ZDOID>.Stamp stamp, bool luckyEnabled)
    {
        ZDOExtraData.Set(zdo.m_uid, LevelKey, stamp.Level);
        ZDOExtraData.Set(zdo.m_uid, MutationsKey, stamp.Mutations);
        ZDOExtraData.Set(zdo.m_uid, LuckyKey, stamp.HasLucky && luckyEnabled ? 1 : 0);
        ZDOExtraData.Set(zdo.m_uid, AffixKey, 0);
    }

    /// <summary>
    /// The roll is supplied as a deferred function, so RollRemote runs only if the authority calls
    /// it.
    /// </summary>
    private static EliteRules.Elite EnrollRemoteRoll(ZDO zdo, Character prefab, long sender)
    {
        return Authority.Observe(zdo.m_uid, zdo.GetPrefab(), default(EliteRules.Elite), false,
            false, () => RollRemote(zdo, prefab, sender));
    }

    /// <summary>
    /// Client-side receipt of a stamp sent by the server. The stamp is rejected when the object is
    /// unknown locally, when its prefab hash differs, or when the sender may not apply it. The
    /// level is clamped and the mutations are decoded before the write. Any exception is logged
    /// once under a fixed key.
    /// </summary>
    private static void OnRoll(long sender, ZDOID id, int prefab, int level, string mutations)
    {
        if (!CreatureSession.Allowed) return;
        try
        {
            if (_rpc == null || ZDOMan.instance == null) return;
            var zdo = ZDOMan.instance.GetZDO(id);
            if (zdo == null || zdo.GetPrefab() != prefab ||
                !EliteAuthorityRules<ZDOID>.CanApplyStamp(sender, _rpc.GetServerPeerID(), zdo.IsOwner(), ServerAuthority)) return;
            var elite = new EliteRules.Elite { Level = EliteRules.ClampLevel(level), Mutations = MutationRules.Decode(mutations) };
            // The change check reads the old values before Write replaces them. This way Refit
            // runs only when the level or mutation string actually changed, while NoteRally runs
            // on every accepted stamp.
            var changed = zdo.GetInt(LevelKey) != elite.Level ||
                zdo.GetString(MutationsKey, "") != mutations;
            Write(zdo, elite);
            if (ZNetScene.instance == null) return;
            var instance = ZNetScene.instance.FindInstance(id);
            var character = instance == null ? null : instance.GetComponent<Character>();
            if (character == null) return;
            if (changed)
                Refit(character);
            NoteRally(character);
        }
        catch (Exception e)
        {
            MwLog.WarnOnce("elites.roll", "Elite roll receive failed: " + e.Message);
        }
    }

    /// <summary>
    /// Shared server-side checks for slow and frost relays. All outputs are reset first, so callers
    /// see nulls and defaults on failure. Both objects must exist, the target must have an owner
    /// and be a living player, and the source must be a creature by SlowDeliveryRules with an
    /// authority record. The returned distance is the squared distance between the two positions.
    /// The result is whether the live elite is still an elite.
    /// </summary>
    private static bool TryRelay(long sender, ZDOID creature, ZDOID target, out ZDO source,
        out ZDO player, out EliteRules.Elite elite, out float distance)
    {
        source = player = null;
        elite = default(EliteRules.Elite);
        distance = 0;
        if (!Enabled || !ServerAuthority || _rpc == null || ZDOMan.instance == null || ZNetScene.instance == null)
            return false;
        source = ZDOMan.instance.GetZDO(creature);
        player = ZDOMan.instance.GetZDO(target);
        if (source == null || player == null || player.GetOwner() == 0 ||
            !EliteAuthorityRules<ZDOID>.CanRequest(sender, _rpc.GetServerPeerID(), source.GetOwner())) return false;
        var playerPrefab = ZNetScene.instance.GetPrefab(player.GetPrefab());
        if (playerPrefab == null || playerPrefab.GetComponent<Player>() == null ||
            player.GetFloat(ZDOVars.s_health, 1f) <= 0f) return false;
        var prefab = ZNetScene.instance.GetPrefab(source.GetPrefab());
        var character = prefab == null ? null : prefab.GetComponent<Character>();
        if (!SlowDeliveryRules.IsCreatureSource(character != null, character != null && character.IsPlayer(),
                source.GetBool(ZDOVars.s_tamed)) ||
            !Authority.TryRead(creature, source.GetPrefab(), out elite))
            return false;
        elite = Live(elite);
        distance = (source.GetPosition() - player.GetPosition()).sqrMagnitude;
        return elite.Is;
    }

    /// <summary>
    /// Forwards a slow to the target's owner after validation. The server peer id is passed twice
    /// to TryDelivery because the server is the one delivering. The constrained factor and bounded
    /// seconds produced by the rules are sent on, not the values the sender supplied.
    /// </summary>
    private static void RelaySlow(long sender, ZDOID creature, ZDOID target, float factor, float seconds)
    {
        try
        {
            ZDO source, player;
            EliteRules.Elite elite;
            float distance;
            if (!TryRelay(sender, creature, target, out source, out player, out elite, out distance)) return;
            var server = _rpc.GetServerPeerID();
            if (!SlowDeliveryRules.TryDelivery(server, server, true,
                    source.GetOwner(), elite.Is, elite.MutationIds, distance, factor, seconds,
                    out var constrained, out var bounded)) return;
            _rpc.InvokeRoutedRPC(player.GetOwner(), SlowRpc, creature, constrained, bounded);
        }
        catch (Exception e)
        {
            MwLog.WarnOnce("elites.slow", "Elite slow relay failed: " + e.Message);
        }
    }

    /// <summary>
    /// An id counts as destroyed only when it no longer resolves to a live object and is also
    /// listed among dead objects. SunderRelay uses this to reclaim receipts for destroyed sources.
    /// </summary>
    private static bool IsDestroyedSunderSource(ZDOID id)
    {
        return ZDOMan.instance.GetZDO(id) == null && ZDOMan.instance.m_deadZDOs.ContainsKey(id);
    }

    /// <summary>
    /// Starts a sunder delivery from a creature to its target. A server calls the relay directly
    /// with its own peer id as sender. A client sends the request to the server instead.
    /// </summary>
    private static void SendSunder(Character target, Character source)
    {
        if (!CreatureSession.Allowed) return;
        var creature = SourceData(source);
        var player = SourceData(target);
        if (creature == null || player == null || player.GetOwner() == 0) return;
        RegisterRpc();
        if (_rpc == null) return;
        if (ServerAuthority)
            RelaySunder(_rpc.GetServerPeerID(), creature.m_uid, player.m_uid);
        else
            _rpc.InvokeRoutedRPC(_rpc.GetServerPeerID(), SunderRequestRpc, creature.m_uid, player.m_uid);
    }

    /// <summary>
    /// Passed to SunderRelay as the callback for when its receipt store is full. WarnOnce limits it
    /// to a single log line.
    /// </summary>
    private static void WarnSunderCapacity()
    {
        MwLog.WarnOnce("elites.sunder.capacity",
            "Brittle End source receipt capacity reached; grants refused until destroyed sources are reclaimed or the world ends.");
    }

    /// <summary>
    /// Server-side validation of a sunder request, with dead sources rejected up front. For a tamed
    /// source the target must be instantiated on the server and pass TameMayHit; otherwise mayHit
    /// is false. SunderRelay.TryConsume applies every condition together with the current time and
    /// the squared distance. Only when it accepts is the effect routed to the target's owner, along
    /// with whether the source was tamed.
    /// </summary>
    private static void RelaySunder(long sender, ZDOID creature, ZDOID target)
    {
        try
        {
            if (!Enabled || !ServerAuthority || _rpc == null || ZDOMan.instance == null || ZNetScene.instance == null ||
                ZDOMan.instance.m_deadZDOs.ContainsKey(creature)) return;
            var source = ZDOMan.instance.GetZDO(creature);
            var player = ZDOMan.instance.GetZDO(target);
            if (source == null || player == null || player.GetOwner() == 0) return;
            var sourceAsset = ZNetScene.instance.GetPrefab(source.GetPrefab());
            var sourceCharacter = sourceAsset == null ? null : sourceAsset.GetComponent<Character>();
            var playerAsset = ZNetScene.instance.GetPrefab(player.GetPrefab());
            if (!Authority.TryRead(creature, source.GetPrefab(), out var elite)) return;
            elite = Live(elite);
            var tamed = source.GetBool(ZDOVars.s_tamed);
            var mayHit = true;
            if (tamed)
            {
                var instance = ZNetScene.instance.FindInstance(target);
                var character = instance == null ? null : instance.GetComponent<Character>();
                mayHit = character != null && TameMayHit(character);
            }
            if (!SunderRelay.TryConsume(creature, target, Time.time,
                    EliteAuthorityRules<ZDOID>.CanRequest(sender, _rpc.GetServerPeerID(), source.GetOwner()),
                    sourceCharacter != null && !sourceCharacter.IsPlayer(),
                    elite.Is && MutationRules.Has(elite.MutationIds, "M71"),
                    playerAsset != null && playerAsset.GetComponent<Character>() != null &&
                        EliteTameRules.Alive(player.GetFloat(ZDOVars.s_health, float.PositiveInfinity)),
                    mayHit, (source.GetPosition() - player.GetPosition()).sqrMagnitude,
                    IsDestroyedSunderSource, WarnSunderCapacity)) return;
            _rpc.InvokeRoutedRPC(player.GetOwner(), SunderRpc, creature, target, tamed);
        }
        catch (Exception e)
        {
            MwLog.WarnOnce("elites.sunder.relay", "Elite sunder relay failed: " + e.Message);
        }
    }

    /// <summary>
    /// Receiving end of a sunder. The target must be owned here and the sender accepted.
    /// SunderReceived.TryGrant applies a time-based gate per target before the debuff is granted.
    /// The debuff records the source id, whether it was tamed, and the "M71" mutation id.
    /// </summary>
    private static void OnSunder(long sender, ZDOID creature, ZDOID target, bool tamed)
    {
        try
        {
            if (!EffectOn("M71") || _rpc == null || ZNetScene.instance == null) return;
            var instance = ZNetScene.instance.FindInstance(target);
            var character = instance == null ? null : instance.GetComponent<Character>();
            if (!Owned(character) || !SunderDeliveryRules.Accept(sender, _rpc.GetServerPeerID(),
                    creature != ZDOID.None, Owned(character), !tamed || TameMayHit(character))) return;
            if (!SunderReceived.TryGrant(target, Time.time)) return;
            Debuff(character).Sunder.Grant(true, new DebuffSource { Zdo = creature, Tamed = tamed, Id = "M71" }, 0.2f, 15f);
        }
        catch (Exception e)
        {
            MwLog.WarnOnce("elites.sunder.receive", "Elite sunder receive failed: " + e.Message);
        }
    }

    /// <summary>
    /// The requested duration must equal FrostSeconds exactly, or the request is dropped. The
    /// forwarded value is always FrostSeconds, whatever the sender passed.
    /// </summary>
    private static void RelayFrost(long sender, ZDOID creature, ZDOID target, float seconds)
    {
        try
        {
            ZDO source, player;
            EliteRules.Elite elite;
            float distance;
            if (seconds != FrostSeconds || !TryRelay(sender, creature, target, out source, out player, out elite, out distance)) return;
            var server = _rpc.GetServerPeerID();
            if (!FrostTrailRules.TryDelivery(server, server, true, false,
                    source.GetOwner(), elite.Is, elite.MutationIds, distance))
                return;
            _rpc.InvokeRoutedRPC(player.GetOwner(), FrostRpc, creature, FrostSeconds);
        }
        catch (Exception e)
        {
            MwLog.WarnOnce("elites.frost", "Elite frost relay failed: " + e.Message);
        }
    }

    /// <summary>
    /// Passes strike counts to whoever owns the attacker. Requests from sender 0, or from the
    /// attacker's own owner, are dropped. When the server owns the attacker it handles the counts
    /// locally, with its own peer id as sender; otherwise it routes them to the owner.
    /// </summary>
    private static void RelayStrike(long sender, ZDOID attackerId, int flurry, int opening, long last)
    {
        try
        {
            if (!Enabled || !ServerAuthority || _rpc == null || ZDOMan.instance == null || sender == 0) return;
            var attacker = ZDOMan.instance.GetZDO(attackerId);
            if (attacker == null || sender == attacker.GetOwner()) return;
            if (attacker.IsOwner()) OnStrike(_rpc.GetServerPeerID(), attackerId, flurry, opening, last);
            else _rpc.InvokeRoutedRPC(attacker.GetOwner(), StrikeRpc, attackerId, flurry, opening, last);
        }
        catch (Exception e)
        {
            MwLog.WarnOnce("elites.strike", "Strike count relay failed: " + e.Message);
        }
    }

    /// <summary>
    /// Server-side grant of the "M69" effect from a source to an ally. Side membership is derived
    /// from the tamed flags, matching factions, and whether the ally is a player. GrantedCarriers
    /// is checked by HostGrant and filled after acceptance, so each source grants at most once. A
    /// refusal is logged at debug level with the unsquared distance. A non-positive expiry stops
    /// the send.
    /// </summary>
    private static void RelayDeathRattle(long sender, ZDOID sourceId, ZDOID allyId)
    {
        try
        {
            if (!Enabled || !ServerAuthority || _rpc == null || ZDOMan.instance == null || ZNet.instance == null) return;
            var source = ZDOMan.instance.GetZDO(sourceId);
            var ally = ZDOMan.instance.GetZDO(allyId);
            if (source == null || ally == null || ally.GetOwner() == 0) return;
            var elite = Effective(source);
            var distance = (source.GetPosition() - ally.GetPosition()).sqrMagnitude;
            var sourcePrefab = ZNetScene.instance == null ? null : ZNetScene.instance.GetPrefab(source.GetPrefab());
            var allyPrefab = ZNetScene.instance == null ? null : ZNetScene.instance.GetPrefab(ally.GetPrefab());
            var sourceCharacter = sourcePrefab == null ? null : sourcePrefab.GetComponent<Character>();
            var allyCharacter = allyPrefab == null ? null : allyPrefab.GetComponent<Character>();
            var sameSide = sourceCharacter != null && allyCharacter != null && MutationTargetRules.IsAlly(
                source.GetBool(ZDOVars.s_tamed), sourceCharacter.m_faction == allyCharacter.m_faction,
                allyPrefab.GetComponent<Player>() != null, ally.GetBool(ZDOVars.s_tamed));
            if (!AllyOutgoingRules.HostGrant(true, sender, source.GetOwner(),
                    elite.Is && MutationRules.Has(elite.MutationIds, "M69"),
                    sameSide,
                    distance, 15f, GrantedCarriers.Contains(sourceId)))
            {
                MwLog.Debug("death rattle: host refused, sender=" + sender + " carrierOwner=" + source.GetOwner() +
                    " elite=" + elite.Is + " allies=" + sameSide + " distance=" +
                    Math.Sqrt(distance).ToString("0.#") + " alreadyGranted=" + GrantedCarriers.Contains(sourceId));
                return;
            }
            GrantedCarriers.Add(sourceId);
            MwLog.Debug("death rattle: host sends the grant to owner " + ally.GetOwner());
            var expiry = AllyOutgoingRules.Expiry(ZNet.instance.GetTimeSeconds(), 10f);
            if (expiry <= 0) return;
            _rpc.InvokeRoutedRPC(ally.GetOwner(), DeathRattleRpc, allyId, expiry);
        }
        catch (Exception e)
        {
            MwLog.WarnOnce("elites.deathrattle", "Death Rattle relay failed: " + e.Message);
        }
    }

    /// <summary>
    /// Client-only announcement that this peer can receive gifts. The server must hear it before
    /// GiftReceiver reports this client as ready.
    /// </summary>
    internal static void AnnounceGiftReceiver()
    {
        if (!CreatureSession.Allowed || ServerAuthority) return;
        RegisterRpc();
        _rpc?.InvokeRoutedRPC(_rpc.GetServerPeerID(), GiftReadyRpc);
    }

    /// <summary>
    /// Records the sender's connection as ready. Only the presence of an entry matters; the stored
    /// object is never read.
    /// </summary>
    private static void OnGiftReady(long sender)
    {
        if (!ServerAuthority || ZNet.instance == null) return;
        var peer = ZNet.instance.GetPeer(sender);
        if (peer != null) GiftPeers.GetValue(peer.m_rpc, _ => new object());
    }

    /// <summary>
    /// The server always counts as ready. Any other owner counts only once its connection has
    /// announced itself through OnGiftReady.
    /// </summary>
    private static bool GiftReceiver(long owner)
    {
        if (owner == _rpc.GetServerPeerID()) return true;
        var peer = ZNet.instance.GetPeer(owner);
        object ready;
        return peer != null && GiftPeers.TryGetValue(peer.m_rpc, out ready);
    }

    private static bool DestroyedKillSource(ZDOID source)
    {
        return ZDOMan.instance.GetZDO(source) == null && ZDOMan.instance.m_deadZDOs.ContainsKey(source);
    }

    /// <summary>
    /// Sends the dying object's current serialized state to the server through the "ZDOData" RPC.
    /// The server then has the latest data before the following request arrives. The package holds
    /// a leading 0 and one entry (id, owner and data revisions, owner, position, serialized body),
    /// closed by ZDOID.None. Without a server peer nothing is sent.
    /// </summary>
    private static void PushDyingSource(ZDO source)
    {
        var peer = ZDOMan.instance.GetPeer(_rpc.GetServerPeerID());
        if (peer == null) return;
        var body = new ZPackage();
        source.Serialize(body);
        var pkg = new ZPackage();
        pkg.Write(0);
        pkg.Write(source.m_uid);
        pkg.Write(source.OwnerRevision);
        pkg.Write(source.DataRevision);
        pkg.Write(source.GetOwner());
        pkg.Write(source.GetPosition());
        pkg.Write(body);
        pkg.Write(ZDOID.None);
        peer.m_peer.m_rpc.Invoke("ZDOData", pkg);
    }

    /// <summary>
    /// Requests a gift for each gift mutation the dying creature carries, but only when a player
    /// made the kill. A client pushes the dying object's state once, before its first request, and
    /// reuses that push for later ids in the same call. A server relays each gift directly.
    /// </summary>
    private static void SendGifts(Character dying, Character killer, IList<string> ids)
    {
        if (!CreatureSession.Allowed || killer == null || !killer.IsPlayer()) return;
        var source = SourceData(dying);
        var player = SourceData(killer);
        if (source == null || player == null || player.GetOwner() == 0) return;
        var pushed = false;
        foreach (var id in GiftDeliveryRules.Ids)
        {
            if (!MutationRules.Has(ids, id)) continue;
            RegisterRpc();
            if (_rpc == null || ZDOMan.instance == null) return;
            if (ServerAuthority)
                RelayGift(_rpc.GetServerPeerID(), source.m_uid, player.m_uid, id);
            else
            {
                if (!pushed)
                {
                    pushed = true;
                    PushDyingSource(source);
                }
                _rpc.InvokeRoutedRPC(_rpc.GetServerPeerID(), GiftRequestRpc, source.m_uid, player.m_uid, id);
            }
        }
    }

    /// <summary>
    /// Server-side validation of a gift request. It checks the sender's rights, that the source is
    /// a non-player creature, its tamed flag, health and live elite record, that the target is a
    /// living player, and the squared distance. GiftReceipts then decides delivery from the
    /// receiver's readiness and destroyed-source checks, and it sends the gift through the supplied
    /// callback.
    /// </summary>
    private static void RelayGift(long sender, ZDOID creature, ZDOID target, string id)
    {
        try
        {
            if (!Enabled || !ServerAuthority || _rpc == null || ZDOMan.instance == null || ZNetScene.instance == null) return;
            var source = ZDOMan.instance.GetZDO(creature);
            var player = ZDOMan.instance.GetZDO(target);
            if (source == null || player == null || player.GetOwner() == 0) return;
            var sourcePrefab = ZNetScene.instance.GetPrefab(source.GetPrefab());
            var sourceCharacter = sourcePrefab == null ? null : sourcePrefab.GetComponent<Character>();
            var playerPrefab = ZNetScene.instance.GetPrefab(player.GetPrefab());
            if (!Authority.TryRead(creature, source.GetPrefab(), out var elite)) return;
            elite = Live(elite);
            if (!GiftDeliveryRules.MayRelay(EliteAuthorityRules<ZDOID>.CanRequest(sender, _rpc.GetServerPeerID(), source.GetOwner()),
                    sourceCharacter != null && !sourceCharacter.IsPlayer(), source.GetBool(ZDOVars.s_tamed),
                    source.GetFloat(ZDOVars.s_health, float.PositiveInfinity), elite.Is, elite.MutationIds, id,
                    playerPrefab != null && playerPrefab.GetComponent<Player>() != null &&
                        EliteTameRules.Alive(player.GetFloat(ZDOVars.s_health, float.PositiveInfinity)),
                    (source.GetPosition() - player.GetPosition()).sqrMagnitude)) return;
            GiftReceipts.TryDeliver(creature, target, id, Time.timeAsDouble, GiftReceiver(player.GetOwner()),
                DestroyedKillSource, () => _rpc.InvokeRoutedRPC(player.GetOwner(), GiftRpc, target, id));
        }
        catch (Exception e)
        {
            MwLog.WarnOnce("elites.gift.relay", "Elite gift relay failed: " + e.Message);
        }
    }

    /// <summary>
    /// Receiving end of a gift. Expired entries, entries whose target is gone, and any earlier
    /// entry for the same target and id are removed first. A repeated gift therefore restarts its
    /// timer instead of stacking. The duration comes from the catalog entry's B value. "M120" also
    /// removes every status effect listed in GiftCleared.
    /// </summary>
    private static void OnGift(long sender, ZDOID target, string id)
    {
        try
        {
            if (_rpc == null || ZNetScene.instance == null) return;
            var instance = ZNetScene.instance.FindInstance(target);
            var receiver = instance == null ? null : instance.GetComponent<Character>();
            if (!GiftDeliveryRules.Accept(sender, _rpc.GetServerPeerID(), Owned(receiver) && receiver.IsPlayer(),
                    id != null && EffectOn(id), id))
                return;
            Gifts.RemoveAll(g => g.Target == null || g.Until <= Time.time || (g.Target == receiver && g.Id == id));
            Gifts.Add(new Gift { Target = receiver, Id = id, Until = Time.time + MutationCatalog.Get(id).B });
            if (id == "M120" && receiver.GetSEMan() != null)
                foreach (var ailment in GiftCleared)
                    receiver.GetSEMan().RemoveStatusEffect(ailment.GetStableHashCode(), true);
        }
        catch (Exception e) { MwLog.WarnOnce("elites.gift.receive", "Elite gift receive failed: " + e.Message); }
    }

    /// <summary>
    /// True only for an untamed, non-player creature owned here with a valid network view, while
    /// elites and the session are enabled, that carries "M127".
    /// </summary>
    private static bool GildedLootCarrier(Character c)
    {
        return Enabled && CreatureSession.Allowed && c != null && !c.IsPlayer() && c.m_nview != null &&
            c.m_nview.IsValid() && c.m_nview.IsOwner() && !c.IsTamed() && MutationRules.Has(Of(c).MutationIds, "M127");
    }

    /// <summary>
    /// Places a harvest node where a creature died, on the owner's side. MaySpawn decides using
    /// ownership, whether the spot is within 20 units of a player base, and the solid ground height
    /// found by a probe up to 1000. The position is snapped to that height. A server relays the
    /// spawn directly. A client pushes the dying object's state first, then requests the spawn from
    /// the server.
    /// </summary>
    private static void SpawnHarvestNode(Character dying)
    {
        if (!CreatureSession.Allowed || dying == null || dying.m_nview == null || !dying.m_nview.IsValid()) return;
        if (ZNetScene.instance == null || ZNet.instance == null || ZoneSystem.instance == null) return;
        var position = dying.transform.position;
        float height;
        var ground = ZoneSystem.instance.GetSolidHeight(position, out height, 1000);
        if (!HarvestNodeRules.MaySpawn(dying.m_nview.IsOwner(),
                EffectArea.IsPointInsideArea(position, EffectArea.Type.PlayerBase, 20f) != null, ground, height, 0)) return;
        position.y = height;
        var source = dying.m_nview.GetZDO();
        RegisterRpc();
        if (_rpc == null || ZDOMan.instance == null || source == null) return;
        if (ServerAuthority) RelayHarvest(_rpc.GetServerPeerID(), source.m_uid, position);
        else
        {
            PushDyingSource(source);
            _rpc.InvokeRoutedRPC(_rpc.GetServerPeerID(), HarvestRequestRpc, source.m_uid, position);
        }
    }
}
