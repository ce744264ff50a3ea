/*
 * Reads one row of the creature rules table from a field dictionary into a CreatureRow and turns
 * stored percents into multipliers. Read first sets every stat to Unset, which is -1, so a
 * negative value later means the row did not set it, and both Factor and the rule index rely on
 * that sign test. Each row must name a creature, a biome or both, and must set at least one of
 * chance, health or damage. Health and damage are accepted only on rows that name a creature and
 * no biome. EliteChance weighs a preset's chance against a row's chance.
 */
using System;
using System.Collections.Generic;

namespace CyriBex.Creatures;

/// <summary>Reads and checks the rows of the creature rules table.</summary>
public static class CreatureTableRules
{
    public const string Module = "creatures";
    public const string Name = "rules";
    public const int MaxName = 64;
    public const int MaxRows = 512;
    public const float Unset = -1f;
    /// <summary>
    /// Health and damage are percents from 10 to 1000, so their factors run from 0.1 to 10.
    /// </summary>
    public const int MinStat = 10, MaxStat = 1000;

    private static readonly string[] Fields =
        { "creature", "biome", "chance", "health", "damage" };

    /// <summary>Biome names and their flag values.</summary>
    private static readonly Dictionary<string, int> Biomes = new Dictionary<string, int>(StringComparer.Ordinal)
    {
        { "meadows", 1 }, { "swamp", 2 }, { "mountain", 4 }, { "blackforest", 8 },
        { "plains", 16 }, { "ashlands", 32 }, { "deepnorth", 64 }, { "ocean", 256 },
        { "mistlands", 512 }
    };

    public static bool TryBiome(string name, out int biome)
    {
        biome = 0;
        // Spaces are removed and the name is lowercased before lookup, so "Black Forest" matches
        // blackforest; on failure biome stays 0, which rows also use for no biome.
        return name != null && Biomes.TryGetValue(name.Replace(" ", "").ToLowerInvariant(), out biome);
    }

    public static bool Read(Dictionary<string, object> fields, out CreatureRow row, out string error)
    {
        row = new CreatureRow { Chance = Unset, Health = Unset, Damage = Unset };
        // Any key outside Fields fails the whole row before any value is read.
        foreach (var name in fields.Keys)
        {
            if (Array.IndexOf(Fields, name) < 0)
            {
                error = "unknown field " + name;
                return false;
            }
        }
        object value;
        if (fields.TryGetValue("creature", out value))
        {
            // A value that is not a string becomes null here and is rejected as not a prefab name.
            var name = (value as string)?.Trim();
            if (string.IsNullOrEmpty(name) || name.Length > MaxName)
            {
                error = "creature must be a prefab name";
                return false;
            }
            // The check runs on the trimmed name and is case-sensitive.
            if (name == "Player")
            {
                error = "players take no row";
                return false;
            }
            row.Creature = name;
        }
        // A biome field that is present must name a known biome, while an absent one leaves Biome
        // at 0.
        if (fields.TryGetValue("biome", out value) && !TryBiome(value as string, out row.Biome))
        {
            error = "biome is not known";
            return false;
        }
        if (row.Creature == null && row.Biome == 0)
        {
            error = "creature or biome is missing";
            return false;
        }

        // Numbers must arrive boxed as double, so an int or a string fails the check.
        if (fields.TryGetValue("chance", out value) &&
            (!(value is double chance) || chance < 0 || chance > 100))
        {
            error = "chance must be 0 to 100";
            return false;
        }
        if (value != null) { row.Chance = (float)(double)value; }

        if (!Stat(fields, "health", out row.Health))
        {
            error = "health must be " + MinStat + " to " + MaxStat;
            return false;
        }
        if (!Stat(fields, "damage", out row.Damage))
        {
            error = "damage must be " + MinStat + " to " + MaxStat;
            return false;
        }
        // For example, a row with creature Troll, biome swamp and health 200 is refused here.
        if (row.Health >= 0f || row.Damage >= 0f)
        {
            // Health and damage are per creature only.
            if (row.Creature == null || row.Biome != 0)
            {
                error = "health and damage need a creature and no biome";
                return false;
            }
        }

        // A row that names only a creature or a biome and sets no stat is refused.
        if (row.Chance < 0f && row.Health < 0f && row.Damage < 0f)
        {
            error = "the row sets nothing";
            return false;
        }
        error = null;
        return true;
    }

    private static bool Stat(Dictionary<string, object> fields, string name, out float percent)
    {
        percent = Unset;
        object value;
        if (!fields.TryGetValue(name, out value))
        {
            return true;
        }
        // Example: 150 is stored as 150 and later becomes factor 1.5, while 5 or 2000 fail the
        // row.
        if (!(value is double percentage) || percentage < MinStat || percentage > MaxStat)
        {
            return false;
        }
        percent = (float)percentage;
        return true;
    }

    /// <summary>The stat as a multiplier, so no one rechecks the bounds.</summary>
    public static float Factor(float percent) =>
        percent < 0f ? 1f : Math.Max(MinStat, Math.Min(MaxStat, percent)) / 100f;

    /// <summary>The chance a freshly spawned creature is an elite. 0 off, 1 always.</summary>
    public static float EliteChance(float preset, bool presetOff, CreatureRule rule)
    {
        if (presetOff)
        {
            return 0f;
        }
        // presetOff beats even a row's chance; a row's chance is a percent, so 25 becomes 0.25,
        // while the preset is already a fraction and is clamped to 0 to 1.
        return rule.Chance >= 0f
            ? Math.Min(1f, rule.Chance / 100f)
            : Math.Max(0f, Math.Min(1f, preset));
    }
}
