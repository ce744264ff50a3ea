/*
 * Keeps a cached list of CreatureDef built from every scene prefab that has a Character component,
 * tagged with biome bits from the spawn system. The cache is keyed on the ZNetScene instance and
 * the selected language. Refresh rebuilds it in one call, Prepare rebuilds it one prefab per
 * enumeration step, and Clear forces the next call to rebuild. A failed read leaves an empty list
 * and logs a warning once.
 */
using System;
using System.Collections.Generic;
using CyriBex.Core;
using UnityEngine;

namespace CyriBex.Creatures
{
    public static class CreatureCatalog
    {
        private static ZNetScene _scene;
        private static string _language;
        /// <summary>
        /// Replaced as a whole on each rebuild, never edited in place.
        /// </summary>
        private static List<CreatureDef> _current = new List<CreatureDef>();
        public static IList<CreatureDef> Current
        {
            get { return _current; }
        }

        public static void Clear()
        {
            _scene = null;
            _current = new List<CreatureDef>();
        }

        public static IList<CreatureDef> Refresh()
        {
            string language = Localization.instance?.GetSelectedLanguage();
            // Reused only when the scene instance and language both match the last build. A
            // language change relocalizes names.
            if (_scene != null && _scene == ZNetScene.instance && _language == language)
            {
                return _current;
            }
            try
            {
                // Scene and language are recorded before the build. If the build throws, later
                // calls keep returning the empty list until the scene or language changes.
                _scene = ZNetScene.instance;
                _language = language;
                _current = CreatureCatalogRules.Build(ReadSources());
            }
            catch (Exception e)
            {
                MwLog.WarnOnce("compendium.catalog", "Creature list unavailable: " + e.Message);
                _current = new List<CreatureDef>();
            }
            return _current;
        }

        internal static IEnumerable<CyriBex.Core.BookEntry> Prepare()
        {
            // Scene and language are captured at the start, so the cache is keyed to the state the
            // scan began in.
            ZNetScene scene = ZNetScene.instance;
            string language = Localization.instance?.GetSelectedLanguage();
            if (_scene != null && _scene == scene && _language == language)
            {
                yield break;
            }
            var sources = new List<CreatureSource>();
            // Only MoveNext sits inside the try, because C# forbids yield return inside a try
            // block that has a catch clause.
            using (var reader = ReadSources().GetEnumerator())
            {
                while (true)
                {
                    bool more;
                    try
                    {
                        more = reader.MoveNext();
                    }
                    catch (Exception e)
                    {
                        MwLog.WarnOnce("compendium.catalog", "Creature list unavailable: " + e.Message);
                        _current = new List<CreatureDef>();
                        // After a failure the keys are still recorded, so the empty list counts as
                        // current for this scene and language.
                        _scene = scene;
                        _language = language;
                        yield break;
                    }
                    if (!more)
                    {
                        break;
                    }
                    // ReadSources yields null before each prefab. Those nulls are only pacing
                    // steps and are dropped here, though each still yields a step to the caller.
                    if (reader.Current != null)
                    {
                        sources.Add(reader.Current);
                    }
                    yield return null;
                }
            }
            // Reached only when enumeration finishes. A caller that stops early leaves the old
            // list and keys in place, so the next call starts over.
            _current = CreatureCatalogRules.Build(sources);
            _scene = scene;
            _language = language;
        }

        private static IEnumerable<CreatureSource> ReadSources()
        {
            ZNetScene scene = ZNetScene.instance;
            if (scene == null || scene.m_prefabs == null)
            {
                yield break;
            }
            var masks = SpawnBiomes();
            foreach (GameObject prefab in scene.m_prefabs)
            {
                // One step per prefab, even for prefabs that are skipped, lets Prepare pace the
                // scan evenly.
                yield return null;
                Character character = prefab != null ? prefab.GetComponent<Character>() : null;
                if (character == null)
                {
                    continue;
                }
                string name = Utils.GetPrefabName(prefab);
                CharacterDrop drops = prefab.GetComponent<CharacterDrop>();
                int mask;
                // A prefab missing from the spawn table keeps a mask of 0.
                masks.TryGetValue(name, out mask);
                // Any prefab that NewCreatureRules names gets the BlackForest bit. The two
                // excluded prefabs get their own biome bits below.
                if (Content.NewCreatureRules.DisplayName(name) != null && name != "MW_RimehideJotun" && name != "MW_AbyssalTendriler")
                {
                    mask |= (int)Heightmap.Biome.BlackForest;
                }
                if (name == "MW_CryptHeadsman" || name == "MW_OssuaryBolter")
                {
                    mask |= (int)Heightmap.Biome.Swamp;
                }
                if (name == "MW_RimehideJotun")
                {
                    mask |= (int)Heightmap.Biome.Mountain;
                }
                if (name == "MW_AbyssalTendriler")
                {
                    mask |= (int)Heightmap.Biome.Ocean;
                }
                yield return new CreatureSource
                {
                    Prefab = name,
                    Name = Localize(character.m_name),
                    Faction = character.m_faction.ToString(),
                    TrophyPrefab = TrophyOf(drops),
                    BiomeMask = mask,
                    IsBoss = character.m_boss,
                    HasDrops = drops != null && drops.m_drops != null && drops.m_drops.Count > 0,
                    IsPlayer = prefab.GetComponent<Player>() != null
                };
            }
        }

        private static Dictionary<string, int> SpawnBiomes()
        {
            // Names match case-insensitively. Each value is the OR of the biomes of all enabled
            // spawn entries for that prefab.
            var masks = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            ZoneSystem zones = ZoneSystem.instance;
            SpawnSystem spawning = zones != null && zones.m_zoneCtrlPrefab != null
                ? zones.m_zoneCtrlPrefab.GetComponent<SpawnSystem>()
                : null;
            // Without a zone system or spawn lists, the map is empty and every creature starts
            // with mask 0.
            if (spawning == null || spawning.m_spawnLists == null)
            {
                return masks;
            }
            foreach (SpawnSystemList list in spawning.m_spawnLists)
            {
                if (list == null || list.m_spawners == null)
                {
                    continue;
                }
                foreach (SpawnSystem.SpawnData entry in list.m_spawners)
                {
                    if (entry == null || !entry.m_enabled || entry.m_prefab == null)
                    {
                        continue;
                    }
                    string name = Utils.GetPrefabName(entry.m_prefab);
                    int current;
                    masks.TryGetValue(name, out current);
                    // Bits build up across lists. A prefab spawned in two biomes ends up with both
                    // bits set.
                    masks[name] = current | (int)entry.m_biome;
                }
            }
            return masks;
        }

        /// <summary>
        /// Returns the prefab name of the first drop whose item type is Trophy, or "" when there is
        /// none.
        /// </summary>
        private static string TrophyOf(CharacterDrop drops)
        {
            if (drops == null || drops.m_drops == null)
            {
                return "";
            }
            foreach (CharacterDrop.Drop entry in drops.m_drops)
            {
                ItemDrop item = entry != null && entry.m_prefab != null ? entry.m_prefab.GetComponent<ItemDrop>() : null;
                if (item != null && item.m_itemData != null && item.m_itemData.m_shared != null
                    && item.m_itemData.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Trophy)
                {
                    return entry.m_prefab.name;
                }
            }
            return "";
        }

        private static string Localize(string token)
        {
            if (string.IsNullOrEmpty(token))
            {
                return "";
            }
            // Without a Localization instance, the raw token is returned unchanged.
            return Localization.instance == null ? token : Localization.instance.Localize(token);
        }
    }
}
