/*
 * Instances throttle aura rescans to at most one per half second, and Invalidate makes the next
 * TryRefresh pass at once. The static checks decide aura eligibility from a creature's decoded
 * mutation selection, where a null selection permits everything.
 */
using System;

namespace CyriBex.Creatures
{
    /// <summary>Refresh cadence plus selection checks for creatures that may emit area auras.</summary>
    public sealed class AuraCarrierRules
    {
        private double _nextScan = double.NegativeInfinity;

        public bool TryRefresh(double now)
        {
            if (now < _nextScan)
            {
                return false;
            }
            // The next scan is timed from the call that passed, not from the old deadline, so a
            // late call causes no catch-up scans.
            _nextScan = now + 0.5;
            return true;
        }

        public void Invalidate()
        {
            _nextScan = double.NegativeInfinity;
        }

        /// <summary>Whether the creature already selected this aura as its persistent invocation.</summary>
        public static bool MayCarryAura(string[] decodedSelection, string id)
        {
            return decodedSelection == null || Array.IndexOf(decodedSelection, id) >= 0;
        }

        /// <summary>Whether an unselected creature may still receive wild invocations in its active window.</summary>
        public static bool CanCarry(int level, string[] decodedSelection)
        {
            if (level <= 0)
            {
                return false;
            }
            if (decodedSelection == null)
            {
                return true;
            }
            // Any one listed id in the selection is enough. An empty array returns false, while
            // null returns true above.
            foreach (string id in decodedSelection)
            {
                switch (id)
                {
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
