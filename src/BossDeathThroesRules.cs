/*
 * Sizes a delayed burst at twice the strongest finite attack, capped at half the boss's maximum
 * health when that is positive; it reaches 8 units.
 */
using System;
using System.Collections.Generic;

namespace CyriBex.Creatures
{
    public static class BossDeathThroesRules
    {
        public const float Delay = 2;
        public const float Radius = 8;
        public const float MaxHealthShare = .5f;

        public static float Capped(float damage, float maxHealth) =>
            maxHealth > 0 ? Math.Min(damage, maxHealth * MaxHealthShare) : damage;

        public static float Damage(IEnumerable<float> attacks)
        {
            float strongest = 0;
            foreach (var damage in attacks)
                if (!float.IsInfinity(damage) && !float.IsNaN(damage)) strongest = Math.Max(strongest, damage);
            return strongest * 2f;
        }

        /// <summary>
        /// Takes a squared distance, so 64 marks the edge of the 8-unit radius.
        /// </summary>
        public static bool Hit(float squared) => squared >= 0 && squared <= Radius * Radius;
    }
}
