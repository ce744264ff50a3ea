/*
 * Turns an angle into a smoothstepped open fraction and a pose offset that shrinks to zero as the
 * fraction reaches 1.
 */
namespace CyriBex.Creatures.Content;

public static class CofferMouthRules
{
    public static float OpenAmount(float angle)
    {
        if (!(angle > 0f)) return 0f;
        var linear = angle >= 20f ? 1f : angle / 20f;
        return linear * linear * (3f - 2f * linear);
    }

    public static (float X, float Y, float Z) Pose(float open)
    {
        var close = 1f - open;
        return (-0.185f * close, -0.145f * close, -0.205f * close);
    }
}
