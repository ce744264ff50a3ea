/*
 * The move slots Elites.MoveBody is called with where the caller names the movement rather than
 * the slot: a shadowstep moves the elite, and the sidestep of a shadowstep victim uses the
 * tumbler's slot.
 */
namespace CyriBex.Creatures
{
    internal static class MovementContext
    {
        public const int Shadowstep = MutationMoveRules.KindShadowstep;
        public const int ShadowstepPlayer = MutationMoveRules.KindTumbler;
    }
}
