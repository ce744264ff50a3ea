/*
 * Upkeep and helpers for elite creatures. Timed lists of echoes, gifts and trainer buffs are
 * pruned by time, and a creature's elite state is rolled, inherited or cleared on its ZDO by the
 * peer that owns it. Aura queries scan nearby characters and return the single strongest value in
 * range, never a sum. Slows, hampers and roots share one PendingDebuffs entry per target. Strike
 * counters and death-rattle grants are written by the owner of the ZDO, or requested through the
 * server over routed RPCs. RegisterRpc must run before those RPCs are sent, and the senders here
 * call it themselves.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection.Emit;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using CyriBex.Core;
using UnityEngine;

namespace CyriBex.Creatures
{
    public static partial class Elites
    {
        private static void TickEchoes()
        {
            // Time.time is read once, so every echo in this pass is judged against the same
            // instant.
            float now = Time.time;
            // The loop walks backwards so that RemoveAt(i) only shifts entries that were already
            // visited.
            for (int i = PendingEchoes.Count - 1; i >= 0; i--)
            {
                EchoState echo = PendingEchoes[i];
                // An echo is due once now is no longer below FireAt. For example, FireAt 12.0 and
                // now 12.0 fire in this pass.
                if (!(now < echo.FireAt))
                {
                    // A due echo is removed before any check. An echo whose effect is off, whose
                    // source may no longer affect the victim, or whose victim is gone is
                    // discarded, not retried, so each echo fires at most once.
                    PendingEchoes.RemoveAt(i);
                    Character victim = echo.Target;
                    // The source, its tamed flag and its ZDO identity come from the stored echo,
                    // not from a fresh look at the source body.
                    if (!EffectOn("M100") || !PendingMayAffect(echo.Source, echo.SourceTamed,
                            victim, echo.SourceZdo)) continue;
                    if (victim == null || victim.IsDead() || victim.m_nview == null || !victim.m_nview.IsValid()) continue;
                    // The stored damage lands as DotKind.Bleed and is credited to the stored
                    // source.
                    HurtCharacter(victim, echo.Damage, DotKind.Bleed,
                        echo.Source, echo.SourceTamed);
                }
            }
        }

        /// <summary>
        /// Drops gifts that lapsed or lost their owned target, beacon lights that are gone, and
        /// trainer buffs whose target is gone or whose time ran out.
        /// </summary>
        private static void TickTrainers()
        {
            // A gift is dropped as soon as its Until time is reached. It is also dropped when
            // Owned no longer accepts its target.
            Gifts.RemoveAll(g => !Owned(g.Target) || g.Until <= Time.time);
            BeaconLights.RemoveAll(light => light == null);
            float now = Time.time;
            // The loop walks backwards for RemoveAt. An entry is dropped at exactly Until, which
            // matches TrainerBonus paying only while now is below Until.
            for (int i = TrainerBuffs.Count - 1; i >= 0; i--)
            {
                if (TrainerBuffs[i].Target == null || now >= TrainerBuffs[i].Until)
                    TrainerBuffs.RemoveAt(i);
            }
        }

        /// <summary>
        /// Returns the Bonus of the first unexpired entry for c, not the largest. For the entries
        /// (c, 0.1, expired) and (c, 0.2, running) the result is 0.2. It returns 0 when M103 is
        /// switched off or c is null.
        /// </summary>
        private static float TrainerBonus(Character c)
        {
            if (!EffectOn("M103") || c == null) return 0f;
            float now = Time.time;
            for (int i = 0; i < TrainerBuffs.Count; i++)
            {
                if (TrainerBuffs[i].Target == c && now < TrainerBuffs[i].Until)
                    return TrainerBuffs[i].Bonus;
            }
            return 0f;
        }



        /// <summary>
        /// The hearth-warden's fire: the strongest comfort any owned, living hearth-warden within
        /// its own radius lends the player.
        /// </summary>
        private static float HearthComfortNear(Character player)
        {
            // Every loaded character is scanned on each call. Index 2 of M109's values is used as
            // the radius and index 0 as the comfort.
            if (player == null) return 0f;
            float best = 0f;
            foreach (Character candidate in Character.GetAllCharacters())
            {
                if (!Owned(candidate) || candidate.IsPlayer() || candidate.IsDead()) continue;
                EliteRules.Elite e = Of(candidate);
                if (!e.Is || !MutationRules.Has(e.MutationIds, "M109")) continue;
                float radius = MutationRules.Value(e.MutationIds, "M109", 2);
                // Squared distances avoid a square root. With radius 5 the limit is 25, so a
                // hearth-warden 6 away (36) is skipped.
                if ((candidate.transform.position - player.transform.position).sqrMagnitude > radius * radius) continue;
                // best starts at 0, so a negative comfort value is never returned.
                best = Mathf.Max(best, MutationRules.Value(e.MutationIds, "M109", 0));
            }
            return best;
        }



        /// <summary>
        /// Rolled once, by the owner, where the server has authority. A body that already carries a
        /// stored level is only read; otherwise a forced roll or a fresh one is written, and an
        /// elite is refitted at once.
        /// </summary>
        private static void Roll(Character c)
        {
            // Only the owning peer, under server authority and for an eligible body, rolls. On any
            // other peer nothing is written here.
            if (!ServerAuthority || !Eligible(c) || !c.m_nview.IsOwner()) return;
            ZDO zdo = c.m_nview.GetZDO();
            if (zdo == null) return;
            // -1 marks a ZDO that was never stamped. Any stored level, including 0, counts as
            // already rolled, so the body is only read and keeps its earlier result.
            if (zdo.GetInt(LevelKey, -1) != -1) { Read(zdo); return; }

            EliteRules.Elite elite;
            // Forced wins even while Enabled is false. A fresh roll while disabled returns before
            // Write, which leaves the body unstamped so it can still roll later.
            if (Forced.HasValue) elite = Forced.Value;
            else
            {
                if (!Enabled) return;
                // The raid flag is set when _raidSpawn is on or RaidCandidate accepts the ZDO.
                elite = RollNew(c.transform.position, zdo.GetPrefab(), _raidSpawn || RaidCandidate(zdo));
            }

            /// <summary>
            /// A forced roll bypasses RollNew, so the raid limit is applied here.
            /// </summary>
            if (Forced.HasValue) elite = LimitRaid(
                elite, c.transform.position, _raidSpawn || RaidCandidate(zdo));

            // A null mutation list is replaced with an empty array before it is stored.
            if (elite.Mutations == null) elite.Mutations = Array.Empty<string>();
            Write(zdo, elite);
            /// <summary>
            /// The ZDO stands now even when it rolled zero: without this mark a later pass reads no
            /// stamp and rolls the same body a second time.
            /// </summary>
            if (elite.Is)
            {
                // The spawn position is stored and the body refitted only for an elite. A zero
                // roll is stamped but otherwise left alone.
                zdo.Set(SpawnPosKey, c.transform.position);
                Refit(c);
            }
        }

        /// <summary>
        /// Records the parent on the child's ZDO; where the server has authority, EliteTameRules
        /// then folds the parent's stored elite into the child's with the current plan's limits,
        /// and the child is refitted.
        /// </summary>
        private static void ApplyLineage(Character child, Character parent, int kind)
        {
            // Lineage is applied only while Enabled, on the peer that owns a valid child, and only
            // from a parent with a valid view.
            if (!Enabled || child.m_nview == null || !child.m_nview.IsValid() || !child.m_nview.IsOwner()) return;
            if (parent.m_nview == null || !parent.m_nview.IsValid()) return;
            ZDO zdo = child.m_nview.GetZDO();
            ZDO source = parent.m_nview.GetZDO();
            // The parent's ZDOID is stored as its user id and its id, cast to long. These three
            // keys are written even without server authority, ahead of the authority check.
            zdo.Set(LineageUserKey, source.m_uid.UserID);
            zdo.Set(LineageIdKey, (long)source.m_uid.ID);
            zdo.Set(LineageKindKey, kind);
            /// <summary>
            /// Inheritance is a change of the world, decided only where the server has authority.
            /// </summary>
            if (!ServerAuthority) return;
            // The current plan supplies the level cap and the mutation percent.
            // UnityEngine.Random.value is passed as a delegate, so each draw is made inside
            // EliteTameRules.Lineage.
            ElitePresetRules.Plan plan = CurrentPlan();
            Write(zdo, EliteTameRules.Lineage(
                kind, Read(source), plan.MaxLevel, InheritOn, () => UnityEngine.Random.value,
                plan.MutationPercent));
            // The refit follows the write, so the body matches what was just stored.
            Refit(child);
        }

        /// <summary>
        /// Returns the body to a plain creature on its own ZDO, updates the rally list and refits it.
        /// </summary>
        private static void Untier(Character c)
        {
            if (c.m_nview == null || !c.m_nview.IsValid() || !c.m_nview.IsOwner()) return;
            ZDO z = c.m_nview.GetZDO();
            // A body whose level reads 0, or that has no stored level, is left untouched and
            // nothing is written.
            if (z == null || z.GetInt(LevelKey, 0) <= 0) return;
            // A zero-level elite with no mutations is stored rather than the keys being removed.
            Write(z, new EliteRules.Elite { Level = 0, Mutations = Array.Empty<string>() });
            // NoteRally re-checks membership, so a former carrier stops lending its rally bonus.
            NoteRally(c);
            Refit(c);
        }

        /// <summary>
        /// One line describing a creature's elite state.
        /// </summary>
        internal static string Describe(Character c)
        {
            // Null or unloaded views yield "invalid" before the ZDO is read.
            if (c == null || c.m_nview == null || !c.m_nview.IsValid()) return "invalid";
            ZDO z = c.m_nview.GetZDO();
            EliteRules.Elite e = Read(z);
            string[] ids = e.MutationIds;
            // Builds one line of name=value pairs. stars is the level minus one, so a level-1
            // creature shows 0. stored checks for any health value on the ZDO, using -1 as the
            // absent default. For hpx, max health 300 with base 100 at level 2 gives 1.50.
            return Utils.GetPrefabName(c.gameObject)
                + " type=" + c.GetType().Name
                + " elite=" + e.Level + " mutations=" + MutationRules.DescribeIds(ids) + " names=" + MutationRules.DescribeNames(ids)
                + " stars=" + (c.GetLevel() - 1)
                + " tamed=" + c.IsTamed()
                + " hp=" + c.GetHealth().ToString("0") + "/" + c.GetMaxHealth().ToString("0")
                + " full=" + (c.GetHealth() >= c.GetMaxHealth())
                + " stored=" + (z.GetFloat(ZDOVars.s_health, -1f) >= 0f)
                /// <summary>
                /// The scale actually applied over the base health per level.
                /// </summary>
                + " hpx=" + (c.GetMaxHealth() / (c.GetMaxHealthBase() * c.GetLevel())).ToString("0.00")
                + " speed=" + EliteRules.SpeedMultiplier(e.Level, e.MutationIds).ToString("0.00")
                + " move=" + c.GetAttackSpeedFactorMovement().ToString("0.00")
                + " flies=" + c.IsFlying()
                + " damage=" + EliteRules.DamageMultiplier(e.Level, DamageStep).ToString("0.00")
                + " drops=" + EliteRules.DropMultiplier(e.Level, DropStep).ToString("0.00")
                + " active=" + Enabled;
        }

        /// <summary>
        /// Full sweep over every loaded character.
        /// </summary>
        private static void RefreshRally()
        {
            // The list is cleared first, so carriers that are no longer loaded disappear from it.
            RallyCarriers.Clear();
            foreach (Character c in Character.GetAllCharacters()) NoteRally(c);
        }

        /// <summary>
        /// Adds or removes c so that it is listed at most once, and only while it is alive, has a
        /// valid view and carries M11. IndexOf is a linear scan.
        /// </summary>
        private static void NoteRally(Character c)
        {
            if (c == null) return;
            bool carries = !c.IsDead() && c.m_nview != null && c.m_nview.IsValid()
                && MutationRules.Has(Of(c).MutationIds, "M11");
            int at = RallyCarriers.IndexOf(c);
            if (carries) { if (at < 0) RallyCarriers.Add(c); }
            else if (at >= 0) RallyCarriers.RemoveAt(at);
        }

        /// <summary>
        /// Removes a carrier from the rally list.
        /// </summary>
        private static void DropRally(Character c)
        {
            // List.Remove does nothing when c is not in the list.
            if (c != null) RallyCarriers.Remove(c);
        }

        /// <summary>
        /// The rally bonus standing with an attacker: the strongest allied carrier near enough.
        /// Entries that are gone, dead, invalid or no longer carry a bonus are dropped from the list.
        /// </summary>
        private static float RallyBonusNear(Character attacker)
        {
            if (attacker == null) return 0f;
            float best = 0f;
            // The loop walks backwards so that RemoveAt(i) is safe while pruning.
            for (int i = RallyCarriers.Count - 1; i >= 0; i--)
            {
                Character c = RallyCarriers[i];
                if (c == null || c.IsDead() || c.m_nview == null || !c.m_nview.IsValid())
                {
                    RallyCarriers.RemoveAt(i);
                    continue;
                }
                // The attacker itself, players and non-allies are skipped but stay listed, since
                // they may count for another attacker.
                if (c == attacker || c.IsPlayer() || !AllyOf(c, attacker)) continue;
                string[] ids = Of(c).MutationIds;
                float bonus = MutationRules.RallyingDamageBonus(ids);
                // A carrier whose bonus has fallen to 0 is dropped from the list. It only returns
                // when NoteRally or RefreshRally sees it again.
                if (bonus <= 0f) { RallyCarriers.RemoveAt(i); continue; }
                float radius = MutationRules.RallyingRadius(ids);
                // A carrier that is out of range stays in the list.
                if ((c.transform.position - attacker.transform.position).sqrMagnitude > radius * radius) continue;
                // The strongest carrier counts, not the total. With 0.1 and 0.25 both in range,
                // the result is 0.25.
                best = Mathf.Max(best, bonus);
            }
            return best;
        }

        /// <summary>
        /// The strongest value any elite ally within its own radius lends `subject`.
        /// </summary>
        private static float BestAllyAura(Character subject,
            Func<System.Collections.Generic.IList<string>, float> valueOf,
            Func<System.Collections.Generic.IList<string>, float> radiusOf)
        {
            // valueOf and radiusOf pick the value and the radius out of a carrier's mutation ids,
            // so one loop serves any ally aura. A value or radius of zero or less skips the
            // carrier.
            if (!Enabled || subject == null) return 0f;
            float best = 0f;
            foreach (Character c in NearbyAuraCarriers())
            {
                if (c == null || c == subject || c.IsPlayer() || c.IsDead()
                    || c.m_nview == null || !c.m_nview.IsValid() || !AllyOf(c, subject)) continue;
                EliteRules.Elite e = Of(c);
                if (!e.Is) continue;
                float percent = valueOf(e.MutationIds);
                if (percent <= 0f) continue;
                float radius = radiusOf(e.MutationIds);
                if (radius <= 0f) continue;
                if ((c.transform.position - subject.transform.position).sqrMagnitude > radius * radius) continue;
                if (percent > best) best = percent;
            }
            return best;
        }

        /// <summary>
        /// As BestAllyAura, but from carriers that may affect a player subject.
        /// </summary>
        private static float BestPlayerAura(Character player,
            Func<System.Collections.Generic.IList<string>, float> valueOf,
            Func<System.Collections.Generic.IList<string>, float> radiusOf)
        {
            // Only players qualify as subjects. Carriers are filtered by MayAffect rather than
            // AllyOf. No check against the subject itself is needed, because players are already
            // skipped.
            if (!Enabled || player == null || !player.IsPlayer()) return 0f;
            float best = 0f;
            foreach (Character c in NearbyAuraCarriers())
            {
                if (c == null || c.IsPlayer() || c.IsDead() || !MayAffect(c, player)
                    || c.m_nview == null || !c.m_nview.IsValid()) continue;
                EliteRules.Elite e = Of(c);
                if (!e.Is) continue;
                float percent = valueOf(e.MutationIds);
                if (percent <= 0f) continue;
                float radius = radiusOf(e.MutationIds);
                if (radius <= 0f) continue;
                if ((c.transform.position - player.transform.position).sqrMagnitude > radius * radius) continue;
                if (percent > best) best = percent;
            }
            return best;
        }

        /// <summary>
        /// Returns true at the first allied elite whose vigil radius reaches the subject. It scans
        /// every loaded character rather than NearbyAuraCarriers. A subject exactly on the edge
        /// counts.
        /// </summary>
        private static bool NearVigil(Character subject)
        {
            if (subject == null) return false;
            foreach (Character c in Character.GetAllCharacters())
            {
                if (c == null || c == subject || c.IsPlayer() || c.IsDead()
                    || c.m_nview == null || !c.m_nview.IsValid() || !AllyOf(c, subject)) continue;
                EliteRules.Elite e = Of(c);
                if (!e.Is) continue;
                float radius = MutationRules.VigilRadius(e.MutationIds);
                if (radius <= 0f) continue;
                if ((c.transform.position - subject.transform.position).sqrMagnitude <= radius * radius) return true;
            }
            return false;
        }

        /// <summary>
        /// The greatest detection cut any carrier's veiled pack lends against a subject.
        /// </summary>
        private static float VeiledPackCutNear(Character subject)
        {
            // Unlike the aura helpers, the radius is not tested for zero. A radius of 0 matches
            // only a subject at exactly the same position.
            if (!Enabled || subject == null) return 0f;
            float best = 0f;
            foreach (Character c in NearbyAuraCarriers())
            {
                if (c == null || c.IsPlayer() || c.IsDead() || !MayAffect(c, subject)
                    || c.m_nview == null || !c.m_nview.IsValid()) continue;
                EliteRules.Elite e = Of(c);
                if (!e.Is) continue;
                float cut = MutationRules.VeiledPackDetectionCut(e.MutationIds);
                if (cut <= 0f) continue;
                float radius = MutationRules.VeiledPackRadius(e.MutationIds);
                if ((c.transform.position - subject.transform.position).sqrMagnitude > radius * radius) continue;
                if (cut > best) best = cut;
            }
            return best;
        }

        /// <summary>
        /// Fills the shield the first time, and again whenever its size changes with max health.
        /// </summary>
        private static void EnsureShield(Character c, EliteRules.Elite e)
        {
            // The shield is a fraction of max health, kept per character in Shields.
            float fraction = MutationRules.ShieldFraction(e.MutationIds);
            if (fraction <= 0f) return;
            ShieldState state = Shields.GetOrCreateValue(c);
            float max = c.GetMaxHealth() * fraction;
            // A refill happens on first use and on any exact change of the computed size. With
            // fraction 0.2, max health 1000 gives 200. A rise to 1200 resets the shield to a full
            // 240, and a drop to 800 resets it to 160.
            if (!state.Ready || state.Max != max)
            {
                state.Max = max;
                state.Remaining = max;
                state.Ready = true;
                state.LastHit = Time.time;
            }
        }

        /// <summary>
        /// Finds or adds the single DebuffState for this target by reference. An entry is added
        /// even when the caller then sets nothing on it.
        /// </summary>
        private static DebuffState Debuff(Character target)
        {
            for (int i = 0; i < PendingDebuffs.Count; i++)
            {
                if (PendingDebuffs[i].Target == target) return PendingDebuffs[i];
            }
            var added = new DebuffState { Target = target };
            PendingDebuffs.Add(added);
            return added;
        }

        /// <summary>
        /// A timed slow. A slow on a remote player is sent on to that player.
        /// </summary>
        private static void SetSlow(Character target, float factor, float seconds,
            Character source = null, string id = "M4")
        {
            /// <summary>
            /// The mutation doing the slowing is its own switch.
            /// </summary>
            if (!EffectOn(id) || target == null || factor <= 0f || seconds <= 0f) return;
            // A slow on a remote player is only sent on, and no local state is kept for it. The
            // local player and creatures are recorded here.
            if (target is Player p && p != Player.m_localPlayer)
            {
                SendSlow(p, source, factor, seconds);
                return;
            }
            // The Unyielding cut is applied after the forwarding step, so a forwarded slow carries
            // the uncut seconds.
            EliteRules.Elite e = Of(target);
            /// <summary>
            /// Unyielding shortens the slows on its carrier.
            /// </summary>
            if (e.Is && MutationRules.Has(e.MutationIds, "M53"))
                seconds *= 1f - MutationRules.UnyieldingDurationReduction(e.MutationIds);
            DebuffState st = Debuff(target);
            /// <summary>
            /// A carrier slowing itself through M77 is recorded as no source.
            /// </summary>
            Character slowSource = source == target && id == "M77" ? null : source;
            // MutationPendingRules.DeathDebuff(id) and the captured source are passed with factor
            // and seconds to the slow's Grant.
            st.Slow.Grant(MutationPendingRules.DeathDebuff(id),
                CaptureDebuffSource(slowSource, id), factor, seconds);
        }

        private static void SetHamper(Character target, float slow, float seconds, Character source)
        {
            // Neither the slow amount nor the source is checked, only the switch, the target and
            // the duration.
            if (!EffectOn("M17") || target == null || seconds <= 0f) return;
            EliteRules.Elite e = Of(target);
            if (e.Is && MutationRules.Has(e.MutationIds, "M53"))
                seconds *= 1f - MutationRules.UnyieldingDurationReduction(e.MutationIds);
            DebuffState st = Debuff(target);
            // The source, the tamed flag and the slow are overwritten by the latest call, while
            // the remaining time only grows. A 2-second hamper over 5 seconds left keeps 5 seconds
            // but takes the new source and slow.
            st.HamperSource = source;
            st.HamperZdo = SourceIdentity(source);
            st.HamperTamed = source != null && source.IsTamed();
            st.HamperSlow = slow;
            st.HamperLeft = Mathf.Max(st.HamperLeft, seconds);
        }

        /// <summary>
        /// A root, for as long as MutationRules.RootGrant allows given what is left of the current
        /// one and how long ago the last one ended.
        /// </summary>
        private static void SetRoot(Character target, float seconds, Character source)
        {
            if (!EffectOn("M28") || target == null || seconds <= 0f) return;
            EliteRules.Elite e = Of(target);
            if (e.Is && MutationRules.Has(e.MutationIds, "M53"))
                seconds *= 1f - MutationRules.UnyieldingDurationReduction(e.MutationIds);
            DebuffState st = Debuff(target);
            // RootGrant decides from the requested seconds, the time still left and the time since
            // the last root ended.
            float grant = MutationRules.RootGrant(seconds, st.RootLeft, Time.time - st.RootEndedAt);
            // A zero grant leaves the current root and its source untouched. A positive grant
            // replaces the remaining time rather than adding to it.
            if (grant > 0f)
            {
                st.RootSource = source;
                st.RootZdo = SourceIdentity(source);
                st.RootTamed = source != null && source.IsTamed();
                st.RootLeft = grant;
            }
        }

        /// <summary>
        /// True while a root runs on the target from a source that may still affect it.
        /// </summary>
        private static bool IsRooted(Character target)
        {
            if (!EffectOn("M28") || target == null) return false;
            for (int i = 0; i < PendingDebuffs.Count; i++)
            {
                // A root whose source may no longer affect the target stays listed but does not
                // count here.
                if (PendingDebuffs[i].Target == target && PendingDebuffs[i].RootLeft > 0f
                    && PendingMayAffect(PendingDebuffs[i].RootSource,
                        PendingDebuffs[i].RootTamed, target, PendingDebuffs[i].RootZdo))
                    return true;
            }
            return false;
        }

        private static void RegisterRpc()
        {
            ZRoutedRpc routed = ZRoutedRpc.instance;
            // ReferenceEquals makes repeated calls on the same routed instance cheap. Registration
            // reruns only when the instance differs from _rpc or _rpc is null.
            if (routed == null || ReferenceEquals(routed, _rpc)) return;
            // Handlers on the previous instance are removed and the granted carriers forgotten
            // before the new instance is used.
            UnregisterRpc();
            // Each name is cleared from the new instance first, so that registering cannot collide
            // with an entry already held under the same hash.
            routed.m_functions.Remove(MudLegacyRequestRpc.GetStableHashCode());
            routed.m_functions.Remove(MudRequestRpc.GetStableHashCode());
            routed.m_functions.Remove(MudSnapshotRpc.GetStableHashCode());
            routed.m_functions.Remove(FrostRpc.GetStableHashCode());
            routed.m_functions.Remove(SlowRpc.GetStableHashCode());
            routed.m_functions.Remove(SlowRequestRpc.GetStableHashCode());
            routed.m_functions.Remove(FrostRequestRpc.GetStableHashCode());
            routed.m_functions.Remove(RollRpc.GetStableHashCode());
            routed.m_functions.Remove(SunderRpc.GetStableHashCode());
            routed.m_functions.Remove(SunderRequestRpc.GetStableHashCode());
            routed.m_functions.Remove(GiftRpc.GetStableHashCode());
            routed.m_functions.Remove(GiftRequestRpc.GetStableHashCode());
            routed.m_functions.Remove(GiftReadyRpc.GetStableHashCode());
            routed.m_functions.Remove(HarvestRequestRpc.GetStableHashCode());
            routed.m_functions.Remove(DeathRattleRpc.GetStableHashCode());
            routed.m_functions.Remove(DeathRattleRequestRpc.GetStableHashCode());
            routed.m_functions.Remove(StrikeRpc.GetStableHashCode());
            routed.m_functions.Remove(StrikeRequestRpc.GetStableHashCode());
            // The type parameters of each registration fix the arguments a sender must pass for
            // that name. A mismatch means the call is not routed to these handlers as expected.
            routed.Register<ZDOID, string>(GiftRpc, OnGift);
            routed.Register<ZDOID, ZDOID, string>(GiftRequestRpc, RelayGift);
            routed.Register(GiftReadyRpc, OnGiftReady);
            routed.Register<ZDOID, Vector3>(HarvestRequestRpc, RelayHarvest);
            routed.Register<ZDOID, ZDOID, bool>(SunderRpc, OnSunder);
            routed.Register<ZDOID, ZDOID>(SunderRequestRpc, RelaySunder);
            routed.Register<ZDOID, float>(FrostRpc, OnFrost);
            routed.Register<ZDOID, float, float>(SlowRpc, OnSlow);
            routed.Register<ZDOID, ZDOID, float, float>(SlowRequestRpc, RelaySlow);
            routed.Register<ZDOID, ZDOID, float>(FrostRequestRpc, RelayFrost);
            routed.Register<ZDOID, int, int, string>(RollRpc, OnRoll);
            routed.Register<ZDOID, ZDOID>(DeathRattleRequestRpc, RelayDeathRattle);
            routed.Register<ZDOID, long>(DeathRattleRpc, OnDeathRattle);
            routed.Register<ZDOID, int, int, long>(StrikeRequestRpc, RelayStrike);
            routed.Register<ZDOID, int, int, long>(StrikeRpc, OnStrike);
            routed.Register<ZDOID>(MudLegacyRequestRpc, IgnoreLegacyMud);
            routed.Register<ZDOID, float>(MudRequestRpc, RequestMud);
            routed.Register<ZPackage>(MudSnapshotRpc, ReceiveMud);
            // _rpc is set only after every handler is registered. Later calls compare against it
            // and send through it.
            _rpc = routed;
        }

        /// <summary>
        /// Takes this mod's handlers off the routed RPC instance and forgets the granted carriers.
        /// </summary>
        private static void UnregisterRpc()
        {
            // The names removed here are the same ones RegisterRpc adds.
            if (_rpc != null)
            {
                _rpc.m_functions.Remove(MudRequestRpc.GetStableHashCode());
                _rpc.m_functions.Remove(MudLegacyRequestRpc.GetStableHashCode());
                _rpc.m_functions.Remove(MudSnapshotRpc.GetStableHashCode());
                _rpc.m_functions.Remove(SunderRpc.GetStableHashCode());
                _rpc.m_functions.Remove(SunderRequestRpc.GetStableHashCode());
                _rpc.m_functions.Remove(FrostRpc.GetStableHashCode());
                _rpc.m_functions.Remove(SlowRpc.GetStableHashCode());
                _rpc.m_functions.Remove(SlowRequestRpc.GetStableHashCode());
                _rpc.m_functions.Remove(FrostRequestRpc.GetStableHashCode());
                _rpc.m_functions.Remove(RollRpc.GetStableHashCode());
                _rpc.m_functions.Remove(GiftRpc.GetStableHashCode());
                _rpc.m_functions.Remove(GiftRequestRpc.GetStableHashCode());
                _rpc.m_functions.Remove(GiftReadyRpc.GetStableHashCode());
                _rpc.m_functions.Remove(HarvestRequestRpc.GetStableHashCode());
                _rpc.m_functions.Remove(DeathRattleRpc.GetStableHashCode());
                _rpc.m_functions.Remove(DeathRattleRequestRpc.GetStableHashCode());
                _rpc.m_functions.Remove(StrikeRpc.GetStableHashCode());
                _rpc.m_functions.Remove(StrikeRequestRpc.GetStableHashCode());
            }
            // The granted carriers are cleared even when no instance was registered.
            GrantedCarriers.Clear();
            _rpc = null;
        }

        private static void AdvanceStrike(Character attacker)
        {
            if (attacker == null || attacker.m_nview == null || !attacker.m_nview.IsValid()) return;
            EliteRules.Elite elite = Of(attacker);
            if (!elite.Is) return;
            // Only elites with M19 or M20 advance any strike state.
            bool open = MutationRules.Has(elite.MutationIds, "M19");
            bool flurry = MutationRules.Has(elite.MutationIds, "M20");
            if (!open && !flurry) return;
            ZDO zdo = attacker.m_nview.GetZDO();
            if (zdo == null) return;
            // A snapshot of what this peer sees is taken: the flurry count, the opening flag as 0
            // or 1, and the last-strike mark. It travels with the request so the owner can compare
            // it.
            int seenFlurry = zdo.GetInt(FlurryKey, 0);
            int seenOpening = zdo.GetBool(OpeningKey, false) ? 1 : 0;
            long seenLast = zdo.GetLong(StrikeLastKey, 0L);
            // The owner commits at once. Other peers must go through the server.
            if (attacker.m_nview.IsOwner()) { CommitStrike(zdo, seenFlurry, seenOpening, seenLast, open, flurry); return; }
            RegisterRpc();
            if (_rpc == null) return;
            // Under server authority RelayStrike is called directly, with the server's own peer id
            // as the sender. Otherwise StrikeRequestRpc is sent to the server.
            if (ServerAuthority) RelayStrike(_rpc.GetServerPeerID(), zdo.m_uid, seenFlurry, seenOpening, seenLast);
            else _rpc.InvokeRoutedRPC(_rpc.GetServerPeerID(), StrikeRequestRpc, zdo.m_uid, seenFlurry, seenOpening, seenLast);
        }

        private static void CommitStrike(ZDO zdo, int seenFlurry, int seenOpening, long seenLast, bool open, bool flurry)
        {
            // Only the owner of the ZDO writes strike state.
            if (zdo == null || !zdo.IsOwner()) return;
            int before = zdo.GetInt(FlurryKey, 0);
            int opening = zdo.GetBool(OpeningKey, false) ? 1 : 0;
            long last = zdo.GetLong(StrikeLastKey, 0L);
            // The commit goes ahead only when StrikeCountRules.Same accepts the current values
            // against the caller's snapshot. Otherwise nothing is written.
            if (!StrikeCountRules.Same(opening == 1, before, last,
                seenOpening == 1, seenFlurry, seenLast)) return;
            if (open && ZNet.instance != null)
            {
                // StrikeLastKey is stored in milliseconds as a long. 12345 is read as 12.345
                // seconds, and QuietMark's result is multiplied back by 1000 and rounded.
                double now = ZNet.instance.GetTimeSeconds();
                // The reset time comes from M19 alone, not from the carrier's full mutation list.
                // The opening flag is only ever set to true here.
                if (StrikeCountRules.OpeningPays(opening == 1, now, last / 1000.0,
                    MutationRules.OpeningStrikeResetSeconds(new[] { "M19" })))
                    zdo.Set(OpeningKey, true);
                zdo.Set(StrikeLastKey,
                    (long)Math.Round(StrikeCountRules.QuietMark(now, last / 1000.0, true) * 1000.0));
            }
            // The flurry count advances without depending on ZNet.instance.
            if (flurry) zdo.Set(FlurryKey, StrikeCountRules.NextFlurry(before));
        }

        private static void OnStrike(long sender, ZDOID attackerId,
            int flurry, int opening, long last)
        {
            // Strike updates are accepted only from the server's peer id, and only while Enabled.
            if (!Enabled || _rpc == null || ZDOMan.instance == null
                || sender != _rpc.GetServerPeerID()) return;
            ZDO zdo = ZDOMan.instance.GetZDO(attackerId);
            // Only the peer owning the attacker's ZDO commits.
            if (zdo == null || !zdo.IsOwner()) return;
            /// <summary>
            /// The loaded body's mutations when it is here, otherwise those stored on the ZDO.
            /// </summary>
            GameObject obj = ZNetScene.instance == null ? null : ZNetScene.instance.FindInstance(attackerId);
            Character attacker = obj == null ? null : obj.GetComponent<Character>();
            EliteRules.Elite elite = attacker != null ? Of(attacker) : Effective(zdo);
            if (!elite.Is) return;
            // The snapshot received with the RPC is checked against the current values, just as on
            // a local commit.
            CommitStrike(zdo, flurry, opening, last,
                MutationRules.Has(elite.MutationIds, "M19"),
                MutationRules.Has(elite.MutationIds, "M20"));
        }

        private static void GrantDeathRattle(Character source, Character ally)
        {
            if (!Enabled || source == null || ally == null || ally.m_nview == null || !ally.m_nview.IsValid()) return;
            // The expiry is derived from network time and 10, with time 0.0 when ZNet.instance is
            // missing. A result of 0 or less grants nothing.
            long until = AllyOutgoingRules.Expiry(ZNet.instance == null ? 0.0 : ZNet.instance.GetTimeSeconds(), 10f);
            if (until <= 0L) return;
            // The owner writes directly through Later, so an existing later expiry is kept.
            if (ally.m_nview.IsOwner())
            {
                ZDO owned = ally.m_nview.GetZDO();
                if (owned != null) owned.Set(DeathRattleKey,
                    AllyOutgoingRules.Later(owned.GetLong(DeathRattleKey, 0L), until));
                MwLog.Debug("death rattle: granted on the owner to " + ally.name + " until=" + until);
                return;
            }
            ZNetView owner = source.m_nview;
            ZDO allyZdo = ally.m_nview.GetZDO();
            // A grant is dropped when the source has no valid view or the ally's ZDO reports owner
            // 0.
            if (owner == null || !owner.IsValid() || allyZdo == null || allyZdo.GetOwner() == 0L)
            {
                MwLog.Debug("death rattle: grant dropped, ally " + ally.name + " has no owner here");
                return;
            }
            // The source's ZDO id is sent along with the ally's ZDO id.
            ZDO attackerZdo = owner.GetZDO();
            if (attackerZdo == null) return;
            RegisterRpc();
            if (_rpc == null) { MwLog.Debug("death rattle: grant dropped, no rpc"); return; }
            MwLog.Debug("death rattle: asking the host to grant " + ally.name + " owned by " + allyZdo.GetOwner());
            // Under server authority RelayDeathRattle runs locally with the server peer id as the
            // sender. Otherwise the request goes to the server.
            if (ServerAuthority) RelayDeathRattle(_rpc.GetServerPeerID(), attackerZdo.m_uid, allyZdo.m_uid);
            else _rpc.InvokeRoutedRPC(_rpc.GetServerPeerID(), DeathRattleRequestRpc, attackerZdo.m_uid, allyZdo.m_uid);
        }

        private static void OnDeathRattle(long sender, ZDOID allyId, long until)
        {
            if (!Enabled || _rpc == null || ZNetScene.instance == null) return;
            GameObject obj = ZNetScene.instance.FindInstance(allyId);
            Character ally = obj == null ? null : obj.GetComponent<Character>();
            // The grant is written only on the peer that owns the loaded ally.
            if (ally == null || ally.m_nview == null || !ally.m_nview.IsOwner())
            { MwLog.Debug("death rattle: grant skipped, ally missing or not owned here"); return; }
            // AcceptGrant receives the sender and the server's peer id. A refused grant is logged
            // and nothing is written.
            if (!AllyOutgoingRules.AcceptGrant(sender, _rpc.GetServerPeerID(), true))
            { MwLog.Debug("death rattle: grant refused, sender=" + sender); return; }
            ZDO zdo = ally.m_nview.GetZDO();
            if (zdo == null) return;
            /// <summary>
            /// Later, not set: a second grant must not shorten one already running.
            /// </summary>
            zdo.Set(DeathRattleKey, AllyOutgoingRules.Later(zdo.GetLong(DeathRattleKey, 0L), until));
            MwLog.Debug("death rattle: granted by the host to " + ally.name + " until=" + until);
        }
    }
}
