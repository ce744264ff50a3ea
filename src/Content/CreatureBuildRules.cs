/*
 * Gathers static helpers for building creature content: a builder that falls back from current to
 * backup to placeholder, loadout selection that prefers a remapped loadout over the donor's own,
 * list remapping that reports drops, and tendril-part geometry. Shape turns a part's size and
 * transform into lengths, thickness and diagonal, GroupScale turns a set of those shapes into one
 * scale factor, and the predicates and name builder gate and label the resulting props.
 */
using System;
using CyriBex.Core;

namespace CyriBex.Creatures.Content
{
    public static class CreatureBuildRules
    {
        /// <summary>
        /// Outer-array indices of a loadout: ComposeLoadout puts default items at 0 and random
        /// items at 1, and item sets start at 2.
        /// </summary>
        public const int DefaultGroup = 0;
        public const int RandomGroup = 1;
        public const int FirstSetGroup = 2;
        /// <summary>
        /// Lengths in meters; the part-size pair bounds what ValidWorldProp accepts.
        /// </summary>
        public const float TendrilTargetMeters = 5f;
        public const float TendrilMinThicknessMeters = 0.4f;
        public const float TendrilMaxBoost = 1.5f;
        public const float TendrilRodAspect = 4f;
        public const float TendrilMinPartMeters = 0.05f;
        public const float TendrilMaxPartMeters = 12f;

        /// <summary>
        /// An exception goes to warn as its message and, like a null result, falls through to the
        /// next stage; each fallback stage warns as well. placeholder runs outside any try, so its
        /// exceptions reach the caller.
        /// </summary>
        public static T Build<T>(Func<T> current, Func<T> backup, Func<T> placeholder, Action<string> warn)
            where T : class
        {
            T result = null;
            try { result = current(); }
            catch (Exception ex) { warn(ex.Message); }
            if (result != null) return result;
            if (backup != null)
            {
                try { result = backup(); }
                catch (Exception ex) { warn(ex.Message); }
                if (result != null) { warn("using last-good definition after build failure"); return result; }
            }
            warn("using inert placeholder; saved instances retained");
            return placeholder();
        }

        /// <summary>
        /// Compares fingerprints of one-element arrays; a null backup never matches.
        /// </summary>
        public static bool SameDefinition(CreatureDef current, CreatureDef backup)
        {
            return backup != null && CreatureDefRules.Fingerprint(new[] { current }) == CreatureDefRules.Fingerprint(new[] { backup });
        }

        public static T[][] ArmedLoadout<T>(T[][] mapped, T[][] native, Func<T, bool> usable, Action<T> retained)
            where T : class
        {
            Func<T[][], bool> armed = loadout =>
            {
                foreach (var set in loadout)
                    foreach (var item in set ?? Array.Empty<T>())
                        if (item != null && usable(item)) return true;
                return false;
            };
            // mapped wins if it holds any usable item; otherwise native is returned only when it
            // is armed, after each of its usable items goes to retained. Null means neither
            // loadout holds a usable item.
            if (armed(mapped)) return mapped;
            if (!armed(native)) return null;
            foreach (var set in native)
                foreach (var item in set ?? Array.Empty<T>())
                    if (item != null && usable(item)) retained(item);
            return native;
        }

        public static T[][] ComposeLoadout<T>(
            T[][] donor,
            T[] defaultItems,
            T[] randomItems,
            Func<T[][], T[][]> remap,
            Func<T, bool> usable,
            Action<T> retained) where T : class
        {
            // Clone copies only the outer array, so overriding groups leaves donor intact for the
            // fallback while inner arrays stay shared; an override needs donor to have that group
            // index.
            var loadout = (T[][])donor.Clone();
            if (defaultItems != null) loadout[DefaultGroup] = defaultItems;
            if (randomItems != null) loadout[RandomGroup] = randomItems;
            if (remap != null) loadout = remap(loadout);
            return ArmedLoadout(loadout, donor, usable, retained);
        }

        /// <summary>
        /// A null replacement drops the item and reports the original; order is kept and the result
        /// holds no nulls.
        /// </summary>
        public static T[] Remap<T>(System.Collections.Generic.IEnumerable<T> originals, Func<T, T> map, Action<T> dropped)
            where T : class
        {
            var output = new System.Collections.Generic.List<T>();
            foreach (var item in originals)
            {
                var replacement = map(item);
                if (replacement == null) dropped(item);
                else output.Add(replacement);
            }
            return output.ToArray();
        }

        public static bool Spawnable(bool exists, System.Collections.Generic.ISet<string> placeholders, string name)
        {
            return exists && !placeholders.Contains(name);
        }

        static bool Positive(float value) { return value > 0f && !float.IsInfinity(value); }
        /// <summary>
        /// E.g. 2 m under a parent at world scale 4 is 0.5 local; a zero, negative, NaN or infinite
        /// scale gives 0 instead of dividing.
        /// </summary>
        public static float LocalOffset(float meters, float parentWorldScale)
        {
            return Positive(parentWorldScale) ? meters / parentWorldScale : 0f;
        }

        public struct PartShape
        {
            public float Longest, Middle, Shortest, Diagonal;
        }

        /// <summary>
        /// Entries column, 4+column and 8+column of the 16 floats form that axis, scaled by its
        /// size into an edge. Longest and Middle are the sorted edge lengths, Shortest is the least
        /// spacing between opposite faces (the real thickness of a skewed box) and Diagonal is the
        /// longest body diagonal.
        /// </summary>
        public static PartShape Shape(float sizeX, float sizeY, float sizeZ, float[] matrix)
        {
            if (matrix == null || matrix.Length != 16) return default(PartShape);
            var a = Edge(matrix, 0, sizeX); var b = Edge(matrix, 1, sizeY); var c = Edge(matrix, 2, sizeZ);
            var lengths = new[] { Length(a), Length(b), Length(c) };
            Array.Sort(lengths);
            double diagonal = 0;
            // The two sign bits pick a±b±c; the other four diagonals are their negations and have
            // equal length.
            for (int signA = 0; signA < 4; signA++)
            {
                double sa = (signA & 1) == 0 ? 1 : -1, sb = (signA & 2) == 0 ? 1 : -1;
                diagonal = Math.Max(diagonal, Math.Sqrt(Sq(a[0] + sa * b[0] + sb * c[0]) +
                    Sq(a[1] + sa * b[1] + sb * c[1]) + Sq(a[2] + sa * b[2] + sb * c[2])));
            }
            double shortest = Math.Min(FaceSpacing(a, b, c),
                Math.Min(FaceSpacing(b, c, a), FaceSpacing(c, a, b)));
            return new PartShape
            {
                Longest = (float)lengths[2],
                Middle = (float)lengths[1],
                Shortest = (float)shortest,
                Diagonal = (float)diagonal,
            };
        }

        /// <summary>
        /// Projects edge onto the unit normal of a×b; parallel or zero a and b give a zero normal
        /// and a spacing of 0.
        /// </summary>
        static double FaceSpacing(double[] edge, double[] a, double[] b)
        {
            var normal = new[]
            {
                a[1] * b[2] - a[2] * b[1],
                a[2] * b[0] - a[0] * b[2],
                a[0] * b[1] - a[1] * b[0]
            };
            double normalLength = Length(normal);
            return !(normalLength > 0) ? 0 :
                Math.Abs(edge[0] * normal[0] + edge[1] * normal[1] + edge[2] * normal[2]) / normalLength;
        }

        static double[] Edge(float[] m, int column, float size)
        {
            return new[] { (double)m[column] * size, (double)m[4 + column] * size, (double)m[8 + column] * size };
        }

        static double Length(double[] v) { return Math.Sqrt(Sq(v[0]) + Sq(v[1]) + Sq(v[2])); }
        static double Sq(double v) { return v * v; }

        /// <summary>
        /// E.g. longest 2.5 m with target 5 gives 2; a rod 2 m by 0.1 m (aspect 20, at least 4)
        /// would then be 0.2 m thick, under 0.4, so the scale is boosted by min(0.4/0.2, 1.5) = 1.5
        /// to 3. A maxBoost below 1 is treated as 1.
        /// </summary>
        public static float GroupScale(System.Collections.Generic.IEnumerable<PartShape> parts,
            float targetMeters, float minThickness, float maxBoost, float rodAspect)
        {
            float longest = 0;
            var valid = new System.Collections.Generic.List<PartShape>();
            foreach (var p in parts)
            {
                // Parts with a non-positive or infinite length or a NaN thickness are left out of
                // both passes, including an all-zero Shape.
                if (!Positive(p.Longest) || float.IsNaN(p.Shortest)) continue;
                valid.Add(p);
                longest = Math.Max(longest, p.Longest);
            }
            if (!Positive(longest) || !Positive(targetMeters)) return 0;
            float result = targetMeters / longest;
            // Stays at MaxValue when no part is rod-like, so no boost applies.
            float filament = float.MaxValue;
            foreach (var p in valid)
                if (p.Shortest > 0 && p.Longest / p.Shortest >= rodAspect) filament = Math.Min(filament, p.Shortest * result);
            if (filament < minThickness) result *= Math.Min(minThickness / filament, Math.Max(1f, maxBoost));
            return result;
        }

        public static bool BuildsVisuals(bool graphicsDeviceIsNull) { return !graphicsDeviceIsNull; }
        public static bool ValidWorldProp(int vertices, float worldMagnitude)
        {
            return vertices > 0 && !float.IsNaN(worldMagnitude) &&
                worldMagnitude >= TendrilMinPartMeters && worldMagnitude <= TendrilMaxPartMeters;
        }
        /// <summary>
        /// E.g. Foo, side -1, no part name, index 3 gives Foo.Tendril-.part.3; side 0 or above
        /// gives +.
        /// </summary>
        public static string PropMeshName(string definition, int side, string part, int index)
        {
            return definition + ".Tendril" + (side < 0 ? "-" : "+") + "." +
                (string.IsNullOrEmpty(part) ? "part" : part) + "." + index.ToString();
        }

        /// <summary>
        /// Unlike ValidWorldProp, only a 0.5 floor and no ceiling; infinite sizes are rejected.
        /// </summary>
        public static bool ValidProp(int vertices, float magnitude)
        {
            return vertices > 0 && !float.IsNaN(magnitude) && !float.IsInfinity(magnitude) && magnitude >= 0.5f;
        }
    }
}
