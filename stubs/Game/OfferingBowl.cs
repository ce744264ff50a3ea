// Stand-in for the game's OfferingBowl component, the altar that summons a boss (the host game is not here).
using System.Runtime.CompilerServices;
using UnityEngine;

public class OfferingBowl : MonoBehaviour, Hoverable, Interactable
{
    public string m_name = "$piece_offerbowl";
    public string m_useItemText = "$piece_offerbowl_offer";
    public GameObject m_bossPrefab;
    public ItemDrop m_bossItem;
    public int m_bossItems = 1;
    public float m_spawnBossDelay = 5f;
    public float m_spawnOffset = 1f;
    public Humanoid m_interactUser;
    public ZNetView m_nview;
    bool m_spawnQueued;
    Vector3 m_bossSpawnPoint;

    public void Awake()
    {
        m_nview = GetComponentInParent<ZNetView>();
        if (m_nview != null && m_nview.IsValid()) m_nview.Register<Vector3, bool>("RPC_SpawnBoss", RPC_SpawnBoss);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public string GetHoverText() => m_name + "\n" + m_useItemText;
    public string GetHoverName() => m_name;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        if (hold) return false;
        m_interactUser = user;
        InitiateSpawnBoss(transform.position + Vector3.up * m_spawnOffset, false);
        return true;
    }

    /// <summary>
    /// The offered item is ignored here, while the game first checks it against m_bossItem and
    /// needs m_bossItems of it before summoning.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool UseItem(Humanoid user, ItemDrop.ItemData item)
    {
        m_interactUser = user;
        InitiateSpawnBoss(transform.position + Vector3.up * m_spawnOffset, true);
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void InitiateSpawnBoss(Vector3 point, bool removeItemsFromInventory)
    {
        if (m_nview != null && m_nview.IsValid()) m_nview.InvokeRPC("RPC_SpawnBoss", point, removeItemsFromInventory);
    }

    public bool IsBossSpawnQueued() => m_spawnQueued;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPC_SpawnBoss(long senderId, Vector3 point, bool removeItemsFromInventory)
    {
        if (!m_nview.IsOwner() || m_spawnQueued) return;
        m_spawnQueued = true;
        m_bossSpawnPoint = point;
        DelayedSpawnBoss();
    }

    // The host runs the summon at once; the game waits m_spawnBossDelay seconds first.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DelayedSpawnBoss()
    {
        m_spawnQueued = false;
        if (m_bossPrefab == null) return;
        var prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(m_bossPrefab.name) ?? m_bossPrefab : m_bossPrefab;
        Object.Instantiate(prefab, m_bossSpawnPoint, Quaternion.identity);
    }
}
