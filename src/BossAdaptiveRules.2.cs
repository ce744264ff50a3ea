/*
 * Tracks damage per type over a rolling 10-second window, stored in a ring of ten one-second
 * buckets keyed by floor(now). Prune runs before every read, write and encode, dropping buckets
 * that are too old or more than Skew seconds ahead. Strongest totals the buckets and Factor gives
 * that type 0.8. Encode and Decode serialize the buckets as a root second plus relative offsets,
 * type indices and exact float bits.
 */
using System;
using System.Globalization;
using System.Text;

namespace CyriBex.Creatures
{
    public sealed class BossAdaptiveRules
    {
        public const int Types = 12;
        public const int Buckets = 10;
        public const double Window = 10.0;
        public const double Skew = 1.0;
        /// <summary>
        /// Sentinel for an unused bucket; no real second is expected to equal long.MinValue.
        /// </summary>
        private const long Empty = long.MinValue;
        private readonly float[,] _sums = new float[Buckets, Types];
        /// <summary>
        /// The second each bucket currently holds, parallel to the rows of _sums.
        /// </summary>
        private readonly long[] _seconds = new long[Buckets];

        public BossAdaptiveRules()
        {
            for (int index = 0; index < Buckets; index++) _seconds[index] = Empty;
        }

        private static int Slot(long second)
        {
            // Keeps negative seconds in range: -3 gives (-3 % 10 + 10) % 10 = 7.
            return (int)((second % Buckets + Buckets) % Buckets);
        }

        private void ClearSlot(int slot)
        {
            _seconds[slot] = Empty;
            for (int type = 0; type < Types; type++) _sums[slot, type] = 0f;
        }

        private void Prune(double now)
        {
            for (int slot = 0; slot < Buckets; slot++)
            {
                if (_seconds[slot] == Empty) continue;
                // A bucket survives only if now - 10 < second <= now + 1. At now 25.4 that keeps
                // seconds 16 to 26, and 16 and 26 share slot 6.
                if (_seconds[slot] <= now - Window || _seconds[slot] > now + Skew) ClearSlot(slot);
            }
        }

        public int Strongest(double now)
        {
            Prune(now);
            double[] totals = new double[Types];
            for (int slot = 0; slot < Buckets; slot++)
            {
                for (int type = 0; type < Types; type++) totals[type] += _sums[slot, type];
            }
            // The strict > keeps the lower index on ties, and -1 means no type has positive
            // damage.
            int strongest = -1;
            for (int type = 0; type < totals.Length; type++)
            {
                if (totals[type] <= 0.0) continue;
                if (strongest < 0 || totals[type] > totals[strongest]) strongest = type;
            }
            return strongest;
        }

        public static float Factor(int type, int strongest)
        {
            // With strongest -1, every type gets 1.
            return type == strongest && strongest >= 0 ? 0.8f : 1f;
        }

        public void Add(double now, float[] damage)
        {
            Prune(now);
            long second = (long)Math.Floor(now);
            int slot = Slot(second);
            // A slot still holding an older second is reset before reuse, so stale sums never mix
            // in.
            if (_seconds[slot] != second)
            {
                _seconds[slot] = second;
                for (int type = 0; type < Types; type++) _sums[slot, type] = 0f;
            }
            // Entries past Types are ignored, and non-positive, NaN or infinite amounts are
            // skipped.
            for (int type = 0; type < Math.Min(Types, damage.Length); type++)
            {
                if (damage[type] <= 0f || float.IsInfinity(damage[type]) || float.IsNaN(damage[type])) continue;
                _sums[slot, type] += damage[type];
            }
        }

        private static string Hex(float value)
        {
            // Writes the raw IEEE bits as eight uppercase hex digits, so the float round-trips
            // exactly.
            return BitConverter.ToInt32(BitConverter.GetBytes(value), 0).ToString("X8", CultureInfo.InvariantCulture);
        }

        private static bool TryHex(string text, out float value)
        {
            value = 0f;
            int bits;
            // Exactly eight hex digits are required, and NaN or infinite results are rejected.
            if (string.IsNullOrEmpty(text) || text.Length != 8 || !int.TryParse(text, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out bits)) return false;
            value = BitConverter.ToSingle(BitConverter.GetBytes(bits), 0);
            return !float.IsNaN(value) && !float.IsInfinity(value);
        }

        public string Encode(double now)
        {
            Prune(now);
            StringBuilder builder = new StringBuilder();
            // Offsets are relative to floor(now): bucket 23 at root 25 encodes as
            // "25;-2|type|hex;". With no positive sums, the result is the empty string.
            long root = (long)Math.Floor(now);
            for (int slot = 0; slot < Buckets; slot++)
            {
                if (_seconds[slot] == Empty) continue;
                for (int type = 0; type < Types; type++)
                {
                    float value = _sums[slot, type];
                    if (value <= 0f || float.IsNaN(value) || float.IsInfinity(value)) continue;
                    // The root is written once, only before the first entry.
                    if (builder.Length == 0) builder.Append(root.ToString(CultureInfo.InvariantCulture)).Append(';');
                    builder.Append((_seconds[slot] - root).ToString(CultureInfo.InvariantCulture)).Append('|').Append(type.ToString(CultureInfo.InvariantCulture)).Append('|').Append(Hex(value)).Append(';');
                }
            }
            return builder.ToString();
        }

        /// <summary>
        /// Always returns a new instance: an empty string or a bad root yields no data, and each
        /// malformed entry is skipped on its own. The trailing ';' gives an empty final part with
        /// one field, which is skipped.
        /// </summary>
        public static BossAdaptiveRules Decode(string raw, double now)
        {
            BossAdaptiveRules rules = new BossAdaptiveRules();
            if (string.IsNullOrEmpty(raw)) return rules;
            string[] parts = raw.Split(';');
            long root;
            if (parts.Length < 2 || !long.TryParse(parts[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out root)) return rules;
            for (int part = 1; part < parts.Length; part++)
            {
                string[] fields = parts[part].Split('|');
                long relative;
                if (fields.Length != 3 || !long.TryParse(fields[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out relative)) continue;
                long second = root + relative;
                int type;
                float value;
                // Applies the same window as Prune against the decoder's now, so entries that have
                // aged out since encoding are dropped.
                if (second <= now - Window || second > now + Skew || !int.TryParse(fields[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out type) || type < 0 || type >= Types || !TryHex(fields[2], out value) || value <= 0f) continue;
                int slot = Slot(second);
                if (rules._seconds[slot] != second)
                {
                    rules._seconds[slot] = second;
                    for (int item = 0; item < Types; item++) rules._sums[slot, item] = 0f;
                }
                // Duplicate second and type entries add together, matching Add.
                rules._sums[slot, type] += value;
            }
            return rules;
        }
    }
}
