/*
 * Decides when a creature's signature move may be shown, aimed, committed and consumed, and lays
 * out the ground ring that marks where it lands. A frame's phase is worked out from time by
 * Advance, using its Start and Due, where Due must sit exactly Lead seconds after Start; the other
 * timing checks read the same Start, AimWindow, Due and EventGrace marks. TryRing takes a floor
 * probe and a line-block test from the caller and samples 32 spokes around the centre under one
 * CreatureRingLimits preset. It returns a height and a reach fraction for each spoke, which
 * RingEdges turns into visible rim segments.
 */
using System;

namespace CyriBex.Creatures.Content
{
    public static class CreatureSignatureRules
    {
        /// <summary>
        /// Seconds after Start during which aim may still change; CanTrack and Advance both use it
        /// as the boundary between Tracking and Committed.
        /// </summary>
        public const double AimWindow = 0.25;
        /// <summary>
        /// Seconds past Due during which a committed frame can still be consumed before Advance
        /// cancels it.
        /// </summary>
        public const double EventGrace = 0.5;
        /// <summary>
        /// Spokes per ring; RingOffset spaces them 360/32 = 11.25 degrees apart, and every ring
        /// array has this length.
        /// </summary>
        public const int RingSegments = 32;
        public const float RingWidth = 0.055f;
        public const float FloorLift = 0.06f;
        public const float TerrainSlope = 0.7f;
        public const float TerrainSlack = 0.1f;
        public const float TerrainLift = 0.5f;
        /// <summary>
        /// Flat leaves Follow false, so TryRing probes each spoke tip once from the original height
        /// instead of walking the spoke.
        /// </summary>
        public static readonly CreatureRingLimits Flat = new CreatureRingLimits { Lift = FloorLift };
        public static readonly CreatureRingLimits Terrain = new CreatureRingLimits {
            Follow = true, Slope = TerrainSlope, Slack = TerrainSlack, Lift = TerrainLift };
        /// <summary>
        /// UnevenSlope, UnevenSlack, UnevenLift and ClipSteps are declared further down, but as
        /// compile-time constants they already hold their values here; a static readonly field
        /// would still read 0 at this point.
        /// </summary>
        public static readonly CreatureRingLimits Uneven = new CreatureRingLimits {
            Follow = true, Slope = UnevenSlope, Slack = UnevenSlack, Lift = UnevenLift };
        /// <summary>
        /// Thrown is the only preset with Clip, which lets a spoke stop short at an obstacle
        /// instead of failing the whole ring, and it walks four steps per spoke rather than the
        /// default three.
        /// </summary>
        public static readonly CreatureRingLimits Thrown = new CreatureRingLimits {
            Follow = true, Clip = true, Steps = ClipSteps, Slope = UnevenSlope, Slack = UnevenSlack,
            Lift = UnevenLift };
        public const float FlatProbeUp = 0.35f;
        public const float FlatReach = 0.5f;
        public const float UnevenSlope = 0.45f;
        public const float UnevenSlack = 0.1f;
        public const float UnevenLift = 0.3f;
        public const int SpokeSteps = 3;
        public const int ClipSteps = 4;
        public const int ClipMinSpokes = 8;

        /// <summary>
        /// Each of the three prefabs owns exactly one move; any other pairing, including a null
        /// prefab, is refused.
        /// </summary>
        public static bool Allows(string prefab, CreatureSignatureMove move)
        {
            return prefab == "MW_CryptHeadsman" && move == CreatureSignatureMove.HeadsmanAxe ||
                prefab == "MW_RimehideJotun" && move == CreatureSignatureMove.JotunSlam ||
                prefab == "MW_AbyssalTendriler" &&
                move == CreatureSignatureMove.TendrilerSweep;
        }

        public static bool HasSignature(string prefab)
        {
            return Allows(prefab, CreatureSignatureMove.HeadsmanAxe) ||
                Allows(prefab, CreatureSignatureMove.JotunSlam) ||
                Allows(prefab, CreatureSignatureMove.TendrilerSweep);
        }

        /// <summary>
        /// Seconds from Start to Due for each move; Valid rejects frames with any other spacing,
        /// and an unknown move gets 0.
        /// </summary>
        public static double Lead(CreatureSignatureMove move)
        {
            return move == CreatureSignatureMove.TendrilerSweep ? 0.95 :
                move == CreatureSignatureMove.JotunSlam ? 1.35 :
                move == CreatureSignatureMove.HeadsmanAxe ? 1.0 : 0.0;
        }

        /// <summary>
        /// TendrilerSweep and unknown moves get radius 0, which TryRing refuses.
        /// </summary>
        public static float Radius(CreatureSignatureMove move)
        {
            return move == CreatureSignatureMove.JotunSlam ? 3f :
                move == CreatureSignatureMove.HeadsmanAxe ? 2.2f : 0f;
        }

        /// <summary>
        /// Float arguments widen to double, so the float checks in the ring code use this too.
        /// </summary>
        public static bool Finite(double value) { return !double.IsNaN(value) && !double.IsInfinity(value); }

        /// <summary>
        /// Requires a unit horizontal direction: the squared length must lie within 0.01 of 1, so
        /// (0.6, 0.8) passes while (0.7, 0.7), at 0.98, fails.
        /// </summary>
        public static bool ValidAim(CreatureSignatureFrame frame)
        {
            return Finite(frame.X) && Finite(frame.Y) && Finite(frame.Z) &&
                Finite(frame.DirectionX) && Finite(frame.DirectionZ) &&
                Math.Abs(
                    frame.DirectionX * frame.DirectionX +
                    frame.DirectionZ * frame.DirectionZ - 1f) < 0.01f;
        }

        /// <summary>
        /// Example: a JotunSlam frame with Start 10 must carry Due 11.35 within 0.0001. The phase
        /// bounds are compared by enum order, so they admit Tracking, Cancelled and any phase
        /// declared between them.
        /// </summary>
        public static bool Valid(string prefab, CreatureSignatureFrame frame)
        {
            return Allows(prefab, frame.Move) && frame.Sequence > 0 && frame.Owner != 0 && ValidAim(frame) &&
                Finite(frame.Start) && Finite(frame.Due) && frame.Start > 0 &&
                Math.Abs(frame.Due - frame.Start - Lead(frame.Move)) < 0.0001 &&
                frame.Phase >= CreatureSignaturePhase.Tracking && frame.Phase <= CreatureSignaturePhase.Cancelled;
        }

        public static bool Pending(CreatureSignatureFrame frame)
        {
            return frame.Phase == CreatureSignaturePhase.Tracking || frame.Phase == CreatureSignaturePhase.Committed;
        }

        /// <summary>
        /// Aim may follow the target only in the first AimWindow seconds, with the end excluded, so
        /// a frame with Start 10 tracks until just before 10.25.
        /// </summary>
        public static bool CanTrack(CreatureSignatureFrame frame, double now)
        {
            return frame.Phase == CreatureSignaturePhase.Tracking &&
                Finite(now) && now >= frame.Start && now < frame.Start + AimWindow;
        }

        /// <summary>
        /// The phase is recomputed from time rather than from stored transitions. With Start 10 and
        /// Due 11.35, now 10.1 gives Tracking, 10.3 gives Committed and 11.9 (past 11.85) gives
        /// Cancelled. Finished frames keep their phase, while an ineligible caller or a clock
        /// before Start cancels at once.
        /// </summary>
        public static CreatureSignaturePhase Advance(CreatureSignatureFrame frame, double now, bool eligible)
        {
            if (!Pending(frame)) return frame.Phase;
            if (!eligible || !Finite(now) || now < frame.Start || now > frame.Due + EventGrace)
                return CreatureSignaturePhase.Cancelled;
            return now < frame.Start + AimWindow ? CreatureSignaturePhase.Tracking : CreatureSignaturePhase.Committed;
        }

        /// <summary>
        /// Consuming needs the committed frame to match both the local sequence and the current
        /// owner, inside [Due, Due + EventGrace]; a local sequence of 0 never consumes.
        /// </summary>
        public static bool CanConsume(CreatureSignatureFrame frame, long localSequence, long currentOwner, double now,
            bool eligible)
        {
            return eligible && localSequence > 0 && frame.Sequence == localSequence && frame.Owner == currentOwner &&
                frame.Phase == CreatureSignaturePhase.Committed && Finite(now) &&
                now >= frame.Due && now <= frame.Due + EventGrace;
        }

        /// <summary>
        /// The marker shows from Start up to but not including Due, so it is already hidden at the
        /// first moment CanConsume can succeed.
        /// </summary>
        public static bool Visible(CreatureSignatureFrame frame, long currentOwner, double now)
        {
            return Pending(frame) && frame.Owner == currentOwner &&
                Finite(now) && now >= frame.Start && now < frame.Due;
        }

        /// <summary>
        /// Accepts ground within half a metre of the reference height whose normal has an upward
        /// component of at least 0.65.
        /// </summary>
        public static bool Floor(float heightDelta, float normalY)
        {
            return Finite(heightDelta) && Finite(normalY) && Math.Abs(heightDelta) <= 0.5f && normalY >= 0.65f;
        }

        /// <summary>
        /// Moves without their own preset, including TendrilerSweep, fall back to Flat.
        /// </summary>
        public static CreatureRingLimits Limits(CreatureSignatureMove move)
        {
            return move == CreatureSignatureMove.JotunSlam ? Terrain :
                move == CreatureSignatureMove.HeadsmanAxe ? Thrown : Flat;
        }

        public static float Rise(float run)
        {
            return Rise(run, Terrain);
        }

        /// <summary>
        /// Height change allowed over a horizontal run; under Terrain a 1 m step may rise 1 * 0.7 +
        /// 0.1 = 0.8. Invalid or non-positive input yields 0, which TryRing treats as unusable
        /// limits.
        /// </summary>
        public static float Rise(float run, CreatureRingLimits limits)
        {
            return Finite(run) && run > 0f && Finite(limits.Slope) && Finite(limits.Slack) &&
                limits.Slope >= 0f && limits.Slack >= 0f ? run * limits.Slope + limits.Slack : 0f;
        }

        /// <summary>
        /// Spoke 0 points along +x and the angle grows toward +z; index 8 of 32 is at 90 degrees,
        /// giving (0, radius).
        /// </summary>
        public static void RingOffset(int index, float radius, out float x, out float z)
        {
            double angle = index * Math.PI * 2.0 / RingSegments;
            x = (float)(Math.Cos(angle) * radius);
            z = (float)(Math.Sin(angle) * radius);
        }

        public static bool TryRing(bool terrain, float x, float y, float z, float radius,
            Func<float, float, float, float, float, CreatureSignatureFloor> probe,
            Func<float, float, float, float, float, float, bool> blocked,
            out float centerY, out float[] ringY)
        {
            return TryRing(terrain ? Terrain : Flat, x, y, z, radius, probe, blocked, out centerY, out ringY);
        }

        public static bool TryRing(CreatureRingLimits limits, float x, float y, float z, float radius,
            Func<float, float, float, float, float, CreatureSignatureFloor> probe,
            Func<float, float, float, float, float, float, bool> blocked,
            out float centerY, out float[] ringY)
        {
            float[] ignored;
            return TryRing(limits, x, y, z, radius, probe, blocked, out centerY, out ringY, out ignored);
        }

        public static bool TryRing(CreatureRingLimits limits, float x, float y, float z, float radius,
            Func<float, float, float, float, float, CreatureSignatureFloor> probe,
            Func<float, float, float, float, float, float, bool> blocked,
            out float centerY, out float[] ringY, out float[] ringReach)
        {
            // The outputs are set first, so any early false leaves centerY at the caller's height
            // and both arrays null.
            centerY = y;
            ringY = null;
            ringReach = null;
            bool follow = limits.Follow;
            bool clip = follow && limits.Clip;
            // Presets that leave Steps at 0 walk SpokeSteps (3) steps per spoke.
            int steps = limits.Steps > 0 ? limits.Steps : SpokeSteps;
            // A following preset must allow some rise, because every step and rim check is
            // measured against Rise.
            if (!Finite(limits.Lift) || limits.Lift < 0f || follow && Rise(1f, limits) <= 0f || probe == null ||
                blocked == null)
                return false;
            if (!Finite(x) || !Finite(y) || !Finite(z) || !Finite(radius) || radius <= 0f)
                return false;
            // The centre is always probed with the fixed flat reach, whatever the preset, and it
            // must be acceptable floor before any spoke is tried.
            CreatureSignatureFloor center = probe(x, z, y, FlatProbeUp, FlatReach);
            if (!center.Hit || !Floor(center.Y - y, center.NormalY))
                return false;
            centerY = center.Y;
            float[] values = new float[RingSegments];
            float[] reach = new float[RingSegments];
            float lift = limits.Lift;
            float step = radius / steps;
            int climbed = 0;
            for (int i = 0; i < values.Length; i++)
            {
                float dx, dz;
                RingOffset(i, radius, out dx, out dz);
                // Flat mode judges each tip against the original y, not the probed centre, and
                // checks one straight lifted line from centre to tip; any failure rejects the
                // whole ring.
                if (!follow)
                {
                    CreatureSignatureFloor edge = probe(x + dx, z + dz, y, FlatProbeUp, FlatReach);
                    if (!edge.Hit || !Floor(edge.Y - y, edge.NormalY) ||
                        blocked(x, centerY + lift, z, x + dx, edge.Y + lift, z + dz))
                        return false;
                    values[i] = edge.Y;
                    reach[i] = 1f;
                    continue;
                }
                // Following mode walks outward from the centre and probes each step from the
                // previous step's height, so a gradual slope that a single flat probe would reject
                // can still be climbed.
                float px = x, py = centerY, pz = z;
                int laid = 0;
                for (int s = 1; s <= steps; s++)
                {
                    float sx = x + dx * s / steps, sz = z + dz * s / steps;
                    // Example: JotunSlam with radius 3 walks three 1 m steps, each allowed 0.8 of
                    // height change; HeadsmanAxe with radius 2.2 walks four 0.55 m steps, each
                    // allowed 0.55 * 0.45 + 0.1 = 0.3475.
                    float allow = Rise(step, limits);
                    CreatureSignatureFloor floor = probe(sx, sz, py, allow, allow);
                    if (!floor.Hit || !Finite(floor.Y) || !Finite(floor.NormalY) || floor.NormalY < 0.65f ||
                        Math.Abs(floor.Y - py) > allow ||
                        blocked(px, py + lift, pz, sx, floor.Y + lift, sz))
                    {
                        // With Clip the spoke keeps its last good point; a spoke that fails at its
                        // first step stays at the centre height with reach 0.
                        if (clip) break;
                        return false;
                    }
                    px = sx;
                    py = floor.Y;
                    pz = sz;
                    laid = s;
                }
                values[i] = py;
                reach[i] = (float)laid / steps;
                if (laid > 0) climbed++;
            }
            if (clip)
            {
                // A clipped ring needs at least 8 of the 32 spokes to have advanced one step, and
                // it skips the rim checks below; RingEdges later drops blocked rim edges one by
                // one instead.
                if (climbed < ClipMinSpokes) return false;
                ringY = values;
                ringReach = reach;
                return true;
            }
            // Neighbouring spoke tips are one chord apart, 2r sin(pi/32); for radius 3 that is
            // about 0.59 m, so under Terrain neighbouring heights may differ by about 0.59 * 0.7 +
            // 0.1 ≈ 0.51.
            float chord = (float)(2f * radius * Math.Sin(Math.PI / RingSegments));
            for (int i = 0; i < values.Length; i++)
            {
                // The modulo closes the ring by joining spoke 31 back to spoke 0.
                int next = (i + 1) % values.Length;
                float ax, az, bx, bz;
                RingOffset(i, radius, out ax, out az);
                RingOffset(next, radius, out bx, out bz);
                if (follow && Math.Abs(values[i] - values[next]) > Rise(chord, limits)) return false;
                // Flat rings skip the height test above but still need every lifted rim segment to
                // be unobstructed.
                if (blocked(x + ax, values[i] + lift, z + az, x + bx, values[next] + lift, z + bz))
                    return false;
            }
            ringY = values;
            ringReach = reach;
            return true;
        }

        /// <summary>Ring render state. An edge survives only when nothing blocks the line between its two
        /// spokes; any obstruction keeps a gap.</summary>
        public static bool[] RingEdges(float x, float z, float radius, float[] heights, float[] reach,
            Func<float, float, float, float, float, float, bool> blocked)
        {
            // Bad input yields all-false edges, so nothing is drawn and no exception is thrown.
            bool[] edges = new bool[RingSegments];
            if (heights == null || reach == null || heights.Length != RingSegments || reach.Length != RingSegments ||
                blocked == null)
                return edges;
            for (int i = 0; i < edges.Length; i++)
            {
                int next = (i + 1) % edges.Length;
                float ax, az, bx, bz;
                // Each tip is pulled in by its spoke's reach fraction and lifted by FloorLift, not
                // the preset's Lift, so a clipped spoke's edge starts where its walk stopped.
                RingOffset(i, radius * reach[i], out ax, out az);
                RingOffset(next, radius * reach[next], out bx, out bz);
                edges[i] = !blocked(x + ax, heights[i] + FloorLift, z + az,
                    x + bx, heights[next] + FloorLift, z + bz);
            }
            return edges;
        }
    }
}
