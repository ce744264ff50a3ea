// Stand-in for the game's CharacterDrop class with its Drop entries (the host game is not here).
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class CharacterDrop : MonoBehaviour
{
    [Serializable]
    public class Drop
    {
        public GameObject m_prefab;
        public int m_amountMin = 1, m_amountMax = 1;
        public float m_chance = 1f;
        public bool m_onePerPlayer, m_levelMultiplier = true, m_dontScale;
    }

    public Vector3 m_spawnOffset = Vector3.zero;
    public List<Drop> m_drops = new List<Drop>();
    public bool m_dropsEnabled = true;
    public bool m_cheated;
    public Ragdoll m_ragdoll;
    public Character m_character;

    public void Start()
    {
        m_character = GetComponent<Character>();
    }

    public void SetDropsEnabled(bool enabled) { m_dropsEnabled = enabled; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnDeath()
    {
        if (!m_dropsEnabled) return;
        if (m_character == null) m_character = GetComponent<Character>();
        if (m_ragdoll != null) { m_ragdoll.SaveLootList(this); return; }
        List<KeyValuePair<GameObject, int>> drops = GenerateDropList();
        DropItems(drops, m_character != null ? m_character.GetCenterPoint() + transform.TransformVector(m_spawnOffset) : transform.position, 0.5f, m_cheated);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public List<KeyValuePair<GameObject, int>> GenerateDropList()
    {
        List<KeyValuePair<GameObject, int>> list = new List<KeyValuePair<GameObject, int>>();
        int level = m_character != null ? Mathf.Max(1, (int)System.Math.Pow(2d, m_character.GetLevel() - 1)) : 1;
        foreach (Drop drop in m_drops)
        {
            if (drop.m_prefab == null) continue;
            float chance = drop.m_chance;
            if (drop.m_levelMultiplier) chance *= level;
            if (UnityEngine.Random.value > chance) continue;
            int amount = UnityEngine.Random.Range(drop.m_amountMin, drop.m_amountMax + 1);
            if (drop.m_levelMultiplier) amount *= level;
            // Here the count comes from this process's own list of Player objects, unlike the
            // game, which counts every player connected over the network.
            if (drop.m_onePerPlayer) amount = Math.Max(1, Player.GetAllPlayers().Count);
            if (amount > 0) list.Add(new KeyValuePair<GameObject, int>(drop.m_prefab, amount));
        }
        return list;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void DropItems(List<KeyValuePair<GameObject, int>> drops, Vector3 centerPos, float dropArea, bool cheated)
    {
        foreach (KeyValuePair<GameObject, int> drop in drops)
        {
            for (int i = 0; i < drop.Value; i++)
            {
                Vector2 offset = UnityEngine.Random.insideUnitCircle * dropArea;
                GameObject go = UnityEngine.Object.Instantiate(drop.Key, centerPos + new Vector3(offset.x, 0f, offset.y), Quaternion.identity);
                ItemDrop item = go.GetComponent<ItemDrop>();
                if (item != null) { item.m_itemData.m_cheated = cheated; item.m_onDrop?.Invoke(item); }
            }
        }
    }
}
