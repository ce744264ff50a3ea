/*
 * Grows elite and boss creatures by a rank-based factor and tints their materials by their lead
 * mutation category, re-checking every tracked creature four times a second. A Driver on a
 * persistent host calls Sweep, which reads each non-player creature's elite state from its ZDO and
 * keeps one Body per tracked creature in Bodies. Fit changes scale by the ratio of the new factor
 * to the old one through the netview, then ApplyColor gathers material slots and lets the body's
 * tint ledger capture and compose them through one shared SlotComposer. Restore and RestoreColor
 * undo both. The static lists and the composer are scratch state shared by all bodies, so each
 * pass clears them before returning.
 */
using System;
using System.Collections.Generic;
using CyriBex.Core;
using UnityEngine;

namespace CyriBex.Creatures;

// Makes elites and bosses look bigger and tinted by their roll. A client-side presentation driven by the replicated elite state, with the scale set through the netview so the change reaches other clients too; it creates, drops, trades and saves nothing. Fitting is continuous rather than one-shot because the loot-growth wake-up also grows monsters through this same setter and could undo a one-shot fit.
public static class EliteVisuals
{
    /// <summary>
    /// Cached id of the `_Color` shader property, used both to pick slots in CollectSlots and to
    /// read and write the tint.
    /// </summary>
    static readonly int ColorId = Shader.PropertyToID("_Color");
    /// <summary>
    /// A key's presence means the creature is tracked. Destroyed characters stay as keys until
    /// Prune runs on every 16th sweep.
    /// </summary>
    static readonly Dictionary<Character, Body> Bodies = new();
    /// <summary>
    /// Holds dead keys during Prune, because Bodies cannot be changed while it is being enumerated.
    /// </summary>
    static readonly List<Character> Scratch = new();

    // Renderers and their shared materials are gathered whenever an elite is tinted, so both lists are reused rather than allocated per body; the per-frame renderer loops allocate nothing.
    static readonly List<Renderer> Renderers = new();
    static readonly List<Material> Materials = new();
    /// <summary>
    /// Filled by CollectSlots, consumed by one ledger Apply, then cleared by ApplyColor.
    /// </summary>
    static readonly List<Slot> Slots = new();
    /// <summary>
    /// A slot counts as alive while its renderer's Unity object has not been destroyed; the
    /// ledger's Forget and Restore are given this test.
    /// </summary>
    static readonly Func<Slot, bool> SlotAlive = slot => slot.Renderer;
    static readonly SlotComposer Composer = new();
    /// <summary>
    /// The capture, compose and restore delegates are kept in static fields so every pass hands the
    /// ledger the same instances.
    /// </summary>
    static readonly Func<Slot, Original> CaptureSlot = Capture;
    /// <summary>
    /// Binds the shared composer to one slot, then runs the composing rules. It depends on
    /// ApplyColor having set R, G, B, Strength and ShellStage first.
    /// </summary>
    static readonly Action<Slot, Original> ComposeSlot = (slot, original) =>
    {
        Composer.Bind(slot, original);
        EliteTintCompose.Run(Composer);
    };
    /// <summary>
    /// A captured block that was empty is written back as null, so a slot that had no block ends
    /// with none rather than an empty one.
    /// </summary>
    static readonly Action<Slot, Original> RestoreSlot = (slot, original) =>
        slot.Renderer.SetPropertyBlock(original.Block.isEmpty ? null : original.Block, slot.Index);

    sealed class Body
    {
        /// <summary>
        /// False forces a full Fit on the next sweep even when the factor, level and category all
        /// match.
        /// </summary>
        public bool Ready;
        public int Level;
        public string Category = "";
        /// <summary>
        /// The multiplier the look has folded into the local scale. Fit and Restore rescale from
        /// it, so it has to match what was really applied; 1 means unscaled.
        /// </summary>
        public float Factor = 1f;
        public bool Tinted;
        /// <summary>
        /// Set only through SetShellStage, already clamped. It is passed with the strength to
        /// EliteVisualRules.Tints and to each channel blend.
        /// </summary>
        public int ShellStage;

        // One ledger per body, so a renderer that came and went takes its record with it.
        public readonly EliteTintLedger<Slot, Original> Tint = new(null);
    }

    // A renderer and the material slot it paints, compared by the renderer's instance id and the slot index.
    struct Slot : IEquatable<Slot>
    {
        public Renderer Renderer;
        public int Index;
        /// <summary>
        /// The renderer's instance id, cached so Equals and GetHashCode never touch the renderer.
        /// For example, Id 1000 with Index 2 hashes to 31002.
        /// </summary>
        public int Id;

        public bool Equals(Slot other) => Id == other.Id && Index == other.Index;
        public override bool Equals(object other) => other is Slot slot && Equals(slot);
        public override int GetHashCode() => Id * 31 + Index;
    }

    // Two property blocks, no dictionary: `Work` is composed and written from then on, `Block` is what was there first. Restoring writes `Block` back.
    sealed class Original
    {
        public MaterialPropertyBlock Block;
        public MaterialPropertyBlock Work;
    }

    // One binding serves every renderer in every pass; the fields it exposes are the plain names the composer reads without knowing Unity's property calls.
    sealed class SlotComposer : IEliteTintSlot
    {
        /// <summary>
        /// Parameters for the current pass, written by ApplyColor before the ledger runs and read
        /// by Tint.
        /// </summary>
        public float R, G, B, Strength;
        public int ShellStage;

        Slot _slot;
        Original _original;
        Material _material;
        Shader _shader;
        /// <summary>
        /// The renderer-wide block, read without a slot index, which Tint falls back on for the
        /// colour.
        /// </summary>
        readonly MaterialPropertyBlock _live = new();

        /// <summary>
        /// Points the composer at one slot: its captured original, the shared material at the slot
        /// index (null when the index is past the renderer's materials, which makes Declared zero),
        /// that material's shader, and the renderer-wide block.
        /// </summary>
        public void Bind(Slot slot, Original original)
        {
            _slot = slot;
            _original = original;
            // The live block is read into a reused one instead of a fresh block per pass.
            slot.Renderer.GetSharedMaterials(Materials);
            _material = slot.Index < Materials.Count ? Materials[slot.Index] : null;
            // Cleared at once because CollectSlots uses the same list.
            Materials.Clear();
            _shader = _material ? _material.shader : null;
            slot.Renderer.GetPropertyBlock(_live);
        }

        /// <summary>
        /// Drops every reference after a pass, so the composer holds no renderer or material
        /// between sweeps.
        /// </summary>
        public void Clear()
        {
            _slot = default;
            _original = null;
            _material = null;
            _shader = null;
            _live.Clear();
        }

        public bool SlotEmpty => _original.Block.isEmpty;
        /// <summary>
        /// Seeds Work from the renderer-wide block rather than from the slot's own.
        /// </summary>
        public void TakeRenderer() => _slot.Renderer.GetPropertyBlock(_original.Work);
        // `Work` becomes exactly the property block the slot held, so the composed copy reads it back rather than remembering a second value.
        public void TakeSlot()
        {
            _slot.Renderer.SetPropertyBlock(_original.Block, _slot.Index);
            _slot.Renderer.GetPropertyBlock(_original.Work, _slot.Index);
        }
        /// <summary>
        /// Without a shader the count is zero, so any loop bounded by it does nothing.
        /// </summary>
        public int Declared => _shader ? _shader.GetPropertyCount() : 0;
        /// <summary>
        /// Both translate a shader property index into a name id through the bound shader, so
        /// callers pass only indices below Declared.
        /// </summary>
        public bool SlotHas(int property) => _original.Block.HasProperty(_shader.GetPropertyNameId(property));
        public bool RendererHas(int property) => _live.HasProperty(_shader.GetPropertyNameId(property));

        // Copied by the property's declared type, so each value goes back through the matching setter.
        public void CopyRenderer(int property)
        {
            int id = _shader.GetPropertyNameId(property);
            MaterialPropertyBlock work = _original.Work;
            // A property type not listed here is not copied.
            switch (_shader.GetPropertyType(property))
            {
                case UnityEngine.Rendering.ShaderPropertyType.Color: work.SetColor(id, _live.GetColor(id)); break;
                case UnityEngine.Rendering.ShaderPropertyType.Vector: work.SetVector(id, _live.GetVector(id)); break;
                case UnityEngine.Rendering.ShaderPropertyType.Float:
                case UnityEngine.Rendering.ShaderPropertyType.Range: work.SetFloat(id, _live.GetFloat(id)); break;
                case UnityEngine.Rendering.ShaderPropertyType.Int: work.SetInteger(id, _live.GetInteger(id)); break;
                case UnityEngine.Rendering.ShaderPropertyType.Texture:
                    Texture texture = _live.GetTexture(id);
                    // A missing texture is not copied, so Work keeps whatever it already held for
                    // that id.
                    if (texture) work.SetTexture(id, texture);
                    break;
            }
        }

        public void Tint()
        {
            // The tint goes over the slot's own colour, else the renderer's, else the material's, else white.
            MaterialPropertyBlock block = _original.Work;
            Color from = _original.Block.HasColor(ColorId) ? _original.Block.GetColor(ColorId)
                : _live.HasColor(ColorId) ? _live.GetColor(ColorId)
                : _material ? _material.GetColor(ColorId) : Color.white;
            // Each channel is blended by RimehideMoveRules.TintChannel with its own fixed weight
            // and the shell stage. Alpha is kept from the source colour.
            float strength = Strength;
            block.SetColor(ColorId, new Color(
                RimehideMoveRules.TintChannel(from.r, R, strength, 0.72f, ShellStage),
                RimehideMoveRules.TintChannel(from.g, G, strength, 0.88f, ShellStage),
                RimehideMoveRules.TintChannel(from.b, B, strength, 1f, ShellStage),
                from.a));
            // The composed Work block goes to this slot index and replaces the slot's current
            // per-slot block.
            _slot.Renderer.SetPropertyBlock(block, _slot.Index);
        }
    }

    // Lives on its own host object, created by `Init`.
    sealed class Driver : MonoBehaviour
    {
        /// <summary>
        /// Game time before which Update does nothing; this caps sweeps at four a second.
        /// </summary>
        float _next;

        void Update()
        {
            if (Time.time < _next) return;
            _next = Time.time + EliteVisualRules.SweepSeconds;
            // A loading screen still destroys live creatures outside the streamed zone, so every body is dropped there; one that survives is refitted by the next sweep.
            if (ZNetScene.instance == null)
            {
                if (Bodies.Count > 0) Bodies.Clear();
                return;
            }
            // A failing sweep is logged once under a fixed key, and the next tick tries again.
            try { Sweep(); }
            catch (Exception ex) { MwLog.WarnOnce("elites.visuals", "Elite look failed: " + ex.Message); }
        }
    }

    /// <summary>
    /// ZDO float holding the growth multiplier already folded into the replicated scale. A missing
    /// key reads as 0, which means none has been applied.
    /// </summary>
    const string AppliedGrowthKey = "MW_DevourAppliedGrowth";
    static GameObject _host;
    /// <summary>
    /// Counts sweeps so Prune runs on every 16th one.
    /// </summary>
    static int _sweeps;

    /// <summary>
    /// The host survives scene loads. TearDown is registered so the whole look can be undone on
    /// shutdown.
    /// </summary>
    public static void Init()
    {
        _host = new GameObject("CyriBex.EliteVisualsHost");
        UnityEngine.Object.DontDestroyOnLoad(_host);
        _host.AddComponent<Driver>();
        LedgerTrack.Object(_host, "creatures elite visuals host");
        Ledger.Add("creatures elite visuals state", TearDown);
    }

    /// <summary>
    /// Every tracked body is restored before the dictionary is emptied, so scale and colour go back
    /// while the references still exist.
    /// </summary>
    static void TearDown()
    {
        foreach (var body in Bodies) Restore(body.Key, body.Value);
        Bodies.Clear();
        Scratch.Clear();
        Renderers.Clear();
        Materials.Clear();
        Slots.Clear();
        if (_host) UnityEngine.Object.Destroy(_host);
        _host = null;
        _sweeps = 0;
    }

    /// <summary>
    /// Debug text, for example "look level=2 category=- scale=1.25 tinted=False localScale=1.250";
    /// an empty category prints as "-".
    /// </summary>
    internal static string Describe(Character c)
    {
        if (!c || !Bodies.TryGetValue(c, out Body body)) return "look=none";
        return "look level=" + body.Level
            + " category=" + (body.Category.Length == 0 ? "-" : body.Category)
            + " scale=" + body.Factor.ToString("0.00")
            + " tinted=" + body.Tinted
            + " localScale=" + c.transform.localScale.x.ToString("0.000");
    }

    static void Sweep()
    {
        // Pre-increment, so Prune runs on the 16th, 32nd and later sweeps.
        if (++_sweeps % 16 == 0) Prune();
        foreach (Character character in Character.GetAllCharacters())
        {
            if (!character || character.IsPlayer() || !character.m_nview || !character.m_nview.IsValid()) continue;
            // A dormant coffer-garnished monster loses whatever of it was fit before, and is fit again once it wakes.
            if (CofferLook.Dormant(character))
            {
                // The Body stays in Bodies, but Ready, Level and Category are reset so the
                // creature is fitted afresh when it wakes.
                if (Bodies.TryGetValue(character, out Body dormant)) { Restore(character, dormant); dormant.Ready = false; dormant.Level = 0; dormant.Category = ""; }
                continue;
            }
            ZDO zdo = character.m_nview.GetZDO();
            if (zdo == null) continue;
            EliteRules.Elite elite;
            // A ZDO that Elites.Read throws on is skipped for this sweep only.
            try { elite = Elites.Read(zdo); }
            catch (Exception) { continue; }
            bool had = Bodies.TryGetValue(character, out Body body);
            if (!elite.Is && !had) continue; // The common case (every wild animal): nothing to do, nothing tracked.
            // A first sighting only creates the Body. Fitting starts on the next sweep, a quarter
            // second later.
            if (!had) { Bodies[character] = new Body(); continue; }
            // A tracked creature that is no longer elite still reaches the fit below, with an
            // empty category.
            string category = elite.Is ? EliteVisualRules.LeadCategory(elite.MutationIds) : "";
            // When the game replicates scale, growth goes through the ZDO in FitSyncedGrowth and
            // the factor leaves it out. Otherwise growth is multiplied into the factor: a rank
            // factor of 1.2 with growth 1.5 gives 1.8.
            bool synced = ScaleSynced(character);
            float growth = Elites.DevouringGrowth(character);
            if (synced) FitSyncedGrowth(character, zdo, growth);
            float factor = EliteVisualRules.ScaleFactor(elite.Level, character.IsBoss(), synced) * (synced ? 1f : growth);
            // Steady state is some float compares, no garbage: this runs for every creature, every quarter second.
            if (body.Ready && Mathf.Approximately(body.Factor, factor) && !EliteVisualRules.NeedsRefit(body.Level, body.Category, elite.Level, category))
            {
                // Level, category and factor are unchanged, so only the colour may need
                // repainting.
                if (body.Tinted && TintStale(character, body)) ApplyColor(character, body, elite.Level, category);
                continue;
            }
            Fit(character, body, elite.Level, category, factor);
        }
    }

    // The transform is set through the netview: a direct transform change on a networked object is overwritten on the next sync, so the scale would flap between looks. Only the factor ratio moves the scale, so the loot-growth wake-up can land in between without the look fighting it. The colour is per client and never synced.
    static void Fit(Character c, Body body, int level, string category, float factor)
    {
        // The scale is touched only when the factor really changed.
        if (!Mathf.Approximately(factor, body.Factor))
        {
            Vector3 scale = c.transform.localScale;
            c.m_nview.SetLocalScale(new Vector3(
                EliteVisualRules.Rescale(scale.x, body.Factor, factor),
                EliteVisualRules.Rescale(scale.y, body.Factor, factor),
                EliteVisualRules.Rescale(scale.z, body.Factor, factor)));
            // Updated after the set, so the next Fit rescales from the factor that is now applied.
            body.Factor = factor;
        }
        ApplyColor(c, body, level, category);
        body.Level = level;
        body.Category = category;
        body.Ready = true;
    }

    // The owner records the growth it applied on the ZDO and scales by the ratio, so taking it off later removes exactly that; other clients copy the replicated scale.
    static void FitSyncedGrowth(Character c, ZDO zdo, float growth)
    {
        // Scale vectors and the applied-growth value live on the ZDO so every client sees the same
        // numbers.
        float applied = zdo.GetFloat(AppliedGrowthKey, 0f);
        // Nothing applied and no growth: the key is never written, so the common case leaves the
        // ZDO alone.
        if (applied == 0f && growth == 1f) return;
        if (!zdo.IsOwner())
        {
            // A zero vector means no scale has been replicated yet, so it is not copied.
            Vector3 synced = zdo.GetVec3(ZDOVars.s_scaleHash, Vector3.zero);
            if (synced != Vector3.zero && c.transform.localScale != synced) c.transform.localScale = synced;
            return;
        }
        // A missing, NaN or out-of-range record counts as 1. For example, no key (0) with growth
        // 1.4 scales by 1.4/1 and records 1.4; growth falling back to 1 later scales by 1/1.4 and
        // records 1.
        if (applied is < 1f or > 2f || float.IsNaN(applied)) applied = 1f;
        if (Mathf.Approximately(applied, growth)) return;
        Vector3 next = c.transform.localScale * (growth / applied);
        c.m_nview.SetLocalScale(next);
        // The new scale is written both through the netview and into the ZDO scale hash, so
        // non-owners copy the same vector at the step above.
        zdo.Set(ZDOVars.s_scaleHash, next);
        zdo.Set(AppliedGrowthKey, growth);
    }

    internal static void SetShellStage(Character c, int stage)
    {
        if (!c) return;
        // An untracked creature at stage 0 needs nothing. Any other stage creates a Body, which is
        // not Ready and so is also fitted by the next sweep.
        if (!Bodies.TryGetValue(c, out Body body))
        {
            if (stage == 0) return;
            Bodies[c] = body = new Body();
        }
        stage = RimehideMoveRules.ClampStage(stage);
        // An unchanged stage skips the repaint.
        if (body.ShellStage == stage) return;
        body.ShellStage = stage;
        // Repaint at once from the replicated state rather than waiting for the next sweep.
        ZDO zdo = c.m_nview != null && c.m_nview.IsValid() ? c.m_nview.GetZDO() : null;
        // With no ZDO the default Elite gives level 0 and an empty category.
        EliteRules.Elite elite = zdo == null ? default : Elites.Read(zdo);
        ApplyColor(c, body, elite.Level, elite.Is ? EliteVisualRules.LeadCategory(elite.MutationIds) : "");
    }

    static void ApplyColor(Character c, Body body, int level, string category)
    {
        // While the Tendriler glow paints this creature's renderers, the tint leaves them alone.
        if (TendrilerSweep.GlowActive(c)) return;
        float strength = EliteVisualRules.TintStrength(level, c.IsBoss());
        float r = 1f, g = 1f, b = 1f;
        // A strength that is not positive (NaN included) skips the colour lookup, so r, g and b
        // stay white. An unknown category also zeroes the strength.
        if (!(strength > 0f) || !EliteVisualRules.TryCategoryColor(category, out r, out g, out b)) strength = 0f;
        // No tint, or no graphics device, puts the original colours back.
        if (!EliteVisualRules.Tints(strength, body.ShellStage) || SystemInfo.graphicsDeviceType == UnityEngine.Rendering.GraphicsDeviceType.Null)
        {
            RestoreColor(c, body);
            return;
        }
        // Fresh slots are gathered first, then ledger records whose renderers were destroyed are
        // dropped before the new pass.
        CollectSlots(c);
        body.Tint.Forget(SlotAlive);
        // Publishes the pass's parameters to the shared composer before the ledger runs it once per slot.
        Composer.R = r; Composer.G = g; Composer.B = b; Composer.Strength = strength; Composer.ShellStage = body.ShellStage;
        body.Tint.Apply(Slots, CaptureSlot, ComposeSlot);
        // Both shared scratch objects are emptied before the next body's pass.
        Composer.Clear();
        Slots.Clear();
        // Tinted follows whether the ledger holds any record, not whether any slot was found this
        // pass.
        body.Tinted = body.Tint.Count > 0;
    }

    static void RestoreColor(Character c, Body body)
    {
        // Read before Restore empties the ledger.
        bool wasTinted = body.Tint.Count > 0;
        // Each slot goes back to exactly the block it had before, not to no block: a block written for another feature on a shared renderer survives this restore.
        body.Tint.Restore(SlotAlive, RestoreSlot);
        body.Tinted = false;
        // When a tint was taken off, the Tendriler glow recaptures the restored colours.
        if (wasTinted) TendrilerSweep.Recapture(c);
    }

    // A slot's original is its own per-material property block, read before any tint is written.
    static Original Capture(Slot slot)
    {
        // Each slot gets two fresh blocks: one keeps the original and one is composed into.
        Original original = new() { Block = new MaterialPropertyBlock(), Work = new MaterialPropertyBlock() };
        slot.Renderer.GetPropertyBlock(original.Block, slot.Index);
        return original;
    }

    // Every skinned or plain mesh renderer under the creature, with each material slot that has a colour.
    static void CollectSlots(Character c)
    {
        Slots.Clear();
        Renderers.Clear();
        // The true argument includes inactive children, so renderers that are hidden now are
        // tinted too.
        c.GetComponentsInChildren(true, Renderers);
        for (int r = 0; r < Renderers.Count; r++)
        {
            // Other renderer types, such as particle or line renderers, are skipped.
            if (!(Renderers[r] is SkinnedMeshRenderer) && !(Renderers[r] is MeshRenderer)) continue;
            // The Rimehide ice plate keeps its own colour.
            if (Renderers[r].name == "Rimehide ice plate") continue;
            Renderers[r].GetSharedMaterials(Materials);
            for (int i = 0; i < Materials.Count; i++)
            {
                // The material index i is the same index later passed to SetPropertyBlock, so a
                // slot maps to exactly one material.
                if (!Materials[i] || !Materials[i].HasProperty(ColorId)) continue;
                Slots.Add(new Slot { Renderer = Renderers[r], Index = i, Id = Renderers[r].GetInstanceID() });
            }
        }
        Renderers.Clear();
        Materials.Clear();
    }

    // With no Tendriler glow over it, a tinted creature is painted again on each sweep.
    static bool TintStale(Character c, Body body) => !TendrilerSweep.GlowActive(c);

    // Makes the next sweep fit this creature again even though its level and category have not changed.
    internal static void RefitTint(Character c)
    {
        if (!c || !Bodies.TryGetValue(c, out Body body)) return;
        // Only Ready is cleared; the stored factor stays, so the refit changes scale only if the
        // factor differs.
        body.Ready = false;
    }

    // Whether the game replicates this creature's scale.
    static bool ScaleSynced(Character c)
    {
        // Either the netview syncs the initial scale or a ZSyncTransform syncs scale.
        if (c.m_nview != null && c.m_nview.m_syncInitialScale) return true;
        var synced = c.GetComponent<ZSyncTransform>();
        return synced && synced.m_syncScale;
    }

    static void Restore(Character c, Body body)
    {
        if (!c || body == null) return;
        // A synced creature owned here has its applied growth taken back through the replicated scale; the look's own factor is then divided out of the local scale.
        if (c.m_nview != null && c.m_nview.IsValid() && c.m_nview.IsOwner() && ScaleSynced(c)) FitSyncedGrowth(c, c.m_nview.GetZDO(), 1f);
        // Here the scale is set through the netview when there is one. Factor goes back to 1 so a
        // later Fit rescales from unscaled.
        if (!Mathf.Approximately(body.Factor, 1f))
        {
            Vector3 scale = c.transform.localScale;
            Vector3 restored = new Vector3(
                EliteVisualRules.Rescale(scale.x, body.Factor, 1f),
                EliteVisualRules.Rescale(scale.y, body.Factor, 1f),
                EliteVisualRules.Rescale(scale.z, body.Factor, 1f));
            if (c.m_nview != null) c.m_nview.SetLocalScale(restored);
            else c.transform.localScale = restored;
            body.Factor = 1f;
        }
        RestoreColor(c, body);
    }

    static void Prune()
    {
        Scratch.Clear();
        // Unity's bool conversion is false for destroyed characters. Their keys are collected
        // first and removed in a second loop.
        foreach (Character character in Bodies.Keys) if (!character) Scratch.Add(character);
        foreach (Character character in Scratch) Bodies.Remove(character);
        Scratch.Clear();
    }
}
