/*
 * What one guarded frame of a feint comes to (FeintRules.Step): nothing running, a hold begun,
 * a hold still running, or a hold just released.
 */
namespace CyriBex.Creatures
{
    public enum FeintStep
    {
        Free,
        Started,
        Holding,
        Released
    }
}
