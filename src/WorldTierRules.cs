/*
 * Derives elite caps from a preset and boss-kill progress, deferring every formula to
 * ElitePresetRules. Cap feeds the preset maximum into EffectiveMax, and Rise compares the caps
 * before and after the defeated-boss count changes.
 */
namespace CyriBex.Creatures
{
    // Pure host of the world-tier formulas.
    public static class WorldTierRules
    {
        // The world tier's contribution to a preset's cap.
        public static int Cap(string preset, int sliderMax,
            bool tiersOn, int defeatedBosses)
        {
            return ElitePresetRules.EffectiveMax(
                ElitePresetRules.PresetMax(preset, sliderMax),
                tiersOn, defeatedBosses);
        }

        // The new cap if it rose, else 0. Off, elites off, tiers off and
        // Custom at 0% all give 0.
        public static int Rise(bool elitesOn, bool tiersOn,
            string preset, float chancePercent, int sliderMax,
            int defeatedBefore, int defeatedAfter)
        {
            if (!elitesOn || !tiersOn)
            {
                return 0;
            }
            if (ElitePresetRules.NormalizePreset(preset) == "Off")
            {
                return 0;
            }
            if (ElitePresetRules.NormalizePreset(preset) == "Custom" &&
                chancePercent <= 0f)
            {
                return 0;
            }
            // Tiers are passed as on because the early return already ruled out off. For example,
            // if before is 3 and after is 4, Rise returns 4; an equal or lower after gives 0.
            int before = Cap(preset, sliderMax, true, defeatedBefore);
            int after = Cap(preset, sliderMax, true, defeatedAfter);
            return after > before ? after : 0;
        }
    }
}
