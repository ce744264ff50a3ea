/*
 * Works out how a mouth mesh measured from a source box is scaled and moved to sit in a worn chest
 * box, and how far its fangs open for a given lid angle. Fit stretches each horizontal axis by the
 * ratio of half-widths and offsets so the scaled source centre lands on the worn centre. It seats
 * the lower jaw from the difference in top heights and the upper jaw through UpperSeat. Non-finite
 * or out-of-band inputs fall back to a scale of 1 or an offset of 0 rather than passing through.
 */
using System;

namespace CyriBex.Creatures.Content
{
    /// <summary>
    /// Pure Coffer mouth-fit invariants. Stone fixes span and rim height, keeping contacts with
    /// authored strokes; wood may retain its crest. Callers own renderer reads and joint writes.
    /// </summary>
    public static class CofferMouthRules
    {
        /// <summary>
        /// X and Z are the centre, HalfX and HalfZ the half extents, and Top and Rim are heights.
        /// </summary>
        public readonly struct Box
        {
            public readonly float X, Z, HalfX, HalfZ, Top, Rim;
            public Box(float x, float z, float halfX, float halfZ, float top, float rim)
            { X = x; Z = z; HalfX = halfX; HalfZ = halfZ; Top = top; Rim = rim; }
        }

        /// <summary>
        /// Per-axis scales and offsets for the mouth, plus the vertical shifts of the lower and
        /// upper jaws.
        /// </summary>
        public readonly struct MouthFit
        {
            public readonly float ScaleX, ScaleZ, OffsetX, OffsetZ, LowerY, UpperY;
            public MouthFit(float scaleX, float scaleZ, float offsetX, float offsetZ, float lowerY, float upperY)
            { ScaleX = scaleX; ScaleZ = scaleZ; OffsetX = offsetX; OffsetZ = offsetZ; LowerY = lowerY; UpperY = upperY; }
        }

        /// <summary>
        /// Unscaled wall footprint of the stone frame. Centre is local; top and rim are world-height readings.
        /// </summary>
        public static readonly Box StoneFrame = new Box(0, -0.007299f, 1.009141f,
            0.431936f, 0.542711f, 0.527779f);

        /// <summary>
        /// FitMin and FitMax bound the stretch ratios that are accepted; WornSeat sets the lower
        /// jaw that far below the worn top.
        /// </summary>
        public const float FitMin = .5f, FitMax = 2, WornSeat = .015f;
        // Source-box fractions for the open upper jaw and the lower chest rim.
        public const float UpperFangBase = .533f, LowerFangBase = .465f, UpperSeatShare = .3f;

        /// <summary>Visual opening only, never hit geometry. Guards are enforced at the publish site.</summary>
        public static float OpenAmount(float angle) =>
            angle > 0 ? Math.Max(.002f, Math.Min(1, (angle - 3) / 13)) : 0; // 1 only at the 16° ceiling

        /// <summary>Fang height scaled toward its root by the opening.</summary>
        public static float FangHeight(float y, float root, float open)
        {
            // Linear from the root: open 1 keeps y, and open 0 collapses the fang onto its root; y
            // 1, root .5 and open .5 give .75.
            return root + (y - root) * open;
        }

        /// <summary>
        /// Wrap triangles are static SkinnedMeshRenderer geometry and cannot share live piece colliders.
        /// Keep the outer wall life-sized, move it flush beside the chest wall, and stretch it to the
        /// destination open mouth so the body's own lip lands just inside that finite rim.
        /// </summary>
        public static MouthFit Fit(Box source, Box worn, float lidTop, float upperBase, bool wood = false)
        {
            // A plain ratio: a worn half-width of 1.5 over StoneFrame's 1.009141 gives about
            // 1.486, but a ratio above 2, such as 2.2, gives 1 rather than 2.
            float stretchX = Stretch(worn.HalfX, source.HalfX), stretchZ = Stretch(worn.HalfZ, source.HalfZ);

            // Scaling about the origin moves the source centre to source.X × stretch, and
            // subtracting that puts it on worn.X; with StoneFrame's Z of −0.007299, stretch 1.2
            // and worn Z 0.1, offsetZ is about 0.1088.
            return new MouthFit(stretchX, stretchZ, Finite(worn.X) && Finite(source.X) ? worn.X - source.X * stretchX : 0,
                Finite(worn.Z) && Finite(source.Z) ? worn.Z - source.Z * stretchZ : 0, Finite(worn.Top) && Finite(source.Top) ? worn.Top - source.Top - WornSeat : 0,
                UpperSeat(source.Rim, worn.Rim, lidTop, upperBase, wood));
        }

        // Wood reproduces exported bite height over the published closed board. Other worn seats keep
        // proportional upper openness over the body's source→worn rim depth.
        static float UpperSeat(float sourceRim, float rim, float lidTop, float upperBase, bool wood)
        {
            // A non-finite rim gives no upper shift.
            if (!Finite(rim)) return 0;
            // With the lid above the rim, wood seats .043 below the lid top and other chests seat
            // 30% of the way from rim to lid top, both relative to upperBase; rim .5, lidTop .6
            // and upperBase .52 give .01 for non-wood and .037 for wood.
            if (Finite(lidTop) && Finite(upperBase) && lidTop > rim)
                return (wood ? lidTop - .043f : rim + UpperSeatShare * (lidTop - rim)) - upperBase;
            // Otherwise the upper jaw follows the rim's rise from source to worn.
            return Finite(sourceRim) ? rim - sourceRim : 0;
        }

        static float Stretch(float size, float source)
        {
            // Missing, zero or negative sizes keep the source size.
            if (!Finite(size) || !Finite(source) || source <= 0 || size <= 0) return 1;
            float stretch = size / source;
            // Ratios outside the band fall back to 1 instead of being clamped to the band's edge.
            return stretch >= FitMin && stretch <= FitMax ? stretch : 1;
        }

        static bool Finite(float value) => !float.IsNaN(value) && !float.IsInfinity(value);
    }
}
