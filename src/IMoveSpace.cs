/*
 * The physics queries MoveClearanceRules asks of a moving creature: capsule sweeps that count
 * obstacles (-1 when the count is unknown), an overlap at an offset, and the vertical push-out
 * of each collider the last overlap found.
 */
namespace CyriBex.Creatures
{
    public interface IMoveSpace
    {
        int Sweep(MoveVec bottom, MoveVec top, float radius, MoveVec direction, float distance, bool ground);
        int Overlap(MoveVec offset);
        bool Separation(int index, out float up, out float depth);
    }
}
