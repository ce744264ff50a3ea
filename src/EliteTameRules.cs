/*
 * Decides what elite state a tamed creature keeps and whether elite loot and mutations apply.
 * Lineage handles the two kinds. Growing copies the parent's level and mutations. Inheriting rolls
 * each mutation separately and may lower the level to the cap, trimming mutations to that level's
 * count.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace CyriBex.Creatures;

/// <summary>
/// Persistence and inheritance rules for elite taming.
/// </summary>
public static class EliteTameRules
{
    public const int KindInherit = 1;
    public const int KindGrow = 2;
    public const float InheritChance = 0.5f;

    /// <summary>Health value used when no stored health exists.</summary>
    public const float MissingHealth = float.PositiveInfinity;

    /// <summary>
    /// NaN and zero count as dead; MissingHealth counts as alive.
    /// </summary>
    public static bool Alive(float storedHealth) => storedHealth > 0f;

    public static bool KeepsOnTame(bool viaTaming) => viaTaming;

    /// <summary>The tamed creature's permanent state. Grow keeps the parent's own
    /// level and mutations; inheritance gives each mutation an independent chance
    /// and bounds the level by the cap. M37 is never inherited.</summary>
    public static EliteRules.Elite Lineage(int kind, EliteRules.Elite parent,
        int cap, bool inherit, Func<float> random, int mutationPercent = ElitePresetRules.DefaultMutationPercent)
    {
        EliteRules.Elite none = new() { Mutations = Array.Empty<string>() };
        int level = EliteRules.ClampLevel(parent.Level);
        if (level <= 0) return none;
        if (kind == KindGrow)
            return new EliteRules.Elite { Level = level, Mutations = (string[])parent.MutationIds.Clone() };
        if (kind != KindInherit || !inherit) return none;
        List<string> kept = new();
        foreach (string id in parent.MutationIds)
            if (id != "M37" && random() < InheritChance) kept.Add(id);
        // A cap below 1 counts as 1.
        int bounded = Math.Min(level, Math.Max(1, cap));
        if (bounded < level)
        {
            int limit = ElitePresetRules.MutationCount(bounded, mutationPercent);
            // Keeps the first survivors: a level 5 parent capped at 3 with percent 100 keeps at
            // most three. When the level isn't lowered, nothing is trimmed.
            if (kept.Count > limit) kept.RemoveRange(limit, kept.Count - limit);
        }
        return new EliteRules.Elite { Level = bounded, Mutations = kept.ToArray() };
    }

    /// <summary>Only untamed elites give elite loot.</summary>
    public static bool EliteLoot(bool tamed) => !tamed;

    public static string[] ActiveMutations(bool tamed, string[]? live) =>
        MutationTargetRules.Active(tamed, live);
}
