/*
 * Holds the shared setup for the job classes and the core elite, boss and creature jobs.
 * WorldTests does its work in the constructor, and xUnit makes a new instance for each test. So
 * each job starts in a started world, with all non-player characters removed and the player at
 * 1000 of 1000 health. JobTests.Set writes a value into the creatures section of the started
 * world's config; every job switches features through it. Elite makes a guaranteed elite, then
 * replaces its rolled mutations in its ZDO with the given ones.
 */
using System.Collections.Generic;
using System.Linq;
using CyriBex.Core;
using Xunit;

namespace CyriBex.Creatures.Tests
{
    // Each job starts in a calm world: the plug-in started, no creature left from another job, the player sturdy enough
    // that the creatures' blows during a job don't end it, at full health.
    public abstract class WorldTests
    {
        protected WorldTests()
        {
            World.Start();
            ClearCreatures();
            World.Player.SetMaxHealth(1000f);
            World.Player.SetHealth(1000f);
        }

        internal static void ClearCreatures()
        {
            // ToList copies the characters before any is destroyed, so the loop does not walk a
            // collection the destroying may change.
            foreach (Character creature in Character.GetAllCharacters().Where(c => !c.IsPlayer()).ToList()) ZNetScene.instance.Destroy(creature.gameObject);
        }
    }

    // The jobs, played in the example's world with the plug-in started as BepInEx starts it.
    public class JobTests : WorldTests
    {
        /// <summary>
        /// Callers pass a value of the entry's own type: a string for elite_preset, a float for
        /// elite_chance, a bool for the switches.
        /// </summary>
        internal static void Set(string key, object value) => World.Start().Config["creatures", key].BoxedValue = value;

        // An elite of this creature and level that carries just these mutations.
        internal static Character Elite(string creature, int level, params string[] mutations)
        {
            // A Custom preset with a chance of 100 makes the spawn an elite. The preset is back at
            // Normal before the mutations are overwritten.
            Set("elite_preset", "Custom");
            Set("elite_chance", 100f);
            Character elite = World.Spawn(creature, level);
            Set("elite_preset", "Normal");
            // Overwrites the rolled mutations in the ZDO with just the given ids, as encoded by
            // MutationRules.Encode.
            elite.m_nview.GetZDO().Set("cyribex.elite_mutations".GetStableHashCode(), MutationRules.Encode(mutations));
            return elite;
        }

        [Fact]
        public void A_boss_is_refused_at_its_altar_until_the_boss_before_it_falls()
        {
            // Aspects are off so the bosses here spawn plain.
            Set("boss_aspects", false);
            // With no global keys, no boss counts as defeated, so the gd_king altar must refuse.
            ZoneSystem.instance.m_globalKeys.Clear();
            World.Altars["gd_king"].Interact(World.Player, false, false);
            UnityEngine.EngineLoop.Tick(0.1f);
            Assert.DoesNotContain(Character.GetAllCharacters(), c => c.m_name == "gd_king");
            World.Altars["Eikthyr"].Interact(World.Player, false, false);
            UnityEngine.EngineLoop.Tick(0.1f);
            // Once Eikthyr falls, the same altar interaction must summon gd_king.
            World.Hit(Character.GetAllCharacters().First(c => c.m_name == "Eikthyr"), 100000f, "slash");
            World.Altars["gd_king"].Interact(World.Player, false, false);
            UnityEngine.EngineLoop.Tick(0.1f);
            Assert.Contains(Character.GetAllCharacters(), c => c.m_name == "gd_king");
            Set("boss_aspects", true);
        }

        [Fact]
        public void With_a_certain_chance_a_spawned_creature_is_an_elite_with_mutations_and_more_health()
        {
            Set("elite_preset", "Custom");
            Set("elite_chance", 100f);
            Character creature = World.Spawn("Greydwarf", 1);
            EliteRules.Elite elite = Elites.Of(creature);
            Assert.True(elite.Is);
            Assert.NotEmpty(elite.MutationIds);
            // At level 1, max health above 40 is the job's sign of the health bonus.
            Assert.True(creature.GetMaxHealth() > 40f);
            Set("elite_preset", "Normal");
        }

        [Fact]
        public void An_elite_spawned_above_the_first_star_starts_at_full_health()
        {
            Set("elite_preset", "Custom");
            Set("elite_chance", 100f);
            // At level 3, current health must still equal max after the elite's changes.
            Character creature = World.Spawn("Skeleton", 3);
            Set("elite_preset", "Normal");
            Assert.True(Elites.Of(creature).Is);
            Assert.Equal(creature.GetMaxHealth(), creature.GetHealth());
        }

        [Fact]
        public void A_creature_rule_row_sets_the_health_of_its_creature()
        {
            Set("elite_preset", "Off");
            var table = (BulkTable<CreatureRow>)BulkTables.Tables["creatures/rules"];
            // One row gives Boar a health of 200 and the spawned boar's max is 20. After an empty
            // table is loaded, a new boar is back to 10.
            table.Load(new[] { new Dictionary<string, object> { { "creature", "Boar" }, { "health", 200.0 } } });
            Assert.Equal(20f, World.Spawn("Boar", 1).GetMaxHealth());
            table.Load(new Dictionary<string, object>[0]);
            Assert.Equal(10f, World.Spawn("Boar", 1).GetMaxHealth());
            Set("elite_preset", "Normal");
        }

        [Fact]
        public void The_day_bonus_grows_with_the_days_passed()
        {
            World.Start();
            Set("day_difficulty", true);
            int before = DayScale.Bonus;
            // Ticks twenty day lengths at once, so the count of days passed rises.
            UnityEngine.EngineLoop.Tick(EnvMan.instance.m_dayLengthSec * 20f);
            Assert.True(DayScale.Bonus > before);
            Set("day_difficulty", false);
        }

        [Fact]
        public void Each_boss_key_raises_the_world_tier_and_its_elite_level_cap()
        {
            // Turns the tier feature on and clears the keys, so the starting max level has no boss
            // behind it.
            Set("elite_world_tiers", true);
            ZoneSystem.instance.m_globalKeys.Clear();
            int before = Elites.CurrentPlan().MaxLevel;
            // Keys are set and later removed through the routed RPCs the game itself uses. All
            // keys must raise the max level, and removing them must bring it back to the start.
            foreach (string key in ElitePresetRules.BossKeys) ZRoutedRpc.instance.InvokeRoutedRPC("SetGlobalKey", key);
            Assert.True(Elites.CurrentPlan().MaxLevel > before);
            foreach (string key in ElitePresetRules.BossKeys) ZRoutedRpc.instance.InvokeRoutedRPC("RemoveGlobalKey", key);
            Assert.Equal(before, Elites.CurrentPlan().MaxLevel);
        }

        [Fact]
        public void An_elites_plate_shows_its_mutations()
        {
            Set("elite_preset", "Custom");
            Set("elite_chance", 100f);
            Character creature = World.Spawn("Greydwarf", 1);
            UnityEngine.EngineLoop.Tick(0.5f);
            Set("elite_preset", "Normal");
            // Reads every text on the creature's enemy HUD, hidden ones included.
            var texts = EnemyHud.instance.m_huds[creature].m_gui.GetComponentsInChildren<TMPro.TextMeshProUGUI>(true).Select(t => t.text).ToList();
            // The veiled mutation is skipped, since its name is not looked for on the plate.
            string first = Elites.Of(creature).MutationIds.First(id => id != NameplateRules.VeiledMutationId);
            Assert.Contains(texts, t => t.Contains(NameplateRules.MutationName(first)));
        }

        [Fact]
        public void A_thorned_elite_sends_part_of_a_melee_blow_back_at_its_attacker()
        {
            Character creature = Elite("Greydwarf", 1, MutationRules.IdThorned);
            World.Player.SetMaxHealth(1000f);
            World.Player.SetHealth(1000f);
            float before = World.Player.GetHealth();
            // A 20 slash from the player is the melee blow; any loss of the player's health is the
            // part sent back.
            World.Hit(creature, 20f, "slash");
            Assert.True(World.Player.GetHealth() < before);
        }

        [Fact]
        public void A_hardy_elite_shakes_off_burning_before_its_time_is_up()
        {
            Character creature = Elite("Greydwarf", 1, MutationRules.IdHardy);
            // Burning is added and fed 10 fire damage; m_ttl read right after is the time it would
            // last.
            var burning = (SE_Burning)creature.GetSEMan().AddStatusEffect(SEMan.s_statusEffectBurning);
            burning.AddFireDamage(10f);
            float time = burning.m_ttl;
            // Ticks 0.1 seconds until three quarters of that time has passed, about 3.75 seconds
            // for a 5 second burn; burning must be gone by then.
            for (float passed = 0f; passed < time * 0.75f; passed += 0.1f) UnityEngine.EngineLoop.Tick(0.1f);
            Assert.False(creature.GetSEMan().HaveStatusEffect(SEMan.s_statusEffectBurning));
        }

        [Fact]
        public void A_tamed_elite_stays_an_elite_and_passes_it_to_its_offspring_but_one_tamed_otherwise_loses_it()
        {
            Set("elite_preset", "Custom");
            Set("elite_chance", 100f);
            // Both boars spawn as elites. The preset then goes Off, so the offspring's elite
            // status can only come from its parent.
            Character tamed = World.Spawn("Boar", 1), ordered = World.Spawn("Boar", 1);
            Set("elite_preset", "Off");
            // Tame() is the game's own taming and keeps the elite status. SetTamed(true) alone is
            // taming by order, which loses it.
            tamed.GetComponent<Tameable>().Tame();
            ordered.SetTamed(true);
            Assert.True(Elites.Of(tamed).Is);
            Assert.False(Elites.Of(ordered).Is);
            ordered.SetTamed(false);
            // The characters present before breeding; the newborn is the one character outside
            // this set.
            var known = new HashSet<Character>(Character.GetAllCharacters());
            var procreation = tamed.GetComponent<Procreation>();
            // Pregnancy is made certain and the creature cap lifted. The no-partner offspring is
            // set to the usual offspring, so the tamed boar breeds alone.
            procreation.m_pregnancyChance = 1f;
            procreation.m_maxCreatures = int.MaxValue;
            procreation.m_noPartnerOffspring = procreation.m_offspring;
            // One update interval to become pregnant, then another interval plus the pregnancy
            // duration to give birth.
            UnityEngine.EngineLoop.Tick(procreation.m_updateInterval);
            UnityEngine.EngineLoop.Tick(procreation.m_updateInterval + procreation.m_pregnancyDuration);
            Set("elite_preset", "Normal");
            Assert.True(Elites.Of(Character.GetAllCharacters().Single(c => !known.Contains(c))).Is);
        }

        [Fact]
        public void Beside_another_level_mod_its_health_update_keeps_an_elites_mutation_health()
        {
            // Registers a StarLevelSystem plugin under its GUID and rebinds, so Elites works
            // alongside that mod's health update. The entry is removed and rebound before the
            // assert.
            var mod = new UnityEngine.GameObject("StarLevelSystem").AddComponent<StarLevelSystem.StarLevelSystemPlugin>();
            BepInEx.Bootstrap.Chainloader.PluginInfos[Elites.StarLevelSystemGuid] = new BepInEx.PluginInfo { Instance = mod };
            Elites.BindLevelMods();
            string[] tough = { MutationRules.IdTough };
            Character creature = Elite("Greydwarf", 2, tough);
            StarLevelSystem.modules.Health.HealthModifications.ApplyHealthModifications(creature, StarLevelSystem.Data.CompositeLazyCache.GetCacheEntry(creature.GetZDOID()));
            BepInEx.Bootstrap.Chainloader.PluginInfos.Remove(Elites.StarLevelSystemGuid);
            Elites.BindLevelMods();
            // Expected max is 40 × level 2 × the Tough multiplier, to three decimals; a multiplier
            // of 1.5 would give 120.
            Assert.Equal(40f * 2 * MutationRules.HealthMultiplier(tough), creature.GetMaxHealth(), 3);
        }
    }
}
