/*
 * Checks what the player sees: damage numbers, the paint on elites, the compendium and an aura's
 * pulses. Numbers collects the TextMeshPro texts under DmgNum parents on Root.Canvas. Jobs compare
 * that list before and after a hit to find the new number. Paint reads the property block of the
 * first material on the creature's skinned mesh, so it sees only colour set through a property
 * block. Jobs tick the engine between acting and checking so the display can catch up.
 */
using System.Collections.Generic;
using System.Linq;
using CyriBex.Core;
using CyriBex.UI;
using TMPro;
using Xunit;

namespace CyriBex.Creatures.Tests
{
    // The display jobs, played in the example's world with the plug-in started as BepInEx starts it.
    public class DisplayJobTests : WorldTests
    {
        /// <summary>
        /// Forwards to JobTests.Set, which writes into the creatures config section.
        /// </summary>
        static void Set(string key, object value) => JobTests.Set(key, value);

        // The damage numbers now on screen.
        static List<TextMeshProUGUI> Numbers() => Root.Canvas.GetComponentsInChildren<TextMeshProUGUI>(false).Where(t => t.transform.parent.name == "DmgNum").ToList();

        [Fact]
        public void A_hit_on_a_creature_shows_a_number_with_the_glyph_and_colour_of_its_kind()
        {
            Set("elite_preset", "Off");
            Character creature = World.Spawn("Skeleton", 1);
            var before = Numbers();
            World.Hit(creature, 13f, "frost");
            Set("elite_preset", "Normal");
            // Single fails if the frost hit produced no new number or more than one.
            TextMeshProUGUI number = Assert.Single(Numbers().Except(before));
            Assert.Equal("13", number.text);
            // Frost numbers take Theme.Heading's colour; only red, green and blue are compared, so
            // a fade in alpha does not matter.
            Assert.Equal((Theme.Heading.r, Theme.Heading.g, Theme.Heading.b), (number.color.r, number.color.g, number.color.b));
            Assert.True(number.transform.parent.Find("Glyph").gameObject.activeSelf);
            // The hit must show only on the mod's canvas, not also among DamageText's world texts.
            Assert.DoesNotContain(DamageText.instance.m_worldTexts, t => t.m_text == "13");
        }

        // The colour the creature's body is painted with, white when unpainted.
        static UnityEngine.Color Paint(Character creature)
        {
            var block = new UnityEngine.MaterialPropertyBlock();
            // Material index 0 is read. A block with no _Color counts as unpainted, and Paint
            // gives white.
            creature.GetComponentInChildren<UnityEngine.SkinnedMeshRenderer>(true).GetPropertyBlock(block, 0);
            return block.HasColor(UnityEngine.Shader.PropertyToID("_Color")) ? block.GetColor("_Color") : UnityEngine.Color.white;
        }

        [Fact]
        public void An_elite_is_painted_in_the_colour_of_its_lead_mutation_until_it_is_no_elite_and_a_plain_creature_is_not()
        {
            Set("elite_preset", "Custom");
            // The Custom preset with a chance of 100 makes every spawned Greydwarf an elite.
            Set("elite_chance", 100f);
            Character elite = null;
            // The first mutation rolled may be one without a colour of its own (as Tough is); the next elite is taken then.
            for (int i = 0; i < 30 && elite == null; i++)
            {
                Character c = World.Spawn("Greydwarf", 1);
                // CategoryRgb below zero marks a lead category with no colour. Such a creature is
                // killed and another spawned, up to 30 tries.
                if (EliteVisualRules.CategoryRgb(EliteVisualRules.LeadCategory(Elites.Of(c).MutationIds)) >= 0) elite = c;
                else World.Hit(c, 100000f, "slash");
            }
            Set("elite_preset", "Off");
            Character plain = World.Spawn("Greydwarf", 1);
            Set("elite_preset", "Normal");
            // Two 0.3 second ticks give the paint time to be applied.
            UnityEngine.EngineLoop.Tick(0.3f);
            UnityEngine.EngineLoop.Tick(0.3f);
            // Reads the target colour of the elite's lead category, one float per channel. For a
            // target red of 0.2, the painted red must then lie between 0.2 and 1.
            EliteVisualRules.TryCategoryColor(EliteVisualRules.LeadCategory(Elites.Of(elite).MutationIds), out float r, out float g, out float b);
            UnityEngine.Color paint = Paint(elite);
            Assert.NotEqual(UnityEngine.Color.white, paint);
            // Each channel moves from white towards the colour.
            foreach (var (got, want) in new[] { (paint.r, r), (paint.g, g), (paint.b, b) })
                Assert.InRange(got, System.Math.Min(1f, want), System.Math.Max(1f, want));
            Assert.Equal(UnityEngine.Color.white, Paint(plain));
            // Tamed by order, it is no elite any more and loses the paint.
            elite.SetTamed(true);
            // One tick lets the paint come off once the taming has removed its elite status.
            UnityEngine.EngineLoop.Tick(0.3f);
            Assert.Equal(UnityEngine.Color.white, Paint(elite));
        }

        [Fact]
        public void A_creature_met_and_killed_is_recorded_and_the_compendium_key_opens_the_catalog_with_it()
        {
            Set("elite_preset", "Off");
            Character headsman = World.Spawn("MW_CryptHeadsman", 1);
            // After 0.6 seconds near the player, the meeting must already be stored in the
            // player's custom data.
            UnityEngine.EngineLoop.Tick(0.6f);
            bool met = CompendiumRules.IsDiscovered(World.Player.m_customData, "MW_CryptHeadsman");
            World.Hit(headsman, 100000f, "slash");
            Set("elite_preset", "Normal");
            Assert.True(met);
            // The killing hit must add one kill to the stored record.
            Assert.Equal(1, CompendiumRules.Load(World.Player.m_customData, "MW_CryptHeadsman").Kills);
            // Calls the compendium key's bound action directly: once to open, once more to close.
            Keys.Bound["creatures.compendium"].Value();
            Assert.True(CompendiumHost.IsOpen);
            // Entries are read while the catalog is open. It is closed before the asserts, so it
            // does not stay open if they fail.
            List<BookEntry> entries = CompendiumHost.Tabs.Find(t => t.Id == CompendiumHost.OpenTab).Entries();
            Keys.Bound["creatures.compendium"].Value();
            Assert.Contains(entries, e => e.Prefab == "MW_CryptHeadsman" && e.Known);
            Assert.False(CompendiumHost.IsOpen);
        }

        [Fact]
        public void An_elites_aura_pulses_its_effect_at_it_while_it_lives()
        {
            // Takes the catalog's first mutation that is an aura and has a visual theme, so the
            // job follows the catalog and not a fixed id.
            string aura = MutationCatalog.All.Select(m => m.Id).First(id => MutationVisualRules.IsAura(id) && MutationVisualRules.Theme(id) != TellTheme.None);
            string[] effects = MutationVisualRules.Prefabs(MutationVisualRules.Theme(aura), false);
            Character elite = JobTests.Elite("Greydwarf", 1, aura);
            // Counts active objects whose names, with "(Clone)" removed, match one of the theme's
            // effect prefabs.
            int Pulses() => UnityEngine.Object.FindObjectsOfType<UnityEngine.Transform>().Count(t => effects.Contains(t.name.Replace("(Clone)", "")) && t.gameObject.activeInHierarchy);
            // Five seconds of ticks while the elite lives.
            for (int i = 0; i < 10; i++) UnityEngine.EngineLoop.Tick(0.5f);
            int living = Pulses();
            World.Hit(elite, 100000f, "slash");
            // Five more seconds after the death. Any pulse still active then fails the job.
            for (int i = 0; i < 10; i++) UnityEngine.EngineLoop.Tick(0.5f);
            Assert.True(living > 0);
            Assert.Equal(0, Pulses());
        }
    }
}
