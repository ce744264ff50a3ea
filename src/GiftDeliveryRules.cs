/*
 * Checks both ends of relaying a slain elite's gift mutation. MayRelay checks a relay request
 * against the dead creature's state and the killer's distance, and Accept checks the message the
 * receiving client gets.
 */
namespace CyriBex.Creatures
{
    // Checks for relaying a slain elite's gift mutation to the player who killed it.
    public static class GiftDeliveryRules
    {
        /// <summary>
        /// Seven mutation ids count as gifts; lookups are a linear scan of this array.
        /// </summary>
        public static readonly string[] Ids = { "M78", "M103", "M108", "M110", "M111", "M117", "M120" };
        public const float MaxKillerDistance = 100f;

        public static bool IsGift(string id)
        {
            // A null id is never a gift.
            return id != null && System.Array.IndexOf(Ids, id) >= 0;
        }

        // A stored health of zero or less is dead; NaN is not.
        public static bool Dead(float storedHealth) => !float.IsNaN(storedHealth) && storedHealth <= 0f;

        public static bool MayRelay(bool requester, bool creature, bool tamed, float storedHealth,
            bool elite, System.Collections.Generic.IList<string> activeMutations, string id,
            bool playerAlive, float distanceSqr)
        {
            // The killer must be within 100 units (10000 squared). A NaN distance fails both
            // comparisons.
            return requester && creature && !tamed && Dead(storedHealth) && elite && IsGift(id)
                && MutationRules.Has(activeMutations, id) && playerAlive
                && distanceSqr >= 0f && distanceSqr <= MaxKillerDistance * MaxKillerDistance;
        }

        // Only the server may deliver a gift, to its own player, with the effect on.
        public static bool Accept(long sender, long server, bool ownedPlayer, bool effectOn, string id)
        {
            return server != 0L && sender == server && ownedPlayer && effectOn && IsGift(id);
        }
    }
}
