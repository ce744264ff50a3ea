// Stand-in for the game's CreatureSpawner component, a fixed spawn point for one creature (the host game is not here).
using System.Runtime.CompilerServices;
using UnityEngine;

public class CreatureSpawner : MonoBehaviour
{
    public GameObject m_creaturePrefab;
    public int m_minLevel = 1, m_maxLevel = 1;
    public bool m_spawnAtNight = true, m_spawnAtDay = true;
    public float m_respawnTimeMinuts = 20f;
    public ZNetView m_nview;

    public void Awake() { m_nview = GetComponent<ZNetView>(); }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public ZNetView Spawn()
    {
        if (m_creaturePrefab == null) return null;
        GameObject go = Object.Instantiate(m_creaturePrefab, transform.position, transform.rotation);
        int level = Random.Range(m_minLevel, m_maxLevel + 1);
        var character = go.GetComponent<Character>();
        if (character != null && level > 1) character.SetLevel(level);
        return go.GetComponent<ZNetView>();
    }
}
