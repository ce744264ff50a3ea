/*
 * Rising raid waves under harder raids: a raid rises in the second half of its duration, and its
 * rising rows spawn twice as often and one creature larger per group, within the room they have.
 */
using System;

namespace CyriBex.Creatures
{
    public static class RaidWaveRules
    {
        public static bool Rising(float time, float duration) => duration > 0f && time >= duration * 0.5f;

        public static float Interval(float interval, bool rising) => rising ? interval * 0.5f : interval;

        public static int Group(int desired, int remaining, bool rising) => Math.Min(rising ? desired + 1 : desired, remaining);
    }
}
