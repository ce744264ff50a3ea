/*
 * Pure arithmetic for the day bonus: how days, growth and cap give a percentage, how that becomes
 * a health factor and a loot multiplier, and a cache that avoids recomputing it.
 */
namespace CyriBex.Creatures {
    public static class DayScaleRules {
        internal const int DefaultGrowth = 5, DefaultCap = 100;

        /// <summary>
        /// Integer division counts whole ten-day blocks: day 37 with growth 5 gives 15, and day 250
        /// gives 125, capped to 100. The long arithmetic avoids int overflow.
        /// </summary>
        public static int Bonus(bool enabled, int day, int growth, int cap)
            => enabled ? (int)System.Math.Min(cap, (long)growth * (System.Math.Max(0, day) / 10)) : 0;

        public static float Factor(int bonus) => 1f + bonus / 100f;

        public static float DisplayHealth(float stored, float factor) => stored * factor;
        public static float StoredHealth(float displayed, float factor) => displayed / factor;

        /// <summary>
        /// Example: existing 1 with bonus 15 gives 1.15 before the aspect cap.
        /// </summary>
        public static decimal LootMultiplier(decimal existing, int bonus)
            => BossLootRules.CapAspectMultiplier(existing * (1m + bonus / (decimal)DefaultCap));

        public sealed class BonusCache {
            private long _dayLength;
            /// <summary>
            /// Because NaN equals nothing and int.MinValue is never a real day, the first call
            /// computes both the day and the bonus.
            /// </summary>
            private double _seconds = double.NaN;
            private int _day, _bonusDay = int.MinValue, _growth, _cap, _bonus;

            public int Get(double seconds, long dayLength, int growth, int cap) {
                if (seconds != _seconds || dayLength != _dayLength) {
                    _day = (int)(seconds / dayLength);
                    _seconds = seconds;
                    _dayLength = dayLength;
                }
                if (_day != _bonusDay || growth != _growth || cap != _cap) {
                    _bonus = DayScaleRules.Bonus(true, _day, growth, cap);
                    _bonusDay = _day;
                    _growth = growth;
                    _cap = cap;
                }
                return _bonus;
            }
        }
    }
}
