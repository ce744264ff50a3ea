/*
 * Computes the chest mimic's procedural attack pose from the time since the move began, using
 * CofferAttackRules timings and CofferMotionRules ramps. A Lash coils and then releases. A Slam
 * winds up, bows, and then springs back after contact. Outside the attack window the idle pose is
 * returned unchanged.
 */
namespace CyriBex.Creatures.Content
{
    public static class CofferAttackMotion
    {
        public static CofferMotionRules.Pose Pose(
            CofferMotionRules.Pose idle, CofferMoveRules.LidMove move,
            float age, float contact)
        {
            if (age < 0f)
            {
                return idle;
            }
            var timing = CofferAttackRules.Timing(move);
            // Measures time past contact, or past the move's windup when no contact was recorded
            // (negative contact). For example, a Slam at age 1.3 with no contact has since
            // 1.3-1.10=0.2, and release=Ramp(0.2,0,0.52).
            float since = contact >= 0f ? age - contact : age - timing.windup;
            if (since >= timing.gap)
            {
                return idle;
            }
            float release = CofferMotionRules.Ramp(since, 0f, timing.gap);
            if (move == CofferMoveRules.LidMove.Lash)
            {
                float coil = CofferMotionRules.Ramp(
                    age, 0f, timing.windup - CofferAttackRules.LashCoil) * (1f - release);
                return new CofferMotionRules.Pose(idle.Lid + (61f - idle.Lid) * coil,
                    -5f * coil, 0f, 1f + 0.02f * coil, 0.03f * coil,
                    since < 0f ? 0f : 0.37f * (1f - release), 0f, 0f, 0f);
            }
            if (move != CofferMoveRules.LidMove.Slam)
            {
                return idle;
            }
            if (since >= 0f)
            {
                return new CofferMotionRules.Pose(idle.Lid + 14f * (1f - release),
                    -6f * (1f - release), 0f, 0.87f + 0.13f * release, 0f, 0.74f * (1f - release),
                    0f, 0f, 0f);
            }
            // Before contact, a Slam spends its first 0.5 s winding up, which completes within
            // 0.15 s. It then bows over the next 0.12 s.
            if (age <= CofferAttackRules.SlamBrace)
            {
                float windup = CofferMotionRules.Ramp(age, 0f, 0.15f);
                return new CofferMotionRules.Pose(idle.Lid * (1f - windup), 4f * windup,
                    0f, 1f - 0.24f * windup, 0f, windup, 0f, 0f, 0f);
            }
            float bow = CofferMotionRules.Ramp(age - CofferAttackRules.SlamBrace, 0f, 0.12f);
            return new CofferMotionRules.Pose(45f * bow, 9f * bow, 0f,
                0.76f + 0.28f * bow, 0.04f * bow, 1f - 0.64f * bow, 0f, 0f, bow);
        }

        /// <summary>
        /// The coil rises between 0.10 s and 0.43 s (windup 0.73 minus 0.30). It then falls to zero
        /// between 0.73 s and 0.805 s.
        /// </summary>
        public static float LashCoil(float age)
        {
            float anticipation = CofferAttackRules.Timing(
                CofferMoveRules.LidMove.Lash).windup;
            return CofferMotionRules.Ramp(
                age, 0.10f, anticipation - CofferAttackRules.LashCoil) *
                (1f - CofferMotionRules.Ramp(
                    age, anticipation, anticipation + 0.075f));
        }

        public static float LashExtension(
            float sinceSnap, bool confirmed)
        {
            if (sinceSnap < 0f)
            {
                return 0f;
            }
            // The lash reaches out over the first 0.075 s and then recedes. It is fully back by
            // 0.42 s when confirmed and by 0.26 s when not.
            float toward = CofferMotionRules.Ramp(sinceSnap, 0f, 0.075f);
            float recede = CofferMotionRules.Ramp(
                sinceSnap, 0.075f, confirmed ? 0.42f : 0.26f);
            return toward * (1f - recede);
        }

        public static bool Recent(float age, float window)
        {
            return age >= 0f && age <= window;
        }
    }
}
