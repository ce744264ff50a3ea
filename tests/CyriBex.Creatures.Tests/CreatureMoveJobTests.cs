/*
 * Checks the moves of the new creatures. Each job spawns a creature by the player, or wakes one
 * from a crypt chest, then advances the engine in fixed ticks. The moves are then read from the
 * player's health, the creature's ZDO values and its drops. Each job sets elite_preset to Off only
 * while the creature is created, so no elite roll alters it. The preset is back at Normal before
 * the asserts.
 */
using System.Linq;
using UnityEngine;
using Xunit;

namespace CyriBex.Creatures.Tests
{
    // The new creatures' moves, played in the example's world with the plug-in started as BepInEx starts it.
    public class CreatureMoveJobTests : WorldTests
    {
        [Fact]
        public void A_crypt_chest_opened_wakes_as_a_coffer_that_bites_and_drops_the_chests_loot()
        {
            JobTests.Set("elite_preset", "Off");
            // One coin stack goes into the crypt chest, with its drop prefab set, so the coffer's
            // loot can be counted as one Coins drop when it dies.
            var chest = World.Crypt.GetComponentInChildren<Container>();
            var coins = ZNetScene.instance.GetPrefab("Coins");
            chest.GetInventory().AddItem(coins.GetComponent<ItemDrop>().m_itemData.Clone());
            chest.GetInventory().GetAllItems()[0].m_dropPrefab = coins;
            Vector3 home = World.Player.transform.position;
            // The player is put one unit in front of the chest, where the waking coffer can reach
            // it.
            World.Player.transform.position = chest.transform.position + chest.transform.forward;
            // At 100 of 100 health, any bite shows as health below 100.
            World.Player.SetMaxHealth(100f);
            World.Player.SetHealth(100f);
            chest.Interact(World.Player, false, false);
            // Ten 0.1 second ticks, one second in all, for the coffer to wake and bite.
            for (int i = 0; i < 10; i++) EngineLoop.Tick(0.1f);
            float health = World.Player.GetHealth();
            World.Player.SetMaxHealth(World.Player.m_health);
            World.Player.transform.position = home;
            JobTests.Set("elite_preset", "Normal");
            Character coffer = Character.GetAllCharacters().Single(c => c.m_name == "Coffer Lurker");
            Assert.True(health < 100f);
            int before = Object.FindObjectsOfType<ItemDrop>().Count(d => d.m_itemData.m_shared.m_name == "Coins");
            World.Hit(coffer, 100000f, "slash");
            // Exactly one more Coins drop: the chest's single stack.
            Assert.Equal(before + 1, Object.FindObjectsOfType<ItemDrop>().Count(d => d.m_itemData.m_shared.m_name == "Coins"));
        }

        [Fact]
        public void A_rimehide_jotuns_slam_warns_then_lands_on_a_player_inside_its_ring()
        {
            JobTests.Set("elite_preset", "Off");
            // Two units from the player, well inside the ring of the slam.
            var jotun = Object.Instantiate(CyriBex.Core.RuntimePrefabs.Get("MW_RimehideJotun"), World.Player.transform.position + new Vector3(2f, 0f, 0f), Quaternion.identity).GetComponent<Character>();
            JobTests.Set("elite_preset", "Normal");
            for (int i = 0; i < 30; i++) EngineLoop.Tick(0.1f);
            // A non-zero slam wave value in the jotun's ZDO shows the warning was raised. The lost
            // health shows the slam landed.
            Assert.NotEqual(0L, jotun.m_nview.GetZDO().GetLong("cyribex.rimehide.slam.wave".GetStableHashCode(), 0L));
            Assert.True(World.Player.GetHealth() < 1000f);
        }

        [Fact]
        public void A_crypt_headsman_throws_its_axe_at_a_player_at_range()
        {
            JobTests.Set("elite_preset", "Off");
            // Eight units away, so the headsman starts at range.
            var headsman = Object.Instantiate(ZNetScene.instance.GetPrefab("MW_CryptHeadsman"), World.Player.transform.position + new Vector3(8f, 0f, 0f), Quaternion.identity).GetComponent<Character>();
            JobTests.Set("elite_preset", "Normal");
            for (int i = 0; i < 16; i++) EngineLoop.Tick(0.1f);
            Assert.True(World.Player.GetHealth() < 1000f);
            // Still more than four units apart after 1.6 seconds, so the wound came from the
            // thrown axe and not from a close blow.
            Assert.True(Vector3.Distance(headsman.transform.position, World.Player.transform.position) > 4f);
        }

        [Fact]
        public void A_rimehide_jotuns_frost_plates_soften_a_blow()
        {
            JobTests.Set("elite_preset", "Off");
            var jotun = Object.Instantiate(CyriBex.Core.RuntimePrefabs.Get("MW_RimehideJotun"), World.Player.transform.position + new Vector3(10f, 0f, 0f), Quaternion.identity).GetComponent<Character>();
            EngineLoop.Tick(0.1f);
            JobTests.Set("elite_preset", "Normal");
            float full = jotun.GetHealth();
            World.Hit(jotun, 100f, "slash");
            float health = jotun.GetHealth();
            // A 100 slash must cost exactly 40, so the plates take 60 of it.
            Assert.Equal(full - 40f, health);
        }
    }
}
