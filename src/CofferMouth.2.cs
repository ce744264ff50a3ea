using System.IO;
using CyriBex.Core;
using UnityEngine;

namespace CyriBex.Creatures;

/// <summary>Builds the Coffer Lurker's head mouth from models in the mod's own embedded bundle, and poses it
/// through CofferMouthRules. A broken bundle leaves the rigged skeleton with its plain jaw, the mechanic intact.</summary>
internal static class CofferMouth
{
    private const string Resource = "CyriBex.Creatures.cyribex_coffer_mouth";
    private const string AssetPath = "assets/coffermouth/";

    private static AssetBundle _bundle;
    private static Mesh _upper, _lower, _whirlpool, _tongue;
    private static Material _teethPaint, _voidPaint, _tonguePaint; // paint for the teeth, the mouth void, and the tongue
    private static bool _loaded;

    /// <summary>Drops the mesh/material/bundle references; they are loaded again on next use.</summary>
    internal static void Clear()
    {
        // Unloading with true also destroys the meshes and materials taken from the bundle, so
        // renderers already built lose them.
        if (_bundle != null) _bundle.Unload(true);
        _bundle = null; _upper = _lower = _whirlpool = _tongue = null;
        _teethPaint = _voidPaint = _tonguePaint = null; _loaded = false;
    }

    /// <summary>Returns [upper, lower, void, tongue] renderers, or null when the asset is missing. The bundle loads once.
    /// The upper mesh sits under the hinge, offset back to the body origin, so it follows the jaw.</summary>
    internal static Renderer[] Build(Transform body, Transform hinge)
    {
        if (!Load()) return null;
        Renderer upper = Piece("MW_CofferUpper", hinge, _upper, _teethPaint, true);
        // Cancels the hinge's own offset. With the hinge at (0, 0.5, -0.3), the upper sits at (0,
        // -0.5, 0.3) under it, so its origin lands on the hinge's parent origin while the hinge
        // has no rotation or scale.
        upper.transform.localPosition = -hinge.localPosition;
        Renderer lower = Piece("MW_CofferLower", body, _lower, _teethPaint, true);
        // Pose relies on this order: index 1 is the lower jaw and index 3 the tongue.
        return new[] { upper, lower, Piece("MW_CofferMouth", body, _whirlpool, _voidPaint, false), Piece("MW_CofferTongue", body, _tongue, _tonguePaint, false) };
    }

    /// <summary>Body-local pose for the current jaw-open amount — lower jaw lift and tongue position — from
    /// CofferMouthRules.</summary>
    internal static void Pose(Renderer[] parts, float open)
    {
        (float lift, float tongueY, float tongueZ) = Content.CofferMouthRules.Pose(open);
        parts[1].transform.localPosition = Vector3.up * lift;
        parts[3].transform.localPosition = new Vector3(0f, tongueY, tongueZ);
    }

    private static Renderer Piece(string name, Transform parent, Mesh mesh, Material paint, bool receiveShadows = false)
    {
        // Takes the parent's layer, so the pieces are drawn and culled with the creature.
        var go = new GameObject(name) { layer = parent.gameObject.layer };
        go.transform.SetParent(parent, false);
        go.AddComponent<MeshFilter>().sharedMesh = mesh;
        var renderer = go.AddComponent<MeshRenderer>();
        renderer.sharedMaterial = paint;
        renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        renderer.receiveShadows = receiveShadows;
        renderer.enabled = false; // hidden until shown
        return renderer;
    }

    private static bool Load()
    {
        if (_loaded) return _bundle != null;
        // Set before loading so a failure is cached too; Build then returns null without retrying
        // until Clear.
        _loaded = true;
        using Stream s = typeof(CofferMouth).Assembly.GetManifestResourceStream(Resource);
        using var ms = new MemoryStream();
        if (s != null) { s.CopyTo(ms); _bundle = AssetBundle.LoadFromMemory(ms.ToArray()); }
        if (_bundle != null)
        {
            _upper = _bundle.LoadAsset<Mesh>(AssetPath + "upperfangs.asset");
            _lower = _bundle.LoadAsset<Mesh>(AssetPath + "lowerfangs.asset");
            _whirlpool = _bundle.LoadAsset<Mesh>(AssetPath + "voidwhirlpool.asset");
            _tongue = _bundle.LoadAsset<Mesh>(AssetPath + "coffertongue.asset");
            _teethPaint = _bundle.LoadAsset<Material>(AssetPath + "teethpaint.mat");
            _tonguePaint = _bundle.LoadAsset<Material>(AssetPath + "tonguepaint.mat");
            _voidPaint = _bundle.LoadAsset<Material>(AssetPath + "whirlpoolpaint.mat");
            // Unity's bool conversion is false for a missing asset. Only the teeth material's
            // shader is checked for support.
            if (_upper && _lower && _whirlpool && _tongue && _teethPaint && _teethPaint.shader.isSupported && _tonguePaint && _voidPaint) return true;
            // Clear resets _loaded, so it is set again to keep the failure from being retried.
            Clear(); _loaded = true; // partial bundle: free what loaded, fall back to the plain jaw
        }
        MwLog.WarnOnce("creatures.coffer.mouth", "The Coffer Lurker mouth assets could not be loaded.");
        return false;
    }
}
