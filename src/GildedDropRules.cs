/*
 * Does the coin arithmetic for a roll: how to split an amount into stacks, how much a kill still
 * owes, and the running paid total.
 */
using System;
using System.Collections.Generic;

namespace CyriBex.Creatures
{
    // Coin payout arithmetic: splitting into stacks, what a roll still owes, and what was banked.
    public static class GildedDropRules
    {
        // Full stacks of the coin's own cap, then the remainder.
        public static IEnumerable<int> Stacks(long amount, int maximum)
        {
            // A cap of zero or less becomes 1, which keeps the loop from stalling. For example,
            // 250 with a cap of 100 yields 100, 100, 50.
            maximum = Math.Max(1, maximum);
            // A zero or negative amount yields nothing. The sequence is lazy and is produced only
            // as it is enumerated.
            while (amount > 0)
            {
                int stack = (int)Math.Min(amount, maximum);
                yield return stack;
                amount -= stack;
            }
        }

        // What a creature kill still owes: the fixed total less what was already paid. Never negative.
        public static long Remaining(long total, long alreadyPaid)
            => total <= 0 ? 0 : alreadyPaid <= 0 ? total : alreadyPaid < total ? total - alreadyPaid : 0;

        // Finished means the roll's coin is out.
        public static bool Finished(long total, long paid) => total <= 0 || paid >= total;

        // What is banked after a stack: nothing is added when no stack was created.
        public static long Note(long paid, int stack, bool created)
            => (paid < 0 ? 0 : paid) + (created && stack > 0 ? stack : 0);
    }
}
