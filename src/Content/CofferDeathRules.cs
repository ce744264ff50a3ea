/*
 * Decides whether the dying mimic's tumble is shown, how long it lasts, and the angles at each
 * moment. The rules are pure functions of flags and elapsed time.
 */
using System;

namespace CyriBex.Creatures.Content
{
    // Dying coffer: flight and rebound, closed-form in elapsed time.
    public static class CofferDeathRules
    {
        public const float HingeRelease = 0.17f;
        public const float Flight = 0.59f;
        public const float Rebound = 0.24f;
        public const float NativeLifetime = 2.0f;
        public const float Settled = 1f;

        public static bool Show(bool graphics, bool visible, bool awake, bool shown,
            bool nativeDeath, bool owner, float health)
        {
            // The owner shows it only on a native death. Other clients also show it once health
            // reaches zero.
            return graphics && visible && awake && !shown &&
                (nativeDeath || (!owner && health <= 0f));
        }

        public static float Lifetime(float native)
        {
            // Values below 1, infinities and NaN all fall back to 2 seconds.
            return native >= Settled && !float.IsInfinity(native) ? native : NativeLifetime;
        }

        // Returns lid, jaw, forward settle, shell pitch, roll, yaw.
        public static (float lid, float jaw, float forward, float pitch, float roll, float yaw) Tumble(
            float elapsed)
        {
            // The lid stays on its hinge for 0.17 s, flies until 0.76 s and rebounds until 1.00 s.
            // bounce is a sine hump during the rebound and is zero afterwards.
            float flight = CofferMotionRules.Clamp((elapsed - HingeRelease) / Flight);
            float rebound = CofferMotionRules.Clamp((elapsed - HingeRelease - Flight) / Rebound);
            float eased = CofferMotionRules.Ramp(rebound, 0f, 1f);
            float bounce = rebound >= 1f ? 0f :
                (float)Math.Sin(Math.PI * rebound);
            return (
                1.97f * flight + 0.14f * eased,
                2.10f * flight * (1f - flight),
                0.094f * bounce,
                176f * flight + 17f * bounce + 4f * eased,
                -49f * (1f - flight) + 18f * (float)Math.Sin(Math.PI * flight),
                -29f * flight - 12f * eased);
        }
    }
}
