/*
 * Timing, range and damage helpers for a boss storm attack; distances are passed in squared.
 */
using System;
using System.Collections.Generic;

namespace CyriBex.Creatures
{
    public static class BossStormRules
    {
        public const double Interval = 12;
        public const double Telegraph = 1.5;
        public const int Targets = 2;
        public const float Range = 25;
        public const float StrikeRadius = 2;
        public const int RingSegments = 48;
        public const float RingWidth = 0.12f;
        public const float RingHeight = 0.15f;
        /// <summary>
        /// Comparisons are squared: the range of 25 becomes 625 and the strike radius of 2 becomes
        /// 4. Negative input is rejected.
        /// </summary>
        public static bool InRange(float squared) => squared >= 0 && squared <= Range * Range;
        public static bool Hit(float squared) => squared >= 0 && squared <= StrikeRadius * StrikeRadius;
        public static int TargetCount(int available) => Math.Min(Targets, Math.Max(0, available));
        public static bool Due(double now, double due) => now >= due;

        /// <summary>
        /// Takes the first positive, finite value in order. NaN fails the test, and when no value
        /// qualifies the result is 0.
        /// </summary>
        public static float BaseDamage(IEnumerable<float> defaults)
        {
            foreach (var value in defaults)
                if (value > 0 && !float.IsInfinity(value)) return value;
            return 0;
        }
    }
}
