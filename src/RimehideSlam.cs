/*
 * The verdicts of RimehideMoveRules on the Rimehide slam: whether an attack runs as it is, is
 * refused, or first shows its warning ring; and whether a pending slam waits, starts or cancels.
 */
namespace CyriBex.Creatures
{
    public enum RimehideSlamChoice
    {
        Native,
        Refuse,
        Warn
    }

    public enum RimehideSlamStep
    {
        Wait,
        Start,
        Cancel
    }
}
