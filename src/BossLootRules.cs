/*
 * Pure helpers behind boss loot: the set count from players in range, squared distance tests,
 * counting distinct keys, and flattening extra drop sets.
 */
using System;
using System.Collections.Generic;

namespace CyriBex.Creatures
{
    public static class BossLootRules
    {
        public const float DefaultRange = 50f;

        /// <summary>
        /// Zero or one player yields the single normal set; two or more yield one set per player.
        /// </summary>
        public static int DropSetCount(int playersInRange, bool enabled) =>
            enabled && playersInRange > 1 ? playersInRange : 1;

        /// <summary>An aspect loot multiplier is held to LootRules.MaxFactor.</summary>
        public static decimal CapAspectMultiplier(decimal multiplier) => Math.Min(multiplier, (decimal)LootRules.MaxFactor);

        public static float ResolveRange() => DefaultRange;

        /// <summary>
        /// Rejects NaN or negative distances and NaN or non-positive ranges; otherwise compares
        /// against the range squared, so at range 50 a squared distance of 2500 is inside.
        /// </summary>
        public static bool WithinRange(float distanceSquared, float range)
        {
            if (float.IsNaN(distanceSquared) || distanceSquared < 0f) return false;
            if (float.IsNaN(range) || range <= 0f) return false;
            return distanceSquared <= range * range;
        }

        public static float? PlayerDistanceSquared(float? zdoDistanceSquared, float? publicDistanceSquared) =>
            zdoDistanceSquared ?? publicDistanceSquared;

        /// <summary>
        /// Entries with a null distance are skipped and repeated keys count once, so one player
        /// reported twice adds 1.
        /// </summary>
        public static int CountInRange<TKey>(IEnumerable<KeyValuePair<TKey, float?>> distancesSquared, float range)
        {
            if (distancesSquared == null) return 0;
            var inRange = new HashSet<TKey>();
            foreach (var candidate in distancesSquared)
                if (candidate.Value.HasValue && WithinRange(candidate.Value.Value, range))
                    inRange.Add(candidate.Key);
            return inRange.Count;
        }

        /// <summary>
        /// Flattens the sets into one list in order, skipping null sets, null items and amounts of
        /// zero or less.
        /// </summary>
        public static List<KeyValuePair<TItem, int>> ExtraEntries<TItem>(IEnumerable<IList<KeyValuePair<TItem, int>>> extraSets)
            where TItem : class
        {
            var entries = new List<KeyValuePair<TItem, int>>();
            if (extraSets == null) return entries;
            foreach (var set in extraSets)
                if (set != null)
                    foreach (var entry in set)
                        if (entry.Key != null && entry.Value > 0) entries.Add(entry);
            return entries;
        }
    }
}
