/*
 * The Mending aspect's state as BossMendingRules.Step advances it and BossAspects keeps it on the
 * boss's ZDO: heals used, whether the current use is spent, the heal window's end, the last healed
 * moment and the start of a quiet stretch, in seconds.
 */
namespace CyriBex.Creatures
{
    public struct BossMendingState
    {
        public int Uses;
        public bool Spent;
        public double Until;
        public double Last;
        public double QuietSince;
    }
}
