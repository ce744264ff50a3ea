// Stand-in for the game's EffectArea component, an area such as a player base (the host game is not here).
using System;
using System.Collections.Generic;
using UnityEngine;

public class EffectArea : MonoBehaviour
{
    [Flags] public enum Type { None = 0, Heat = 1, Fire = 2, PlayerBase = 4, Burning = 8, Teleport = 16, NoMonsters = 32, WarmCozyArea = 64, PrivateProperty = 128 }
    public static readonly List<EffectArea> s_allAreas = new List<EffectArea>();
    public Type m_type;
    public float m_radius = 10f;
    public void Awake() => s_allAreas.Add(this);
    public void OnDestroy() => s_allAreas.Remove(this);
    public static EffectArea IsPointInsideArea(Vector3 p, Type type, float radius = 0f)
    {
        foreach (var area in s_allAreas)
            if ((area.m_type & type) != 0 && Vector3.Distance(area.transform.position, p) < area.m_radius + radius) return area;
        return null;
    }
}
