/*
 * Decides whether a Frost Trail delivery is accepted and how long its slip effect lasts. A
 * delivery extends a per-player deadline by at most three seconds, InTrail compares game time
 * against that deadline, and Slipping combines it with the game's own slip state.
 */
using System.Collections.Generic;

namespace CyriBex.Creatures
{
    // Pure policy for the Frost Trail: delivery acceptance, duration clamping, expiry and the slip check, testable without the game's network layer.
    public static class FrostTrailRules
    {
        public const float MaxSeconds = 3f;
        // A delivering creature may be at most this far from the recipient.
        public const float MaxCreatureDistance = 48f;

        public static bool TryDelivery(long sender, long serverId, bool hasCharacter, bool isPlayer, long owner,
            bool elite, System.Collections.Generic.IList<string> activeMutations, float distanceSqr)
        {
            bool creatureKnown = SlowDeliveryRules.IsCreatureSource(hasCharacter, isPlayer, false);
            // Only an elite whose active mutations include "M83" counts as having the trail.
            bool hasTrail = elite && MutationRules.Has(activeMutations, "M83");
            return AcceptDelivery(sender, serverId, creatureKnown, owner, hasTrail, distanceSqr);
        }

        // Only the server may deliver, for a known creature that has the Frost Trail and stands within range.
        public static bool AcceptDelivery(long sender, long serverId, bool creatureKnown, long creatureOwner, bool hasFrostTrail, float creatureDistanceSqr)
        {
            if (sender == 0L || !creatureKnown || !hasFrostTrail) return false;
            // A negative or NaN distance fails these comparisons, and the range is 48 squared,
            // 2304.
            if (!(creatureDistanceSqr >= 0f) || !(creatureDistanceSqr <= MaxCreatureDistance * MaxCreatureDistance)) return false;
            // A zero server id rejects every sender.
            return serverId != 0L && sender == serverId;
        }

        // NaN and non-positive values mean "no delivery". This keeps a malformed replicated value from creating an endless trail.
        public static float ClampSeconds(float seconds)
        {
            if (float.IsNaN(seconds) || seconds <= 0f) return 0f;
            return seconds > MaxSeconds ? MaxSeconds : seconds;
        }

        public static float Extend(float until, float now, float seconds)
        {
            // Extend only moves the deadline later. With until 5 and now 4, seconds 10 clamps to 3
            // and gives 7; seconds 0.5 proposes 4.5 and keeps 5.
            float remaining = ClampSeconds(seconds);
            if (remaining <= 0f) return until;
            float proposed = now + remaining;
            return proposed > until ? proposed : until;
        }

        /// <summary>
        /// Strict, so the trail ends exactly at the deadline.
        /// </summary>
        public static bool InTrail(float until, float now) => now < until;
        public static bool Slipping(bool vanilla, bool enabled, bool isLocalPlayer, bool inTrail)
            => vanilla || (enabled && isLocalPlayer && inTrail);
        // Without the enabled switch, for callers that check it elsewhere.
        public static bool Slipping(bool vanilla, bool isLocalPlayer, bool inTrail)
            => vanilla || (isLocalPlayer && inTrail);
    }
}
