/*
 * Turns a named difficulty preset, optional custom settings and boss progress into a Plan that
 * later rolls elites. Resolve first finds the highest tier the preset allows (PresetMax) and
 * lowers it by the share of bosses defeated (EffectiveMax). It then picks the preset's chance,
 * tier weights and mutation percent, and the Plan clamps these and zeroes every weight above the
 * cap. Rolls go through EliteRules.Roll with those weights, and MutationCount turns a level and
 * percent into a fixed number of mutations. Every preset name is normalized first, so unknown or
 * null names behave as Normal.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace CyriBex.Creatures;

/// <summary>Named elite presets over the same roll.</summary>
public static class ElitePresetRules
{
    /// <summary>
    /// Preset names; NormalizePreset always returns one of these strings, so callers can compare
    /// against them directly.
    /// </summary>
    public const string Off = "Off";
    public const string Mild = "Mild";
    public const string Normal = "Normal";
    public const string Hard = "Hard";
    public const string Brutal = "Brutal";
    public const string Custom = "Custom";

    /// <summary>
    /// Number of tiers. Every weights array a Plan holds has this length, with index 0 standing for
    /// tier 1.
    /// </summary>
    public const int Levels = 8;
    public const int MaxMutations = 8;
    public const int DefaultMutationPercent = 100;
    public const int MinMutationPercent = 25;
    public const int MaxMutationPercent = 200;

    public static readonly string[] Names =
    {
        Off, Mild, Normal, Hard, Brutal, Custom
    };

    public static readonly string[] BossKeys =
    {
        "defeated_eikthyr", "defeated_gdking", "defeated_bonemass", "defeated_dragon",
        "defeated_goblinking", "defeated_queen", "defeated_fader", "defeated_frozenking_p3"
    };

    /// <summary>
    /// Used by Off, as the fallback whenever custom weights can't be parsed, and as a shared
    /// default for callers. The Normal preset itself rolls NormalPresetWeights, which stop at tier
    /// 3.
    /// </summary>
    public static readonly int[] NormalWeights = { 70, 25, 5, 3, 2, 1, 1, 1 };
    private static readonly int[] NormalPresetWeights = { 70, 25, 5, 0, 0, 0, 0, 0 };
    private static readonly int[] MildWeights = { 80, 16, 4, 0, 0, 0, 0, 0 };
    private static readonly int[] HardWeights = { 45, 30, 15, 6, 2, 1, 1, 0 };
    private static readonly int[] BrutalWeights = { 25, 25, 20, 15, 8, 4, 2, 1 };
    /// <summary>
    /// Mutation count per tier before the percent is applied; the index is the level minus 1.
    /// </summary>
    private static readonly int[] BaseMutations = { 1, 2, 3, 4, 4, 5, 5, 6 };

    private const float MildChance = 5f;
    private const float HardChance = 25f;
    private const float BrutalChance = 40f;

    private const int MildMutationPercent = 50;
    private const int HardMutationPercent = 125;
    private const int BrutalMutationPercent = 150;

    /// <summary>
    /// Trims and matches case-insensitively, so " hard " gives Hard; null or an unknown name gives
    /// Normal.
    /// </summary>
    public static string NormalizePreset(string name)
    {
        if (name != null)
        {
            foreach (string preset in Names)
                if (string.Equals(preset, name.Trim(), StringComparison.OrdinalIgnoreCase))
                    return preset;
        }
        return Normal;
    }

    /// <summary>Highest tier this preset can ever roll.</summary>
    public static int PresetMax(string preset, int customMax)
    {
        int[] weights;
        switch (NormalizePreset(preset))
        {
            case Custom: return ClampMax(customMax);
            case Mild: weights = MildWeights; break;
            case Hard: weights = HardWeights; break;
            case Brutal: weights = BrutalWeights; break;
            default: weights = NormalPresetWeights; break;
        }
        // The last tier with a positive weight is the cap: Normal and Mild give 3, Hard 7 and
        // Brutal 8. Off falls to the default branch and also gives 3.
        for (int i = weights.Length - 1; i >= 0; i--)
            if (weights[i] > 0) return i + 1;
        return 1;
    }

    /// <summary>With boss tiers on, each defeated boss opens the cap by an
    /// equal share. Every boss defeated means the raw setting applies.</summary>
    public static int EffectiveMax(int sliderMax, bool tiersOn, int defeatedBosses)
    {
        int slider = ClampMax(sliderMax);
        if (!tiersOn) return slider;
        // Defeated counts outside 0..8 are clamped.
        int defeated = Math.Max(0, Math.Min(BossKeys.Length, defeatedBosses));
        // Ceiling division of the slider's span above tier 1. With a slider of 5, three bosses
        // give 1 + (3*4 + 7) / 8 = 3, none give 1, and all eight give 5.
        return 1 + (defeated * (slider - 1) + BossKeys.Length - 1) / BossKeys.Length;
    }

    public static Plan Resolve(
        string preset,
        float chancePercent,
        string customWeights,
        float customMutationPercent,
        int maxLevelSetting,
        bool tiersOn,
        int defeatedBosses)
    {
        // The cap is computed for every branch, so even Off carries a MaxLevel, though its zero
        // chance means it never rolls an elite.
        int max = EffectiveMax(PresetMax(preset, maxLevelSetting), tiersOn, defeatedBosses);
        switch (NormalizePreset(preset))
        {
            case Off: return new Plan(0f, max, NormalWeights, DefaultMutationPercent);
            case Mild: return new Plan(MildChance / 100f, max, MildWeights, MildMutationPercent);
            case Hard: return new Plan(HardChance / 100f, max, HardWeights, HardMutationPercent);
            case Brutal: return new Plan(BrutalChance / 100f, max, BrutalWeights, BrutalMutationPercent);
            // Custom takes its chance as a percent (15 becomes 0.15) and rounds the mutation
            // percent; the Plan constructor clamps both.
            case Custom: return new Plan(chancePercent / 100f, max,
                ParseWeights(customWeights), (int)Math.Round(customMutationPercent));
            default: return new Plan(15f / 100f, max, NormalPresetWeights, DefaultMutationPercent);
        }
    }

    public static int ClampMax(int level)
    {
        return Math.Max(1, Math.Min(Levels, level));
    }

    public static int ClampMutationPercent(int percent)
    {
        return Math.Max(MinMutationPercent, Math.Min(MaxMutationPercent, percent));
    }

    /// <summary>Deterministic mutation count for a level; it never rolls.</summary>
    public static int MutationCount(int level, int percent)
    {
        // Levels outside 0..8 are clamped before indexing, which keeps the BaseMutations lookup in
        // range.
        int clampedLevel = EliteRules.ClampLevel(level);
        if (clampedLevel <= 0) return 0;
        double count = BaseMutations[clampedLevel - 1]
            * ClampMutationPercent(percent) / 100d;
        // Rounds halves away from zero and keeps the result within 1..8. Level 3 at 50% is 1.5,
        // giving 2; level 1 at 25% is 0.25, raised to 1; level 8 at 200% is 12, cut to 8.
        return Math.Max(1, Math.Min(MaxMutations,
            (int)Math.Round(count, MidpointRounding.AwayFromZero)));
    }

    /// <summary>
    /// Reads up to eight non-negative integers as tier weights. Any bad token makes the whole text
    /// fall back to the defaults rather than giving a partial result.
    /// </summary>
    public static int[] ParseWeights(string text)
    {
        int[] weights = new int[Levels];
        // A clone is returned on every fallback, so callers can't change the shared NormalWeights
        // array.
        if (string.IsNullOrWhiteSpace(text))
            return (int[])NormalWeights.Clone();

        int used = 0;
        // Commas, semicolons and spaces all separate. "10, 5" splits into "10", "" and "5"; the
        // empty piece is skipped, giving 10 and 5 with the remaining six tiers at zero.
        string[] parts = text.Split(new[] { ',', ';', ' ' });
        foreach (string part in parts)
        {
            if (part.Length == 0) continue;
            // Tokens past the eighth are ignored, not rejected.
            if (used >= Levels) break;
            if (!int.TryParse(part, NumberStyles.Integer, CultureInfo.InvariantCulture, out int weight)
                || weight < 0)
                return (int[])NormalWeights.Clone();
            // Each weight is capped at 1000.
            weights[used++] = Math.Min(weight, 1000);
        }
        // Text made only of separators yields no weights and so gets the defaults.
        return used > 0 ? weights : (int[])NormalWeights.Clone();
    }

    /// <summary>
    /// Joins with commas in the invariant culture, so ParseWeights can read the text back; null
    /// gives an empty string.
    /// </summary>
    public static string FormatWeights(IList<int> weights)
    {
        var parts = new List<string>();
        if (weights != null)
            foreach (int weight in weights)
                parts.Add(weight.ToString(CultureInfo.InvariantCulture));
        return string.Join(",", parts);
    }

    /// <summary>
    /// Asks the callback once per boss key and counts the hits; a null callback counts none.
    /// </summary>
    public static int CountDefeated(Func<string, bool> hasKey)
    {
        if (hasKey == null) return 0;
        int defeated = 0;
        foreach (string key in BossKeys)
            if (hasKey(key)) defeated++;
        return defeated;
    }

    // Weights above the cap are zeroed.
    private static int[] Truncate(int[] weights, int max)
    {
        // Always returns a fresh eight-entry array in which only indexes below max keep their
        // weight, with negatives raised to zero. For Hard with a cap of 3 this gives 45, 30, 15
        // and five zeros.
        int[] result = new int[Levels];
        if (weights == null) return result;
        for (int i = 0; i < max && i < weights.Length && i < Levels; i++)
            result[i] = Math.Max(0, weights[i]);
        return result;
    }

    /// <summary>
    /// Resolved roll settings, clamped on construction; Weights hands out a copy, so the held array
    /// is never exposed.
    /// </summary>
    public readonly struct Plan
    {
        public readonly float Chance;
        public readonly int MaxLevel;
        public readonly int MutationPercent;
        private readonly int[] _weights;

        public Plan(float chance, int maxLevel, int[] weights, int mutationPercent)
        {
            Chance = Math.Max(0f, Math.Min(1f, chance));
            MaxLevel = ElitePresetRules.ClampMax(maxLevel);
            MutationPercent = ElitePresetRules.ClampMutationPercent(mutationPercent);
            _weights = Truncate(weights, MaxLevel);
        }

        /// <summary>
        /// A default Plan has no array, so this returns an empty one instead of null.
        /// </summary>
        public int[] Weights => _weights == null
            ? new int[0] : (int[])_weights.Clone();

        public EliteRules.Elite Roll(float gate, float level)
        {
            return EliteRules.Roll(Chance, _weights, gate, level);
        }

        /// <summary>
        /// Uses the same weights with a caller-supplied chance in place of the stored one.
        /// </summary>
        public EliteRules.Elite Roll(float chance, float gate, float level)
        {
            return EliteRules.Roll(chance, _weights, gate, level);
        }

        public int MutationCount(int level)
        {
            return ElitePresetRules.MutationCount(level, MutationPercent);
        }

        /// <summary>
        /// Levels are 1-based. A level above the cap has a zero weight after truncation and so
        /// reports false.
        /// </summary>
        public bool HasLevelWeight(int level)
        {
            return _weights != null && level > 0
                && level <= _weights.Length && _weights[level - 1] > 0;
        }
    }
}
