/*
 * How a mutation works on a tamed creature (MutationTargetRules.Mode): on itself, through its own
 * hits, only against hostile targets, or not at all.
 */
namespace CyriBex.Creatures
{
    public enum TamedMode
    {
        Self,
        OnHit,
        Guarded,
        Dormant
    }
}
