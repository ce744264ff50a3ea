// Stand-in for the CyriBex.Core compendium host and book helpers (CompendiumHost, CompendiumBookRules, BookKind, BookEntry, StatMath, DurationText): tabs and entries held in memory.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace CyriBex.Core
{
    public enum BookKind { Creature, Item, Boss }

    public class BookEntry
    {
        public string Id { get; set; }
        public BookKind Kind { get; set; }
        public string Title { get; set; }
        public string Subtitle { get; set; }
        public bool Known { get; set; }
    }

    public static class CompendiumBookRules
    {
        public static string IdFor(BookKind kind, string key) => kind.ToString().ToLowerInvariant() + ":" + key;

        // "GreydwarfShaman" becomes "Greydwarf Shaman"; underscores become spaces.
        public static string SplitWords(string raw)
        {
            if (string.IsNullOrEmpty(raw)) return raw ?? "";
            var text = new StringBuilder();
            for (int i = 0; i < raw.Length; i++)
            {
                char c = raw[i];
                if (c == '_') { text.Append(' '); continue; }
                if (i > 0 && char.IsUpper(c) && char.IsLower(raw[i - 1])) text.Append(' ');
                text.Append(c);
            }
            return text.ToString();
        }
    }

    public static class StatMath
    {
        public enum Tone { Neutral, Good, Bad }
    }
}

namespace CyriBex.UI
{
    using System.Globalization;

    public static class DurationText
    {
        public static string Format(float seconds)
            => seconds >= 60f ? (seconds / 60f).ToString("0.#", CultureInfo.InvariantCulture) + " min" : seconds.ToString("0.#", CultureInfo.InvariantCulture) + " s";
    }
}
