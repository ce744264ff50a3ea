// Stand-in for the game's Heightmap class: the biome enums and the biome lookup (the host game is not here).
using System;
using UnityEngine;

public class Heightmap : MonoBehaviour
{
    [Flags] public enum Biome { None = 0, Meadows = 1, Swamp = 2, Mountain = 4, BlackForest = 8, Plains = 16, AshLands = 32, DeepNorth = 64, Ocean = 256, Mistlands = 512, All = 895 }
    [Flags] public enum BiomeArea { Edge = 1, Median = 2, Everything = 3 }
    public static Biome FindBiome(Vector3 point) => WorldGenerator.instance == null ? Biome.Meadows : WorldGenerator.instance.GetBiome(point);
}
