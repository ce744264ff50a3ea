/*
 * Whether a custom creature's spawn switch starts on: every creature this plug-in defines spawns
 * by default, and an unknown settings key starts off.
 */
using System;

namespace CyriBex.Creatures.Content
{
    public static class SpawnDefaultRules
    {
        public static readonly string[] Keys =
        {
            "ossuary_knifer", "ossuary_blademan", "ossuary_hewer", "ossuary_crusher", "ossuary_lancer",
            "ossuary_reaper", "ossuary_archer", "ossuary_bolter", "crypt_headsman", "greydwarf_stonecaster",
            "rimehide_jotun", "coffer_lurker", "abyssal_tendriler"
        };

        public static bool Enabled(string settingsKey) => Array.IndexOf(Keys, settingsKey) >= 0;
    }
}
