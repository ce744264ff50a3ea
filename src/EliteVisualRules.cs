/*
 * Converts an elite's level and lead mutation category into size and colour numbers. Size grows
 * per level up to a cap and stays 1 for bosses or already synced scale, and tint strength likewise
 * grows per level to its own cap. Rescale swaps one applied size factor for another. The lead
 * category picks an identity colour, given as 0xRRGGBB, a hex string or 0..1 components.
 */
using System;
using System.Collections.Generic;

namespace CyriBex.Creatures;

/// <summary>
/// The colour and size an elite wears, as numbers.
/// </summary>
public static class EliteVisualRules
{
    // The level sets the size.
    public const float ScalePerLevel = 0.03f;
    public const float MaxScale = 1.2f;

    public const float TintBase = 0.10f;
    public const float TintPerLevel = 0.03f;
    public const float MaxTint = 0.34f;

    public const float TintVisible = 0.04f;

    public const float SweepSeconds = 0.25f;

    public static float ScaleFactor(int eliteLevel, bool boss, bool scaleSynced)
    {
        int level = EliteRules.ClampLevel(eliteLevel);
        if (level <= 0 || boss || scaleSynced) return 1f;
        // Level 3 gives 1.09; level 7 would be 1.21 and is held at 1.2.
        return Math.Min(MaxScale, 1f + ScalePerLevel * level);
    }

    /// <summary>Tint strength for an elite's level; zero for non-elites and bosses.</summary>
    public static float TintStrength(int eliteLevel, bool boss)
    {
        int level = EliteRules.ClampLevel(eliteLevel);
        if (level <= 0 || boss) return 0f;
        // Level 1 gives 0.13; level 8 reaches 0.34, exactly the cap.
        return Math.Min(MaxTint, TintBase + TintPerLevel * level);
    }

    /// <summary>Replaces an applied scale factor with a new one; an invalid
    /// applied factor counts as 1.</summary>
    public static float Rescale(float current, float appliedFactor, float newFactor)
    {
        if (appliedFactor <= 0f || float.IsNaN(appliedFactor) || float.IsInfinity(appliedFactor))
            appliedFactor = 1f;
        // Divides out the old factor before applying the new one: a current 1.09 with 1.09 applied
        // and 1.15 new gives 1.15.
        return current * (newFactor / appliedFactor);
    }

    public static float Blend(float from, float to, float strength)
    {
        // Strength is clamped, so the result stays between from and to.
        float clamped = Math.Max(0f, Math.Min(1f, strength));
        return from + (to - from) * clamped;
    }

    public static bool Tints(float eliteStrength, int shellStage)
    {
        // A shell stage above zero tints even a non-elite.
        return eliteStrength > 0f || RimehideMoveRules.ClampStage(shellStage) > 0;
    }

    /// <summary>A refit is needed unless both level and category match.</summary>
    public static bool NeedsRefit(int appliedLevel, string? appliedCategory,
        int level, string? category)
    {
        if (appliedLevel != level) return true;
        // Null and empty categories count as equal.
        return !string.Equals(appliedCategory ?? "", category ?? "", StringComparison.Ordinal);
    }

    /// <summary>The category of the first mutation with a known category, in
    /// list order; empty when there is none.</summary>
    public static string LeadCategory(IList<string>? mutationIds)
    {
        if (mutationIds == null) return "";
        // Unknown ids and ids whose category is empty are skipped.
        for (int i = 0; i < mutationIds.Count; i++)
            if (MutationCatalog.TryGet(mutationIds[i], out MutationDef def)
                && !string.IsNullOrEmpty(def.Category)) return def.Category;
        return "";
    }

    /// <summary>The category's identity colour as 0xRRGGBB; -1 for an unnamed
    /// category.</summary>
    public static int CategoryRgb(string? category)
    {
        switch (category)
        {
            case "Combat": return 0xE0584A;
            case "Movement": return 0x4FD0C0;
            case "Defensive": return 0xA0B0C4;
            case "Aura": return 0xB48AF0;
            case "OnDeath": return 0xF09A3C;
            case "Elemental": return 0x5AA0F5;
            case "Tricks": return 0xE872B8;
            case "Beneficial": return 0x86D96A;
            default: return -1;
        }
    }

    /// <summary>Six-digit hex of the category colour; "" for an unnamed category.</summary>
    public static string CategoryHex(string? category)
    {
        int value = CategoryRgb(category);
        // The hex text is uppercase and zero-padded to six digits.
        return value < 0 ? "" : value.ToString("X6");
    }

    /// <summary>The category colour as 0..1 components; false and white for an
    /// unnamed category.</summary>
    public static bool TryCategoryColor(string? category, out float r, out float g, out float b)
    {
        int rgb = CategoryRgb(category);
        r = g = b = 1f;
        if (rgb < 0) return false;
        // Each byte is divided by 255, so 0xFF0000 gives 1, 0, 0.
        r = ((rgb >> 16) & 0xFF) / 255f;
        g = ((rgb >> 8) & 0xFF) / 255f;
        b = (rgb & 0xFF) / 255f;
        return true;
    }
}
