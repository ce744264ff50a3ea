/*
 * Tracks the last ten seconds of incoming damage in twelve typed columns across a ring of
 * one-second slots, each tagged with the whole second it holds. Prune clears tags outside the
 * window before every read or write. Strongest picks the type with the largest windowed total, and
 * Factor gives 0.80 for that type and 1 otherwise. Encode and Decode carry the window as text with
 * exact float bits.
 */
using System;
using System.Globalization;
using System.Text;

namespace CyriBex.Creatures
{
    /// <summary>Ten rolling one-second buckets of incoming damage by primitive type.</summary>
    public sealed class BossAdaptiveRules
    {
        public const int Types = 12;
        public const int Buckets = 10;
        public const double Window = 10.0;
        public const double Skew = 1.0;
        private const long Empty = long.MinValue;
        private readonly float[,] _sums = new float[Buckets, Types];
        private readonly long[] _seconds = new long[Buckets];

        public BossAdaptiveRules()
        {
            for (int s = 0; s < Buckets; s++) _seconds[s] = Empty;
        }

        /// <summary>
        /// The double modulo keeps negative seconds in 0..9: second -3 gives (-3 % 10 + 10) % 10 =
        /// 7.
        /// </summary>
        private static int Slot(long second) { return (int)((second % Buckets + Buckets) % Buckets); }
        private void ClearSlot(int slot) { _seconds[slot] = Empty; for (int t = 0; t < Types; t++) _sums[slot, t] = 0f; }

        private void Prune(double now)
        {
            for (int s = 0; s < Buckets; s++)
            {
                // A slot is dropped when its second is ten or more seconds old or more than one
                // second ahead. At now 25.4, tags 15 and 27 are cleared while 16 through 26 stay.
                if (_seconds[s] != Empty && (_seconds[s] <= now - Window || _seconds[s] > now + Skew)) ClearSlot(s);
            }
        }

        public int Strongest(double now)
        {
            Prune(now);
            double[] totals = new double[Types];
            for (int s = 0; s < Buckets; s++)
            {
                for (int t = 0; t < Types; t++) totals[t] += _sums[s, t];
            }
            int strongest = -1;
            for (int t = 0; t < totals.Length; t++)
            {
                // Strict greater-than keeps the lowest index on a tie, and -1 means no positive
                // damage is in the window.
                if (totals[t] > 0 && (strongest < 0 || totals[t] > totals[strongest])) strongest = t;
            }
            return strongest;
        }

        public static float Factor(int type, int strongest)
        {
            return type == strongest && strongest >= 0 ? 0.80f : 1f;
        }

        /// <summary>Add finite primitive damage into its aligned one-second bucket.</summary>
        public void Add(double now, float[] damage)
        {
            Prune(now); long second = (long)Math.Floor(now); int slot = Slot(second);
            // Reusing a slot tagged with a different second wipes its stale sums first, so one
            // slot never mixes two seconds.
            if (_seconds[slot] != second) { _seconds[slot] = second; for (int t = 0; t < Types; t++) _sums[slot, t] = 0f; }
            // Entries past index eleven are ignored; non-positive, NaN and infinite values are
            // skipped.
            for (int type = 0; type < Math.Min(Types, damage.Length); type++)
            {
                if (damage[type] > 0 && !float.IsInfinity(damage[type]) && !float.IsNaN(damage[type])) _sums[slot, type] += damage[type];
            }
        }

        private static string Hex(float value)
        {
            // Writes the raw float bits as eight hex digits so the value round-trips exactly,
            // unlike decimal formatting.
            return BitConverter.ToInt32(BitConverter.GetBytes(value), 0).ToString("X8", CultureInfo.InvariantCulture);
        }

        private static bool TryHex(string text, out float value)
        {
            value = 0f;
            int bits;
            // Requires exactly eight digits and rejects bit patterns that decode to NaN or
            // infinity.
            if (string.IsNullOrEmpty(text) || text.Length != 8 || !int.TryParse(text, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out bits)) return false;
            value = BitConverter.ToSingle(BitConverter.GetBytes(bits), 0);
            return !float.IsNaN(value) && !float.IsInfinity(value);
        }

        /// <summary>Encode present buckets relative to the supplied current time.</summary>
        public string Encode(double now)
        {
            Prune(now);
            StringBuilder text = new StringBuilder();
            long origin = (long)Math.Floor(now);
            for (int s = 0; s < Buckets; s++)
            {
                if (_seconds[s] == Empty) continue;
                for (int t = 0; t < Types; t++)
                {
                    float value = _sums[s, t];
                    if (value <= 0 || float.IsNaN(value) || float.IsInfinity(value)) continue;
                    // The output is origin; followed by offset|type|hex; for each positive cell.
                    // The origin is written once, and an empty window yields an empty string.
                    if (text.Length == 0) text.Append(origin.ToString(CultureInfo.InvariantCulture)).Append(';');
                    text.Append((_seconds[s] - origin).ToString(CultureInfo.InvariantCulture)).Append('|')
                        .Append(t.ToString(CultureInfo.InvariantCulture)).Append('|').Append(Hex(value)).Append(';');
                }
            }
            return text.ToString();
        }

        /// <summary>Decode bounded old-buckets and aligned slot/type/exact-float components.</summary>
        public static BossAdaptiveRules Decode(string raw, double now)
        {
            BossAdaptiveRules rules = new BossAdaptiveRules();
            if (string.IsNullOrEmpty(raw)) return rules;
            string[] parts = raw.Split(';');
            long origin;
            if (parts.Length < 2 || !long.TryParse(parts[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out origin)) return rules;
            for (int p = 1; p < parts.Length; p++)
            {
                string[] bucket = parts[p].Split('|');
                long second;
                if (bucket.Length != 3 || !long.TryParse(bucket[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out second)) continue;
                long absolute = origin + second;
                // Entries are skipped using the same bounds as Prune, measured against the
                // decoder's now rather than the encoder's.
                if (absolute <= now - Window || absolute > now + Skew) continue;
                int type; float value;
                if (!int.TryParse(bucket[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out type) || type < 0 || type >= Types || !TryHex(bucket[2], out value) || value <= 0) continue;
                int slot = Slot(absolute);
                // Entries for the same second accumulate. An entry whose second maps to a slot
                // tagged with another second replaces that slot's contents.
                if (rules._seconds[slot] != absolute) { rules._seconds[slot] = absolute; for (int t = 0; t < Types; t++) rules._sums[slot, t] = 0f; }
                rules._sums[slot, type] += value;
            }
            return rules;
        }
    }
}
