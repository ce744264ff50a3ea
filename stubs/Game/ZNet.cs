// Stand-in for the game's ZNet class; one local player who is also the server, no network (the host game is not here).
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using UnityEngine;

public class ZNet : MonoBehaviour
{
    public struct PlayerInfo { public string m_name; public ZDOID m_characterID; public Vector3 m_position; public bool m_publicPosition; }
    public static ZNet instance;
    static long s_uid = 1L;
    public List<ZNetPeer> m_peers = new List<ZNetPeer>();
    public List<PlayerInfo> m_players = new List<PlayerInfo>();
    public byte[] m_savedWorld;

    public static long GetUID() => s_uid;
    public bool IsServer() => true;
    public bool IsDedicated() => false;
    // The network time: the seconds the world has run, as a date counted from the first day.
    public DateTime GetTime() => new DateTime((long)(Time.timeAsDouble * TimeSpan.TicksPerSecond));
    public double GetTimeSeconds() => Time.timeAsDouble;
    public List<PlayerInfo> GetPlayerList() => m_players;
    public ZNetPeer GetPeer(long uid) => m_peers.Find(p => p.m_uid == uid);
    // The objects of the players' characters that are loaded.
    public List<ZDO> GetAllCharacterZDOS()
    {
        var result = new List<ZDO>();
        foreach (var player in m_players) { var zdo = ZDOMan.instance?.GetZDO(player.m_characterID); if (zdo != null) result.Add(zdo); }
        return result;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Awake()
    {
        instance = this;
        new ZRoutedRpc(true).SetUID(s_uid);
        new ZDOMan(s_uid);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Update() { UpdatePlayerList(); }

    // The server's player list, as the game lists it each frame: its own local player (it is not dedicated), then each ready peer.
    void UpdatePlayerList()
    {
        m_players.Clear();
        Player local = Player.m_localPlayer;
        if (local != null) m_players.Add(new PlayerInfo { m_name = Game.instance != null ? Game.instance.GetPlayerProfile().GetName() : local.GetPlayerName(), m_characterID = local.GetZDOID(), m_position = local.transform.position, m_publicPosition = true });
        foreach (ZNetPeer peer in m_peers) if (peer.IsReady()) m_players.Add(new PlayerInfo { m_name = peer.m_playerName, m_characterID = peer.m_characterID, m_position = peer.m_refPos });
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Save(bool sync) => SaveWorld(sync);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SaveWorld(bool sync)
    {
        ZDOMan.instance.PrepareSave();
        var stream = new MemoryStream();
        using (var writer = new BinaryWriter(stream)) ZDOMan.instance.SaveAsync(writer);
        m_savedWorld = stream.ToArray();
    }

    public void LoadWorld()
    {
        if (m_savedWorld == null) return;
        using var reader = new BinaryReader(new MemoryStream(m_savedWorld));
        ZDOMan.instance.Load(reader, 1);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void StopAll() { m_peers.Clear(); }

    public void OnDestroy() { if (instance == this) instance = null; }
}
