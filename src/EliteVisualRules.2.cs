using System;
using System.Collections.Generic;
using System.Reflection.Emit;
using HarmonyLib;
using UnityEngine;

namespace CyriBex.Creatures
{
    /// <summary>
    /// Pure scale/tint rules — the strength curve, the rescale and the blend.
    /// </summary>
    public static class EliteVisualRules
    {
        public const float ScalePerLevel = 0.03f;
        public const float MaxScale = 1.2f;  // 20% ceiling — past this they read as a different model, not a stronger one.
        public const float TintBase = 0.10f;
        public const float TintPerLevel = 0.03f;
        public const float MaxTint = 0.34f;
        public const float TintVisible = 0.04f;
        public const float SweepSeconds = 0.25f;

        /// <summary>Bosses and synced scales keep their own size.</summary>
        public static float ScaleFactor(int eliteLevel, bool boss, bool scaleSynced)
        {
            var level = EliteRules.ClampLevel(eliteLevel);
            return level <= 0 || boss || scaleSynced
                ? 1f : Math.Min(MaxScale, 1f + ScalePerLevel * level);
        }

        /// <summary>Bosses keep their own paint.</summary>
        public static float TintStrength(int eliteLevel, bool boss)
        {
            var level = EliteRules.ClampLevel(eliteLevel);
            // For example, level 1 gives 0.13, and level 8 reaches MaxTint at 0.34.
            return level <= 0 || boss ? 0f : Math.Min(MaxTint, TintBase + TintPerLevel * level);
        }

        /// <summary>Undoes the applied factor and applies the new one; an unusable applied factor counts as 1.</summary>
        public static float Rescale(float current, float appliedFactor, float newFactor)
        {
            // Zero, negative, NaN or infinite factors count as 1, so the division always has a
            // usable divisor.
            if (appliedFactor <= 0f || float.IsNaN(appliedFactor) || float.IsInfinity(appliedFactor))
            {
                appliedFactor = 1f;
            }
            // For example, 1.12 applied at 1.12 and rescaled to 1.2 gives 1.2.
            return current * (newFactor / appliedFactor);
        }

        public static float Blend(float from, float to, float strength)
        {
            // Strength is clamped to [0,1], so the result stays between from and to.
            return from + (to - from) * Math.Max(0f, Math.Min(1f, strength));
        }

        /// <summary>A rimehide stage paints like an elite does, and cancels like one does.</summary>
        public static bool Tints(float eliteStrength, int shellStage)
        {
            return eliteStrength > 0f || RimehideMoveRules.ClampStage(shellStage) > 0;
        }

        /// <summary>Only a change of level — or a change of what leads — moves it again.</summary>
        public static bool NeedsRefit(int appliedLevel, string appliedCategory, int level, string category)
        {
            return appliedLevel != level
                   || !string.Equals(appliedCategory ?? "", category ?? "", StringComparison.Ordinal);
        }

        /// <summary>Every creature picks up only its own first modifier, not one per class — two Combat rolls still paint Combat red.</summary>
        public static string LeadCategory(IList<string> mutationIds)
        {
            if (mutationIds == null)
            {
                return "";
            }
            for (var i = 0; i < mutationIds.Count; ++i)
            {
                // Unknown ids and mutations without a category are skipped, and the first usable
                // one decides.
                if (MutationCatalog.TryGet(mutationIds[i], out var mutation) && !string.IsNullOrEmpty(mutation.Category))
                {
                    return mutation.Category;
                }
            }
            return "";
        }

        /// <summary>One readable colour per category; -1 for an unknown one.</summary>
        public static int CategoryRgb(string category)
        {
            // Matching is exact and case-sensitive, so any other spelling returns -1.
            switch (category)
            {
                case "Combat": return 0xE0584A;
                case "Movement": return 0x4FD0C0;
                case "Defensive": return 0xA0B0C4;
                case "Aura": return 0xB48AF0;
                case "OnDeath": return 0xF09A3C;
                case "Elemental": return 0x5AA0F5;
                case "Tricks": return 0xE872B8;
                case "Beneficial": return 0x86D96A;
            }
            return -1;
        }

        public static string CategoryHex(string category)
        {
            var rgb = CategoryRgb(category);
            // X6 pads to six digits, for example 0x4FD0C0 gives "4FD0C0".
            return rgb < 0 ? "" : rgb.ToString("X6");
        }

        public static bool TryCategoryColor(string category, out float r, out float g, out float b)
        {
            var rgb = CategoryRgb(category);
            // The outputs are white when the category is unknown.
            r = g = b = 1f;
            if (rgb < 0)
            {
                return false;
            }
            // For example, 0xE0584A gives r 224/255 ≈ 0.878, g 88/255 ≈ 0.345 and b 74/255 ≈
            // 0.290.
            r = ((rgb >> 16) & 0xFF) / 255f;
            g = ((rgb >> 8) & 0xFF) / 255f;
            b = (rgb & 0xFF) / 255f;
            return true;
        }
    }
}
