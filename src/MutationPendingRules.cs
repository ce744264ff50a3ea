using System;
using System.Collections.Generic;

namespace CyriBex.Creatures
{
    /// <summary>Pure pending-action rules for mutations.</summary>
    public static class MutationPendingRules
    {
        /// <summary>The two mutation ids that count as death debuffs.</summary>
        public static bool DeathDebuff(string id)
        {
            return id == "M71" || id == "M73";
        }

        /// <summary>
        /// After a death, the saved copy wins. Before one, live data is used whenever there is any.
        /// </summary>
        public static bool UseSnapshot(bool deathSnapshot, bool hasLiveSourceData)
        {
            // A death snapshot always wins. Without one, the snapshot is used only when no live
            // data exists.
            return deathSnapshot || !hasLiveSourceData;
        }

        /// <summary>
        /// A pending event lands on an untamed target, or on a tame one when tames may be hit.
        /// Once a source is given up as gone, only a death snapshot still lets the event land.
        /// Without a death snapshot, a live tame also counts as tamed.
        /// </summary>
        public static bool MayLand(
            bool sourceTracked,
            bool sourcePresent,
            bool deathSnapshot,
            bool snapshotTamed,
            bool liveTamed,
            bool tameMayHit)
        {
            // An untracked source skips this check. A tracked source that is gone lands only
            // through a death snapshot.
            if (sourceTracked && !sourcePresent && !deathSnapshot)
            {
                return false;
            }

            // A live tame counts only without a death snapshot. tameMayHit overrides both tame
            // tests.
            return (!snapshotTamed && !(!deathSnapshot && liveTamed)) || tameMayHit;
        }

        /// <summary>A single mutation's own switch also needs the master switch on.</summary>
        public static bool Effective(bool master, bool mutation)
        {
            return master && mutation;
        }

        /// <summary>
        /// Drops queued work whose mutation has been switched off, so work queued under one configuration
        /// cannot land under another.
        /// </summary>
        public static void CancelDisabled<T>(List<T> pending, Func<T, string> origin, bool master, Func<string, bool> mutationOn)
        {
            // The list is changed in place. With the master switch off, every item is removed.
            pending.RemoveAll((item) => !Effective(master, mutationOn(origin(item))));
        }

        /// <summary>True when a field belongs on this creature: a mutation of its own, or a death field.</summary>
        public static bool FieldActive(bool master, bool mutation, bool sourceOwned, bool deathField)
        {
            // A mutation that is on, in a field owned by another creature, is kept only if it is a
            // death field.
            return Effective(master, mutation) && (sourceOwned || deathField);
        }
    }
}
