/*
 * Pure rules for boss altars: a fallback lookup of the bowl, 15-second windows, a roll seeded from
 * altar user, altar id and window, and time checks on presses and summoner claims. Interactions
 * holds recent presses per altar and sender so that relayed requests can be matched to them.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace CyriBex.Creatures
{
    public static class BossAltarRules
    {
        public const double ShiftSeconds = 15d;
        public const double PressSeconds = 3d;

        /// <summary>
        /// Returns the first non-null source in order; later sources are not called once one yields
        /// a value.
        /// </summary>
        public static T ResolveBowl<T>(Func<T> loaded, Func<T> prefab, Func<T> location) where T : class
        {
            T value = loaded();
            if (value == null) value = prefab();
            if (value == null) value = location();
            return value;
        }
        /// <summary>
        /// Example: 37 s gives window floor(37/15) = 2, and Remaining then gives ceil(3 * 15 - 37)
        /// = 8 seconds left.
        /// </summary>
        public static long Window(double seconds) { return (long)Math.Floor(seconds / ShiftSeconds); }
        public static int Remaining(double seconds)
        { return (int)Math.Ceiling((Window(seconds) + 1d) * ShiftSeconds - seconds); }
        /// <summary>
        /// The same user, altar and window always produce the same roll, so presses within one
        /// window see one result.
        /// </summary>
        public static string Roll(long altarUser, uint altarId, double seconds,
            int configured, int stars, Func<string, bool> enabled)
        {
            long window = Window(seconds);
            ulong state = (ulong)altarUser ^ ((ulong)altarId * 0x9E3779B97F4A7C15ul) ^ (ulong)(window * -3335678366873096957L);
            // Each call advances the captured state by a fixed step and mixes it; the top 24 bits
            // divided by 2^24 give a value in [0, 1).
            return BossAspectRules.Roll(BossAspectRules.Slots(configured, stars), enabled, delegate
            {
                state += 0x9E3779B97F4A7C15ul;
                ulong mixed = state;
                mixed = (mixed ^ (mixed >> 30)) * 0xBF58476D1CE4E5B9ul;
                mixed = (mixed ^ (mixed >> 27)) * 0x94D049BB133111EBul;
                return (float)((mixed ^ (mixed >> 31)) >> 40) / 16777216f;
            });
        }

        /// <summary>
        /// Needs a finite, non-negative press at most 0.5 s in the future and at most 3 s old; with
        /// now = 10, 7 passes and 6.9 fails.
        /// </summary>
        public static bool PressTime(double pressed, double now)
        {
            return !double.IsNaN(pressed) && !double.IsInfinity(pressed) &&
                pressed >= 0d && pressed <= now + 0.5d && now - pressed <= PressSeconds;
        }
        /// <summary>
        /// A relayed match counts only at an age of 0 to 10 seconds; either id being zero always
        /// fails.
        /// </summary>
        public static bool Summoner(long sender, long summoner, long relayed, double age)
        {
            return sender != 0L && summoner != 0L &&
                (sender == summoner || (relayed == summoner && age >= 0d && age <= 10d));
        }
        public static bool CanBind(long owner, long expectedOwner, int prefab, int expectedPrefab, double now, double until)
        {
            // Binding stays allowed up to 30 seconds after until.
            return owner != 0L && owner == expectedOwner && prefab == expectedPrefab && now <= until + 30d;
        }

        public sealed class Interactions<T>
        {
            public const int MaxEntries = 256;
            public const double Seconds = 10d;

            private readonly Dictionary<ValueTuple<T, long>, double> _presses =
                new Dictionary<ValueTuple<T, long>, double>();
            private readonly List<ValueTuple<T, long>> _expired = new List<ValueTuple<T, long>>();
            public int Count { get { return _presses.Count; } }

            public bool TryRead(T altar, long sender, out double at)
            { return _presses.TryGetValue(new ValueTuple<T, long>(altar, sender), out at); }
            public void Record(T altar, long sender, double now)
            {
                ValueTuple<T, long> key = new ValueTuple<T, long>(altar, sender);
                // At 256 entries new keys are dropped, but existing keys may still be refreshed.
                if (_presses.Count >= MaxEntries && !_presses.ContainsKey(key)) return;
                _presses[key] = now;
            }
            public long Relayed(T altar, long summoner, double now, out double age)
            {
                age = double.NaN;
                double at;
                // With no recorded press this returns 0 and leaves age as NaN.
                if (!_presses.TryGetValue(new ValueTuple<T, long>(altar, summoner), out at)) return 0L;
                age = now - at;
                return summoner;
            }
            public void Remove(T altar, long sender)
            { _presses.Remove(new ValueTuple<T, long>(altar, sender)); }
            public void Prune(double now)
            {
                // Keys are gathered first and removed afterwards because the dictionary cannot
                // change while it is being enumerated.
                _expired.Clear();
                foreach (KeyValuePair<ValueTuple<T, long>, double> pair in _presses)
                    if (now - pair.Value > Seconds) _expired.Add(pair.Key);
                foreach (ValueTuple<T, long> key in _expired) _presses.Remove(key);
                _expired.Clear();
            }
            public void Clear() { _presses.Clear(); _expired.Clear(); }
        }
    }
}
