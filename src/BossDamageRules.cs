/*
 * Checks and totals boss fight damage for a scoreboard. Accept filters reports, and HitBatch
 * merges hits by boss, player and direction until a flush. Tally sums each fight's totals per peer
 * and refuses stale sequence numbers. After BeginFinish, a fight waits two seconds until Ready
 * lists it, and Finish then returns rows sorted by damage dealt. BoardState holds received rows
 * until a player can take them. StatusSources credits damage-over-time effects to attackers, and
 * EnabledEdge detects a setting switching off.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;

namespace CyriBex.Creatures
{
    public static class BossDamageRules
    {
        public const int MaxFights = 16;
        public const int MaxPlayers = 64;
        public const double Lifetime = 180;
        public const float MaxDamage = 1000000000f;

        /// <summary>
        /// Passes only for a nonzero sender equal to the owner, a boss target that is not a child,
        /// a player source, and a finite amount above zero and no more than MaxDamage; 0.5 passes,
        /// while 0 or 2e9 fails.
        /// </summary>
        public static bool Accept(long sender, long owner, bool boss, bool child, bool player, float amount) =>
            sender != 0 && sender == owner && boss && !child && player &&
            !float.IsNaN(amount) && !float.IsInfinity(amount) && amount > 0 && amount <= MaxDamage;

        public static bool CloseKey(bool shown, bool escape, bool padMenu, bool padBack) =>
            shown && (escape || padMenu || padBack);

        /// <summary>
        /// NaN or infinite health never counts as dead; zero and below do.
        /// </summary>
        public static bool Dead(float health) => !float.IsNaN(health) && !float.IsInfinity(health) && health <= 0;

        /// <summary>
        /// After is clamped at zero first, so overkill is not counted: before 30 and after -50 give
        /// 30, and a rise in health gives 0.
        /// </summary>
        public static float Loss(float before, float after) => Math.Max(0, before - Math.Max(0, after));

        /// <summary>
        /// Drops control characters and angle brackets, then keeps at most 40 characters; null
        /// becomes empty.
        /// </summary>
        public static string Name(string name) =>
            new string((name ?? "").Where((c) => !char.IsControl(c) && c != '<' && c != '>').Take(40).ToArray());

        /// <summary>
        /// Per effect object, records how much of the effect's damage each attacker supplied, so
        /// Tick can charge raw damage to attackers, largest share first.
        /// </summary>
        public sealed class StatusSources<T>
        {
            public const int MaxContributors = 8;
            public const double Lifetime = 300;
            private static readonly EqualityComparer<T> Same = EqualityComparer<T>.Default;
            /// <summary>
            /// Holds up to MaxContributors attackers with parallel remaining amounts; Count is the
            /// number of slots in use, and Until is when the record lapses.
            /// </summary>
            private sealed class Source
            {
                public int Count;
                public double Until;
                public readonly T[] Attackers = new T[MaxContributors];
                public readonly float[] Left = new float[MaxContributors];
            }

            /// <summary>
            /// Weak keys let an effect that is collected drop its Source without any explicit
            /// removal.
            /// </summary>
            private ConditionalWeakTable<object, Source> _sources = new ConditionalWeakTable<object, Source>();
            /// <summary>
            /// Set by every Open, so Clear can skip rebuilding the table and bumping Generation
            /// when nothing was recorded since the last clear.
            /// </summary>
            private bool _dirty;
            public int Generation { get; private set; }

            private Source Open(object effect, double now)
            {
                if (!_sources.TryGetValue(effect, out var source))
                {
                    source = new Source();
                    _sources.Add(effect, source);
                }
                // A lapsed record restarts empty. Slots are reused rather than wiped, because
                // Count bounds every read. Each call extends the lifetime by another 300 seconds.
                if (now > source.Until) source.Count = 0;
                source.Until = now + Lifetime;
                _dirty = true;
                return source;
            }

            /// <summary>
            /// An existing attacker's amount grows. Otherwise a spent slot (Left at or below zero)
            /// is reused, then a fresh slot. With all eight live, the smallest share is evicted
            /// only when the new amount is larger: with full shares of 5 to 12 and a new amount of
            /// 4, the 5 stays and the 4 is dropped.
            /// </summary>
            private static void Put(Source source, T attacker, float amount)
            {
                int slot = -1;
                for (int i = 0; i < source.Count; i++)
                {
                    if (Same.Equals(source.Attackers[i], attacker)) { source.Left[i] += amount; return; }
                }
                for (int i = 0; i < source.Count && slot < 0; i++) if (source.Left[i] <= 0) slot = i;
                if (slot < 0 && source.Count < MaxContributors) slot = source.Count++;
                if (slot < 0)
                {
                    slot = 0;
                    for (int i = 1; i < source.Count; i++) if (source.Left[i] < source.Left[slot]) slot = i;
                    // Ties keep the old attacker.
                    if (source.Left[slot] >= amount) return;
                }
                source.Attackers[slot] = attacker;
                source.Left[slot] = amount;
            }

            private static bool Valid(object effect, float amount) =>
                effect != null && !float.IsNaN(amount) && !float.IsInfinity(amount) && amount > 0;

            public void Add(object effect, T attacker, float amount, double now)
            {
                if (!Valid(effect, amount)) return;
                Put(Open(effect, now), attacker, amount);
            }

            /// <summary>
            /// Scales existing shares down so they sum to no more than left, then credits the
            /// attacker with total minus left. With shares 6 and 4 (sum 10), left 5 and total 12,
            /// the shares become 3 and 2 and the attacker gets 7.
            /// </summary>
            public void Replace(object effect, T attacker, float total, float left, double now)
            {
                if (!Valid(effect, total) || float.IsNaN(left) || float.IsInfinity(left)) return;
                Source source = Open(effect, now);
                left = Math.Max(0, left);
                float sum = 0;
                for (int i = 0; i < source.Count; i++) sum += Math.Max(0, source.Left[i]);
                if (sum > left)
                    for (int i = 0; i < source.Count; i++)
                        source.Left[i] = left <= 0 ? 0 : source.Left[i] * (left / sum);
                if (total > left) Put(source, attacker, total - left);
            }

            /// <summary>
            /// Charges raw damage to live shares, largest first, calls contributor for each
            /// attacker charged, and returns the first one; an unknown or lapsed record gives
            /// default. With A at 6, B at 3 and raw 7, A drops to 0, B drops to 2, and A is
            /// returned.
            /// </summary>
            public T Tick(object effect, float raw, double now, Action<T> contributor = null)
            {
                if (effect == null || !_sources.TryGetValue(effect, out var source) || now > source.Until) return default;
                T first = default;
                var any = true;
                while (raw > 0)
                {
                    var best = -1;
                    for (int i = 0; i < source.Count; i++)
                        if (source.Left[i] > 0 && (best < 0 || source.Left[i] > source.Left[best])) best = i;
                    // Once every share is spent, any raw damage left over is attributed to no one.
                    if (best < 0) break;
                    if (any)
                    {
                        first = source.Attackers[best];
                        any = false;
                    }
                    contributor?.Invoke(source.Attackers[best]);
                    var consumed = Math.Min(raw, source.Left[best]);
                    source.Left[best] -= consumed;
                    raw -= consumed;
                }
                return first;
            }

            /// <summary>
            /// Swaps in a new table only when something was opened since the last clear; Generation
            /// lets callers tell that earlier records are gone.
            /// </summary>
            public void Clear()
            {
                if (!_dirty) return;
                _sources = new ConditionalWeakTable<object, Source>();
                _dirty = false;
                Generation++;
            }
        }

        /// <summary>
        /// Buffers up to 32 hits and merges repeats of the same boss, player and direction; the
        /// first entry sets the flush deadline.
        /// </summary>
        public sealed class HitBatch<T>
        {
            public const int MaxEntries = 32;
            public const double FlushSeconds = .25;

            private static readonly EqualityComparer<T> Same = EqualityComparer<T>.Default;
            private readonly Entry[] _entries = new Entry[MaxEntries];
            private double _due;
            public int Count { get; private set; }
            public Entry this[int index] => _entries[index];

            public struct Entry
            {
                public T Boss, Player;
                public bool Taken;
                public float Amount;
            }

            // True when a new entry would overflow, so the caller can flush first.
            public bool Add(T boss, T player, bool taken, float amount, double now)
            {
                // Bad amounts are ignored and never request a flush.
                if (float.IsNaN(amount) || float.IsInfinity(amount) || amount <= 0) return false;
                for (int i = 0; i < Count; i++)
                {
                    ref var entry = ref _entries[i];
                    if (entry.Taken == taken && Same.Equals(entry.Boss, boss) && Same.Equals(entry.Player, player))
                    {
                        // A merge is capped at MaxDamage and needs no new slot, so it returns
                        // false even when the buffer is full.
                        entry.Amount = Math.Min(MaxDamage, entry.Amount + amount);
                        return false;
                    }
                }
                // A new pair arriving at full capacity is not stored; the caller must flush and
                // add it again.
                if (Count >= MaxEntries) return true;
                // Only the first entry after a clear sets the deadline, so later hits do not push
                // it back: a first hit at 10.0 is due at 10.25.
                if (Count == 0) _due = now + FlushSeconds;
                _entries[Count++] = new Entry { Boss = boss, Player = player, Taken = taken, Amount = Math.Min(MaxDamage, amount) };
                // Filling the last slot also asks for a flush.
                return Count >= MaxEntries;
            }

            public bool Due(double now) => Count > 0 && now >= _due;
            /// <summary>
            /// Only Count is reset; old entries are overwritten when reused.
            /// </summary>
            public void Clear() => Count = 0;
        }

        /// <summary>
        /// Returns true once, on the call where enabled turns from true to false: the inputs true,
        /// true, false, false give false, false, true, false. It starts as if the setting were
        /// previously off.
        /// </summary>
        public sealed class EnabledEdge
        {
            private bool _was;

            public bool Disabled(bool enabled)
            {
                var disabled = _was && !enabled;
                _was = enabled;
                return disabled;
            }

            public void Reset() => _was = false;
        }

        public sealed class Row
        {
            public long Peer;
            public string Name;
            public float Dealt, Taken;
        }

        public sealed class BoardState
        {
            public const double DisplaySeconds = 30;
            public const double PendingSeconds = 600;
            private Row[] _pending;
            private double _until;
            private double _received;

            public void Shown(double now) => _until = now + DisplaySeconds;
            /// <summary>
            /// An _until of zero means never shown or closed, so it never expires.
            /// </summary>
            public bool Expired(double now) => _until > 0 && now >= _until;
            /// <summary>
            /// A newer set replaces any unread one.
            /// </summary>
            public void Receive(Row[] rows, double now) { _pending = rows; _received = now; }
            /// <summary>
            /// Rows older than 600 seconds are dropped first, even without a player. Otherwise they
            /// wait for a player and are then handed out once.
            /// </summary>
            public Row[] Take(bool hasPlayer, double now)
            {
                if (_pending != null && now - _received > PendingSeconds) _pending = null;
                if (!hasPlayer) return null;
                var rows = _pending;
                _pending = null;
                return rows;
            }

            public void Close()
            {
                _pending = null;
                _until = 0;
            }
        }

        public sealed class Tally<T>
        {
            /// <summary>
            /// Rows are keyed by peer and Sequences by sender. A nonzero ClosingOwner marks a fight
            /// closing at FinishAt, and Finished refuses further records.
            /// </summary>
            private sealed class Fight
            {
                public readonly Dictionary<long, Row> Rows = new Dictionary<long, Row>();
                public readonly Dictionary<long, long> Sequences = new Dictionary<long, long>();
                public double Touched;
                public bool Finished;
                public long ClosingOwner;
                public double FinishAt;
            }

            private readonly Dictionary<T, Fight> _fights = new Dictionary<T, Fight>();
            private readonly List<T> _ready = new List<T>();
            public int Count => _fights.Count;

            public bool Record(T boss, long sender, long sequence, long peer, string name, float amount, bool taken, double now)
            {
                // Reuses Accept, with the sender as its own owner, only to check that the amount
                // is finite, positive and within MaxDamage.
                if (sender == 0 || peer == 0 || sequence <= 0 || !Accept(sender, sender, true, false, true, amount)) return false;
                if (!_fights.TryGetValue(boss, out var fight))
                {
                    // New fights beyond MaxFights are refused; no existing fight is evicted.
                    if (_fights.Count >= MaxFights) return false;
                    _fights.Add(boss, fight = new Fight());
                }
                // A fight left untouched for over 180 seconds and not closing starts over, so its
                // old totals do not carry into a new fight.
                if (fight.ClosingOwner == 0 && now - fight.Touched > Lifetime)
                {
                    fight.Rows.Clear();
                    fight.Sequences.Clear();
                    fight.Finished = false;
                }
                // Refused once the closing window has passed, after finishing, or when the
                // sequence is not newer than the sender's last one: a last of 5 rejects 5 and
                // accepts 6.
                if ((fight.ClosingOwner != 0 && now > fight.FinishAt) ||
                    fight.Finished || (fight.Sequences.TryGetValue(sender, out var last) && sequence <= last)) return false;
                // Admits one more distinct sender than the row limit.
                if (!fight.Sequences.ContainsKey(sender) && fight.Sequences.Count >= MaxPlayers + 1) return false;
                if (!fight.Rows.TryGetValue(peer, out var row))
                {
                    if (fight.Rows.Count >= MaxPlayers) return false;
                    fight.Rows.Add(peer, row = new Row { Peer = peer, Name = Name(name) });
                }
                // The sequence and time are stored only after every check passes, so a refused
                // record advances neither.
                fight.Sequences[sender] = sequence;
                fight.Touched = now;
                if (taken) row.Taken = Math.Min(MaxDamage, row.Taken + amount);
                else row.Dealt = Math.Min(MaxDamage, row.Dealt + amount);
                return true;
            }

            /// <summary>
            /// Only the first caller on an unfinished fight becomes closing owner, and the fight
            /// becomes ready two seconds later.
            /// </summary>
            public bool BeginFinish(T boss, long owner, double now)
            {
                if (owner == 0 || !_fights.TryGetValue(boss, out var fight) || fight.Finished || fight.ClosingOwner != 0) return false;
                fight.ClosingOwner = owner;
                fight.FinishAt = now + 2;
                return true;
            }

            public bool Closing(T boss, out long owner)
            {
                // An unknown boss gives owner 0, so fight is read only when it exists.
                owner = _fights.TryGetValue(boss, out var fight) ? fight.ClosingOwner : 0;
                return owner != 0 && !fight.Finished;
            }

            /// <summary>
            /// Returns one shared list that the next call clears, so a caller must finish with it
            /// before calling again.
            /// </summary>
            public List<T> Ready(double now)
            {
                _ready.Clear();
                foreach (var pair in _fights)
                    if (!pair.Value.Finished && pair.Value.ClosingOwner != 0 && now >= pair.Value.FinishAt) _ready.Add(pair.Key);
                return _ready;
            }

            /// <summary>
            /// Orders rows by damage dealt, highest first, with ties broken by ordinal name. It
            /// then empties the fight and marks it finished, so later calls return an empty array.
            /// </summary>
            public Row[] Finish(T boss)
            {
                if (!_fights.TryGetValue(boss, out var fight) || fight.Finished) return Array.Empty<Row>();
                var rows = fight.Rows.Values.OrderByDescending((r) => r.Dealt).ThenBy((r) => r.Name, StringComparer.Ordinal).ToArray();
                fight.Rows.Clear();
                fight.Sequences.Clear();
                fight.Finished = true;
                return rows;
            }
            public void Remove(T boss) => _fights.Remove(boss);
            public void Clear() { _fights.Clear(); _ready.Clear(); }
            /// <summary>
            /// Removes fights that are not closing, or are finished, once they are idle over 180
            /// seconds or exists reports the boss gone. Keys are copied to an array first, so the
            /// dictionary is not changed while it is enumerated.
            /// </summary>
            public void Prune(double now, Func<T, bool> exists)
            {
                foreach (var boss in _fights.Where((p) => (p.Value.ClosingOwner == 0 || p.Value.Finished) &&
                    (now - p.Value.Touched > Lifetime || !exists(p.Key))).Select((p) => p.Key).ToArray())
                    _fights.Remove(boss);
            }
        }
    }
}
