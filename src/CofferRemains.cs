/*
 * Leaves a short-lived wreck where a Coffer dies. Spawn copies its body, lid and any mouth parts
 * into a new object set on the floor, schedules its destruction and picks a clear, level direction
 * for the lid to fall toward; if no direction passes, the wreck is destroyed and Spawn returns
 * false. Update then plays a one-second fall on the hinge copy: a quick swing open, then a tumble
 * from CofferDeathRules that slides along the chosen path and lands the lid using its bounds,
 * after which the component disables itself.
 */
using CyriBex.Creatures.Content;
using UnityEngine;

namespace CyriBex.Creatures;

internal sealed class CofferRemains : MonoBehaviour
{
    static readonly int SolidMask = LayerMask.GetMask(
        "Default", "static_solid", "Default_small", "piece", "terrain");

    Transform _hinge = null!;
    Renderer _bodyRenderer = null!;
    Renderer _lidRenderer = null!;
    Vector3 _slide, _anchor, _center, _startRotation;
    Bounds _lidBounds;
    float _born, _side, _floor;

    internal static bool Spawn(Transform source, MeshRenderer body, Transform hinge,
        Renderer[]? mouth)
    {
        Vector3 position = source.position;
        // Snaps to a walkable floor under the source if one is found, otherwise keeps the source
        // height.
        if (Probe(position, out float floor)) position.y = floor;
        var remains = new GameObject("MW_CofferRemains") { layer = body.gameObject.layer };
        remains.transform.SetPositionAndRotation(position, source.rotation);
        remains.transform.localScale = source.lossyScale;
        try
        {
        ZNetScene? scene = ZNetScene.instance;
        var ragdoll = scene != null && scene.GetPrefab("Draugr_ragdoll") is { } prefab
            ? prefab.GetComponent<Ragdoll>() : null;
        // Lifetime comes from the Draugr ragdoll prefab's time to live, or from 0 when the scene
        // or prefab is missing.
        UnityEngine.Object.Destroy(remains, CofferDeathRules.Lifetime(
            ragdoll != null ? ragdoll.m_ttl : 0));
        Transform bodyTree = CopyFrame(body.transform.parent, remains.transform);
        MeshRenderer remainBody = CopyMesh(body, bodyTree);
        var hingeTree = new GameObject(hinge.name) { layer = hinge.gameObject.layer }.transform;
        hingeTree.SetParent(remains.transform, false);
        // The hinge copy is placed relative to the source, so the lid keeps its current opening
        // angle in the wreck.
        hingeTree.SetLocalPositionAndRotation(source.InverseTransformPoint(hinge.position),
            Quaternion.Inverse(source.rotation) * hinge.rotation);
        hingeTree.localScale = hinge.localScale;
        MeshRenderer remainLid = CopyMesh(hinge.GetChild(0).GetComponent<MeshRenderer>(), hingeTree);
        var bounds = CofferLid.FrameBounds(hingeTree, remainLid.transform);
        if (mouth != null)
        {
            // Mouth children contain fit scale; copy the frame unchanged, never rescaling.
            Transform upperFrame = CopyFrame(mouth[0].transform.parent, hingeTree);
            MeshRenderer upper = CopyMesh((MeshRenderer)mouth[0], upperFrame);
            CopyMesh((MeshRenderer)mouth[3], upperFrame);
            bounds.Encapsulate(CofferLid.FrameBounds(hingeTree, upper.transform));
            Transform lowerFrame = CopyFrame(mouth[1].transform.parent, bodyTree);
            CopyMesh((MeshRenderer)mouth[1], lowerFrame);
            CopyMesh((MeshRenderer)mouth[2], lowerFrame);
            // The tongue frame copies the renderer's own transform, so the copy sits where the
            // live tongue did; only shape 4 is set on it, at full weight, and every other shape
            // stays at 0.
            Transform tongueFrame = CopyFrame(mouth[4].transform, lowerFrame);
            var tongue = (SkinnedMeshRenderer)mouth[4];
            var copy = tongueFrame.gameObject.AddComponent<SkinnedMeshRenderer>();
            copy.sharedMesh = tongue.sharedMesh;
            copy.sharedMaterials = tongue.sharedMaterials;
            copy.localBounds = tongue.localBounds;
            copy.SetBlendShapeWeight(4, 100f);
            copy.shadowCastingMode = tongue.shadowCastingMode;
        }

        var behaviour = remains.AddComponent<CofferRemains>();
        behaviour._hinge = hingeTree;
        behaviour._bodyRenderer = remainBody;
        behaviour._lidRenderer = remainLid;
        behaviour._anchor = hingeTree.localPosition;
        behaviour._center = hingeTree.InverseTransformPoint(remainLid.bounds.center);
        behaviour._lidBounds = bounds;
        behaviour._startRotation = hingeTree.localEulerAngles;
        behaviour._born = Time.time;
        if (behaviour.ChooseSide()) return true;
        }
        catch { Destroy(remains); throw; }
        Destroy(remains);
        return false;
    }

    bool ChooseSide()
    {
        // Tries right, then left, then straight ahead; the left path sets side -1 so the tumble's
        // yaw and roll mirror.
        return TryRestPath(new Vector3(2.11f, 0, 0.28f), 1) ||
            TryRestPath(new Vector3(-2.11f, 0, 0.28f), -1) ||
            TryRestPath(new Vector3(0, 0, 1.57f), 1);
    }

    bool TryRestPath(Vector3 slide, float side)
    {
        Vector3 unfolded = _anchor + Quaternion.Euler(-49, 0, 0) * _center;
        Vector3 local = new(unfolded.x + slide.x, 0, unfolded.z + slide.z);
        Vector3 target = transform.TransformPoint(local);
        // Blocked/steep lines choose the next candidate.
        if (Physics.Linecast(transform.position + Vector3.up * 0.58f,
                target + Vector3.up * 0.58f, SolidMask, QueryTriggerInteraction.Ignore)) return false;
        if (!Probe(target, out float floor) ||
            Mathf.Abs(floor - transform.position.y) > 0.34f) return false;
        _side = side;
        _slide = slide;
        _floor = transform.InverseTransformPoint(new Vector3(target.x, floor, target.z)).y;
        return true;
    }

    void Update()
    {
        Player? player = Player.m_localPlayer;
        // Skips work when there is no local player, neither copy is visible or the player is over
        // 36 away; because time runs from _born, the fall resumes at whatever point the clock has
        // reached once it is seen again.
        if (player == null || (!_bodyRenderer.isVisible && !_lidRenderer.isVisible) ||
            (player.transform.position - transform.position).sqrMagnitude > CofferMotionRules.ViewRange * CofferMotionRules.ViewRange) return;
        float time = Mathf.Min(Time.time - _born, CofferDeathRules.Settled);
        if (time < CofferDeathRules.HingeRelease)
        {
            float lift = CofferMotionRules.Ramp(time, 0, CofferDeathRules.HingeRelease);
            _hinge.localRotation = Quaternion.Slerp(
                Quaternion.Euler(_startRotation), Quaternion.Euler(-49, 0, 0), lift);
            return;
        }
        var motion = CofferDeathRules.Tumble(time);
        Quaternion rotation = Quaternion.Euler(motion.pitch, motion.yaw * _side, motion.roll * _side);
        Vector3 pivot = _anchor + Quaternion.Euler(-49, 0, 0) * _center;
        // landed is the pivot height that puts the rotated lid's lowest corner 0.005 above the
        // floor. span scales the chosen slide: motion.lid = 1.055 moves the pivot half of
        // _slide. The pivot never drops below landed before the jaw lift is added.
        float landed = _floor + 0.005f - LowestPoint(rotation);
        float span = motion.lid / 2.11f;
        pivot += _slide * span;
        pivot.y = Mathf.Max(landed, Mathf.Lerp(pivot.y, landed, span) + motion.forward) + motion.jaw;
        _hinge.localPosition = pivot - rotation * _center;
        _hinge.localRotation = rotation;
        if (time >= CofferDeathRules.Settled) enabled = false;
    }

    float LowestPoint(Quaternion rotation)
    {
        Vector3 extents = _lidBounds.extents;
        float x = (rotation * Vector3.right).y, y = (rotation * Vector3.up).y;
        float z = (rotation * Vector3.forward).y;
        // Lowest point of the rotated bounds relative to the lid centre: the centre offset's
        // height minus each half-extent times how far that axis points up or down. With no
        // rotation it is (bounds centre − _center).y − extents.y.
        return (rotation * (_lidBounds.center - _center)).y -
            extents.x * Mathf.Abs(x) - extents.y * Mathf.Abs(y) - extents.z * Mathf.Abs(z);
    }

    static bool Probe(Vector3 point, out float floor)
    {
        RaycastHit hit;
        // Casts 2.1 down from 0.4 above the point; a hit counts only if its normal's y exceeds
        // 0.65, and otherwise floor keeps the point's own height.
        bool walkable = Physics.Raycast(point + Vector3.up * 0.4f,
            Vector3.down, out hit, 2.1f, SolidMask, QueryTriggerInteraction.Ignore) &&
            hit.normal.y > 0.65f;
        floor = walkable ? hit.point.y : point.y;
        return walkable;
    }

    static Transform CopyFrame(Transform source, Transform parent)
    {
        Transform copy = new GameObject(source.name) { layer = source.gameObject.layer }.transform;
        copy.SetParent(parent, false);
        copy.SetLocalPositionAndRotation(source.localPosition, source.localRotation);
        copy.localScale = source.localScale;
        return copy;
    }

    static MeshRenderer CopyMesh(MeshRenderer source, Transform parent)
    {
        Transform copy = CopyFrame(source.transform, parent);
        copy.gameObject.AddComponent<MeshFilter>().sharedMesh =
            source.GetComponent<MeshFilter>().sharedMesh;
        var renderer = copy.gameObject.AddComponent<MeshRenderer>();
        renderer.sharedMaterials = source.sharedMaterials;
        renderer.shadowCastingMode = source.shadowCastingMode;
        renderer.receiveShadows = source.receiveShadows;
        return renderer;
    }
}
