/*
 * Damage multipliers and grant checks for ally attack bonuses, with buff expiry kept as whole
 * milliseconds. Expiry turns a clock reading and a duration into an absolute timestamp, Later
 * merges offered timestamps so expiry only moves forward, and Active tests a timestamp against the
 * clock. HostGrant is the host's own check, MayRelay accepts relays from the server peer or the
 * source's owner, and AcceptGrant lets an owner take a grant only from the server peer.
 */
using System;
using System.Collections.Generic;

namespace CyriBex.Creatures
{
    /// <summary>Owner-issued presentation effects for another ally's attack.</summary>
    public static class AllyOutgoingRules
    {
        public const float DeathRattleBonus = 0.20f;
        public const float DeathRattleSeconds = 10f;
        public const float DeathRattleRadius = 15f;

        public static bool RallyCarrier(bool enabled, bool alive, IList<string> activeMutations)
        {
            return enabled && alive && MutationRules.Has(activeMutations, "M11");
        }

        /// <summary>
        /// Bonuses compound rather than add: a rally bonus of 0.10 with death rattle active gives
        /// 1.10 × 1.20 = 1.32. A zero or negative rally bonus is ignored.
        /// </summary>
        public static float Multiplier(float rallyBonus, bool deathRattleActive)
        {
            float multiplier = 1f;
            if (rallyBonus > 0f)
            {
                multiplier *= 1f + rallyBonus;
            }
            if (deathRattleActive)
            {
                multiplier *= 1f + DeathRattleBonus;
            }
            return multiplier;
        }

        /// <summary>Convert a remaining-duration grace window into the globally comparable timestamp used by buffs.</summary>
        public static long Expiry(double nowSeconds, float durationSeconds)
        {
            // Zero stands for no expiry and always fails Active. For example, now 12.5 s plus 10 s
            // gives 22500 ms.
            if (double.IsNaN(nowSeconds) || nowSeconds <= 0.0
                || float.IsNaN(durationSeconds) || durationSeconds <= 0f)
            {
                return 0;
            }
            return (long)Math.Round((nowSeconds + durationSeconds) * 1000.0);
        }

        /// <summary>Late relays may extend, but must not shorten, the host-authored expiry.</summary>
        public static long Later(long currentMillis, long offeredMillis)
        {
            return offeredMillis > currentMillis ? offeredMillis : currentMillis;
        }

        /// <summary>
        /// The expiry is exclusive: at exactly untilMillis the bonus is already off.
        /// </summary>
        public static bool Active(long untilMillis, double nowSeconds)
        {
            return untilMillis > 0L && !double.IsNaN(nowSeconds) && nowSeconds > 0.0
                && nowSeconds * 1000.0 < untilMillis;
        }

        /// <summary>Host-side re-derivation with server-owned distance and current allies.</summary>
        public static bool HostGrant(bool host, long sender, long sourceOwner, bool hasDeathRattle,
            bool allies, double distanceSquared, float radius, bool alreadyGranted)
        {
            if (!host || sender == 0L || sourceOwner == 0L || sender != sourceOwner)
            {
                return false;
            }
            if (alreadyGranted || !hasDeathRattle || !allies)
            {
                return false;
            }
            // Distances are compared squared, so no square root is taken; radius is widened to
            // double before squaring.
            if (float.IsNaN(radius) || radius <= 0f || double.IsNaN(distanceSquared) || distanceSquared < 0.0)
            {
                return false;
            }
            return distanceSquared <= (double)radius * radius;
        }

        public static bool MayRelay(long sender, long serverPeer, long sourceOwner,
            bool hasDeathRattle, double distanceSquared, float radius)
        {
            // Unlike HostGrant, a relay from the server peer passes even when that peer does not
            // own the source.
            if (sender == 0L || serverPeer == 0L || (sender != serverPeer && sender != sourceOwner))
            {
                return false;
            }
            if (!hasDeathRattle || float.IsNaN(radius) || radius <= 0f
                || double.IsNaN(distanceSquared) || distanceSquared < 0.0)
            {
                return false;
            }
            return distanceSquared <= (double)radius * radius;
        }

        public static bool AcceptGrant(long sender, long serverPeer, bool owner)
        {
            return owner && sender != 0L && serverPeer != 0L && sender == serverPeer;
        }
    }
}
