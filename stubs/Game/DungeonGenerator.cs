// Stand-in for the game's DungeonGenerator component, which places the rooms of a dungeon (the host game is not here).
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class DungeonGenerator : MonoBehaviour
{
    public enum Algorithm { Dungeon, CampGrid, CampRadial }
    public Algorithm m_algorithm;
    public Room.Theme m_themes = Room.Theme.Crypt;
    public int m_maxRooms = 3;
    public List<Room> m_placedRooms = new List<Room>();
    public ZNetView m_nview;
    public int m_generatedSeed;

    public void Awake() { m_nview = GetComponent<ZNetView>(); }

    public void Generate(ZoneSystem.SpawnMode mode) => Generate(m_generatedSeed, mode);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Generate(int seed, ZoneSystem.SpawnMode mode)
    {
        m_generatedSeed = seed;
        m_placedRooms.Clear();
        GenerateRooms(mode);
        Save();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void GenerateRooms(ZoneSystem.SpawnMode mode)
    {
        var rooms = DungeonDB.GetRooms().FindAll(r => r.m_enabled && (r.m_theme & m_themes) != 0);
        // The available rooms are loaded for the whole pass, as the game does.
        foreach (var room in rooms) room.m_prefab.Load();
        Vector3 pos = transform.position; RoomConnection from = null;
        for (int i = 0; i < rooms.Count && i < m_maxRooms; i++)
        {
            var room = PlaceRoom(rooms[i], pos, transform.rotation, from, mode);
            if (room == null) continue;
            // Rooms are lined up 16 units apart along z, and PlaceRoom ignores the connection and
            // spawn mode, unlike the game, which fits each room to a connection.
            pos += new Vector3(0f, 0f, 16f);
            var exits = room.GetConnections(); from = exits.Length > 0 ? exits[exits.Length - 1] : null;
        }
        foreach (var room in rooms) room.m_prefab.Release();
        foreach (var room in m_placedRooms)
            foreach (var random in room.GetComponentsInChildren<RandomSpawn>(true)) random.Randomize(room.transform.position, null, this);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public Room PlaceRoom(DungeonDB.RoomData roomData, Vector3 pos, Quaternion rot, RoomConnection fromConnection, ZoneSystem.SpawnMode mode)
    {
        var prefab = roomData.m_prefab.Asset;
        if (prefab == null) return null;
        var room = Object.Instantiate(prefab, pos, rot, transform).GetComponent<Room>();
        if (room != null) m_placedRooms.Add(room);
        return room;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Save()
    {
        if (m_nview == null || !m_nview.IsValid()) return;
        m_nview.GetZDO().Set("rooms", m_placedRooms.Count);
    }
}
