/*
 * Throttles a periodic scan to at most once per half second through _nextScan, and Invalidate
 * forces the next call to pass. CanCarry is a separate static check on a level and an optional
 * list of prefab names.
 */
namespace CyriBex.Creatures
{
    public sealed class AuraCarrierRules
    {
        /// <summary>
        /// Negative infinity lets the very first TryRefresh succeed.
        /// </summary>
        private double _nextScan = double.NegativeInfinity;

        public bool TryRefresh(double now)
        {
            // For example, a refresh at 3.0 sets 3.5, so a call at 3.4 returns false and one at
            // 3.5 returns true.
            if (now < _nextScan) return false;
            _nextScan = now + 0.5;
            return true;
        }

        public void Invalidate()
        {
            _nextScan = double.NegativeInfinity;
        }

        public static bool CanCarry(int level, string[] decodedSelection)
        {
            if (level <= 0) return false;
            // A null selection means no filter, so any positive level passes, while an empty array
            // returns false.
            if (decodedSelection == null) return true;
            foreach (string prefab in decodedSelection)
            {
                switch (prefab)
                {
                    // Matching is exact and case-sensitive against these names, and the first
                    // match wins.
                    case "M57":
                    case "M58":
                    case "M60":
                    case "M61":
                    case "M63":
                    case "M64":
                    case "M65":
                    case "M116":
                    case "M118":
                    case "M119":
                        return true;
                }
            }
            return false;
        }
    }
}
