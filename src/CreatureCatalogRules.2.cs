using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using CyriBex.Core;

namespace CyriBex.Creatures
{
    /// <summary>
    /// Creature-catalogue rules.
    /// 
    ///  * classification (bosses/biomes/other),
    ///  * the faction labels shown on the page,
    ///  * the target resolution when several creatures share a display name.
    /// </summary>
    public static class CreatureCatalogRules
    {
        public const string BossGroup = "Bosses";
        public const string OtherGroup = "Other";

        /// <summary>
        /// Listable means placed on the creature page.
        /// </summary>
        public static bool IsListable(CreatureSource s)
        {
            // Players are never listed. A listed creature needs a prefab and at least one of a
            // biome bit, drops or the boss flag.
            return s != null && !s.IsPlayer && !string.IsNullOrEmpty(s.Prefab)
                && (s.BiomeMask != 0 || s.HasDrops || s.IsBoss);
        }

        public static string GroupFor(int biomeMask, bool isBoss)
        {
            // The boss flag wins over any biome bits.
            if (isBoss) return BossGroup;
            // The first biome in CompendiumRules.Biomes order whose mask overlaps wins, so a
            // creature spanning two biomes lands in the earlier one.
            foreach (BiomeInfo b in CompendiumRules.Biomes)
                if ((biomeMask & b.Mask) != 0) return b.Name;
            return OtherGroup;
        }

        /// <summary>Sort key: position in the group order; unknown groups sort last.</summary>
        public static int OrderOf(string group)
        {
            int i = Array.FindIndex(CompendiumRules.Groups,
                g => string.Equals(g, group, StringComparison.OrdinalIgnoreCase));
            // An unknown group gets Groups.Length, which sorts it after every known group.
            return i < 0 ? CompendiumRules.Groups.Length : i;
        }

        /// <summary>
        /// Makes a faction id readable: "Boss" -> "Boss", "MorgenHole" -> "Morgen Hole".
        /// </summary>
        public static string FactionLabel(string raw)
        {
            if (string.IsNullOrWhiteSpace(raw)) return "";
            var sb = new StringBuilder(raw.Length + 4);
            for (int i = 0; i < raw.Length; i++)
            {
                // A space goes in only where a capital follows a non-capital, so runs of capitals
                // stay together: "MorgenHole" becomes "Morgen Hole", "ABCDef" stays "ABCDef".
                if (i > 0 && char.IsUpper(raw[i]) && !char.IsUpper(raw[i - 1])) sb.Append(' ');
                sb.Append(raw[i]);
            }
            return sb.ToString();
        }

        /// <summary>Listable creatures, one per prefab, in page order: group, then name, then prefab.</summary>
        public static List<CreatureDef> Build(IEnumerable<CreatureSource> sources)
        {
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var list = new List<CreatureDef>();
            if (sources == null) return list;
            foreach (CreatureSource s in sources)
            {
                if (!IsListable(s)) continue;
                // Prefabs are compared case-insensitively. The first source for a prefab wins and
                // later duplicates are skipped.
                if (!seen.Add(s.Prefab)) continue;
                string name = string.IsNullOrWhiteSpace(s.Name) ? s.Prefab : s.Name;
                list.Add(new CreatureDef(
                    s.Prefab, name,
                    GroupFor(s.BiomeMask, s.IsBoss),
                    s.BiomeMask == 0 ? -1 : s.BiomeMask,
                    s.TrophyPrefab ?? "",
                    FactionLabel(s.Faction)));
            }

            return list.OrderBy(d => OrderOf(d.Biome))
                       .ThenBy(d => d.DisplayName, StringComparer.OrdinalIgnoreCase)
                       .ThenBy(d => d.Prefab, StringComparer.OrdinalIgnoreCase)
                       .ToList();
        }

        /// <summary>
        /// Finds a rule target by prefab or display name. A prefab match wins outright because
        /// several creatures can share one display name.
        /// </summary>
        public static CreatureDef Find(IEnumerable<CreatureDef> catalog, string prefabOrName)
        {
            if (catalog == null || string.IsNullOrEmpty(prefabOrName)) return null;
            // The prefab pass covers the whole catalogue before any name is tried. Among name
            // matches, the first in enumeration order wins.
            return catalog.FirstOrDefault(
                       c => string.Equals(c.Prefab, prefabOrName, StringComparison.OrdinalIgnoreCase))
                ?? catalog.FirstOrDefault(
                       c => string.Equals(c.DisplayName, prefabOrName, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// A target that still works when its creature is not in the catalogue.
        /// </summary>
        public static CreatureDef Stub(string prefab)
        {
            return new CreatureDef(prefab ?? "", prefab ?? "", OtherGroup, -1, "", "");
        }

        /// <summary>
        /// Picks the drops target: the saved wish (kept as a stub when it is not in the
        /// catalogue), else the first creature you discovered, else the first on the page.
        /// </summary>
        public static CreatureDef Pick(IList<CreatureDef> catalog, string wanted,
            Func<string, bool> isDiscovered)
        {
            // With an empty catalogue, a saved wish still comes back as a stub. Null is returned
            // only when there is no wish.
            if (catalog == null || catalog.Count == 0)
                return !string.IsNullOrEmpty(wanted) ? Stub(wanted) : null;

            // A saved wish never falls through to discovery, even when it matches nothing.
            if (!string.IsNullOrEmpty(wanted))
                return Find(catalog, wanted) ?? Stub(wanted);

            // A null predicate skips discovery and falls back to the first entry.
            CreatureDef pick = isDiscovered == null
                ? null
                : catalog.FirstOrDefault(c => isDiscovered(c.Prefab));
            return pick ?? catalog[0];
        }
    }
}
