// Stand-in for the game's ZDOMan class, which owns every ZDO of the world (the host game is not here).
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using UnityEngine;

public class ZDOMan
{
    public class ZDOPeer
    {
        public ZNetPeer m_peer;
        public Dictionary<ZDOID, long> m_zdos = new Dictionary<ZDOID, long>();
    }
    public class SaveData
    {
        public List<Tuple<ZoneSystem.ChunkIndex, List<ZDO>>> m_objectsByChunk;
        public List<ZDOID> m_deadZDOs = new List<ZDOID>();
    }

    public static ZDOMan instance;
    static long s_sessionID;
    public Dictionary<ZDOID, ZDO> m_objectsByID = new Dictionary<ZDOID, ZDO>();
    public Dictionary<ZDOID, long> m_deadZDOs = new Dictionary<ZDOID, long>();
    public List<ZDOID> m_destroySendList = new List<ZDOID>();
    public List<ZDOPeer> m_peers = new List<ZDOPeer>();
    public SaveData m_saveData;
    public byte[] m_savedWorld;
    byte[] m_loadedWorld;
    uint m_nextUid = 1;

    public ZDOMan(long sessionID) { instance = this; s_sessionID = sessionID; }

    public static long GetSessionID() => s_sessionID;

    public ZDO CreateNewZDO(Vector3 position, int prefabHash)
    {
        var id = new ZDOID(s_sessionID, m_nextUid++);
        while (m_objectsByID.ContainsKey(id)) id = new ZDOID(s_sessionID, m_nextUid++);
        var zdo = new ZDO(id, position);
        zdo.SetOwnerInternal(s_sessionID);
        zdo.SetPrefab(prefabHash);
        zdo.Created = true;
        m_objectsByID[id] = zdo;
        return zdo;
    }

    public ZDO GetZDO(ZDOID id) => id.IsNone() ? null : m_objectsByID.TryGetValue(id, out var zdo) ? zdo : null;

    public void AddPeer(ZNetPeer netPeer) => m_peers.Add(new ZDOPeer { m_peer = netPeer });
    public ZDOPeer GetPeer(long uid) => m_peers.Find(p => p.m_peer.m_uid == uid);
    public ZDOPeer FindPeer(ZRpc rpc) => m_peers.Find(p => p.m_peer != null && p.m_peer.m_rpc == rpc);
    // Marks the object changed so that it is sent again.
    public void SetDirtySector(ZDO zdo) => zdo.DataRevision++;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RemovePeer(ZNetPeer netPeer) => m_peers.RemoveAll(p => p.m_peer == netPeer);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DestroyZDO(ZDO zdo)
    {
        if (zdo == null || !zdo.IsOwner()) return;
        m_destroySendList.Add(zdo.m_uid);
        SendDestroyed();
    }

    // With no other peers, the destroyed list is handled here at once, as the receiving side would.
    public void SendDestroyed()
    {
        var list = new List<ZDOID>(m_destroySendList);
        m_destroySendList.Clear();
        foreach (var uid in list) HandleDestroyedZDO(uid);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void HandleDestroyedZDO(ZDOID uid)
    {
        m_deadZDOs[uid] = ZNet.instance == null ? 0L : ZNet.instance.GetTime().Ticks;
        if (!m_objectsByID.TryGetValue(uid, out var zdo)) return;
        ZNetScene.instance?.OnZDODestroyed(zdo);
        m_objectsByID.Remove(uid);
        ZDOExtraData.Release(uid);
    }

    public void FindSectorObjects(Vector2i sector, SimulationDistance distance, List<ZDO> sectorObjects, List<ZDO> distantSectorObjects = null)
    {
        foreach (var zdo in m_objectsByID.Values)
        {
            var zone = ZoneSystem.GetZone(zdo.GetPosition());
            int dx = Math.Abs(zone.x - sector.x), dy = Math.Abs(zone.y - sector.y);
            if (dx <= distance.m_area && dy <= distance.m_area) sectorObjects.Add(zdo);
            else if (distantSectorObjects != null && zdo.Distant && dx <= distance.m_distantArea && dy <= distance.m_distantArea) distantSectorObjects.Add(zdo);
        }
    }

    // A player's data arriving from another peer: each ZDO in the package is read in.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPC_ZDOData(ZRpc rpc, ZPackage pkg)
    {
        int count = pkg.ReadInt();
        for (int i = 0; i < count; i++)
        {
            var id = pkg.ReadZDOID();
            var data = pkg.ReadPackage();
            if (!m_objectsByID.TryGetValue(id, out var zdo)) m_objectsByID[id] = zdo = new ZDO(id, Vector3.zero);
            zdo.Deserialize(data);
        }
    }

    /// <summary>
    /// The lists hold the live ZDOs, not clones as in the game, so changes made between PrepareSave
    /// and SaveChunks still reach the saved data, except floats, which come from the copy
    /// PrepareSave took.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public List<Tuple<ZoneSystem.ChunkIndex, List<ZDO>>> GetSaveClonePerChunk()
    {
        var chunks = new Dictionary<Vector2i, List<ZDO>>();
        foreach (var zdo in m_objectsByID.Values)
        {
            if (!zdo.Persistent) continue;
            var zone = ZoneSystem.GetZone(zdo.GetPosition());
            if (!chunks.TryGetValue(zone, out var list)) chunks[zone] = list = new List<ZDO>();
            list.Add(zdo);
        }
        var result = new List<Tuple<ZoneSystem.ChunkIndex, List<ZDO>>>();
        foreach (var pair in chunks) result.Add(Tuple.Create(new ZoneSystem.ChunkIndex(pair.Key), pair.Value));
        return result;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void PrepareSave()
    {
        m_saveData = new SaveData { m_objectsByChunk = GetSaveClonePerChunk(), m_deadZDOs = new List<ZDOID>(m_deadZDOs.Keys) };
        ZDOExtraData.PrepareSave();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SaveChunks()
    {
        if (m_saveData == null) return;
        var pkg = new ZPackage();
        var all = new List<ZDO>();
        foreach (var chunk in m_saveData.m_objectsByChunk) all.AddRange(chunk.Item2);
        pkg.Write(all.Count);
        foreach (var zdo in all)
        {
            var data = new ZPackage();
            BinarySearchDictionary<int, float> floats = null;
            ZDOExtraData.s_saveFloats?.TryGetValue(zdo.m_uid, out floats);
            zdo.Serialize(data, floats);
            pkg.Write(zdo.m_uid); pkg.Write(data);
        }
        m_savedWorld = pkg.GetArray();
        m_saveData = null;
        ZDOExtraData.ClearSave();
    }

    public void SaveAsync(BinaryWriter writer) { SaveChunks(); if (m_savedWorld != null) { writer.Write(m_savedWorld.Length); writer.Write(m_savedWorld); } }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Load(BinaryReader reader, int version)
    {
        m_loadedWorld = reader.ReadBytes(reader.ReadInt32());
        LoadChunks();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void LoadChunks()
    {
        if (m_loadedWorld == null) return;
        var pkg = new ZPackage(m_loadedWorld);
        m_loadedWorld = null;
        int count = pkg.ReadInt();
        for (int i = 0; i < count; i++)
        {
            var id = pkg.ReadZDOID();
            var zdo = new ZDO(id, Vector3.zero);
            zdo.Deserialize(pkg.ReadPackage());
            zdo.Persistent = true;
            m_objectsByID[id] = zdo;
            if (id.UserID == s_sessionID && id.ID >= m_nextUid) m_nextUid = id.ID + 1;
        }
    }
}
