/*
 * Loads the Coffer mouth meshes and materials once from an asset bundle embedded in the assembly,
 * builds five hidden renderers on a chest's body and lid hinge, and poses them through fang
 * scaling and tongue blend shapes. Build returns the parts in the fixed order that Pose and the
 * death remains index by, or null when loading failed. Clear unloads the bundle and lets a later
 * Build load again.
 */
using System;
using System.IO;
using CyriBex.Core;
using CyriBex.Creatures.Content;
using UnityEngine;
using Object = UnityEngine.Object;

namespace CyriBex.Creatures;

internal static class CofferMouth
{
    private const string Resource = "CyriBex.Creatures.cyribex_coffer_mouth";
    private const string AssetPath = "assets/coffermouth/";
    private static AssetBundle? _bundle;
    private static Mesh? _upper, _lower, _cavity, _palate, _tongue;
    private static Material? _teeth, _throat, _shadow, _flesh;
    /// <summary>
    /// Latches after the first load attempt, so a failed load is not retried until Clear resets it.
    /// </summary>
    private static bool _loaded;

    internal static void Clear()
    {
        if (_bundle != null) _bundle.Unload(unloadAllLoadedObjects: true);
        _bundle = null;
        _upper = _lower = _cavity = _palate = _tongue = null;
        _teeth = _throat = _shadow = _flesh = null;
        _loaded = false;
    }

    internal static Renderer[]? Build(Transform body, Transform hinge, Vector3 scale,
        Vector3 lower, Vector3 upper)
    {
        if (!Load()) return null;
        // The upper frame hangs from the hinge so it turns with the lid; subtracting the hinge's
        // local position makes the given upper offset relative to the hinge.
        Transform upperFrame = Frame("MW_CofferUpperFit", hinge,
            upper - hinge.localPosition, scale);
        Transform lowerFrame = Frame("MW_CofferLowerFit", body, lower, scale);
        Renderer up = Piece("MW_CofferUpper", upperFrame, _upper!, _teeth!);
        Renderer low = Piece("MW_CofferLower", lowerFrame, _lower!, _teeth!);
        Renderer cavity = Piece("MW_CofferCavity", lowerFrame, _cavity!, _throat!, _shadow!);
        Renderer palate = Piece("MW_CofferPalate", upperFrame, _palate!, _throat!);
        var tongue = Frame("MW_CofferTongue", lowerFrame, Vector3.zero, Vector3.one)
            .gameObject.AddComponent<SkinnedMeshRenderer>();
        tongue.sharedMesh = _tongue;
        tongue.sharedMaterial = _flesh;
        // The skinned tongue is culled by these hand-set local bounds.
        tongue.localBounds = new Bounds(new Vector3(0, 0.45f, 1.24f),
            new Vector3(.92f, .86f, 3.04f));
        SetRendering(tongue);
        return new Renderer[] { up, low, cavity, palate, tongue };
    }

    private static Transform Frame(string name, Transform parent, Vector3 position, Vector3 scale)
    {
        var frame = new GameObject(name) { layer = parent.gameObject.layer };
        frame.transform.SetParent(parent, false);
        frame.transform.localPosition = position;
        frame.transform.localScale = scale;
        return frame.transform;
    }

    // Parts are upper fangs, lower fangs, cavity, palate, tongue.
    internal static void Pose(Renderer[] parts, float open, float curl, float sway,
        float flick, float trail, float lash, float coil)
    {
        SeatFangs(parts[0].transform, upper: true, open);
        SeatFangs(parts[1].transform, upper: false, open);
        var tongue = (SkinnedMeshRenderer)parts[4];
        // A closing mouth forces the tongue to curl: with open 0.25, curl 0.1 and lash 0.5,
        // tierCurl is 0.75 and contraction 0.375, so shape 0 gets 37.5 and the sway, flick and
        // trail weights are scaled by 0.625. Lash and coil are applied unscaled, and shape 4 is
        // left alone here.
        float tierCurl = Mathf.Max(curl, 1 - open);
        float contraction = tierCurl * (1 - lash);
        tongue.SetBlendShapeWeight(0, 100 * contraction);
        tongue.SetBlendShapeWeight(1, 100 * sway * (1 - contraction));
        tongue.SetBlendShapeWeight(2, 100 * flick * (1 - contraction));
        tongue.SetBlendShapeWeight(3, 100 * trail * (1 - contraction));
        tongue.SetBlendShapeWeight(5, 100 * lash);
        tongue.SetBlendShapeWeight(6, 100 * coil);
    }

    private static void SeatFangs(Transform bank, bool upper, float open)
    {
        // Fangs are squashed vertically by open, so at 0 they flatten, and their height comes from
        // CofferMouthRules.FangHeight.
        bank.localScale = new Vector3(1, open, 1);
        bank.localPosition = Vector3.up * CofferMouthRules.FangHeight(
            0, upper ? CofferMouthRules.UpperFangBase : CofferMouthRules.LowerFangBase, open);
    }

    private static Renderer Piece(string name, Transform parent, Mesh mesh,
        params Material[] paint)
    {
        var frame = Frame(name, parent, Vector3.zero, Vector3.one);
        frame.gameObject.AddComponent<MeshFilter>().sharedMesh = mesh;
        var renderer = frame.gameObject.AddComponent<MeshRenderer>();
        renderer.sharedMaterials = paint;
        SetRendering(renderer);
        return renderer;
    }

    private static void SetRendering(Renderer renderer)
    {
        renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        // Hidden at rest until the owner reveals it.
        renderer.enabled = false;
    }

    private static bool Load()
    {
        // Later calls report the first attempt's outcome without reading the resource again.
        if (_loaded) return _bundle != null;
        _loaded = true;
        using (Stream? source = typeof(CofferMouth).Assembly.GetManifestResourceStream(Resource))
        using (var ms = new MemoryStream())
        {
            // A missing resource leaves the bundle null and falls through to the warning.
            if (source != null) { source.CopyTo(ms); _bundle = AssetBundle.LoadFromMemory(ms.ToArray()); }
        }
        if (_bundle != null)
        {
            _upper = Read<Mesh>("upperfangs.asset");
            _lower = Read<Mesh>("lowerfangs.asset");
            _cavity = Read<Mesh>("cavity.asset");
            _palate = Read<Mesh>("palate.asset");
            _tongue = Read<Mesh>("coffertongue.asset");
            _teeth = Read<Material>("teethpaint.mat");
            _throat = Read<Material>("throatpaint.mat");
            _shadow = Read<Material>("throatshadow.mat");
            _flesh = Read<Material>("tonguepaint.mat");
            // No renderer can reference an asset that was not supplied by this bundle.
            if (_upper != null && _lower != null && _cavity != null && _palate != null &&
                _tongue != null && _teeth != null && _teeth.shader.isSupported &&
                _throat != null && _shadow != null && _flesh != null)
                return true;
            // Any missing asset, or a teeth shader this platform cannot run, unloads everything;
            // _loaded is set again afterwards because Clear resets it, so the failure sticks.
            Clear();
            _loaded = true;
        }
        MwLog.WarnOnce("creatures.coffer.mouth",
            "The Coffer Lurker mouth assets could not be loaded.");
        return false;
    }

    private static T Read<T>(string name) where T : Object
        => _bundle!.LoadAsset<T>(AssetPath + name);
}
