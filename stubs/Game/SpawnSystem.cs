// Stand-in for the game's SpawnSystem class, which spawns creatures from its spawn lists (the host game is not here).
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class SpawnSystem : MonoBehaviour
{
    [Serializable]
    public class SpawnData
    {
        public string m_name = "";
        public bool m_enabled = true;
        public GameObject m_prefab;
        public Heightmap.Biome m_biome;
        public Heightmap.BiomeArea m_biomeArea = Heightmap.BiomeArea.Everything;
        public int m_maxSpawned = 1;
        public float m_spawnInterval = 4f;
        public float m_spawnChance = 100f;
        public float m_spawnDistance = 10f;
        public float m_spawnRadiusMin, m_spawnRadiusMax;
        public string m_requiredGlobalKey = "";
        public List<string> m_requiredEnvironments = new List<string>();
        public int m_groupSizeMin = 1, m_groupSizeMax = 1;
        public float m_groupRadius = 3f;
        public bool m_spawnAtNight = true, m_spawnAtDay = true;
        public float m_minAltitude = -1000f, m_maxAltitude = 1000f;
        public bool m_huntPlayer;
        public float m_groundOffset = 0.5f;
        public float m_groundOffsetRandom;
        public bool m_inForest = true, m_outsideForest = true;
        public float m_minOceanDepth, m_maxOceanDepth;
        public float m_maxTilt = 35f;
        public int m_maxLevel = 1, m_minLevel = 1;
        public float m_levelUpMinCenterDistance;
        public float m_overrideLevelupChance = -1f;
        public SpawnData Clone() => (SpawnData)MemberwiseClone();
    }

    public static List<SpawnSystem> m_instances = new List<SpawnSystem>();
    public static bool m_nospawn;
    public List<SpawnSystemList> m_spawnLists = new List<SpawnSystemList>();
    public ZNetView m_nview;
    public Dictionary<string, DateTime> m_lastSpawn = new Dictionary<string, DateTime>();

    // Registers itself and, as the game does, runs a spawn pass every four seconds.
    public void Awake() { m_instances.Add(this); m_nview = GetComponent<ZNetView>(); InvokeRepeating(nameof(UpdateSpawning), 4f, 4f); }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnDestroy() => m_instances.Remove(this);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateSpawning()
    {
        if (m_nospawn) return;
        var now = ZNet.instance.GetTime();
        foreach (var list in m_spawnLists) UpdateSpawnList(list.m_spawners, now, false);
        var events = RandEventSystem.instance;
        var raid = events?.GetCurrentSpawners();
        if (raid != null && events.IsInsideRandomEventArea(events.m_randomEvent, transform.position)) UpdateSpawnList(raid, now, true);
    }

    // Each row gets as many attempts as its interval allows since its last pass, up to its cap;
    // an attempt counts the row's objects nearby with those spawned this pass, rolls its chance,
    // keeps its distance from others of the prefab, and spawns a group within the room left.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateSpawnList(List<SpawnData> spawners, DateTime currentTime, bool eventSpawners)
    {
        List<ZDO> nearby = ZDOMan.instance == null ? new List<ZDO>() : new List<ZDO>(ZDOMan.instance.m_objectsByID.Values);
        foreach (SpawnData spawnData in spawners)
        {
            if (!spawnData.m_enabled || spawnData.m_prefab == null) continue;
            string key = (eventSpawners ? "e_" : "b_") + spawnData.m_name;
            double elapsed = m_lastSpawn.TryGetValue(key, out var last) ? (currentTime - last).TotalSeconds : int.MaxValue;
            int attempts = Mathf.Min(spawnData.m_maxSpawned, (int)Math.Min(int.MaxValue, elapsed / spawnData.m_spawnInterval));
            if (attempts <= 0) continue;
            m_lastSpawn[key] = currentTime;
            int spawnedThisPass = 0;
            for (int attempt = 0; attempt < attempts; attempt++)
            {
                int instances = GetNrOfZDOInstances(spawnData.m_prefab, nearby, eventSpawners);
                int existing = instances + spawnedThisPass;
                if (existing >= spawnData.m_maxSpawned) break;
                if (UnityEngine.Random.Range(0f, 100f) > spawnData.m_spawnChance) continue;
                // The point is always spawnDistance along x from the spawn system itself, whereas
                // the game looks for a random point around a nearby player.
                Vector3 point = transform.position + new Vector3(spawnData.m_spawnDistance, 0f, 0f);
                if (HaveInstanceInRange(spawnData.m_prefab, point, spawnData.m_spawnDistance * 0.5f)) continue;
                if (!IsSpawnPointGood(spawnData, ref point)) continue;
                int group = Mathf.Min(UnityEngine.Random.Range(spawnData.m_groupSizeMin, spawnData.m_groupSizeMax + 1), spawnData.m_maxSpawned - existing);
                // Group members are set in a row along x here; the game scatters them at random
                // within the group radius.
                for (int i = 0; i < group; i++) Spawn(spawnData, point + new Vector3(i * spawnData.m_groupRadius / Mathf.Max(1, group), 0f, 0f), eventSpawners);
                spawnedThisPass += group;
            }
        }
    }

    /// <summary>
    /// Only altitude is checked in this stub; the game also tests biome, forest, ocean depth,
    /// ground tilt and how close players are.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool IsSpawnPointGood(SpawnData spawn, ref Vector3 spawnPoint)
        => spawnPoint.y >= spawn.m_minAltitude && spawnPoint.y <= spawn.m_maxAltitude;

    // Among the given nearby objects: those of the prefab that are event creatures when event spawners count, and not otherwise.
    public static int GetNrOfZDOInstances(GameObject prefab, List<ZDO> nearby, bool eventSpawners)
    {
        if (prefab == null || nearby == null) return 0;
        int hash = prefab.name.GetStableHashCode(), count = 0;
        foreach (var zdo in nearby) if (zdo.GetPrefab() == hash && zdo.GetBool(ZDOVars.s_eventCreature, false) == eventSpawners) count++;
        return count;
    }

    public static bool HaveInstanceInRange(GameObject prefab, Vector3 centerPoint, float minDistance)
    {
        if (ZDOMan.instance == null || prefab == null) return false;
        int hash = prefab.name.GetStableHashCode();
        foreach (var zdo in ZDOMan.instance.m_objectsByID.Values)
            if (zdo.GetPrefab() == hash && Vector3.Distance(zdo.GetPosition(), centerPoint) < minDistance) return true;
        return false;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Spawn(SpawnData critter, Vector3 spawnPoint, bool eventSpawner)
    {
        spawnPoint.y += critter.m_groundOffset;
        GameObject go = UnityEngine.Object.Instantiate(critter.m_prefab, spawnPoint, Quaternion.identity);
        var character = go.GetComponent<Character>();
        // The level is drawn evenly from min to max here and the level-up fields are ignored,
        // while the game raises the level one step at a time through chance rolls.
        int level = UnityEngine.Random.Range(critter.m_minLevel, critter.m_maxLevel + 1);
        if (character != null && level > 1) character.SetLevel(level);
        if (eventSpawner) go.GetComponent<ZNetView>()?.GetZDO()?.Set(ZDOVars.s_eventCreature, true);
    }
}
