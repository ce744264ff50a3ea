/*
 * Reads and writes per-character creature records, which are stored as encoded strings in a
 * key/value map under a lowercased prefixed key, and shapes catalog data for display. Each change
 * follows a load, modify, save cycle through Load and Save, so every write re-encodes the whole
 * CreatureRecord. The grouping helpers add fixed headings first so that empty groups still appear,
 * then add unknown names as extra groups. The formatting helpers turn counts, days, ranks and
 * damage modifiers into text, and show a dash for absent values.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace CyriBex.Creatures
{
    public sealed class BiomeInfo
    {
        public string Name { get; }
        public int Mask { get; }
        /// <summary>
        /// Order equals each entry's index in Biomes, which already lists the headings in display
        /// order.
        /// </summary>
        public int Order { get; }
        public string ColorHex { get; }
        public BiomeInfo(string name, int mask, int order, string colorHex)
        { Name = name; Mask = mask; Order = order; ColorHex = colorHex; }
    }

    /// <summary>
    /// One creature kind's static identity.
    /// </summary>
    public sealed class CreatureDef
    {
        public string Prefab { get; }
        public string DisplayName { get; }
        public string Biome { get; }
        public int BiomeMask { get; }
        public string TrophyPrefab { get; }
        /// <summary>The creature's faction; empty when not given.</summary>
        public string Faction { get; }
        public CreatureDef(string prefab, string displayName, string biome, int biomeMask, string trophyPrefab, string faction = "")
        {
            // A null faction becomes empty. The other strings are stored exactly as given.
            Faction = faction ?? "";
            Prefab = prefab; DisplayName = displayName; Biome = biome;
            BiomeMask = biomeMask; TrophyPrefab = trophyPrefab;
        }
    }

    public readonly struct BodyRow
    {
        public readonly string Label;
        public readonly string Value;
        /// <summary>0 = normal, 1 = weakness (warm), -1 = strength (cool).</summary>
        public readonly int Tone;
        public BodyRow(string label, string value, int tone = 0) { Label = label; Value = value; Tone = tone; }
    }

    /// <summary>
    /// The All Creatures page's data logic, free of Unity so it is unit-testable.
    /// </summary>
    public static class CompendiumRules
    {
        /// <summary>
        /// KeyFor always writes this prefix in lowercase, while LoadAll and Clear match it ignoring
        /// case.
        /// </summary>
        public const string Prefix = "cyribex.compendium.";
        /// <summary>
        /// LevelText and FirstSeenText show this in place of a zero or missing value.
        /// </summary>
        public const string None = "—";

        /// <summary>Biome headings in display order.</summary>
        public static readonly BiomeInfo[] Biomes = {
            new BiomeInfo("Meadows", 1, 0, "#5a8c50"),
            new BiomeInfo("Black Forest", 8, 1, "#4f8059"),
            new BiomeInfo("Swamp", 2, 2, "#5f6e3c"),
            new BiomeInfo("Mountain", 4, 3, "#8ca6b8"),
            new BiomeInfo("Plains", 16, 4, "#c29b48"),
            new BiomeInfo("Mistlands", 512, 5, "#83538c"),
            new BiomeInfo("Ashlands", 32, 6, "#b84838"),
            new BiomeInfo("Deep North", 64, 7, "#78a0b8"),
            new BiomeInfo("Ocean", 256, 8, "#4a7898"),
        };

        /// <summary>
        /// The nine biome names followed by Bosses and Other. GroupByBiome creates these headings
        /// first.
        /// </summary>
        public static readonly string[] Groups = Biomes.Select(b => b.Name).Concat(new[] { "Bosses", "Other" }).ToArray();

        /// <summary>Mutation category card order.</summary>
        public static readonly string[] CategoryOrder = { "Combat", "Movement", "Defensive", "Aura", "OnDeath", "Elemental", "Tricks", "Beneficial" };

        /// <summary>
        /// The key is lowercased invariantly, e.g. "Boar" becomes "cyribex.compendium.boar". A
        /// null prefab gives the bare prefix.
        /// </summary>
        public static string KeyFor(string prefab) { return Prefix + (prefab ?? "").ToLowerInvariant(); }

        public static CreatureRecord Load(IDictionary<string, string> customData, string prefab)
        {
            // A null map or empty prefab gives a blank record without reading anything. A blank
            // record has no kills and FirstSeenDay -1, so it counts as undiscovered.
            if (customData == null || string.IsNullOrEmpty(prefab)) return new CreatureRecord { Prefab = prefab ?? "" };
            string key = KeyFor(prefab);
            if (customData.TryGetValue(key, out var raw) && !string.IsNullOrWhiteSpace(raw))
                return CreatureRecord.Decode(prefab, raw);
            return new CreatureRecord { Prefab = prefab };
        }

        /// <summary>Every creature already recorded against this one character.</summary>
        public static Dictionary<string, CreatureRecord> LoadAll(IDictionary<string, string> customData)
        {
            // The result ignores case, so if two stored keys differ only in case, the one
            // enumerated last wins.
            var all = new Dictionary<string, CreatureRecord>(StringComparer.OrdinalIgnoreCase);
            if (customData == null) return all;
            foreach (var pair in customData)
                if (pair.Key.StartsWith(Prefix, StringComparison.OrdinalIgnoreCase))
                {
                    // The rest of the key becomes the prefab, so names come back in the lowercase
                    // form KeyFor wrote.
                    string prefab = pair.Key.Substring(Prefix.Length);
                    all[prefab] = CreatureRecord.Decode(prefab, pair.Value);
                }
            return all;
        }

        public static void Save(IDictionary<string, string> customData, CreatureRecord record)
        {
            // Records without a prefab are dropped, because they would otherwise land on the bare
            // prefix key.
            if (customData == null || record == null || string.IsNullOrEmpty(record.Prefab)) return;
            customData[KeyFor(record.Prefab)] = record.Encode();
        }

        /// <summary>
        /// Remember the first day this creature was seen, without disturbing
        /// its kill record. True only when this was the first time.
        /// </summary>
        public static bool RecordSighting(IDictionary<string, string> customData, string prefab, int day)
        {
            if (customData == null || string.IsNullOrEmpty(prefab) || day < 0) return false;
            var record = Load(customData, prefab);
            // A creature already seen keeps its original day and nothing is written. On a first
            // sighting the loaded kill fields are saved back unchanged.
            if (record.FirstSeenDay >= 0) return false;
            record.FirstSeenDay = day;
            Save(customData, record);
            return true;
        }

        public static CreatureRecord RecordKill(IDictionary<string, string> customData, string prefab, int eliteLevel, IList<string> mutationIds, int day = 0)
        {
            if (customData == null || string.IsNullOrEmpty(prefab)) return null;
            var record = Load(customData, prefab);
            // The first-kill day is set only by the kill that takes Kills from 0 to 1, and only
            // for a positive day. A first kill on day 12 stores 12, and a later kill on day 20
            // leaves it at 12.
            if (record.Kills == 0 && day > 0) record.FirstDay = day;
            record.Kills++;
            if (eliteLevel > 0)
            {
                record.EliteKills++;
                // The elite level is clamped to ranks 1..8, so level 11 counts in Levels[7].
                int level = Math.Max(1, Math.Min(CreatureRecord.LevelCount, eliteLevel));
                record.Levels[level - 1]++;
                // Mutations are tallied only for elite kills.
                if (mutationIds != null)
                    foreach (string id in mutationIds)
                    {
                        if (string.IsNullOrWhiteSpace(id)) continue;
                        // For a new id, TryGetValue leaves n at 0, so the first kill stores 1. The
                        // dictionary ignores case, so "Fire" and "fire" share one count.
                        record.Mutations.TryGetValue(id, out int n);
                        record.Mutations[id] = n + 1;
                    }
            }
            Save(customData, record);
            return record;
        }

        public static void Clear(IDictionary<string, string> customData)
        {
            if (customData == null) return;
            // The keys are copied to a list first, because removing entries while enumerating the
            // live key collection would throw.
            foreach (string key in customData.Keys.Where(k => k.StartsWith(Prefix, StringComparison.OrdinalIgnoreCase)).ToList())
                customData.Remove(key);
        }

        public static bool IsDiscovered(IDictionary<string, string> customData, string prefab)
        {
            if (customData == null || string.IsNullOrEmpty(prefab)) return false;
            // A creature counts as discovered once it is killed or seen.
            return Load(customData, prefab).IsDiscovered;
        }

        public static int CountDiscovered(IDictionary<string, string> customData, IEnumerable<CreatureDef> creatures)
        {
            if (customData == null || creatures == null) return 0;
            int n = 0;
            // Each creature is loaded and decoded separately.
            foreach (var c in creatures) if (IsDiscovered(customData, c.Prefab)) n++;
            return n;
        }

        public static Dictionary<string, List<CreatureDef>> GroupByBiome(IEnumerable<CreatureDef> creatures)
        {
            var groups = new Dictionary<string, List<CreatureDef>>(StringComparer.OrdinalIgnoreCase);
            // Every heading is created first so that empty biomes still appear. A creature whose
            // biome is not a heading gets its own group, matched ignoring case.
            foreach (var g in Groups) groups[g] = new List<CreatureDef>();
            if (creatures == null) return groups;
            foreach (var c in creatures)
            {
                if (!groups.TryGetValue(c.Biome, out var list)) { list = new List<CreatureDef>(); groups[c.Biome] = list; }
                list.Add(c);
            }
            return groups;
        }

        public static string SeenText(int seen, int total)
        {
            total = Math.Max(0, total);
            // Both values are clamped, so (7, 5) shows "5 / 5" and (-2, 3) shows "0 / 3".
            seen = Math.Max(0, Math.Min(seen, total));
            return seen.ToString(CultureInfo.InvariantCulture) + " / " + total.ToString(CultureInfo.InvariantCulture);
        }

        public static string UnseenLine(string label, int count)
        {
            // Zero or negative counts give an empty string, so callers can skip the line.
            return count > 0 ? label + ": " + count.ToString(CultureInfo.InvariantCulture) : "";
        }

        /// <summary>Stable Seen-first ordering for a roster.</summary>
        public static List<CreatureDef> SeenFirst(IEnumerable<CreatureDef> creatures, Func<string, bool> isSeen)
        {
            var seen = new List<CreatureDef>();
            var rest = new List<CreatureDef>();
            // Seen creatures keep their input order, and the rest follow in theirs. Null entries
            // are dropped, and a null predicate puts every creature in the rest.
            if (creatures == null) return seen;
            foreach (var c in creatures)
            {
                if (c == null) continue;
                if (isSeen != null && isSeen(c.Prefab)) seen.Add(c);
                else rest.Add(c);
            }
            seen.AddRange(rest);
            return seen;
        }

        /// <summary>Discovered creatures among a captured catalog slice.</summary>
        public static int CountSeen(IEnumerable<CreatureDef> creatures, Func<string, bool> isSeen)
        {
            int n = 0;
            // A null predicate counts nothing instead of treating everything as seen.
            if (creatures == null || isSeen == null) return 0;
            foreach (var c in creatures)
                if (c != null && isSeen(c.Prefab)) n++;
            return n;
        }

        /// <summary>Deterministic drop order: likelihood, then drop name.</summary>
        public static List<DropInfo> OrderDrops(IEnumerable<DropInfo> drops)
        {
            // Chances are clamped to 0..1 before sorting, so 1.5 ties with 1.0 and the name breaks
            // the tie ignoring case. Because LINQ ordering is stable, full ties keep their input
            // order.
            return (drops == null ? new List<DropInfo>() : new List<DropInfo>(drops))
                .OrderByDescending(d => Math.Max(0f, Math.Min(1f, d.Chance)))
                .ThenBy(d => d.Name ?? "", StringComparer.OrdinalIgnoreCase)
                .ToList();
        }

        /// <summary>
        /// The highest present rank index + 1, or 0 when all are zero.
        /// </summary>
        public static int Highest(IList<int> levels)
        {
            if (levels == null) return 0;
            // Scanning down from the top finds the highest nonzero rank, so {0, 2, 0, 1, 0} gives
            // 4.
            for (int i = levels.Count - 1; i >= 0; i--)
                if (levels[i] > 0) return i + 1;
            return 0;
        }

        /// <summary>Star line for one rank: zero stays a dash, any positive count is a star.</summary>
        public static string LevelText(int level)
        {
            // A count of 3 renders as ★3.
            return level <= 0 ? None : "★" + level.ToString(CultureInfo.InvariantCulture);
        }

        public static string FirstSeenText(int day)
        {
            // Day 0 or below shows the dash. Any other day is passed as invariant text into the
            // localized "Day {0}" pattern.
            return day <= 0 ? None : CyriBex.Core.Lang.T("creatures.day", "Day {0}", day.ToString(CultureInfo.InvariantCulture));
        }

        public static int CountMutationsSeen(IEnumerable<MutationDef> eligible, IDictionary<string, int> seen)
        {
            if (eligible == null || seen == null) return 0;
            int n = 0;
            // Only eligible mutations with a positive count are counted. Ids in seen that are
            // outside the eligible list are ignored.
            foreach (var m in eligible) if (seen.TryGetValue(m.Id, out int c) && c > 0) n++;
            return n;
        }

        /// <summary>
        /// "Very weak", "Resistant", "Immune"… for a damage modifier name,
        /// with its tone, or null when the modifier is Normal/unknown.
        /// </summary>
        public static string Resistance(string modifier, out int tone)
        {
            // The tone is reset first so that unknown or Normal modifiers report 0 alongside null.
            tone = 0;
            switch (modifier)
            {
                case "VeryWeak": tone = 1; return CyriBex.Core.Lang.T("creatures.very_weak", "Very weak");
                case "Weak": tone = 1; return CyriBex.Core.Lang.T("creatures.weak", "Weak");
                case "SlightlyWeak": tone = 1; return CyriBex.Core.Lang.T("creatures.slightly_weak", "Slightly weak");
                case "SlightlyResistant": tone = -1; return CyriBex.Core.Lang.T("creatures.slightly_resistant", "Slightly resistant");
                case "Resistant": tone = -1; return CyriBex.Core.Lang.T("creatures.resistant", "Resistant");
                case "VeryResistant": tone = -1; return CyriBex.Core.Lang.T("creatures.very_resistant", "Very resistant");
                case "Immune":
                // Immune and Ignore share the same text and the cool tone.
                case "Ignore": tone = -1; return CyriBex.Core.Lang.T("creatures.immune", "Immune");
                default: return null;
            }
        }

        /// <summary>The catalog entries possible in a biome — what the portrait card resolves a mutation against.</summary>
        public static List<MutationDef> EligibleMutations(int biomeMask)
        {
            var result = new List<MutationDef>();
            // The result keeps catalog order.
            foreach (var m in MutationCatalog.All)
                if (m.AllowsBiome(biomeMask)) result.Add(m);
            return result;
        }

        /// <summary>Whether a mutation could apply to a level-N creature in a given biome.</summary>
        public static bool MatchesMutation(MutationDef mutation, int? eliteLevel, int? biome)
        {
            // A null level or biome skips that check, so passing null for both matches every
            // mutation.
            return (!eliteLevel.HasValue || mutation.LowestLevel <= eliteLevel.Value)
                && (!biome.HasValue || mutation.AllowsBiome(biome.Value));
        }

        public static Dictionary<string, List<MutationDef>> GroupMutationsByCategory(IEnumerable<MutationDef> mutations)
        {
            var groups = new Dictionary<string, List<MutationDef>>(StringComparer.OrdinalIgnoreCase);
            foreach (var c in CategoryOrder) groups[c] = new List<MutationDef>();
            if (mutations == null) return groups;
            foreach (var m in mutations)
            {
                string category = m.DisplayCategory;
                // Categories outside CategoryOrder get their own group, matched ignoring case,
                // after the preset cards.
                if (!groups.TryGetValue(category, out var list)) { list = new List<MutationDef>(); groups[category] = list; }
                list.Add(m);
            }
            return groups;
        }
    }
}
