/*
 * Holds the constants and pure checks for the mimic's three lid moves. Timing gives each move's
 * windup, its gap after contact and its gap between hostile uses. RecoveryGate and MoveGate turn
 * those into millisecond deadlines that Ready compares against. Damage varies with the dungeon
 * kind and is meant to be scaled by StarFactor, and Tag and DecodeTag map moves to network shorts
 * and back.
 */
using System;
using UnityEngine;

namespace CyriBex.Creatures.Content
{
    // Pure combat policy: timing, geometry and validation for three distinct
    // lid moves. Presentation and ZDO effects stay in host code.
    public static class CofferAttackRules
    {
        public const string DungeonKey = "MW_CofferSpawnDungeon";
        public const float MoveGap = 0.65f;
        public const float PullLimit = 0.8f;
        public const float PullClearance = 0.12f;
        public const float SlamPushLimit = 1f;
        public const float BiteRecoil = 0.25f;
        public const float RecoilFree = 1.5f;
        public const float LashReach = 2.7f;
        public const float LashAngle = 22f;
        public const float LashCoil = 0.30f;
        public const float SlamBrace = 0.50f;
        public const float SlamFlight = 0.60f;
        public const float SlamTravel = 2.5f;
        public const float SlamRadius = 1.7f;
        public const float VerticalOverlap = 0.7f;
        public const int Burial = 1;
        public const int Sunken = 2;
        // Reject unknown values instead of collapsing them into any defined move.
        private const short BiteTag = -14101;
        private const short LashTag = -14102;
        private const short SlamTag = -14103;

        /// <summary>
        /// Bite reuses SlamFlight (0.60 s) as its windup and MoveGap (0.65 s) as its gap. Unknown
        /// moves get all zeros.
        /// </summary>
        public static (float windup, float gap, float hostileGap) Timing(
            CofferMoveRules.LidMove move)
        {
            switch (move)
            {
                case CofferMoveRules.LidMove.Bite:
                    return (SlamFlight, MoveGap, 2.40f);
                case CofferMoveRules.LidMove.Lash:
                    return (0.73f, 0.76f, 7.00f);
                case CofferMoveRules.LidMove.Slam:
                    return (1.10f, 0.52f, 9.00f);
                default:
                    return (0f, 0f, 0f);
            }
        }

        public static float Damage(
            CofferMoveRules.LidMove move, int dungeon)
        {
            // Only the Sunken kind raises damage. Burial and any other value use the lower
            // figures.
            bool sunken = dungeon == Sunken;
            switch (move)
            {
                case CofferMoveRules.LidMove.Bite:
                    return sunken ? 24f : 18f;
                case CofferMoveRules.LidMove.Lash:
                    return sunken ? 14f : 10f;
                case CofferMoveRules.LidMove.Slam:
                    return sunken ? 23f : 17f;
                default:
                    return 0f;
            }
        }

        public static float StarFactor(int level)
        {
            // Levels 1 and below give 1. Each further level adds half, so level 3 gives 2.0.
            return 1f + 0.5f * Math.Max(0, level - 1);
        }

        public static int Dungeon(
            int stamped, string location, bool swamp)
        {
            // A valid stamped value wins. Otherwise the kind is derived again from the location
            // through HeadsmanInSwamp.
            if (stamped == Burial || stamped == Sunken)
            {
                return stamped;
            }
            if (!NewCreatureRules.HeadsmanInSwamp(location, swamp))
            {
                return Burial;
            }
            return Sunken;
        }

        public static short Tag(CofferMoveRules.LidMove move)
        {
            switch (move)
            {
                case CofferMoveRules.LidMove.Bite: return BiteTag;
                case CofferMoveRules.LidMove.Lash: return LashTag;
                case CofferMoveRules.LidMove.Slam: return SlamTag;
                // Unknown moves give 0. That matches none of the tags, so DecodeTag maps it back
                // to None.
                default: return 0;
            }
        }

        public static CofferMoveRules.LidMove DecodeTag(short value)
        {
            if (value == BiteTag) return CofferMoveRules.LidMove.Bite;
            if (value == LashTag) return CofferMoveRules.LidMove.Lash;
            if (value == SlamTag) return CofferMoveRules.LidMove.Slam;
            return CofferMoveRules.LidMove.None;
        }

        public static bool Special(CofferMoveRules.LidMove move)
        {
            return move == CofferMoveRules.LidMove.Lash ||
                move == CofferMoveRules.LidMove.Slam;
        }

        public static bool Eligible(bool moves, bool awake, bool owner,
            bool alive, bool boss, bool tamed)
        {
            // Alive is inverted because BiteEligible takes a dead flag. Bosses and creatures that
            // are not awake never qualify.
            return CofferMoveRules.BiteEligible(moves, owner, tamed, !alive) &&
                awake && !boss;
        }

        public static bool Target(bool hostile, bool alive, bool boss, bool tame)
        {
            return hostile && alive && !boss && !tame;
        }

        public static bool Ready(
            long now, long globalDeadline, long moveDeadline, bool busy)
        {
            // Both deadlines count as reached at exactly now.
            return !busy && now >= globalDeadline && now >= moveDeadline;
        }

        public static long RecoveryGate(
            CofferMoveRules.LidMove move, long contact)
        {
            // For example, a Lash with contact at 10000 ms is gated until
            // 10000+round((0.76+0.65)*1000)=11410 ms.
            return contact + Milliseconds(Timing(move).gap + MoveGap);
        }

        public static long MoveGate(
            CofferMoveRules.LidMove move, long commit)
        {
            // For example, a Slam committed at 5000 ms cannot be used again before 14000 ms.
            return commit + Milliseconds(Timing(move).hostileGap);
        }

        public static long Milliseconds(float seconds)
        {
            // Math.Round's default rounds exact .5 midpoints to the nearest even number.
            return (long)Math.Round(seconds * 1000.0);
        }

        public static bool SameOwner(
            int revision, int armedRevision,
            int current, int armed)
        {
            return revision == armedRevision && current == armed;
        }

        public static bool Contacts(float vertical, float horizontal,
            float reach, float direction, float halfAngle, bool wall)
        {
            // halfAngle is in degrees, and direction must be at least its cosine. For LashAngle 22
            // that is about 0.927. A horizontal offset behind the source (negative) never counts.
            return !wall && Math.Abs(vertical) <= VerticalOverlap &&
                horizontal >= 0f && horizontal <= reach &&
                direction >= Math.Cos(halfAngle * Math.PI / 180.0);
        }

        // Slide a sphere of victim radius away from a cylinder of source
        // radius.
        public static float PullDistance(
            float centerDistance, float sourceRadius, float victimRadius)
        {
            // For example, centre distance 3 with radii 1 and 0.5 leaves 1.38, which is capped at
            // PullLimit 0.8. Overlapping bodies give 0.
            return Math.Min(PullLimit, Math.Max(
                0f, centerDistance - sourceRadius - victimRadius -
                    PullClearance));
        }

        public static bool Floor(
            float from, float sample, float normal, float maxStep)
        {
            // The surface counts as floor only if its normal value is at least 0.68 and the height
            // change is within maxStep.
            return normal >= 0.68f && Math.Abs(sample - from) <= maxStep;
        }

        public static bool AcceptSender(long sender, long owner,
            short sequence, int observedSequence)
        {
            // The 16-bit difference wraps, so a sequence equal to the observed one or up to 2
            // ahead passes, even across wraparound. A sequence one behind gives 65535 and is
            // rejected. Sender 0 is always refused.
            return sender != 0L && sender == owner &&
                unchecked((ushort)(sequence - observedSequence)) <= 2;
        }

        public static bool FollowThrough(
            bool landed, bool blocked, bool dodge,
            bool live, bool allowedTarget)
        {
            return landed && !blocked && !dodge && live && allowedTarget;
        }

        public static bool RecoilAllowed(
            float now, float recoilUntil, bool nativeStagger)
        {
            // Recoil is allowed only 1.5 s after recoilUntil, and never during a native stagger.
            return !nativeStagger && now >= recoilUntil + RecoilFree;
        }
    }
}
