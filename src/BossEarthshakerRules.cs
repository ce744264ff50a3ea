/*
 * Sets the timing and the hit test for a periodic area attack. A target within 8 units (squared
 * 64) is hit only when grounded, not jumping, alive and not protected.
 */
namespace CyriBex.Creatures
{
    public static class BossEarthshakerRules
    {
        public const double Interval = 18;
        public const double Windup = .8;
        public const double Knockdown = 1;
        public const double ImpactGrace = .5;
        public const float JumpGrace = .2f;

        public static bool Hit(float squaredDistance, bool grounded, bool jumping, bool alive, bool protectedState) =>
            (squaredDistance >= 0 && squaredDistance <= 64) && grounded && !jumping && alive && !protectedState;
        public static bool Active(double now, double until) => now < until;
    }
}
