/*
 * Runs the combat effects of elite creatures: delayed fire bursts, cleave splash, blinking behind
 * and lunging at the AI's target, splitting into weaker copies, devouring nearby creatures to
 * grow, and short-lived decoy clones. Target checks go through MayAffect, PendingMayAffect,
 * TameMayHit and AllyOf, which treat a creature as tamed if either its live character or its
 * network record says so, so queued effects still follow the rules after their source is gone. A
 * landed hit whose attacker is owned elsewhere goes to the server, which validates it and forwards
 * it to the attacker's owner, where ApplyAcceptedMutationHit updates that attacker's combat state.
 * Decoy bookkeeping (child id, deadline, use count, ready time) lives on the parent's ZDO, and the
 * link is cleared by the ZDO owner directly or through a routed RPC. ClearAuthority drops the
 * per-world caches and receipt tables so ZDO identities from one world never leak into another.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using HarmonyLib;
using UnityEngine;
using CyriBex.Core;
using Debug = UnityEngine.Debug;

namespace CyriBex.Creatures
{
    public static partial class Elites
    {
        /// <summary>
        /// Fires queued fire bursts whose time has come, damaging every living character inside
        /// each burst's radius that the burst's source may still affect.
        /// </summary>
        private static void TickBursts()
        {
            float now = Time.time;
            // Walks the list backwards so that RemoveAt(i) never shifts an entry that has not been
            // visited yet.
            for (int i = PendingBursts.Count - 1; i >= 0; i--)
            {
                Elites.BurstState burst = PendingBursts[i];
                // A burst whose effect has been switched off is discarded rather than kept
                // waiting, so turning the effect back on does not release a stale backlog.
                if (!EffectOn(burst.Id)) { PendingBursts.RemoveAt(i); continue; }
                if (now < burst.FireAt) continue;
                // The burst leaves the queue before any damage is dealt, so it fires at most once
                // per queue entry.
                PendingBursts.RemoveAt(i);

                // Distances are compared squared to avoid square roots. With radius 4, radiusSquared is 16,
                // and a character 3.5 m away (12.25) is hit while one at 4.1 m (16.81) is not.
                // Exactly 4 m still counts because the test is strictly greater-than.
                float radiusSquared = burst.Radius * burst.Radius;
                foreach (Character c in Character.GetAllCharacters())
                {
                    if (c == null || c.IsDead()) continue;
                    if ((c.transform.position - burst.Position).sqrMagnitude > radiusSquared) continue;
                    // Passes posthumous as true because the source may have died or unloaded since
                    // the burst was queued. The saved tamed flag and source ZDO id then decide
                    // whether the hit may land.
                    if (!PendingMayAffect(burst.Source, burst.SourceTamed, c, burst.SourceZdo, true)) continue;
                    HurtCharacter(c, burst.Damage, DotKind.Fire, burst.Source, burst.SourceTamed, true);
                }
            }
        }

        /// <summary>M39: route a fraction of the total landed hit to the
        /// nearest other valid target within the radius.</summary>
        private static void Cleave(Character victim, HitData hit, float fraction, float radius)
        {
            // Any null input, non-positive fraction or radius, missing attacker, or hit with no
            // damage ends the cleave without effect.
            if (victim == null || hit == null || fraction <= 0f || radius <= 0f) return;
            Character source = hit.GetAttacker();
            if (source == null) return;
            float total = hit.GetTotalDamage();
            if (total <= 0f) return;

            bool tamed = source.IsTamed();
            Character best = null;
            // The search starts at radius squared and only accepts strictly smaller distances, so
            // a target exactly on the edge is excluded. Distance is measured from the victim, not
            // from the attacker.
            float bestDistance = radius * radius;
            foreach (Character c in Character.GetAllCharacters())
            {
                if (c == null || c == victim || c == source || c.IsDead()) continue;
                // A tamed attacker only splashes onto what it may fight; a wild
                // one only onto players. Never on itself (above).
                if (tamed ? !MayAffect(source, c) : !c.IsPlayer()) continue;
                if (c.m_nview == null || !c.m_nview.IsValid()) continue;
                float distance = (c.transform.position - victim.transform.position).sqrMagnitude;
                if (distance >= bestDistance) continue;
                bestDistance = distance;
                best = c;
            }
            // Example: a 100-damage hit with fraction 0.3 sends 30 bleed damage to the single
            // nearest qualifying character. When nobody qualifies, nothing happens.
            if (best != null)
                HurtCharacter(best, total * fraction, DotKind.Bleed, source, false, false);
        }

        /// <summary>
        /// An untamed source may affect anyone. A tamed source defers to MutationTargetRules with
        /// the target's player flag, its tamed state and whether the base AI counts the pair as
        /// enemies.
        /// </summary>
        internal static bool MayAffect(Character source, Character target)
        {
            if (source == null || target == null)
                return false;
            // Returns true for any source whose live character and ZDO both say untamed.
            if (!TamedNow(source, SourceData(source)))
                return true;
            return MutationTargetRules.MayAffect(true, target.IsPlayer(), TamedNow(target, SourceData(target)), BaseAI.IsEnemy(source, target));
        }

        private static ZDO SourceData(Character source)
        {
            // Yields null whenever the character has no valid network view, and callers treat that
            // as "no record".
            return source != null && source.m_nview != null && source.m_nview.IsValid() ? source.m_nview.GetZDO() : null;
        }

        private static ZDOID SourceIdentity(Character source)
        {
            ZDO zdo = SourceData(source);
            // Yields ZDOID.None for a character without a valid network record.
            return zdo == null ? ZDOID.None : zdo.m_uid;
        }

        private static ZDO SourceById(ZDOID id)
        {
            return ZDOMan.instance == null ? null : ZDOMan.instance.GetZDO(id);
        }

        private static bool TamedNow(Character source, ZDO zdo, bool snapshot = false)
        {
            // Tamed if a snapshot flag is passed, if the ZDO says tamed, or if the live character
            // says tamed. Any one of the three is enough, so a missing ZDO or a destroyed
            // character does not by itself clear the tamed state.
            return snapshot ||
                   (zdo != null && zdo.GetBool(ZDOVars.s_tamed, false)) ||
                   (source != null && source.IsTamed());
        }

        /// <summary>
        /// Decides whether a queued or lingering effect may still land on a target, using the
        /// source's ZDO looked up by id, which can exist even when the character object is gone.
        /// </summary>
        private static bool PendingMayAffect(Character source, bool sourceTamed, Character target, ZDOID sourceZdo = default(ZDOID), bool posthumous = false)
        {
            if (target == null) return false;
            ZDO zdo = SourceById(sourceZdo);
            bool found = zdo != null;
            bool live = TamedNow(source, zdo);
            // When UseSnapshot picks the snapshot path, the target is judged only by TameMayHit,
            // which needs no live source. Otherwise the live source is checked with MayAffect.
            bool current = MutationPendingRules.UseSnapshot(posthumous, source != null && SourceData(source) != null)
                ? TameMayHit(target)
                : MayAffect(source, target);
            // MayLand combines whether an id was recorded, whether its ZDO still exists, the
            // posthumous flag, the tamed flag captured at queue time, the current tamed state and
            // the current verdict.
            return MutationPendingRules.MayLand(sourceZdo != ZDOID.None, found, posthumous, sourceTamed, live, current);
        }

        private static bool FieldActive(Elites.Field field)
        {
            // A field works only while the mod is enabled, its mutation is on and its source is
            // owned here. M70 and M76 get the same special flag that FieldMayAffect passes as
            // posthumous.
            return MutationPendingRules.FieldActive(
                       Enabled,
                       MutationOn(field.Id),
                       Owned(field.Source),
                       field.Id == "M70" || field.Id == "M76") &&
                   (!TamedNow(field.Source, SourceById(field.SourceZdo), field.SourceTamed) || MutationTargetRules.WorksTamed(field.Id));
        }

        private static bool FieldMayAffect(Elites.Field field, Character target)
        {
            return FieldActive(field) &&
                   PendingMayAffect(field.Source, field.SourceTamed, target, field.SourceZdo,
                       field.Id == "M70" || field.Id == "M76");
        }

        private static bool AllyOf(Character carrier, Character target)
        {
            // Ally status comes from the carrier's tamed state, faction equality, the target's
            // player flag and the target's tamed state, each tamed value read from either the live
            // character or its ZDO.
            return MutationTargetRules.IsAlly(TamedNow(carrier, SourceData(carrier)), carrier.m_faction == target.m_faction,
                target.IsPlayer(), TamedNow(target, SourceData(target)));
        }

        private static bool TameMayHit(Character c)
        {
            // A Dverger with no base AI, or one that is not aggravated, counts as unowned, which
            // TameHostile uses to decide whether a tame-side effect treats it as hostile.
            bool unowned = c.m_faction == Character.Faction.Dverger &&
                           (!(c.GetBaseAI() != null) || !c.GetBaseAI().IsAggravated());
            return MutationTargetRules.MayAffect(true, c.IsPlayer(), TamedNow(c, SourceData(c)),
                MutationTargetRules.TameHostile(c.m_faction == Character.Faction.Players, TamedNow(c, SourceData(c)), unowned));
        }

        private static Character TargetOf(Character c)
        {
            // Returns null for a null character or one without a BaseAI, so callers can treat "no
            // target" uniformly.
            if (c == null) return null;
            BaseAI ai = c.GetComponent<BaseAI>();
            return ai == null ? null : ai.GetTargetCreature();
        }

        private static bool Blink(Character c, float distance)
        {
            // Only the owner of the network view moves the body, and a zero or negative distance
            // means no blink.
            if (c == null || distance <= 0f || c.m_nview == null || !c.m_nview.IsValid() || !c.m_nview.IsOwner())
                return false;
            Character target = TargetOf(c);
            if (target == null)
                return false;
            Vector3 toTarget = target.transform.position - c.transform.position;
            // Behind supplies a horizontal offset from the target. A false result aborts the blink
            // before anything moves.
            if (!MutationMoveRules.Behind(toTarget.x, toTarget.z, distance, out float dx, out float dz))
                return false;
            Vector3 source = c.GetCenterPoint();
            Vector3 destination = target.transform.position + new Vector3(dx, 0f, dz);
            // This is the offset from feet to body centre. Adding it to the position after the
            // move makes the visual end point sit at centre height, matching the start point taken
            // from GetCenterPoint.
            Vector3 ground = source - c.transform.position;
            // MoveBody can refuse the destination. In that case no visual is shown and the blink
            // reports failure.
            if (!MoveBody(c, destination, MutationMoveRules.KindBlink, out Vector3 after))
                return false;
            MutationVisuals.Blink(c, source, after + ground);
            return true;
        }

        private static bool Lunge(Character c, float distance)
        {
            // The same owner-only and positive-distance guards as Blink.
            if (c == null || distance <= 0f || c.m_nview == null || !c.m_nview.IsValid() || !c.m_nview.IsOwner())
                return false;
            Character target = TargetOf(c);
            if (target == null)
                return false;
            Vector3 delta = target.transform.position - c.transform.position;
            // The height difference is ignored so the lunge runs along the ground plane.
            delta.y = 0f;
            // LungeDistance turns the flat gap and the allowed distance into a travel length. Zero
            // or less means no lunge.
            float travel = MutationMoveRules.LungeDistance(delta.magnitude, distance);
            if (travel <= 0f)
                return false;
            delta.Normalize();

            // Mode 1 is used here and mode 0 for Blink. The resulting position is discarded.
            return MoveBody(c, c.transform.position + delta * travel, MutationMoveRules.KindLunge, out _);
        }

        private static void Brood(Character c, int copies, float hpFraction, float areaCap, int generation)
        {
            // Tamed creatures never split, and a request for zero copies is a no-op.
            if (c == null || c.IsTamed() || copies <= 0) return;
            if (ZNetScene.instance == null) return;
            // Only the owner may split, and only when CanSplit agrees for the mod, the M14 toggle,
            // ownership and the copy count.
            if (c.m_nview == null || !c.m_nview.IsValid() || !MutationRules.CanSplit(Enabled, MutationOn("M14"), c.m_nview.IsOwner(), copies))
                return;

            string prefabName = global::Utils.GetPrefabName(c.gameObject);
            GameObject prefab = ZNetScene.instance.GetPrefab(prefabName);
            if (prefab == null) return;

            // Area cap: count nearby same-prefab creatures before multiplying, and
            // skip the split once there are already twice as many as it would add.
            if (areaCap > 0f)
            {
                // Counts living characters of the same prefab within areaCap metres, excluding the
                // splitter itself.
                int nearby = 0;
                foreach (Character other in Character.GetAllCharacters())
                {
                    if (other == null || other == c || other.IsDead()) continue;
                    if ((other.transform.position - c.transform.position).sqrMagnitude > areaCap * areaCap) continue;
                    if (global::Utils.GetPrefabName(other.gameObject) != prefabName) continue;
                    nearby++;
                }
                // Example: with copies = 2, finding 4 or more same-prefab creatures nearby cancels
                // the split, while 3 lets it go ahead.
                if (nearby >= copies * 2)
                    return;
            }

            // A floor of 1% so a zero or negative fraction still spawns copies with some health.
            float copyFraction = Mathf.Max(0.01f, hpFraction);

            for (int i = 0; i < copies; i++)
            {
                // Each copy lands at a random point in a 2 m square around the splitter, at the
                // same height.
                Vector3 pos = c.transform.position + new Vector3(UnityEngine.Random.Range(-1f, 1f), 0f, UnityEngine.Random.Range(-1f, 1f));
                GameObject go = UnityEngine.Object.Instantiate(prefab, pos, c.transform.rotation);
                if (go == null) continue;
                Character copy = go.GetComponent<Character>();
                if (copy == null) continue;

                // Health can only be written by the owner of the copy's network view.
                if (copy.m_nview != null && copy.m_nview.IsValid() && copy.m_nview.IsOwner())
                    copy.SetHealth(copy.GetMaxHealth() * copyFraction);

                Untier(copy);
                // Storing the generation one higher than the splitter's lets RollRemote's
                // SplinterNeverElite check read it from the ZDO.
                if (copy.m_nview != null && copy.m_nview.IsValid() && copy.m_nview.IsOwner())
                    copy.m_nview.GetZDO().Set(SplinterGenKey, generation + 1);

                // Copies drop no loot.
                CharacterDrop drop = go.GetComponent<CharacterDrop>();
                if (drop != null) drop.SetDropsEnabled(false);
            }
        }

        /// <summary>
        /// Routes a hit that has already been accepted to whichever peer owns the attacker.
        /// </summary>
        private static void SendAcceptedMutationHit(Character attacker, Character victim)
        {
            // A locally owned attacker applies the effects immediately, with no network traffic.
            if (Owned(attacker))
            {
                ApplyAcceptedMutationHit(attacker, victim);
                return;
            }

            ZDO attackerData = SourceData(attacker);
            ZDO victimData = SourceData(victim);
            if (attackerData == null || victimData == null)
                return;
            // Registers the RPC handlers on demand. Without an RPC channel the hit is dropped.
            RegisterRpc();
            if (_rpc == null)
                return;
            long server = _rpc.GetServerPeerID();
            // On the server the relay runs in place, with the server's own peer id as the sender.
            if (ServerAuthority)
            {
                RelayAcceptedMutationHit(server, attackerData.m_uid, victimData.m_uid);
                return;
            }
            // A client sends only a request carrying both ZDO ids. With no known server peer (id
            // 0) nothing is sent.
            if (server != 0L)
                _rpc.InvokeRoutedRPC(server, AcceptedMutationHitRequestRpc, attackerData.m_uid, victimData.m_uid);
        }

        /// <summary>
        /// Server-side check of a forwarded hit, run before it is passed to the attacker's owner.
        /// </summary>
        private static void RelayAcceptedMutationHit(long sender, ZDOID attacker, ZDOID victim)
        {
            try
            {
                // Only an enabled server with the RPC channel and scene managers available relays
                // anything.
                if (!Enabled || !ServerAuthority || _rpc == null || ZDOMan.instance == null || ZNetScene.instance == null)
                    return;
                ZDO attackerData = ZDOMan.instance.GetZDO(attacker);
                ZDO victimData = ZDOMan.instance.GetZDO(victim);
                EliteRules.Elite identity;
                // The attacker must have an owner and an elite identity that Authority can read.
                // Otherwise the request is ignored.
                if (attackerData == null || victimData == null || !attackerData.HasOwner() ||
                    !Authority.TryRead(attacker, attackerData.GetPrefab(), out identity))
                    return;
                GameObject victimPrefab = ZNetScene.instance.GetPrefab(victimData.GetPrefab());
                // MayRelay weighs the requesting peer against the victim's owner, requires the
                // victim to be a different character prefab and the attacker to be alive, and
                // looks at the live mutation ids and the squared distance between the two.
                if (!AcceptedHitMutationRules.MayRelay(
                        sender,
                        victimData.GetOwner(),
                        attacker != victim && victimPrefab != null && victimPrefab.GetComponent<Character>() != null,
                        EliteTameRules.Alive(attackerData.GetFloat(ZDOVars.s_health, float.PositiveInfinity)),
                        Live(identity).MutationIds,
                        (attackerData.GetPosition() - victimData.GetPosition()).sqrMagnitude))
                    return;
                // The hit goes only to the peer that owns the attacker, where
                // OnAcceptedMutationHit applies it.
                _rpc.InvokeRoutedRPC(attackerData.GetOwner(), AcceptedMutationHitRpc, attacker, victim);
            }
            catch (Exception exception)
            {
                // Failures are logged once under a fixed key instead of on every hit.
                MwLog.WarnOnce("elites.accepted_hit.relay", "Elite hit relay failed: " + exception.Message);
            }
        }

        /// <summary>
        /// Runs on the attacker's owner when the server forwards a hit.
        /// </summary>
        private static void OnAcceptedMutationHit(long sender, ZDOID attackerId, ZDOID victimId)
        {
            try
            {
                // Messages from any peer other than the server are ignored.
                if (!Enabled || _rpc == null || sender != _rpc.GetServerPeerID() || ZNetScene.instance == null)
                    return;
                Character attacker = ZNetScene.instance.FindInstance(attackerId)?.GetComponent<Character>();
                Character victim = ZNetScene.instance.FindInstance(victimId)?.GetComponent<Character>();
                // Ownership and MayAffect are checked again here, since either may have changed
                // while the message was in flight.
                if (Owned(attacker) && victim != null && MayAffect(attacker, victim))
                    ApplyAcceptedMutationHit(attacker, victim);
            }
            catch (Exception exception)
            {
                MwLog.WarnOnce("elites.accepted_hit.receive", "Elite hit receipt failed: " + exception.Message);
            }
        }

        /// <summary>
        /// Updates the attacker's combat state for the mutations that react to landed hits.
        /// </summary>
        private static void ApplyAcceptedMutationHit(Character attacker, Character victim)
        {
            string[] mutations = Of(attacker).MutationIds;
            // Returns early when none of the attacker's mutations has a hit effect, so no
            // CombatState is created for it.
            if (!AcceptedHitMutationRules.HasEffect(mutations))
                return;

            // State is kept per attacker in the Combats table and created on first use.
            CombatState state = Combats.GetOrCreateValue(attacker);
            float now = Time.time;
            // M97 — a landed hit may arm a feint.
            if (MutationRules.Has(mutations, "M97") &&
                UnityEngine.Random.value < MutationRules.Value(mutations, "M97", 0))
                FeintRules.Arm(ref state.FeintPending, state.FeintHoldFrom);
            if (MutationRules.Has(mutations, "M42"))
                state.SkirmishUntil = now + MutationRules.SkirmisherRetreatSeconds(mutations);

            // M27 — CONCUSSIVE: every Nth hit, off cooldown, staggers the victim.
            if (MutationRules.Has(mutations, "M27") &&
                AcceptedHitMutationRules.Concussive(
                    ref state.ConcussiveHits,
                    ref state.ConcussiveLast,
                    now,
                    (int)MutationRules.ConcussiveHitsInterval(mutations),
                    MutationRules.ConcussiveCooldownSeconds(mutations)) &&
                !victim.IsDead())
                victim.Stagger(attacker.transform.position - victim.transform.position);
        }

        /// <summary>
        /// Returns true while a feint holds the creature back from attacking.
        /// </summary>
        private static bool FeintHolds(MonsterAI ai, Humanoid c, CombatState state)
        {
            // Players and creatures owned by another peer get no mutation list, so they never
            // feint.
            string[] mutations = Owned(c) && !c.IsPlayer() ? Of(c).MutationIds : null;
            if (!MutationRules.Has(mutations, "M97"))
            {
                // Without M97 any armed feint and hold timer are reset, so a creature that loses
                // the mutation cannot keep a leftover hold.
                state.FeintPending = false;
                state.FeintHoldFrom = float.NegativeInfinity;
                return false;
            }

            ItemDrop.ItemData weapon = c.GetCurrentWeapon();
            // A feint only starts or continues while the creature could actually attack, which
            // requires a usable weapon and no attack, dodge, knockback, stagger or minor action
            // under way.
            bool ready = weapon != null && ai.CanUseAttack(weapon) &&
                         !c.InAttack() && !c.InDodge() && c.CanMove() &&
                         !c.IsKnockedBack() && !c.IsStaggering() && !c.InMinorAction();
            float now = Time.time;
            // Value 1 of M97 is passed to Step as its own number. Step updates the pending flag
            // and hold start through refs.
            FeintStep step = FeintRules.Step(
                ref state.FeintPending,
                ref state.FeintHoldFrom,
                now,
                ready,
                MutationRules.Value(mutations, "M97", 1),
                out float seconds);
            return step == FeintStep.Started || step == FeintStep.Holding;
        }

        private static List<Character> MealCandidates => Elites.Late.MealCandidates;
        private static HashSet<Character> Decoys => Elites.Late.Decoys;

        private static ZDO MutationData(Character creature)
        {
            return creature != null && creature.m_nview != null && creature.m_nview.IsValid() ? creature.m_nview.GetZDO() : null;
        }

        private static bool IsDecoy(ZDO zdo)
        {
            // Reads the clone-decoy flag from the ZDO. A null ZDO passes false through
            // SuppressCloneLoot.
            return EliteMutationRules.SuppressCloneLoot(zdo != null && zdo.GetBool("MW_CloningDecoy", false));
        }

        /// <summary>
        /// Returns the predicate that decides which mutation ids a prefab may carry.
        /// </summary>
        private static Func<string, bool> MutationPool(int prefab)
        {
            GameObject source = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(prefab) : null;
            // An unknown prefab is limited only by the mutation toggles.
            if (source == null)
                return MutationOn;
            bool combatAI = source.GetComponent<MonsterAI>() != null;
            Transform visual = source.transform.Find("Visual");
            // A prefab can hide only if it has a child named Visual with an LODGroup.
            bool canHide = visual != null && visual.GetComponent<LODGroup>() != null;
            if (combatAI && canHide)
                return MutationOn;

            // A prefab lacking combat AI or a hideable visual is additionally filtered by
            // AllowsCarrier, per mutation id.
            return id => MutationOn(id) && EliteMutationRules.AllowsCarrier(id, combatAI, canHide);
        }

        private static int DevouringMeals(ZDO zdo, EliteRules.Elite elite)
        {
            // Zero for a missing ZDO, a non-elite or an elite without M130. Otherwise Meals
            // combines the elite's level with the stored meal count.
            return zdo == null || !elite.Is || !MutationRules.Has(elite.MutationIds, "M130")
                ? 0
                : EliteMutationRules.Meals(elite.Level, zdo.GetInt(DevourCountKey, 0));
        }

        private static float SavedMealHealth(ZDO zdo, EliteRules.Elite elite)
        {
            // Passes 60 as the third argument to SavedMealBonus, together with the stored health
            // bonus and the current meal count.
            return EliteMutationRules.SavedMealBonus(zdo.GetFloat(DevourHealthKey, 0f), DevouringMeals(zdo, elite), EliteMutationRules.DevourMaxHealthPerMeal);
        }

        internal static float MealHealth(Character creature)
        {
            ZDO zdo = MutationData(creature);
            // Zero when no meal has been stored, so non-devourers never compute a bonus.
            return zdo == null || zdo.GetInt(DevourCountKey, 0) <= 0 ? 0f : SavedMealHealth(zdo, Of(creature));
        }

        /// <summary>Each meal adds 8% to the carrier's scale.</summary>
        internal static float DevouringGrowth(Character creature)
        {
            // Example: three meals give a scale of 1 + 3 × 0.08 = 1.24.
            return 1f + DevouringMeals(MutationData(creature), Of(creature)) * EliteMutationRules.DevourGrowthPerMeal;
        }

        internal static string DevouredName(Character creature)
        {
            ZDO zdo = MutationData(creature);
            // Empty string when the creature has eaten nothing or the scene is not loaded.
            if (DevouringMeals(zdo, Of(creature)) == 0 || ZNetScene.instance == null)
                return "";
            // DevourPreyKey is overwritten on every meal, so this names the most recent prey.
            GameObject prefab = ZNetScene.instance.GetPrefab(zdo.GetInt(DevourPreyKey, 0));
            Character prey = prefab == null ? null : prefab.GetComponent<Character>();
            return prey == null ? "" : prey.m_name;
        }

        private static void TryDevour(Character carrier, ZDO data, BaseAI ai, EliteRules.Elite elite)
        {
            // The meal count can never pass the elite's level. A sleeping carrier does not eat.
            int meals = DevouringMeals(data, elite);
            if (meals >= elite.Level || ZNetScene.instance == null || ai.IsSleeping())
                return;
            // After two meals the carrier does not stop to eat while it targets a
            // player, and a world setting suppresses meals too.
            if (meals >= EliteMutationRules.DevourHuntMeals && ai.GetTargetCreature() is Player ||
                ZoneSystem.instance != null && ZoneSystem.instance.GetGlobalKey(GlobalKeys.SkipFrenzies))
                return;
            // The search reaches 2 m beyond the carrier's own radius. A carrier of radius 1 looks
            // 3 m out, or 9 squared.
            float radius = carrier.GetRadius() + EliteMutationRules.DevourReach;
            // The shared list is cleared before and after use so no stale or retained characters
            // remain between calls.
            MealCandidates.Clear();
            // The game's list only: no Physics allocation.
            Character.GetCharactersInRange(carrier.transform.position, radius, MealCandidates);
            Character selected = null;
            float best = radius * radius;
            foreach (Character candidate in MealCandidates)
            {
                // Prey must be owned here, alive and Eligible.
                if (candidate == carrier || !Owned(candidate) || candidate.GetHealth() <= 0f || !Eligible(candidate)) continue;
                // A victim whose kill sets a global key, starts a cinematic, or is
                // an elite is never eaten.
                if (Read(MutationData(candidate)).Is || !string.IsNullOrEmpty(candidate.m_defeatSetGlobalKey) || !string.IsNullOrEmpty(candidate.m_dreamCinematic)) continue;
                float distance = (candidate.transform.position - carrier.transform.position).sqrMagnitude;
                // Picks the nearest candidate strictly inside the search radius that CanDevour
                // allows for this level, meal count, health and size, and that the AI can see.
                if (distance >= best ||
                    !EliteMutationRules.CanDevour(elite.Level, meals, true,
                        candidate.GetMaxHealth(), carrier.GetMaxHealth(), candidate.GetRadius(), carrier.GetRadius()) ||
                    !ai.CanSeeTarget(candidate)) continue;
                best = distance; selected = candidate;
            }
            MealCandidates.Clear();
            if (selected == null) return;

            MutationDef def = MutationCatalog.Get("M130");
            // Stored base health, never the live value.
            float healthBonus = EliteMutationRules.MealBonus(DayScale.StoredHealth(selected, selected.GetMaxHealth()), def.A, EliteMutationRules.DevourMaxHealthPerMeal);
            float damageBonus;
            ItemDrop.ItemData meleeWeapon = (selected as Humanoid)?.GetCurrentWeapon();
            if (meleeWeapon == null)
                damageBonus = 0f;
            else
                damageBonus = meleeWeapon.GetDamage().GetTotalDamage();
            // A prey without a current weapon adds no damage. Otherwise its weapon's total damage
            // is fed to MealBonus with M130's B value and 12.
            damageBonus = EliteMutationRules.MealBonus(damageBonus, def.B, EliteMutationRules.DevourMaxDamagePerMeal);
            // The prey's prefab hash, read before Destroy.
            int preyPrefab = MutationData(selected).GetPrefab();
            // Health is read before Refit so the fraction can be kept once the pool grows.
            float priorHp = carrier.GetHealth(), priorMax = carrier.GetMaxHealth();
            ZNetScene.instance.Destroy(selected.gameObject);
            data.Set(DevourPreyKey, preyPrefab);
            // SavedMealHealth still sees the old meal count here, because the count is only raised
            // two lines below.
            data.Set(DevourHealthKey, SavedMealHealth(data, elite) + healthBonus);
            data.Set(DevourDamageKey, EliteMutationRules.SavedMealBonus(data.GetFloat(DevourDamageKey, 0f), meals, EliteMutationRules.DevourMaxDamagePerMeal) + damageBonus);
            data.Set(DevourCountKey, meals + 1);
            // Refit applies the new meal totals to the carrier's stats.
            Refit(carrier, 0f, false);
            float newMax = carrier.GetMaxHealth();
            // Keep the carrier at the same fraction of its grown health pool.
            if (newMax > priorMax)
                DayScale.WriteHealth(carrier, data, EliteRules.RescaleHealth(priorHp, priorMax, newMax));
            Vector3 center = carrier.GetCenterPoint();
            MutationVisuals.Publish(carrier, TellKind.Blink, "M130", center, center, 0f);
        }

        private static bool CloningVeiled(ZDO parent, ZDOID child)
        {
            // Requires the M132 effect, an untamed parent that carries M132, and a real child id.
            if (parent == null || child == ZDOID.None || !EffectOn("M132") || ZNet.instance == null ||
                ZDOMan.instance == null || parent.GetBool(ZDOVars.s_tamed) ||
                !MutationRules.Has(Effective(parent).MutationIds, "M132"))
                return false;
            ZDO decoy = ZDOMan.instance.GetZDO(child);
            double now = ZNet.instance.GetTimeSeconds();
            // Veiled means the linked decoy still exists, is flagged as a decoy, points back to
            // this parent and has health left, and the deadline has not passed. Missing health
            // defaults to 1, which counts as alive.
            return decoy != null && decoy.IsValid() && IsDecoy(decoy) &&
                decoy.GetZDOID(CloneParent) == parent.m_uid && decoy.GetFloat(ZDOVars.s_health, 1f) > 0f &&
                parent.GetLong(CloneDeadlineKey) / 1000d > now;
        }

        /// <summary>
        /// Spawns a decoy copy of the carrier when a living player target is close enough and the
        /// cloning rules allow.
        /// </summary>
        private static void TryClone(Character carrier, ZDO parent, Character target, int level)
        {
            // The carrier must have an LODGroup, and 144 is 12 squared, so the player must be
            // within 12 m.
            if (carrier.m_lodGroup == null || !(target is Player player) || player.IsDead() || player.InCutscene() ||
                (target.transform.position - carrier.transform.position).sqrMagnitude > 144f ||
                ZNet.instance == null || ZNetScene.instance == null || ZDOMan.instance == null)
                return;
            double now = ZNet.instance.GetTimeSeconds();
            int uses = parent.GetInt(CloneUsesKey, 0);
            // CanClone weighs the level, past uses, whether a decoy is still veiled, how many
            // decoys this peer owns, and the ready time.
            if (!EliteMutationRules.CanClone(level, uses, CloningVeiled(parent, parent.GetZDOID(CloneChild)),
                    OwnedDecoys(), now, parent.GetLong(CloneReadyKey) / 1000d))
                return;
            GameObject prefab = ZNetScene.instance.GetPrefab(parent.GetPrefab());
            // A creature tied to a global key or a dream cinematic is never duplicated.
            if (prefab == null || !string.IsNullOrEmpty(carrier.m_defeatSetGlobalKey) || !string.IsNullOrEmpty(carrier.m_dreamCinematic))
                return;

            // The next clone comes no sooner than twelve seconds from now.
            parent.Set(CloneReadyKey, (long)((now + EliteMutationRules.CloneCooldown) * 1000d));
            // _cloning is set only for the duration of Instantiate. The finally block clears it
            // even if Instantiate throws.
            _cloning = carrier;
            GameObject go;
            try
            {
                go = UnityEngine.Object.Instantiate(prefab, carrier.transform.position, carrier.transform.rotation);
            }
            finally
            {
                _cloning = null;
            }
            Character copy = go != null ? go.GetComponent<Character>() : null;
            ZDO data = MutationData(copy);
            // A new instance that did not come out flagged as a decoy is destroyed at once.
            if (!IsDecoy(data))
            {
                if (go != null) ZNetScene.instance.Destroy(go);
                return;
            }
            copy.SetLevel(carrier.GetLevel());
            copy.m_nview.SetLocalScale(carrier.transform.localScale);
            if (copy.m_collider != null && carrier.m_collider != null)
                Physics.IgnoreCollision(copy.m_collider, carrier.m_collider);
            // The decoy gets 15% of the carrier's stored base health, at least 1. Example: a
            // stored 400 gives 60.
            copy.SetMaxHealth(Mathf.Max(1f, DayScale.StoredHealth(carrier, carrier.GetMaxHealth()) * EliteMutationRules.CloneHealthShare));
            copy.SetHealth(copy.GetMaxHealth());
            // The decoy and its parent both carry the deadline.
            long deadline = (long)((now + MutationCatalog.Get("M132").A) * 1000d);
            data.Set(CloneDeadlineKey, deadline);
            parent.Set(CloneDeadlineKey, deadline);
            parent.Set(CloneUsesKey, uses + 1);
            // The parent's link to its child is what CloningVeiled and the reveal path check
            // later.
            parent.Set(CloneChild, data.m_uid);
            Vector3 center = carrier.GetCenterPoint();
            MutationVisuals.Publish(carrier, TellKind.Blink, "M132", center, center, 0f);
        }

        private static int OwnedDecoys()
        {
            int count = 0;
            // Only decoys owned by this peer count toward the CanClone limit.
            foreach (Character decoy in Decoys)
                if (Owned(decoy)) count++;
            return count;
        }

        private static void ClearDecoys()
        {
            // Iterates over a copy, so the set can change while decoys are destroyed. Only locally
            // owned decoys are destroyed, and the rest are simply forgotten.
            if (ZNetScene.instance != null)
                foreach (Character decoy in new List<Character>(Decoys))
                    if (MutationData(decoy)?.IsOwner() == true)
                        ZNetScene.instance.Destroy(decoy.gameObject);
            Decoys.Clear();
        }

        private static void RevealCloneOnHit(Character carrier, Character victim, EliteRules.Elite elite)
        {
            // A carrier hitting itself, or one without M132, reveals nothing.
            if (carrier == victim || !MutationRules.Has(elite.MutationIds, "M132"))
                return;
            ZDO data = MutationData(carrier);
            ZDOID child = data.GetZDOID(CloneChild);
            // Returns unless a veiled decoy is still linked to this carrier.
            if (!CloningVeiled(data, child))
                return;
            // A decoy and its parent may have different owners. The owner clears
            // its own link at once; anyone else asks the owner to.
            if (data.IsOwner())
            {
                data.Set(CloneChild, ZDOID.None);
                return;
            }
            // The request carries the parent, the victim and the expected child, so the owner can
            // recheck the link before clearing it.
            _rpc?.InvokeRoutedRPC(data.GetOwner(), CloneRevealRpc, data.m_uid, victim.GetZDOID(), child);
        }

        /// <summary>
        /// Runs on the parent's owner when another peer reports a decoy reveal.
        /// </summary>
        private static void OnCloneReveal(long sender, ZDOID source, ZDOID target, ZDOID child)
        {
            if (!EffectOn("M132") || ZDOMan.instance == null || ZNetScene.instance == null)
                return;
            ZDO data = ZDOMan.instance.GetZDO(source);
            Character victim = ZNetScene.instance.FindInstance(target)?.GetComponent<Character>();
            // AcceptCloneReveal weighs the sender against the victim's owner, local ownership of
            // the parent, whether the child id still matches and the squared distance. The decoy
            // must still be veiled.
            if (data == null || victim == null || source == target ||
                !EliteMutationRules.AcceptCloneReveal(sender, MutationData(victim)?.GetOwner() ?? 0L,
                    data.IsOwner(), data.GetZDOID(CloneChild) == child,
                    (data.GetPosition() - victim.transform.position).sqrMagnitude) ||
                !CloningVeiled(data, child))
                return;
            data.Set(CloneChild, ZDOID.None);
        }

        private static Dictionary<int, Character> EligiblePrefabs => Elites.Late.EligiblePrefabs;
        /// <summary>
        /// True only on the hosting server, and false before the network exists.
        /// </summary>
        private static bool ServerAuthority => ZNet.instance != null && ZNet.instance.IsServer();

        private static void ClearAuthority()
        {
            ClearAuraCandidates();
            ClearMudbound();
            GiftReceipts.Clear();
            HarvestReceipts.Clear(); HarvestRefusals.Clear();
            // ConditionalWeakTable has no Clear method in .NET Framework 4.7.2, so new empty
            // tables replace the old ones.
            HarvestNearby.Clear(); GiftPeers = new ConditionalWeakTable<ZRpc, object>();
            SunderRelay.Clear(); SunderReceived.Clear();
            Authority.Clear(); _raidSpawn = false; _loadingRaid = false;
            Selections = new ConditionalWeakTable<ZDO, Elites.SelectionState>();
            // One-world state — a zdo identity in a new world is a different zdo.
            Growth.Clear(); EligiblePrefabs.Clear();
        }

        private static Character EligiblePrefab(int hash)
        {
            if (ZNetScene.instance == null) return null;
            // Both eligible and ineligible results are cached, so every prefab hash is checked
            // only once per world.
            if (EligiblePrefabs.TryGetValue(hash, out Character cached)) return cached;
            GameObject prefab = ZNetScene.instance.GetPrefab(hash);
            // A missing prefab returns null without caching, so a later lookup can still find it.
            if (prefab == null) return null;
            Character c = prefab.GetComponent<Character>();
            // Players, bosses and prefabs that NeverElite excludes by name or faction are cached
            // as null.
            if (c != null && (c.IsPlayer() || c.IsBoss() ||
                EliteRules.NeverElite(global::Utils.GetPrefabName(c.gameObject), c.m_faction.ToString()))) c = null;
            EligiblePrefabs.Add(hash, c);
            return c;
        }

        private static EliteRules.Elite RollRemote(ZDO zdo, Character prefab, long sender)
        {
            // Aspect spawns, summons, decoys, players, bosses, excluded prefabs and splinter
            // generations that SplinterNeverElite rejects all get the default, non-elite result.
            if (!Enabled || BossAspects.IsAspectSpawn(zdo) || HeadsmanSummons.IsSummon(zdo) || IsDecoy(zdo) ||
                prefab.IsPlayer() || prefab.IsBoss() ||
                MutationRules.SplinterNeverElite(zdo.GetInt(SplinterGenKey)) || EliteRules.NeverElite(global::Utils.GetPrefabName(prefab.gameObject), prefab.m_faction.ToString())) return default;
            // An untamed creature rolls fresh at its position, while a tamed one takes its elite
            // state from TamedLineage, which also receives the sending peer.
            if (!zdo.GetBool(ZDOVars.s_tamed)) return RollNew(zdo.GetPosition(), zdo.GetPrefab(), RaidCandidate(zdo));
            return TamedLineage(zdo, sender);
        }
    }
}
