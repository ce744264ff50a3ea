// Stand-in for the game's ShieldGenerator class (the host game is not here).
using System.Collections.Generic;
using UnityEngine;

public class ShieldGenerator : MonoBehaviour
{
    public static readonly List<ShieldGenerator> m_instances = new List<ShieldGenerator>();
    public float m_radius = 10f;

    public void Awake() { m_instances.Add(this); }
    public void OnDestroy() { m_instances.Remove(this); }

    public static bool IsInsideShield(Vector3 point)
    {
        foreach (ShieldGenerator shield in m_instances)
            if (Vector3.Distance(shield.transform.position, point) < shield.m_radius) return true;
        return false;
    }
}
