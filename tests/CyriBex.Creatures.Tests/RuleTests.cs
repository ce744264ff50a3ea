/*
 * Drives the creature rule classes with fixed inputs and compares their results, so each test pins
 * down one rule without a running world. Most tests call static rule methods directly. Random
 * sources are passed as lambdas that return constants, which makes rolls repeatable. Rules that
 * keep state (mending, feints, concussive hits, selection) are driven through ref parameters or
 * one shared instance, so each assertion depends on the calls before it. The routed-guard test is
 * the exception: it starts the world and sends serialized packets through the routed RPC entry
 * point.
 */
using System.Collections.Generic;
using CyriBex.Creatures;
using Xunit;

namespace CyriBex.Creatures.Tests
{
    public class BossOrderRuleTests
    {
        [Fact]
        public void A_boss_waits_for_the_one_before_it()
        {
            // Only the first boss is marked defeated, and the set's Contains method is passed as
            // the lookup predicate.
            var defeated = new HashSet<string> { "defeated_eikthyr" };
            // defeated_bonemass comes back blocked by defeated_gdking because that key is not in
            // the set.
            Assert.Equal("defeated_gdking", BossOrderRules.RequiredBoss(true, "defeated_bonemass", defeated.Contains));
            // defeated_gdking needs nothing more here, since its predecessor defeated_eikthyr is
            // in the set.
            Assert.Null(BossOrderRules.RequiredBoss(true, "defeated_gdking", defeated.Contains));
            // The first boss has no requirement even when the predicate reports nothing defeated.
            Assert.Null(BossOrderRules.RequiredBoss(true, "defeated_eikthyr", _ => false));
            // With the first flag false, no requirement is returned even for a boss whose
            // predecessor is missing.
            Assert.Null(BossOrderRules.RequiredBoss(false, "defeated_bonemass", _ => false));
        }

        [Fact]
        public void The_frozen_king_maps_to_its_last_phase()
        {
            // The frozenking key resolves to defeated_fader as its required boss, with nothing
            // defeated.
            Assert.Equal("defeated_fader", BossOrderRules.RequiredBoss(true, "defeated_frozenking", _ => false));
        }
    }

    public class BossDamageRuleTests
    {
        [Fact]
        public void Only_the_owners_finite_player_damage_to_a_boss_counts()
        {
            // Damage is accepted only when the two ids match, as 5 and 5 do.
            Assert.True(BossDamageRules.Accept(5, 5, true, false, true, 10f));
            Assert.False(BossDamageRules.Accept(5, 6, true, false, true, 10f));
            // Equal ids of 0 are still rejected, so 0 never counts as a valid id.
            Assert.False(BossDamageRules.Accept(0, 0, true, false, true, 10f));
            // A NaN amount is refused even when every other argument passes.
            Assert.False(BossDamageRules.Accept(5, 5, true, false, true, float.NaN));
            // In these cases Loss stays between zero and its first argument: 50 with -20 gives 50,
            // and 30 with 40 gives 0.
            Assert.Equal(50f, BossDamageRules.Loss(50f, -20f));
            Assert.Equal(0f, BossDamageRules.Loss(30f, 40f));
        }
    }

    public class StarModRuleTests
    {
        [Fact]
        public void Stands_aside_only_for_a_known_star_add_on_that_is_not_its_own()
        {
            // Detection matches the star add-on's name regardless of case and prefix, but excludes
            // the module's own id.
            Assert.True(StarModRules.Detected(new[] { "someone.StarLevelSystem" }));
            Assert.False(StarModRules.Detected(new[] { "miteren.cyribex.starlevelsystem" }));
            // When StandsDown is true the shown level drops from 3 to 0. With its first flag
            // false, the real level is kept.
            Assert.Equal(0, StarModRules.ShownLevel(3, StarModRules.StandsDown(true, true)));
            Assert.Equal(3, StarModRules.ShownLevel(3, StarModRules.StandsDown(false, true)));
        }
    }

    public class DamageNumberRuleTests
    {
        [Fact]
        public void Tone_and_text_follow_the_kind()
        {
            // A heal keeps the Good tone even with the second flag set. A crit with the flag
            // becomes Taken, and without it stays Crit.
            Assert.Equal(DamageTone.Good, DamageNumberRules.GetTone(DamageKind.Heal, true));
            Assert.Equal(DamageTone.Taken, DamageNumberRules.GetTone(DamageKind.Crit, true));
            Assert.Equal(DamageTone.Crit, DamageNumberRules.GetTone(DamageKind.Crit));
            Assert.Equal("fire", DamageNumberRules.GetGlyph(DamageKind.Fire));
            Assert.Null(DamageNumberRules.GetGlyph(DamageKind.Normal));
            // 2.6 is rounded to 3 and heals get a plus sign.
            Assert.Equal("+3", DamageNumberRules.FormatNumber(2.6f, DamageKind.Heal));
            // 0.2 is shown as 1, not 0, and the expected text uses the Unicode minus sign, not an
            // ASCII hyphen.
            Assert.Equal("−1", DamageNumberRules.FormatNumber(0.2f, DamageKind.Crit, true, true));
        }

        [Fact]
        public void A_point_inside_the_crosshair_is_pushed_out()
        {
            // A point at (10, 5) around a centre of (0, 0) lies inside the crosshair zone and is
            // moved out to (40, -40).
            var p = DamageNumberRules.ClampPosition(new DamageNumberRules.ScreenPoint(10, 5), new DamageNumberRules.ScreenPoint(0, 0));
            Assert.Equal(40f, p.X);
            Assert.Equal(-40f, p.Y);
        }
    }

    public class EliteLootRuleTests
    {
        [Fact]
        public void A_day_bonus_stays_under_the_elite_drop_cap_and_the_factor_cap()
        {
            // With the random source fixed at 0 the roll is repeatable, and the scaled day drop
            // comes out at 100.
            Assert.Equal(100, EliteRules.ScaleDayDrop(60, 1, 1f, 20, 1f, () => 0d));
            // The result of 10 is below 8 times 2, as the factor cap in the test name expects.
            Assert.Equal(10f, EliteRules.DropMultiplier(8, 2f, 50));
        }

        [Fact]
        public void World_tiers_raise_the_cap_with_each_boss()
        {
            // On the Custom preset the cap comes out as 3 for these inputs.
            Assert.Equal(3, WorldTierRules.Cap("Custom", 5, true, 3));
            // A positive amount of 10 raises the tier to 4, while an amount of 0 gives no rise at
            // all.
            Assert.Equal(4, WorldTierRules.Rise(true, true, "Custom", 10f, 5, 3, 5));
            Assert.Equal(0, WorldTierRules.Rise(true, true, "Custom", 0f, 5, 3, 5));
        }
    }

    public class MutationRuleTests
    {
        [Fact]
        public void Durations_fill_the_shown_text_and_tamed_creatures_keep_only_working_mutations()
        {
            // The M7 entry's shown text has its interval, duration and percentage filled in.
            Assert.Equal("Every 12 s charges for 2 s with 60% more speed and heavy knockback.", MutationCatalog.Get("M7").ShownText);
            // For a tamed creature, M94 and an unknown id are dropped, while Tough and M1 are kept
            // in their original order.
            Assert.Equal(new[] { "Tough", "M1" }, MutationTargetRules.Active(true, new[] { "Tough", "M94", "M1", "unknown" }));
            // At level 1 no eligible definition requires a lowest level above 1.
            Assert.DoesNotContain(MutationRules.Eligible(1, 1), d => d.LowestLevel > 1);
        }
    }

    public class RoutedGuardTests
    {
        [Fact]
        public void A_guarded_packet_whose_sender_is_not_its_connection_is_dropped()
        {
            // Starting the world sets up the ZNet and ZRoutedRpc instances that the lines below
            // use.
            World.Start();
            var peer = new ZNetPeer(7, "guest");
            ZNet.instance.m_peers.Add(peer);
            var from = new List<long>();
            // The handler records each sender that the guard lets through.
            ZRoutedRpc.instance.Register("MW_CreaturesGift", (long sender) => from.Add(sender));
            // Each packet arrives on peer 7's connection, first claiming sender 9 and then sender
            // 7.
            foreach (long claimed in new[] { 9L, 7L })
            {
                // The method hash must match the registered name, or the packet would not reach
                // the handler at all.
                var data = new ZRoutedRpc.RoutedRPCData { m_senderPeerID = claimed, m_targetPeerID = ZRoutedRpc.Everybody, m_targetZDO = ZDOID.None, m_methodHash = "MW_CreaturesGift".GetStableHashCode() };
                var pkg = new ZPackage();
                data.Serialize(pkg);
                // The package is rewound after writing so that RPC_RoutedRPC reads from the start.
                pkg.SetPos(0);
                ZRoutedRpc.instance.RPC_RoutedRPC(peer.m_rpc, pkg);
            }
            // Only the packet whose claimed sender matches its connection reached the handler.
            Assert.Equal(new[] { 7L }, from);
        }
    }

    public class BossMendingRuleTests
    {
        [Fact]
        public void A_wounded_engaged_boss_heals_over_its_window_and_a_quiet_fight_resets()
        {
            // A default state starts the fight with no uses recorded.
            var state = default(BossMendingState);
            // The first engaged step at 100 heals nothing. The second, at 105, returns 50 within
            // three decimals and counts one use.
            Assert.Equal(0f, BossMendingRules.Step(ref state, 100, 0.4f, 1000f, true));
            Assert.Equal(50f, BossMendingRules.Step(ref state, 105, 0.4f, 1000f, true), 3);
            Assert.Equal(1, state.Uses);
            // Two disengaged steps, at 200 and then 231, reset the use count to zero.
            BossMendingRules.Step(ref state, 200, 0.4f, 1000f, false);
            BossMendingRules.Step(ref state, 231, 0.4f, 1000f, false);
            Assert.Equal(0, state.Uses);
        }
    }

    public class CreatureSignatureRuleTests
    {
        [Fact]
        public void A_warning_tracks_then_commits_and_is_cancelled_when_late_or_lost()
        {
            // The warning starts at 10 and is due at 11.35.
            var frame = new CreatureSignatureFrame { Move = CreatureSignatureMove.JotunSlam, Phase = CreatureSignaturePhase.Tracking, Start = 10, Due = 11.35 };
            // At 10.1 the warning is still tracking, and by 10.5 it has committed.
            Assert.Equal(CreatureSignaturePhase.Tracking, Content.CreatureSignatureRules.Advance(frame, 10.1, true));
            Assert.Equal(CreatureSignaturePhase.Committed, Content.CreatureSignatureRules.Advance(frame, 10.5, true));
            // At 12.0 it is past due and is cancelled.
            Assert.Equal(CreatureSignaturePhase.Cancelled, Content.CreatureSignatureRules.Advance(frame, 12.0, true));
            // With the final flag false, the warning is cancelled even at a time that would
            // otherwise commit.
            Assert.Equal(CreatureSignaturePhase.Cancelled, Content.CreatureSignatureRules.Advance(frame, 10.5, false));
        }
    }

    public class MutationTellRuleTests
    {
        [Fact]
        public void Only_a_fitting_tell_near_its_creature_is_played()
        {
            // The tell sits at X = 1, so a creature at the origin is close enough.
            var trail = new TellRecord { Kind = TellKind.Trail, Id = "M12", X = 1f, Seconds = 2f };
            Assert.True(MutationTellRules.Valid(trail, new[] { "M12" }, 0f, 0f, 0f));
            // A creature 10 units away, or one carrying a different mutation, does not play the
            // tell.
            Assert.False(MutationTellRules.Valid(trail, new[] { "M12" }, 10f, 0f, 0f));
            Assert.False(MutationTellRules.Valid(trail, new[] { "M70" }, 0f, 0f, 0f));
            // The record is mutable. Changing only its kind to Blink makes it unfit for M12.
            trail.Kind = TellKind.Blink;
            Assert.False(MutationTellRules.Valid(trail, new[] { "M12" }, 0f, 0f, 0f));
        }
    }

    public class StarHealthRuleTests
    {
        [Fact]
        public void A_star_baseline_holds_for_its_level_and_the_horde_weakens_the_maximum()
        {
            // A current value of 900, equal to the second argument, gives the baseline of 600. Any
            // other current value, such as 700, is returned as it is.
            Assert.Equal(600f, StarModRules.CurrentBaseline(900f, 900f, 600f, 1.5f));
            Assert.Equal(700f, StarModRules.CurrentBaseline(700f, 900f, 600f, 1.5f));
            // Matching levels, 2 and 2, keep the first value and report true. A level mismatch
            // falls back to 400 and false.
            Assert.Equal((600f, true), StarModRules.SetupBaseline(600f, 400f, 2, 2, true));
            Assert.Equal((400f, false), StarModRules.SetupBaseline(600f, 400f, 2, 3, true));
            // With its final flag false, ConfirmedBaseline gives 0.
            Assert.Equal(0f, StarModRules.ConfirmedBaseline(600f, 2, 2, false));
            // 225 equals 300 × 1.5 / 2, and 50 equals 100 × 100 / 200.
            Assert.Equal(225f, StarModRules.MutationMaximum(300f, 1.5f, 2f));
            Assert.Equal(50f, StarModRules.ScaleCurrentHealth(100f, 200f, 100f));
        }

        [Fact]
        public void A_slowed_attack_clock_is_restored_unless_the_weapon_swung()
        {
            // When the first two times match (5 and 5), the saved time 3 is restored. A differing
            // time of 9 is kept.
            Assert.Equal(3f, HostileSlowRules.AttackRestoreTime(5f, 5f, 3f));
            Assert.Equal(9f, HostileSlowRules.AttackRestoreTime(9f, 5f, 3f));
        }
    }

    public class TendrilerSweepRuleTests
    {
        [Fact]
        public void A_sweep_commits_then_holds_and_releases_its_own_frame_when_due()
        {
            // The committed sweep frame has sequence 4, starts at 10 and is due at 10.95.
            var frame = new CreatureSignatureFrame { Sequence = 4, Phase = CreatureSignaturePhase.Committed, Start = 10, Due = 10.95 };
            // With the final flag false the native sweep runs. With no frame and the flag true, a
            // sweep begins.
            Assert.Equal(TendrilerSweepStep.Native, TendrilerSweepRules.Start(true, frame, 4, 11, false));
            Assert.Equal(TendrilerSweepStep.Begin, TendrilerSweepRules.Start(false, default, 0, 11, true));
            // The sweep holds if it is not yet due at 10.5, or if the frame's sequence is not the
            // one asked about (3).
            Assert.Equal(TendrilerSweepStep.Hold, TendrilerSweepRules.Start(true, frame, 4, 10.5, true));
            Assert.Equal(TendrilerSweepStep.Hold, TendrilerSweepRules.Start(true, frame, 3, 11, true));
            // It releases only when the sequence matches and the time, 11, is past due.
            Assert.Equal(TendrilerSweepStep.Release, TendrilerSweepRules.Start(true, frame, 4, 11, true));
            // Over 10 to 10.9 with 10.4 as the third argument, two pulses are counted.
            Assert.Equal(2, TendrilerSweepRules.Pulses(10, 10.9, 10.4));
        }
    }

    public class LootAndRaidRuleTests
    {
        [Fact]
        public void Trophies_and_runes_keep_their_amount_and_others_scale_within_the_cap()
        {
            // Trophies and runes are recognised by their name prefix and are excluded, while other
            // items such as Coins are not.
            Assert.True(LootRules.Excluded("TrophyBoar"));
            Assert.True(LootRules.Excluded("MW_Rune_Fire"));
            Assert.False(LootRules.Excluded("Coins"));
            // 3 × 2.5 = 7.5 becomes 8. 5000 × 20 would be 100000 but is held at 9990.
            Assert.Equal(8, LootRules.Amount(3, 2.5f));
            Assert.Equal(9990, LootRules.Amount(5000, 20f));
        }

        [Fact]
        public void Raid_elites_stop_at_the_allowance_that_bosses_raise()
        {
            // The allowance is 3 with the flag set and 1 without it, at the same first value of 5.
            Assert.Equal(3, RaidEliteRules.Allowance(5, true));
            Assert.Equal(1, RaidEliteRules.Allowance(5, false));
            Assert.Equal(1, RaidEliteRules.Used(true, "x"));
            var elite = new EliteRules.Elite { Level = 2 };
            // The elite keeps level 2 while none of the allowance of 1 is used. Once it is used
            // up, or with the third flag false, the level drops to 0.
            Assert.Equal(2, RaidEliteRules.Limit(elite, true, true, 0, 1).Level);
            Assert.Equal(0, RaidEliteRules.Limit(elite, true, true, 1, 1).Level);
            Assert.Equal(0, RaidEliteRules.Limit(elite, true, false, 0, 1).Level);
        }
    }

    public class MutationEffectRuleTests
    {
        [Fact]
        public void A_feint_arms_holds_for_its_seconds_and_then_releases()
        {
            // pending and holdFrom persist across the calls below and are carried by ref, so the
            // order of the steps matters.
            bool pending = false;
            float holdFrom = FeintRules.Idle;
            // Arming works while holdFrom is Idle.
            Assert.True(FeintRules.Arm(ref pending, holdFrom));
            // With the fourth flag false the step stays Free. At time 2 with the flag true the
            // hold starts.
            Assert.Equal(FeintStep.Free, FeintRules.Step(ref pending, ref holdFrom, 1f, false, 1.5f, out _));
            Assert.Equal(FeintStep.Started, FeintRules.Step(ref pending, ref holdFrom, 2f, true, 1.5f, out _));
            // A second arm fails because the hold has already started.
            Assert.False(FeintRules.Arm(ref pending, holdFrom));
            // At 3 the hold has lasted 1 second, which is reported through held.
            Assert.Equal(FeintStep.Holding, FeintRules.Step(ref pending, ref holdFrom, 3f, true, 1.5f, out float held));
            Assert.Equal(1f, held);
            // At 3.5 the 1.5-second hold has run out and the feint releases.
            Assert.Equal(FeintStep.Released, FeintRules.Step(ref pending, ref holdFrom, 3.5f, true, 1.5f, out _));
        }

        [Fact]
        public void Every_fourth_counted_strike_pays_and_mud_is_asked_only_by_its_owner_near_the_floor()
        {
            // The flurry counter cycles 0→1→2→3→0, and the count of 3 is the one that pays.
            Assert.Equal(new[] { 1, 2, 3, 0 }, new[] { StrikeCountRules.NextFlurry(0), StrikeCountRules.NextFlurry(1), StrikeCountRules.NextFlurry(2), StrikeCountRules.NextFlurry(3) });
            Assert.True(StrikeCountRules.FlurryPays(3));
            // The request is allowed only when the two ids match. A height of 9 against 10 passes,
            // and 8 against 10 is too far.
            Assert.True(MudboundRules.CanRequest(true, true, 7, 7, true, false, true, 9f, 10f));
            Assert.False(MudboundRules.CanRequest(true, true, 7, 8, true, false, true, 9f, 10f));
            Assert.False(MudboundRules.CanRequest(true, true, 7, 7, true, false, true, 8f, 10f));
        }
    }

    public class EliteRollRuleTests
    {
        [Fact]
        public void The_roll_walks_the_tier_weights_and_the_preset_sets_the_mutation_count()
        {
            // With a first value of 0.1 against 0.2, the roll gives level 0.
            Assert.Equal(0, EliteRules.Roll(0.1f, new[] { 70, 25, 5 }, 0.2f, 0.5f).Level);
            // A draw of 0.96 lands in the last weight bucket of 70 + 25 + 5 and gives level 3,
            // even when the middle weight is 0.
            Assert.Equal(3, EliteRules.Roll(0.5f, new[] { 70, 25, 5 }, 0.2f, 0.96f).Level);
            Assert.Equal(3, EliteRules.Roll(0.5f, new[] { 70, 0, 5 }, 0.2f, 0.96f).Level);
            // Level 3 at 50 gives 2, level 1 at 25 gives 1, and level 8 at 200 gives no more than
            // 8.
            Assert.Equal(2, ElitePresetRules.MutationCount(3, 50));
            Assert.Equal(1, ElitePresetRules.MutationCount(1, 25));
            Assert.Equal(8, ElitePresetRules.MutationCount(8, 200));
        }

        [Fact]
        public void Selection_keeps_its_result_until_the_level_tame_state_or_generation_changes()
        {
            // The same selection instance is reused, so the second call must notice the changed
            // tame flag and not return the earlier result.
            var selection = new MutationSelectionRules();
            string raw = MutationRules.Encode(new[] { "Tough", "M94" });
            Assert.Equal(2, selection.Resolve(raw, 2, false, 1, _ => true).MutationIds.Length);
            // When tamed, only one of the two encoded ids is kept, as with Active above.
            Assert.Single(selection.Resolve(raw, 2, true, 1, _ => true).MutationIds);
        }
    }

    public class MoveClearanceRuleTests
    {
        // Blocks any sweep that climbs; overlaps report one floor contact and one wall.
        private sealed class Ceiling : IMoveSpace
        {
            /// <summary>
            /// Counts calls to Sweep so the test can check how many legs were swept.
            /// </summary>
            public int Sweeps;
            /// <summary>
            /// Any upward direction reports one hit, and level or downward sweeps report none.
            /// </summary>
            public int Sweep(MoveVec bottom, MoveVec top, float radius, MoveVec direction, float distance, bool ground) { Sweeps++; return direction.Y > 0f ? 1 : 0; }
            public int Overlap(MoveVec offset) => 2;
            /// <summary>
            /// Contact 0 points straight up like a floor, and every other index points sideways
            /// like a wall.
            /// </summary>
            public bool Separation(int index, out float up, out float depth) { up = index == 0 ? 1f : 0f; depth = 0.01f; return true; }
        }

        [Fact]
        public void A_move_is_swept_leg_by_leg_and_a_landing_fails_on_anything_but_a_floor()
        {
            var space = new Ceiling();
            // A level move of 3 along X is clear and takes two sweeps.
            Assert.True(MoveClearanceRules.PathClear(space, new MoveVec(0, 0, 0), new MoveVec(0, 2, 0), 0.5f, new MoveVec(3, 0, 0)));
            Assert.Equal(2, space.Sweeps);
            // A target 2 units higher needs a climbing sweep, which the ceiling blocks.
            Assert.False(MoveClearanceRules.PathClear(space, new MoveVec(0, 0, 0), new MoveVec(0, 2, 0), 0.5f, new MoveVec(3, 2, 0)));
            // The overlap reports a wall contact, so the landing fails.
            Assert.False(MoveClearanceRules.LandingClear(space, new MoveVec(3, 0, 0)));
        }
    }

    public class CreatureMoveRuleTests
    {
        [Fact]
        public void The_rimehide_slam_warns_once_then_waits_for_its_due_time()
        {
            // The named slam with no refusal flags warns first. Setting the second flag refuses
            // it, and another attack name falls back to the native attack.
            Assert.Equal(RimehideSlamChoice.Warn, RimehideMoveRules.SlamSelect(false, false, false, RimehideMoveRules.SlamName, true, true, true, true, false, true, false, 10, 5));
            Assert.Equal(RimehideSlamChoice.Refuse, RimehideMoveRules.SlamSelect(false, true, false, RimehideMoveRules.SlamName, true, true, true, true, false, true, false, 10, 5));
            Assert.Equal(RimehideSlamChoice.Native, RimehideMoveRules.SlamSelect(false, false, false, "Bite", true, true, true, true, false, true, false, 10, 5));
            // With the slam due at 10, time 9 waits and 10.2 starts it. By 10.6 it is too late and
            // is cancelled.
            Assert.Equal(RimehideSlamStep.Wait, RimehideMoveRules.SlamDue(false, true, 9, 10));
            Assert.Equal(RimehideSlamStep.Start, RimehideMoveRules.SlamDue(false, true, 10.2, 10));
            Assert.Equal(RimehideSlamStep.Cancel, RimehideMoveRules.SlamDue(false, true, 10.6, 10));
        }

        [Fact]
        public void Every_third_accepted_hit_concusses_unless_cooling_down()
        {
            // The hit count and the time of the last concussion persist by ref across every call.
            int hits = 0;
            float last = -100f;
            Assert.False(AcceptedHitMutationRules.Concussive(ref hits, ref last, 1f, 3, 5f));
            Assert.False(AcceptedHitMutationRules.Concussive(ref hits, ref last, 2f, 3, 5f));
            // The third accepted hit, at time 3, concusses with a threshold of 3 hits.
            Assert.True(AcceptedHitMutationRules.Concussive(ref hits, ref last, 3f, 3, 5f));
            // Two more hits at 4 and the third at 5 fall within the 5-second cooldown from 3. That
            // hit does not concuss, but it still clears the count.
            for (int i = 0; i < 2; i++) AcceptedHitMutationRules.Concussive(ref hits, ref last, 4f, 3, 5f);
            Assert.False(AcceptedHitMutationRules.Concussive(ref hits, ref last, 5f, 3, 5f));
            Assert.Equal(0, hits);
        }

        [Fact]
        public void A_coffer_goes_from_its_reveal_and_into_its_flinch_at_its_full_height()
        {
            // Each case sets one of reveal (0.8) or flinch (0.02) and leaves the other at -1. In
            // both cases the stretch stays near full height.
            foreach (var (reveal, flinch) in new[] { (0.8f, -1f), (-1f, 0.02f) })
                Assert.InRange(Content.CofferMotionRules.Sample(true, 1, 0, reveal, -1, -1, false, flinch, false, Content.CofferMoveRules.LidMove.None, -1, -1, 0, 20).Stretch, 0.9f, 1.1f);
        }
    }

    public class EliteKinRuleTests
    {
        [Fact]
        public void Offspring_inherit_by_chance_within_the_cap_and_growth_keeps_all()
        {
            // The parent is level 5 with five mutations.
            var parent = new EliteRules.Elite { Level = 5, Mutations = new[] { "Tough", "M37", "Fast", "Regen", "M1" } };
            // Growing keeps the parent's level and all five mutations, whatever the random value.
            var grown = EliteTameRules.Lineage(EliteTameRules.KindGrow, parent, 1, false, () => 1f);
            Assert.Equal(5, grown.Level);
            Assert.Equal(5, grown.MutationIds.Length);
            // Inheriting at level 2 with the random value fixed at 0 gives level 2. M37 is left
            // out, and the count matches MutationCount(2, 100).
            var born = EliteTameRules.Lineage(EliteTameRules.KindInherit, parent, 2, true, () => 0f, 100);
            Assert.Equal(2, born.Level);
            Assert.DoesNotContain("M37", born.MutationIds);
            Assert.Equal(ElitePresetRules.MutationCount(2, 100), born.MutationIds.Length);
            // With the fourth flag false, the offspring has level 0.
            Assert.Equal(0, EliteTameRules.Lineage(EliteTameRules.KindInherit, parent, 2, false, () => 0f).Level);
        }

        [Fact]
        public void A_gift_is_relayed_only_for_a_dead_wild_elite_that_carried_it_near_its_killer()
        {
            var ids = new[] { "M78" };
            // Relay is allowed at a distance of 400 when the fourth value is 0 and the creature
            // carries M78.
            Assert.True(GiftDeliveryRules.MayRelay(true, true, false, 0f, true, ids, "M78", true, 400f));
            // A fourth value of 5, a distance of 20000, or a mutation the creature lacks each
            // blocks the relay.
            Assert.False(GiftDeliveryRules.MayRelay(true, true, false, 5f, true, ids, "M78", true, 400f));
            Assert.False(GiftDeliveryRules.MayRelay(true, true, false, 0f, true, ids, "M78", true, 20000f));
            Assert.False(GiftDeliveryRules.MayRelay(true, true, false, 0f, true, ids, "M103", true, 400f));
            // Accept requires the first two ids to match.
            Assert.True(GiftDeliveryRules.Accept(1, 1, true, true, "M78"));
            Assert.False(GiftDeliveryRules.Accept(2, 1, true, true, "M78"));
        }
    }

    public class CompendiumAndPlateRuleTests
    {
        [Fact]
        public void Kills_are_saved_in_the_player_data_and_read_back_per_rank_and_mutation()
        {
            var data = new Dictionary<string, string>();
            // A sighting is recorded only the first time for a creature, and a repeat returns
            // false.
            Assert.True(CompendiumRules.RecordSighting(data, "Boar", 3));
            Assert.False(CompendiumRules.RecordSighting(data, "Boar", 5));
            // The level-12 kill lists a blank id beside Tough. The level-0 kill lists Tough alone.
            CompendiumRules.RecordKill(data, "Boar", 12, new[] { "Tough", " " }, 4);
            CompendiumRules.RecordKill(data, "Boar", 0, new[] { "Tough" }, 6);
            CreatureRecord record = CompendiumRules.Load(data, "Boar");
            // Both kills count, but only the level-12 one is an elite kill, and it is tallied
            // under Levels[7].
            Assert.Equal(2, record.Kills);
            Assert.Equal(1, record.EliteKills);
            Assert.Equal(1, record.Levels[7]);
            // Tough is counted once, not twice, although both kills list it.
            Assert.Equal(1, record.Mutations["Tough"]);
            // FirstDay keeps 4 from the first kill rather than the later day 6.
            Assert.Equal(4, record.FirstDay);
            Assert.True(CompendiumRules.IsDiscovered(data, "Boar"));
            // Clear removes the stored data, so the creature is no longer discovered.
            CompendiumRules.Clear(data);
            Assert.False(CompendiumRules.IsDiscovered(data, "Boar"));
        }

        [Fact]
        public void Plate_mutations_skip_blank_ids_and_cut_at_whole_names()
        {
            // Blank ids are skipped and the names are joined with " · ".
            Assert.Equal("Tough · Fast", NameplateRules.FormatMutations(new[] { "Tough", "", "Fast" }));
            // With a limit of 9, "Tough · …" fits exactly. With 8, the separator is dropped and
            // the ellipsis sits right after the name.
            Assert.Equal("Tough · …", NameplateRules.FormatMutations(new[] { "Tough", "Fast", "Regen" }, 9));
            Assert.Equal("Tough…", NameplateRules.FormatMutations(new[] { "Tough", "Fast", "Regen" }, 8));
            // 12.2 is rounded up to 13.
            Assert.Equal("13 / 40", NameplateRules.BossHp(12.2f, 40f));
        }
    }
}
