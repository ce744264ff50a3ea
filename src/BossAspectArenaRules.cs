/*
 * Constants and predicates for boss arena aspects; each distance test takes a squared distance,
 * rejects negatives and compares it against the squared radius, so a radius of 30 means 900.
 */
using HarmonyLib;
using UnityEngine;

namespace CyriBex.Creatures
{
    public static class BossAspectArenaRules
    {
        public const double TickInterval = 0.5d;
        public const float WintryRadius = 30f;
        public const float NativeFireGrace = 0.25f;
        public const double HexInterval = 20d;
        public const float HexDuration = 8f;
        public const float HexRadius = 25f;
        public const float HexStaminaRegen = 0.5f;
        public const float WarcallerRadius = 30f;
        public const float WarcallerDamage = 1.2f;
        public const float WarcallerSpeed = 1.15f;
        public const float WarcallerLease = 2f;
        public const double WarcallerPulse = 4d;

        /// <summary>
        /// Allies must be alive, untamed, and neither player nor boss, and the boss must still be
        /// alive.
        /// </summary>
        public static bool Warcaller(bool bossAlive, bool alive, bool player, bool boss, bool tamed, float distanceSquared)
        { return bossAlive && alive && !player && !boss && !tamed && distanceSquared >= 0f && distanceSquared <= WarcallerRadius * WarcallerRadius; }
        public static bool HexCandidate(bool alive, float distanceSquared)
        { return alive && distanceSquared >= 0f && distanceSquared <= HexRadius * HexRadius; }
        /// <summary>
        /// Active only while until is still ahead and no further ahead than HexDuration, so a
        /// far-future value counts as inactive.
        /// </summary>
        public static bool HexActive(double now, double until) { return now < until && until <= now + HexDuration; }
        /// <summary>
        /// A next of zero or less means unscheduled and is never due.
        /// </summary>
        public static bool Due(double now, double next) { return next > 0d && now >= next; }
        public static bool KeepCold(bool weatherUpdate, bool coldPresent) { return weatherUpdate && coldPresent; }
        public static bool Wintry(bool engaged, bool nearFire, float distanceSquared)
        { return engaged && !nearFire && distanceSquared >= 0f && distanceSquared <= WintryRadius * WintryRadius; }
    }
}
