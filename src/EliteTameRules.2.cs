/*
 * Decides what elite status a creature keeps when tamed, grown or bred, plus related tamed-state
 * flags. Lineage clamps the parent's level. A grown creature copies the parent's level and
 * mutations. An inherited offspring keeps each mutation on an independent 0.5 roll, takes a level
 * capped by cap, and has surplus mutations trimmed to the capped level's count.
 */
using System;
using System.Collections.Generic;

namespace CyriBex.Creatures
{
    public static class EliteTameRules
    {
        public const int KindInherit = 1;
        public const int KindGrow = 2;
        public const float InheritChance = 0.5f;

        /// <summary>A missing/default stored health must remain restorable as an infinite (full) health value.</summary>
        public const float MissingHealth = float.PositiveInfinity;

        /// <summary>
        /// Zero, negative and NaN health count as dead, while MissingHealth (positive infinity)
        /// counts as alive.
        /// </summary>
        public static bool Alive(float storedHealth) { return storedHealth > 0f; }

        public static bool KeepsOnTame(bool viaTaming) { return viaTaming; }

        /// <summary>Grown creatures keep the parent's elite; inherited offspring keep each mutation by chance, capped in level.</summary>
        public static EliteRules.Elite Lineage(int kind, EliteRules.Elite parent, int cap, bool inherit,
            Func<float> random, int mutationPercent = 100)
        {
            var none = new EliteRules.Elite { Mutations = Array.Empty<string>() };
            var level = EliteRules.ClampLevel(parent.Level);
            if (level <= 0)
            {
                return none;
            }
            if (kind == KindGrow)
            {
                return new EliteRules.Elite { Level = level, Mutations = (string[])parent.MutationIds.Clone() };
            }
            if (kind != KindInherit || !inherit)
            {
                return none;
            }

            var mutations = new List<string>();
            foreach (var mutation in parent.MutationIds)
            {
                if (random() < InheritChance)
                {
                    mutations.Add(mutation);
                }
            }
            // A cap below 1 still allows level 1; e.g. a clamped parent level 5 with cap 3 gives
            // 3, with cap 0 gives 1, and with cap 8 stays 5.
            var newLevel = Math.Min(level, Math.Max(1, cap));
            if (newLevel < level)
            {
                var count = ElitePresetRules.MutationCount(newLevel, mutationPercent);
                if (mutations.Count > count)
                {
                    // Trimming keeps the earliest surviving mutations in the parent's order, and
                    // no trim happens when the level was not lowered.
                    mutations.RemoveRange(count, mutations.Count - count);
                }
            }
            return new EliteRules.Elite { Level = newLevel, Mutations = mutations.ToArray() };
        }

        public static bool EliteLoot(bool tamed) { return !tamed; }

        public static string[] ActiveMutations(bool tamed, string[] live) { return MutationTargetRules.Active(tamed, live); }
    }
}
