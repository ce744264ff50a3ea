/*
 * Exercises the boss features end to end against Eikthyr. Summon starts the world, uses Eikthyr's
 * altar for the player, ticks the engine once and returns the boss. Each job then strikes the boss
 * through World.Hit. Jobs switch creature settings through JobTests.Set before summoning. Where
 * they restore them, they do so after acting and before asserting, so a failed assert cannot leave
 * a changed setting behind.
 */
using System.Linq;
using CyriBex.UI;
using UnityEngine;
using Xunit;

namespace CyriBex.Creatures.Tests
{
    // The boss jobs, played in the example's world: a boss summoned at Eikthyr's altar, hit and killed by the player.
    public class BossJobTests : WorldTests
    {
        static Character Summon()
        {
            World.Start();
            World.Altars["Eikthyr"].Interact(World.Player, false, false);
            EngineLoop.Tick(0.1f);
            // Last takes the newest Eikthyr, so one left from an earlier summon is passed over;
            // Last throws if no boss appeared.
            return Character.GetAllCharacters().Last(c => c.m_name == "Eikthyr");
        }

        [Fact]
        public void A_shielded_boss_takes_no_harm_from_a_hit_its_shield_holds()
        {
            // Switches every boss aspect off except Shielded, so the summoned boss can roll only
            // that one.
            foreach (string id in BossAspectRules.Available) JobTests.Set("boss_aspect_" + id.ToLowerInvariant(), id == "Shielded");
            Character boss = Summon();
            World.Hit(boss, 100f, "slash");
            foreach (string id in BossAspectRules.Available) JobTests.Set("boss_aspect_" + id.ToLowerInvariant(), true);
            Assert.Equal("Shielded", BossAspects.Names(boss));
            // Health still at its maximum shows the shield held the whole 100 hit.
            Assert.Equal(boss.GetMaxHealth(), boss.GetHealth());
            // A hit far above its health ends the boss after the checks.
            World.Hit(boss, 100000f, "slash");
        }

        [Fact]
        public void The_damage_board_opens_with_the_ranking_when_the_boss_dies_and_escape_closes_it()
        {
            JobTests.Set("boss_aspects", false);
            JobTests.Set("boss_damage_board", true);
            Character boss = Summon();
            float health = boss.GetMaxHealth();
            World.Hit(boss, 100f, "slash");
            World.Hit(boss, 100000f, "slash");
            // Six half-second ticks, three seconds in all, give the board time to open after the
            // death.
            for (int i = 0; i < 6; i++) EngineLoop.Tick(0.5f);
            KitPanel board = Object.FindObjectsOfType<KitPanel>().Single(p => p.Title == "Boss damage");
            var texts = board.GetComponentsInChildren<TMPro.TextMeshProUGUI>(true).Select(t => t.text).ToList();
            // The three texts from "Player" on are the name, the damage with no decimals, and "0".
            // The damage equals max health, not the 100100 dealt, so damage past the boss's health
            // is not counted.
            Assert.Equal(new[] { "Player", health.ToString("0", System.Globalization.CultureInfo.InvariantCulture), "0" }, texts.SkipWhile(t => t != "Player").Take(3));
            // Escape is held by adding it to ZInput's pressed-key set for one tick, then taken out
            // again.
            ZInput.s_keysDown.Add(KeyCode.Escape);
            EngineLoop.Tick(0.1f);
            ZInput.s_keysDown.Remove(KeyCode.Escape);
            JobTests.Set("boss_damage_board", false);
            JobTests.Set("boss_aspects", true);
            Assert.DoesNotContain(Object.FindObjectsOfType<KitPanel>(), p => p.Title == "Boss damage");
        }

        [Fact]
        public void A_trader_greets_with_the_hint_for_the_first_boss_not_yet_defeated()
        {
            World.Start();
            // With only defeated_eikthyr set, Eikthyr is the only boss beaten, so the hint must
            // name the next one.
            ZoneSystem.instance.m_globalKeys.Clear();
            ZoneSystem.instance.SetGlobalKey("defeated_eikthyr");
            var trader = new GameObject("Haldor").AddComponent<Trader>();
            EngineLoop.Tick(0.1f);
            Object.Destroy(trader.gameObject);
            ZoneSystem.instance.m_globalKeys.Clear();
            // The greeting's last line must be the Black Forest hint.
            Assert.EndsWith("\nBlack Forest — ancient seeds.", trader.m_lastSaid);
        }

        [Fact]
        public void Every_player_near_a_dying_boss_gets_a_full_set_of_its_drops()
        {
            JobTests.Set("boss_aspects", false);
            // Peers 2 and 3 each get a Player ZDO at the player's position, so three players stand
            // near the boss.
            var friends = new[] { 2L, 3L }.Select(id => new ZNetPeer(id, "Friend" + id) { m_characterID = ZDOMan.instance.CreateNewZDO(World.Player.transform.position, "Player".GetStableHashCode()).m_uid }).ToList();
            ZNet.instance.m_peers.AddRange(friends);
            Character boss = Summon();
            var before = Object.FindObjectsOfType<ItemDrop>().ToList();
            World.Hit(boss, 100000f, "slash");
            // The peers and their ZDOs are removed before the assert, so a failure leaves none of
            // them behind.
            foreach (ZNetPeer friend in friends) { ZNet.instance.m_peers.Remove(friend); ZDOMan.instance.DestroyZDO(ZDOMan.instance.GetZDO(friend.m_characterID)); }
            JobTests.Set("boss_aspects", true);
            // One set holds one or two trophies; three players get three sets.
            Assert.True(Object.FindObjectsOfType<ItemDrop>().Except(before).Count(d => Utils.GetPrefabName(d.gameObject) == "TrophyEikthyr") >= 3);
        }
    }
}
