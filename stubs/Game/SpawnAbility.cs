// Stand-in for the game's SpawnAbility class (the host game is not here).
using System.Collections;
using System.Runtime.CompilerServices;
using UnityEngine;

public class SpawnAbility : MonoBehaviour
{
    public GameObject[] m_spawnPrefab = new GameObject[0];
    public float m_spawnRadius = 3f, m_initialSpawnDelay, m_spawnDelay = 0.5f;
    public int m_minToSpawn = 1, m_maxToSpawn = 1;
    public bool m_setMaxInstances;
    public Character m_owner;
    public HitData m_hitData;

    public void Setup(Character owner, Vector3 velocity, float hitNoise, HitData hitData, ItemDrop.ItemData item, ItemDrop.ItemData ammo)
    {
        m_owner = owner;
        m_hitData = hitData;
        StartCoroutine(Spawn());
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public IEnumerator Spawn()
    {
        if (m_initialSpawnDelay > 0f) yield return new WaitForSeconds(m_initialSpawnDelay);
        int count = Random.Range(m_minToSpawn, m_maxToSpawn + 1);
        for (int i = 0; i < count; i++)
        {
            foreach (GameObject prefab in m_spawnPrefab)
            {
                if (prefab == null) continue;
                Vector2 offset = Random.insideUnitCircle * m_spawnRadius;
                GameObject spawned = Instantiate(prefab, transform.position + new Vector3(offset.x, 0f, offset.y), Quaternion.identity);
                Character character = spawned.GetComponent<Character>();
                if (character != null && m_owner != null && m_owner.IsTamed()) character.SetTamed(true);
            }
            if (m_spawnDelay > 0f) yield return new WaitForSeconds(m_spawnDelay);
        }
        Destroy(gameObject);
    }
}
