// Stand-in for the game's Minimap class (the host game is not here).
using System.Collections.Generic;
using UnityEngine;

public class Minimap : MonoBehaviour
{
    public static Minimap instance;
    public float m_pixelSize = 64f;
    public readonly HashSet<Vector2Int> m_explored = new HashSet<Vector2Int>();

    public void Awake() { instance = this; }
    public void OnDestroy() { if (instance == this) instance = null; }

    public bool Explore(Vector3 p, float radius)
    {
        bool changed = false;
        int r = (int)System.Math.Ceiling(radius / m_pixelSize);
        int cx = (int)System.Math.Floor(p.x / m_pixelSize), cz = (int)System.Math.Floor(p.z / m_pixelSize);
        for (int x = cx - r; x <= cx + r; x++)
            for (int z = cz - r; z <= cz + r; z++)
                if (new Vector2(x - cx, z - cz).magnitude <= r && m_explored.Add(new Vector2Int(x, z))) changed = true;
        return changed;
    }
}
