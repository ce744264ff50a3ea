/*
 * Tracks how often a client has asked the owner to refresh a given revision, and holds the static
 * checks for who may answer and when a client must refit its own health maximum. Seeing a new
 * revision resets the request budget, and the first request for it is allowed at once.
 */
namespace CyriBex.Creatures;

/// <summary>Decides when a client asks the owner for a refresh and how the
/// owner answers it.</summary>
public sealed class EliteReconcileRules
{
    // Requests back off at 2 << n seconds per revision; once the budget is
    // spent no further requests are made for that revision.
    private const int MaxRequests = 4;

    private uint ownerRevision;
    private int requests;
    private float nextRequest;

    /// <summary>True when this arrival is worth asking the owner to answer.</summary>
    public bool RequestDue(uint revision, float now)
    {
        Observe(revision);
        if (requests >= MaxRequests || now < nextRequest)
            return false;
        // Backoff doubles: a request at t=10 allows the next at 12, then 16, then 24, and the
        // fourth request spends the budget.
        nextRequest = now + (2 << requests);
        requests++;
        return true;
    }

    /// <summary>The owner just wrote this revision itself; nothing to request.</summary>
    public void Confirm(uint revision)
    {
        Observe(revision);
        // Spending the budget blocks further requests until a different revision is observed.
        requests = MaxRequests;
    }

    private void Observe(uint revision)
    {
        if (ownerRevision == revision) return;
        ownerRevision = revision;
        requests = 0;
        nextRequest = 0f;
    }

    /// <summary>Only the current owner may answer, and only once it is ready.</summary>
    public static bool MaySupplyRoll(long sender, long owner, bool ready) =>
        sender != 0L && sender == owner && ready;

    /// <summary>Whether the client must project and restore its own health
    /// maximum.</summary>
    public static bool NeedsHealthRefit(
        float health, float projected,
        float currentNativeMaximum, float expectedNativeMaximum,
        float appliedMaximum = 0f, bool restoreNative = false)
    {
        // Order matters: zero, negative or NaN health never refits, and a positive projection wins
        // over the native-maximum comparison.
        if (!(health > 0f)) return false;
        if (projected > 0f) return true;
        if (expectedNativeMaximum > 0f)
            return !currentNativeMaximum.Equals(expectedNativeMaximum);
        // Restore the native value only if the client itself had put a
        // scaled maximum in place.
        return restoreNative
            || (appliedMaximum > 0f && currentNativeMaximum.Equals(appliedMaximum));
    }
}
