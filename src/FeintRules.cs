/*
 * Holds the pure state machine for a feint: a press arms it, the first frame where the effect can
 * start begins a timed hold, and the hold releases once its seconds have passed. The caller keeps
 * the pending flag and the hold start, and passes them by reference each frame.
 */
namespace CyriBex.Creatures
{
    // The decision behind the Feint ability's hold, extracted so the rule - armed once, started when the effect can be applied, held for its seconds, then released - is unit-testable without the game engine.
    public static class FeintRules
    {
        // No timer running.
        public const float Idle = float.NegativeInfinity;

        // Whether a feint is armed or still holding.
        public static bool Waiting(bool pending, float holdFrom) => pending || holdFrom > Idle;

        // Arms a feint unless a hold is already running; a press while one is holding is not a second feint.
        public static bool Arm(ref bool pending, float holdFrom)
        {
            if (holdFrom > Idle) return false;
            pending = true;
            return true;
        }

        // Drives one guarded frame and returns the verdict for the caller to act on. holdFrom is the running hold's start, or Idle; canStart is whether the effect can be applied yet.
        public static FeintStep Step(ref bool pending, ref float holdFrom, float now, bool canStart,
            float seconds, out float held)
        {
            held = 0f;
            // For example, a hold started at 10 with 1.5 seconds: at 11, held is 1 and the result
            // is Holding; at 11.5 the timer resets to Idle and the result is Released.
            if (holdFrom > Idle)
            {
                held = now - holdFrom;
                if (held < seconds) return FeintStep.Holding;
                holdFrom = Idle;
                return FeintStep.Released;
            }
            if (!pending || !canStart)
            {
                return FeintStep.Free;
            }
            pending = false;
            // A zero, negative or NaN duration consumes the armed press without starting a hold.
            if (!(seconds > 0f))
            {
                return FeintStep.Free;
            }
            holdFrom = now;
            return FeintStep.Started;
        }
    }
}
