// Stand-in for the game's Ragdoll class (the host game is not here).
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Ragdoll : MonoBehaviour
{
    public float m_ttl = 8f;
    public EffectList m_removeEffect = new EffectList();
    public ZNetView m_nview;
    public float m_age;

    public void Awake() { m_nview = GetComponent<ZNetView>(); }

    public void Update()
    {
        m_age += Time.deltaTime;
        if (m_age < m_ttl) return;
        m_removeEffect?.Create(transform.position, Quaternion.identity);
        SpawnLoot(transform.position);
        if (m_nview != null && m_nview.IsValid()) m_nview.Destroy(); else Destroy(gameObject);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SaveLootList(CharacterDrop characterDrop)
    {
        List<KeyValuePair<GameObject, int>> drops = characterDrop.GenerateDropList();
        if (drops.Count == 0 || m_nview == null || !m_nview.IsValid()) return;
        ZDO zdo = m_nview.GetZDO();
        zdo.Set(ZDOVars.s_drops, drops.Count);
        for (int i = 0; i < drops.Count; i++)
        {
            zdo.Set("drop_hash" + i, ZNetScene.instance != null ? ZNetScene.instance.GetPrefabHash(drops[i].Key) : drops[i].Key.name.GetStableHashCode());
            zdo.Set("drop_amount" + i, drops[i].Value);
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SpawnLoot(Vector3 center)
    {
        if (m_nview == null || !m_nview.IsValid()) return;
        ZDO zdo = m_nview.GetZDO();
        int count = zdo.GetInt(ZDOVars.s_drops, 0);
        if (count <= 0) return;
        List<KeyValuePair<GameObject, int>> drops = new List<KeyValuePair<GameObject, int>>();
        for (int i = 0; i < count; i++)
        {
            GameObject prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(zdo.GetInt("drop_hash" + i, 0)) : null;
            if (prefab != null) drops.Add(new KeyValuePair<GameObject, int>(prefab, zdo.GetInt("drop_amount" + i, 0)));
        }
        zdo.Set(ZDOVars.s_drops, 0);
        CharacterDrop.DropItems(drops, center + Vector3.up * 0.75f, 0.5f, false);
    }
}
