/*
 * Gives half the stamina lost, capped at half of before: 100 falling to 40 gives 30.
 */
using System;

namespace CyriBex.Creatures
{
    public static class BossDrainingRules
    {
        public static float Stamina(float before, float after) =>
            Math.Min(Math.Max(0, before), Math.Max(0, before - after)) * .5f;
    }
}
