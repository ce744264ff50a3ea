/*
 * Governs a timed pull toward a point, capped at 4 units per second and stopping 0.5 short. Moves
 * are shortened before steep surfaces found by a sweep.
 */
using System;

namespace CyriBex.Creatures
{
    public static class BossGravityRules
    {
        public const double Interval = 15;
        public const double Duration = 1;
        public const float Range = 15;
        public const float MaximumSpeed = 4;
        public const float StopDistance = .5f;
        public const float WalkableNormal = .7f;
        public const float SweepGap = .05f;

        /// <summary>
        /// Scales combined x and z motion down to 4 per second: x 3, z 4 and dt 0.5 give speed 5
        /// and a scale of 2/5 = 0.4. Zero or NaN speed or dt gives 0.
        /// </summary>
        public static float CombinedScale(float x, float z, float dt)
        {
            var speed = Math.Sqrt((double)x * x + (double)z * z);
            return !(speed > 0) || !(dt > 0) ? 0 : (float)Math.Min(1, MaximumSpeed * dt / speed);
        }
        public static bool CanMove(bool attached, bool teleporting) => !attached && !teleporting;
        public static bool Discover(double until, double now, bool known) => until > now && !known;
        public static bool Blocks(float normalY) => normalY < WalkableNormal;
        /// <summary>
        /// Hits with a normal Y below 0.7 block, and the move stops 0.05 before the nearest one:
        /// wanting 2 with a blocking hit at 1 allows 0.95. When saturated, no movement is allowed.
        /// </summary>
        public static float Allowed(float wanted, float[] distances, float[] normalsY, int count, bool saturated)
        {
            if (saturated) return 0;
            var safe = wanted;
            for (int i = 0; i < count; i++) if (Blocks(normalsY[i])) safe = Math.Min(safe, Math.Max(0, distances[i] - SweepGap));
            return safe;
        }
        public static bool Pull(bool lineOfSight, float squared, double now, double until) =>
            lineOfSight && now < until && squared > StopDistance * StopDistance && squared <= Range * Range;
        /// <summary>
        /// Moves at most the distance minus the stop gap, and at most 4 per second over the lesser
        /// of dt and the remaining time: distance 3 with dt 0.1 gives 0.4.
        /// </summary>
        public static float Step(float distance, float dt, double remaining) =>
            !(dt > 0) || !(remaining > 0) ? 0 : Math.Min(Math.Max(0, distance - StopDistance), MaximumSpeed * (float)Math.Min(dt, remaining));
    }
}
