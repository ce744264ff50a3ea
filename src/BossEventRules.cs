/*
 * Accepts an owner's event only when its stamp is newer than the previous one, no later than now
 * plus skew, and at most window old.
 */
namespace CyriBex.Creatures
{
    public static class BossEventRules
    {
        public static bool Accept(long sender, long owner, long stamp, long previous, long now, long window, long skew = 0) =>
            sender != 0 && sender == owner && stamp > previous && stamp > 0 && stamp <= now + skew && now - stamp <= window;
    }
}
