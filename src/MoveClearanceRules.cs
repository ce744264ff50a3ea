using System;

namespace CyriBex.Creatures
{
    public readonly struct MoveVec
    {
        public readonly float X;
        public readonly float Y;
        public readonly float Z;

        public MoveVec(float x, float y, float z) { X = x; Y = y; Z = z; }
        public float Length { get { return (float)Math.Sqrt(X * X + Y * Y + Z * Z); } }
        public static MoveVec operator +(MoveVec a, MoveVec b) { return new MoveVec(a.X + b.X, a.Y + b.Y, a.Z + b.Z); }
        public static MoveVec operator *(MoveVec a, float s) { return new MoveVec(a.X * s, a.Y * s, a.Z * s); }
    }

    // Splits a requested move into axis-separated legs and sweeps a capsule along each.
    public static class MoveClearanceRules
    {
        public const float Lift = 0.05f;
        public const float Shrink = 0.02f;
        public const float FloorUp = 0.99f;
        public const float FloorDepth = 0.02f;
        public const float MinLeg = 0.001f;
        public const float GroundRise = 1f;

        /// <summary>
        /// Shrinks by Shrink but never by more than half: 0.5 gives 0.48, and 0.02 gives 0.01.
        /// </summary>
        public static float SweptRadius(float radius) { return radius - Math.Min(Shrink, radius * 0.5f); }

        // Upward movement goes first; otherwise the horizontal leg goes first.
        public static void Legs(MoveVec delta, out MoveVec first, out MoveVec second)
        {
            MoveVec horizontal = new MoveVec(delta.X, 0f, delta.Z);
            MoveVec vertical = new MoveVec(0f, delta.Y, 0f);
            if (delta.Y > 0f) { first = vertical; second = horizontal; }
            else { first = horizontal; second = vertical; }
        }

        // A shallow penetration along a near-vertical normal is a floor push, not a block.
        public static bool FloorPush(float up, float depth) { return up >= FloorUp && depth <= FloorDepth; }

        // A Sweep result of 0 means no hit, < 0 an Overlap query failure, and > 0 a blocking hit.
        public static bool PathClear(IMoveSpace space, MoveVec bottom, MoveVec top, float radius, MoveVec delta)
        {
            float swept = SweptRadius(radius);
            // Written negated so NaN also fails.
            if (!(swept > 0f)) return false;
            MoveVec lift = new MoveVec(0f, Lift, 0f);
            bottom += lift;
            top += lift;
            MoveVec first, second;
            Legs(delta, out first, out second);
            // LegClear moves the capsule by ref, so the second leg starts where the first ended.
            return LegClear(space, ref bottom, ref top, swept, first) && LegClear(space, ref bottom, ref top, swept, second);
        }

        private static bool LegClear(IMoveSpace space, ref MoveVec bottom, ref MoveVec top, float radius, MoveVec leg)
        {
            float length = leg.Length;
            // Legs shorter than MinLeg are not swept and count as clear; a NaN length fails.
            if (!(length >= MinLeg)) return !float.IsNaN(length);
            MoveVec dir = leg * (1f / length);
            if (space.Sweep(bottom, top, radius, dir, length, false) != 0) return false;
            // A purely horizontal leg is also swept 0.95 higher, and a hit on either sweep blocks
            // it.
            if (leg.Y == 0f)
            {
                MoveVec rise = new MoveVec(0f, 0.95f, 0f);
                if (space.Sweep(bottom + rise, top + rise, radius, dir, length, true) != 0) return false;
            }
            bottom = bottom + leg;
            top = top + leg;
            return true;
        }

        // The capsule at its target is clear when every overlap is only a floor push.
        public static bool LandingClear(IMoveSpace space, MoveVec delta)
        {
            int hits = space.Overlap(delta);
            // A failed overlap query counts as blocked, and an overlap whose separation can't be
            // read is ignored.
            if (hits < 0) return false;
            for (int i = 0; i < hits; i++)
            {
                float up, depth;
                if (space.Separation(i, out up, out depth) && !FloorPush(up, depth)) return false;
            }
            return true;
        }
    }
}
