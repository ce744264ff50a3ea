/*
 * Holds the boss fight order and its lookups, plus a cache that filters a comma-separated boss
 * list by an enabled check.
 */
using System;
using System.Collections.Generic;

namespace CyriBex.Creatures
{
    public static class BossOrderRules
    {
        // Boss defeat keys in the order the fights must be won.
        public static readonly IReadOnlyList<string> Keys = Array.AsReadOnly(new[] {
            "defeated_eikthyr", "defeated_gdking", "defeated_bonemass", "defeated_dragon",
            "defeated_goblinking", "defeated_queen", "defeated_fader", "defeated_frozenking_p3"
        });

        /// <summary>
        /// Parallel to Keys by index: Names[i] is the display token for Keys[i].
        /// </summary>
        static readonly string[] Names = { "$enemy_eikthyr", "$enemy_gdking", "$enemy_bonemass",
            "$enemy_dragon", "$enemy_goblinking", "$enemy_seekerqueen", "$enemy_fader", "$enemy_frozenking" };

        /// <summary>
        /// Keys that are unknown or null yield null.
        /// </summary>
        public static string NameToken(string key)
        {
            for (var i = 0; i < Keys.Count; i++) if (Keys[i] == key) return Names[i];
            return null;
        }

        // Name the defeat key directly before the requested fight, unless either is already defeated.
        public static string RequiredBoss(bool enabled, string bossKey, Func<string, bool> defeated)
        {
            if (!enabled || defeated == null) return null;
            // The plain frozen king key is treated as the third-phase key that Keys uses.
            var fight = bossKey == "defeated_frozenking" ? "defeated_frozenking_p3" : bossKey;
            // Starting at 1 leaves the first boss with no prerequisite. Example: defeated_bonemass
            // sits at index 2 and returns defeated_gdking unless bonemass or gdking is already
            // defeated. Keys not in the list return null.
            for (var i = 1; i < Keys.Count; i++)
            {
                if (Keys[i] != fight) continue;
                if (defeated(fight) || defeated(Keys[i - 1])) return null;
                return Keys[i - 1];
            }
            return null;
        }

        public static string Message(string previousName) => $"Defeat {previousName} first.";
    }

    public sealed class BossSelectionCacheRules
    {
        string _raw;
        string _active;
        ulong _settings;

        /// <summary>
        /// Returns the cached result while the raw list and the settings stamp are unchanged.
        /// Otherwise it keeps each entry whose part before the first '.' passes enabled, so
        /// "a.x,b.y" with only "a" enabled gives "a.x".
        /// </summary>
        public string Resolve(string raw, ulong settings, Func<string, bool> enabled)
        {
            if (_active != null && _raw == raw && _settings == settings) return _active;
            var kept = new List<string>();
            foreach (var name in raw.Split(','))
                if (enabled(name.Split('.')[0])) kept.Add(name);
            _raw = raw;
            _settings = settings;
            _active = string.Join(",", kept);
            return _active;
        }
    }
}
