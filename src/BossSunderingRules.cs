using System;

namespace CyriBex.Creatures
{
    public static class BossSunderingRules
    {
        /// <summary>
        /// Doubles only a positive cost, and only while sundering.
        /// </summary>
        public static float Stamina(float cost, bool sundering) =>
            sundering && cost > 0 ? cost * 2 : cost;

        // Twice the durability lost in a hit; a gain in durability yields nothing.
        public static float ExtraWear(float before, float after) => Math.Max(0, before - after) * 2;
    }
}
