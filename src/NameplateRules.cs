/*
 * Pure helpers that turn creature and boss state into nameplate text and layout numbers. They
 * build mutation lists cut to a character budget, star-level and tame tags, boss headings and HP
 * strings, row and bar geometry, and checks that tell a caller when drawn text is stale. Mutation
 * names and colours come from MutationCatalog and EliteVisualRules lookups, and Colored wraps text
 * in rich-text color tags. The class holds no state: callers keep what they last drew and pass it
 * back in, as BossHpChanged does through its ref parameters.
 */
using System;
using System.Collections.Generic;
using System.Text;
using UnityEngine;
using static CyriBex.Creatures.DamageNumberRules;

namespace CyriBex.Creatures
{
    public static class NameplateRules
    {
        public const string MutationSeparator  = " · ";
        public const string TagSeparator       = " · ";
        public const int DefaultMaxMutationChars = 36;
        public const char Ellipsis = '…';

        public const string Star = "★";
        public const float BarWidth = 140f, BarHeight = 5f;
        /// <summary>
        /// Lays a row of word widths out centred on x = 0, with MutationWordGap between neighbours.
        /// With widths 20 and 30: Width = 50 + 8 = 58, and the centres are -19 and 14, so the row
        /// spans -29 to 29. An empty list gives Width 0, because the gap count is clamped at zero.
        /// </summary>
        public readonly struct MeasuredRow
        {
            public readonly float Width;
            public readonly float[] Centers;

            public MeasuredRow(IList<float> widths)
            {
                Centers = new float[widths.Count];
                float total = 0f;
                for (int i = 0; i < widths.Count; i++) total += widths[i];
                float gap = MutationWordGap;
                Width = total + Math.Max(0, widths.Count - 1) * gap;
                float left = -Width * 0.5f;
                for (int i = 0; i < widths.Count; i++)
                {
                    Centers[i] = left + widths[i] * 0.5f;
                    left += widths[i] + gap;
                }
            }
        }

        public readonly struct RowLayout
        {
            public readonly float NameBottom;
            public readonly float MutationBottom;
            public readonly float NameCenter;
            public readonly float AlertCenter;

            /// <summary>
            /// The name row sits 4px above healthTop, and the mutation row sits one NameHeight plus
            /// RowGap above that. When there is an alert, the name shifts left by half of (RowGap +
            /// alertWidth). AlertCenter then puts the alert just right of the name: nameWidth 100
            /// and alertWidth 20 give NameCenter -12 and AlertCenter 52.
            /// </summary>
            public RowLayout(float healthTop, float nameWidth, float alertWidth)
            {
                NameBottom = healthTop + 4f;
                MutationBottom = NameBottom + NameHeight + RowGap;
                float alert = alertWidth > 0f ? RowGap + alertWidth : 0f;
                NameCenter = -alert * 0.5f;
                AlertCenter = (nameWidth + RowGap) * 0.5f;
            }
        }

        // A bar from one 140px template: the x scale is the share.
        public static float BarScale(float target, float size)
            => float.IsNaN(size) || float.IsNaN(target) || size < 0.01f || target <= 0f ? 1f : target / size;

        /// <summary>
        /// Same as the two-argument FormatMutations: mutation names joined, then cut to maxChars.
        /// </summary>
        public static string MutationLabel(IList<string> ids, int maxChars)
            => FormatMutations(ids, maxChars);

        // Nameplate noise is capped by count rather than string widths.
        public const int NameplateMutationLimit = 2;
        /// <summary>
        /// The only id that VisibleMutations drops when hideVeiled is set.
        /// </summary>
        public const string VeiledMutationId = "M94";

        // A boss gets its own bar, wider and taller than the normal one.
        public const float BossBarWidth = 600f, BossBarHeight = 8f;
        public const float BossNameSize = 20f, BossHpSize = 12f, BossPlateGap = 24f;
        public const float MutationSize = 11f, MutationSpacing = 0f, MutationGap = 4f, MutationHeight = 16f;
        /// <summary>
        /// MeasuredRow and RowLayout read NameHeight, RowGap and MutationWordGap, so changing these
        /// moves every plate row.
        /// </summary>
        public const float NameHeight = 24f, RowGap = 4f, MutationWordGap = 8f;
        public const float ChipHeight = 22f, ChipGap = 6f, ChipPad = 10f, ChipSize = 13f;

        /// <summary>
        /// Trims trailing spaces and star glyphs only, so "Grak ★★" becomes "Grak", and null
        /// becomes "".
        /// </summary>
        public static string BossTitle(string name) => (name ?? "").TrimEnd(' ', Star[0]);

        /// <summary>
        /// Negative values clamp to 0 and fractions round up, so 12.2 of 40 reads "13 / 40".
        /// </summary>
        public static string BossHp(float current, float maximum)
            => Math.Ceiling(Math.Max(0f, current)).ToString(System.Globalization.CultureInfo.InvariantCulture)
             + " / " + Math.Ceiling(Math.Max(0f, maximum)).ToString(System.Globalization.CultureInfo.InvariantCulture);

        /// <summary>
        /// Returns 0 when the plate clears the boss rect grown by gap on each side. Otherwise it
        /// returns the shift that puts plate.YMax at boss.YMin - gap. The &lt;= on YMax means a
        /// plate that already sits exactly on that edge counts as clear, which lets the multi-boss
        /// loop settle.
        /// </summary>
        public static float PlateOffset(ScreenRect boss, ScreenRect plate, float gap)
            => plate.XMax < boss.XMin - gap || plate.XMin > boss.XMax + gap
               || plate.YMax <= boss.YMin - gap || plate.YMin > boss.YMax + gap
                ? 0f : boss.YMin - gap - plate.YMax;

        // The settled controller offset is the sum of every obstructing boss, not merely the
        // first boss in list order. Otherwise a tall middle card can still overlap a far boss
        // above it, or a later larger resolve can walk every caller back into that first boss.
        public static float PlateOffset(IList<ScreenRect> bosses, ScreenRect plate, float gap)
        {
            float offset = 0f;
            if (bosses == null) return offset;
            // At most one pass per boss. A pass that finds no overlap ends the loop early, and
            // null or empty lists return 0.
            for (int guard = 0; guard < bosses.Count; guard++)
            {
                bool obstructed = false;
                for (int i = 0; i < bosses.Count; i++)
                {
                    float delta = PlateOffset(bosses[i],
                        new ScreenRect(plate.XMin, plate.YMin + offset, plate.XMax, plate.YMax + offset), gap);
                    if (delta == 0f) continue;
                    offset += delta;
                    obstructed = true;
                }
                if (!obstructed) break;
            }
            return offset;
        }

        public static bool OwnsBossName(bool mutationsShown, bool lines)
            => mutationsShown || lines;

        /// <summary>
        /// The aspects line is appended only when lines is false and aspects is non-empty.
        /// </summary>
        public static string BossRow(string hoverName, string aspects, bool lines, string starHex = null)
        {
            if (lines || string.IsNullOrEmpty(aspects)) return BossHeading(hoverName, starHex);
            return BossHeading(hoverName, starHex) + "\n" + aspects;
        }

        public static string BossHeading(string hoverName, string starHex = null)
        {
            string title = BossTitle(hoverName);
            // TrimEnd leaves a prefix of hoverName, so whatever follows the title is the trailing
            // star block. "Grak ★★" yields "★★", and the result is the coloured "★★" followed by "
            // Grak".
            string baked = (hoverName ?? "").Substring(title.Length).Trim();
            return baked.Length == 0 ? title : Colored(baked, starHex) + " " + title;
        }

        public static bool BossHpChanged(float current, float maximum,
                                         ref float shownCurrent, ref float shownMaximum)
        {
            // Rounds the same way BossHp displays, so a drop from 12.6 to 12.2 still shows 13 and
            // reports no change. NaN counts as 0.
            float roundedCurrent = float.IsNaN(current) ? 0f : (float)Math.Ceiling(Math.Max(0f, current));
            float roundedMaximum = float.IsNaN(maximum) ? 0f : (float)Math.Ceiling(Math.Max(0f, maximum));
            if (roundedCurrent == shownCurrent && roundedMaximum == shownMaximum) return false;
            shownCurrent = roundedCurrent;
            shownMaximum = roundedMaximum;
            return true;
        }

        public static bool ShowsMutationRow(bool settingOn, int count)
            => settingOn && count > 0;

        /// <summary>
        /// Null-safe overload: a null list hides the row.
        /// </summary>
        public static bool ShowsMutationRow(bool settingOn, IList<string> ids)
            => settingOn && ids != null && ids.Count > 0;

        public static string[] AspectChips(string aspects)
        {
            if (string.IsNullOrEmpty(aspects)) return Array.Empty<string>();

            // Splits on the mutation separator, then trims pieces and drops blank ones, so "Swift
            // · Armored " gives "Swift" and "Armored".
            string[] parts = aspects.Split(new[] { MutationSeparator }, StringSplitOptions.RemoveEmptyEntries);
            var chips = new List<string>(parts.Length);
            foreach (string part in parts)
            {
                string chip = part.Trim();
                if (chip.Length > 0) chips.Add(chip);
            }

            return chips.ToArray();
        }

        public static bool ShowsDecorations(bool settingOn, int eliteLevel)
            => settingOn && EliteRules.ClampLevel(eliteLevel) > 0;

        /// <summary>
        /// Unknown ids, and entries with no Name, fall back to the raw id. Only a null or empty id
        /// yields "", which is the only case FormatMutations skips.
        /// </summary>
        public static string MutationName(string id)
        {
            if (string.IsNullOrEmpty(id)) return "";
            if (!MutationCatalog.TryGet(id, out var def) || string.IsNullOrEmpty(def.Name)) return id;
            return def.ShownName;
        }

        // What a mutation reads as on a plate, coloured by its display category.
        public static string MutationText(string id)
        {
            if (!MutationCatalog.TryGet(id, out var def)) return "";
            string hex = EliteVisualRules.CategoryHex(def.DisplayCategory);
            // If the category has no colour, a fixed fallback hex is used so the text is still
            // tagged.
            return Colored(def.ShownName, hex.Length == 0 ? "A0B0C4" : hex);
        }

        // The plate hides exactly one mutation: the one whose job is to be unreadable.
        public static string[] VisibleMutations(string[] ids, bool hideVeiled)
            => hideVeiled ? Array.FindAll(ids, id => id != VeiledMutationId) : ids;

        /// <summary>
        /// Caps the row count at 3, whatever the count passed in.
        /// </summary>
        public static int NameplateMutationRows(int count) => Math.Min(count, 3);

        // Symbol glyph per mutation, no words.
        public static string MutationMarks(IList<string> ids)
        {
            var builder = new StringBuilder();
            if (ids == null) return "";
            foreach (string id in ids)
            {
                // Unknown ids leave no mark, and spaces go only between marks.
                if (!MutationCatalog.TryGet(id, out var def)) continue;
                if (builder.Length > 0) builder.Append(' ');
                string hex = EliteVisualRules.CategoryHex(def.DisplayCategory);
                builder.Append(Colored("◆", hex.Length == 0 ? "A0B0C4" : hex));
            }
            return builder.ToString();
        }

        public static bool SameMutations(IList<string> drawn, IList<string> current)
        {
            // Two nulls count as the same and one null does not. Otherwise the lists must match in
            // order and by ordinal comparison.
            if (drawn == null || current == null) return ReferenceEquals(drawn, current);
            if (drawn.Count != current.Count) return false;

            for (int i = 0; i < drawn.Count; i++)
            {
                if (!string.Equals(drawn[i], current[i], StringComparison.Ordinal)) return false;
            }

            return true;
        }

        public static string FormatMutations(IList<string> ids)
        {
            if (ids == null || ids.Count == 0) return "";

            var builder = new StringBuilder();
            for (int i = 0; i < ids.Count; i++)
            {
                string name = MutationName(ids[i]);
                if (name.Length == 0) continue;

                if (builder.Length > 0) builder.Append(MutationSeparator);
                builder.Append(name);
            }

            return builder.ToString();
        }

        public static string FormatMutations(IList<string> ids, int maxChars)
            => TruncateMutations(FormatMutations(ids), maxChars);

        /// <summary>
        /// Keeps whole entries while they fit, then adds " · …" or, if that overflows, a bare
        /// trailing ellipsis. Take "Swift · Armored · Venom" with maxChars 18: "Swift · Armored"
        /// fits at 15, but adding " · …" makes 19, so the result is "Swift · Armored…". With
        /// maxChars 20 the result is "Swift · Armored · …".
        /// </summary>
        public static string TruncateMutations(string formatted, int maxChars)
        {
            if (string.IsNullOrEmpty(formatted)) return "";
            if (maxChars <= 0) return "";
            if (formatted.Length <= maxChars) return formatted;

            string[] parts = formatted.Split(new[] { MutationSeparator }, StringSplitOptions.None);
            if (parts.Length == 0) return "";
            if (maxChars == 1) return Ellipsis.ToString();

            var builder = new StringBuilder();
            for (int i = 0; i < parts.Length; i++)
            {
                string next = builder.Length == 0 ? parts[i] : MutationSeparator + parts[i];
                if (builder.Length + next.Length <= maxChars)
                {
                    builder.Append(next);
                    continue;
                }

                // The first entry alone is too long, so it is cut mid-word: "Armored" with
                // maxChars 4 gives "Arm…".
                if (builder.Length == 0) return SoftCut(parts[i], maxChars);
                string truncated = builder + MutationSeparator + Ellipsis;
                return truncated.Length <= maxChars ? truncated : WithEllipsis(builder.ToString(), maxChars);
            }

            return builder.ToString();
        }

        public static string Colored(string text, string hex)
        {
            // With no colour, text passes through unchanged, and null text becomes "".
            if (string.IsNullOrEmpty(text) || string.IsNullOrEmpty(hex)) return text ?? "";
            return "<color=#" + hex + ">" + text + "</color>";
        }

        public static string FormatLevel(int eliteLevel)
        {
            // After clamping, level 3 gives "★3" and level 0 gives "".
            int level = EliteRules.ClampLevel(eliteLevel);
            return level > 0 ? Star + level.ToString() : "";
        }

        public static string FormatTameTag(bool isTamed, bool isFrightened, int tameness = 0,
                                           Func<string, string, string> word = null)
        {
            // Fright wins over tamed; the taming percentage shows only when neither holds.
            if (isFrightened) return word?.Invoke("mw_creatures_frightened", "Frightened") ?? "Frightened";
            // word is called with a key and an English fallback. A null delegate, or a null
            // result, uses the built-in English.
            if (isTamed) return word?.Invoke("mw_creatures_tamed", "Tamed") ?? "Tamed";
            if (tameness > 0)
            {
                string taming = word?.Invoke("mw_creatures_taming", "Taming {0}%") ?? "Taming {0}%";
                // The word text is a format string with {0} for tameness: 40 gives "Taming 40%".
                return string.Format(System.Globalization.CultureInfo.InvariantCulture, taming, tameness);
            }
            return "";
        }

        // What the boss card is drawn from, so it is redrawn when - and only when - one
        // of these moves. Null is distinct from empty.
        public readonly struct BossNameKey
        {
            public readonly string Name, Override, Selection;
            public readonly int Stars;
            public readonly long Switches;

            public BossNameKey(string name, string overrideName, int stars, string selection, long switches)
            { Name = name; Override = overrideName; Stars = stars; Selection = selection; Switches = switches; }

            /// <summary>
            /// Every field must match, and the string fields are compared ordinally.
            /// </summary>
            public bool Same(in BossNameKey other)
                => Stars == other.Stars && Switches == other.Switches
                   && string.Equals(Name, other.Name, StringComparison.Ordinal)
                   && string.Equals(Override, other.Override, StringComparison.Ordinal)
                   && string.Equals(Selection, other.Selection, StringComparison.Ordinal);
        }

        /// <summary>
        /// Stale when nothing is cached yet, when any key field has moved, or when the drawn text
        /// no longer equals the current localized name.
        /// </summary>
        public static bool BossNameStale(bool cached, in BossNameKey old, in BossNameKey now,
                                         string drawnName, string localizedName)
            => !cached || !old.Same(now) || !string.Equals(drawnName, localizedName, StringComparison.Ordinal);

        /// <summary>
        /// Same as BossRow with lines off, except that no star colour is passed, so the star block
        /// stays uncoloured.
        /// </summary>
        public static string FormatBossName(string name, string aspects)
        {
            if (string.IsNullOrEmpty(aspects)) return BossHeading(name);
            return BossHeading(name) + "\n" + aspects;
        }

        public static string FormatNameRow(int eliteLevel, string creatureName, string tag = null, string starHex = null)
        {
            string name = creatureName ?? "";
            string level = Colored(FormatLevel(eliteLevel), starHex);
            // Level 3, name "Wolf" and tag "Tamed" give "★3 Wolf · Tamed". Empty parts drop out
            // together with their joining space or separator.
            string head = level.Length == 0
                ? name
                : (name.Length == 0 ? level : level + " " + name);
            if (string.IsNullOrEmpty(tag)) return head;
            return head.Length == 0 ? tag : head + TagSeparator + tag;
        }

        private static string SoftCut(string value, int maxChars)
        {
            if (string.IsNullOrEmpty(value) || maxChars <= 0) return "";
            return value.Length <= maxChars ? value : WithEllipsis(value, maxChars);
        }

        private static string WithEllipsis(string value, int maxChars)
        {
            if (maxChars <= 0) return "";
            if (maxChars == 1) return Ellipsis.ToString();
            if (string.IsNullOrEmpty(value)) return Ellipsis.ToString();
            // For maxChars of 1 or more, the result never exceeds maxChars: either the whole value
            // fits before the ellipsis, or it is cut to maxChars - 1 characters first.
            return value.Length <= maxChars - 1 ? value + Ellipsis : value.Substring(0, maxChars - 1) + Ellipsis;
        }
    }
}
