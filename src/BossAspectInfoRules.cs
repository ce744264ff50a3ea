/*
 * Loot and display data for boss aspects. Each aspect id maps to a loot factor and a fallback
 * description. LootMultiplier multiplies the factors of a normalized selection, Amount turns a
 * drop count and that product into a randomized whole count capped at MaxAmount, and CanMultiply
 * decides which items take part. AspectLines and HoverPrefix build colored tooltip text from the
 * same table, localized through Lang with the table text as fallback. Element variants are looked
 * up by their base id.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using CyriBex.Core;
using CyriBex.UI;
using UnityEngine;

namespace CyriBex.Creatures
{
    public static class BossAspectInfoRules
    {
        /// <summary>
        /// The default cap in Amount, and the most any multiplied stack can reach.
        /// </summary>
        public const int MaxAmount = 200;

        /// <summary>
        /// Ordinal keys must match ids in BossAspectRules.Available exactly. Unknown ids get factor
        /// 1 and no description. Decimal factors keep products exact, for example 1.2 × 1.3 = 1.56.
        /// </summary>
        private static readonly Dictionary<string, Info> Table = new Dictionary<string, Info>(StringComparer.Ordinal)
        {
            { "Colossal", new Info(1.2m, "50% more health, 30% larger, moves 25% slower.") },
            { "Brutal", new Info(1.2m, "25% more damage, and its hits always stagger heavily.") },
            { "Enraged", new Info(1.2m, "Below 30% health, attacks 20% faster and deals 30% more damage.") },
            { "Nightfall", new Info(1.3m, "At night deals 20% more damage and takes 25% less.") },
            { "Elementalist", new Info(1.2m, "Adds 20% of each hit as fire, frost, lightning or poison.") },
            { "Reflective", new Info(1.4m, "Returns 15% of the melee damage it takes to the attacker.") },
            { "Shielded", new Info(1.1m, "A shield worth 25% of its health, refilling after 20 s without a hit.") },
            { "Adaptive", new Info(1.3m, "Takes 20% less from the damage type that hurt it most in the last 10 s.") },
            { "Fixated", new Info(1.3m, "Locks onto its hardest hitter for 15 s and hits that player 25% harder.") },
            { "Bountiful", new Info(2.0m, "Doubles its own drops, including coins, except trophies, runes and gems.") },
            { "Portalbound", new Info(1.2m, "Blocks portals within 50 m while engaged.") },
            { "Phantom", new Info(1.3m, "Every 20 s vanishes for 1 s and blinks within 10 m.") },
            { "Mending", new Info(1.3m, "Below 50% health heals 1% a second for 10 s, up to 3 times.") },
            { "Tethered", new Info(1.2m, "Players who fought it in the last 30 s lose 5% health each second beyond 30 m.") },
            { "Summoner", new Info(1.5m, "Every 30 s calls 2 minions of the local biome, up to 6 alive.") },
            { "Twin", new Info(1.3m, "Once at 50% health spawns a copy with 30% of its health.") },
            { "Stormbound", new Info(1.2m, "Every 12 s marks up to 2 players within 25 m for lightning 1.5 s later.") },
            { "Gravitic", new Info(1.3m, "Every 15 s pulls players within 15 m toward it.") },
            { "Echoing", new Info(1.3m, "Its projectile and area attacks repeat 1.5 s later at half damage.") },
            { "Earthshaker", new Info(1.3m, "Every 18 s knocks grounded players within 8 m down for 1 s; jump to avoid it.") },
            { "Sundering", new Info(1.2m, "Blocking its hits costs twice the stamina and wears shields three times as fast.") },
            { "Draining", new Info(1.2m, "Each hit also drains stamina equal to half the damage dealt.") },
            { "DeathThroes", new Info(1.1m, "On death glows for 2 s, then bursts within 8 m for up to half your health.") },
            { "BonePlated", new Info(1.2m, "Takes 40% less from slash and pierce, 40% more from blunt.") },
            { "Steadfast", new Info(1.4m, "No single hit takes more than 5% of its health.") },
            { "Unshakable", new Info(1.2m, "Cannot be staggered or knocked back.") },
            { "Devourer", new Info(1.3m, "Heals 10% of its health when any creature dies within 15 m.") },
            { "Wintry", new Info(1.2m, "While engaged makes players within 30 m Cold and Wet unless near a fire.") },
            { "Hexing", new Info(1.2m, "Every 20 s curses one player with half stamina regeneration for 8 s.") },
            { "Warcaller", new Info(1.4m, "Creatures within 30 m join the fight with 20% more damage and 15% more speed.") },
            { "EmberTrail", new Info(1.3m, "Leaves ground burning for 4 s in its biome's element: fire, frost or poison.") },
        };

        private static string Id(string aspect)
        {
            // Strips an element suffix, so "Elementalist.Fire" looks up "Elementalist". Null
            // becomes "".
            return (aspect ?? "").Split('.')[0];
        }

        public static decimal Multiplier(string aspect)
        {
            Info value;
            return Table.TryGetValue(Id(aspect), out value) ? value.Loot : 1m;
        }

        public static string Description(string aspect)
        {
            Info value;
            // The early return for unknown ids also covers null, so the Split below never sees
            // null.
            if (!Table.TryGetValue(Id(aspect), out value))
                return "";
            string[] parts = aspect.Split('.');
            // A known element gets its own sentence with the element lowercased, for example "Adds
            // 20% of each hit as fire."
            if (parts.Length == 2 && parts[0] == "Elementalist" && Array.IndexOf(BossAspectRules.Elements, parts[1]) >= 0)
                return Lang.T("creatures.aspect_element", "Adds 20% of each hit as {0}.", parts[1].ToLowerInvariant());
            return Lang.Derived("creatures.aspect_text." + Id(aspect).ToLowerInvariant(), value.Description);
        }

        public static decimal LootMultiplier(string selection)
        {
            decimal result = 1m;
            // An empty selection splits into one "" entry whose factor is 1, so the result is 1.
            // For example, "Reflective,Bountiful" gives 1.4 × 2.0 = 2.8.
            foreach (string aspect in BossAspectRules.Normalize(selection).Split(','))
                result *= Multiplier(aspect);
            return result;
        }

        public static bool CanMultiply(string prefab, bool trophy)
        {
            // Trophies, LootRules exclusions and the named rune prefab, matched ignoring case,
            // never multiply.
            return !trophy && !LootRules.Excluded(prefab)
                && !String.Equals(prefab, "MW_RuneDust", StringComparison.OrdinalIgnoreCase);
        }

        public static bool CanMultiply(GameObject item)
        {
            if (item == null) return false;
            ItemDrop drop = item.GetComponent<ItemDrop>();
            // A missing ItemDrop or missing item data counts as not a trophy.
            return CanMultiply(Utils.GetPrefabName(item),
                drop != null && drop.m_itemData?.m_shared?.m_itemType == ItemDrop.ItemData.ItemType.Trophy);
        }

        public static int Amount(int amount, decimal multiplier, Func<double> random, int cap = MaxAmount)
        {
            // Counts of zero or less and factors of 1 or less pass through unchanged.
            if (amount <= 0 || multiplier <= 1m)
                return amount;
            decimal value = amount * multiplier;
            // An amount already above the cap is kept rather than lowered. For example, 150 × 2
            // gives 200, but 250 × 2 gives 250.
            if (value >= cap)
                return Math.Max(amount, cap);
            decimal whole = Math.Floor(value);
            decimal remainder = value - whole;
            // The fractional part becomes the chance of one extra item. For example, 3 × 1.3 = 3.9
            // gives 3, plus 1 with probability 0.9. Random is called only when there is a
            // fraction.
            return Math.Min(cap, (int)whole + ((remainder > 0m && random() < (double)remainder) ? 1 : 0));
        }

        private static string Format(decimal multiplier)
        {
            // Always shows one decimal and at most two. For example, 2 becomes "2.0", 1.2 becomes
            // "1.2" and 1.25 becomes "1.25".
            return multiplier.ToString("0.0#", CultureInfo.InvariantCulture);
        }

        public static string AspectLines(string selection, string highlight)
        {
            string normal = BossAspectRules.Normalize(selection);
            if (normal.Length == 0)
                return "";
            System.Text.StringBuilder output = new System.Text.StringBuilder();
            // Each aspect becomes a colored heading with its name and loot factor, then its
            // description on the next line. Highlight is inserted right after '#', so it must be a
            // bare hex color.
            foreach (string aspect in normal.Split(','))
                output.Append("\n<color=#").Append(highlight).Append('>')
                    .Append(BossAspectRules.Names(aspect)).Append(" · ")
                    .Append(Lang.T("creatures.loot_times", "Loot ×{0}", Format(Multiplier(aspect))))
                    .Append("</color>\n").Append(Description(aspect));
            return output.ToString();
        }

        public static string HoverPrefix(string selection, string highlight)
        {
            string lines = AspectLines(selection, highlight);
            if (lines.Length == 0)
                return null;
            // Only a two-aspect selection adds a combined loot line, because a single aspect
            // already shows its factor in its heading. Either way the text ends with the localized
            // "Shifts in 0:" label.
            bool combined = BossAspectRules.Normalize(selection).IndexOf(',') >= 0;
            return lines + (combined
                ? "\n" + Lang.T("creatures.loot_times", "Loot ×{0}", Format(LootMultiplier(selection))) + " · " + Lang.T("creatures.shifts_in", "Shifts in 0:")
                : "\n" + Lang.T("creatures.shifts_in", "Shifts in 0:"));
        }

        /// <summary>
        /// An immutable pairing of loot factor and fallback description for one table entry.
        /// </summary>
        private sealed class Info
        {
            public readonly decimal Loot;
            public readonly string Description;

            public Info(decimal loot, string description)
            {
                Loot = loot;
                Description = description;
            }
        }
    }
}
