using System;
using System.Collections.Generic;
using CyriBex.Core;

namespace CyriBex.Creatures;

public static class GiftDeliveryRules
{
    // The farthest the killing player may be from the creature.
    public const float MaxKillerDistance = 100f;

    public static readonly string[] Ids =
    {
        "M110", "M111",
        "M117", "M120"
    };

    // Whether the id is one of the gift mutations.
    public static bool IsGift(string id)
    {
        // A null id is never a gift.
        return id != null && Array.IndexOf(Ids, id) >= 0;
    }

    public static bool Dead(float storedHealth)
    {
        // NaN health is not treated as dead; exactly 0 is.
        return !float.IsNaN(storedHealth) && storedHealth <= 0f;
    }

    /// <summary>Only the requester relays a gift, for a dead untamed elite carrying it, near a living player.</summary>
    public static bool MayRelay(bool requester, bool creature, bool tamed, float storedHealth,
        bool elite, IList<string> activeMutations, string id, bool playerAlive, float distanceSqr)
    {
        // Compared squared against 100 × 100 = 10000. A negative or NaN distance fails.
        return requester && creature && !tamed && Dead(storedHealth) && elite
            && IsGift(id) && MutationRules.Has(activeMutations, id)
            && playerAlive && distanceSqr >= 0f && distanceSqr <= MaxKillerDistance * MaxKillerDistance;
    }

    public static bool Accept(long sender, long server, bool ownedPlayer, bool effectOn, string id)
    {
        // A server id of 0 refuses every delivery.
        return server != 0L && sender == server && ownedPlayer && effectOn && IsGift(id);
    }
}
