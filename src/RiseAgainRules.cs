/*
 * Decides when the Rise Again mutation is spent and holds a recovering creature's health at a
 * floor of 1.
 */
namespace CyriBex.Creatures
{
    // When Rise Again is spent, and the health floor a recovering creature is held at.
    public static class RiseAgainRules
    {
        public const float Floor=1f;

        public static bool Spends(float currentHealth,float nextHealth,bool hasMutation,bool alreadyRisen,bool recovering)
        {
            // Spent at most once: a creature without the mutation, already risen or recovering
            // never spends it.
            if (!hasMutation || alreadyRisen || recovering) return false;
            if(float.IsNaN(currentHealth) || float.IsNaN(nextHealth)) return false;
            // Only a lethal step from living health counts: 5 to -2 spends, 0 to -2 does not.
            return currentHealth>0f && nextHealth<=0f;
        }

        public static float Held(float currentHealth,float nextHealth,bool recovering)
        {
            if (!recovering || float.IsNaN(currentHealth) || float.IsNaN(nextHealth) || currentHealth<=0f) return nextHealth;
            // While recovering, a drop from 10 to 0.3 or to -4 is held at 1; NaN health or a
            // creature already at 0 passes through unchanged.
            return nextHealth<Floor ? Floor : nextHealth;
        }
    }
}
