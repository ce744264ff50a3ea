using System;

namespace CyriBex.Creatures
{
    public static class BossSteadfastRules
    {
        // Scales a hit so that, after difficulty scaling, it deals at most
        // five percent of maximum health.
        public static float Scale(float damage, float maximumHealth, float difficultyScale)
        {
            // A non-positive hit or scale leaves the hit unchanged.
            if (damage <= 0 || difficultyScale <= 0) return 1;
            // For example, maximum 1000, damage 100 and scale 1 give 50 / 100 = 0.5. The result is
            // never above 1.
            return Math.Min(1, Math.Max(0, maximumHealth) * 0.05f / (damage * difficultyScale));
        }
    }
}
