using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace CyriBex.Creatures
{
    /// <summary>
    /// What one character has logged against one creature.
    ///
    /// The record holds facts, never display names or counts of what's possible.
    /// </summary>
    public sealed class CreatureRecord
    {
        public const int LevelCount = 8;
        private const int LegacyLevelCount = 3;
        private int[] _levels = new int[LevelCount];

        public string Prefab { get; set; } = "";
        public int Kills { get; set; }
        public int EliteKills { get; set; }
        public Dictionary<string, int> Mutations { get; set; } = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Kills at each of the eight star ranks. Assigned arrays are copied into
        /// eight slots, so a smaller/larger caller array can never become an
        /// indexing hazard.
        /// </summary>
        public int[] Levels
        {
            // Returns the live array, not a copy, so RecordKill's increments go into the record.
            // Only the setter copies and resizes.
            get => _levels;
            set
            {
                var levels = new int[LevelCount];
                if (value != null) Array.Copy(value, levels, Math.Min(value.Length, LevelCount));
                _levels = levels;
            }
        }

        /// <summary>The in-world day of the first kill, or 0.</summary>
        public int FirstDay { get; set; }
        /// <summary>The in-world day this was first seen, or -1.</summary>
        public int FirstSeenDay { get; set; } = -1;
        public bool IsDiscovered
        {
            // A kill counts as discovery even when no sighting was recorded.
            get { return Kills > 0 || FirstSeenDay >= 0; }
        }

        /// <summary>
        /// The layout is kills|elite|levels|mutations, optionally followed by |firstDay and then
        /// |firstSeenDay. For example, 5 kills, 2 elite and ranks {1,1} with no sighting give
        /// "5|2|1,1,0|".
        /// </summary>
        public string Encode()
        {
            // A record gains a level group only once a deeper one exists: legacy
            // records re-encode with their three groups, and nothing else changes.
            int used = LegacyLevelCount;
            // Only ranks 4..8 can lengthen the list. For example, a rank-5 kill with ranks
            // {1,0,0,0,1} encodes as "1,0,0,0,1".
            for (int i = LevelCount - 1; i >= LegacyLevelCount; i--)
                if (Levels[i] > 0) { used = i + 1; break; }
            string levels = string.Join(",", Levels.Take(used).Select(l =>
                Math.Max(0, l).ToString(CultureInfo.InvariantCulture)));
            string mutations = "";
            if (Mutations != null && Mutations.Count > 0)
            {
                var parts = new List<string>(Mutations.Count);
                // Keys are sorted so the same record always encodes identically. Counts of zero or
                // below are left out.
                foreach (var pair in Mutations.OrderBy(p => p.Key, StringComparer.OrdinalIgnoreCase))
                    if (pair.Value > 0) parts.Add(pair.Key + ":" + pair.Value.ToString(CultureInfo.InvariantCulture));
                mutations = string.Join(",", parts);
            }
            string five = string.Format(
                CultureInfo.InvariantCulture, "{0}|{1}|{2}|{3}",
                Kills, EliteKills, levels, mutations);
            // FirstDay is written even when it is 0, so the sighting day always lands in the sixth
            // field, e.g. "5|2|1,1,0||0|3".
            if (FirstSeenDay >= 0) return five + "|" + FirstDay.ToString(CultureInfo.InvariantCulture) + "|" + FirstSeenDay.ToString(CultureInfo.InvariantCulture);
            return FirstDay <= 0 ? five : five + "|" + FirstDay.ToString(CultureInfo.InvariantCulture);
        }

        public static CreatureRecord Decode(string prefab, string raw)
        {
            // Parsing is lenient: a bad or missing field keeps its default. Negative counts clamp
            // to 0 and the sighting day clamps to -1.
            var record = new CreatureRecord { Prefab = prefab ?? "" };
            if (string.IsNullOrWhiteSpace(raw)) return record;
            var fields = raw.Split('|');
            if (fields.Length > 0 && int.TryParse(fields[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out int kills))
                record.Kills = Math.Max(0, kills);
            if (fields.Length > 1 && int.TryParse(fields[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out int eliteKills))
                record.EliteKills = Math.Max(0, eliteKills);
            if (fields.Length > 2 && !string.IsNullOrWhiteSpace(fields[2]))
            {
                // Three groups is the legacy record: they land in the first three
                // ranks and the rest stay zero.
                var parts = fields[2].Split(',');
                // Groups beyond eight are ignored. Unparseable groups stay 0.
                for (int i = 0; i < Math.Min(LevelCount, parts.Length); i++)
                    if (int.TryParse(parts[i], NumberStyles.Integer, CultureInfo.InvariantCulture, out int count))
                        record.Levels[i] = Math.Max(0, count);
            }
            if (fields.Length > 3 && !string.IsNullOrWhiteSpace(fields[3]))
            {
                foreach (string part in fields[3].Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    int sep = part.IndexOf(':');
                    // Entries with no colon or an empty id are skipped.
                    if (sep <= 0) continue;
                    string id = part.Substring(0, sep).Trim();
                    // A repeated id overwrites the earlier one, matching ids without regard to
                    // case. Counts of zero or below are dropped.
                    if (int.TryParse(part.Substring(sep + 1).Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out int count) && count > 0)
                        record.Mutations[id] = count;
                }
            }
            if (fields.Length > 4 && int.TryParse(fields[4], NumberStyles.Integer, CultureInfo.InvariantCulture, out int day))
                record.FirstDay = Math.Max(0, day);
            // Records with no sixth field keep -1, so they count as discovered only through kills.
            if (fields.Length > 5 && int.TryParse(fields[5], NumberStyles.Integer, CultureInfo.InvariantCulture, out int seenDay))
                record.FirstSeenDay = Math.Max(-1, seenDay);
            return record;
        }
    }
}
