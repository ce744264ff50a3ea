// Stand-in for the game's RandomSpawn component, an object kept or removed by chance in generated places (the host game is not here).
using System.Runtime.CompilerServices;
using UnityEngine;

public class RandomSpawn : MonoBehaviour
{
    public float m_chanceToSpawn = 50f;
    public GameObject m_OffObject;
    public DungeonGenerator m_dungeonGenerator;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Randomize(Vector3 pos, Location loc = null, DungeonGenerator dg = null)
    {
        bool spawn = Random.Range(0f, 100f) <= m_chanceToSpawn;
        gameObject.SetActive(spawn);
        if (m_OffObject != null) m_OffObject.SetActive(!spawn);
    }
    public void Reset() => gameObject.SetActive(true);
}
