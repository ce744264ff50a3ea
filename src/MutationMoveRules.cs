using System;

namespace CyriBex.Creatures
{
    /// <summary>Pure rules for mutation-driven movement.</summary>
    public static class MutationMoveRules
    {
        /// <summary>A target this far above or below the ground is someone else's level.</summary>
        public const float GroundBand = 3f;

        /// <summary>A mover stops this far short of its target.</summary>
        public const float LungeGap = 1.5f;
        /// <summary>A move this short is not worth it.</summary>
        public const float MinStep = 0.5f;

        /// <summary>How long a mover waits after the game refuses, before it may try again.</summary>
        public const float RetrySeconds = 2f;

        /// <summary>No path search has ever been made, so the first reuse check must miss.</summary>
        public const float PathForgotten = float.NegativeInfinity;

        /// <summary>A quick re-target, below this age, always reuses the path.</summary>
        public const float PathHeldAlways = 1f;
        /// <summary>A target that has not moved may have its path reused for this long.</summary>
        public const float PathHeldStill = 5f;

        /// <summary>Fixed move-slot indices.</summary>
        public const int KindBlink = 0;
        public const int KindLunge = 1;
        public const int KindShadowstep = 2;
        public const int KindTumbler = 3;
        public const int KindBurrower = 4;
        /// <summary>
        /// One past the last kind index. NeverRefused sizes its array by this, so a new kind must
        /// raise it.
        /// </summary>
        public const int Kinds = 5;

        /// <summary>True when the current path should be reused instead of searching again.</summary>
        public static bool PathReused(float now, float lastSearch, float targetMoved)
        {
            // With lastSearch at PathForgotten the age is positive infinity, so both tests fail
            // and a search is made.
            float age = now - lastSearch;
            // && binds before ||. At age 0.5 the path is reused. At age 3 it is reused only if the
            // target moved under 1 unit, so 0.4 reuses and 2 searches again.
            return age < PathHeldAlways || targetMoved < 1f && age < PathHeldStill;
        }

        /// <summary>True when a found piece of ground belongs to the same level as the target.</summary>
        public static bool GroundInBand(float height, float aimY)
        {
            // Inclusive: a difference of exactly 3 still counts as the same level.
            return System.Math.Abs(height - aimY) <= GroundBand;
        }

        /// <summary>True when the liquid is deep enough to stand in, so the ground is not a place to land.</summary>
        public static bool Submerged(float liquidLevel, float groundHeight, float swimDepth)
        {
            // A negative swim depth is clamped to 0. With ground at 10 and swimDepth 1.2, liquid
            // at 11 is not submerged, but liquid at 11.5 is.
            return liquidLevel > groundHeight + Math.Max(0f, swimDepth);
        }

        /// <summary>The height a flier travels at: its own if that is clear of the ground, else just above it.</summary>
        public static float FlyerHeight(float groundHeight, float y)
        {
            // With ground at 5, a flier at y 6 goes to 7, and one at y 9 stays at 9.
            return Math.Max(y, groundHeight + 2f);
        }

        /// <summary>May a mover land here? Needs dry ground and its own level.</summary>
        public static bool MayLand(bool haveGround, float groundHeight, float aimY, float liquidLevel, float swimDepth)
        {
            return haveGround
                && GroundInBand(groundHeight, aimY)
                && !Submerged(liquidLevel, groundHeight, swimDepth);
        }

        /// <summary>May a mover move at all? Only the owner, alive, not already at the target, with a clear line.</summary>
        public static bool MayMove(bool owner, bool alive, float squaredDistance, bool lineBlocked)
        {
            // 0.25 squared means a distance of 0.5, the same as MinStep.
            return owner && alive && squaredDistance >= 0.25f && !lineBlocked;
        }

        /// <summary>A capsule's world radius, and the straight part between its two hemispheres.</summary>
        /// <param name="axisScale">Scale along the capsule's own axis.</param>
        /// <param name="sideScaleA">One side scale; the larger of the two sets the real radius.</param>
        /// <param name="sideScaleB">The other side scale.</param>
        public static void CapsuleSize(float height, float radius, float axisScale, float sideScaleA, float sideScaleB,
            out float worldRadius, out float halfSegment)
        {
            // Absolute values let mirrored, negative scales give a positive size.
            worldRadius = radius * Math.Max(Math.Abs(sideScaleA), Math.Abs(sideScaleB));
            // The segment is clamped at 0 when the radius covers the height. Height 2, axis scale
            // 1 and radius 1.5 give 1 - 1.5, so 0.
            halfSegment = Math.Max(0f, height * Math.Abs(axisScale) * 0.5f - worldRadius);
        }

        /// <summary>Moves an owned body when permitted, verifying the sweep before and clearance where it lands after.</summary>
        public static bool TryMoveBody(bool owner, bool alive, float squaredDistance,
            Func<bool> sweepClear, Func<bool> landingClear, Action move)
        {
            // Line blocking is left to sweepClear here. Short-circuiting means landingClear runs
            // only after a clear sweep, and move only after both pass.
            if (!MayMove(owner, alive, squaredDistance, false)
                || !sweepClear() || !landingClear())
            {
                return false;
            }

            move();
            return true;
        }

        /// <summary>How far a lunge actually goes: as far as asked, never inside the lunge gap, never less than a useful step.</summary>
        /// <returns>0 when the target is too close to be worth it.</returns>
        public static float LungeDistance(float gap, float reach)
        {
            // A gap of 4 with reach 5 gives min(5, 2.5) = 2.5. A gap of 1.8 gives 0.3, under
            // MinStep, so 0. A gap under 1.5 goes negative and also gives 0.
            float step = Math.Min(reach, gap - LungeGap);
            return step >= MinStep ? step : 0f;
        }

        /// <summary>The spot <paramref name="distance"/> behind a target, on the far side from the runner. Ignores height.</summary>
        /// <returns>False when they are on top of each other, so there is no direction to take.</returns>
        public static bool Behind(float toTargetX, float toTargetZ, float distance, out float x, out float z)
        {
            x = z = 0f;
            // The result is an offset along the runner-to-target direction, scaled to distance,
            // not a world position.
            float len = (float)Math.Sqrt(toTargetX * toTargetX + toTargetZ * toTargetZ);
            // Below 0.01 the direction is too short to normalise without a near-zero divide.
            if (len < 0.01f || distance <= 0f)
            {
                return false;
            }

            x = toTargetX / len * distance;
            z = toTargetZ / len * distance;
            return true;
        }

        /// <summary>May a mover try again, given when the game last refused it?</summary>
        public static bool MayRetry(float now, float refusedAt)
        {
            // A check at the very time of the refusal passes. After that the mover waits
            // RetrySeconds. With refusedAt at negative infinity, now is always at or past it.
            return now == refusedAt || now >= refusedAt + RetrySeconds;
        }

        /// <summary>One "never refused" time per move kind.</summary>
        public static float[] NeverRefused()
        {
            var times = new float[Kinds];
            for (int i = 0; i < times.Length; i++)
            {
                // Negative infinity makes MayRetry true for a kind that was never refused.
                times[i] = PathForgotten;
            }

            return times;
        }

        /// <summary>When a mover may act next, given the time it actually used.</summary>
        public static float NextAfter(bool moved, float now, float cooldown, float previous)
        {
            // A failed attempt keeps the earlier time, so the cooldown starts only from a real
            // move.
            return moved ? now + cooldown : previous;
        }
    }
}
