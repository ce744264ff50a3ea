/*
 * Builds the Creatures compendium catalog from raw creature sources. IsListable filters the
 * sources, GroupFor gives each survivor one group, and Build removes duplicate prefabs and sorts
 * by OrderOf, then by display name, then by prefab. Find, Stub and Pick then choose the entry to
 * show. The group and biome order come from CompendiumRules, so reordering those lists changes
 * both grouping and sort order.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace CyriBex.Creatures
{
    // Pure logic behind the Creatures compendium catalog. Groups by a creature's native biome mask (one
    // group label per creature even when its mask spans several biomes), Bosses for boss creatures, and
    // Other for creatures whose mask matches no known biome.
    public static class CreatureCatalogRules
    {
        public const string BossGroup = "Bosses";
        public const string OtherGroup = "Other";

        // Master-definition gate: a real creature with a prefab and either a biome or loot (or a boss flag).
        // Excludes the player, entities without a prefab and helpers with no biome and no drops.
        public static bool IsListable(CreatureSource source)
        {
            if (source == null || source.IsPlayer || string.IsNullOrEmpty(source.Prefab)) return false;
            // A boss with mask 0 and no drops is still listed, and GroupFor places it under
            // Bosses.
            return source.BiomeMask != 0 || source.HasDrops || source.IsBoss;
        }

        // One group per creature: boss first, then the first biome flag in canonical order that
        // overlaps the mask, else Other.
        public static string GroupFor(int biomeMask, bool isBoss)
        {
            if (isBoss) return BossGroup;
            // Biomes are checked in list order, so a mask spanning several biomes takes the first
            // match. For example, if the list held flag 2 before flag 4, mask 6 would group under
            // flag 2's name.
            foreach (BiomeInfo biome in CompendiumRules.Biomes)
                if ((biomeMask & biome.Mask) != 0) return biome.Name;
            return OtherGroup;
        }

        // Group order for sorting: index in the canonical group list, unknown groups last.
        public static int OrderOf(string group)
        {
            int i = Array.FindIndex(CompendiumRules.Groups, g => string.Equals(g, group, StringComparison.OrdinalIgnoreCase));
            // The lookup ignores case. A group not in Groups gets Groups.Length, so it sorts after
            // every known group.
            return i >= 0 ? i : CompendiumRules.Groups.Length;
        }

        // Splits PascalCase faction names for display ("PlainsTroll" -> "Plains Troll").
        public static string FactionLabel(string raw) { return CyriBex.Core.CompendiumBookRules.SplitWords(raw); }

        // Deduplicated catalog (first wins), fallback name = prefab, sorted by group order then display name.
        public static List<CreatureDef> Build(IEnumerable<CreatureSource> sources)
        {
            // The set ignores case, so "Boar" and "boar" count as one prefab. IsListable runs
            // before Add, so a rejected source never blocks a later listable one with the same
            // prefab.
            HashSet<string> seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            List<CreatureDef> list = new List<CreatureDef>();
            if (sources == null) return list;
            foreach (CreatureSource source in sources)
            {
                if (!IsListable(source) || !seen.Add(source.Prefab)) continue;
                string name = string.IsNullOrWhiteSpace(source.Name) ? source.Prefab : source.Name;
                // A mask of 0 is stored as -1. A null trophy prefab becomes an empty string.
                list.Add(new CreatureDef(source.Prefab, name, GroupFor(source.BiomeMask, source.IsBoss), source.BiomeMask == 0 ? -1 : source.BiomeMask,
                    source.TrophyPrefab ?? "", FactionLabel(source.Faction)));
            }
            // Display name and then prefab break ties, which keeps the order stable when two
            // creatures share a name.
            return list.OrderBy(d => OrderOf(d.Biome)).ThenBy(d => d.DisplayName, StringComparer.OrdinalIgnoreCase)
                .ThenBy(d => d.Prefab, StringComparer.OrdinalIgnoreCase).ToList();
        }

        // Case-insensitive lookup by prefab, then display name; null when not found.
        public static CreatureDef Find(IEnumerable<CreatureDef> catalog, string prefabOrName)
        {
            if (catalog == null || string.IsNullOrEmpty(prefabOrName)) return null;
            // A prefab match anywhere in the catalog beats a display-name match, even one that
            // appears earlier.
            return catalog.FirstOrDefault(c => string.Equals(c.Prefab, prefabOrName, StringComparison.OrdinalIgnoreCase))
                ?? catalog.FirstOrDefault(c => string.Equals(c.DisplayName, prefabOrName, StringComparison.OrdinalIgnoreCase));
        }

        // Entry for a prefab not in the catalog, grouped as Other.
        public static CreatureDef Stub(string prefab)
        {
            // A null prefab becomes an empty string in both the prefab and name fields.
            return new CreatureDef(prefab ?? "", prefab ?? "", OtherGroup, -1, "", "");
        }

        // Which entry to show: an explicit wanted prefab wins, else the first discovered creature,
        // else the first catalog entry, else null.
        public static CreatureDef Pick(IList<CreatureDef> catalog, string wanted, Func<string, bool> isDiscovered)
        {
            // With an empty catalog, a wanted prefab still gets a stub so it can be shown.
            // Otherwise the result is null.
            if (catalog == null || catalog.Count == 0) { return !string.IsNullOrEmpty(wanted) ? Stub(wanted) : null; }
            // An unknown wanted prefab gives a stub and does not fall back to a discovered entry.
            if (!string.IsNullOrEmpty(wanted)) return Find(catalog, wanted) ?? Stub(wanted);
            // When isDiscovered is null, or nothing is discovered yet, the first catalog entry is
            // used.
            return (isDiscovered != null ? catalog.FirstOrDefault(c => isDiscovered(c.Prefab)) : null) ?? catalog[0];
        }
    }
}
