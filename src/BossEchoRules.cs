/*
 * Repeats projectile or area hits at half damage after a delay, granting at most 8 repeats per
 * 1.5-second window.
 */
namespace CyriBex.Creatures
{
    public static class BossEchoRules
    {
        public const double Delay = 1.5;
        public const float DamageScale = .5f;
        public const int MaximumPending = 8;

        public static bool CanQueue(int pending) => pending >= 0 && pending < MaximumPending;
        /// <summary>
        /// A new window opens, with the count reset, once 1.5 seconds have passed since start:
        /// eight grants between 0 and 1 refuse a ninth at 1.4 but allow one at 1.5.
        /// </summary>
        public static bool Grant(ref double start, ref int count, double now)
        {
            if (now - start >= Delay)
            {
                start = now;
                count = 0;
            }
            if (!CanQueue(count)) return false;
            count++;
            return true;
        }
        /// <summary>
        /// An echo is never echoed again.
        /// </summary>
        public static bool Eligible(bool projectile, bool area, bool echo) => !echo && (projectile || area);
        public static float Scale(float multiplier) => multiplier * DamageScale;
        public static bool Due(double now, double due) => now >= due;
    }
}
