using System;
using System.Globalization;
using System.Linq;
using CyriBex.Core;

namespace CyriBex.Creatures
{
    /// <summary>
    /// One item a creature can drop, with its chance and amount range.
    /// </summary>
    public readonly struct DropInfo
    {
        public readonly string Name;
        public readonly float Chance;
        public readonly int AmountMin;
        public readonly int AmountMax;
        public readonly string PrefabName;

        public DropInfo(string name, float chance, int min, int max, string prefabName = null)
        {
            Name = name; Chance = chance; AmountMin = min; AmountMax = max; PrefabName = prefabName;
        }

        /// <summary>“60% · 3–8”, or a single amount when it never varies.</summary>
        public string FormatChanceAndAmount()
        {
            // The chance is clamped to 0..1 before scaling, e.g. 0.6 gives 60 and 1.7 gives 100.
            int pct = (int)Math.Round(Math.Max(0f, Math.Min(1f, Chance)) * 100f);
            // Equal bounds print one number, e.g. "60% · 3". Otherwise a dash range is shown, as
            // in "60% · 3–8".
            string amount = AmountMin == AmountMax ? AmountMin.ToString(CultureInfo.InvariantCulture)
                                                   : AmountMin + "–" + AmountMax;
            return pct + "% · " + amount;
        }
    }
}
