namespace CyriBex.Creatures
{
    /// <summary>Pure dimming rules for the Creatures portrait catalogue.</summary>
    public static class CreaturePortraitRules
    {
        /// <summary>
        /// Only creatures that have a trophy can be dimmed. Those without one always show at full
        /// brightness.
        /// </summary>
        public static bool Dim(string trophyPrefab, bool collected) =>
            !string.IsNullOrEmpty(trophyPrefab) && !collected;
    }
}
