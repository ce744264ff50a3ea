/*
 * Records, per slot, the value a tint replaced, so repeated tints start from the original and a
 * later restore puts it back. Apply captures each slot on first sight, and Stale and Forget check
 * slots against a liveness test. Restore writes the originals back and empties the ledger.
 */
using System;
using System.Collections.Generic;

namespace CyriBex.Creatures;

/// <summary>
/// Remembers the original value of every slot an elite tint has repainted,
/// so it can be restored later.
/// </summary>
public sealed class EliteTintLedger<TSlot, TOriginal>
{
    private readonly Dictionary<TSlot, TOriginal> originals;
    private readonly List<TSlot> scratch = new();

    public EliteTintLedger(IEqualityComparer<TSlot>? comparer = null)
    {
        // A null comparer uses the default equality for the slot type.
        originals = new Dictionary<TSlot, TOriginal>(comparer);
    }

    public int Count => originals.Count;

    /// <summary>Captures each slot's original once, then tints it from that original.</summary>
    public void Apply(IEnumerable<TSlot> slots,
        Func<TSlot, TOriginal> capture, Action<TSlot, TOriginal> tint)
    {
        foreach (TSlot slot in slots)
        {
            if (!originals.TryGetValue(slot, out TOriginal original))
                originals[slot] = original = capture(slot);
            tint(slot, original);
        }
    }

    /// <summary>True when the rendered slots no longer match what was recorded
    /// or a recorded slot is no longer alive.</summary>
    public bool Stale(IEnumerable<TSlot> slots, Func<TSlot, bool> alive)
    {
        foreach (TSlot slot in slots)
            if (!originals.ContainsKey(slot)) return true;
        // Stale if any rendered slot is unrecorded or any recorded slot has died.
        foreach (TSlot slot in originals.Keys)
            if (!alive(slot)) return true;
        return false;
    }

    /// <summary>Drops recorded slots that are no longer alive.</summary>
    public void Forget(Func<TSlot, bool> alive)
    {
        // Dead slots are gathered first because a dictionary can't be changed while its keys are
        // enumerated.
        scratch.Clear();
        foreach (TSlot slot in originals.Keys)
            if (!alive(slot)) scratch.Add(slot);
        foreach (TSlot slot in scratch) originals.Remove(slot);
        scratch.Clear();
    }

    /// <summary>Restores every still-alive recorded slot and clears the ledger.</summary>
    public void Restore(Func<TSlot, bool> alive, Action<TSlot, TOriginal> restore)
    {
        foreach (KeyValuePair<TSlot, TOriginal> recorded in originals)
            if (alive(recorded.Key)) restore(recorded.Key, recorded.Value);
        // Dead slots are skipped but still dropped.
        originals.Clear();
    }
}
