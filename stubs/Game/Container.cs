// Stand-in for the game's Container component, a chest with an inventory (the host game is not here).
using System.Runtime.CompilerServices;
using UnityEngine;

public class Container : MonoBehaviour, Hoverable, Interactable
{
    public string m_name = "Container";
    public int m_width = 3, m_height = 2;
    public ZNetView m_nview;
    public Inventory m_inventory;
    public bool m_inUse;
    public GameObject m_open, m_closed;
    public bool m_loading;
    public uint m_lastRevision = uint.MaxValue;

    // The inventory is taken as loaded at the object's current revision.
    public void Load()
    {
        var zdo = m_nview != null && m_nview.IsValid() ? m_nview.GetZDO() : null;
        if (zdo == null || zdo.DataRevision == m_lastRevision) return;
        m_loading = true;
        m_lastRevision = zdo.DataRevision;
        m_loading = false;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Awake()
    {
        m_nview = GetComponent<ZNetView>() ?? GetComponentInParent<ZNetView>();
        m_inventory = new Inventory(m_name, null, m_width, m_height);
        if (m_nview == null || !m_nview.IsValid()) return;
        m_nview.Register<long>("RequestOpen", RPC_RequestOpen);
        m_nview.Register<bool>("OpenRespons", RPC_OpenResponse);
    }

    public Inventory GetInventory() => m_inventory;
    public bool IsInUse() => m_inUse;
    public string GetHoverText() => m_name;
    public string GetHoverName() => m_name;

    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        if (hold || m_nview == null || !m_nview.IsValid()) return false;
        m_nview.InvokeRPC("RequestOpen", ZNet.GetUID());
        return true;
    }
    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;

    /// <summary>
    /// The player ID is ignored here, so anyone gets the chest while it is free, unlike the game,
    /// which also checks access rights in a private area.
    /// </summary>
    public void RPC_RequestOpen(long uid, long playerID)
    {
        bool granted = !m_inUse;
        if (granted) m_inUse = true;
        m_nview.InvokeRPC(uid, "OpenRespons", granted);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPC_OpenResponse(long uid, bool granted)
    {
        if (granted) m_inUse = true;
    }

    /// <summary>
    /// The body is empty in this stub, so no items move, unlike the game, which stacks the player's
    /// matching items into the chest.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void StackAll() { }

    public void SetInUse(bool inUse) => m_inUse = inUse;
}
