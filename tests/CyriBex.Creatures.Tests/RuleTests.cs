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
            var defeated = new HashSet<string> { "defeated_eikthyr" };
            Assert.Equal("defeated_gdking", BossOrderRules.RequiredBoss(true, "defeated_bonemass", defeated.Contains));
            Assert.Null(BossOrderRules.RequiredBoss(true, "defeated_gdking", defeated.Contains));
            Assert.Null(BossOrderRules.RequiredBoss(true, "defeated_eikthyr", _ => false));
            Assert.Null(BossOrderRules.RequiredBoss(false, "defeated_bonemass", _ => false));
        }

        [Fact]
        public void The_frozen_king_maps_to_its_last_phase()
        {
            Assert.Equal("defeated_fader", BossOrderRules.RequiredBoss(true, "defeated_frozenking", _ => false));
        }
    }

    public class BossDamageRuleTests
    {
        [Fact]
        public void Only_the_owners_finite_player_damage_to_a_boss_counts()
        {
            Assert.True(BossDamageRules.Accept(5, 5, true, false, true, 10f));
            Assert.False(BossDamageRules.Accept(5, 6, true, false, true, 10f));
            Assert.False(BossDamageRules.Accept(0, 0, true, false, true, 10f));
            Assert.False(BossDamageRules.Accept(5, 5, true, false, true, float.NaN));
            Assert.Equal(50f, BossDamageRules.Loss(50f, -20f));
            Assert.Equal(0f, BossDamageRules.Loss(30f, 40f));
        }
    }

    public class StarModRuleTests
    {
        [Fact]
        public void Stands_aside_only_for_a_known_star_add_on_that_is_not_its_own()
        {
            Assert.True(StarModRules.Detected(new[] { "someone.StarLevelSystem" }));
            Assert.False(StarModRules.Detected(new[] { "miteren.cyribex.starlevelsystem" }));
            Assert.Equal(0, StarModRules.ShownLevel(3, StarModRules.StandsDown(true, true)));
            Assert.Equal(3, StarModRules.ShownLevel(3, StarModRules.StandsDown(false, true)));
        }
    }

    public class DamageNumberRuleTests
    {
        [Fact]
        public void Tone_and_text_follow_the_kind()
        {
            Assert.Equal(DamageTone.Good, DamageNumberRules.GetTone(DamageKind.Heal, true));
            Assert.Equal(DamageTone.Taken, DamageNumberRules.GetTone(DamageKind.Crit, true));
            Assert.Equal(DamageTone.Crit, DamageNumberRules.GetTone(DamageKind.Crit));
            Assert.Equal("fire", DamageNumberRules.GetGlyph(DamageKind.Fire));
            Assert.Null(DamageNumberRules.GetGlyph(DamageKind.Normal));
            Assert.Equal("+3", DamageNumberRules.FormatNumber(2.6f, DamageKind.Heal));
            Assert.Equal("−1", DamageNumberRules.FormatNumber(0.2f, DamageKind.Crit, true, true));
        }

        [Fact]
        public void A_point_inside_the_crosshair_is_pushed_out()
        {
            var p = DamageNumberRules.ClampPosition(new DamageNumberRules.ScreenPoint(10, 5), new DamageNumberRules.ScreenPoint(0, 0));
            Assert.Equal(40f, p.X);
            Assert.Equal(-40f, p.Y);
        }
    }
}
