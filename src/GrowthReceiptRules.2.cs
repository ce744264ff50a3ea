/*
 * Keeps per-creature records of tamed elites so that a creature growing into another form can
 * inherit the elite level and mutations. Observe and Update refresh the live row. Retire turns a
 * mature, tamed, living record into a receipt held for its owner for thirty seconds, and
 * TryConsume spends that receipt once. WaitForDestruction and TryPending reserve a live record for
 * one claimant before the creature is destroyed. The same row object moves from the live table
 * into the receipt table.
 */
using System;
using System.Collections.Generic;

namespace CyriBex.Creatures;

public sealed class GrowthReceiptRules<T>
{
    private sealed class Source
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

    public const int MaxReceipts = 64;
    public const double Window = 30;
    public const double MaturityTolerance = 5;

    readonly Dictionary<T, Source> _live = new();
    readonly Dictionary<T, Source> _receipts = new();
    readonly List<T> _expired = new();

    /// <summary>
    /// A record counts as mature from five seconds before its ready time: with ready at 100, any
    /// now of 95 or later passes.
    /// </summary>
    static bool Mature(double now, double ready)
    {
        return now >= ready - MaturityTolerance;
    }

    /// <summary>Fresh data updates the stored row; a different prefab may not inherit the captured elite or growth ladder.</summary>
    public void Observe(T id, int prefab, int[] grown, double ready,
        float x, float y, float z, bool tamed, bool alive, EliteRules.Elite elite)
    {
        // Not an elite: drop any record under this id, so a later creature with the same id cannot inherit it.
        if (elite.Level <= 0) { _live.Remove(id); return; }
        if (!_live.TryGetValue(id, out Source source))
        {
            source = new Source { Prefab = prefab, Grown = grown, Ready = ready };
            _live.Add(id, source);
        }
        // Prefab, grown forms and ready time are fixed when the row is made; data under the same
        // id with a different prefab leaves the row untouched.
        if (source.Prefab != prefab) return;
        source.X = x; source.Y = y; source.Z = z;
        source.Tamed = tamed; source.Alive = alive; source.Elite = elite;
    }

    /// <summary>Updates position and state of a known creature without replacing the captured source.</summary>
    public bool Update(T id, float x, float y, float z, bool tamed, bool alive, EliteRules.Elite elite)
    {
        if (!_live.TryGetValue(id, out Source source)) return false;
        source.X = x; source.Y = y; source.Z = z;
        source.Tamed = tamed; source.Alive = alive; source.Elite = elite;
        return true;
    }

    public void Retire(T id, double now, long owner)
    {
        if (!_live.TryGetValue(id, out Source source)) return;
        _live.Remove(id);
        _expired.Clear();
        foreach (KeyValuePair<T, Source> item in _receipts)
        {
            if (now > item.Value.Expires) _expired.Add(item.Key);
        }
        foreach (T expired in _expired) _receipts.Remove(expired);
        // Expired receipts are dropped first so they do not count against the 64-receipt cap; a
        // qualifying record is then stored with its owner and a fresh thirty-second expiry.
        if (owner != 0 && source.Elite.Level > 0 && !source.Used
            && source.Tamed && source.Alive
            && Mature(now, source.Ready) && _receipts.Count < MaxReceipts)
        {
            source.Owner = owner;
            source.Expires = now + Window;
            _receipts[id] = source;
        }
    }

    /// <summary>Reserve the captured creature for one claimant of the current owner until it is destroyed.</summary>
    public bool WaitForDestruction(T id, T claimant, int target, double now,
        float x, float y, float z, long claimSender, long currentOwner)
    {
        if (currentOwner == 0 || claimSender != currentOwner
            || !_live.TryGetValue(id, out Source source)
            || !source.Tamed || !source.Alive || source.Elite.Level <= 0
            || !Mature(now, source.Ready) || Array.IndexOf(source.Grown, target) < 0)
            return false;
        float dx = x - source.X, dy = y - source.Y, dz = z - source.Z;
        // The claimed position must lie within 10 units of the last recorded one; the negated test
        // also turns down a NaN distance.
        if (!(dx * dx + dy * dy + dz * dz <= 100f)) return false;
        // A standing, unexpired claim from the same owner is kept, so the first claimant holds the
        // reservation for the window and later claimants get false.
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
        claimant = default(T);
        sender = 0;
        if (!_live.TryGetValue(id, out Source source)
            || !source.Pending || now > source.Expires)
            return false;
        claimant = source.Claimant;
        sender = source.ClaimOwner;
        return true;
    }

    /// <summary>Spends a retired creature's receipt once, for its owner, when the target is one of its grown forms close by.</summary>
    public bool TryConsume(T id, int target, double now,
        float x, float y, float z, long owner, out EliteRules.Elite elite)
    {
        elite = default(EliteRules.Elite);
        // Only the owner the receipt was issued to may spend it, and owner zero never matches.
        if (owner == 0 || !_receipts.TryGetValue(id, out Source source) || source.Owner != owner) return false;
        float dx = x - source.X, dy = y - source.Y, dz = z - source.Z;
        if (source.Used || !source.Tamed || !source.Alive || !Mature(now, source.Ready)
            || now > source.Expires || Array.IndexOf(source.Grown, target) < 0
            || !(dx * dx + dy * dy + dz * dz <= 100f)) return false;
        // Used stays set on the receipt, which stays in the table until a later Retire prunes it
        // after expiry, so a second call for the same id fails; the mutation list is copied rather
        // than shared.
        source.Used = true;
        elite = new EliteRules.Elite
        {
            Level = source.Elite.Level,
            Mutations = (string[])source.Elite.MutationIds.Clone()
        };
        return true;
    }

    public void Clear()
    {
        _live.Clear();
        _receipts.Clear();
        _expired.Clear();
    }
}
