// Stand-in for the game's ZoneSystem class: zones, ground height and the world's global keys (the host game is not here).
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

/// <summary>
/// Zones are 64-unit cells centred on multiples of 64 (x 31 gives zone 0, x 32 gives zone 1).
/// Global keys are kept lowercased, one per name before the first space, and change only through
/// routed RPCs.
/// </summary>
public class ZoneSystem : MonoBehaviour
{
    public enum SpawnMode { Full, Client, Ghost }
    public struct ChunkIndex
    {
        public int x, y;
        public ChunkIndex(Vector2i zone) { x = zone.x; y = zone.y; }
    }
    public class ZoneLocation
    {
        public string m_prefabName = "";
        public int Hash => m_prefabName.GetStableHashCode();
        public SoftReferenceableAssets.SoftReference<GameObject> m_prefab;
    }

    public static ZoneSystem instance;
    public const float c_ZoneSize = 64f;
    public HashSet<string> m_globalKeys = new HashSet<string>();
    public List<ZoneLocation> m_locations = new List<ZoneLocation>();
    public float m_groundHeight;
    public GameObject m_zoneCtrlPrefab;

    public void Awake()
    {
        instance = this;
        ZRoutedRpc.instance?.Register<string>("SetGlobalKey", RPC_SetGlobalKey);
        ZRoutedRpc.instance?.Register<string>("RemoveGlobalKey", RPC_RemoveGlobalKey);
    }

    public static Vector2i GetZone(Vector3 point) => new Vector2i(Mathf.FloorToInt((point.x + c_ZoneSize / 2f) / c_ZoneSize), Mathf.FloorToInt((point.z + c_ZoneSize / 2f) / c_ZoneSize));

    /// <summary>
    /// Every height query gives the one fixed m_groundHeight whatever the position, where the game
    /// samples the terrain.
    /// </summary>
    public float GetGroundHeight(Vector3 p) => m_groundHeight;
    public bool GetGroundHeight(Vector3 p, out float height) { height = m_groundHeight; return true; }
    public float GetSolidHeight(Vector3 p) => m_groundHeight;
    public bool GetSolidHeight(Vector3 p, out float height, int layerMask = 0) { height = m_groundHeight; return true; }
    public ZoneLocation GetLocation(int hash) => m_locations.Find(l => l.Hash == hash);
    public ZoneLocation GetLocation(string name) => m_locations.Find(l => l.m_prefabName == name);

    public bool GetGlobalKey(string name) => m_globalKeys.Contains(name.ToLowerInvariant());
    public bool GetGlobalKey(GlobalKeys key) => GetGlobalKey(key.ToString());
    // A key set as "name value" gives its value.
    public bool GetGlobalKey(string name, out string value)
    {
        string prefix = name.ToLowerInvariant() + " ";
        foreach (var key in m_globalKeys)
            if (key.StartsWith(prefix)) { value = key.Substring(prefix.Length); return true; }
        value = null;
        return m_globalKeys.Contains(name.ToLowerInvariant());
    }
    public void SetGlobalKey(string name) => ZRoutedRpc.instance.InvokeRoutedRPC("SetGlobalKey", name);
    public void RemoveGlobalKey(string name) => ZRoutedRpc.instance.InvokeRoutedRPC("RemoveGlobalKey", name);
    public List<string> GetGlobalKeys() => new List<string>(m_globalKeys);

    // A key name holds one value: setting "name value" replaces the one it had, and removing the name drops it.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPC_SetGlobalKey(long sender, string name)
    {
        Drop(name);
        m_globalKeys.Add(name.ToLowerInvariant());
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPC_RemoveGlobalKey(long sender, string name) => Drop(name);

    private void Drop(string name)
    {
        string keyName = name.ToLowerInvariant().Split(' ')[0];
        m_globalKeys.RemoveWhere(key => key.Split(' ')[0] == keyName);
    }
}

// The game's world modifier keys that the plug-in reads.
public enum GlobalKeys
{
    SkipFrenzies
}
