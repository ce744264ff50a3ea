// Stand-in for the game's Growup class (the host game is not here).
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Growup : MonoBehaviour
{
    [Serializable]
    public class GrownEntry
    {
        public GameObject m_prefab;
        public float m_weight = 1f;
    }

    public float m_growTime = 60f;
    public bool m_inheritTame = true;
    public GameObject m_grownPrefab;
    public List<GrownEntry> m_altGrownPrefabs = new List<GrownEntry>();
    public BaseAI m_baseAI;
    public ZNetView m_nview;
    public float m_timer;

    public void Start()
    {
        m_nview = GetComponent<ZNetView>();
        m_baseAI = GetComponent<BaseAI>();
        if (ZNet.instance != null && m_nview != null && m_nview.IsValid() && m_nview.GetZDO().GetLong(ZDOVars.s_spawnTime, 0L) == 0L)
            m_nview.GetZDO().Set(ZDOVars.s_spawnTime, ZNet.instance.GetTime().Ticks);
    }

    /// <summary>
    /// Runs GrowUpdate after every five seconds of frame time, where the game schedules it on a
    /// repeating timer instead.
    /// </summary>
    public void Update()
    {
        m_timer += Time.deltaTime;
        if (m_timer < 5f) return;
        m_timer = 0f;
        GrowUpdate();
    }

    public double GetTimeSinceSpawned()
    {
        long spawned = m_nview.GetZDO().GetLong(ZDOVars.s_spawnTime, 0L);
        return spawned == 0L || ZNet.instance == null ? 0d : (ZNet.instance.GetTime().Ticks - spawned) / (double)TimeSpan.TicksPerSecond;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void GrowUpdate()
    {
        if (m_nview == null || !m_nview.IsValid() || !m_nview.IsOwner()) return;
        if (GetTimeSinceSpawned() < m_growTime) return;
        Character character = GetComponent<Character>();
        GameObject prefab = GetPrefab();
        if (prefab == null) return;
        Character grown = Instantiate(prefab, transform.position, transform.rotation).GetComponent<Character>();
        if (character != null && grown != null)
        {
            if (m_inheritTame) grown.SetTamed(character.IsTamed());
            grown.SetLevel(character.GetLevel());
        }
        m_nview.Destroy();
    }

    public GameObject GetPrefab()
    {
        if (m_altGrownPrefabs == null || m_altGrownPrefabs.Count == 0) return m_grownPrefab;
        float total = 0f;
        foreach (GrownEntry entry in m_altGrownPrefabs) total += entry.m_weight;
        float roll = UnityEngine.Random.Range(0f, total);
        foreach (GrownEntry entry in m_altGrownPrefabs) { roll -= entry.m_weight; if (roll <= 0f) return entry.m_prefab; }
        return m_grownPrefab;
    }
}
