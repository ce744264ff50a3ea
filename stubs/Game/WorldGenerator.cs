// Stand-in for the game's WorldGenerator class; the host sets the biome and the ground height of the small world (the host game is not here).
using UnityEngine;

public class WorldGenerator
{
    public static WorldGenerator instance = new WorldGenerator();
    public Heightmap.Biome m_biome = Heightmap.Biome.Meadows;
    public float m_height = 35f;
    public float GetHeight(Vector3 point) => m_height;
    public Heightmap.Biome GetBiome(Vector3 point) => m_biome;
    public Heightmap.Biome GetBiome(float wx, float wy, float oceanLevel = 0.02f, bool waterAlwaysOcean = false) => m_biome;
}
