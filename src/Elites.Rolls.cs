/*
 * Turns newly spawned creatures into elites by resolving the configured preset into a plan and
 * rolling a level and mutations, and keeps one authoritative record of each creature's roll. Only
 * the server builds and holds that record: it imports it from the loaded world, checks replicated
 * ZDO values against it and routes corrections to the creature's owner, while clients ask the
 * server for their roll and apply the reply. Offspring inherit from a tamed parent through the
 * lineage keys, with growing cubs tracked in Growth so a grown creature can take its cub's roll.
 * Combat effects (slow, sunder, frost, strike counts, death rattle, gifts) go from a requester to
 * the server, which checks them against the record before routing them to the target's owner.
 * Methods that send call RegisterRpc first and then still check _rpc for null.
 */
using HarmonyLib;
using System;
using System.Collections.Generic;
using CyriBex.Core;
using UnityEngine;

namespace CyriBex.Creatures;

public static partial class Elites
{
    /// <summary>
    /// Returns the elite an offspring inherits, or default when any check fails. Kind 2 takes the
    /// parent roll from Growth; kind 1 needs a live, tamed parent with an authority record; any
    /// other nonzero kind falls into the kind 1 branch and fails its kind != 1 test.
    /// </summary>
    private static EliteRules.Elite TamedLineage(ZDO zdo, long sender)
    {
        // Kind 0 means no lineage was stamped, so the creature rolls normally.
        int kind = zdo.GetInt(LineageKindKey, 0); if (kind == 0 || ZDOMan.instance == null) return default;
        // The parent id is rebuilt from two stored longs; the id half is cast back to uint.
        ZDOID source = new ZDOID(zdo.GetLong(LineageUserKey, 0L), (uint)zdo.GetLong(LineageIdKey, 0L));
        // A missing or self-referencing parent id cannot be a lineage source.
        if (source == ZDOID.None || source == zdo.m_uid) return default;
        EliteRules.Elite parent; Vector3 position = zdo.GetPosition();
        if (kind == 2)
        {
            if (!Growth.TryConsume(source, zdo.GetPrefab(), Time.timeAsDouble, position.x, position.y, position.z, sender, out parent)) return default;
        }
        else
        {
            ZDO parentZdo = ZDOMan.instance.GetZDO(source);
            // The squared-distance limit of 100 means the parent must be within 10 units, for
            // example a parent 8 units away gives 64 and passes, while one 11 units away gives 121
            // and fails.
            if (kind != 1 || parentZdo == null || !Authority.TryRead(source, parentZdo.GetPrefab(), out parent)
                || !parentZdo.GetBool(ZDOVars.s_tamed, false) || !EliteTameRules.Alive(parentZdo.GetFloat(ZDOVars.s_health, float.PositiveInfinity))
                || (parentZdo.GetPosition() - position).sqrMagnitude > 100f)
                return default;
            // The parent's prefab must have a Procreation whose partnered or partnerless offspring
            // prefab is this creature, which rules out ids pointing at unrelated creatures.
            Character tamedParent = EligiblePrefab(parentZdo.GetPrefab());
            Procreation procreation = tamedParent == null ? null : tamedParent.GetComponent<Procreation>();
            if (procreation == null || (!MatchesPrefab(procreation.m_offspring, zdo.GetPrefab()) && !MatchesPrefab(procreation.m_noPartnerOffspring, zdo.GetPrefab()))) return default;
        }
        ElitePresetRules.Plan plan = CurrentPlan();
        // The random source is passed as a delegate, so the lineage rules draw as many values as
        // they need; the plan supplies the level cap and mutation percent.
        return EliteTameRules.Lineage(kind, parent, plan.MaxLevel, InheritOn, () => UnityEngine.Random.value, plan.MutationPercent);
    }
    /// <summary>
    /// Compares stable hashes of prefab names, the same hashing used for ZDO prefab ids; a null
    /// prefab never matches.
    /// </summary>
    private static bool MatchesPrefab(GameObject prefab, int hash) => prefab != null && Utils.GetPrefabName(prefab).GetStableHashCode() == hash;
    /// <summary>
    /// Tracks a tame-inheriting cub with an authority record in Growth. If Growth.Update reports
    /// the cub is already tracked, the call ends there; otherwise the cub is registered with the
    /// prefab hashes it may grow into and the time it is due.
    /// </summary>
    private static void ObserveCub(ZDO zdo, bool disk = false)
    {
        Character prefabCharacter = EligiblePrefab(zdo.GetPrefab()); Growup growup = prefabCharacter == null ? null : prefabCharacter.GetComponent<Growup>();
        if (growup == null || !growup.m_inheritTame || !Authority.TryRead(zdo.m_uid, zdo.GetPrefab(), out EliteRules.Elite source)) return;
        Vector3 position = zdo.GetPosition(); bool tamed = zdo.GetBool(ZDOVars.s_tamed, false); bool alive = EliteTameRules.Alive(zdo.GetFloat(ZDOVars.s_health, float.PositiveInfinity));
        if (Growth.Update(zdo.m_uid, position.x, position.y, position.z, tamed, alive, source)) return;
        var grown = new List<int>();
        // Alternative grown prefabs replace the single grown prefab when any are listed; null
        // branch prefabs are skipped.
        if (growup.m_altGrownPrefabs != null && growup.m_altGrownPrefabs.Count > 0) { foreach (var branch in growup.m_altGrownPrefabs) if (branch.m_prefab != null) grown.Add(Utils.GetPrefabName(branch.m_prefab).GetStableHashCode()); }
        else if (growup.m_grownPrefab != null) grown.Add(Utils.GetPrefabName(growup.m_grownPrefab).GetStableHashCode());
        // Only for cubs read from the saved world: spawn time is in ticks, so dividing by
        // 10,000,000 gives seconds. A cub spawned 300 seconds ago with a 3000-second grow time is
        // due in 2700 seconds, and an overdue cub is due now instead of in the past.
        double elapsed = 0.0; if (disk) { long spawned = zdo.GetLong(ZDOVars.s_spawnTime, 0L); if (spawned > 0L) elapsed = Math.Max(0.0, (ZNet.instance.GetTime().Ticks - spawned) / 10000000.0); }
        Growth.Observe(zdo.m_uid, zdo.GetPrefab(), grown.ToArray(), Time.timeAsDouble + Math.Max(0.0, growup.m_growTime - elapsed), position.x, position.y, position.z, tamed, alive, source);
    }

    /// <summary>Roll an elite for a freshly spawned creature.</summary>
    internal static EliteRules.Elite RollNew(Vector3 position, int prefab, bool raid = false)
    {
        ElitePresetRules.Plan plan = CurrentPlan();
        int biome = BiomeAt(position);
        // The Off preset is detected by its normalized name and handed to the creature table,
        // which turns it into the chance used here.
        bool off = _preset != null && ElitePresetRules.NormalizePreset(_preset.Value) == "Off";
        var rolled = plan.Roll(CreatureTable.EliteChance(plan.Chance, off, prefab, biome), UnityEngine.Random.value, UnityEngine.Random.value);
        if (rolled.Is)
            rolled.Mutations = MutationRules.Roll(rolled.Level, biome, () => UnityEngine.Random.value,
                MutationPool(prefab), plan.MutationPercent);
        return LimitRaid(rolled, position, raid);
    }
    /// <summary>
    /// With no preset setting bound yet, the Normal preset is used.
    /// </summary>
    internal static ElitePresetRules.Plan CurrentPlan() => PlanFor(_preset == null ? "Normal" : _preset.Value);
    /// <summary>
    /// Unbound settings fall back to a 5 chance, empty custom weights, a 100 mutation percent and a
    /// max level of 3; the slider value is rounded to an int. Defeated bosses are only counted when
    /// tiers are on, otherwise 0 is passed.
    /// </summary>
    internal static ElitePresetRules.Plan PlanFor(string preset)
    {
        bool boss = _tiers != null && _tiers.Value;
        return ElitePresetRules.Resolve(preset, _chance == null ? 5f : _chance.Value, _customWeights == null ? "" : _customWeights.Value,
            _customMutations == null ? ElitePresetRules.DefaultMutationPercent : _customMutations.Value, _maxLevel == null ? EliteRules.DefaultMaxLevel : Mathf.RoundToInt(_maxLevel.Value), boss, boss ? DefeatedBosses() : 0);
    }
    /// <summary>
    /// Returns 0 before the zone system exists; otherwise the count comes from looking up global
    /// keys.
    /// </summary>
    internal static int DefeatedBosses() { var zoneSystem = ZoneSystem.instance; return (object)zoneSystem == null ? 0 : ElitePresetRules.CountDefeated(zoneSystem.GetGlobalKey); }
    /// <summary>
    /// Builds a one-line diagnostic; the plan chance is multiplied by 100 and printed with at most
    /// one decimal, so 0.05 prints as 5 and 0.125 as 12.5.
    /// </summary>
    internal static string DescribePlan()
    {
        var plan = CurrentPlan();
        return "preset=" + (_preset == null ? "?" : _preset.Value) + " chance=" + (plan.Chance * 100f).ToString("0.#")
            + " maxLevel=" + plan.MaxLevel + " slider=" + (_maxLevel == null ? "?" : _maxLevel.Value.ToString("0"))
            + " tiers=" + (_tiers != null && _tiers.Value) + " bosses=" + DefeatedBosses()
            + " weights=" + ElitePresetRules.FormatWeights(plan.Weights) + " mutations%=" + plan.MutationPercent;
    }
    /// <summary>Only the server creates the durable, protected authority record. Host clients consume that
    /// record; dedicated clients create none, letting their owning host create the record on adoption.</summary>
    private static void ImportWorld(ZDOMan manager)
    {
        // Clients keep no durable record, so they return before the authority store is touched.
        if (!ServerAuthority) return;
        // The store is cleared first so records from a previously loaded world cannot survive into
        // this one.
        Authority.Clear();
        foreach (ZDO zdo in manager.m_objectsByID.Values)
        {
            // A missing level key reads as -1 and is skipped; a stored level of 0 is still
            // imported as a non-elite record.
            int level = zdo.GetInt(LevelKey, -1);
            if (level < 0)
                continue;
            bool hadMutations = zdo.GetString(MutationsKey, out string storedMutations);
            // Stored mutations and the affix are read back first; the delegate re-rolls at a 100
            // mutation percent in the creature's biome only when ReadSelection falls back to it. A
            // level-0 record always carries no mutations.
            EliteRules.Elite stored = new() { Level = EliteRules.ClampLevel(level),
                Mutations = level > 0 ? MutationRules.ReadSelection(hadMutations, storedMutations, zdo.GetInt(AffixKey, 0), true,
                    () => MutationRules.Roll(level, BiomeAt(zdo.GetPosition()), () => UnityEngine.Random.value, MutationPool(zdo.GetPrefab()), 100)) : Array.Empty<string>() };
            Authority.Observe(zdo.m_uid, zdo.GetPrefab(), stored, true, false);
            // Writing the rebuilt record back puts the clamped level and the resolved mutations
            // into the ZDO, so public data matches the record.
            Write(zdo, stored);
            // An elite with max health but no projected health yet has its sector marked dirty so
            // the creature's data is sent out again.
            if (stored.Is && zdo.GetFloat(ZDOVars.s_maxHealth, 0f) > 0f && zdo.GetFloat(EliteHealthRules.ProjectedHealthKey, 0f) <= 0f) manager.SetDirtySector(zdo);
            // Passing disk as true lets the growth timer subtract the time elapsed since the cub
            // spawned.
            ObserveCub(zdo, true);
        }
    }
    /// <summary>The owner's visual roll is only hint evidence. Every creature therefore has a host-owned
    /// durable level/affix stamp: a new creature receives its random roll once, while missing or stale
    /// public data is copied back from that single stamp instead of rerolled for every peer.</summary>
    private static void ValidateReplicatedRoll(ZDO zdo, long sender)
    {
        // Runs only on the server, and never for a ZDO already listed as dead.
        if (!ServerAuthority || ZNetScene.instance == null || ZDOMan.instance == null || ZDOMan.instance.m_deadZDOs.ContainsKey(zdo.m_uid)) return;
        // An ineligible prefab leaves the character null and the stamp default, so such creatures
        // are held to level 0 below.
        int prefab = zdo.GetPrefab(); Character character = EligiblePrefab(prefab); EliteAuthorityRules<ZDOID>.Stamp hostStamp = default;
        if (character != null && !Authority.TryReadStamp(zdo.m_uid, prefab, out hostStamp))
        {
            // A tamed creature grown from a cub waits while Growth.WaitForDestruction holds it for
            // the cub's destruction; meanwhile it is given the default stamp's values and nothing
            // is enrolled for it.
            if (zdo.GetInt(LineageKindKey, 0) == 2 && zdo.GetBool(ZDOVars.s_tamed, false))
            {
                ZDOID parentId = new ZDOID(zdo.GetLong(LineageUserKey, 0L), (uint)zdo.GetLong(LineageIdKey, 0L));
                Vector3 position = zdo.GetPosition(); long parentOwner = ZDOMan.instance.GetZDO(parentId)?.GetOwner() ?? 0L;
                if (Growth.WaitForDestruction(parentId, zdo.m_uid, zdo.GetPrefab(), Time.timeAsDouble, position.x, position.y, position.z, sender, parentOwner))
                { ApplyReplicatedStamp(zdo, default, false); return; }
            }
            // A creature seen for the first time is enrolled with the roll its owner reported,
            // given by RollRemote as the fallback; if the result can carry an aura, the aura scan
            // cache is dropped.
            EliteRules.Elite elite = EnrollRemoteRoll(zdo, character, sender);
            if (AuraCarrierRules.CanCarry(elite.Level, elite.MutationIds)) AuraScan.Invalidate();
            // The stamp is read again because enrollment has just created it.
            Authority.TryReadStamp(zdo.m_uid, prefab, out hostStamp);
        }
        ObserveCub(zdo);
        bool luckyEnabled = Enabled && MutationOn("M115");
        // A missing level reads as -1 for eligible creatures and 0 for ineligible ones. When the
        // replicated values already match the stamp, nothing is written or sent.
        if (hostStamp.Matches(zdo.GetInt(LevelKey, character == null ? 0 : -1), zdo.GetString(MutationsKey, ""),
            zdo.GetBool(LuckyKey, false), zdo.GetInt(AffixKey, 0), luckyEnabled)) return;
        // The public data is overwritten from the stamp, and then the owner gets the stamp so its
        // local copy matches.
        ApplyReplicatedStamp(zdo, hostStamp, luckyEnabled);
        SendOwnerRoll(zdo, hostStamp);
    }
    /// <summary>
    /// Writes the stamp into the ZDO's extra data directly; the affix is always zeroed and the
    /// lucky flag is set only when the stamp has it and the effect is enabled.
    /// </summary>
    private static void ApplyReplicatedStamp(ZDO zdo, EliteAuthorityRules<ZDOID>.Stamp stamp, bool luckyEnabled)
    {
        ZDOExtraData.Set(zdo.m_uid, LevelKey, stamp.Level); ZDOExtraData.Set(zdo.m_uid, MutationsKey, stamp.Mutations);
        ZDOExtraData.Set(zdo.m_uid, LuckyKey, stamp.HasLucky && luckyEnabled ? 1 : 0); ZDOExtraData.Set(zdo.m_uid, AffixKey, 0);
    }
    /// <summary>
    /// Authority.Observe gets the remote roll as a delegate, so RollRemote is only consulted when
    /// the record needs a new roll.
    /// </summary>
    private static EliteRules.Elite EnrollRemoteRoll(ZDO zdo, Character prefab, long sender)
        => Authority.Observe(zdo.m_uid, zdo.GetPrefab(), default, false, false, () => RollRemote(zdo, prefab, sender));
    private static void SendOwnerRoll(ZDO zdo, EliteAuthorityRules<ZDOID>.Stamp stamp)
    {
        RegisterRpc();
        long owner = zdo.GetOwner();
        // Nothing is sent for an unowned creature or one the server owns, since the server already
        // applied the stamp.
        if (_rpc != null && owner != 0 && owner != _rpc.GetServerPeerID()) _rpc.InvokeRoutedRPC(owner, RollRpc, zdo.m_uid, zdo.GetPrefab(), stamp.Level, stamp.Mutations);
    }
    private static void RequestOwnerRoll(Character character, ZDO zdo)
    {
        // Only a non-server owner of an eligible, non-player, non-boss creature asks for its roll.
        if (ServerAuthority || zdo == null || !zdo.IsOwner() || character.IsPlayer() || character.IsBoss() || EligiblePrefab(zdo.GetPrefab()) == null) return;
        RegisterRpc(); long server = _rpc == null ? 0L : _rpc.GetServerPeerID(); if (server == 0L) return; SelectionState state = Selection(zdo);
        // The reconcile state is created on first use; RequestDue is given the owner revision and
        // current time, so the same ownership is not asked about on every call.
        if ((state.RollReconcile ?? (state.RollReconcile = new EliteReconcileRules())).RequestDue(zdo.OwnerRevision, Time.time)) _rpc?.InvokeRoutedRPC(server, RollRequestRpc, zdo.m_uid);
    }
    private static void OnRollRequest(long sender, ZDOID id)
    {
        if (!ServerAuthority || _rpc == null || ZDOMan.instance == null) return;
        // The server answers only when MaySupplyRoll accepts the sender as the creature's owner,
        // given whether that sender has announced itself as a gift receiver.
        ZDO zdo = ZDOMan.instance.GetZDO(id); if (zdo == null || !EliteReconcileRules.MaySupplyRoll(sender, zdo.GetOwner(), GiftReceiver(sender))) return;
        // Without a stamp there is nothing to send, so the request is dropped.
        if (Authority.TryReadStamp(id, zdo.GetPrefab(), out EliteAuthorityRules<ZDOID>.Stamp stamp)) SendOwnerRoll(zdo, stamp);
    }
    private static void OnRoll(long sender, ZDOID id, int prefab, int level, string mutations)
    {
        if (!CreatureSession.Allowed) return;
        try
        {
            if (_rpc == null || ZDOMan.instance == null) return;
            ZDO zdo = ZDOMan.instance.GetZDO(id);
            // The prefab must match the one the stamp was made for, and CanApplyStamp decides from
            // the sender, server id and ownership whether this stamp may be applied.
            if (zdo == null || zdo.GetPrefab() != prefab || !EliteAuthorityRules<ZDOID>.CanApplyStamp(sender, _rpc.GetServerPeerID(), zdo.IsOwner(), ServerAuthority)) return;
            EliteRules.Elite elite = new() { Level = EliteRules.ClampLevel(level), Mutations = MutationRules.Decode(mutations) };
            bool hadLevel = zdo.GetInt(LevelKey, 0) > 0;
            GameObject instance = ZNetScene.instance == null ? null : ZNetScene.instance.FindInstance(id);
            Character character = instance == null ? null : instance.GetComponent<Character>();
            // The old max health is read before Write changes the level, so ReconcileOwnerHealth
            // can rescale current health; it is 0 when the creature had no level or is not owned
            // here.
            float oldMax = hadLevel && Owned(character) ? character.GetMaxHealth() : 0f;
            Write(zdo, elite); SelectionState selection = Selection(zdo);
            (selection.RollReconcile ?? (selection.RollReconcile = new EliteReconcileRules())).Confirm(zdo.OwnerRevision);
            if (character == null) return;
            ReconcileOwnerHealth(character, zdo, hadLevel, oldMax); NoteRally(character);
        }
        catch (Exception exception) { MwLog.WarnOnce("elites.roll", "Elite roll receive failed: " + exception.Message); }
    }

    /// <summary>
    /// Shared server checks for effects sent to a player: the target must be an owned player with
    /// health above 0 (a missing value counts as 1), the requester must pass CanRequest for the
    /// source, and the source must be a creature with an authority record. It returns whether the
    /// live elite still counts, and gives the squared distance between the two.
    /// </summary>
    private static bool TryRelay(long sender, ZDOID creature, ZDOID target, out ZDO source, out ZDO player, out EliteRules.Elite elite, out float distanceSq)
    {
        source = player = null; elite = default; distanceSq = 0f;
        if (!Enabled || !ServerAuthority || _rpc == null || ZDOMan.instance == null || ZNetScene.instance == null) return false;
        source = ZDOMan.instance.GetZDO(creature); player = ZDOMan.instance.GetZDO(target);
        if (source == null || player == null || player.GetOwner() == 0 || !EliteAuthorityRules<ZDOID>.CanRequest(sender, _rpc.GetServerPeerID(), source.GetOwner())) return false;
        GameObject playerPrefab = ZNetScene.instance.GetPrefab(player.GetPrefab());
        if (playerPrefab == null || playerPrefab.GetComponent<Player>() == null || player.GetFloat(ZDOVars.s_health, 1f) <= 0f) return false;
        GameObject prefab = ZNetScene.instance.GetPrefab(source.GetPrefab());
        Character character = prefab == null ? null : prefab.GetComponent<Character>();
        if (!SlowDeliveryRules.IsCreatureSource(character != null, character != null && character.IsPlayer(), source.GetBool(ZDOVars.s_tamed, false))
            || !Authority.TryRead(creature, source.GetPrefab(), out elite)) return false;
        elite = Live(elite); distanceSq = (source.GetPosition() - player.GetPosition()).sqrMagnitude; return elite.Is;
    }
    private static void RelaySlow(long sender, ZDOID creature, ZDOID target, float factor, float seconds)
    {
        try
        {
            if (!TryRelay(sender, creature, target, out ZDO source, out ZDO player, out EliteRules.Elite elite, out float distance)) return;
            long serverPeer = _rpc.GetServerPeerID();
            // TryDelivery may rewrite factor and seconds, and the rewritten values are the ones
            // forwarded; the server peer id is passed in both peer positions.
            if (!SlowDeliveryRules.TryDelivery(serverPeer, serverPeer, true, source.GetOwner(), elite.Is, elite.MutationIds, distance, factor, seconds, out factor, out seconds)) return;
            _rpc.InvokeRoutedRPC(player.GetOwner(), SlowRpc, creature, factor, seconds);
        }
        catch (Exception exception) { MwLog.WarnOnce("elites.slow", "Elite slow relay failed: " + exception.Message); }
    }
    /// <summary>
    /// A source counts as destroyed only when no live ZDO exists and it is listed among dead ZDOs.
    /// </summary>
    private static bool IsDestroyedSunderSource(ZDOID id) => ZDOMan.instance.GetZDO(id) == null && ZDOMan.instance.m_deadZDOs.ContainsKey(id);
    private static void SendSunder(Character target, Character source)
    {
    // Returns at once when the creature session does not allow elite features.
    if (!CreatureSession.Allowed) return;
        ZDO attacker = SourceData(source), struck = SourceData(target);
        if (attacker == null || struck == null || struck.GetOwner() == 0) return;
        RegisterRpc(); if (_rpc == null) return;
        // The server relays directly, naming itself as sender; a client routes the request to the
        // server instead.
        if (ServerAuthority) RelaySunder(_rpc.GetServerPeerID(), attacker.m_uid, struck.m_uid);
        else _rpc.InvokeRoutedRPC(_rpc.GetServerPeerID(), SunderRequestRpc, attacker.m_uid, struck.m_uid);
    }
    private static void WarnSunderCapacity()
        => MwLog.WarnOnce("elites.sunder.capacity", "Brittle End source receipt capacity reached; grants refused until destroyed sources are reclaimed or the world ends.");
    private static void RelaySunder(long sender, ZDOID creature, ZDOID target)
    {
        try
        {
            if (!Enabled || !ServerAuthority || _rpc == null || ZDOMan.instance == null || ZNetScene.instance == null) return;
            // A source already listed as dead gets no new relay.
            if (ZDOMan.instance.m_deadZDOs.ContainsKey(creature)) return;
            ZDO source = ZDOMan.instance.GetZDO(creature), struck = ZDOMan.instance.GetZDO(target);
            if (source == null || struck == null || struck.GetOwner() == 0) return;
            GameObject sourcePrefab = ZNetScene.instance.GetPrefab(source.GetPrefab()); Character sourceCharacter = sourcePrefab == null ? null : sourcePrefab.GetComponent<Character>();
            GameObject targetPrefab = ZNetScene.instance.GetPrefab(struck.GetPrefab());
            if (!Authority.TryRead(creature, source.GetPrefab(), out EliteRules.Elite elite)) return;
            elite = Live(elite);
            bool tamedSource = source.GetBool(ZDOVars.s_tamed, false); bool tameMayHit = true;
            // For a tamed source, TameMayHit needs the target's loaded instance on the server;
            // when the target is not loaded, the hit is refused.
            if (tamedSource) { GameObject targetInstance = ZNetScene.instance.FindInstance(target); Character targetCharacter = targetInstance == null ? null : targetInstance.GetComponent<Character>(); tameMayHit = targetCharacter != null && TameMayHit(targetCharacter); }
            // TryConsume checks the requester, that the source is a non-player with the M71
            // mutation, that the target is a living character, the tame rule and the squared
            // distance, and records the grant per source and target pair.
            if (!SunderRelay.TryConsume(creature, target, Time.time, EliteAuthorityRules<ZDOID>.CanRequest(sender, _rpc.GetServerPeerID(), source.GetOwner()),
                sourceCharacter != null && !sourceCharacter.IsPlayer(), elite.Is && MutationRules.Has(elite.MutationIds, "M71"),
                targetPrefab != null && targetPrefab.GetComponent<Character>() != null && EliteTameRules.Alive(struck.GetFloat(ZDOVars.s_health, float.PositiveInfinity)), tameMayHit,
                (source.GetPosition() - struck.GetPosition()).sqrMagnitude, IsDestroyedSunderSource, WarnSunderCapacity)) return;
	            // The grant goes to the struck creature's owner, who applies it locally.
	            _rpc.InvokeRoutedRPC(struck.GetOwner(), SunderRpc, creature, target, tamedSource);
	        } catch (Exception exception) { MwLog.WarnOnce("elites.sunder.relay", "Elite sunder relay failed: " + exception.Message); }
	    }
    private static void OnSunder(long sender, ZDOID creature, ZDOID target, bool tamed)
    {
        try
        {
            // The receiving side ignores the message when its own M71 effect is off.
            if (!EffectOn("M71") || _rpc == null || ZNetScene.instance == null) return;
            GameObject instance = ZNetScene.instance.FindInstance(target);
            Character struck = instance == null ? null : instance.GetComponent<Character>();
            if (!Owned(struck)) return;
            // Accept checks that the message came through the server, names a source, targets a
            // creature owned here and, for a tamed source, that tames may hit this target.
            if (!SunderDeliveryRules.Accept(sender, _rpc.GetServerPeerID(), creature != ZDOID.None, Owned(struck), !tamed || TameMayHit(struck))) return;
            // SunderReceived.TryGrant is checked per target with the current time before any
            // debuff is applied.
            if (!SunderReceived.TryGrant(target, Time.time)) return;
            Debuff(struck).Sunder.Grant(true, new DebuffSource { Zdo = creature, Tamed = tamed, Id = "M71" }, 0.2f, 15f);
        } catch (Exception exception) { MwLog.WarnOnce("elites.sunder.receive", "Elite sunder receive failed: " + exception.Message); }
    }
    private static void RelayFrost(long sender, ZDOID creature, ZDOID target, float seconds)
    {
        try
        {
            // Only the exact FrostSeconds value is accepted, and that constant, not the sender's
            // value, is forwarded.
            if (seconds != FrostSeconds || !TryRelay(sender, creature, target, out ZDO source, out ZDO player, out EliteRules.Elite elite, out float distanceSq)) return;
            long serverPeer = _rpc.GetServerPeerID(); if (!FrostTrailRules.TryDelivery(serverPeer, serverPeer, true, false,
                source.GetOwner(), elite.Is, elite.MutationIds, distanceSq)) return;
            _rpc.InvokeRoutedRPC(player.GetOwner(), FrostRpc, creature, FrostSeconds);
        } catch (Exception exception) { MwLog.WarnOnce("elites.frost", "Elite frost relay failed: " + exception.Message); }
    }
    private static void RelayStrike(long sender, ZDOID attackerId, int flurry, int opening, long last)
    {
        try
        {
            // A zero sender cannot be checked against the attacker's owner, so it is dropped.
            if (!Enabled || !ServerAuthority || _rpc == null || ZDOMan.instance == null || sender == 0L) return;
            // A message from the attacker's own owner is ignored; strike counts are meant for that
            // owner.
            ZDO attacker = ZDOMan.instance.GetZDO(attackerId); if (attacker == null || sender == attacker.GetOwner()) return;
            // When the server owns the attacker it handles the count itself instead of routing to
            // itself.
            if (attacker.IsOwner()) OnStrike(_rpc.GetServerPeerID(), attackerId, flurry, opening, last);
            else _rpc.InvokeRoutedRPC(attacker.GetOwner(), StrikeRpc, attackerId, flurry, opening, last);
        }
        catch (Exception exception) { MwLog.WarnOnce("elites.strike", "Strike count relay failed: " + exception.Message); }
    }
    private static void RelayDeathRattle(long sender, ZDOID sourceId, ZDOID allyId)
    {
        try
        {
            if (!Enabled || !ServerAuthority || _rpc == null || ZDOMan.instance == null || ZNet.instance == null) return;
            ZDO source = ZDOMan.instance.GetZDO(sourceId), ally = ZDOMan.instance.GetZDO(allyId);
            if (source == null || ally == null || ally.GetOwner() == 0) return;
            // Effective gives the source's current elite; the distance is squared and passed to
            // HostGrant with 15.
            EliteRules.Elite elite = Effective(source); float distance = (source.GetPosition() - ally.GetPosition()).sqrMagnitude;
            GameObject sourcePrefab = ZNetScene.instance == null ? null : ZNetScene.instance.GetPrefab(source.GetPrefab());
            GameObject allyPrefab = ZNetScene.instance == null ? null : ZNetScene.instance.GetPrefab(ally.GetPrefab());
            Character sourceCharacter = sourcePrefab == null ? null : sourcePrefab.GetComponent<Character>(), allyCharacter = allyPrefab == null ? null : allyPrefab.GetComponent<Character>();
            bool eligible = sourceCharacter != null && allyCharacter != null && MutationTargetRules.IsAlly(source.GetBool(ZDOVars.s_tamed, false),
                sourceCharacter.m_faction == allyCharacter.m_faction, allyPrefab.GetComponent<Player>() != null, ally.GetBool(ZDOVars.s_tamed, false));
            // HostGrant also gets whether this source was already granted, so each death rattle
            // carrier gets at most one grant from the server.
            if (!AllyOutgoingRules.HostGrant(true, sender, source.GetOwner(), elite.Is && MutationRules.Has(elite.MutationIds, "M69"),
                eligible, distance, AllyOutgoingRules.DeathRattleRadius, GrantedCarriers.Contains(sourceId)))
            {
                // The log shows the square root so the real distance is readable.
                MwLog.Debug("death rattle: host refused, sender=" + sender + " carrierOwner=" + source.GetOwner() + " elite=" + elite.Is
                    + " allies=" + eligible + " distance=" + Math.Sqrt(distance).ToString("0.#") + " alreadyGranted=" + GrantedCarriers.Contains(sourceId));
                return;
            }
            GrantedCarriers.Add(sourceId); MwLog.Debug("death rattle: host sends the grant to owner " + ally.GetOwner());
            // The grant carries an absolute expiry 10 seconds from the server's time, and a
            // non-positive expiry is not sent.
            long expiry = AllyOutgoingRules.Expiry(ZNet.instance.GetTimeSeconds(), AllyOutgoingRules.DeathRattleSeconds); if (expiry <= 0L) return;
            _rpc.InvokeRoutedRPC(ally.GetOwner(), DeathRattleRpc, allyId, expiry);
        }
        catch (Exception exception) { MwLog.WarnOnce("elites.deathrattle", "Death Rattle relay failed: " + exception.Message); }
    }
    /// <summary>Advertise a local currently reachable gifted-player instance. This is never a persistent
    /// roster and updates after a death, destroy, logout, or return; it is what separates an empty
    /// party from a party whose first gift has already been accepted by the host.</summary>
    internal static void AnnounceGiftReceiver() { if (CreatureSession.Allowed && !ServerAuthority) { RegisterRpc(); _rpc?.InvokeRoutedRPC(_rpc.GetServerPeerID(), GiftReadyRpc); } }
    /// <summary>
    /// Records the announcing peer's RPC connection; GetValue with a factory adds an entry only
    /// when none exists yet.
    /// </summary>
    private static void OnGiftReady(long sender)
    {
        if (!ServerAuthority || ZNet.instance == null) return;
        ZNetPeer peer = ZNet.instance.GetPeer(sender);
        if (peer != null) GiftPeers.GetValue(peer.m_rpc, _ => new object());
    }
    /// <summary>
    /// The server counts as a gift receiver; another peer counts only after it has announced itself
    /// through OnGiftReady.
    /// </summary>
    private static bool GiftReceiver(long owner)
    {
        if (owner == _rpc.GetServerPeerID()) return true;
        ZNetPeer peer = ZNet.instance.GetPeer(owner);
        return peer != null && GiftPeers.TryGetValue(peer.m_rpc, out _);
    }
    private static bool DestroyedKillSource(ZDOID source) => ZDOMan.instance.GetZDO(source) == null && ZDOMan.instance.m_deadZDOs.ContainsKey(source);
    /// <summary>
    /// Sends the dying creature's current ZDO straight to the server through the ZDOData RPC, so
    /// the server has its latest state when the gift request arrives. The package holds a leading
    /// 0, the id, both revisions, the owner, the position and the serialized data, and ends with
    /// ZDOID.None.
    /// </summary>
    private static void PushDyingSource(ZDO source)
    {
        ZDOMan.ZDOPeer peer = ZDOMan.instance.GetPeer(_rpc.GetServerPeerID()); if (peer == null) return;
        ZPackage value = new(); source.Serialize(value); ZPackage package = new(); package.Write(0);
        package.Write(source.m_uid); package.Write(source.OwnerRevision); package.Write(source.DataRevision);
        package.Write(source.GetOwner()); package.Write(source.GetPosition()); package.Write(value); package.Write(ZDOID.None);
        peer.m_peer.m_rpc.Invoke("ZDOData", package);
    }
    /// <summary>
    /// Sends one gift request for each gift id the dying creature carries, and only when a player
    /// with an owned ZDO killed it.
    /// </summary>
    private static void SendGifts(Character dying, Character killer, IList<string> ids)
    {
        if (!CreatureSession.Allowed || killer == null || !killer.IsPlayer()) return;
        ZDO dyingZdo = SourceData(dying), attacker = SourceData(killer);
        if (dyingZdo == null || attacker == null || attacker.GetOwner() == 0) return;
        // The dying creature is pushed at most once per call, before the first request, however
        // many gift ids match.
        bool dyingPushed = false; foreach (string id in GiftDeliveryRules.Ids) if (MutationRules.Has(ids, id))
        {
            RegisterRpc(); if (_rpc == null || ZDOMan.instance == null) return;
            if (ServerAuthority) RelayGift(_rpc.GetServerPeerID(), dyingZdo.m_uid, attacker.m_uid, id);
            else { if (!dyingPushed) { dyingPushed = true; PushDyingSource(dyingZdo); } _rpc.InvokeRoutedRPC(_rpc.GetServerPeerID(), GiftRequestRpc, dyingZdo.m_uid, attacker.m_uid, id); }
        }
    }
}
