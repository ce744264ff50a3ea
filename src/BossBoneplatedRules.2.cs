namespace CyriBex.Creatures
{
    // Damage scaling for the Bone-plated boss aspect: slash and pierce are
    // reduced, blunt is increased. A zero channel stays zero.
    public static class BossBonePlatedRules
    {
        public static void Scale(ref float slash, ref float pierce, ref float blunt)
        {
            // For example, 10 slash becomes 6 and 10 blunt becomes 14.
            slash *= 0.6f;
            pierce *= 0.6f;
            blunt *= 1.4f;
        }
    }
}
