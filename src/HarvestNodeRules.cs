/*
 * Sets the rules for the temporary harvest node a slain elite leaves: its lifetime, how many may
 * stand near each other, where one may spawn and when it is removed. Times are in milliseconds and
 * distances are horizontal. TrySpawn ties these to a kill-receipt ledger and a refusal ledger.
 */
using System;
using System.Collections.Generic;

namespace CyriBex.Creatures
{
    // Rules for the temporary harvest node a slain elite leaves: its expiry, the cap
    // per area, where it may spawn and when it is removed.
    public static class HarvestNodeRules
    {
        /// <summary>
        /// A node lives 600 seconds, so Expiry adds 600000 ms.
        /// </summary>
        public const float Seconds = 600f;
        public const int AreaCap = 3;
        public const float AreaRadius = 30f;
        public const float BaseRadius = 20f;

        /// <summary>
        /// The cast truncates toward zero.
        /// </summary>
        public static long Millis(double seconds) => (long)(seconds * 1000.0);
        public static long Expiry(long nowMs) => nowMs + Millis(Seconds);
        // A negative replicated window must not make the node permanent; zero is the
        // ordinary real-node and cleared-node value.
        public static bool Marked(long expiryMs) => expiryMs != 0L;
        /// <summary>
        /// Horizontal only: within 30 units means a squared distance of up to 900.
        /// </summary>
        public static bool Near(float dx, float dz) => dx * dx + dz * dz <= AreaRadius * AreaRadius;
        /// <summary>
        /// Only the owner spawns, outside a base, on found ground at least 0.1 high, with fewer
        /// than three nodes nearby.
        /// </summary>
        public static bool MaySpawn(bool owner, bool insideBase, bool haveGround,
            float groundHeight, int nearby)
            => owner && !insideBase && haveGround && groundHeight >= 0.1f && nearby < AreaCap;

        /// <summary>
        /// A requested position must lie within 1 unit horizontally and 3 vertically of the
        /// reference point.
        /// </summary>
        public static bool RequestPosition(float dx, float dy, float dz)
            => dx * dx + dz * dz <= 1f && Math.Abs(dy) <= 3f;

        /// <summary>
        /// Counts only marked nodes, so real and cleared nodes with a zero expiry do not fill the
        /// area.
        /// </summary>
        public static int CountNear<T>(IEnumerable<T> nodes, float x, float z,
            Func<T, long> expiry, Func<T, float> nodeX, Func<T, float> nodeZ)
        {
            int count = 0;
            foreach (T node in nodes)
                if (Marked(expiry(node)) && Near(nodeX(node) - x, nodeZ(node) - z)) count++;
            return count;
        }

        public static bool TrySpawn<T>(KillReceiptRules<T> receipts, HarvestRefusalRules<T> refusals,
            T source, double now, bool eligible, Func<int> countRealNodes, Func<T, bool> destroyed,
            Action create)
        {
            // An ineligible source, one already delivered under "M107", or one still inside its
            // refusal window gets nothing.
            if (!eligible || receipts.Delivered(source, "M107") || refusals.Waiting(source, now))
                return false;
            // A full area records a refusal, so later attempts wait out the refusal window instead
            // of recounting at once.
            if (countRealNodes() >= AreaCap) { refusals.Refuse(source, now); return false; }
            return receipts.TryDeliver(source, source, "M107", now, true, destroyed, create);
        }

        /// <summary>
        /// Only the owner removes a node, and only a marked one. A persistent node goes at once;
        /// otherwise it goes when the clock reaches expiry, so 599999 against 600000 keeps it.
        /// </summary>
        public static bool Remove(bool owner, bool persistent, long nowMs, long expiryMs)
            => owner && Marked(expiryMs) && (persistent || nowMs >= expiryMs);
    }
}
