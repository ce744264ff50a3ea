/*
 * Heals a living boss by a tenth of its maximum health when a non-player dies within 15 units
 * (squared distance 225).
 */
using System;

namespace CyriBex.Creatures
{
    public static class BossDevourerRules
    {
        public static bool Eligible(bool playerDeath, bool dead, bool bossAlive, float squaredDistance) =>
            !playerDeath && dead && bossAlive && squaredDistance >= 0 && squaredDistance <= 225;

        public static float Heal(float maximumHealth) => Math.Max(0, maximumHealth) * .1f;
    }
}
