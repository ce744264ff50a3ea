using System;
using System.Collections.Generic;

namespace CyriBex.Creatures;

public static class HarvestNodeRules
{
    /// <summary>
    /// 600 s, which is 600000 ms.
    /// </summary>
    public const float Seconds = 600f;
    public const int AreaCap = 3;
    public const float AreaRadius = 30f;
    public const float BaseRadius = 20f;

    /// <summary>
    /// The cast truncates toward zero.
    /// </summary>
    public static long Millis(double seconds) { return (long)(seconds * 1000.0); }
    public static long Expiry(long nowMs) { return nowMs + Millis(Seconds); }
    /// <summary>
    /// An expiry of 0 or below marks a node not placed by these rules.
    /// </summary>
    public static bool Marked(long expiryMs) { return expiryMs > 0; }
    /// <summary>
    /// Horizontal only, compared squared against 30 × 30 = 900.
    /// </summary>
    public static bool Near(float dx, float dz) { return dx * dx + dz * dz <= AreaRadius * AreaRadius; }

    /// <summary>The owner spawns new nodes only outside bases, on found ground, with a free local slot.</summary>
    public static bool MaySpawn(bool owner, bool insideBase, bool haveGround, float groundHeight, int nearby)
    {
        return owner && !insideBase && haveGround && groundHeight >= 0.1f && nearby < AreaCap;
    }

    /// <summary>Reject movement that would drag a node away from its accepted position.</summary>
    public static bool RequestPosition(float dx, float dy, float dz)
    {
        // At most 1 unit of horizontal movement and 3 units of vertical.
        return dx * dx + dz * dz <= 1f && Math.Abs(dy) <= 3f;
    }

    public static int CountNear<T>(IEnumerable<T> nodes, float x, float z, Func<T, long> expiry,
        Func<T, float> nodeX, Func<T, float> nodeZ)
    {
        int count = 0;
        foreach (T node in nodes)
        {
            if (!Marked(expiry(node))) continue; // unmarked nodes do not count toward the cap
            float dx = nodeX(node) - x, dz = nodeZ(node) - z;
            if (Near(dx, dz)) count++;
        }
        return count;
    }

    /// <summary>Skip sources already delivered or waiting after a refusal, then spend the source's receipt on a free slot.</summary>
    public static bool TrySpawn<T>(KillReceiptRules<T> receipts, HarvestRefusalRules<T> refusals,
        T source, double now, bool eligible, Func<int> countRealNodes, Func<T, bool> destroyed, Action create)
    {
        // Delivered and waiting sources are rejected before counting, so a refused source does not
        // recount nodes until its wait ends.
        if (!eligible || receipts.Delivered(source, "M107")
            || refusals.Waiting(source, now)) return false;
        if (countRealNodes() >= AreaCap)
        {
            // A full area puts the source on a 10 s wait.
            refusals.Refuse(source, now);
            return false;
        }
        return receipts.TryDeliver(source, source, "M107", now, true, destroyed, create);
    }

    /// <summary>Only the owner removes a marked node, when it is persistent or has expired.</summary>
    public static bool Remove(bool owner, bool persistent, long nowMs, long expiryMs)
    {
        // A persistent marked node is removed regardless of its expiry time.
        return owner && Marked(expiryMs) && (persistent || nowMs >= expiryMs);
    }
}
