/*
 * Draws an attack's ground warning ring from a CreatureSignatureFrame, using Unity physics to fit
 * the ring to the ground and LineRenderers to draw it. TryProject hands raycast and linecast
 * callbacks to CreatureSignatureRules, which returns a floor height and a height and scale for
 * each point, and then to RingEdges, which marks which segments to draw. Show takes its radius and
 * limits from the frame's move and reprojects only when the frame's sequence or position changes.
 * It builds one marker on first use, with one LineRenderer child per ring segment, all sharing one
 * material that this class owns. Clear destroys both and resets the cache so the next Show starts
 * over.
 */
using System;
using CyriBex.Creatures.Content;
using CyriBex.Core;
using UnityEngine;
using UnityEngine.Rendering;

namespace CyriBex.Creatures;

/// <summary>Draws an attack warning ring projected onto the ground around its position.</summary>
internal sealed class CreatureWarningVisuals
{
    private GameObject marker;
    private Material material;
    /// <summary>
    /// The last frame Show tried, whether or not it projected; attempted tells a real frame apart
    /// from the default value.
    /// </summary>
    private CreatureSignatureFrame shown;
    private bool attempted;

    /// <summary>Drops the warning, its geometry and its own material.</summary>
    internal void Clear()
    {
        if (marker != null) { UnityEngine.Object.Destroy(marker); }
        if (material != null) { UnityEngine.Object.Destroy(material); }
        marker = null;
        material = null;
        // Resetting attempted makes the next Show project even when its frame equals the default.
        shown = default(CreatureSignatureFrame);
        attempted = false;
    }

    /// <summary>Raycasts every angle of the ring, bounded by the given limits.</summary>
    internal static bool TryProject(Vector3 point, float radius, CreatureRingLimits limits,
        out Vector3 center, out Vector3[] ring)
    {
        bool[] edges;
        // Same projection with the segment flags thrown away.
        return TryProject(point, radius, limits, out center, out ring, out edges);
    }

    /// <summary>The projected ring and which of its segments have clear ground between them.</summary>
    internal static bool TryProject(Vector3 point, float radius, CreatureRingLimits limits,
        out Vector3 center, out Vector3[] ring, out bool[] edges)
    {
        center = point;
        ring = null;
        edges = null;
        // Only these layers count as ground, and triggers are ignored by both casts.
        var mask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain");
        float floorY;
        float[] heights, scales;
        // The floor callback casts down from up above nearY over up plus down and returns a
        // default floor, with Hit false, on a miss; the second callback reports whether a line
        // between two points is blocked.
        if (!CreatureSignatureRules.TryRing(limits, point.x, point.y, point.z, radius,
            (x, z, nearY, up, down) =>
            {
                RaycastHit hit;
                return !Physics.Raycast(new Vector3(x, nearY + up, z), Vector3.down, out hit, up + down, mask,
                        QueryTriggerInteraction.Ignore)
                    ? default(CreatureSignatureFloor)
                    : new CreatureSignatureFloor { Hit = true, Y = hit.point.y, NormalY = hit.normal.y };
            },
            (ax, ay, az, bx, by, bz) => Physics.Linecast(new Vector3(ax, ay, az), new Vector3(bx, by, bz),
                mask, QueryTriggerInteraction.Ignore), out floorY, out heights, out scales))
        {
            return false;
        }
        // RingEdges gets the same linecast to flag which neighbouring points have clear ground
        // between them.
        edges = CreatureSignatureRules.RingEdges(point.x, point.z, radius, heights, scales,
            (ax, ay, az, bx, by, bz) => Physics.Linecast(new Vector3(ax, ay, az), new Vector3(bx, by, bz),
                mask, QueryTriggerInteraction.Ignore));
        // The centre and every ring point are raised by FloorLift above the heights that were hit.
        center = new Vector3(point.x, floorY + CreatureSignatureRules.FloorLift, point.z);
        ring = new Vector3[heights.Length];
        for (var i = 0; i < ring.Length; i++)
        {
            float dx, dz;
            // Each point's offset uses the radius times its own scale, so the rules can pull
            // single points inward.
            CreatureSignatureRules.RingOffset(i, radius * scales[i], out dx, out dz);
            ring[i] = new Vector3(point.x + dx, heights[i] + CreatureSignatureRules.FloorLift, point.z + dz);
        }
        return true;
    }

    /// <summary>Shows the warning at its position, reprojecting only when that position moved.</summary>
    internal void Show(CreatureSignatureFrame frame)
    {
        // Nothing is drawn without a rendering device, as in batch mode.
        if (SystemInfo.graphicsDeviceType == UnityEngine.Rendering.GraphicsDeviceType.Null)
        {
            return;
        }
        var radius = CreatureSignatureRules.Radius(frame.Move);
        // A move with no ring radius removes any warning that is shown.
        if (radius <= 0f)
        {
            Clear();
            return;
        }
        // Same sequence and position as the last attempt means nothing to redo, even when that
        // attempt failed.
        if (attempted && shown.Sequence == frame.Sequence && shown.X == frame.X &&
            shown.Y == frame.Y && shown.Z == frame.Z)
        {
            return;
        }
        // Recorded before projecting, so a failed projection is not retried until the frame
        // changes.
        attempted = true;
        shown = frame;
        Vector3[] ring;
        bool[] edges;
        Vector3 center;
        if (!TryProject(new Vector3(frame.X, frame.Y, frame.Z), radius,
            CreatureSignatureRules.Limits(frame.Move), out center, out ring, out edges))
        {
            // On failure the marker is hidden but kept for reuse.
            if (marker != null) { marker.SetActive(false); }
            return;
        }
        if (marker == null)
        {
            // A material left over without a marker is destroyed before a new one is made.
            if (material != null) { UnityEngine.Object.Destroy(material); }
            material = ResolveMaterial();
            if (material == null)
            {
                // With no material no marker is built, and since attempted is already set, the
                // same frame will not try again.
                return;
            }
            marker = new GameObject("CyriBex attack warning");
            // Children are added in segment order, because the update loop below finds segment i
            // with GetChild(i).
            for (var i = 0; i < CreatureSignatureRules.RingSegments; i++)
            {
                // A broken segment is off, not moved.
                var edge = new GameObject("Edge");
                edge.transform.SetParent(marker.transform, false);
                var line = edge.AddComponent<LineRenderer>();
                line.sharedMaterial = material;
                line.useWorldSpace = true;
                line.loop = false;
                line.startWidth = line.endWidth = CreatureSignatureRules.RingWidth;
                line.positionCount = 2;
                line.shadowCastingMode = ShadowCastingMode.Off;
                line.receiveShadows = false;
            }
        }
        marker.SetActive(true);
        for (var i = 0; i < ring.Length; i++)
        {
            var line = marker.transform.GetChild(i).GetComponent<LineRenderer>();
            // A segment without clear ground is disabled and keeps its old positions, hidden.
            line.enabled = edges[i];
            if (edges[i])
            {
                // JotunSlam draws pale blue and every other move draws orange.
                line.startColor = line.endColor = frame.Move == CreatureSignatureMove.JotunSlam
                    ? new Color(0.45f, 0.8f, 1f)
                    : new Color(1f, 0.65f, 0.2f);
                line.SetPosition(0, ring[i]);
                // Segment i joins point i to the next one, and the last wraps to the first to
                // close the ring.
                line.SetPosition(1, ring[(i + 1) % ring.Length]);
            }
        }
        shown = frame;
    }

    /// <summary>The Sprites/Default shader, else a copy of any supported line material.</summary>
    private static Material ResolveMaterial()
    {
        // Either branch returns a new material that this class owns and Clear destroys.
        var shader = Shader.Find("Sprites/Default");
        if (shader != null && shader.isSupported)
        {
            return new Material(shader);
        }
        // The fallback copies the first supported material found on any loaded LineRenderer.
        foreach (var rendered in Resources.FindObjectsOfTypeAll<LineRenderer>())
        {
            var source = rendered.sharedMaterial;
            if (source != null && source.shader != null && source.shader.isSupported)
            {
                return new Material(source);
            }
        }
        MwLog.WarnOnce("creatures.signature.material", "Attack warning material unavailable");
        return null;
    }
}
