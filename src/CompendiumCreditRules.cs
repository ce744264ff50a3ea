/*
 * Tracks which players contributed to each creature until the creature is finished, and converts
 * contributor lists to and from comma-separated text. Record adds a player to a creature's entry,
 * creating the entry if fewer than 4096 exist. Finish closes the entry once and returns its
 * players. Prune and Clear drop entries. Accept and Visible are stateless checks for incoming hits
 * and sightings.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace CyriBex.Creatures
{
    /// <summary>
    /// Small, Unity-free rules for compendium credit. Each creature entry collects
    /// the players that contributed until it is finished.
    /// </summary>
    public sealed class CompendiumCreditRules<T>
    {
        /// <summary>
        /// A finished entry stays in the dictionary, so later Record calls for that creature fail
        /// until Prune or Clear removes it.
        /// </summary>
        private sealed class Entry { public bool Finished; public readonly HashSet<long> Players = new HashSet<long>(); }
        private readonly Dictionary<T, Entry> entries = new Dictionary<T, Entry>();
        public const int MaxCreatures = 4096, MaxContributors = 64;

        public static long[] DecodeContributors(string raw)
        {
            // Null text, empty text or text over 2048 characters gives no ids. Non-numeric, zero
            // and repeated parts are skipped, and the loop stops once 64 distinct ids are kept, so
            // "5,x,0,5,7" yields 5 and 7.
            if (string.IsNullOrEmpty(raw) || raw.Length > 2048) return Array.Empty<long>();
            var ids = new HashSet<long>();
            foreach (string part in raw.Split(','))
                if (long.TryParse(part, NumberStyles.Integer, CultureInfo.InvariantCulture, out long id) && id != 0 && ids.Add(id) && ids.Count >= MaxContributors) break;
            return ids.ToArray();
        }
        /// <summary>
        /// Ids are cut to the first 64 distinct nonzero values before sorting, so the output is
        /// ascending: {9, 0, 3, 9} becomes "3,9".
        /// </summary>
        public static string EncodeContributors(IEnumerable<long> players) => string.Join(",", players.Where(p => p != 0).Distinct().Take(MaxContributors).OrderBy(p => p).Select(p => p.ToString(CultureInfo.InvariantCulture)));

        /// <summary>
        /// NaN fails the positive test because NaN &gt; 0 is false.
        /// </summary>
        public static bool Accept(long sender, long owner, bool creature, bool player, float healthLost) =>
            sender != 0 && sender == owner && creature && player && healthLost > 0 && !float.IsInfinity(healthLost);

        public bool Record(T creature, long player)
        {
            if (player == 0) return false;
            if (!entries.TryGetValue(creature, out var entry))
            {
                if (entries.Count >= MaxCreatures) return false;
                entries.Add(creature, entry = new Entry());
            }
            // This is true only for a new player on an unfinished entry with fewer than 64
            // contributors. A repeated player makes Add return false.
            return !entry.Finished && entry.Players.Count < MaxContributors && entry.Players.Add(player);
        }
        /// <summary>
        /// The first call marks the entry finished and returns its players. Later calls and unknown
        /// creatures get an empty array.
        /// </summary>
        public long[] Finish(T creature) =>
            entries.TryGetValue(creature, out var entry) && !entry.Finished ? (entry.Finished = true) is var _ && entry.Players.ToArray() is var p ? p : Array.Empty<long>() : Array.Empty<long>();
        public void Prune(Func<T, bool> exists) { foreach (T key in entries.Keys.Where(key => !exists(key)).ToArray()) entries.Remove(key); }
        public void Clear() => entries.Clear();
    }

    /// <summary>Distance and line-of-sight rules for compendium sightings.</summary>
    public static class CreatureSightingRules
    {
        public const float Distance = 40f, CheckSeconds = .5f;
        /// <summary>
        /// The squared distance must be at most 1600 (40 squared), and x and y must lie in 0..1
        /// with a positive depth.
        /// </summary>
        public static bool Visible(float distanceSquared, float x, float y, float depth, bool clear) =>
            distanceSquared >= 0 && distanceSquared <= Distance * Distance && depth > 0 && x >= 0 && x <= 1 && y >= 0 && y <= 1 && clear;
    }
}
