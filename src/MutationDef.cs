/*
 * Describes one creature mutation as an immutable value: its id, category, level and biome gates,
 * three tuning numbers, and a description whose placeholders are filled with formatted durations.
 * The Shown properties pass localization keys built from the lowercased id, together with the
 * built-in text, to Core.Lang.Derived.
 */
using System;
using System.Linq;
using UnityEngine;
using CyriBex.UI;

namespace CyriBex.Creatures
{
    public readonly struct MutationDef
    {
        private readonly string _descriptionTemplate;
        private readonly object[] _durations;
        public readonly string Id, Name, Category, Description;
        public readonly int LowestLevel, Biomes;
        public readonly bool Beneficial, Implemented;
        public readonly float A, B, C; // role-specific multiplier, distance and seconds

        // durationSeconds fills the description's {0}, {1}, ... with formatted durations; without them
        // the description is used as it is.
        public MutationDef(
            string id,
            string name,
            string category,
            int lowestLevel,
            int biomes,
            bool beneficial,
            bool implemented,
            float a,
            float b,
            float c,
            string description = "",
            params float[] durationSeconds
        )
        {
            _descriptionTemplate = description;
            // Durations are formatted once here. ShownText passes both the raw template and these
            // strings, so a translated template can be filled the same way.
            _durations = durationSeconds.Length == 0
                ? null
                : durationSeconds.Select(DurationText.Format).ToArray();
            Description = _durations == null ? description : string.Format(description, _durations);
            Id = id;
            Name = name;
            Category = category;
            LowestLevel = lowestLevel;
            Biomes = biomes;
            Beneficial = beneficial;
            Implemented = implemented;
            A = a;
            B = b;
            C = c;
        }

        public string ShownName
        {
            get
            {
                // A null or empty name is returned as it is, without a lookup.
                return string.IsNullOrEmpty(Name)
                    ? Name
                    : Core.Lang.Derived("creatures.mutation." + Id.ToLowerInvariant(), Name);
            }
        }

        public string ShownText
        {
            get
            {
                if (string.IsNullOrEmpty(Description))
                {
                    return Description;
                }

                string key = "creatures.mutation_text." + Id.ToLowerInvariant();

                return _durations == null
                    ? Core.Lang.Derived(key, Description)
                    : Core.Lang.Derived(key, _descriptionTemplate, _durations);
            }
        }

        public string DisplayCategory
        {
            get
            {
                if (Category != "Existing")
                {
                    return Category;
                }

                // The "Existing" category is split: Fast shows as Movement, and every other id
                // shows as Defensive.
                return Id == "Fast" ? "Movement" : "Defensive";
            }
        }

        public bool AllowsBiome(int biome)
        {
            // A negative Biomes allows every biome; otherwise Biomes is a bit mask. So Biomes 5
            // allows biome 4 but not biome 2, and 0 allows none.
            return Biomes < 0 || (Biomes & biome) != 0;
        }
    }
}
