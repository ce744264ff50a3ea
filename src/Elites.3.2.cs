/*
 * Turns elite creature mutations into effects on characters: remote frost and slow requests,
 * burning and slashing hits, bleed and other damage over time, slows, sunder, hamper and root,
 * delayed fire bursts, cleave, blink, lunge and brood copies, plus the server's elite rolls for
 * remote spawns. Pending effects sit in shared lists (PendingDots, PendingDebuffs, PendingBursts)
 * that the Tick methods drain one step per call, iterating backwards so removal is safe. Before
 * landing, every pending effect goes back through PendingMayAffect, which compares the source's
 * tamed state when the effect was made with its state now. Server-side caches and tables are reset
 * together by ClearAuthority.
 */
using System.Runtime.CompilerServices;
using HarmonyLib;
using UnityEngine;

namespace CyriBex.Creatures;

public static partial class Elites
{
    /// <summary>Asks the server to slow a living player. Authority still performs every final check and
    /// replaces or stacks the right live or posthumous slot.</summary>
    static void SendFrost(Character player, Character source)
    {
        // Nothing is sent while the creature session is not allowed.
        if (!CreatureSession.Allowed) return;
        if (player == null || source == null || player.m_nview == null || !player.m_nview.IsValid()
            || source.m_nview == null || !source.m_nview.IsValid()) return;
        RegisterRpc();
        if (_rpc == null) return;
        // An owner of 0 means no peer owns the player's ZDO, so no client could apply the effect.
        if (player.m_nview.GetZDO().GetOwner() == 0L) return;
        // On the server the request is handed straight to RelayFrost, with the server's own peer
        // id as sender, instead of routing an RPC to itself; clients route it to the server peer.
        if (ServerAuthority) RelayFrost(_rpc.GetServerPeerID(), source.m_nview.GetZDO().m_uid, player.m_nview.GetZDO().m_uid, FrostSeconds);
        else _rpc.InvokeRoutedRPC(_rpc.GetServerPeerID(), FrostRequestRpc,
            source.m_nview.GetZDO().m_uid, player.m_nview.GetZDO().m_uid, FrostSeconds);
    }

    /// <summary>
    /// Runs on a receiving client. It accepts the frost only when the creature's ZDO resolves to an
    /// elite source and FrostTrailRules.TryDelivery approves the sender, the owner, the mutations
    /// and the squared distance to the local player.
    /// </summary>
    static void OnFrost(long sender, ZDOID creature, float seconds)
    {
        if (!Enabled || ZDOMan.instance == null || _rpc == null) return;
        Player local = Player.m_localPlayer;
        // A missing or dead local player cannot be frosted.
        if (local == null || local.IsDead()) return;
        ZDO zdo = ZDOMan.instance.GetZDO(creature);
        if (!TryCreatureSource(zdo, out EliteRules.Elite source)) return;
        // Squared distance, so any range limit inside TryDelivery is compared against a squared
        // value.
        float distance = (zdo.GetPosition() - local.transform.position).sqrMagnitude;
        if (!FrostTrailRules.TryDelivery(sender, _rpc.GetServerPeerID(), true, false, zdo.GetOwner(),
            source.Is, source.MutationIds, distance)) return;
        // Remembering the source lets InFrostTrail later drop the effect if that creature becomes
        // tamed or its ZDO is gone.
        _frostSource = creature;
        _frostUntil = FrostTrailRules.Extend(_frostUntil, Time.time, seconds);
    }

    /// <summary>Asks the server to slow a living player by the given factor for the given time.</summary>
    static void SendSlow(Player player, Character source, float factor, float seconds)
    {
        if (!CreatureSession.Allowed) return;
        if (player == null || source == null || player.m_nview == null || !player.m_nview.IsValid()
            || source.m_nview == null || !source.m_nview.IsValid()) return;
        // Out-of-range values are clamped first, and a factor or duration that ends up at zero or
        // below cancels the request.
        factor = SlowDeliveryRules.ClampFactor(factor);
        seconds = SlowDeliveryRules.ClampSeconds(seconds);
        if (factor <= 0f || seconds <= 0f) return;
        RegisterRpc();
        if (_rpc == null) return;
        if (player.m_nview.GetZDO().GetOwner() == 0L) return;
        if (ServerAuthority)
            RelaySlow(_rpc.GetServerPeerID(), source.m_nview.GetZDO().m_uid, player.m_nview.GetZDO().m_uid, factor, seconds);
        else
            _rpc.InvokeRoutedRPC(_rpc.GetServerPeerID(), SlowRequestRpc,
                source.m_nview.GetZDO().m_uid, player.m_nview.GetZDO().m_uid, factor, seconds);
    }

    /// <summary>
    /// Client handler for a slow request. TryDelivery may replace the requested factor and duration
    /// with the live values and the mutation id that are actually applied.
    /// </summary>
    static void OnSlow(long sender, ZDOID creature, float factor, float seconds)
    {
        if (!Enabled || ZDOMan.instance == null || _rpc == null) return;
        Player local = Player.m_localPlayer;
        if (local == null || local.IsDead()) return;
        ZDO creatureData = ZDOMan.instance.GetZDO(creature);
        if (!TryCreatureSource(creatureData, out EliteRules.Elite source)) return;
        float distance = (creatureData.GetPosition() - local.transform.position).sqrMagnitude;
        if (!SlowDeliveryRules.TryDelivery(sender, _rpc.GetServerPeerID(), true,
            creatureData.GetOwner(), source.Is, source.MutationIds, distance, factor, seconds,
            out float liveFactor, out float liveSeconds, out string mutationId)) return;
        // The slow is applied only when the creature's GameObject is loaded on this client; its
        // Character component, which may be null, is passed as the slow's source.
        GameObject target = ZNetScene.instance.FindInstance(creature);
        if (target == null) return;
        SetSlow(local, liveFactor, liveSeconds, target.GetComponent<Character>(), mutationId);
    }

    /// <summary>
    /// Returns false for a missing ZDO, a prefab without Character, or whatever
    /// SlowDeliveryRules.IsCreatureSource rejects by player and tamed flags; otherwise it reports
    /// whether the effective elite state has Is set.
    /// </summary>
    static bool TryCreatureSource(ZDO zdo, out EliteRules.Elite source)
    {
        source = default;
        if (zdo == null || ZNetScene.instance == null) return false;
        GameObject prefab = ZNetScene.instance.GetPrefab(zdo.GetPrefab());
        Character c = prefab == null ? null : prefab.GetComponent<Character>();
        if (!SlowDeliveryRules.IsCreatureSource(c != null, c != null && c.IsPlayer(),
            zdo.GetBool(ZDOVars.s_tamed, false))) return false;
        source = Effective(zdo);
        return source.Is;
    }

    /// <summary>
    /// True only while the remembered frost source still resolves, its ZDO is not flagged tamed,
    /// and the trail time has not run out.
    /// </summary>
    static bool InFrostTrail() => SourceById(_frostSource) is { } source
        && !source.GetBool(ZDOVars.s_tamed, false) && FrostTrailRules.InTrail(_frostUntil, Time.time);

    /// <summary>Whether the local player is standing in a wild frost trail while its mutation is on.</summary>
    static bool HasStaminaSlow(Character target) => EffectOn("M83")
        && target != null && target == Player.m_localPlayer && InFrostTrail();

    /// <summary>
    /// Passes the game's own slip result through FrostTrailRules.Slipping, which also gets whether
    /// mutation M83 is on, whether the character is the local player and whether the frost trail is
    /// active.
    /// </summary>
    internal static bool SlickGround(bool vanilla, Character self) => FrostTrailRules.Slipping(vanilla,
        EffectOn("M83"), self != null && self == Player.m_localPlayer, InFrostTrail());

    /// <summary>Sets the target alight with a burning fire hit.</summary>
    static void Ignite(Character target, float fireDamage, Character source)
    {
        if (target == null || fireDamage <= 0f || target.m_nview == null || !target.m_nview.IsValid())
        {
            return;
        }
        // One fire hit with the burning status effect hash set, aimed at the target's center
        // point.
        HitData h = new();
        h.m_damage.m_fire = fireDamage;
        h.m_point = target.GetCenterPoint();
        h.m_hitType = HitData.HitType.EnemyHit;
        h.m_statusEffectHash = SEMan.s_statusEffectBurning;
        StampMutationHit(h, source, false, false);
        // The flag stays set only for the Damage call; the finally clears it even if Damage
        // throws, so it can never remain set afterwards.
        _reflecting = true;
        try
        {
            target.Damage(h);
        }
        finally
        {
            _reflecting = false;
        }
    }

    static void SetSunder(Character target, float incoming, float seconds,
        string id = "M21", Character source = null)
    {
        // Death-debuff ids are sent off through SendSunder instead of being granted locally.
        if (!EffectOn(id) || target == null || seconds <= 0f) return;
        if (MutationPendingRules.DeathDebuff(id))
        {
            SendSunder(target, source);
            return;
        }
        // This line is reached only when DeathDebuff(id) is false, so the grant is made with false
        // as its first argument.
        Debuff(target).Sunder.Grant(MutationPendingRules.DeathDebuff(id),
            CaptureDebuffSource(source, id), incoming, seconds);
    }

    /// <summary>
    /// Captures the source's ZDO id and tamed state at grant time, so later checks can compare them
    /// with the source's state when the debuff lands.
    /// </summary>
    static DebuffSource CaptureDebuffSource(Character source, string id) => new()
    {
        Source = source,
        Zdo = SourceIdentity(source),
        Tamed = TamedNow(source, SourceData(source)),
        Id = id
    };

    /// <summary>
    /// A slot affects the target only while its mutation is on and its captured source still passes
    /// PendingMayAffect; the slot's DeathSnapshot flag is passed as posthumous.
    /// </summary>
    static bool DebuffMayAffect(MutationDebuffSlots<DebuffSource>.Slot slot, Character target)
    {
        DebuffSource p = slot.Source;
        return p != null && EffectOn(p.Id)
            && PendingMayAffect(p.Source, p.Tamed, target, p.Zdo, slot.DeathSnapshot);
    }

    /// <summary>
    /// Returns the strongest slow among every entry for the target: live slot, death slot and
    /// hamper each count only with time left and a source still allowed. Example: live 0.3, death
    /// 0.5 and hamper 0.4 give 0.5; with none active the result is 0.
    /// </summary>
    static float ActiveSlow(Character target)
    {
        float factor = 0f;
        foreach (DebuffState state in PendingDebuffs)
        {
            if (state.Target != target) continue;
            if (state.Slow.Live.Left > 0f
                && DebuffMayAffect(state.Slow.Live, target))
                factor = Mathf.Max(factor, state.Slow.Live.Factor);
            if (state.Slow.Death.Left > 0f
                && DebuffMayAffect(state.Slow.Death, target))
                factor = Mathf.Max(factor, state.Slow.Death.Factor);
            // Hamper is checked only when it beats the strongest factor found so far and mutation
            // M17 is on.
            if (state.HamperLeft > 0f && state.HamperSlow > factor && EffectOn("M17")
                && PendingMayAffect(state.HamperSource, state.HamperTamed,
                    target, state.HamperZdo))
                factor = state.HamperSlow;
        }
        return factor;
    }

    /// <summary>
    /// Only the first debuff entry that matches the target is consulted; with no matching entry the
    /// result is 0.
    /// </summary>
    static float ActiveSunder(Character target)
    {
        foreach (DebuffState d in PendingDebuffs)
            if (d.Target == target) return d.Sunder.Active(
                slot => DebuffMayAffect(slot, target));
        return 0f;
    }

    /// <summary>
    /// True when any pending bleed on the target still has time left.
    /// </summary>
    static bool IsBleeding(Character target)
    {
        if (target == null) return false;
        for (int i = 0; i < PendingDots.Count; i++)
            if (PendingDots[i].Target == target && PendingDots[i].Kind == DotKind.Bleed
                && PendingDots[i].Left > 0f)
                return true;
        return false;
    }

    /// <summary>
    /// Bleeds from the same source on the same target stack instead of adding entries. Example with
    /// perSecond 5 and maxStacks 3: calls give 5, 10, 15, then stay at 15 per second.
    /// </summary>
    static void AddBleed(Character target, float perSecond, float seconds, int maxStacks, Character source)
    {
        if (!EffectOn("M2") || target == null || perSecond <= 0f || seconds <= 0f || maxStacks <= 0)
        {
            return;
        }
        for (int i = 0; i < PendingDots.Count; i++)
        {
            DotState state = PendingDots[i];
            if (state.Target != target || state.Source != source || state.Kind != DotKind.Bleed)
            {
                continue;
            }
            state.Stacks = Mathf.Min(state.Stacks + 1, maxStacks);
            // A new bleed never shortens the remaining time; it only raises it to the new
            // duration.
            state.Left = Mathf.Max(state.Left, seconds);
            state.PerSecond = perSecond * state.Stacks;
            // The changed copy is written back into the list so the new stacks and time are kept.
            PendingDots[i] = state;
            return;
        }
        // First bleed from this source on this target: one stack, with the source's identity and
        // tamed state captured now.
        PendingDots.Add(new DotState
        {
            Source = source,
            SourceZdo = SourceIdentity(source),
            SourceTamed = source != null && source.IsTamed(),
            Id = "M2",
            Target = target,
            Left = seconds,
            PerSecond = perSecond,
            Stacks = 1,
            Kind = DotKind.Bleed
        });
    }

    /// <summary>
    /// Unlike bleeds, these never stack: each call adds its own entry, and the entries tick
    /// independently.
    /// </summary>
    static void AddDot(Character target, float perSecond, float seconds, DotKind kind, string id, Character source)
    {
        if (!EffectOn(id) || target == null || perSecond <= 0f || seconds <= 0f)
        {
            return;
        }
        PendingDots.Add(new DotState
        {
            Source = source,
            SourceZdo = SourceIdentity(source),
            SourceTamed = source != null && source.IsTamed(),
            Id = id,
            Target = target,
            Left = seconds,
            PerSecond = perSecond,
            Stacks = 1,
            Kind = kind
        });
    }

    /// <summary>Deals one hit of the given damage kind to the target.</summary>
    static void HurtCharacter(Character target, float amount, DotKind kind, Character source = null,
        bool sourceTamed = false, bool posthumous = false)
    {
        if (target == null || amount <= 0f) return;
        if (target.m_nview == null || !target.m_nview.IsValid()) return;
        HitData h = new();
        // Bleed and every kind other than poison and fire deal slash damage with an EnemyHit type.
        if (kind == DotKind.Poison) h.m_damage.m_poison = amount;
        else if (kind == DotKind.Fire) h.m_damage.m_fire = amount;
        else h.m_damage.m_slash = amount;
        h.m_point = target.GetCenterPoint();
        h.m_hitType = kind == DotKind.Fire ? HitData.HitType.Burning
            : kind == DotKind.Poison ? HitData.HitType.Poisoned : HitData.HitType.EnemyHit;
        // The source and its tamed and posthumous state are stamped on the hit before it is dealt.
        StampMutationHit(h, source, sourceTamed, posthumous);
        _reflecting = true;
        try { target.Damage(h); }
        finally { _reflecting = false; }
    }

    /// <summary>Ticks every pending damage-over-time once and drops those that ended, lost their
    /// mutation or may no longer affect their target.</summary>
    static void TickDots()
    {
        // Each call counts as one second: PerSecond is dealt once and Left drops by 1. A 5-second
        // dot at 4 per second therefore hits five times for 4 before it is removed.
        for (int i = PendingDots.Count - 1; i >= 0; i--)
        {
            DotState state = PendingDots[i];
            Character target = state.Target;
            // Entries are removed once their mutation is off or their captured source may no
            // longer affect the target.
            if (!EffectOn(state.Id)
                || !PendingMayAffect(state.Source, state.SourceTamed, target, state.SourceZdo))
            {
                PendingDots.RemoveAt(i);
                continue;
            }
            // Dead, missing or invalid targets end the dot without a hit.
            if (target == null || target.m_nview == null || !target.m_nview.IsValid() || target.IsDead())
            {
                PendingDots.RemoveAt(i);
                continue;
            }
            if (state.PerSecond > 0f)
                HurtCharacter(target, state.PerSecond, state.Kind, state.Source, state.SourceTamed);
            // The hit is dealt before the time is reduced, so the last call still deals damage.
            state.Left -= 1f;
            if (state.Left <= 0f)
            {
                PendingDots.RemoveAt(i);
            }
            else
            {
                PendingDots[i] = state;
            }
        }
    }

    /// <summary>Drains slow, hamper, sunder and root by one step each, and drops a debuff entry once all
    /// of them have run out and the root has been over for a while.</summary>
    static void TickDebuffs()
    {
        // Backward iteration keeps indices valid while entries are removed.
        for (int i = PendingDebuffs.Count - 1; i >= 0; i--)
        {
            DebuffState state = PendingDebuffs[i];
            if (state.Target == null || state.Target.m_nview == null || !state.Target.m_nview.IsValid())
            {
                PendingDebuffs.RemoveAt(i);
                continue;
            }
            // Slow and sunder slots tick with the same source check that ActiveSlow and
            // ActiveSunder use.
            state.Slow.Tick(1f, slot => DebuffMayAffect(slot, state.Target));
            // Hamper and root end at once if their sources may no longer affect the target.
            if (!PendingMayAffect(state.HamperSource, state.HamperTamed,
                state.Target, state.HamperZdo))
                state.HamperLeft = 0f;
            state.Sunder.Tick(1f, slot => DebuffMayAffect(slot, state.Target));
            if (!PendingMayAffect(state.RootSource, state.RootTamed,
                state.Target, state.RootZdo)) state.RootLeft = 0f;
            if (state.HamperLeft > 0f)
                state.HamperLeft -= 1f;
            if (state.RootLeft > 0f)
            {
                state.RootLeft -= 1f;
                // The moment the root ends is recorded, so the entry can be held afterwards.
                if (state.RootLeft <= 0f) state.RootEndedAt = Time.time;
            }
            // An entry is dropped only after every slot has run out and at least four seconds have
            // passed since the root ended.
            if (state.Slow.Live.Left <= 0f && state.Slow.Death.Left <= 0f
                && state.HamperLeft <= 0f && state.Sunder.Live.Left <= 0f
                && state.Sunder.Death.Left <= 0f && state.RootLeft <= 0f
                && Time.time - state.RootEndedAt >= 4f)
                PendingDebuffs.RemoveAt(i);
        }
    }

    /// <summary>Fires pending bursts when their time arrives, while their mutation is still on.</summary>
    static void TickBursts()
    {
        // Checks each pending burst against the current time. A burst whose mutation has been
        // turned off is removed, even if it is not due yet.
        float now = Time.time;
        for (int i = PendingBursts.Count - 1; i >= 0; i--)
        {
            BurstState b = PendingBursts[i];
            if (!EffectOn(b.Id))
            {
                PendingBursts.RemoveAt(i);
                continue;
            }
            // Not yet due: kept for a later call.
            if (now < b.FireAt) continue;
            // Removed before dealing damage, so each burst fires exactly once.
            PendingBursts.RemoveAt(i);
            // Squared radius, compared with squared distances to avoid square roots.
            float r2 = b.Radius * b.Radius;
            foreach (Character c in Character.GetAllCharacters())
            {
                if (c == null || c.IsDead()) continue;
                if ((c.transform.position - b.Position).sqrMagnitude > r2) continue;
                // Bursts are checked as posthumous, so a burst whose source is gone uses the
                // snapshot rules in PendingMayAffect.
                if (!PendingMayAffect(b.Source, b.SourceTamed, c, b.SourceZdo, true)) continue;
                HurtCharacter(c, b.Damage, DotKind.Fire, b.Source, b.SourceTamed, true);
            }
        }
    }

    /// <summary>Passes a fraction of a hit's damage, as slashing, to the nearest other valid creature
    /// within the radius of the victim.</summary>
    static void Cleave(Character victim, HitData hit, float fraction, float radius)
    {
        // Returns early when there is no victim or hit, the fraction or radius is not positive,
        // the hit has no attacker, or its total damage is not above zero.
        if (victim == null || hit == null || fraction <= 0f || radius <= 0f)
        {
            return;
        }
        Character attacker = hit.GetAttacker();
        if (attacker == null)
        {
            return;
        }
        float total = hit.GetTotalDamage();
        if (total <= 0f)
        {
            return;
        }
        // A tamed attacker cleaves toward what it may affect; a wild one only toward players.
        bool allied = attacker.IsTamed();
        Character best = null;
        // Starting at the squared radius limits the search to creatures strictly inside the
        // radius. Example with radius 4: limit 16, and candidates at squared distances 9 and 12
        // leave the one at 9.
        float bestDist = radius * radius;
        foreach (Character c in Character.GetAllCharacters())
        {
            // The victim, the attacker and dead characters never receive the cleave.
            if (c == null || c == victim || c == attacker || c.IsDead()) continue;
            if (allied ? !MayAffect(attacker, c) : !c.IsPlayer()) continue;
            if (c.m_nview == null || !c.m_nview.IsValid()) continue;
            float dist = (c.transform.position - victim.transform.position).sqrMagnitude;
            if (dist < bestDist)
            {
                bestDist = dist;
                best = c;
            }
        }
        if (best != null)
        {
            // The share is dealt as Bleed, which HurtCharacter turns into slash. Example: a
            // 40-damage hit with fraction 0.25 passes 10.
            HurtCharacter(best, total * fraction, DotKind.Bleed, attacker);
        }
    }

    /// <summary>A wild source may affect anyone; a tamed one only what the target rules allow.</summary>
    internal static bool MayAffect(Character source, Character target)
    {
        // An untamed source, judged by its ZDO flag or the live creature, returns true for any
        // target; a tamed source is decided by MutationTargetRules from the target's player and
        // tamed state and whether the AI counts it as an enemy.
        if (source == null || target == null) return false;
        if (!TamedNow(source, SourceData(source))) return true;
        return MutationTargetRules.MayAffect(true, target.IsPlayer(), TamedNow(target, SourceData(target)),
            BaseAI.IsEnemy(source, target));
    }

    /// <summary>
    /// Null when the character or its network view is missing or invalid, so callers must handle a
    /// missing ZDO.
    /// </summary>
    static ZDO SourceData(Character source)
    {
        if (source == null || source.m_nview == null || !source.m_nview.IsValid()) return null;
        return source.m_nview.GetZDO();
    }

    /// <summary>
    /// Characters without valid network data get ZDOID.None, which PendingMayAffect passes on to
    /// MayLand as an unknown source id.
    /// </summary>
    static ZDOID SourceIdentity(Character source) => SourceData(source)?.m_uid ?? ZDOID.None;

    static ZDO SourceById(ZDOID id) => ZDOMan.instance == null ? null : ZDOMan.instance.GetZDO(id);

    /// <summary>A snapshot counts as tamed; otherwise the ZDO's tamed flag or the live creature decides.</summary>
    static bool TamedNow(Character source, ZDO zdo, bool snapshot = false)
    {
        // When the snapshot flag is set, the result is true without checking the ZDO or the
        // creature.
        if (snapshot) return true;
        if (zdo != null && zdo.GetBool(ZDOVars.s_tamed, false)) return true;
        return source != null && source.IsTamed();
    }

    /// <summary>Whether a pending effect from the given source may still land on the target.</summary>
    static bool PendingMayAffect(Character source, bool sourceTamed, Character target,
        ZDOID sourceZdo = default, bool posthumous = false)
    {
        // Resolves the source's ZDO by the captured id, recomputes its tamed state now, and picks
        // hostility from the tamed rules of TameMayHit when UseSnapshot says so, otherwise from
        // MayAffect. MayLand then weighs these against the tamed state captured at creation.
        if (target == null) return false;
        ZDO data = SourceById(sourceZdo);
        bool known = data != null;
        bool tamedNow = TamedNow(source, data);
        bool hostile = MutationPendingRules.UseSnapshot(posthumous, source != null && SourceData(source) != null)
            ? TameMayHit(target) : MayAffect(source, target);
        return MutationPendingRules.MayLand(sourceZdo != ZDOID.None, known, posthumous, sourceTamed,
            tamedNow, hostile);
    }

    /// <summary>Whether a field is live; a tamed source only keeps fields whose mutation works tamed.</summary>
    static bool FieldActive(Field f) => MutationPendingRules.FieldActive(Enabled, MutationOn(f.Id),
        Owned(f.Source), f.Id == "M70" || f.Id == "M76") && (!TamedNow(f.Source, SourceById(f.SourceZdo), f.SourceTamed)
        || MutationTargetRules.WorksTamed(f.Id));

    /// <summary>A field affects a target only while it is live and its source may affect that target.</summary>
    static bool FieldMayAffect(Field f, Character target)
    {
        // A field that is not active never affects anything; for ids M70 and M76 the source check
        // runs as posthumous.
        if (FieldActive(f))
            return PendingMayAffect(f.Source, f.SourceTamed, target, f.SourceZdo, f.Id == "M70" || f.Id == "M76");
        return false;
    }

    /// <summary>Ally check between a carrier and a target, by tamed state, faction and player.</summary>
    static bool AllyOf(Character carrier, Character target) => MutationTargetRules.IsAlly(
        TamedNow(carrier, SourceData(carrier)), carrier.m_faction == target.m_faction,
        target.IsPlayer(), TamedNow(target, SourceData(target)));

    /// <summary>Whether a tamed source may hit the given creature.</summary>
    static bool TameMayHit(Character c) => MutationTargetRules.MayAffect(true, c.IsPlayer(), TamedNow(c, SourceData(c)),
        MutationTargetRules.TameHostile(c.m_faction == Character.Faction.Players, TamedNow(c, SourceData(c)),
            c.m_faction == Character.Faction.Dverger && (c.GetBaseAI() == null || !c.GetBaseAI().IsAggravated())));

    /// <summary>The attacker's current target, if it has one and it is still there.</summary>
    static Character TargetOf(Character c)
    {
        // Null when there is no character, no BaseAI component, or the AI has no target.
        if (c == null) return null;
        BaseAI ai = c.GetComponent<BaseAI>();
        return ai == null ? null : ai.GetTargetCreature();
    }

    /// <summary>Teleports the owned creature behind its target.</summary>
    static bool Blink(Character c, float distance)
    {
        // Only the owner of the creature's ZDO may move it; other peers get false.
        if (c == null || distance <= 0f || c.m_nview == null || !c.m_nview.IsValid() || !c.m_nview.IsOwner())
        {
            return false;
        }
        Character target = TargetOf(c);
        if (target == null)
        {
            return false;
        }
        Vector3 away = target.transform.position - c.transform.position;
        // MutationMoveRules.Behind turns the horizontal vector to the target and the distance into
        // an x and z offset from the target, or fails and cancels the blink.
        if (!MutationMoveRules.Behind(away.x, away.z, distance, out float dx, out float dz)) return false;
        Vector3 rig = c.GetCenterPoint();
        Vector3 to = target.transform.position + new Vector3(dx, 0f, dz);
        // The gap between the center point and the transform is kept, so the visual's end point
        // matches the center where the body lands.
        Vector3 offset = rig - c.transform.position;
        Vector3 landed;
        if (!MoveBody(c, to, 0, out landed)) return false;
        MutationVisuals.Blink(c, rig, landed + offset);
        return true;
    }

    /// <summary>Moves the owned creature toward its target by up to the given distance.</summary>
    static bool Lunge(Character c, float distance)
    {
        if (c == null || distance <= 0f || c.m_nview == null || !c.m_nview.IsValid() || !c.m_nview.IsOwner())
        {
            return false;
        }
        Character target = TargetOf(c);
        if (target == null)
        {
            return false;
        }
        // Height is dropped so only the horizontal gap decides the lunge length.
        Vector3 toward = target.transform.position - c.transform.position;
        toward.y = 0f;
        // The length comes from MutationMoveRules.LungeDistance; zero or less cancels the lunge.
        float length = MutationMoveRules.LungeDistance(toward.magnitude, distance);
        if (length <= 0f)
        {
            return false;
        }
        toward.Normalize();
        return MoveBody(c, c.transform.position + toward * length, 1, out _);
    }

    /// <summary>Spawns copies of this creature nearby with a share of their health, no tier, no drops and
    /// the next splinter generation.</summary>
    static void Brood(Character c, int copies, float hpFraction, float areaCap, int generation)
    {
        // Tamed creatures never brood, and a zero copy count does nothing.
        if (c == null || c.IsTamed() || copies <= 0) return;
        if (ZNetScene.instance == null) return;
        // MutationRules.CanSplit decides from Enabled, whether M14 is on, ownership and the copy
        // count.
        if (c.m_nview == null || !c.m_nview.IsValid()
            || !MutationRules.CanSplit(Enabled, MutationOn("M14"), c.m_nview.IsOwner(), copies)) return;
        string prefab = Utils.GetPrefabName(c.gameObject);
        GameObject template = ZNetScene.instance.GetPrefab(prefab);
        if (template == null) return;
        // An area already this crowded with the same prefab stops breeding.
        if (areaCap > 0f)
        {
            // Counts other living creatures of the same prefab within areaCap. Example: with
            // copies 2, four or more nearby stop the brood.
            int present = 0;
            foreach (Character other in Character.GetAllCharacters())
            {
                if (other == null || other == c || other.IsDead()) continue;
                if ((other.transform.position - c.transform.position).sqrMagnitude > areaCap * areaCap) continue;
                if (Utils.GetPrefabName(other.gameObject) != prefab) continue;
                present++;
            }
            if (present >= copies * 2) return;
        }
        // The health share has a floor of 0.01, so copies never spawn at zero health.
        float hp = Mathf.Max(0.01f, hpFraction);
        for (int i = 0; i < copies; i++)
        {
            // Each copy lands at a random spot up to one unit away on x and z.
            Vector3 pos = c.transform.position + new Vector3(Random.Range(-1f, 1f), 0f, Random.Range(-1f, 1f));
            GameObject child = UnityEngine.Object.Instantiate(template, pos, c.transform.rotation);
            if (child == null) continue;
            Character cc = child.GetComponent<Character>();
            if (cc == null) continue;
            // Health and the generation key are written only where this peer owns the new copy's
            // ZDO.
            if (cc.m_nview != null && cc.m_nview.IsValid() && cc.m_nview.IsOwner())
                cc.SetHealth(cc.GetMaxHealth() * hp);
            Untier(cc);
            if (cc.m_nview != null && cc.m_nview.IsValid() && cc.m_nview.IsOwner())
                cc.m_nview.GetZDO().Set(SplinterGenKey, generation + 1);
            // Drops are turned off on every copy that has a CharacterDrop component.
            CharacterDrop drop = child.GetComponent<CharacterDrop>();
            if (drop != null) drop.SetDropsEnabled(false);
        }
    }

    /// <summary>Whether this process is the server.</summary>
    static bool ServerAuthority => ZNet.instance != null && ZNet.instance.IsServer();

    /// <summary>Resets every authority-side table and flag.</summary>
    static void ClearAuthority()
    {
        ClearAuraCandidates();
        ClearMudbound();
        GiftReceipts.Clear();
        HarvestReceipts.Clear();
        HarvestRefusals.Clear();
        HarvestNearby.Clear();
        // GiftPeers and Selections get new instances, while the other tables are cleared in place.
        GiftPeers = new();
        SunderRelay.Clear();
        SunderReceived.Clear();
        Authority.Clear();
        _raidSpawn = false;
        _loadingRaid = false;
        Selections = new();
        Growth.Clear();
        EligiblePrefabs.Clear();
    }

    /// <summary>A prefab is checked once per process. An ineligible one is cached as null.</summary>
    static Character EligiblePrefab(int hash)
    {
        // Without a scene or a prefab, null comes back uncached, so a later call checks again.
        if (ZNetScene.instance == null) return null;
        if (EligiblePrefabs.TryGetValue(hash, out Character cached)) return cached;
        GameObject prefab = ZNetScene.instance.GetPrefab(hash);
        if (prefab == null) return null;
        Character c = prefab.GetComponent<Character>();
        // Players, bosses and prefabs that EliteRules.NeverElite rejects are stored as null, and
        // so are prefabs without a Character, so they are never looked up again.
        if (c != null
            && (c.IsPlayer() || c.IsBoss() || EliteRules.NeverElite(Utils.GetPrefabName(
                c.gameObject), c.m_faction.ToString())))
            c = null;
        EligiblePrefabs.Add(hash, c);
        return c;
    }

    /// <summary>Rolls a wild creature fresh and a tamed one from its lineage; excluded spawns get none.</summary>
    static EliteRules.Elite RollRemote(ZDO zdo, Character prefab, long sender)
    {
        // Aspect spawns, summons, players, bosses, splinter generations that SplinterNeverElite
        // rejects, and NeverElite prefabs get the default, non-elite state.
        if (!Enabled || BossAspects.IsAspectSpawn(zdo) || HeadsmanSummons.IsSummon(zdo)
            || prefab.IsPlayer() || prefab.IsBoss()
            || MutationRules.SplinterNeverElite(zdo.GetInt(SplinterGenKey, 0))
            || EliteRules.NeverElite(Utils.GetPrefabName(prefab.gameObject), prefab.m_faction.ToString()))
            return default;
        // A wild creature is rolled fresh from its position, its prefab and whether it is a raid
        // candidate.
        if (!zdo.GetBool(ZDOVars.s_tamed, false))
            return RollNew(zdo.GetPosition(), zdo.GetPrefab(), RaidCandidate(zdo));
        return TamedLineage(zdo, sender);
    }

    /// <summary>Rolls a tamed creature from its recorded growth receipt or its nearby living tamed parent.</summary>
    static EliteRules.Elite TamedLineage(ZDO zdo, long sender)
    {
        // Kind 0 means the ZDO has no lineage, so the default state is returned.
        int kind = zdo.GetInt(LineageKindKey, 0);
        if (kind == 0 || ZDOMan.instance == null) return default;
        // The licence id is rebuilt from two stored longs, the second cast to uint; it must be set
        // and must not point at the creature itself.
        ZDOID licence = new(zdo.GetLong(LineageUserKey, 0L), (uint)zdo.GetLong(LineageIdKey, 0L));
        if (licence == ZDOID.None || licence == zdo.m_uid) return default;
        EliteRules.Elite inherit;
        Vector3 birth = zdo.GetPosition();
        if (kind == 2)
        {
            // Kind 2 spends a stored growth receipt matched by licence, prefab, time, birth
            // position and sender; with no matching receipt there is no elite.
            if (!Growth.TryConsume(licence, zdo.GetPrefab(), Time.timeAsDouble, birth.x, birth.y, birth.z, sender,
                out inherit)) return default;
        }
        else
        {
            ZDO parent = ZDOMan.instance.GetZDO(licence);
            // Any other kind must be 1, with a parent that is tamed, has an authority record and
            // is alive (a missing health value counts as infinite), and stands within 10 units, a
            // squared distance of 100.
            if (kind != 1 || parent == null || !Authority.TryRead(licence, parent.GetPrefab(), out inherit)
                || !parent.GetBool(ZDOVars.s_tamed, false)
                || !EliteTameRules.Alive(parent.GetFloat(ZDOVars.s_health, float.PositiveInfinity))
                || (parent.GetPosition() - birth).sqrMagnitude > 100f) return default;
            // The parent's prefab must be eligible and have a Procreation component whose
            // offspring or no-partner offspring matches this creature's prefab.
            Character reproducing = EligiblePrefab(parent.GetPrefab());
            Procreation proc = reproducing == null ? null : reproducing.GetComponent<Procreation>();
            if (proc == null || (!MatchesPrefab(proc.m_offspring, zdo.GetPrefab())
                && !MatchesPrefab(proc.m_noPartnerOffspring, zdo.GetPrefab()))) return default;
        }
        ElitePresetRules.Plan plan = CurrentPlan();
        // The inherited state is turned into the new creature's through EliteTameRules.Lineage,
        // using the current plan's max level and mutation percent, InheritOn, and a random source.
        return EliteTameRules.Lineage(kind, inherit, plan.MaxLevel, InheritOn,
            () => Random.value, plan.MutationPercent);
    }

    /// <summary>
    /// Matches by the stable hash of the prefab name; a null prefab never matches.
    /// </summary>
    static bool MatchesPrefab(GameObject prefab, int hash) => prefab != null
        && StringExtensionMethods.GetStableHashCode(Utils.GetPrefabName(prefab)) == hash;
}
