// Stand-in for the game's Floating component; the water level of the small world (the host game is not here).
using UnityEngine;

public class Floating : MonoBehaviour
{
    public static float s_waterLevel = 30f;
    public static float GetLiquidLevel(Vector3 p, float waveFactor = 1f, LiquidType type = LiquidType.All) => s_waterLevel;
}
