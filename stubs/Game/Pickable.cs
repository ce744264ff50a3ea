// Stand-in for the game's Pickable class (the host game is not here).
using System.Runtime.CompilerServices;
using UnityEngine;

public class Pickable : MonoBehaviour, Hoverable, Interactable
{
    public GameObject m_itemPrefab;
    public int m_amount = 1;
    public string m_overrideName = "";
    public float m_respawnTimeMinutes;
    public ZNetView m_nview;
    public bool m_picked;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Awake() { m_nview = GetComponent<ZNetView>(); }

    public string GetHoverText() => m_picked ? "" : GetHoverName();
    public string GetHoverName()
    {
        string name = m_overrideName.Length > 0 ? m_overrideName : m_itemPrefab != null ? m_itemPrefab.name : gameObject.name;
        return Localization.instance != null ? Localization.instance.Localize(name) : name;
    }

    /// <summary>
    /// This stub spawns the items at once and never regrows them, leaving m_respawnTimeMinutes
    /// unused; the game picks through its network view and respawns later.
    /// </summary>
    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        if (hold || m_picked || m_itemPrefab == null) return false;
        m_picked = true;
        for (int i = 0; i < m_amount; i++) Instantiate(m_itemPrefab, transform.position + Vector3.up * 0.2f, Quaternion.identity);
        return true;
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;
}
