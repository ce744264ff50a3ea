namespace CyriBex.Creatures
{
    // Boss chips are stale when the HUD changed, the drawn aspects no longer match,
    // or there are aspects but no chips yet.
    public static class NameplateHudRules
    {
        /// <summary>
        /// A null drawn value differs from empty aspects, so it forces one redraw.
        /// </summary>
        public static bool BossChipsStale(bool hudChanged, bool hasChips, string drawn, string aspects)
            => hudChanged || drawn != aspects || (!hasChips && !string.IsNullOrEmpty(aspects));
    }
}
