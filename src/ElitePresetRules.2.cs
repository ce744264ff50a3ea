/*
 * Turns a named difficulty preset and its settings into a Plan that fixes elite chance, top level,
 * per-level weights and mutation percentage. Resolve normalizes the name and takes the preset's
 * highest reachable level, or the custom slider for Custom. With tier scaling on, it lowers that
 * level by bosses defeated, then builds a Plan from the constant tables or from parsed custom
 * weights. The Plan clamps its inputs and zeroes weights above its cap before passing rolls to
 * EliteRules.Roll. ParseWeights and FormatWeights convert weight lists to and from comma text.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace CyriBex.Creatures
{
    /// <summary>Pure named preset policy for elite chance, level cap, weights, and mutation counts.</summary>
    public static class ElitePresetRules
    {
        public const string Off = "Off";
        public const string Mild = "Mild";
        public const string Normal = "Normal";
        public const string Hard = "Hard";
        public const string Brutal = "Brutal";
        public const string Custom = "Custom";
        /// <summary>
        /// Every weight table here has this many entries, one per level, so index i holds the
        /// weight for level i + 1.
        /// </summary>
        public const int Levels = EliteRules.MaxLevel;
        public const int MaxMutations = 8;
        public const int DefaultMutationPercent = 100;
        public const int MinMutationPercent = 25;
        public const int MaxMutationPercent = 200;

        public static readonly string[] Names = { Off, Mild, Normal, Hard, Brutal, Custom };
        public static readonly string[] BossKeys =
        {
            "defeated_eikthyr",
            "defeated_gdking",
            "defeated_bonemass",
            "defeated_dragon",
            "defeated_goblinking",
            "defeated_queen",
            "defeated_fader",
            "defeated_frozenking_p3",
        };
        /// <summary>
        /// Fallback table for Off and for unreadable custom text; unlike NormalPresetWeights it
        /// gives a weight to all eight levels.
        /// </summary>
        public static readonly int[] NormalWeights = { 70, 25, 5, 3, 2, 1, 1, 1 };

        /// <summary>
        /// Chances are percentages; Resolve divides them by 100 before the Plan clamps them to
        /// 0..1.
        /// </summary>
        private const float MildChance = 5f;
        private const float HardChance = 25f;
        private const float BrutalChance = 40f;
        private const int MildMutationPercent = 50;
        private const int HardMutationPercent = 125;
        private const int BrutalMutationPercent = 150;

        private static readonly int[] NormalPresetWeights = { 70, 25, 5, 0, 0, 0, 0, 0 };
        private static readonly int[] MildWeights = { 80, 16, 4, 0, 0, 0, 0, 0 };
        private static readonly int[] HardWeights = { 45, 30, 15, 6, 2, 1, 1, 0 };
        private static readonly int[] BrutalWeights = { 25, 25, 20, 15, 8, 4, 2, 1 };
        /// <summary>
        /// Mutations per level at 100 percent, before MutationCount scales, rounds and caps them.
        /// </summary>
        private static readonly int[] BaseMutations = { 1, 2, 3, 4, 4, 5, 5, 6 };

        /// <summary>A self-contained roll policy. <c>MaxLevel</c> is already tier-filtered.</summary>
        public readonly struct Plan
        {
            public readonly float Chance;
            public readonly int MaxLevel;
            public readonly int MutationPercent;
            private readonly int[] _weights;

            public Plan(float chance, int maxLevel, int[] weights, int mutationPercent)
            {
                Chance = Math.Max(0f, Math.Min(1f, chance));
                MaxLevel = ClampMax(maxLevel);
                MutationPercent = ClampMutationPercent(mutationPercent);
                // Entries past MaxLevel become zero, so EliteRules.Roll, which skips zero weights,
                // can never draw a level above the cap.
                _weights = Truncate(weights, MaxLevel);
            }

            /// <summary>
            /// Returns a copy, so callers cannot change the weights a Plan rolls with.
            /// </summary>
            public int[] Weights => _weights != null ? (int[])_weights.Clone() : new int[0];

            public EliteRules.Elite Roll(float gate, float level) => EliteRules.Roll(Chance, _weights, gate, level);
            /// <summary>
            /// Uses the caller's chance instead of the stored one but keeps the capped weights.
            /// </summary>
            public EliteRules.Elite Roll(float chance, float gate, float level) => EliteRules.Roll(chance, _weights, gate, level);
            public int MutationCount(int level) => ElitePresetRules.MutationCount(level, MutationPercent);
            public bool HasLevelWeight(int level) => _weights != null && level > 0 && level <= _weights.Length && _weights[level - 1] > 0;
        }

        /// <summary>Missing or corrupt input falls back to Normal; Custom is also normalized here.</summary>
        public static string NormalizePreset(string name)
        {
            // The input is trimmed and matched case-insensitively, and the canonical spelling is
            // returned, so " hard" gives "Hard".
            if (name != null)
                foreach (var preset in Names)
                    if (string.Equals(preset, name.Trim(), StringComparison.OrdinalIgnoreCase)) return preset;
            return Normal;
        }

        /// <summary>Highest level with a nonzero reachable weight. Custom uses its sanitized slider cap.</summary>
        public static int PresetMax(string preset, int customMax)
        {
            string normalized = NormalizePreset(preset);
            int[] weights;
            switch (normalized)
            {
                case Custom: return ClampMax(customMax);
                case Mild: weights = MildWeights; break;
                case Hard: weights = HardWeights; break;
                case Brutal: weights = BrutalWeights; break;
                // Off lands here too, so its cap comes from the Normal preset table.
                default: weights = NormalPresetWeights; break;
            }
            // Scans from the top for the last nonzero weight: Normal and Mild give 3, Hard gives
            // 7, Brutal gives 8.
            for (int i = weights.Length - 1; i >= 0; i--) if (weights[i] > 0) return i + 1;
            return 1;
        }

        public static Plan Resolve(string preset, float chancePercent, string customWeights,
            float customMutationPercent, int maxLevelSetting, bool tiersOn, int defeatedBosses)
        {
            int baseMax = PresetMax(preset, maxLevelSetting);
            // For Custom, maxLevelSetting serves as both the slider cap and the base for tier
            // scaling.
            int max = EffectiveMax(baseMax, tiersOn, defeatedBosses);
            switch (NormalizePreset(preset))
            {
                case Off: return new Plan(0f, max, NormalWeights, DefaultMutationPercent);
                case Mild: return new Plan(MildChance / 100f, max, MildWeights, MildMutationPercent);
                case Hard: return new Plan(HardChance / 100f, max, HardWeights, HardMutationPercent);
                case Brutal: return new Plan(BrutalChance / 100f, max, BrutalWeights, BrutalMutationPercent);
                // Math.Round here uses banker's rounding, so 112.5 becomes 112; the Plan then
                // clamps the result to 25..200.
                case Custom: return new Plan(chancePercent / 100f, max, ParseWeights(customWeights),
                    (int)Math.Round(customMutationPercent));
                default: return new Plan(0.15f, max, NormalPresetWeights, DefaultMutationPercent);
            }
        }

        public static int ClampMax(int level) => Math.Max(1, Math.Min(Levels, level));

        public static int ClampMutationPercent(int percent) =>
            Math.Max(MinMutationPercent, Math.Min(MaxMutationPercent, percent));

        /// <summary>Base count for the level times the mutation percentage; a rolled level always gets at least one.</summary>
        public static int MutationCount(int level, int percent)
        {
            int clamped = EliteRules.ClampLevel(level);
            if (clamped <= 0) return 0;
            // Example: level 5 has base 4, and at 150 percent that gives 6.0, so the count is 6.
            double exact = BaseMutations[clamped - 1] * ClampMutationPercent(percent) / 100.0;
            // Level 1 at 50 percent gives 0.5, which rounds away from zero to 1; level 8 at 200
            // percent gives 12, capped at 8.
            return Math.Max(1, Math.Min(MaxMutations, (int)Math.Round(exact, MidpointRounding.AwayFromZero)));
        }

        public static int[] ParseWeights(string text)
        {
            int[] parsed = new int[Levels];
            if (string.IsNullOrWhiteSpace(text)) return (int[])NormalWeights.Clone();
            // Repeated separators make empty tokens, which the loop skips.
            string[] tokens = text.Split(new[] { ',', ';', ' ' });
            int count = 0;
            foreach (string token in tokens)
            {
                if (token.Length == 0) continue;
                // Tokens past the eighth are ignored unparsed, so trailing junk there does not
                // trigger the fallback.
                if (count >= Levels) break;
                // One bad or negative token discards the whole list and returns the fallback
                // table.
                if (!int.TryParse(token, NumberStyles.Integer, CultureInfo.InvariantCulture, out int value) || value < 0)
                    return (int[])NormalWeights.Clone();
                // Fewer than eight tokens leave the remaining levels at zero weight.
                parsed[count++] = Math.Min(value, 1000);
            }
            // Text made only of separators, such as ",,", parses no token and also falls back.
            return count > 0 ? parsed : (int[])NormalWeights.Clone();
        }

        public static string FormatWeights(IList<int> weights)
        {
            var parts = new List<string>();
            if (weights != null)
                foreach (int weight in weights) parts.Add(weight.ToString(CultureInfo.InvariantCulture));
            // Null yields an empty string; the comma output parses back through ParseWeights.
            return string.Join(",", parts);
        }

        public static int CountDefeated(Func<string, bool> hasKey)
        {
            if (hasKey == null) return 0;
            int count = 0;
            // The count can reach at most the number of boss keys, one per key.
            foreach (string key in BossKeys) if (hasKey(key)) count++;
            return count;
        }

        /// <summary>With Tier Scaling on, the slider's levels unlock in step with the bosses defeated.</summary>
        public static int EffectiveMax(int sliderMax, bool tiersOn, int defeatedBosses)
        {
            int slider = ClampMax(sliderMax);
            if (!tiersOn) return slider;
            int defeated = Math.Max(0, Math.Min(BossKeys.Length, defeatedBosses));
            // Integer division floors the unlock: slider 8 with 3 of 8 bosses gives 1 + 21 / 8 =
            // 3, and all 8 bosses restore the full slider.
            return 1 + defeated * (slider - 1) / BossKeys.Length;
        }

        private static int[] Truncate(int[] weights, int max)
        {
            var result = new int[Levels];
            if (weights == null) return result;
            // The result always has Levels entries; negative weights become zero and missing ones
            // stay zero.
            for (int i = 0; i < max && i < weights.Length && i < Levels; i++) result[i] = Math.Max(0, weights[i]);
            return result;
        }
    }
}
