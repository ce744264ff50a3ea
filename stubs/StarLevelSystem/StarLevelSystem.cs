// Stand-in for StarLevelSystem, another level mod that this plug-in detects and defers to (it can't be had here):
// its plug-in object, its per-creature cache and the health update whose calls the plug-in transpiles. The mod's own
// rule is taken as the game's: a creature's maximum is its base health times its level.
using System.Collections.Generic;
using BepInEx;
using UnityEngine;

namespace StarLevelSystem
{
    [BepInPlugin("MidnightsFX.StarLevelSystem", "StarLevelSystem", "1.0.0")]
    public class StarLevelSystemPlugin : BaseUnityPlugin { }
}

namespace StarLevelSystem.common
{
    public static class DataObjects
    {
        public class CharacterCacheEntry
        {
            public float HealthMultiplier = 1f;
        }
    }
}

namespace StarLevelSystem.Data
{
    public static class CompositeLazyCache
    {
        static readonly Dictionary<ZDOID, common.DataObjects.CharacterCacheEntry> Entries = new Dictionary<ZDOID, common.DataObjects.CharacterCacheEntry>();

        // The entry of a creature, made on first use from the level stored on its ZDO.
        public static common.DataObjects.CharacterCacheEntry GetCacheEntry(ZDOID id)
        {
            if (Entries.TryGetValue(id, out var entry)) return entry;
            ZDO zdo = ZDOMan.instance != null ? ZDOMan.instance.GetZDO(id) : null;
            return Entries[id] = new common.DataObjects.CharacterCacheEntry { HealthMultiplier = Mathf.Max(1, zdo != null ? zdo.GetInt(ZDOVars.s_level, 1) : 1) };
        }
    }
}

namespace StarLevelSystem.modules.Health
{
    public static class HealthModifications
    {
        // Sets the maximum from the base health and the entry; a creature at full health stays full, a hurt one gains
        // what its maximum gained.
        public static void ApplyHealthModifications(Character character, common.DataObjects.CharacterCacheEntry cacheEntry)
        {
            float previous = character.GetMaxHealth();
            float maximum = character.GetMaxHealthBase() * cacheEntry.HealthMultiplier;
            float health = character.GetHealth();
            character.SetMaxHealth(maximum);
            if (health >= previous) character.SetHealth(maximum);
            else character.Heal(Mathf.Max(0f, maximum - previous), false);
        }
    }
}
