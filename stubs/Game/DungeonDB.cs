// Stand-in for the game's DungeonDB class, the table of dungeon rooms (the host game is not here).
using System.Collections.Generic;
using UnityEngine;

public class DungeonDB : MonoBehaviour
{
    public class RoomData
    {
        public SoftReferenceableAssets.SoftReference<GameObject> m_prefab;
        public bool m_enabled = true;
        public Room.Theme m_theme;
        public int Hash => m_prefab.m_asset == null ? 0 : m_prefab.m_asset.name.GetStableHashCode();
    }
    public static DungeonDB instance;
    public List<RoomData> m_rooms = new List<RoomData>();
    public void Awake() { instance = this; }
    public static List<RoomData> GetRooms() => instance == null ? new List<RoomData>() : instance.m_rooms;
}
