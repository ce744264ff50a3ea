using System.Collections.Generic;
using System.Linq;
using Xunit;

namespace CyriBex.Creatures.Tests
{
    // The loot, creature and raid jobs, played in the example's world with the plug-in started.
    public class LootJobTests
    {
        static int Dropped(Character creature, string item)
        {
            var before = new HashSet<ItemDrop>(UnityEngine.Object.FindObjectsOfType<ItemDrop>());
            World.Hit(creature, 100000f, "slash");
            return UnityEngine.Object.FindObjectsOfType<ItemDrop>().Count(d => !before.Contains(d) && Utils.GetPrefabName(d.gameObject) == item);
        }

        [Fact]
        public void A_creature_drops_more_with_each_star_as_the_loot_rules_keep_its_table()
        {
            JobTests.Set("elite_preset", "Off");
            var resin = ZNetScene.instance.GetPrefab("Greydwarf").GetComponent<CharacterDrop>().m_drops[0];
            resin.m_amountMin = 2;
            int dropped = Dropped(World.Spawn("Greydwarf", 3), "Resin");
            resin.m_amountMin = 1;
            JobTests.Set("elite_preset", "Normal");
            Assert.Equal(8, dropped);
        }

        [Fact]
        public void A_defined_creature_is_built_from_its_donor_and_spawns_under_its_own_name_and_weapon()
        {
            World.Start();
            var knifer = (Humanoid)World.Spawn("MW_OssuaryKnifer", 1);
            bool armed = knifer.m_defaultItems.Any(item => item.name == "MW_AtkOssuaryKnifer" && ObjectDB.instance.GetItemPrefab(item.name) == item);
            ZNetScene.instance.Destroy(knifer.gameObject);
            Assert.Equal("Ossuary Knifer", knifer.m_name);
            Assert.True(armed);
        }
    }
}
