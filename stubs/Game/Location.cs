// Stand-in for the game's Location component, a placed zone location (the host game is not here).
using System.Collections.Generic;
using UnityEngine;

public class Location : MonoBehaviour
{
    static readonly List<Location> s_allLocations = new List<Location>();
    public float m_exteriorRadius = 20f;
    public bool m_hasInterior;
    public DungeonGenerator m_generator;

    public void Awake() => s_allLocations.Add(this);
    public void OnDestroy() => s_allLocations.Remove(this);

    // The location whose exterior radius holds the point on the ground plane, or null.
    public static Location GetLocation(Vector3 point)
    {
        foreach (var location in s_allLocations)
        {
            Vector3 d = location.transform.position - point;
            if (d.x * d.x + d.z * d.z <= location.m_exteriorRadius * location.m_exteriorRadius) return location;
        }
        return null;
    }
}
