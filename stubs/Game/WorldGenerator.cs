// Stand-in for the game's WorldGenerator class; the host sets the biome of the small world (the host game is not here).
using UnityEngine;

public class WorldGenerator
{
    public static WorldGenerator instance = new WorldGenerator();
    public Heightmap.Biome m_biome = Heightmap.Biome.Meadows;
    public Heightmap.Biome GetBiome(Vector3 point) => m_biome;
    public Heightmap.Biome GetBiome(float wx, float wy, float oceanLevel = 0.02f, bool waterAlwaysOcean = false) => m_biome;
}
