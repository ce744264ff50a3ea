using System.Collections.Generic;

namespace CyriBex.Creatures;

public static class FrostTrailRules
{
    /// <summary>
    /// The longest time a single footprint keeps a trail active.
    /// </summary>
    public const float MaxSeconds = 3f;

    /// <summary>
    /// Compared squared: 48 × 48 = 2304.
    /// </summary>
    public const float MaxCreatureDistance = 48f;

    public static bool TryDelivery(long sender, long serverId, bool hasCharacter, bool isPlayer, long owner,
        bool elite, IList<string> activeMutations, float distanceSqr)
    {
        // Only an elite with mutation M83 active counts as having a frost trail.
        return AcceptDelivery(sender, serverId, SlowDeliveryRules.IsCreatureSource(hasCharacter, isPlayer, false),
            owner, elite && MutationRules.Has(activeMutations, "M83"), distanceSqr);
    }

    public static bool AcceptDelivery(long sender, long serverId, bool creatureKnown, long creatureOwner,
        bool hasFrostTrail, float creatureDistanceSqr)
    {
        if (sender == 0L || !creatureKnown || !hasFrostTrail) return false;
        // Written as negated comparisons so a NaN distance fails. Negative distances are refused
        // too.
        if (!(creatureDistanceSqr >= 0f) || !(creatureDistanceSqr <= MaxCreatureDistance * MaxCreatureDistance)) return false;
        // Only the server may deliver. An unknown server id of 0 refuses everything.
        return serverId != 0L && sender == serverId;
    }

    public static float ClampSeconds(float seconds)
    {
        // NaN, zero and negative become 0; for example 5 is cut to 3.
        if (float.IsNaN(seconds) || seconds <= 0f) return 0f;
        return seconds > MaxSeconds ? MaxSeconds : seconds;
    }

    /// <summary>
    /// Never shortens a trail and never adds up durations. A new footprint makes the current window fresh again.
    /// </summary>
    public static float Extend(float until, float now, float seconds)
    {
        float duration = ClampSeconds(seconds);
        if (duration <= 0f) return until;
        float next = now + duration;
        // Example: until 10, now 9, seconds 2 gives 11. Seconds 0.5 gives 9.5, so 10 is kept.
        return next > until ? next : until;
    }

    /// <summary>
    /// At now equal to until the trail has already ended.
    /// </summary>
    public static bool InTrail(float until, float now) { return now < until; }

    /// <summary>
    /// Vanilla slipping always counts. Otherwise only the local player slips, while the effect is enabled and the trail lasts.
    /// </summary>
    public static bool Slipping(bool vanilla, bool enabled, bool isLocalPlayer, bool inTrail)
    {
        return vanilla || (enabled && isLocalPlayer && inTrail);
    }

    /// <summary>The older call shape without the enabled switch.</summary>
    public static bool Slipping(bool vanilla, bool isLocalPlayer, bool inTrail)
    {
        return vanilla || (isLocalPlayer && inTrail);
    }
}
