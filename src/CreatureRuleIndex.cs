using System;
using System.Collections.Generic;

namespace CyriBex.Creatures;

/// <summary>A row's chance, health and damage, unset where the row said nothing about a field.</summary>
public struct CreatureRule
{
    public float Chance;
    public float Health;
    public float Damage;

    /// <summary>Nothing set, so it overrides nothing.</summary>
    public static readonly CreatureRule None = new CreatureRule { Chance = -1f, Health = -1f, Damage = -1f };

    /// <summary>What the closer rule says, and what the further one says where the closer is silent.</summary>
    internal CreatureRule Over(CreatureRule closer)
    {
        var rule = this;
        // Only fields the closer rule sets (0 or more) replace this one's. A value of -1 leaves
        // them as they are.
        if (closer.Chance >= 0f) { rule.Chance = closer.Chance; }
        if (closer.Health >= 0f) { rule.Health = closer.Health; }
        if (closer.Damage >= 0f) { rule.Damage = closer.Damage; }
        return rule;
    }
}

/// <summary>Creature, biome and creature-in-biome rules for lookups on every damage packet.</summary>
public sealed class CreatureRuleIndex
{
    public static readonly CreatureRuleIndex Empty = new CreatureRuleIndex();

    private readonly Dictionary<int, CreatureRule> creatures = new Dictionary<int, CreatureRule>();
    private readonly Dictionary<int, CreatureRule> biomes = new Dictionary<int, CreatureRule>();
    private readonly Dictionary<long, CreatureRule> both = new Dictionary<long, CreatureRule>();

    private CreatureRuleIndex() { }

    /// <summary>
    /// Put merges rows that share a key, so this counts keys, not table rows.
    /// </summary>
    public int Count => creatures.Count + biomes.Count + both.Count;

    /// <summary>The slow paths can be skipped outright when nothing changes health.</summary>
    public bool AnyHealth { get; private set; }
    public bool AnyDamage { get; private set; }

    public static CreatureRuleIndex Build(IReadOnlyList<CreatureRow> rows, Func<string, int> key)
    {
        if (key == null)
        {
            throw new ArgumentNullException(nameof(key));
        }
        // Null or empty rows all share the one Empty instance.
        if (rows == null || rows.Count == 0)
        {
            return Empty;
        }
        var index = new CreatureRuleIndex();
        for (var i = 0; i < rows.Count; i++)
        {
            var row = rows[i];
            var rule = new CreatureRule { Chance = row.Chance, Health = row.Health, Damage = row.Damage };
            // No creature means a biome-only row, no biome means a whole-creature row, and both
            // means a creature-in-biome row.
            if (row.Creature == null)
            {
                Put(index.biomes, row.Biome, rule);
            }
            else if (row.Biome == 0)
            {
                Put(index.creatures, key(row.Creature), rule);
            }
            else
            {
                Put(index.both, Pair(key(row.Creature), row.Biome), rule);
            }
        }
        // Read lets only whole-creature rows carry health or damage, so only these are scanned. A
        // stat of 100 gives factor 1 and does not set the flags.
        foreach (var rule in index.creatures.Values)
        {
            if (CreatureTableRules.Factor(rule.Health) != 1f) { index.AnyHealth = true; }
            if (CreatureTableRules.Factor(rule.Damage) != 1f) { index.AnyDamage = true; }
        }
        return index;
    }

    /// <summary>The health factor for a creature, and 1 where no row touches its health.</summary>
    public float Health(int creature)
    {
        CreatureRule rule;
        // When no rule changes health, the dictionary is never consulted.
        return !AnyHealth || !creatures.TryGetValue(creature, out rule)
            ? 1f : CreatureTableRules.Factor(rule.Health);
    }

    public float Damage(int creature)
    {
        CreatureRule rule;
        return !AnyDamage || !creatures.TryGetValue(creature, out rule)
            ? 1f : CreatureTableRules.Factor(rule.Damage);
    }

    /// <summary>What one table says about one creature in one biome. No row, No change.</summary>
    public CreatureRule For(int creature, int biome)
    {
        // Starts from None, so a field no rule sets stays -1 and defers to the preset.
        var rule = CreatureRule.None;
        // A biome rule is for everything alive there. A whole creature beats it,
        // creature-in-biome beats both.
        CreatureRule wide;
        if (biomes.Count > 0 && biomes.TryGetValue(biome, out wide))
        {
            rule = rule.Over(wide);
        }
        CreatureRule whole;
        if (creatures.Count > 0 && creatures.TryGetValue(creature, out whole))
        {
            rule = rule.Over(whole);
        }
        CreatureRule pair;
        if (both.Count > 0 && both.TryGetValue(Pair(creature, biome), out pair))
        {
            rule = rule.Over(pair);
        }
        return rule;
    }

    /// <summary>
    /// The creature hash goes in the high 32 bits and the biome in the low 32. The uint cast stops
    /// the biome from being sign-extended over the creature half.
    /// </summary>
    private static long Pair(int creature, int biome) => ((long)creature << 32) | (uint)biome;

    private static void Put<TKey>(Dictionary<TKey, CreatureRule> rules, TKey key, CreatureRule rule)
    {
        CreatureRule existing;
        // Rows with the same key merge. A later row's set fields win, and its unset fields keep
        // the earlier values.
        rules[key] = rules.TryGetValue(key, out existing) ? existing.Over(rule)
            : CreatureRule.None.Over(rule);
    }
}
