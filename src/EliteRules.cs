/*
 * Holds the elite decisions as plain functions over numbers and strings. They cover whether a
 * creature becomes elite and at what level, and how its level and mutations scale health, damage,
 * speed, regeneration and drops. They also reduce damage taken and carry stored health between a
 * scaled maximum and a plain one when refitting or saving. The functions keep no state; mutation
 * effects come from MutationRules, and loot rounding from LootRules, DayScaleRules and
 * BossAspectInfoRules.
 */
using System;

namespace CyriBex.Creatures;

/// <summary>Pure elite-rule decisions, free of Unity types.</summary>
public static class EliteRules
{
    public const int MaxLevel = 8;
    public const int DefaultMaxLevel = 3;
    public const int DropCap = 100;
    public const float DefaultHealthStep = 1f;
    public const float DefaultDefensePercent = 15f;
    public const float DamageTakenFloor = 0.1f;  // any elite still takes 10% of a hit

    /// <summary>
    /// Only the owner refits, and only a creature that is not a player, is alive and has a stored
    /// elite level.
    /// </summary>
    public static bool ShouldRefit(bool owner, bool player, bool dead, int storedLevel)
    {
        return owner && !player && !dead && storedLevel > 0;
    }

    // The reveal lasts at least 0.1 seconds.
    public static double RevealDeadline(double networkNow, float seconds)
    {
        // Short or negative durations are raised to 0.1 seconds.
        return networkNow + Math.Max(0.1, seconds);
    }

    public static bool Revealed(double networkNow, double deadline)
    {
        // Strict comparison: at the deadline itself the reveal has ended.
        return networkNow < deadline;
    }

    public static bool RevealsOnStrike(bool ownedAttacker, bool attackerIsPlayer,
        bool selfHit, bool mutationHit, bool veiled)
    {
        return ownedAttacker && !attackerIsPlayer && !selfHit && !mutationHit && veiled;
    }

    /// <summary>Prefabs and factions that can never be elite regardless of a roll.</summary>
    public static bool NeverElite(string prefab, string faction)
    {
        // Both lists use exact, case-sensitive matches.
        return Array.IndexOf(NeverPrefabs, prefab) >= 0
            || Array.IndexOf(NeverFactions, faction) >= 0;
    }

    private static readonly string[] NeverPrefabs =
    {
        "GoblinDeepNorth", "DvergerDeepNorth",
        "ShadowPerson", "FallenWarrior"
    };

    private static readonly string[] NeverFactions =
    {
        "Boss", "TrainingDummy"
    };

    /// <summary>
    /// Default three-tier weights for the Roll overload that takes none.
    /// </summary>
    public static readonly int[] LevelWeights = { 70, 25, 5 };

    /// <summary>
    /// Result of a roll; the default value has Level 0, which means not elite.
    /// </summary>
    public struct Elite
    {
        public int Level;
        public string[] Mutations;
        public bool Is => Level > 0;
        /// <summary>
        /// Never null, so callers can enumerate it without a check.
        /// </summary>
        public string[] MutationIds => Mutations ?? Array.Empty<string>();
    }

    public static Elite Roll(float chance, float gate, float level)
    {
        return Roll(chance, LevelWeights, gate, level);
    }

    public static Elite Roll(float chance, int[] weights, float gate, float level)
    {
        // The gate is compared with the chance clamped to 0..1; a gate at or above it yields a
        // non-elite.
        if (chance <= 0f || weights == null || gate >= Clamp01(chance))
            return new Elite { Mutations = Array.Empty<string>() };
        int total = 0;
        foreach (int weight in weights) total += Math.Max(0, weight);
        // When the chance passes but no weight is positive, the result is still a level 1 elite.
        if (total <= 0) return new Elite { Level = 1, Mutations = Array.Empty<string>() };
        // The level argument is clamped to 0..1 and scaled to the weight total to pick a tier.
        float target = Clamp01(level) * total;
        int result = 1, cumulative = 0;
        for (int i = 0; i < weights.Length; i++)
        {
            if (weights[i] <= 0) continue;
            cumulative += weights[i];
            result = i + 1;
            // Walks the cumulative weights, skipping zeros so they can't be chosen. With 70, 25, 5
            // and level 0.96, the target 96 passes 70 and 95 and stops at 100, giving tier 3. A
            // target equal to the total never stops early and lands on the last positive tier.
            if (target < cumulative) break;
        }
        // Level 0 stays reserved for non-elite.
        return new Elite { Level = Math.Min(MaxLevel, result), Mutations = Array.Empty<string>() };
    }

    public static int ClampLevel(int level)
    {
        return Math.Max(0, Math.Min(MaxLevel, level));
    }

    public static float Step(int level, float step)
    {
        // A negative step counts as zero; level 3 with step 1 gives 4.
        return 1f + Math.Max(0f, step) * ClampLevel(level);
    }

    // Health is the step times level, times any mutation health bonus.
    // Non-elites are a flat 1.0.
    public static float HealthMultiplier(int level, string[] mutations, float step)
    {
        if (ClampLevel(level) == 0) return 1f;
        return Step(level, step) * MutationRules.HealthMultiplier(mutations);
    }

    /// <summary>Clients use the declared default until the server's value
    /// arrives, unless they are the server or the server lacks CyriBex.</summary>
    public static float ServerOrDefault(
        bool isServer, bool serverValueArrived, bool serverLacksCyriBex,
        float value, float declaredDefault)
    {
        // Uses non-short-circuit ORs; any one of the three conditions makes the passed value
        // apply.
        if (!(isServer | serverLacksCyriBex | serverValueArrived))
        {
            return declaredDefault;
        }
        return value;
    }

    // Defense shaves a fraction off damage taken, never below the floor.
    public static bool DefenseApplies(bool elite, bool standsDown, bool tamed, bool boss)
    {
        return elite && !standsDown && !tamed && !boss;
    }

    public static float DefenseKept(int level, float perLevel)
    {
        int clamped = ClampLevel(level);
        if (clamped <= 0) return 1f;
        double shaved = Math.Max(0d, perLevel) * clamped;
        // Level 3 at 0.15 per level keeps 1 - 0.45 = 0.55. Level 8 at 0.15 would go negative and
        // is held at the 0.1 floor.
        return (float)Math.Max(DamageTakenFloor, 1d - shaved);
    }

    public static float DamageTaken(float damage, int level, float perLevel,
        bool apply, float factor, float flatOff)
    {
        // Zero, negative or NaN damage gives 0. A non-positive factor also gives 0, before the
        // floor is applied.
        if (!(damage > 0f)) return 0f;
        if (!apply) return damage;
        if (factor <= 0f) return 0f;
        float taken = damage * DefenseKept(level, perLevel) * factor - Math.Max(0f, flatOff);
        float floor = damage * DamageTakenFloor;
        // 100 damage at level 3, 0.15 per level, factor 1 and flatOff 10 gives 100*0.55 - 10 = 45.
        // A large flatOff can't push the result below 10.
        return taken < floor ? floor : taken;
    }

    public static float DamageMultiplier(int level, float step)
    {
        return Step(level, step);
    }

    public static float DropMultiplier(
        int level, float step, int dayBonus = 0, float customFactor = 1f)
    {
        // The level step and custom factor are multiplied as decimals before the day bonus is
        // applied.
        return (float)DayScaleRules.LootMultiplier(
            (decimal)Step(level, step) * (decimal)LootRules.ClampFactor(customFactor),
            dayBonus);
    }

    /// <summary>Scaled drop amount; a day bonus never lowers the reading below
    /// the base amount.</summary>
    public static int ScaleDayDrop(
        int amount, int level, float step, int dayBonus, float customFactor,
        Func<double> random)
    {
        int Rounded(float factor)
        {
            // Factors of 1 or more, and NaN, go through ScaleDrop; only factors below 1 use
            // LootRules.Amount.
            return !(factor < 1f) ? ScaleDrop(amount, factor) : LootRules.Amount(amount, factor);
        }
        float basis = DropMultiplier(level, step, 0, customFactor);
        float forecast = DropMultiplier(level, step, dayBonus, customFactor);
        // If the day bonus doesn't raise the multiplier, or the result is below 1, the forecast is
        // simply rounded.
        if (forecast <= basis || forecast < 1f)
            return Rounded(forecast);
        // Otherwise the random amount for the boosted multiplier can't fall below the rounded
        // amount without the bonus.
        return Math.Max(
            Rounded(basis),
            BossAspectInfoRules.Amount(amount, (decimal)forecast, random, DropCap));
    }

    public static float SpeedMultiplier(int level, string[] mutations)
    {
        // Non-elites ignore any mutations, getting speed 1 here and regeneration 0 below.
        if (ClampLevel(level) <= 0) return 1f;
        return MutationRules.SpeedMultiplier(mutations);
    }

    public static float RegenRate(int level, string[] mutations)
    {
        if (ClampLevel(level) <= 0) return 0f;
        return MutationRules.RegenRate(mutations);
    }

    /// <summary>The stored projected maximum when valid; absent, zero, NaN or
    /// infinite values keep the runtime max.</summary>
    public static float RefitOldMaximum(float projected, float currentMax)
    {
        if (projected <= 0f || float.IsNaN(projected) || float.IsInfinity(projected))
            return currentMax;
        return projected;
    }

    // Scale the missing fraction, so a half-drained elite stays half-drained.
    // A full or over-full creature rises to the new ceiling; an empty one stays
    // empty. newMax <= 0 means nothing to scale against.
    public static float RescaleHealth(float health, float oldMax, float newMax)
    {
        if (newMax <= 0f) return 0f;
        // The missing fraction is kept: health 50 of 100 rescaled to 300 gives 150. An unknown old
        // maximum counts as full.
        if (oldMax <= 0f || health >= oldMax) return newMax;
        return Math.Max(0f, Math.Min(newMax, newMax * (health / oldMax)));
    }

    // Rescales stored health from the projected maximum to the displayed one,
    // adjusted by the tame factor.
    public static float RestoreProjectedHealth(
        float health, float projectedMaximum, float displayedMaximum, float tameFactor)
    {
        // A tame factor of 2 with a displayed maximum of 200 rescales against 100.
        return RescaleHealth(health, projectedMaximum, displayedMaximum / tameFactor);
    }

    /// <summary>The maximum to measure health against when saving.</summary>
    public static float MeasuredHealthMaximum(
        float storedMaximum, float formulaMaximum, float meal)
    {
        // A legacy save whose stored maximum already includes the meal is measured as is: stored
        // 160, formula 100 and meal 60 pass the check, and 160 is used.
        if (formulaMaximum > 0f
            && CorrectLegacyMaximum(false, false, storedMaximum, formulaMaximum, meal))
            return storedMaximum;
        return EliteMutationRules.DisplayedMaximum(
            storedMaximum > 0f ? storedMaximum : 0f, meal);
    }

    /// <summary>Detects a saved maximum that exceeds the native one by the
    /// meal, within a tolerance of 0.5.</summary>
    public static bool CorrectLegacyMaximum(
        bool standingDown, bool wroteThisMaximum, float saved, float native, float meal)
    {
        if (!(meal > 0f) || float.IsNaN(saved) || float.IsInfinity(saved)
            || float.IsInfinity(meal) || float.IsNaN(native))
            return false;
        // Only a saved maximum above native and within 0.5 of native plus meal counts.
        if (saved <= native || Math.Abs(saved - (native + meal)) > 0.5f)
            return false;
        // Non-short-circuit OR: it applies unless standing down, and while standing down only for
        // a maximum this client wrote.
        return !standingDown | wroteThisMaximum;
    }

    public static bool SaveProjectsHealth(
        bool standingDown, bool wroteThisMaximum, float storedMaximum,
        float plainMaximum, float meal, bool healthStored, float current)
    {
        // Checks run in order: the stand-down rule first, then invalid maxima, then a raised
        // maximum, a meal, or stored health above the plain maximum.
        if (standingDown && !wroteThisMaximum) return false;
        if (!(storedMaximum > 0f) || !(plainMaximum > 0f)
            || float.IsInfinity(storedMaximum) || float.IsInfinity(plainMaximum))
            return false;
        if (storedMaximum > plainMaximum) return true;
        if (meal > 0f && !float.IsInfinity(meal)) return true;
        return healthStored && current > plainMaximum
            && !float.IsNaN(current) && !float.IsInfinity(current);
    }

    /// <summary>Projects current health onto the plain maximum. A non-positive
    /// or invalid reading collapses to zero.</summary>
    public static float PlainProjectedHealth(
        float current, float measuredMaximum, float plainMaximum)
    {
        if (!(current > 0f) || float.IsNaN(current)
            || float.IsInfinity(current)) return 0f;
        if (!(measuredMaximum > 0f) || !(plainMaximum > 0f)
            || float.IsInfinity(measuredMaximum) || float.IsInfinity(plainMaximum))
            return 0f;
        if (current >= measuredMaximum) return plainMaximum;
        // Current 75 of a measured 150 against a plain 100 gives 50; full or over-full health maps
        // to exactly the plain maximum.
        float plain = plainMaximum * (current / measuredMaximum);
        if (plain > plainMaximum) return plainMaximum;
        return plain < 0f ? 0f : plain;
    }

    // Round the scaled reward, clamped to [amount, DropCap]. amount < 1 gives 0.
    public static int ScaleDrop(int amount, float multiplier)
    {
        if (amount <= 0) return 0;
        // Multipliers below 1 count as 1 and halves round up, so 3 at 2.5 gives 8.
        int scaled = (int)Math.Round(amount * Math.Max(1f, multiplier), MidpointRounding.AwayFromZero);
        // The cap is DropCap unless the base amount is already larger, in which case it is
        // returned unchanged: 60 at 3 gives 100, and 150 at 2 gives 150.
        return Math.Max(amount, Math.Min(Math.Max(amount, DropCap), scaled));
    }

    // Matches the enum names case-insensitively.
    public static Affix ParseAffix(string name)
    {
        // Returns Affix.None when no name matches, including for null.
        foreach (Affix affix in Enum.GetValues(typeof(Affix)))
            if (string.Equals(affix.ToString(), name, StringComparison.OrdinalIgnoreCase))
                return affix;
        return Affix.None;
    }

    /// <summary>
    /// Out-of-range values are pinned to the nearer bound.
    /// </summary>
    static float Clamp01(float value) => value < 0f ? 0f : value > 1f ? 1f : value;
}
