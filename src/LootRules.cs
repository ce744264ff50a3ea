/*
 * Turns a JSON text of per-creature loot rules into a dictionary, reserializes it compactly for
 * syncing, and applies one rule to a creature's vanilla drop list. Packed runs the whole path: a
 * size check, the read, TryParse through the private Reader, then Serialize without padding.
 * TryParse skips malformed names, entries and values instead of failing, and it clamps every
 * number it keeps, so Apply and Amount can rely on those ranges. Apply picks a mode with
 * Effective, protects some items with Excluded, scales counts with Amount and uses a
 * caller-supplied random source for extra drops.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace CyriBex.Creatures
{
    // Loot rules are read from one JSON object that maps a character name to a mode, a factor and extra drops.
    public static class LootRules
    {
        /// <summary>
        /// These caps apply while parsing: at most MaxRules creatures, MaxDrops drops per creature
        /// and MaxName characters per name, with counts from 0 to MaxAmount. Entries past a cap are
        /// dropped without any error.
        /// </summary>
        public const int MaxRules = 128;
        public const int MaxDrops = 16;
        public const int MaxName = 64;
        public const int MaxAmount = 999;
        /// <summary>
        /// MaxPacked limits the compact text that Packed returns. MaxInput limits the raw file in
        /// bytes and the parsed string in characters.
        /// </summary>
        public const int MaxPacked = 16384;
        public const int MaxInput = 262144;
        public const float MaxFactor = 10f;
        public const string FileName = "loot.json";

        // Runes, gems and trophies are never replaced or multiplied, so a replace keeps them as vanilla dropped them.
        public static bool Excluded(string item)
        {
            return string.IsNullOrEmpty(item)
                || item.StartsWith("MW_Rune_", StringComparison.OrdinalIgnoreCase)
                || item.StartsWith("MW_Gem_", StringComparison.OrdinalIgnoreCase)
                || item.StartsWith("Trophy", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Apply uses this overload. A null trophy callback adds nothing; otherwise any item the
        /// callback flags is treated like the fixed prefixes.
        /// </summary>
        static bool Excluded(string item, Func<string, bool> trophy)
        {
            return Excluded(item) || (trophy != null && trophy(item));
        }

        public static bool ShouldApply(bool nestedRoll, bool suppressed) { return !nestedRoll && !suppressed; }

        public static bool FileTooLarge(long bytes) { return bytes > MaxInput; }

        /// <summary>
        /// Returns the compact text to sync, or an empty string with error set. The size check runs
        /// before read is called, so an oversized file is never read. An empty or null read parses
        /// to no rules and packs to "{}". The packed limit is measured after reserializing, when
        /// padding and skipped entries are gone.
        /// </summary>
        public static string Packed(long fileBytes, Func<string> read, out string error)
        {
            if (FileTooLarge(fileBytes)) { error = "larger than " + MaxInput + " bytes"; return ""; }
            Dictionary<string, LootRule> rules;
            if (!TryParse(read(), out rules, out error)) return "";
            string packed = Serialize(rules, false);
            if (packed.Length > MaxPacked) { error = "too large to sync"; return ""; }
            return packed;
        }

        // On a boss only Add applies; every other mode keeps vanilla's table.
        public static LootMode Effective(LootRule rule, bool boss)
        {
            // && binds tighter than ?:, so a null rule gives Vanilla, and so does a boss with any
            // mode except Add. Apply relies on this: any result other than Vanilla means the rule
            // is non-null.
            return rule != null && (!boss || rule.Mode == LootMode.Add) ? rule.Mode : LootMode.Vanilla;
        }

        /// <summary>
        /// Negative amounts count as 0, and the factor is clamped first. The product rounds half
        /// away from zero: 3 at factor 1.5 gives 4.5, then 5. 1 at factor 0.4 gives 0, which Apply
        /// then drops. Results are capped at 9990.
        /// </summary>
        public static int Amount(int amount, float factor)
        {
            double scaled = Math.Round(Math.Max(0, amount) * ClampFactor(factor), MidpointRounding.AwayFromZero);
            return (int)Math.Min(9990d, scaled);
        }

        // random() is a draw in [0, 1).
        public static List<KeyValuePair<string, int>> Apply(
            LootRule rule, bool boss, IList<KeyValuePair<string, int>> vanilla, int stars,
            Func<float> random, Func<string, bool> trophy = null)
        {
            List<KeyValuePair<string, int>> result = new List<KeyValuePair<string, int>>();
            LootMode mode = Effective(rule, boss);
            // Vanilla keeps every pair. Replace keeps only excluded items, at their vanilla count.
            // Multiply scales only non-excluded items. A pair whose final amount is 0 or less is
            // left out, so a vanilla amount of 0 never survives.
            foreach (KeyValuePair<string, int> table in vanilla)
            {
                if (mode == LootMode.Replace && !Excluded(table.Key, trophy)) continue;
                int amount = mode == LootMode.Multiply && !Excluded(table.Key, trophy)
                    ? Amount(table.Value, rule.Factor) : table.Value;
                if (amount > 0) result.Add(new KeyValuePair<string, int>(table.Key, amount));
            }
            // Only Add and Replace roll the rule's extra drops. Reaching this point with either
            // mode means rule is non-null.
            if (mode != LootMode.Add && mode != LootMode.Replace) return result;
            // Stars are clamped to 0..5 and turned into a power of two: 0 stars gives 1, 2 stars
            // gives 4 and 9 stars gives 32.
            int step = 1 << Math.Max(0, Math.Min(5, stars));
            foreach (LootEntry drop in rule.Drops)
            {
                // The first draw decides the chance. Chance 0 never drops because a draw is at
                // least 0, and chance 1 always drops because a draw is below 1. Excluded items and
                // failed chances use no second draw, so the number of random() calls varies.
                if (Excluded(drop.Item, trophy) || random() >= drop.Chance) continue;
                // The second draw picks a count in Min..Max inclusive. Clamping it below 1 stops a
                // draw of exactly 1 from giving Max+1. With Min 1, Max 2 and a draw of 0.7: 1 +
                // (int)(0.7 × 2) = 2.
                int roll = drop.Min + (int)(Math.Max(0f, Math.Min(0.999999f, random())) * (drop.Max - drop.Min + 1));
                // A per-star drop multiplies the rolled count, so 2 at two stars becomes 8. A roll
                // of 0 (possible with Min 0) is still skipped below.
                if (drop.PerStar) roll *= step;
                if (roll > 0) result.Add(new KeyValuePair<string, int>(drop.Item, roll));
            }
            return result;
        }

        /// <summary>
        /// A NaN or infinite factor falls back to 1, which leaves amounts unchanged. Finite values
        /// are clamped to 0..MaxFactor, so -2 gives 0 and 25 gives 10.
        /// </summary>
        public static float ClampFactor(float factor) { return float.IsNaN(factor) || float.IsInfinity(factor) ? 1f : Math.Max(0f, Math.Min(MaxFactor, factor)); }

        /// <summary>
        /// Returns the name unchanged if it has 1..MaxName characters, all of them letters, digits,
        /// underscore, hyphen or parentheses; otherwise returns null. char.IsLetterOrDigit also
        /// accepts non-ASCII letters.
        /// </summary>
        public static string CleanName(string name)
        {
            if (string.IsNullOrEmpty(name) || name.Length > MaxName) return null;
            foreach (char c in name) if (!char.IsLetterOrDigit(c) && c != '_' && c != '-' && c != '(' && c != ')') return null;
            return name;
        }

        /// <summary>
        /// Succeeds with an empty dictionary for null or empty input. It fails only on oversized
        /// text, a syntax error or a root that is not an object. Inside the root, filtering is
        /// lenient: an entry with a bad name or a non-object body is skipped without an error.
        /// </summary>
        public static bool TryParse(string json, out Dictionary<string, LootRule> rules, out string error)
        {
            // Rule names match case-insensitively, but Reader keeps JSON keys ordinal. So "Boar"
            // and "boar" both parse, and one replaces the other at the assignment below.
            rules = new Dictionary<string, LootRule>(StringComparer.OrdinalIgnoreCase);
            error = null;
            if (string.IsNullOrEmpty(json)) return true;
            if (json.Length > MaxInput) { error = "loot rules are larger than " + MaxInput + " characters"; return false; }
            object tree;
            // Reader reports every syntax problem as a FormatException, and its message, which
            // includes a character position, becomes the error.
            try { tree = new Reader(json).Document(); }
            catch (FormatException e) { error = e.Message; return false; }
            Dictionary<string, object> root = tree as Dictionary<string, object>;
            if (root == null) { error = "loot rules are not a JSON object"; return false; }
            foreach (KeyValuePair<string, object> pair in root)
            {
                // Only kept rules count, so skipped entries don't use up the MaxRules budget.
                // Entries past the cap are ignored silently.
                if (rules.Count >= MaxRules) break;
                string key = CleanName(pair.Key);
                Dictionary<string, object> body = pair.Value as Dictionary<string, object>;
                if (key == null || body == null) continue;
                LootRule rule = new LootRule();
                object mode;
                string modeName;
                LootMode found;
                // Enum.TryParse also accepts numeric strings such as "7", which IsDefined then
                // rejects. An unknown or non-string mode leaves the rule's default mode.
                if (body.TryGetValue("mode", out mode)) { modeName = mode as string; if (modeName != null && Enum.TryParse(modeName, true, out found) && Enum.IsDefined(typeof(LootMode), found)) rule.Mode = found; }
                object factor;
                // Reader yields every JSON number as a double, and other types are ignored here. A
                // huge value such as 1e300 becomes float infinity on the cast, and ClampFactor
                // turns that into 1.
                if (body.TryGetValue("factor", out factor) && factor is double) { double number = (double)factor; rule.Factor = ClampFactor((float)number); }
                object list;
                if (body.TryGetValue("drops", out list))
                {
                    List<object> drops = list as List<object>;
                    if (drops != null) foreach (object raw in drops)
                    {
                        // Invalid drops are skipped and don't count toward MaxDrops.
                        if (rule.Drops.Count >= MaxDrops) break;
                        LootEntry entry = Drop(raw as Dictionary<string, object>);
                        if (entry != null) rule.Drops.Add(entry);
                    }
                }
                rules[key] = rule;
            }
            return true;
        }

        /// <summary>
        /// Returns null for a non-object entry or for an item name that is missing, not a string or
        /// not clean. Min defaults to 1 and Max defaults to Min; a lower Max is raised to Min, so
        /// {"min":3,"max":1} gives 3..3. Chance is clamped to 0..1. Chance and per_star keep the
        /// entry's defaults when they are absent or of the wrong type.
        /// </summary>
        static LootEntry Drop(Dictionary<string, object> entry)
        {
            object item;
            string name;
            if (entry == null || !entry.TryGetValue("item", out item) || (name = item as string) == null || CleanName(name) == null) return null;
            LootEntry drop = new LootEntry { Item = name };
            drop.Min = Count(entry, "min", 1);
            drop.Max = Math.Max(drop.Min, Count(entry, "max", drop.Min));
            object chance;
            if (entry.TryGetValue("chance", out chance) && chance is double) { double number = (double)chance; if (!double.IsNaN(number)) drop.Chance = (float)Math.Max(0d, Math.Min(1d, number)); }
            object per;
            if (entry.TryGetValue("per_star", out per) && per is bool) drop.PerStar = (bool)per;
            return drop;
        }

        /// <summary>
        /// Reads an integer count. A missing, non-number or non-finite value gives the fallback.
        /// Other values round to even and clamp to 0..MaxAmount, so 2.5 gives 2, -4 gives 0 and
        /// 5000 gives 999.
        /// </summary>
        static int Count(Dictionary<string, object> entry, string key, int fallback)
        {
            object value;
            double number;
            if (!entry.TryGetValue(key, out value) || !(value is double) || double.IsNaN(number = (double)value) || double.IsInfinity(number)) return fallback;
            return (int)Math.Max(0d, Math.Min(MaxAmount, Math.Round(number)));
        }

        /// <summary>
        /// Writes the same key names that TryParse reads, with floats in round-trip "R" form and
        /// invariant culture, so reparsing gives back equal rules. Pretty output puts each rule on
        /// its own line indented two spaces, with each drop indented four; compact output has no
        /// whitespace. An empty dictionary gives "{}".
        /// </summary>
        public static string Serialize(Dictionary<string, LootRule> rules, bool pretty)
        {
            StringBuilder json = new StringBuilder();
            string nl = pretty ? "\n" : "", pad = pretty ? "  " : "";
            json.Append('{');
            bool first = true;
            foreach (KeyValuePair<string, LootRule> pair in rules)
            {
                json.Append(first ? "" : ",").Append(nl).Append(pad).Append(Quote(pair.Key)).Append(':').Append('{');
                first = false;
                LootRule rule = pair.Value;
                json.Append("\"mode\":").Append(Quote(rule.Mode.ToString()));
                json.Append(",\"factor\":").Append(rule.Factor.ToString("R", CultureInfo.InvariantCulture));
                json.Append(",\"drops\":[");
                for (int i = 0; i < rule.Drops.Count; i++)
                {
                    LootEntry drop = rule.Drops[i];
                    json.Append(i == 0 ? "" : ",").Append(nl).Append(pad).Append(pad);
                    json.Append("{\"item\":").Append(Quote(drop.Item));
                    json.Append(",\"min\":").Append(drop.Min.ToString(CultureInfo.InvariantCulture));
                    json.Append(",\"max\":").Append(drop.Max.ToString(CultureInfo.InvariantCulture));
                    json.Append(",\"chance\":").Append(drop.Chance.ToString("R", CultureInfo.InvariantCulture));
                    json.Append(",\"per_star\":").Append(drop.PerStar ? "true" : "false").Append('}');
                }
                json.Append("]}");
            }
            return json.Append(nl).Append('}').ToString();
        }

        /// <summary>
        /// Builds a three-creature sample and serializes it with padding: an extra half-chance
        /// per-star drop, a 1.5 factor, and a certain single drop. The modes come from LootRule's
        /// default.
        /// </summary>
        public static string Example()
        {
            Dictionary<string, LootRule> rules = new Dictionary<string, LootRule>();
            LootRule boar = new LootRule();
            boar.Drops.Add(new LootEntry { Item = "LeatherScraps", Min = 1, Max = 2, Chance = 0.5f, PerStar = true });
            rules["Boar"] = boar;
            rules["Greydwarf"] = new LootRule { Factor = 1.5f };
            LootRule neck = new LootRule();
            neck.Drops.Add(new LootEntry { Item = "NeckTail", Min = 1, Max = 1, Chance = 1f });
            rules["Neck"] = neck;
            return Serialize(rules, true);
        }

        static string Quote(string text)
        {
            StringBuilder quoted = new StringBuilder("\"");
            foreach (char c in text)
            {
                if (c == '"' || c == '\\') quoted.Append('\\').Append(c);
                else if (c < (char)32) quoted.Append("\\u").Append(((int)c).ToString("x4", CultureInfo.InvariantCulture));
                else quoted.Append(c);
            }
            return quoted.Append('"').ToString();
        }

        // A small recursive-descent parser that rejects trailing text and reports its own errors.
        sealed class Reader
        {
            readonly string _text;
            /// <summary>
            /// _pos is the index of the next unread character; _depth counts the objects and arrays
            /// currently open.
            /// </summary>
            int _pos, _depth;
            public Reader(string text) { _text = text; }

            /// <summary>
            /// Parses exactly one value. Whitespace may follow it, but anything else throws, so "{}
            /// x" fails.
            /// </summary>
            public object Document()
            {
                object value = Value();
                Space();
                if (_pos < _text.Length) throw new FormatException("trailing text at " + _pos);
                return value;
            }

            void Space() { while (_pos < _text.Length && (_text[_pos] == ' ' || _text[_pos] == '\t' || _text[_pos] == '\r' || _text[_pos] == '\n')) _pos++; }
            char Take() { if (_pos >= _text.Length) throw new FormatException("unexpected end"); return _text[_pos++]; }

            object Value()
            {
                Space();
                if (_pos >= _text.Length) throw new FormatException("unexpected end");
                char c = _text[_pos];
                if (c == '{' || c == '[')
                {
                    // Objects and arrays may nest at most 16 levels. A 17th opening bracket throws
                    // before recursing, which bounds the recursion depth.
                    if (++_depth > 16) throw new FormatException("nested too deep");
                    object value = c == '{' ? Map() : List();
                    _depth--;
                    return value;
                }
                if (c == '"') return Text();
                if (Word("true")) return true;
                if (Word("false")) return false;
                if (Word("null")) return null;
                // Anything not matched above is read as a number, so an unexpected character
                // surfaces as a bad-value error.
                return Number();
            }

            /// <summary>
            /// Compares only the word's own length at _pos, so it matches a prefix; whatever
            /// follows the literal is judged by the caller.
            /// </summary>
            bool Word(string word) { if (string.CompareOrdinal(_text, _pos, word, 0, word.Length) != 0) return false; _pos += word.Length; return true; }

            Dictionary<string, object> Map()
            {
                _pos++;
                Dictionary<string, object> map = new Dictionary<string, object>(StringComparer.Ordinal);
                Space();
                // An empty object is accepted only right after '{'. After a comma a key is
                // required, so a trailing comma such as {"a":1,} throws.
                if (_pos < _text.Length && _text[_pos] == '}') { _pos++; return map; }
                for (;;)
                {
                    Space();
                    if (_pos >= _text.Length || _text[_pos] != '"') throw new FormatException("expected a key at " + _pos);
                    string key = Text();
                    Space();
                    if (Take() != ':') throw new FormatException("expected ':' at " + _pos);
                    // A repeated key overwrites the earlier value.
                    map[key] = Value();
                    Space();
                    char c = Take();
                    if (c == '}') return map;
                    if (c != ',') throw new FormatException("expected ',' or '}' at " + _pos);
                }
            }

            List<object> List()
            {
                _pos++;
                List<object> list = new List<object>();
                Space();
                // After a comma another value is required, so [1,] reaches Number on ']' and
                // throws.
                if (_pos < _text.Length && _text[_pos] == ']') { _pos++; return list; }
                for (;;)
                {
                    list.Add(Value());
                    Space();
                    char c = Take();
                    if (c == ']') return list;
                    if (c != ',') throw new FormatException("expected ',' or ']' at " + _pos);
                }
            }

            string Text()
            {
                _pos++;
                StringBuilder result = new StringBuilder();
                for (;;)
                {
                    char c = Take();
                    if (c == '"') return result.ToString();
                    // Raw control characters must be escaped, which matches what Quote writes.
                    if (c < (char)32) throw new FormatException("control character in text at " + (_pos - 1));
                    if (c != '\\') { result.Append(c); continue; }
                    c = Take();
                    if (c == 'u')
                    {
                        int code = 0;
                        for (int k = 0; k < 4; k++)
                        {
                            int hex = _pos < _text.Length ? Hex(_text[_pos]) : -1;
                            if (hex < 0) throw new FormatException("bad escape at " + _pos);
                            code = code * 16 + hex;
                            _pos++;
                        }
                        result.Append((char)code);
                        continue;
                    }
                    if (c == '"' || c == '\\' || c == '/') result.Append(c);
                    else if (c == 'n') result.Append('\n');
                    else if (c == 't') result.Append('\t');
                    else if (c == 'r') result.Append('\r');
                    else if (c == 'b') result.Append('\b');
                    else if (c == 'f') result.Append('\f');
                    else throw new FormatException("bad escape at " + (_pos - 1));
                }
            }

            static int Hex(char c)
            {
                if (c >= '0' && c <= '9') return c - '0';
                if (c >= 'a' && c <= 'f') return c - 'a' + 10;
                if (c >= 'A' && c <= 'F') return c - 'A' + 10;
                return -1;
            }

            bool Digit() { return _pos < _text.Length && _text[_pos] >= '0' && _text[_pos] <= '9'; }
            int Digits() { int start = _pos; while (Digit()) _pos++; return _pos - start; }

            double Number()
            {
                // Checks the JSON number grammar before converting: an optional minus, then a lone
                // 0 or digits with no leading zero, then an optional fraction and an optional
                // exponent, each needing at least one digit. "01", "1.", "+1" and "1e" all throw.
                int start = _pos;
                if (_pos < _text.Length && _text[_pos] == '-') _pos++;
                if (_pos < _text.Length && _text[_pos] == '0') { _pos++; if (Digit()) throw new FormatException("bad value at " + start); }
                else if (Digits() == 0) throw new FormatException("bad value at " + start);
                if (_pos < _text.Length && _text[_pos] == '.') { _pos++; if (Digits() == 0) throw new FormatException("bad value at " + start); }
                if (_pos < _text.Length && (_text[_pos] == 'e' || _text[_pos] == 'E'))
                {
                    _pos++;
                    if (_pos < _text.Length && (_text[_pos] == '+' || _text[_pos] == '-')) _pos++;
                    if (Digits() == 0) throw new FormatException("bad value at " + start);
                }
                double value;
                // The matched span is converted with invariant culture, so the decimal separator
                // is '.'.
                if (!double.TryParse(_text.Substring(start, _pos - start), NumberStyles.Float, CultureInfo.InvariantCulture, out value))
                    throw new FormatException("bad value at " + start);
                return value;
            }
        }
    }
}
