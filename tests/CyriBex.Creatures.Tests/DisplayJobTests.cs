using System.Collections.Generic;
using System.Linq;
using CyriBex.Core;
using CyriBex.UI;
using TMPro;
using Xunit;

namespace CyriBex.Creatures.Tests
{
    // The display jobs, played in the example's world with the plug-in started as BepInEx starts it.
    public class DisplayJobTests
    {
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
            TextMeshProUGUI number = Assert.Single(Numbers().Except(before));
            Assert.Equal("13", number.text);
            Assert.Equal((Theme.Heading.r, Theme.Heading.g, Theme.Heading.b), (number.color.r, number.color.g, number.color.b));
            Assert.True(number.transform.parent.Find("Glyph").gameObject.activeSelf);
            Assert.DoesNotContain(DamageText.instance.m_worldTexts, t => t.m_text == "13");
        }
    }
}
