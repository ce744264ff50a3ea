/*
 * Checks and paces mutation tells: trails, blinks, death fields and fuses. MutationTellRules holds
 * the constants and pure checks, covering ring-buffer slots for replay, freshness against a linger
 * limit, and the spatial sanity of a TellRecord. TellReaders remembers, for each reader, the last
 * sequence it saw, so that only unseen slots are replayed. DeathFieldLedger pairs a death notice
 * with its field effect whichever arrives first. TellScheduler rations live tells under a cap,
 * using token buckets and a fair share per source, with a separate reserve for aurae.
 */
using System;
using System.Collections.Generic;

namespace CyriBex.Creatures {
    public static class MutationTellRules {
        public const int Slots = 4, MaxLingeringPerSource = 6, MaxTombstones = 256, MaxDeathFieldWaits = 64;
        public const float NearCreature = 6f, BlinkReach = 32f, InstantGrace = 1f, ClockSkew = 2f;
        public const float TombstoneSeconds = 14f, DeathFieldWait = 3f, AuraShare = 0.25f, ActiveWindow = 2f;

        /// <summary>
        /// The double modulo keeps negative sequences in range: -1 maps to 3 and 5 maps to 1.
        /// </summary>
        public static int Slot (long sequence) { return (int)(((sequence % Slots) + Slots) % Slots); }

        /// <summary>
        /// Returns 0 when nothing is new. Otherwise it returns the oldest sequence still in the
        /// ring after lastSeen. For example, lastSeen 2 and latest 10 give max(3, 7) = 7, so
        /// sequences 7 to 10 replay. A latest below lastSeen also returns 0.
        /// </summary>
        public static long FirstToReplay (long lastSeen, long latest) {
            return latest <= 0 || latest <= lastSeen ? 0 : Math.Max(lastSeen + 1, latest - Slots + 1);
        }

        public static bool Fresh (double start, float seconds, double now, out float remaining) {
            remaining = 0f;
            if (!Finite(start) || !Finite(now) || !Finite(seconds) || seconds < 0f) return false;
            // a claimed start after the moment it arrived is unbacked, not slow
            if (start > now + ClockSkew) return false;
            float lasts = Math.Min(MutationVisualRules.MaxLingerSeconds, seconds);
            // A zero or very short tell still counts as fresh for InstantGrace seconds after its
            // start, with remaining held at 0 during that grace.
            double limit = start + Math.Max(lasts, InstantGrace);
            if (now >= limit) return false;
            // The Min stops a start up to ClockSkew ahead of now from reporting more than the full
            // duration. For example, start 10, seconds 5 and now 12 give remaining 3, provided the
            // linger cap is at least 5.
            remaining = (float)Math.Min(lasts, start + lasts - now);
            if (remaining < 0f) remaining = 0f;
            return true;
        }

        /// <summary>
        /// Only Trail and Blink records pass. The id must fit the kind, have a theme and belong to
        /// the creature, matched case-insensitively. The end point must be finite and within
        /// NearCreature of the creature. Distances are compared as squares, so no square root is
        /// taken.
        /// </summary>
        public static bool Valid (TellRecord record, IList<string> creatureMutations,
            float creatureX, float creatureY, float creatureZ) {
            if (record.Kind != TellKind.Trail && record.Kind != TellKind.Blink) return false;
            if (!MutationVisualRules.KindFits(record.Kind, record.Id) || MutationVisualRules.Theme(record.Id) == TellTheme.None ||
                !Has(creatureMutations, record.Id) || !Finite(record.X) || !Finite(record.Y) || !Finite(record.Z) ||
                !Finite(record.Seconds) || record.Seconds < 0f ||
                DistanceSqr(record.X, record.Y, record.Z, creatureX, creatureY, creatureZ) > NearCreature * NearCreature) return false;
            // A blink also needs a finite origin within BlinkReach of its end point.
            if (record.Kind != TellKind.Blink) return true;
            return Finite(record.FromX) && Finite(record.FromY) && Finite(record.FromZ) &&
                DistanceSqr(record.FromX, record.FromY, record.FromZ, record.X, record.Y, record.Z) <= BlinkReach * BlinkReach;
        }

        /// <summary>
        /// The two ids are matched case-insensitively, and every other id returns 0, meaning no
        /// death field.
        /// </summary>
        public static float DeathFieldSeconds (string id) {
            if (string.Equals(id, "M70", StringComparison.OrdinalIgnoreCase)) return 5f;
            if (string.Equals(id, "M76", StringComparison.OrdinalIgnoreCase)) return 6f;
            return 0f;
        }

        // a fuse that outlives its holder would announce a detonation its host never delivers:
        // Volatile's advertised blast is zero without carried damage, Bloated's without a carrier
        public static float FuseSeconds (string id, IList<string> ids) {
            if (string.Equals(id, "M13", StringComparison.OrdinalIgnoreCase)) {
                // The 0.1 second floor keeps a positive carried damage from reporting a fuse of 0,
                // which is the value returned for no fuse.
                return MutationRules.VolatileDamage(ids) > 0f
                    ? Math.Max(0.1f, MutationRules.VolatileFuseSeconds(ids)) : 0f;
            }
            if (string.Equals(id, "M125", StringComparison.OrdinalIgnoreCase)) {
                return MutationRules.BloatedDamage(ids) > 0f ? 0.5f : 0f;
            }
            return 0f;
        }

        // dictionary order is hash order, so when the cap forces a sacrifice the oldest stamp must
        // go rather than whichever source the runtime happened to place first
        public static int LingerSlot<TKey> (IList<TKey> sources, TKey incoming, int max, int perSource) {
            // Return codes: -1 means append, -2 means refuse, and a non-negative value is the
            // index to evict. The tell is refused outright once incoming already holds perSource
            // entries.
            var comparer = EqualityComparer<TKey>.Default;
            int have = 0;
            for (int i = 0; i < sources.Count; i++) if (comparer.Equals(sources[i], incoming)) have++;
            if (have >= perSource) return -2;
            // While the list is below max there is room, so nothing is evicted.
            if (sources.Count < max) return -1;
            // Counting finds the source with the most entries. On a tie, the source that reached
            // that count first wins. Its first entry in list order is the one evicted.
            var counts = new Dictionary<TKey, int>();
            int most = 0;
            TKey leader = default(TKey);
            for (int i = 0; i < sources.Count; i++) {
                int count;
                counts.TryGetValue(sources[i], out count);
                counts[sources[i]] = ++count;
                if (count > most) { most = count; leader = sources[i]; }
            }
            // evicting a sibling's oldest trail to admit one's own newest deletes the thing being added
            if (most <= have + 1) return -2;
            // Example with max 4: for the list A,A,A,B and incoming B, have is 1 and A leads with
            // 3 > 2, so index 0 is evicted. For B,B,B,A with incoming B, have is 3 and 3 <= 4, so
            // the tell is refused.
            for (int i = 0; i < sources.Count; i++) if (comparer.Equals(sources[i], leader)) return i;
            return -2;
        }

        static bool Has (IList<string> ids, string id) {
            // A null list or an empty id never matches.
            if (ids == null || string.IsNullOrEmpty(id)) return false;
            for (int i = 0; i < ids.Count; i++) if (string.Equals(ids[i], id, StringComparison.OrdinalIgnoreCase)) return true;
            return false;
        }

        static float DistanceSqr (float ax, float ay, float az, float bx, float by, float bz) {
            float dx = ax - bx, dy = ay - by, dz = az - bz;
            return dx * dx + dy * dy + dz * dz;
        }

        /// <summary>
        /// Float arguments widen to double, so this one check serves both types.
        /// </summary>
        static bool Finite (double v) { return !double.IsNaN(v) && !double.IsInfinity(v); }
    }

    /// <summary>
    /// Tracks, for each reader key, the last tell sequence handed out and when that key was last
    /// advanced, so that Advance returns where replay should resume.
    /// </summary>
    public sealed class TellReaders<TKey> {
        readonly System.Collections.Generic.Dictionary<TKey, Seen> seen =
            new System.Collections.Generic.Dictionary<TKey, Seen>();
        readonly System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<TKey, double>> unloaded =
            new System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<TKey, double>>();

        sealed class Seen { public long Last; public double At; }

        public int Count { get { return seen.Count; } }

        /// <summary>
        /// An unknown key with latest 0 is not stored, so a reader with nothing to catch up on
        /// leaves no entry. A new key starts at Last 0 and so replays up to Slots recent sequences.
        /// Last always becomes latest, even when it went backward. At records now, which Prune
        /// compares exactly.
        /// </summary>
        public long Advance (TKey key, long latest, double now) {
            Seen state;
            if (!seen.TryGetValue(key, out state)) {
                if (latest == 0) return 0;
                seen[key] = state = new Seen();
            }
            state.At = now;
            long from = MutationTellRules.FirstToReplay(state.Last, latest);
            state.Last = latest;
            return from;
        }

        /// <summary>
        /// Keys not advanced at exactly this now are candidates for removal. After sorting oldest
        /// first, the oldest ones beyond MaxTombstones are dropped regardless of age, and any idle
        /// longer than TombstoneSeconds are dropped too. For example, 300 candidates lose the 44
        /// oldest. A key that survives keeps its Last, so it does not replay old sequences when it
        /// returns.
        /// </summary>
        public void Prune (double now) {
            unloaded.Clear();
            foreach (var kv in seen) if (kv.Value.At != now) unloaded.Add(
                new System.Collections.Generic.KeyValuePair<TKey, double>(kv.Key, kv.Value.At));
            if (unloaded.Count == 0) return;
            unloaded.Sort((a, b) => a.Value.CompareTo(b.Value));
            int excess = unloaded.Count - MutationTellRules.MaxTombstones;
            for (int i = 0; i < unloaded.Count; i++) {
                if (i < excess || Math.Abs(now - unloaded[i].Value) > MutationTellRules.TombstoneSeconds) seen.Remove(unloaded[i].Key);
            }
            unloaded.Clear();
        }

        public void Clear () { seen.Clear(); }
    }

    /// <summary>
    /// Pairs a creature's death notice with the matching field effect by creature, id and owner.
    /// Whichever side arrives first waits up to DeathFieldWait seconds for the other.
    /// </summary>
    public sealed class DeathFieldLedger<TKey> {
        /// <summary>
        /// Death marks which side is waiting. Death entries carry the position, and effect entries
        /// carry the start time and duration.
        /// </summary>
        struct Wait {
            public TKey Creature;
            public string Id;
            public long Owner;
            public bool Death;
            public float X, Y, Z;
            public double Start;
            public float Seconds;
            public double At;
        }
        readonly System.Collections.Generic.List<Wait> waits = new System.Collections.Generic.List<Wait>();

        public int Count { get { return waits.Count; } }

        // the death event and the death effect were never guaranteed an order, and a burst that
        // loses the race would otherwise vanish
        public bool Death (TKey creature, string id, long owner, float x, float y, float z, double now,
            out double start, out float seconds) {
            // Owner 0 is rejected. If an effect is waiting, it is consumed and its timing is
            // returned with true. Otherwise the death's position is parked, unless a death is
            // already waiting under the same key, so duplicates do not stack.
            start = 0;
            seconds = 0f;
            if (owner == 0) return false;
            int index = Find(creature, id, owner, false, now);
            if (index >= 0) {
                start = waits[index].Start;
                seconds = waits[index].Seconds;
                waits.RemoveAt(index);
                return true;
            }
            if (Find(creature, id, owner, true, now) < 0) Add(new Wait {
                Creature = creature, Id = id, Owner = owner, Death = true, X = x, Y = y, Z = z, At = now
            });
            return false;
        }

        /// <summary>
        /// Mirror of Death: a waiting death supplies the position and returns true. Otherwise this
        /// effect's start time and duration are parked, unless an effect is already waiting under
        /// the same key.
        /// </summary>
        public bool Made (TKey creature, string id, long owner,
            double start, float seconds, double now, out float x, out float y, out float z) {
            x = y = z = 0f;
            if (owner == 0) return false;
            int index = Find(creature, id, owner, true, now);
            if (index >= 0) {
                x = waits[index].X;
                y = waits[index].Y;
                z = waits[index].Z;
                waits.RemoveAt(index);
                return true;
            }
            if (Find(creature, id, owner, false, now) < 0) Add(new Wait {
                Creature = creature, Id = id, Owner = owner, Start = start, Seconds = seconds, At = now
            });
            return false;
        }

        public void Clear () { waits.Clear(); }

        /// <summary>
        /// Every lookup first drops entries whose At lies more than DeathFieldWait seconds from now
        /// in either direction, so a search sees only live waits. A returned index is valid only
        /// until the next Find or Add.
        /// </summary>
        int Find (TKey creature, string id, long owner, bool death, double now) {
            var comparer = EqualityComparer<TKey>.Default;
            // entries carry their own timestamps; expire them in place rather than standing up a dictionary
            for (int i = waits.Count - 1; i >= 0; i--) {
                if (Math.Abs(now - waits[i].At) > MutationTellRules.DeathFieldWait) waits.RemoveAt(i);
            }
            for (int i = 0; i < waits.Count; i++) {
                if (waits[i].Death == death && waits[i].Owner == owner && comparer.Equals(waits[i].Creature, creature) &&
                    string.Equals(waits[i].Id, id, StringComparison.OrdinalIgnoreCase)) return i;
            }
            return -1;
        }

        void Add (Wait wait) {
            // Entries are appended, so at MaxDeathFieldWaits the oldest entry, at index 0, is
            // dropped first.
            if (waits.Count >= MutationTellRules.MaxDeathFieldWaits) waits.RemoveAt(0);
            waits.Add(wait);
        }
    }

    /// <summary>
    /// Rations live tells under one cap. Each source key has a Share holding a token bucket and a
    /// live count. Aurae use a reserve share plus a pool share that competes with sources. Each
    /// grant raises Live and the granting share's count, and Release or ReleaseAura lowers them
    /// again.
    /// </summary>
    public sealed class TellScheduler<TKey> {
        // aurae draw from their own tiny reserve instead of competing only with telegraphs
        sealed class Share { public float Tokens, At, LastAsk = float.NegativeInfinity; public int Live; }
        readonly System.Collections.Generic.Dictionary<TKey, Share> shares =
            new System.Collections.Generic.Dictionary<TKey, Share>();
        readonly Share auraReserve = new Share(), auraPool = new Share();
        public int Live { get; private set; }
        public int LiveOf (TKey key) {
            Share share;
            return shares.TryGetValue(key, out share) ? share.Live : 0;
        }
        public int AuraLive { get { return auraReserve.Live + auraPool.Live; } }

        /// <summary>
        /// Returns 1 for a reserve grant, 2 for a pool grant and 0 for a refusal, and ReleaseAura
        /// expects that same value back. The reserve holds a quarter of cap, at least 1, and
        /// refills at a quarter of rate. For example, cap 10 gives Math.Round(2.5) = 2 reserve
        /// slots. After that, aurae compete in the pool without evicting anyone.
        /// </summary>
        public int TryAura (float now, float rate, int cap) {
            if (rate <= 0f || cap <= 0 || Live >= cap) return 0;
            float reserveRate = rate * MutationTellRules.AuraShare;
            int reserve = Math.Max(1, (int)Math.Round(cap * MutationTellRules.AuraShare));
            if (auraReserve.Live < reserve && Take(auraReserve, now, reserveRate)) {
                auraReserve.Live++;
                Live++;
                return 1;
            }
            Share borrowed;
            return Pool(auraPool, now, rate, cap, false, out borrowed) ? 2 : 0;
        }

        public bool TryRecord (TKey key, float now, float rate, int cap,
            out TellEvict evict, out TKey victim) {
            evict = TellEvict.None;
            victim = default(TKey);
            if (rate <= 0f || cap <= 0) return false;
            Share share;
            // A new share starts with At 0, so its first Take credits the time elapsed since 0, up
            // to the bucket limit.
            if (!shares.TryGetValue(key, out share)) shares[key] = share = new Share();
            Share borrowed;
            if (!Pool(share, now, rate, cap, true, out borrowed)) return false;
            if (borrowed == null) return true;
            // After a reclaim, evict tells the caller what to drop: an aura, or a tell of victim.
            // The victim may be key itself when the asker recycled its own slot.
            if (borrowed == auraPool) {
                evict = TellEvict.Aura;
                return true;
            }
            evict = TellEvict.Source;
            victim = key;
            if (borrowed != share) foreach (var kv in shares) if (kv.Value == borrowed) { victim = kv.Key; break; }
            return true;
        }

        public void ReleaseAura (int from) {
            // Any from other than 1 or 2 is ignored, and counts never drop below zero.
            Share share = from == 2 ? auraPool : from == 1 ? auraReserve : null;
            if (share == null || share.Live <= 0) return;
            share.Live--;
            Live--;
        }

        public void Release (TKey key) {
            Share share;
            if (!shares.TryGetValue(key, out share) || share.Live <= 0) return;
            share.Live--;
            Live--;
        }

        public void Prune (float now) {
            System.Collections.Generic.List<TKey> stale = null;
            // Only shares with no live tells and no request in the last 4 seconds are removed.
            // They are collected first because the dictionary cannot change while it is
            // enumerated.
            foreach (var kv in shares) if (kv.Value.Live == 0 && now - kv.Value.LastAsk > 4f) {
                (stale ?? (stale = new System.Collections.Generic.List<TKey>())).Add(kv.Key);
            }
            if (stale != null) foreach (TKey key in stale) shares.Remove(key);
        }

        public void Clear () {
            shares.Clear();
            // The two aura shares are readonly fields, so they are reset in place rather than
            // replaced.
            auraReserve.Tokens = auraReserve.At = auraPool.Tokens = auraPool.At = 0f;
            auraReserve.Live = auraPool.Live = 0;
            auraReserve.LastAsk = auraPool.LastAsk = float.NegativeInfinity;
            Live = 0;
        }

        static bool Take (Share share, float now, float perSecond) {
            if (perSecond <= 0f) return false;
            // a clock that moved backward must not freeze the share forever
            if (now < share.At) share.At = now;
            // The bucket holds at most max(2, perSecond) tokens. For example, a perSecond of 0.5
            // refills one token every 2 seconds, with up to 2 stored.
            share.Tokens = Math.Min(Math.Max(2f, perSecond), share.Tokens + (now - share.At) * perSecond);
            share.At = now;
            if (share.Tokens < 1f) return false;
            share.Tokens--;
            return true;
        }

        bool Pool (Share share, float now, float rate, int cap, bool reclaim, out Share from) {
            from = null;
            // Stamping LastAsk first makes the asker count among the senders.
            share.LastAsk = now;
            float rateUsed = rate * 0.75f;
            // The source pool is cap minus the aura reserve, so cap 10 leaves 8, and it refills at
            // three quarters of rate.
            int used = cap - Math.Max(1, (int)Math.Round(cap * MutationTellRules.AuraShare));
            if (used <= 0) return false;
            // Active counts the aura pool and every source but not the reserve, so reserve grants
            // never crowd the source pool.
            int active = auraPool.Live;
            Share leader = auraPool;
            int senders = now - auraPool.LastAsk <= MutationTellRules.ActiveWindow ? 1 : 0;
            foreach (Share peer in shares.Values) {
                active += peer.Live;
                if (peer.Live > leader.Live) leader = peer;
                if (now - peer.LastAsk <= MutationTellRules.ActiveWindow) senders++;
            }
            senders = Math.Max(1, senders);
            // The fair share is used divided by the number of recent senders. For example, 8 slots
            // over 3 senders gives 2 each, and tokens refill at rateUsed / senders.
            int fair = Math.Max(1, used / senders);
            // one spell may not occupy the whole group even when it asks while everyone else is idle
            if (share.Live >= fair) return false;
            // When the pool is full, a reclaim takes a slot from whichever share holds the most,
            // the aura pool included. If the asker itself leads, it recycles its own slot. If
            // nothing is held anywhere, the request fails.
            if (active >= used) {
                if (!reclaim) return false;
                from = leader.Live > share.Live ? leader : share;
                if (from.Live <= 0) { from = null; return false; }
            }
            if (!Take(share, now, rateUsed / senders)) {
                from = null;
                return false;
            }
            // The reclaimed slot is freed before the asker's slot is added, which keeps the total
            // within used.
            if (from != null) { from.Live--; Live--; }
            share.Live++; Live++;
            return true;
        }
    }
}
