/*
 * Next walks Keys in order and returns the hint for the first key not reported defeated. Greetings
 * from three traders and forge hover text get that hint appended on a new line. TimedHint and
 * HoverCache limit how often the hint and the joined text are rebuilt.
 */
using System;

namespace CyriBex.Creatures
{
    public static class BossHintRules
    {
        /// <summary>
        /// Index i pairs with case i of Hint, so reordering either list changes which hint follows
        /// which key.
        /// </summary>
        private static readonly string[] Keys =
        {
            "defeated_eikthyr", "defeated_gdking", "defeated_bonemass", "defeated_dragon",
            "defeated_goblinking", "defeated_queen", "defeated_fader", "defeated_frozenking_p3"
        };

        /// <summary>
        /// Each case gives a translation key with fallback text.
        /// </summary>
        private static string Hint(int index) => index switch
        {
            0 => Core.Lang.T("creatures.hint_meadows", "Meadows — deer trophies."),
            1 => Core.Lang.T("creatures.hint_black_forest", "Black Forest — ancient seeds."),
            2 => Core.Lang.T("creatures.hint_swamp", "Swamp — withered bones."),
            3 => Core.Lang.T("creatures.hint_mountains", "Mountains — dragon eggs."),
            4 => Core.Lang.T("creatures.hint_plains", "Plains — fuling totems."),
            5 => Core.Lang.T("creatures.hint_mistlands", "Mistlands — a sealbreaker."),
            6 => Core.Lang.T("creatures.hint_ashlands", "Ashlands — bells."),
            7 => Core.Lang.T("creatures.hint_deep_north", "Deep North — malicious blood."),
            _ => "",
        };

        public static string Next(Func<string, bool> defeated)
        {
            // A null callback, like having every key defeated, gives an empty hint.
            if (defeated == null) return "";
            for (int i = 0; i < Keys.Length; i++)
                if (!defeated(Keys[i])) return Hint(i);
            return "";
        }

        public static bool Trader(string prefab) => string.Equals(prefab, "Haldor", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(prefab, "Hildir", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(prefab, "BogWitch", StringComparison.OrdinalIgnoreCase);
        /// <summary>
        /// Matches only the exact Greet trigger, and never on a goodbye.
        /// </summary>
        public static bool Greeting(string prefab, string trigger, bool goodbye) => !goodbye && trigger == "Greet" && Trader(prefab);
        public static bool Forge(string prefab) => string.Equals(prefab, "forge", StringComparison.OrdinalIgnoreCase);
        /// <summary>
        /// An empty hint leaves the text unchanged.
        /// </summary>
        public static string Append(string native, string hint) => string.IsNullOrEmpty(hint) ? native : native + "\n" + hint;

        // Event state is global, so the scan is safely rationed rather than repeated per hover/greeting.
        public sealed class TimedHint
        {
            public const double Seconds = 1;
            private double _until = double.NegativeInfinity;
            private string _hint;

            /// <summary>
            /// Recomputes at most once per second, and a null result is stored as empty so it still
            /// counts as cached. A call at 10.2 caches until 11.2.
            /// </summary>
            public string Get(double now, Func<string> compute)
            {
                if (_hint == null || now >= _until)
                {
                    _hint = compute() ?? "";
                    _until = now + Seconds;
                }
                return _hint;
            }

            public void Reset()
            {
                _hint = null;
                _until = double.NegativeInfinity;
            }
        }

        /// <summary>
        /// Rebuilds the joined text when the native text changes in value or the hint changes by
        /// reference. TimedHint returns the same string object until it recomputes, so the join is
        /// usually skipped.
        /// </summary>
        public sealed class HoverCache
        {
            private string _native, _hint, _text;

            public string Text(string native, string hint)
            {
                if (_text == null || ReferenceEquals(hint, _hint) == false || native != _native)
                {
                    _native = native;
                    _hint = hint;
                    _text = Append(native, hint);
                }
                return _text;
            }
        }
    }
}
