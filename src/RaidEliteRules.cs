/*
 * Decides how many elite raids a world gets. It maps a biome value to the global key set when that
 * biome's boss falls, reads and writes a counted "used" key, and derives an allowance from
 * defeated bosses. Limit keeps elites outside raids, and inside raids only while the boss is
 * beaten and the allowance is not spent.
 */
using System;
using System.Globalization;

namespace CyriBex.Creatures
{
    public static class RaidEliteRules
    {
        public const string UsedKey = "MWRaidEliteUsed";

        public static string BossKey(int biome)
        {
            switch (biome)
            {
                case 1: return "defeated_eikthyr";
                case 8: return "defeated_gdking";
                case 2: return "defeated_bonemass";
                case 4: return "defeated_dragon";
                case 16: return "defeated_goblinking";
                case 512: return "defeated_queen";
                case 32: return "defeated_fader";
                case 64: return "defeated_frozenking_p3";
                default: return null;
            }
        }

        public static bool IsServerKey(string name) { return Named(name, UsedKey) || Named(name, "MWRaidRising"); }
        /// <summary>
        /// Matches the bare key, or the key followed by a space and a value, ignoring case; a null
        /// key never matches.
        /// </summary>
        private static bool Named(string key, string name) { return key != null && (key.Equals(name, StringComparison.OrdinalIgnoreCase) || key.StartsWith(name + " ", StringComparison.OrdinalIgnoreCase)); }
        /// <summary>
        /// Integer division halves the clamped boss count: with harder raids, five defeated bosses
        /// and at least five BossKeys, 1 + 5/2 = 3; without harder raids the allowance is 1.
        /// </summary>
        public static int Allowance(int defeatedBosses, bool harderRaids) { return harderRaids ? 1 + Math.Max(0, Math.Min(ElitePresetRules.BossKeys.Length, defeatedBosses)) / 2 : 1; }
        /// <summary>
        /// A set key whose value fails to parse, or parses to zero or less, still counts as one
        /// use.
        /// </summary>
        public static int Used(bool keySet, string value) { if (!keySet) { return 0; } int used; return int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out used) ? Math.Max(1, used) : 1; }
        public static string UsedKeyFor(int used) { return "MWRaidEliteUsed " + used.ToString(CultureInfo.InvariantCulture); }

        public static EliteRules.Elite Limit(EliteRules.Elite elite, bool raid, bool bossDefeated, int used, int allowance)
        {
            return !raid || Allowed(bossDefeated, used, allowance) ? elite : default(EliteRules.Elite);
        }

        public static bool Allowed(bool bossDefeated, int used, int allowance) { return bossDefeated && used < allowance; }
    }
}
