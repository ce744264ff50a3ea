/*
 * Numbers and checks for boss reinforcements: where a minion may land, which prefabs each biome
 * code allows, how many to summon and when, and when a twin appears.
 */
using System;

namespace CyriBex.Creatures
{
    public static class BossSpawnRules
    {
        public const int SummonBatch = 2;
        public const int SummonCap = 6;
        public const double SummonInterval = 30;
        public const float SpawnRadius = 5;
        public const float GroundOffset = 0.1f;
        public const float TwinThreshold = 0.5f;
        public const float TwinHealthFraction = 0.3f;
        public const int GroundAttempts = 5;

        /// <summary>
        /// A ground hit must be finite, within 3 units of the origin height, no more than 0.5 below
        /// the liquid surface, and unobstructed.
        /// </summary>
        public static bool Ground(float height, float originHeight, float liquidHeight, bool clear) =>
            !float.IsNaN(height) && !float.IsInfinity(height) && Math.Abs(height - originHeight) <= 3 &&
            liquidHeight <= height + 0.5f && clear;

        /// <summary>
        /// Offsets are relative to the spawn origin. Walkers must lie inside a sphere of radius 10.
        /// Flyers must lie inside a vertical cylinder of radius 10 that runs from 100 below to 3
        /// above.
        /// </summary>
        public static bool SpawnPoint(float x, float y, float z, bool flyer)
        {
            if (float.IsNaN(y) || float.IsInfinity(y)) return false;
            if (!flyer) return x * x + y * y + z * z <= 100;
            return x * x + z * z <= 100 && y >= -100 && y <= 3;
        }

        /// <summary>
        /// Biome codes not listed return an empty pool, so MinionAllowed is false for every prefab
        /// there.
        /// </summary>
        public static string[] MinionPool(int biome)
        {
            switch (biome)
            {
                case 1: return new[] { "Greyling", "Neck" };
                case 8: return new[] { "Greydwarf", "Greydwarf_Elite", "Greydwarf_Shaman" };
                case 2: return new[] { "Draugr", "Skeleton", "Blob" };
                case 4: return new[] { "Wolf", "Fenring" };
                case 16: return new[] { "Goblin", "GoblinBrute", "GoblinShaman" };
                case 512: return new[] { "Seeker", "SeekerBrute", "Tick" };
                case 32: return new[] { "Charred_Melee", "Charred_Archer", "Charred_Mage" };
                default: return Array.Empty<string>();
            }
        }

        public static bool MinionAllowed(int biome, string prefab) =>
            Array.IndexOf(MinionPool(biome), prefab) >= 0;

        /// <summary>
        /// At most 2 per batch and 6 alive: 5 alive gives 1, 0 alive gives 2, and 6 or more gives
        /// 0. Negative counts act as 0.
        /// </summary>
        public static int SummonCount(int alive) =>
            Math.Min(SummonBatch, Math.Max(0, SummonCap - Math.Max(0, alive)));

        public static double SummonNext(double now) => now + SummonInterval;
        /// <summary>
        /// A next time of 0 or less means unscheduled and is never due; TwinProbeDue has no such
        /// guard.
        /// </summary>
        public static bool Due(double now, double next) => next > 0 && now >= next;
        public static bool TwinProbeDue(double now, double next) => now >= next;
        public static double TwinRetry(double now) => now + 1;
        /// <summary>
        /// Fires once, for fractions above 0 up to and including half; the twin gets 30% of maximum
        /// health, and a negative maximum gives 0.
        /// </summary>
        public static bool TwinDue(float fraction, bool used) => !used && fraction > 0 && fraction <= TwinThreshold;
        public static float TwinHealth(float maximum) => Math.Max(0, maximum) * TwinHealthFraction;
    }
}
