/*
 * Static helpers for an outgoing damage bonus. Multiplier stacks an optional rally bonus with the
 * fixed death-rattle bonus, and Expiry, Later and Active keep a millisecond deadline for it.
 * HostGrant, MayRelay and AcceptGrant gate a grant by peer identity, the death-rattle flag and a
 * squared-distance check against a radius.
 */
using System;

namespace CyriBex.Creatures
{
    public static class AllyOutgoingRules
    {
        public const float DeathRattleBonus = 0.2f;
        public const float DeathRattleSeconds = 10f;
        public const float DeathRattleRadius = 15f;

        /// <summary>
        /// The bonuses multiply rather than add: a rally bonus of 0.5 with death rattle active
        /// gives 1.5 * 1.2 = 1.8. A zero, negative or NaN rallyBonus fails the &gt; 0 test and is
        /// ignored.
        /// </summary>
        public static float Multiplier(float rallyBonus, bool deathRattleActive)
        {
            float multiplier = 1f;
            if (rallyBonus > 0f) multiplier *= 1f + rallyBonus;
            if (deathRattleActive) multiplier *= 1f + DeathRattleBonus;
            return multiplier;
        }

        /// <summary>
        /// A NaN or non-positive input returns 0, which Active treats as not active. For example,
        /// now 12.3 and duration 10 give 22300 ms.
        /// </summary>
        public static long Expiry(double nowSeconds, float durationSeconds)
        {
            if (double.IsNaN(nowSeconds) || nowSeconds <= 0.0 || float.IsNaN(durationSeconds) || durationSeconds <= 0f) return 0L;
            return (long)Math.Round((nowSeconds + durationSeconds) * 1000.0);
        }

        /// <summary>
        /// Keeps the later deadline, so a shorter offer never cuts an existing one short.
        /// </summary>
        public static long Later(long currentMillis, long offeredMillis)
        {
            return offeredMillis > currentMillis ? offeredMillis : currentMillis;
        }

        public static bool Active(long untilMillis, double nowSeconds)
        {
            // The check is strict, so at exactly untilMillis the effect is already over.
            return untilMillis > 0L && !double.IsNaN(nowSeconds) && nowSeconds > 0.0 && nowSeconds * 1000.0 < untilMillis;
        }

        public static bool HostGrant(bool host, long sender, long sourceOwner, bool hasDeathRattle, bool allies, double distanceSquared, float radius, bool alreadyGranted)
        {
            // The sender must be nonzero and equal the nonzero source owner, and only the host may
            // grant.
            if (!host || sender == 0L || sourceOwner == 0L || sender != sourceOwner) return false;
            if (alreadyGranted || !hasDeathRattle || !allies) return false;
            if (float.IsNaN(radius) || radius <= 0f || double.IsNaN(distanceSquared) || distanceSquared < 0.0) return false;
            // Squared distances are compared, so with radius 15 the limit is 225.
            return distanceSquared <= (double)radius * radius;
        }

        public static bool MayRelay(long sender, long serverPeer, long sourceOwner, bool hasDeathRattle, double distanceSquared, float radius)
        {
            // Either the server peer or the source owner may send; unlike HostGrant, there is no
            // ally or already-granted check.
            if (sender == 0L || serverPeer == 0L || (sender != serverPeer && sender != sourceOwner)) return false;
            if (!hasDeathRattle || float.IsNaN(radius) || radius <= 0f || double.IsNaN(distanceSquared) || distanceSquared < 0.0) return false;
            return distanceSquared <= (double)radius * radius;
        }

        public static bool AcceptGrant(long sender, long serverPeer, bool owner)
        {
            // Only an owner accepts, and only from the nonzero server peer.
            return owner && sender != 0L && serverPeer != 0L && sender == serverPeer;
        }
    }
}
