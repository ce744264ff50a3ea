/*
 * Tracks tamed elite creatures that grow into another prefab, so the grown creature can inherit
 * the elite roll. Observe and Update keep a live Source per id. Retire moves a qualifying source
 * into a receipt that TryConsume can redeem once within 30 seconds. While the source is still
 * live, WaitForDestruction and TryPending run a separate claim window. A retired receipt is the
 * same Source object, so its claim fields carry over.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace CyriBex.Creatures
{
    public sealed class GrowthReceiptRules<T>
    {
        /// <summary>
        /// Caps the receipts stored at retirement; Window is the lifetime of a receipt or claim, in
        /// seconds.
        /// </summary>
        public const int MaxReceipts = 64;
        public const double Window = 30.0;
        public const double MaturityTolerance = 5.0;

        readonly Dictionary<T, Source> _live = new Dictionary<T, Source>();
        readonly Dictionary<T, Source> _receipts = new Dictionary<T, Source>();
        readonly List<T> _expired = new List<T>();

        /// <summary>
        /// Maturity counts up to five seconds early: with ready at 100, any now of 95 or more is
        /// mature.
        /// </summary>
        static bool Mature(double now, double ready) => now >= ready - MaturityTolerance;

        public void Observe(T id, int prefab, int[] grown, double ready, float x, float y, float z,
            bool tamed, bool alive, EliteRules.Elite elite)
        {
            // An observation with no elite level stops tracking the id.
            if (elite.Level <= 0) { _live.Remove(id); return; }
            // Prefab, grown targets and ready time are fixed by the first observation.
            if (!_live.TryGetValue(id, out var source))
            {
                source = new Source {
                    Prefab = prefab, Grown = grown, Ready = ready
                };
                _live.Add(id, source);
            }
            // An observation under a different prefab is ignored and leaves the first record
            // unchanged.
            if (source.Prefab != prefab) return;
            source.X = x; source.Y = y; source.Z = z;
            source.Tamed = tamed; source.Alive = alive; source.Elite = elite;
        }

        public bool Update(T id, float x, float y, float z, bool tamed, bool alive, EliteRules.Elite elite)
        {
            // Only an id already seen by Observe is refreshed; an unknown id returns false.
            if (!_live.TryGetValue(id, out var source)) return false;
            source.X = x; source.Y = y; source.Z = z;
            source.Tamed = tamed; source.Alive = alive; source.Elite = elite;
            return true;
        }

        public void Retire(T id, double now, long owner)
        {
            // An id that is not live is ignored.
            if (!_live.TryGetValue(id, out var source)) return;
            _live.Remove(id);
            _expired.Clear();
            // Expired receipts are swept before the cap check, so stale ones do not count toward
            // 64. A receipt is still valid at exactly its expiry time.
            foreach (var kv in _receipts) if (now > kv.Value.Expires) _expired.Add(kv.Key);
            foreach (var key in _expired) _receipts.Remove(key);
            // Only a tamed, living, mature, unused elite with a nonzero owner leaves a receipt. A
            // receipt with the same id is replaced.
            if (owner != 0L && source.Elite.Level > 0 && !source.Used && source.Tamed && source.Alive
                && Mature(now, source.Ready) && _receipts.Count < MaxReceipts)
            {
                source.Owner = owner;
                source.Expires = now + Window;
                _receipts[id] = source;
            }
        }

        // Opens a claim window for a grown creature on behalf of its current owner; a fresh claim replaces a lapsed one or one from another owner, and the answer is whether this claimant holds it.
        public bool WaitForDestruction(T id, T claimant, int target, double now, float x, float y, float z, long claimSender, long currentOwner)
        {
            // The sender must be the current owner, and the target prefab must be one the source
            // can grow into.
            if (currentOwner == 0L || claimSender != currentOwner
                || !_live.TryGetValue(id, out var source) || !source.Tamed || !source.Alive
                || source.Elite.Level <= 0 || !Mature(now, source.Ready)
                || Array.IndexOf(source.Grown, target) < 0) return false;
            float dx = x - source.X, dy = y - source.Y, dz = z - source.Z;
            // Within 10 units in three dimensions; a NaN distance fails.
            if (!(dx * dx + dy * dy + dz * dz <= 10f * 10f)) return false;
            // A running claim by the same owner is kept. For example, A claims at 0 and B, under
            // the same owner, asks at 10 and gets false; at 31 the window has lapsed, so B takes
            // the claim and gets true.
            if (!source.Pending || now > source.Expires || source.ClaimOwner != currentOwner)
            {
                source.Claimant = claimant;
                source.ClaimOwner = claimSender;
                source.Pending = true;
                source.Expires = now + Window;
            }
            return EqualityComparer<T>.Default.Equals(source.Claimant, claimant);
        }

        public bool TryPending(T id, double now, out T claimant, out long sender)
        {
            claimant = default(T); sender = 0L;
            // Returns nothing once the claim window has passed, even though the claim fields
            // remain.
            if (!_live.TryGetValue(id, out var source) || !source.Pending || now > source.Expires) return false;
            claimant = source.Claimant; sender = source.ClaimOwner;
            return true;
        }
        public bool TryConsume(T id, int target, double now, float x, float y, float z, long owner, out EliteRules.Elite elite)
        {
            elite = default(EliteRules.Elite);
            // The receipt must belong to the same owner that retired it.
            if (owner == 0L || !_receipts.TryGetValue(id, out var source) || source.Owner != owner) return false;
            float dx = x - source.X, dy = y - source.Y, dz = z - source.Z;
            if (source.Used || !source.Tamed || !source.Alive || !Mature(now, source.Ready) || now > source.Expires
                || Array.IndexOf(source.Grown, target) < 0 || !(dx * dx + dy * dy + dz * dz <= 10f * 10f)) return false;
            // Marking Used makes a second consume fail, while the receipt stays until the expiry
            // sweep.
            source.Used = true;
            // The mutation ids are cloned, so the caller's array is separate from the receipt's.
            elite = new EliteRules.Elite { Level = source.Elite.Level, Mutations = (string[])source.Elite.MutationIds.Clone() };
            return true;
        }

        public void Clear()
        {
            _live.Clear();
            _receipts.Clear();
            _expired.Clear();
        }

        /// <summary>
        /// One record per id, moved from the live set to the receipts on retirement.
        /// </summary>
        sealed class Source
        {
            public int Prefab;
            public int[] Grown;
            public double Ready;
            public double Expires;
            public float X;
            public float Y;
            public float Z;
            public bool Tamed;
            public bool Alive;
            public bool Used;
            public EliteRules.Elite Elite;
            public T Claimant;
            public long Owner;
            public long ClaimOwner;
            public bool Pending;
        }
    }
}
