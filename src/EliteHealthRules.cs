/*
 * Rewrites a creature's saved health row so that its stored maximum health is no larger than the
 * native maximum, and uses marker keys to record what was done. ProjectHealthRow returns null when
 * nothing needs writing. Otherwise it returns a full copy of the row with the changes applied and
 * leaves the input row untouched.
 */
using BepInEx.Configuration;

namespace CyriBex.Creatures
{
    internal static class EliteHealthRules
    {
        /// <summary>
        /// Each key is a stable hash of a fixed name, so the same name always yields the same int.
        /// </summary>
        internal static readonly int ProjectedHealthKey =
            StringExtensionMethods.GetStableHashCode("cyribex.elite.projected_health");
        internal static readonly int AppliedHealthKey =
            StringExtensionMethods.GetStableHashCode("cyribex.elite.applied_health");
        internal static readonly int FullEliteMaximumKey =
            StringExtensionMethods.GetStableHashCode("cyribex.elite.full_maximum");
        internal static readonly int StarBaselineKey =
            StringExtensionMethods.GetStableHashCode("cyribex.elite.star_baseline");
        internal static readonly int StarLevelKey =
            StringExtensionMethods.GetStableHashCode("cyribex.elite.star_level");
        internal static readonly int StarBaselineConfirmedKey =
            StringExtensionMethods.GetStableHashCode("cyribex.elite.star_baseline_confirmed");

        internal static BinarySearchDictionary<int, float> ProjectHealthRow(
            BinarySearchDictionary<int, float> row,
            float nativeMaximum,
            float measuredMaximum)
        {
            // Any failure here returns null. This includes a NaN or non-positive native maximum,
            // which the !(x > 0f) test rejects.
            if (!row.TryGetValue(ZDOVars.s_maxHealth, out float requested)
                || !(nativeMaximum > 0f)
                || float.IsInfinity(requested) || float.IsInfinity(nativeMaximum))
                return null;
            // After a projection, both max health and this key hold nativeMaximum, so passing the
            // result back in returns null here instead of projecting it twice.
            if (row.TryGetValue(ProjectedHealthKey, out float existing)
                && existing.Equals(requested))
                return null;
            // A missing, non-positive or infinite measured maximum falls back to the requested
            // maximum.
            if (!(measuredMaximum > 0f) || float.IsInfinity(measuredMaximum))
                measuredMaximum = requested;

            bool hasHealth = row.TryGetValue(ZDOVars.s_health, out float currentHealth);
            if (hasHealth && (float.IsNaN(currentHealth) || float.IsInfinity(currentHealth)))
                return null;
            // For example, requested 300 over native 200 projects. Requested 150, measured 150 and
            // health 120, all under native 200, return null.
            bool projects = requested > nativeMaximum
                || measuredMaximum > nativeMaximum
                || (hasHealth && currentHealth > nativeMaximum);
            if (!projects)
                return null;

            var writes = new BinarySearchDictionary<int, float>();
            foreach (System.Collections.Generic.KeyValuePair<int, float> pair in row)
                writes[pair.Key] = pair.Value;
            writes[ZDOVars.s_maxHealth] = nativeMaximum;
            writes[ProjectedHealthKey] = nativeMaximum;
            writes.Remove(AppliedHealthKey);
            // Health of zero or below is kept as it was in the copied row.
            if (hasHealth && currentHealth > 0f)
                writes[ZDOVars.s_health] = EliteRules.PlainProjectedHealth(
                    currentHealth,
                    measuredMaximum,
                    nativeMaximum);
            return writes;
        }
    }
}
