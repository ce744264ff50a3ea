/*
 * Splits a payout into stacks and tracks how much has been paid, so a payout can resume after
 * stacks that failed to spawn. Each stack from Stacks is booked with Note until Finished holds.
 */
using System;
using System.Collections.Generic;

namespace CyriBex.Creatures;

public static class GildedDropRules
{
    public static IEnumerable<int> Stacks(long amount, int maximum)
    {
        // A maximum of zero or less still gives stacks of one; with amount 250 and maximum 100,
        // the stacks are 100, 100 and 50.
        int limit = Math.Max(1, maximum);
        while (amount > 0)
        {
            int take = (int)Math.Min(amount, limit);
            yield return take;
            amount -= take;
        }
    }

    public static long Remaining(long total, long alreadyPaid)
    {
        if (total <= 0) return 0;
        if (alreadyPaid <= 0) return total;
        return alreadyPaid < total ? total - alreadyPaid : 0;
    }

    public static bool Finished(long total, long paid)
    {
        return total <= 0 || paid >= total;
    }

    // Books a stack as paid only when it was actually created; a missed spawn books nothing.
    public static long Note(long paid, int stack, bool created)
    {
        if (paid < 0) paid = 0;
        return created && stack > 0 ? paid + stack : paid;
    }
}
