/*
 * Remembers sources that were recently refused a node, so each waits ten seconds before trying
 * again, in a table capped at 256 entries.
 */
using System;
using System.Collections.Generic;

namespace CyriBex.Creatures;

public sealed class HarvestRefusalRules<T>
{
    public const double Seconds = 10;
    public const int Capacity = 256;
    readonly Dictionary<T, double> _until = new();
    readonly List<T> _expired = new();
    public int Count { get { return _until.Count; } }

    public bool Waiting(T source, double now)
    {
        if (double.IsNaN(now) || double.IsInfinity(now)) return true;
        if (_until.TryGetValue(source, out double until))
        {
            if (now < until) return true;
            _until.Remove(source);
            return false;
        }
        // Unknown sources pass while there is room; once the table is full, expired rows are
        // purged and the source waits only if it is still full. Refuse likewise records a new
        // source only when room exists.
        if (_until.Count < Capacity) return false;
        foreach (KeyValuePair<T, double> row in _until) if (now >= row.Value) _expired.Add(row.Key);
        foreach (T key in _expired) _until.Remove(key);
        _expired.Clear();
        return _until.Count >= Capacity;
    }

    public void Refuse(T source, double now)
    {
        if (_until.Count < Capacity || _until.ContainsKey(source)) _until[source] = now + Seconds;
    }

    public void Clear()
    {
        _until.Clear();
        _expired.Clear();
    }
}
