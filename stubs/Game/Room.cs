// Stand-in for the game's Room component, one dungeon room (the host game is not here).
using System;
using UnityEngine;

public class Room : MonoBehaviour
{
    [Flags] public enum Theme { None = 0, Crypt = 1, SunkenCrypt = 2, Cave = 4, ForestCrypt = 8, GoblinCamp = 16, MeadowsVillage = 32, MeadowsFarm = 64, DvergerTown = 128, DvergerBoss = 256, ForestCryptHildir = 512, CaveHildir = 1024, PlainsFortHildir = 2048, AshlandRuins = 4096, FortressRuins = 8192 }
    public Theme m_theme = Theme.Crypt;
    public bool m_entrance, m_endCap, m_divider;
    public int m_placeOrder;
    public RoomConnection[] GetConnections() => GetComponentsInChildren<RoomConnection>(true);
}
