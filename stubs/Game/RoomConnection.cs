// Stand-in for the game's RoomConnection component, a doorway of a dungeon room (the host game is not here).
using UnityEngine;

public class RoomConnection : MonoBehaviour
{
    public string m_type = "";
    public bool m_entrance;
}
