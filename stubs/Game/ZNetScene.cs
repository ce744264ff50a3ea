// Stand-in for the game's ZNetScene class, the prefab table and the live objects of ZDOs (the host game is not here).
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;
    public List<GameObject> m_prefabs = new List<GameObject>();
    public List<GameObject> m_nonNetViewPrefabs = new List<GameObject>();
    public Dictionary<int, GameObject> m_namedPrefabs = new Dictionary<int, GameObject>();
    public Dictionary<ZDO, ZNetView> m_instances = new Dictionary<ZDO, ZNetView>();
    internal ZDO m_tempCurrentZDO;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Awake()
    {
        instance = this;
        foreach (var prefab in m_prefabs) m_namedPrefabs[prefab.name.GetStableHashCode()] = prefab;
        foreach (var prefab in m_nonNetViewPrefabs) m_namedPrefabs[prefab.name.GetStableHashCode()] = prefab;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnDestroy() { if (instance == this) instance = null; }

    public GameObject GetPrefab(int hash) => m_namedPrefabs.TryGetValue(hash, out var prefab) ? prefab : null;
    public GameObject GetPrefab(string name) => GetPrefab(name.GetStableHashCode());
    public int GetPrefabHash(GameObject go) => go.name.GetStableHashCode();
    public void AddPrefab(GameObject prefab) { m_prefabs.Add(prefab); m_namedPrefabs[prefab.name.GetStableHashCode()] = prefab; }

    internal void AddInstance(ZDO zdo, ZNetView view) => m_instances[zdo] = view;
    internal void RemoveInstance(ZDO zdo) { if (zdo != null) m_instances.Remove(zdo); }

    public ZNetView FindInstance(ZDO zdo) => zdo != null && m_instances.TryGetValue(zdo, out var view) ? view : null;
    public GameObject FindInstance(ZDOID id)
    {
        var view = FindInstance(ZDOMan.instance?.GetZDO(id));
        return view == null ? null : view.gameObject;
    }

    public GameObject CreateObject(ZDO zdo)
    {
        var prefab = GetPrefab(zdo.GetPrefab());
        if (prefab == null) return null;
        m_tempCurrentZDO = zdo;
        try { return Object.Instantiate(prefab, zdo.GetPosition(), zdo.GetRotation()); }
        finally { m_tempCurrentZDO = null; }
    }

    public void Destroy(GameObject go)
    {
        var view = go.GetComponent<ZNetView>();
        if (view != null && view.GetZDO() != null)
        {
            var zdo = view.GetZDO();
            view.ResetZDO();
            m_instances.Remove(zdo);
            if (zdo.IsOwner()) ZDOMan.instance.DestroyZDO(zdo);
        }
        Object.Destroy(go);
    }

    // The game creates and removes objects each frame.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Update() => CreateDestroyObjects();

    // Creates objects for ZDOs that have none (a world just loaded) and removes objects whose ZDO is gone.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CreateDestroyObjects()
    {
        if (ZDOMan.instance == null) return;
        foreach (var zdo in new List<ZDO>(ZDOMan.instance.m_objectsByID.Values))
            if (!m_instances.ContainsKey(zdo)) CreateObject(zdo);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnZDODestroyed(ZDO zdo)
    {
        if (!m_instances.TryGetValue(zdo, out var view)) return;
        m_instances.Remove(zdo);
        view.ResetZDO();
        Object.Destroy(view.gameObject);
    }
}
