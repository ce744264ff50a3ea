/*
 * Pure checks for relaying a hit. A relay needs a nonzero sender who owns the victim, two distinct
 * creatures, a living attacker, one of three mutation ids, and a squared distance of at most 100 ×
 * 100. Concussive separately counts hits toward a periodic trigger.
 */
using System.Collections.Generic;

namespace CyriBex.Creatures
{
    public static class AcceptedHitMutationRules
    {
        private const float MaxHitDistance = 100f;

        public static bool HasEffect(IList<string> ids)
        {
            return MutationRules.Has(ids, "M27")
                || MutationRules.Has(ids, "M42")
                || MutationRules.Has(ids, "M97");
        }

        public static bool MayRelay(long sender, long victimOwner, bool distinctCreatures,
            bool attackerAlive, IList<string> ids, float distanceSquared)
        {
            return sender != 0L && sender == victimOwner && distinctCreatures && attackerAlive
                && HasEffect(ids) && distanceSquared >= 0f && distanceSquared <= MaxHitDistance * MaxHitDistance;
        }

        /// <summary>Shared once-per-interval shockwave counter and cooldown.</summary>
        public static bool Concussive(ref int hits, ref float last, float now, int interval, float cooldown)
        {
            // A non-positive interval returns false without counting. Otherwise the counter resets
            // on every interval-th hit even when the cooldown then blocks it, so with interval 3 a
            // blocked third hit means waiting for three more.
            if (interval <= 0 || ++hits < interval)
            {
                return false;
            }
            hits = 0;
            if (now - last < cooldown)
            {
                return false;
            }
            last = now;
            return true;
        }
    }
}
