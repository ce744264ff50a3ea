namespace CyriBex.Creatures;

/// <summary>Boss-driven elite scaling.</summary>
public static class WorldTierRules
{
    /// <summary>The ceiling a battle runs under: the preset's own cap, scaled by
    /// defeated bosses when tiers are on.</summary>
    public static int Cap(string preset, int sliderMax, bool tiersOn, int defeatedBosses)
    {
        return ElitePresetRules.EffectiveMax(
            ElitePresetRules.PresetMax(preset, sliderMax), tiersOn, defeatedBosses);
    }

    /// <summary>The minimum elite level a world rises to after one boss. 0 = no rise:
    /// Off (world and Custom chance 0) stays Off, and a world that caps at 0 stays 0.</summary>
    public static int Rise(bool elitesOn, bool tiersOn, string preset, float chancePercent,
        int sliderMax, int defeatedBefore, int defeatedAfter)
    {
        if (!elitesOn || !tiersOn) return 0;
        if (ElitePresetRules.NormalizePreset(preset) == "Off") return 0;
        if (ElitePresetRules.NormalizePreset(preset) == "Custom"
            && chancePercent <= 0f) return 0;
        int before = Cap(preset, sliderMax, true, defeatedBefore);
        int after = Cap(preset, sliderMax, true, defeatedAfter);
        // A rise happens only when the cap grows: cap 3 before and 4 after gives 4; an unchanged
        // cap gives 0.
        return after <= before ? 0 : after;
    }
}
