/*
 * Checks drops, defined creatures and raids. Dropped kills a creature with one large hit and
 * counts the new drops of one prefab, leaving out those present before. SkeletonRaid registers a
 * skeleton raid with elites at 100 percent and starts it at the player. It records the running
 * event's spawn rows as name:prefab and the new characters flagged as event creatures. It then
 * ends the event and removes the raid, the spawner and the preset change. Jobs that depend on boss
 * keys change the global keys around a raid and put them back after.
 */
using System.Collections.Generic;
using System.Linq;
using Xunit;

namespace CyriBex.Creatures.Tests
{
    // The loot, creature and raid jobs, played in the example's world with the plug-in started.
    public class LootJobTests : WorldTests
    {
        static int Dropped(Character creature, string item)
        {
            // Drops already lying in the world before the kill are kept in a set, so they are not
            // counted.
            var before = new HashSet<ItemDrop>(UnityEngine.Object.FindObjectsOfType<ItemDrop>());
            World.Hit(creature, 100000f, "slash");
            return UnityEngine.Object.FindObjectsOfType<ItemDrop>().Count(d => !before.Contains(d) && Utils.GetPrefabName(d.gameObject) == item);
        }

        [Fact]
        public void An_elite_drops_more_than_its_table_by_its_elite_level()
        {
            JobTests.Set("elite_preset", "Custom");
            JobTests.Set("elite_chance", 100f);
            var resin = ZNetScene.instance.GetPrefab("Greydwarf").GetComponent<CharacterDrop>().m_drops[0];
            // The Greydwarf prefab's first drop gets a minimum of 2, so more than 2 shows the
            // elite's extra; it is set back to 1 after the kill.
            resin.m_amountMin = 2;
            Character elite = World.Spawn("Greydwarf", 1);
            // Clears the elite's mutations, so the count depends on its elite level alone.
            elite.m_nview.GetZDO().Set("cyribex.elite_mutations".GetStableHashCode(), "");
            bool isElite = Elites.Of(elite).Is;
            int dropped = Dropped(elite, "Resin");
            resin.m_amountMin = 1;
            JobTests.Set("elite_preset", "Normal");
            Assert.True(isElite);
            Assert.True(dropped > 2);
        }

        [Fact]
        public void A_defined_creature_is_built_from_its_donor_and_spawns_under_its_own_name_and_weapon()
        {
            World.Start();
            var knifer = (Humanoid)World.Spawn("MW_OssuaryKnifer", 1);
            // The weapon must be among the default items and be the very prefab ObjectDB holds
            // under that name.
            bool armed = knifer.m_defaultItems.Any(item => item.name == "MW_AtkOssuaryKnifer" && ObjectDB.instance.GetItemPrefab(item.name) == item);
            Assert.Equal("Ossuary Knifer", knifer.m_name);
            Assert.True(armed);
        }

        [Fact]
        public void A_defined_creature_with_spawn_rows_joins_the_spawn_lists_of_each_spawn_system()
        {
            World.Start();
            var spawner = new UnityEngine.GameObject("spawner");
            spawner.AddComponent<ZNetView>();
            var system = spawner.AddComponent<SpawnSystem>();
            // Five seconds of ticks let the new spawn system build its lists.
            UnityEngine.EngineLoop.Tick(5f);
            var row = system.m_spawnLists.SelectMany(list => list.m_spawners).FirstOrDefault(r => r.m_name == "MW_AbyssalTendriler");
            UnityEngine.Object.Destroy(spawner);
            // The row must exist, be enabled and point at the registered prefab.
            Assert.True(row != null && row.m_enabled && row.m_prefab == ZNetScene.instance.GetPrefab("MW_AbyssalTendriler"));
        }

        // A raid of skeletons around the player, every creature it spawns rolled as an elite; gives the raid's spawn rows and the creatures it spawned.
        static List<Character> SkeletonRaid(int size, out List<string> rows)
        {
            JobTests.Set("elite_preset", "Custom");
            JobTests.Set("elite_chance", 100f);
            var spawner = new UnityEngine.GameObject("spawner");
            spawner.AddComponent<ZNetView>();
            spawner.AddComponent<SpawnSystem>();
            var raid = new RandomEvent { m_name = "skeletons" };
            // Group size and the spawn cap both equal size, with a spawn distance of 0, so one
            // group of size skeletons is asked for at the player.
            raid.m_spawn.Add(new SpawnSystem.SpawnData { m_name = "Skeleton", m_prefab = ZNetScene.instance.GetPrefab("Skeleton"), m_maxSpawned = size, m_groupSizeMin = size, m_groupSizeMax = size, m_spawnDistance = 0f });
            RandEventSystem.instance.m_events.Add(raid);
            var before = Character.GetAllCharacters().ToList();
            RandEventSystem.instance.StartRandomEvent("skeletons", World.Player.transform.position);
            // Reads the rows of the running event, which include any the mod added to the raid.
            rows = RandEventSystem.instance.m_randomEvent.m_spawn.Select(r => r.m_name + ":" + r.m_prefab.name).ToList();
            // Only characters that are new since the start and flagged as event creatures count as
            // raiders.
            var raiders = Character.GetAllCharacters().Except(before).Where(c => c.m_nview.GetZDO().GetBool(ZDOVars.s_eventCreature, false)).ToList();
            // Ends the event before the raid entry is removed from the list.
            RandEventSystem.instance.SetRandomEvent(null, UnityEngine.Vector3.zero);
            RandEventSystem.instance.m_events.Remove(raid);
            UnityEngine.Object.Destroy(spawner);
            JobTests.Set("elite_preset", "Normal");
            return raiders;
        }

        [Fact]
        public void A_skeleton_raid_takes_the_ossuary_fighters_into_its_roster_and_makes_no_elites_before_the_biomes_boss_falls()
        {
            World.Start();
            // Remove reports whether the key was there, so it is put back only in that case.
            bool defeated = ZoneSystem.instance.m_globalKeys.Remove("defeated_eikthyr");
            var raiders = SkeletonRaid(4, out var rows);
            if (defeated) ZoneSystem.instance.m_globalKeys.Add("defeated_eikthyr");
            // The knifer joins under the row name MW_RaidKin_ followed by its prefab.
            Assert.Contains("MW_RaidKin_MW_OssuaryKnifer:MW_OssuaryKnifer", rows);
            Assert.Equal(4, raiders.Count);
            Assert.DoesNotContain(raiders, c => Elites.Of(c).Is);
        }

        [Fact]
        public void After_the_biomes_boss_falls_each_raid_makes_elites_up_to_its_allowance()
        {
            World.Start();
            var keys = new HashSet<string>(ZoneSystem.instance.m_globalKeys);
            // Adds two boss keys; IntersectWith with the saved set later removes whatever was
            // added.
            ZoneSystem.instance.m_globalKeys.UnionWith(new[] { "defeated_eikthyr", "defeated_gdking" });
            // The allowance comes from the defeated bosses and the HarderRaids setting; each
            // six-skeleton raid must make exactly that many elites.
            int allowance = RaidEliteRules.Allowance(Elites.DefeatedBosses(), Elites.HarderRaids);
            int first = SkeletonRaid(6, out _).Count(c => Elites.Of(c).Is);
            // Clears the first raid's creatures, so the second raid starts without them and must
            // reach the allowance again.
            ClearCreatures();
            int second = SkeletonRaid(6, out _).Count(c => Elites.Of(c).Is);
            ZoneSystem.instance.m_globalKeys.IntersectWith(keys);
            Assert.Equal(allowance, first);
            Assert.Equal(allowance, second);
        }
    }
}
