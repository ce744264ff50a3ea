/*
 * The tendriler's signature sweep: which weapon is the sweep, what a start attempt comes to, and
 * the glow and pulses of its warning. Without signatures the sweep runs natively; otherwise a
 * first start commits a warning frame, later starts hold, and the committed frame is released
 * once it is due. The glow rises from the frame's start to its due time, with three pulses spread
 * over it.
 */
using System;
using CyriBex.Creatures.Content;

namespace CyriBex.Creatures
{
    internal enum TendrilerSweepStep
    {
        Native,
        Begin,
        Hold,
        Release
    }

    internal static class TendrilerSweepRules
    {
        public const string SweepName = "Tendriler Sweep";
        public const int PulseCount = 3;

        public static bool IsSweep(string weaponName) => weaponName == SweepName;

        public static TendrilerSweepStep Start(bool pending, CreatureSignatureFrame frame, long localSequence, double now, bool enabled)
        {
            if (!enabled) return TendrilerSweepStep.Native;
            if (!pending) return TendrilerSweepStep.Begin;
            // Only this body's committed frame is released, once it is due.
            return localSequence > 0 && frame.Sequence == localSequence && frame.Phase == CreatureSignaturePhase.Committed && now >= frame.Due
                ? TendrilerSweepStep.Release : TendrilerSweepStep.Hold;
        }

        // 0 at the start, 1 at the due time; e.g. half-way gives 0.5.
        public static float Brightness(double start, double due, double now)
            => due > start && !double.IsNaN(now) ? (float)Math.Max(0d, Math.Min(1d, (now - start) / (due - start))) : 0f;

        // The pulses due by now: one at the start, and one at each further third of the warning.
        public static int Pulses(double start, double due, double now)
            => due > start && now >= start ? Math.Min(PulseCount, (int)(PulseCount * (now - start) / (due - start)) + 1) : 0;
    }
}
