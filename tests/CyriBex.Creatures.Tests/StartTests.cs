/*
 * Starts the plug-in once and checks the result: the creatures module is marked running, every
 * listed config key is registered, and each listed sub-module owns at least one Harmony patch.
 */
using System.Linq;
using CyriBex.Core;
using HarmonyLib;
using Xunit;

// The plug-in patches the stand-in game once for the whole run, so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CyriBex.Creatures.Tests
{
    public class StartTests
    {
        [Fact]
        public void The_plugin_starts_every_module_as_BepInEx_loads_it()
        {
            var plugin = World.Start();

            Assert.Contains("creatures", ModuleLife.Running);
            var keys = plugin.Config.Keys.Select(k => k.Key).ToList();
            foreach (string key in new[] { "day_difficulty", "elites", "boss_order", "boss_aspects", "boss_damage_board", "boss_hints",
                "nameplate_mutations", "effect_density", "damage_numbers", "boss_loot_every_player", "loot_rules_data",
                "attack_warnings", "coffer_lurker", "jotun_slam", "horde_spawns" })
                Assert.Contains(key, keys);
            // Collects the owner id of every patch on every patched method.
            var owners = Harmony.GetAllPatchedMethods().SelectMany(m => Harmony.GetPatchInfo(m).Owners).ToList();
            foreach (string module in new[] { "routedguard", "rules", "elites", "bossorder", "bossaspects", "bossboard", "bosshints",
                "nameplates", "damagenumbers", "bossloot", "loot", "definitions", "rimehide", "hordes", "compendium" })
                Assert.Contains(owners, owner => owner.EndsWith(".creatures." + module));
        }
    }
}
