/*
 * Applies the status effects that elite monsters put on players and creatures, and carries them
 * across the network. Roots, slows, incoming-damage marks, hampers and damage over time live in
 * the shared PendingDebuffs and PendingDots lists: Set and Add methods fill them, the Active and
 * Is queries read them, and TickDots and TickDebuffs count them down, with each call taken as one
 * second. Effects meant for a character owned by another peer take this path: a Send or Grant
 * method goes to the server's Relay handler, either by a routed request or, under ServerAuthority,
 * by a direct call. The matching On handler then checks that the sender is the server before it
 * writes anything. RegisterRpc runs lazily before each send and binds every route to the current
 * ZRoutedRpc instance. Each entry records its source, that source's network identity and whether
 * it was tamed, so PendingMayAffect can end the effect once that source no longer qualifies.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CyriBex.Core;
using UnityEngine;

namespace CyriBex.Creatures
{
    /// <summary>Roots a target for the given time, shortened by M53 on an elite target.
    ///  A weaker root does not replace a stronger one, and the new source owns the
    ///  root. Gated on M28.</summary>
    public static partial class Elites
    {
        /// <summary>
        /// The new root is measured against the time still left on the current one and the time
        /// since the last root ended. If RootGrant returns zero or less, the existing root keeps
        /// both its duration and its source.
        /// </summary>
        private static void SetRoot(Character target, float seconds, Character source)
        {
            // A zero or negative duration grants nothing.
            if (!EffectOn("M28") || target == null || seconds <= 0f) return;
            var elite = Of(target);
            // The M53 cut is a fraction of the duration. For example, if
            // UnyieldingDurationReduction returned 0.25, a 4-second root would become 3 seconds.
            if (elite.Is && MutationRules.Has(elite.MutationIds, "M53"))
                seconds *= 1f - MutationRules.UnyieldingDurationReduction(elite.MutationIds);
            var state = Debuff(target);
            var grant = MutationRules.RootGrant(seconds, state.RootLeft,
                Time.time - state.RootEndedAt);
            if (grant <= 0f) return;
            // The source's identity and tamed state are stored at grant time. IsRooted and
            // TickDebuffs pass them to PendingMayAffect, which can end the root early.
            state.RootSource = source;
            state.RootZdo = SourceIdentity(source);
            state.RootTamed = source != null && source.IsTamed();
            state.RootLeft = grant;
        }

        /// <summary>Whether a live root from a source that may still affect it holds
        ///  this character.</summary>
        private static bool IsRooted(Character target)
        {
            // A target can have more than one pending entry. The first entry that has root time
            // left and a source still allowed to affect the target answers true.
            if (!EffectOn("M28") || target == null) return false;
            for (int i = 0; i < PendingDebuffs.Count; i++)
                if (PendingDebuffs[i].Target == target
                    && PendingDebuffs[i].RootLeft > 0f
                    && PendingMayAffect(PendingDebuffs[i].RootSource,
                        PendingDebuffs[i].RootTamed, target,
                        PendingDebuffs[i].RootZdo, false))
                    return true;
            return false;
        }

        /// <summary>
        /// Does nothing when the current ZRoutedRpc instance is already the one bound in _rpc.
        /// Because of this, every send path can call it before it uses _rpc.
        /// </summary>
        private static void RegisterRpc()
        {
            var rpc = ZRoutedRpc.instance;
            if (rpc == null || ReferenceEquals(rpc, _rpc)) return;
            // Clears the routes and GrantedCarriers of a previously bound instance before the new
            // one is set up.
            UnregisterRpc();
            // a previous install's routes must not survive it: Register throws on a repeat
            rpc.m_functions.Remove(MudRequestRpc.GetStableHashCode());
            rpc.m_functions.Remove(MudSnapshotRpc.GetStableHashCode());
            rpc.m_functions.Remove(FrostRpc.GetStableHashCode());
            rpc.m_functions.Remove(SlowRpc.GetStableHashCode());
            rpc.m_functions.Remove(SlowRequestRpc.GetStableHashCode());
            rpc.m_functions.Remove(FrostRequestRpc.GetStableHashCode());
            rpc.m_functions.Remove(RollRpc.GetStableHashCode());
            rpc.m_functions.Remove(RollRequestRpc.GetStableHashCode());
            rpc.m_functions.Remove(SunderRpc.GetStableHashCode());
            rpc.m_functions.Remove(SunderRequestRpc.GetStableHashCode());
            rpc.m_functions.Remove(GiftRpc.GetStableHashCode());
            rpc.m_functions.Remove(CartographerGiftRpc.GetStableHashCode());
            rpc.m_functions.Remove(GiftRequestRpc.GetStableHashCode());
            rpc.m_functions.Remove(GiftReadyRpc.GetStableHashCode());
            rpc.m_functions.Remove(HarvestRequestRpc.GetStableHashCode());
            rpc.m_functions.Remove(DeathRattleRpc.GetStableHashCode());
            rpc.m_functions.Remove(DeathRattleRequestRpc.GetStableHashCode());
            rpc.m_functions.Remove(StrikeRpc.GetStableHashCode());
            rpc.m_functions.Remove(StrikeRequestRpc.GetStableHashCode());
            rpc.m_functions.Remove(CloneRevealRpc.GetStableHashCode());
            rpc.m_functions.Remove(AcceptedMutationHitRequestRpc.GetStableHashCode());
            rpc.m_functions.Remove(AcceptedMutationHitRpc.GetStableHashCode());
            // Handlers registered under a Request route (the Relay methods, RequestMud and
            // OnRollRequest) take requests meant for the server. The rest take the server's
            // downcalls on the peer that owns the target or holds the local player.
            rpc.Register<ZDOID, string>(GiftRpc, OnGift);
            rpc.Register<ZDOID, Vector3>(CartographerGiftRpc, OnCartographerGift);
            rpc.Register<ZDOID, ZDOID, string>(GiftRequestRpc, RelayGift);
            rpc.Register(GiftReadyRpc, new Action<long>(OnGiftReady));
            rpc.Register<ZDOID, Vector3>(HarvestRequestRpc, RelayHarvest);
            rpc.Register<ZDOID, ZDOID, bool>(SunderRpc, OnSunder);
            rpc.Register<ZDOID, ZDOID>(SunderRequestRpc, RelaySunder);
            rpc.Register<ZDOID, float>(FrostRpc, OnFrost);
            rpc.Register<ZDOID, float, float>(SlowRpc, OnSlow);
            rpc.Register<ZDOID, ZDOID, float, float>(SlowRequestRpc, RelaySlow);
            rpc.Register<ZDOID, ZDOID, float>(FrostRequestRpc, RelayFrost);
            rpc.Register<ZDOID, int, int, string>(RollRpc, OnRoll);
            rpc.Register<ZDOID>(RollRequestRpc, OnRollRequest);
            rpc.Register<ZDOID, ZDOID>(DeathRattleRequestRpc, RelayDeathRattle);
            rpc.Register<ZDOID, long>(DeathRattleRpc, OnDeathRattle);
            rpc.Register<ZDOID, int, int, long>(StrikeRequestRpc, RelayStrike);
            rpc.Register<ZDOID, int, int, long>(StrikeRpc, OnStrike);
            rpc.Register<ZDOID, ZDOID, ZDOID>(CloneRevealRpc, OnCloneReveal);
            rpc.Register<ZDOID, ZDOID>(AcceptedMutationHitRequestRpc, RelayAcceptedMutationHit);
            rpc.Register<ZDOID, ZDOID>(AcceptedMutationHitRpc, OnAcceptedMutationHit);
            rpc.Register<ZDOID, float>(MudRequestRpc, RequestMud);
            rpc.Register<ZPackage>(MudSnapshotRpc, ReceiveMud);
            // Remembering this instance is what later makes repeated RegisterRpc calls return
            // early.
            _rpc = rpc;
        }

        /// <summary>
        /// Routes are removed by their stable hash from the instance bound in _rpc. _rpc and
        /// GrantedCarriers are reset even when nothing was bound, so the next RegisterRpc binds
        /// fresh.
        /// </summary>
        private static void UnregisterRpc()
        {
            if (_rpc != null)
            {
                _rpc.m_functions.Remove(MudRequestRpc.GetStableHashCode());
                _rpc.m_functions.Remove(MudSnapshotRpc.GetStableHashCode());
                _rpc.m_functions.Remove(SunderRpc.GetStableHashCode());
                _rpc.m_functions.Remove(SunderRequestRpc.GetStableHashCode());
                _rpc.m_functions.Remove(FrostRpc.GetStableHashCode());
                _rpc.m_functions.Remove(SlowRpc.GetStableHashCode());
                _rpc.m_functions.Remove(SlowRequestRpc.GetStableHashCode());
                _rpc.m_functions.Remove(FrostRequestRpc.GetStableHashCode());
                _rpc.m_functions.Remove(RollRpc.GetStableHashCode());
                _rpc.m_functions.Remove(RollRequestRpc.GetStableHashCode());
                _rpc.m_functions.Remove(GiftRpc.GetStableHashCode());
                _rpc.m_functions.Remove(CartographerGiftRpc.GetStableHashCode());
                _rpc.m_functions.Remove(GiftRequestRpc.GetStableHashCode());
                _rpc.m_functions.Remove(GiftReadyRpc.GetStableHashCode());
                _rpc.m_functions.Remove(HarvestRequestRpc.GetStableHashCode());
                _rpc.m_functions.Remove(DeathRattleRpc.GetStableHashCode());
                _rpc.m_functions.Remove(DeathRattleRequestRpc.GetStableHashCode());
                _rpc.m_functions.Remove(StrikeRpc.GetStableHashCode());
                _rpc.m_functions.Remove(StrikeRequestRpc.GetStableHashCode());
                _rpc.m_functions.Remove(CloneRevealRpc.GetStableHashCode());
                _rpc.m_functions.Remove(AcceptedMutationHitRequestRpc.GetStableHashCode());
                _rpc.m_functions.Remove(AcceptedMutationHitRpc.GetStableHashCode());
            }
            GrantedCarriers.Clear();
            _rpc = null;
        }

        /// <summary>Advances the attacker's strike count for M19 (opening strike) and
        ///  M20 (flurry). The owner commits it directly; anyone else asks the server
        ///  with the values it saw.</summary>
        private static void AdvanceStrike(Character attacker)
        {
            // The count lives on the attacker's ZDO, so an attacker without a valid net view
            // cannot advance it.
            if (attacker == null || attacker.m_nview == null || !attacker.m_nview.IsValid())
                return;
            var source = Of(attacker);
            // Only elites with M19 or M20 keep a count. All others return before any network work.
            if (!source.Is) return;
            var open = MutationRules.Has(source.MutationIds, "M19");
            var flurry = MutationRules.Has(source.MutationIds, "M20");
            if (!open && !flurry) return;
            var zdo = attacker.m_nview.GetZDO();
            if (zdo == null) return;
            // These are the values this peer currently sees. The opening flag is sent as 0 or 1,
            // and the last-strike time is in milliseconds. CommitStrike compares them with what
            // the owner holds, to detect requests that are out of date.
            var seenFlurry = zdo.GetInt(FlurryKey, 0);
            var seenOpening = zdo.GetBool(OpeningKey, false) ? 1 : 0;
            var seenLast = zdo.GetLong(StrikeLastKey, 0L);
            // Only the owner writes the count.
            if (attacker.m_nview.IsOwner())
            {
                CommitStrike(zdo, seenFlurry, seenOpening, seenLast, open, flurry);
                return;
            }
            // Registers lazily. If no routed RPC exists yet, the strike is dropped.
            RegisterRpc();
            if (_rpc == null) return;
            // Under ServerAuthority the relay runs in place, with the server's own peer id as the
            // sender, instead of being routed to itself.
            if (ServerAuthority)
                RelayStrike(_rpc.GetServerPeerID(), zdo.m_uid, seenFlurry, seenOpening, seenLast);
            else _rpc.InvokeRoutedRPC(_rpc.GetServerPeerID(), StrikeRequestRpc,
                zdo.m_uid, seenFlurry, seenOpening, seenLast);
        }

        /// <summary>
        /// This is a compare-and-set. The write happens only on the owner, and only when the values
        /// it holds equal the ones the requester saw. Two requests made against the same values
        /// therefore advance the count once.
        /// </summary>
        private static void CommitStrike(ZDO zdo, int seenFlurry, int seenOpening,
            long seenLast, bool open, bool flurry)
        {
            if (zdo == null || !zdo.IsOwner()) return;
            // A request made against other values than the ones held now is stale and
            // writes nothing.
            var heldFlurry = zdo.GetInt(FlurryKey, 0);
            var heldOpening = zdo.GetBool(OpeningKey, false) ? 1 : 0;
            var heldLast = zdo.GetLong(StrikeLastKey, 0L);
            if (!StrikeCountRules.Same(heldOpening == 1, heldFlurry, heldLast,
                    seenOpening == 1, seenFlurry, seenLast)) return;
            // The opening mark and the quiet time need the network clock, so they are skipped when
            // ZNet is absent. The flurry count below still advances.
            if (open && ZNet.instance != null)
            {
                var now = ZNet.instance.GetTimeSeconds();
                // The stored time is in milliseconds and is divided by 1000 to get seconds. For
                // example, 12345 becomes 12.345.
                if (StrikeCountRules.OpeningPays(heldOpening == 1, now,
                    heldLast / 1000.0, MutationRules.OpeningStrikeResetSeconds(
                        new[] { "M19" })))
                    zdo.Set(OpeningKey, true);
                // The last-strike time is written whenever the attacker has M19, whether or not
                // the opening paid out. The result of QuietMark is converted back to milliseconds
                // with rounding, so 12.3456 seconds is stored as 12346.
                zdo.Set(StrikeLastKey, (long)System.Math.Round(
                    StrikeCountRules.QuietMark(now, heldLast / 1000.0, true) * 1000.0));
            }
            if (flurry) zdo.Set(FlurryKey, StrikeCountRules.NextFlurry(heldFlurry), false);
        }

        /// <summary>Owner downcall: advance the attacker's count if it carries an
        ///  opening or flurry mark and the call came from the server.</summary>
        private static void OnStrike(long sender, ZDOID attackerId, int flurry,
            int opening, long last)
        {
            // Accepts only calls that come from the server peer.
            if (!Enabled || _rpc == null || ZDOMan.instance == null
                || sender != _rpc.GetServerPeerID()) return;
            var attackerZdo = ZDOMan.instance.GetZDO(attackerId);
            // Only the owner of the attacker's ZDO may commit, the same rule CommitStrike
            // enforces.
            if (attackerZdo == null || !attackerZdo.IsOwner()) return;
            var attackerRoot = ZNetScene.instance == null ? null
                : ZNetScene.instance.FindInstance(attackerId);
            var attacker = attackerRoot == null ? null : attackerRoot.GetComponent<Character>();
            // When the attacker is not loaded in this scene, its elite data comes from the ZDO.
            // The M19 and M20 flags are worked out here rather than taken from the request, which
            // carries only the seen values.
            var source = attacker != null ? Of(attacker) : Effective(attackerZdo);
            if (!source.Is) return;
            CommitStrike(attackerZdo, flurry, opening, last,
                MutationRules.Has(source.MutationIds, "M19"),
                MutationRules.Has(source.MutationIds, "M20"));
        }

        /// <summary>Grants the death-rattle buff to an ally for ten seconds: directly
        ///  when the ally is owned here, otherwise through the server.</summary>
        private static void GrantDeathRattle(Character source, Character ally)
        {
            if (!Enabled || source == null || ally == null || ally.m_nview == null
                || !ally.m_nview.IsValid()) return;
            // The expiry is ten seconds past the network time. Without ZNet the current time
            // counts as 0. An expiry of zero or less grants nothing.
            var until = AllyOutgoingRules.Expiry(
                ZNet.instance == null ? 0d : ZNet.instance.GetTimeSeconds(), AllyOutgoingRules.DeathRattleSeconds);
            if (until <= 0L) return;
            // The owner writes directly. Later keeps the greater of the stored and the new expiry,
            // so a shorter grant never cuts a longer one.
            if (ally.m_nview.IsOwner())
            {
                var zdo = ally.m_nview.GetZDO();
                // The later expiry wins.
                if (zdo != null)
                    zdo.Set(DeathRattleKey,
                        AllyOutgoingRules.Later(zdo.GetLong(DeathRattleKey, 0L), until));
                MwLog.Debug($"death rattle: granted on the owner to {ally.name} until={until}");
                return;
            }
            var sourceView = source.m_nview;
            var allyZdo = ally.m_nview.GetZDO();
            // An ally whose ZDO has no owner has no peer to deliver to, so the request is dropped.
            if (sourceView == null || !sourceView.IsValid() || allyZdo == null
                || allyZdo.GetOwner() == 0L)
            {
                MwLog.Debug($"death rattle: grant dropped, ally {ally.name} has no owner here");
                return;
            }
            var sourceZdo = sourceView.GetZDO();
            if (sourceZdo == null) return;
            RegisterRpc();
            if (_rpc == null)
            {
                MwLog.Debug("death rattle: grant dropped, no rpc");
                return;
            }
            MwLog.Debug($"death rattle: asking the host to grant {ally.name} owned by {allyZdo.GetOwner()}");
            // The request carries the id of the dying source and of the ally. The relay on the
            // server decides which peer receives the downcall.
            if (ServerAuthority)
                RelayDeathRattle(_rpc.GetServerPeerID(), sourceZdo.m_uid, allyZdo.m_uid);
            else _rpc.InvokeRoutedRPC(_rpc.GetServerPeerID(), DeathRattleRequestRpc,
                sourceZdo.m_uid, allyZdo.m_uid);
        }

        /// <summary>
        /// Runs on the peer that owns the ally. It finds the ally by its id in the loaded scene, so
        /// an ally that is not loaded here is skipped.
        /// </summary>
        private static void OnDeathRattle(long sender, ZDOID allyId, long until)
        {
            if (!Enabled || _rpc == null || ZNetScene.instance == null) return;
            var allyRoot = ZNetScene.instance.FindInstance(allyId);
            var ally = allyRoot == null ? null : allyRoot.GetComponent<Character>();
            if (ally == null || ally.m_nview == null || !ally.m_nview.IsOwner())
            {
                MwLog.Debug("death rattle: grant skipped, ally missing or not owned here");
                return;
            }
            // AcceptGrant checks the sender against the server's peer id before anything is
            // written.
            if (!AllyOutgoingRules.AcceptGrant(sender, _rpc.GetServerPeerID(), true))
            {
                MwLog.Debug($"death rattle: grant refused, sender={sender}");
                return;
            }
            var zdo = ally.m_nview.GetZDO();
            if (zdo == null) return;
            // Merges with any existing expiry in the same way as the owner path in
            // GrantDeathRattle.
            zdo.Set(DeathRattleKey, AllyOutgoingRules.Later(
                zdo.GetLong(DeathRattleKey, 0L), until));
            MwLog.Debug($"death rattle: granted by the host to {ally.name} until={until}");
        }

        /// <summary>Asks the server to deliver frost from the source to the player.</summary>
        private static void SendFrost(Character player, Character source)
        {
            // Nothing is sent while CreatureSession.Allowed is false.
            if (!CreatureSession.Allowed) return;
            if (player == null || source == null || player.m_nview == null
                || !player.m_nview.IsValid()
                || source.m_nview == null || !source.m_nview.IsValid()) return;
            RegisterRpc();
            if (_rpc == null) return;
            // A player ZDO with no owner has no peer to receive the downcall.
            if (player.m_nview.GetZDO().GetOwner() == 0L) return;
            // The duration sent is always FrostSeconds, not a value chosen by the caller.
            if (ServerAuthority)
                RelayFrost(_rpc.GetServerPeerID(), source.m_nview.GetZDO().m_uid,
                    player.m_nview.GetZDO().m_uid, FrostSeconds);
            else _rpc.InvokeRoutedRPC(_rpc.GetServerPeerID(), FrostRequestRpc,
                source.m_nview.GetZDO().m_uid, player.m_nview.GetZDO().m_uid, FrostSeconds);
        }

        /// <summary>
        /// The downcall carries only the creature id and the duration, so it acts on the local
        /// player of the receiving peer.
        /// </summary>
        private static void OnFrost(long sender, ZDOID creature, float seconds)
        {
            if (!Enabled || ZDOMan.instance == null || _rpc == null) return;
            var player = Player.m_localPlayer;
            if (player == null || player.IsDead()) return;
            var zdo = ZDOMan.instance.GetZDO(creature);
            if (!TryCreatureSource(zdo, out var source)) return;
            // The squared distance from the creature's ZDO position to the player is passed to
            // TryDelivery, so no square root is needed.
            var squaredDistance = (zdo.GetPosition() - player.transform.position).sqrMagnitude;
            // Only creature sources lay a trail.
            if (!FrostTrailRules.TryDelivery(sender, _rpc.GetServerPeerID(), true, false,
                    zdo.GetOwner(), source.Is, source.MutationIds, squaredDistance))
                return;
            // Only one trail source is kept. A later delivery replaces the source and extends the
            // expiry from the current time by the delivered seconds.
            _frostSource = creature;
            _frostUntil = FrostTrailRules.Extend(_frostUntil, Time.time, seconds);
        }

        /// <summary>Asks the server to deliver a slow from the source to the player. The
        ///  factor and duration are clamped before they are sent.</summary>
        private static void SendSlow(Player player, Character source,
            float factor, float seconds)
        {
            if (!CreatureSession.Allowed) return;
            if (player == null || source == null || player.m_nview == null
                || !player.m_nview.IsValid()
                || source.m_nview == null || !source.m_nview.IsValid()) return;
            // Clamping happens before the send and again in OnSlow, so values that are out of
            // range are limited on both ends. If either value is zero or less after clamping,
            // nothing is sent.
            factor = SlowDeliveryRules.ClampFactor(factor);
            seconds = SlowDeliveryRules.ClampSeconds(seconds);
            if (factor <= 0f || seconds <= 0f) return;
            RegisterRpc();
            if (_rpc == null) return;
            if (player.m_nview.GetZDO().GetOwner() == 0L) return;
            if (ServerAuthority)
                RelaySlow(_rpc.GetServerPeerID(), source.m_nview.GetZDO().m_uid,
                    player.m_nview.GetZDO().m_uid, factor, seconds);
            else _rpc.InvokeRoutedRPC(_rpc.GetServerPeerID(), SlowRequestRpc,
                source.m_nview.GetZDO().m_uid, player.m_nview.GetZDO().m_uid, factor, seconds);
        }

        /// <summary>
        /// Runs on the player's peer and applies the slow to that peer's local player.
        /// </summary>
        private static void OnSlow(long sender, ZDOID creature, float factor, float seconds)
        {
            if (!Enabled || ZDOMan.instance == null || _rpc == null) return;
            var player = Player.m_localPlayer;
            if (player == null || player.IsDead()) return;
            var zdo = ZDOMan.instance.GetZDO(creature);
            if (!TryCreatureSource(zdo, out var source)) return;
            var squaredDistance = (zdo.GetPosition() - player.transform.position).sqrMagnitude;
            if (!SlowDeliveryRules.TryDelivery(sender, _rpc.GetServerPeerID(), true,
                zdo.GetOwner(), source.Is, source.MutationIds, squaredDistance, factor, seconds,
                out var clampedFactor, out var clampedSeconds,
                out var slowId)) return;
            // TryCreatureSource has already returned false when ZNetScene.instance is null, so
            // this lookup runs only when a scene exists.
            var root = ZNetScene.instance.FindInstance(creature);
            // A creature that is not loaded here gives no attacker, and no slow is applied.
            if (root == null) return;
            var attacker = root.GetComponent<Character>();
            // The clamped values and the slow id returned by TryDelivery are used here, not the
            // raw arguments.
            SetSlow(player, clampedFactor, clampedSeconds, attacker, slowId);
        }

        /// <summary>Resolves the elite data of a creature source. Players and tamed
        ///  creatures are no source.</summary>
        private static bool TryCreatureSource(ZDO zdo, out EliteRules.Elite source)
        {
            // The out value is set first so that every early return leaves it at its default.
            source = default;
            if (zdo == null || ZNetScene.instance == null) return false;
            // The character type is read from the prefab rather than a live instance, so a source
            // that is not loaded here can still be classified.
            var prefab = ZNetScene.instance.GetPrefab(zdo.GetPrefab());
            var character = prefab == null ? null : prefab.GetComponent<Character>();
            // The tamed state is read from the ZDO, so it reflects the creature's current state,
            // not its state when the request was sent.
            if (!SlowDeliveryRules.IsCreatureSource(character != null,
                    character != null && character.IsPlayer(),
                    zdo.GetBool(ZDOVars.s_tamed, false))) return false;
            // A creature that qualifies as a source but is not an elite still returns false.
            source = Effective(zdo);
            return source.Is;
        }

        /// <summary>
        /// A source that can no longer be found by its id also ends the trail's effect.
        /// </summary>
        private static bool InFrostTrail()
        {
            // A trail whose source has since been tamed no longer counts.
            return SourceById(_frostSource) is { } laid && !laid.GetBool(ZDOVars.s_tamed, false)
                && FrostTrailRules.InTrail(_frostUntil, Time.time);
        }

        /// <summary>M83 as the stamina use asks it: the local player standing in a
        ///  frost trail.</summary>
        private static bool HasStaminaSlow(Character target)
            => EffectOn("M83") && target != null && target == Player.m_localPlayer
                && InFrostTrail();

        /// <summary>M83 as the motion asks it: the local player in a frost trail slides
        ///  on slick ground.</summary>
        internal static bool SlickGround(bool vanilla, Character self)
            => FrostTrailRules.Slipping(vanilla, EffectOn("M83"),
                self != null && self == Player.m_localPlayer, InFrostTrail());

        /// <summary>Damages a character with fire and sets it burning.</summary>
        private static void Ignite(Character target, float fireDamage, Character source)
        {
            // Damage needs a valid net view on the target.
            if (target == null || fireDamage <= 0f || target.m_nview == null
                || !target.m_nview.IsValid()) return;
            var hit = new HitData();
            hit.m_damage.m_fire = fireDamage;
            hit.m_point = target.GetCenterPoint();
            hit.m_hitType = HitData.HitType.EnemyHit;
            // Setting the burning hash makes the hit apply the burning status along with the fire
            // damage.
            hit.m_statusEffectHash = SEMan.s_statusEffectBurning;
            StampMutationHit(hit, source, false);
            // _reflecting is true only while Damage runs. The finally block clears it even if
            // Damage throws.
            _reflecting = true;
            try { target.Damage(hit); }
            finally { _reflecting = false; }
        }

        /// <summary>Grants or refreshes the target's incoming damage increase. A death
        ///  debuff is sent instead.</summary>
        private static void SetSunder(Character target, float incoming, float seconds,
            string id = "M21", Character source = null)
        {
            // A zero or negative duration grants nothing.
            if (!EffectOn(id) || target == null || seconds <= 0f) return;
            // Death debuffs are never stored locally. They go through SendSunder instead.
            if (MutationPendingRules.DeathDebuff(id))
            {
                SendSunder(target, source);
                return;
            }
            // This line is reached only after DeathDebuff(id) returned false above.
            Debuff(target).Sunder.Grant(MutationPendingRules.DeathDebuff(id),
                CaptureDebuffSource(source, id), incoming, seconds);
        }

        /// <summary>
        /// The mark id is saved with the source so that DebuffMayAffect can check EffectOn for that
        /// mark on every tick.
        /// </summary>
        private static DebuffSource CaptureDebuffSource(Character source, string id)
            => new() { Source = source, Zdo = SourceIdentity(source),
                Tamed = TamedNow(source, SourceData(source), false), Id = id };

        /// <summary>Whether a debuff slot's source is still on and may still affect the
        ///  target.</summary>
        private static bool DebuffMayAffect(
            MutationDebuffSlots<DebuffSource>.Slot slot, Character target)
        {
            // A slot with no recorded source never affects the target. The slot's death-snapshot
            // flag is passed on to PendingMayAffect.
            var source = slot.Source;
            return source != null && EffectOn(source.Id) && PendingMayAffect(
                source.Source, source.Tamed, target, source.Zdo, slot.DeathSnapshot);
        }

        /// <summary>The strongest slow on the target, counting only slots whose source
        ///  may still affect it.</summary>
        private static float ActiveSlow(Character target)
        {
            // Returns 0 when nothing slows the target. Otherwise it returns the highest factor
            // across every pending entry for the target, covering live slow, death slow and
            // hamper.
            var slow = 0f;
            foreach (var state in PendingDebuffs)
            {
                if (state.Target != target) continue;
                if (state.Slow.Live.Left > 0f && DebuffMayAffect(state.Slow.Live, target))
                    slow = Mathf.Max(slow, state.Slow.Live.Factor);
                if (state.Slow.Death.Left > 0f && DebuffMayAffect(state.Slow.Death, target))
                    slow = Mathf.Max(slow, state.Slow.Death.Factor);
                // The hamper needs M17 to be on and its own source to still qualify. It counts
                // only when it beats the best slow found so far.
                if (state.HamperLeft > 0f && state.HamperSlow > slow && EffectOn("M17")
                    && PendingMayAffect(state.HamperSource, state.HamperTamed,
                        target, state.HamperZdo))
                    slow = state.HamperSlow;
            }
            return slow;
        }

        /// <summary>The strongest incoming-damage multiplier on the target, under the
        ///  same rule as the slow.</summary>
        private static float ActiveSunder(Character target)
        {
            // Only the first pending entry for the target is consulted. A target with no entry
            // gets 0.
            foreach (var state in PendingDebuffs)
                if (state.Target == target)
                    return state.Sunder.Active(slot => DebuffMayAffect(slot, target));
            return 0f;
        }

        /// <summary>True while the target has a bleed.</summary>
        private static bool IsBleeding(Character target)
        {
            // Any bleed entry with time left counts, whatever its source.
            if (target == null) return false;
            for (var i = 0; i < PendingDots.Count; i++)
                if (PendingDots[i].Target == target
                    && PendingDots[i].Kind == DotKind.Bleed && PendingDots[i].Left > 0f)
                    return true;
            return false;
        }

        /// <summary>Refreshes the target's bleed. A fresh one deals <c>perSecond</c>; each
        ///  refresh after that adds <c>perSecond</c> again, up to <c>maxStacks</c>
        ///  stacks. One bleed, ticking harder — never a second one.</summary>
        private static void AddBleed(Character target, float perSecond, float seconds,
            int maxStacks, Character source)
        {
            // Nothing is added when maxStacks is zero or less.
            if (!EffectOn("M2")
                || target == null || perSecond <= 0f || seconds <= 0f || maxStacks <= 0) return;
            for (var i = 0; i < PendingDots.Count; i++)
            {
                var dot = PendingDots[i];
                // Per source: each source keeps its own bleed on the target.
                if (dot.Target != target || dot.Source != source
                    || dot.Kind != DotKind.Bleed) continue;
                // With perSecond 2 and maxStacks 3, the bleed ticks at 2, then 4, then 6 per
                // second. A fourth hit stays at 3 stacks, so 6 per second. Each refresh multiplies
                // the latest perSecond by the stack count.
                dot.Stacks = Mathf.Min(dot.Stacks + 1, maxStacks);
                // A refresh that is shorter than the time remaining does not cut the bleed.
                dot.Left = Mathf.Max(dot.Left, seconds);
                dot.PerSecond = perSecond * dot.Stacks;
                // The changed entry is written back to index i.
                PendingDots[i] = dot;
                return;
            }
            PendingDots.Add(new DotState { Source = source, SourceZdo =
                SourceIdentity(source), SourceTamed = source != null && source.IsTamed(),
                Id = "M2", Target = target,
                Left = seconds, PerSecond = perSecond, Stacks = 1, Kind = DotKind.Bleed });
        }

        /// <summary>New damage over time of the given kind, for the given mark.</summary>
        private static void AddDot(Character target, float perSecond, float seconds,
                                   DotKind kind, string id, Character source)
        {
            if (!EffectOn(id)
                || target == null || perSecond <= 0f || seconds <= 0f) return;
            // No merging happens here. Each call adds a separate entry, even for the same source,
            // target and kind.
            PendingDots.Add(new DotState { Source = source, SourceZdo =
                SourceIdentity(source), SourceTamed = source != null && source.IsTamed(),
                Id = id, Target = target, Left = seconds, PerSecond = perSecond,
                Stacks = 1, Kind = kind });
        }

        /// <summary>Applies one tick of an elite-owned area or damage over time while
        ///  preserving the ordinary damage type consumed by Valheim's status effects.</summary>
        private static void HurtCharacter(Character target, float amount, DotKind kind,
            Character source = null, bool sourceTamed = false,
            bool posthumous = false)
        {
            if (target == null || amount <= 0f) return;
            if (target.m_nview == null || !target.m_nview.IsValid()) return;
            var hit = new HitData();
            // Poison, fire and spirit deal their own damage; every other kind, bleed included,
            // deals slash damage.
            if (kind == DotKind.Poison) hit.m_damage.m_poison = amount;
            else if (kind == DotKind.Fire) hit.m_damage.m_fire = amount;
            else if (kind == DotKind.Spirit) hit.m_damage.m_spirit = amount;
            else hit.m_damage.m_slash = amount;
            hit.m_point = target.GetCenterPoint();
            hit.m_hitType = kind == DotKind.Fire ? HitData.HitType.Burning
                : kind == DotKind.Poison ? HitData.HitType.Poisoned
                : HitData.HitType.EnemyHit;
            // The posthumous flag passes through to StampMutationHit. TickDots always leaves it
            // false.
            StampMutationHit(hit, source, sourceTamed, posthumous);
            // The flag is scoped to the Damage call in the same way as in Ignite.
            _reflecting = true;
            try { target.Damage(hit); }
            finally { _reflecting = false; }
        }

        /// <summary>Ticks every damage over time once a second. Removed when its mark is
        ///  off, its source may no longer affect the target, or the target died or
        ///  unloaded.</summary>
        private static void TickDots()
        {
            // The loop runs backward so that RemoveAt does not skip the entry that moves into the
            // freed index.
            for (var i = PendingDots.Count - 1; i >= 0; i--)
            {
                var dot = PendingDots[i];
                var target = dot.Target;
                if (!EffectOn(dot.Id) || !PendingMayAffect(dot.Source, dot.SourceTamed,
                        target, dot.SourceZdo)
                    || target == null || target.m_nview == null || !target.m_nview.IsValid()
                    || target.IsDead())
                {
                    PendingDots.RemoveAt(i);
                    continue;
                }
                // Damage is dealt before Left is reduced. An entry with Left 2.5 ticks at 2.5, 1.5
                // and 0.5 and is removed after the third tick. An entry with Left 1 ticks once.
                if (dot.PerSecond > 0f) HurtCharacter(target, dot.PerSecond, dot.Kind,
                    dot.Source, dot.SourceTamed);
                dot.Left -= 1f;
                if (dot.Left <= 0f) PendingDots.RemoveAt(i);
                else PendingDots[i] = dot;
            }
        }

        /// <summary>Ticks the slow, hamper, incoming-damage mark and root each second,
        ///  ending those whose source may no longer affect the target.</summary>
        private static void TickDebuffs()
        {
            // The loop runs backward so that removals keep the indexes still to be visited valid.
            // Unlike TickDots, this method does not remove an entry because its target is dead.
            for (var i = PendingDebuffs.Count - 1; i >= 0; i--)
            {
                var entry = PendingDebuffs[i];
                if (entry.Target == null || entry.Target.m_nview == null
                    || !entry.Target.m_nview.IsValid())
                { PendingDebuffs.RemoveAt(i); continue; }
                // Slow and sunder slots are ticked by their own Tick methods, with DebuffMayAffect
                // deciding whether each slot's source still counts.
                entry.Slow.Tick(1f, slot => DebuffMayAffect(slot, entry.Target));
                // The hamper and the root are zeroed outright when their source stops qualifying.
                if (!PendingMayAffect(entry.HamperSource, entry.HamperTamed,
                        entry.Target, entry.HamperZdo))
                    entry.HamperLeft = 0f;
                entry.Sunder.Tick(1f, slot => DebuffMayAffect(slot, entry.Target));
                if (!PendingMayAffect(entry.RootSource, entry.RootTamed,
                        entry.Target, entry.RootZdo))
                    entry.RootLeft = 0f;
                if (entry.HamperLeft > 0f) entry.HamperLeft -= 1f;
                // RootEndedAt is stamped only when the root runs out by time. A root zeroed by the
                // source check above skips this block and keeps its old RootEndedAt.
                if (entry.RootLeft > 0f)
                {
                    entry.RootLeft -= 1f;
                    if (entry.RootLeft <= 0f) entry.RootEndedAt = Time.time;
                }
                // An entry is removed only when every effect has ended and at least 4 seconds have
                // passed since the root ended. Until then, RootEndedAt stays available to
                // RootGrant in SetRoot.
                if (entry.Slow.Live.Left <= 0f && entry.Slow.Death.Left <= 0f
                    && entry.HamperLeft <= 0f
                    && entry.Sunder.Live.Left <= 0f && entry.Sunder.Death.Left <= 0f
                    && entry.RootLeft <= 0f && Time.time - entry.RootEndedAt >= MutationRules.RootLockoutSeconds)
                    PendingDebuffs.RemoveAt(i);
            }
        }
    }
}
