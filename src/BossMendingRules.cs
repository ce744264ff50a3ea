/*
 * Lets a boss regenerate after its health falls below half while it stays engaged. Each trigger
 * opens a 10-second window that heals 1% of maximum health per second, up to three times. The
 * trigger re-arms only after health climbs back above half. Thirty seconds out of combat reset the
 * whole state.
 */
using System;

namespace CyriBex.Creatures
{
    public static class BossMendingRules
    {
        public const float Threshold = 0.5f;
        public const float Rate = 0.01f;
        public const double Duration = 10;
        public const int MaximumUses = 3;
        public const double FightEndQuietSeconds = 30;
        public const double HealInterval = 1;

        public static bool Engaged(bool alerted, bool hunting, bool sensesLivingTarget) => alerted && (!hunting || sensesLivingTarget);

        public static bool StepDue(BossMendingState state, double now, bool engaged) =>
            !engaged || state.QuietSince > 0 || state.Until <= state.Last || now - state.Last >= HealInterval;

        public static float Step(ref BossMendingState state, double now, float fraction, float maximum, bool engaged)
        {
            if (!engaged)
            {
                if (state.Uses == 0 && state.Until == 0) return 0;
                // The quiet timer starts only once per quiet stretch.
                if (state.QuietSince == 0) { state.QuietSince = now; state.Last = now; }
                if (now - state.QuietSince >= FightEndQuietSeconds)
                    state = default;
                return 0;
            }

            // Returning from quiet moves Last to now, so the quiet stretch is never healed.
            if (state.QuietSince > 0) state.Last = now;
            state.QuietSince = 0;
            if (fraction > Threshold) state.Spent = false;
            // A fraction of exactly 0.5 neither triggers nor re-arms.
            if (now >= state.Until && !state.Spent && state.Uses < MaximumUses && fraction > 0 && fraction < Threshold)
            {
                state.Uses++;
                state.Spent = true;
                state.Until = now + Duration;
                state.Last = now;
            }

            // Heals only the time since Last that falls inside the window. For example, a maximum
            // of 1000 and one elapsed second give 1 * 0.01 * 1000 = 10.
            var active = Math.Max(0, Math.Min(now, state.Until) - state.Last);
            if (active > 0) state.Last = Math.Min(now, state.Until);
            return (float)Math.Min(Duration, active) * Rate * Math.Max(0, maximum);
        }
    }
}
