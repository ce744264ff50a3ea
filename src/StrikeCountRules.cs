/*
 * Rules for strike counting: which hits count, when the quiet mark moves, when an opening pays
 * after a quiet interval, and a four-step flurry counter that pays on its fourth strike.
 */
using HarmonyLib;

namespace CyriBex.Creatures
{
    // Which strikes count, and when an opening or a flurry pays.
    public static class StrikeCountRules
    {
        public const int FlurryPeriod=4;
        public static bool Counts(bool reachedDamage,bool blockHeld)
        {
            return HitAcceptanceRules.ContactDebuff(reachedDamage ,blockHeld);
        }

        public static double QuietMark(double nowSeconds,double previousSeconds,bool kept)
        {
            // The mark moves only when the strike is kept and now is a number; otherwise the
            // previous mark stays.
            return kept && !double.IsNaN(nowSeconds) ? nowSeconds : previousSeconds;
        }

            // The quiet interval is strict, and a disabled reset never pays.
            public static bool OpeningPays(bool struck,double nowSeconds,double lastSeconds,float resetSeconds)
            {
                // When struck is false, the opening pays with no timing check.
                if(!struck)return true;
                // With reset 5 and last 10, now 15 does not pay and 15.1 does; a last mark of 0
                // never pays.
                return resetSeconds>0f && lastSeconds>0d && !double.IsNaN(nowSeconds)
                    && nowSeconds-lastSeconds>resetSeconds;
            }

        /// <summary>
        /// The counter runs 0, 1, 2, 3, so it pays on every fourth counted strike.
        /// </summary>
        public static bool FlurryPays(int count){return count==3;}
        public static int NextFlurry(int count)
        {
            // A negative count is treated as 0.
            if(count<0)count=0;
            int later=count+1;
            return later<FlurryPeriod?later:0;
        }

        public static bool Same(bool opening,int flurry,long last,
            bool seenOpening,int seenFlurry,long seenLast)
        {
            // True only when all three values match.
            return opening==seenOpening && flurry==seenFlurry && last==seenLast;
        }
    }
}
