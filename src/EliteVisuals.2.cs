using System;
using System.Collections.Generic;
using CyriBex.Core;
using UnityEngine;
using UnityEngine.Rendering;

namespace CyriBex.Creatures;

/// <summary>
/// Makes an elite amplified visibly (size + tint); recomputed from the replicated level so it is seen on creatures we do not own.
/// </summary>
public static class EliteVisuals
{
    /// <summary>The material property block colour field.</summary>
    private static readonly int ColorId = Shader.PropertyToID("_Color");

    /// <summary>Per-creature state: the applied scale, a ready flag, and the original blocks saved before tinting so they can be returned untouched.</summary>
    private sealed class Body
    {
        /// <summary>True once the look has been fitted — "size 1" alone cannot tell a fitted look from an unfitted one.</summary>
        public bool Ready;

        /// <summary>The scale factor currently applied on top of the unamplified model.</summary>
        public float Factor = 1f;

        /// <summary>The level whose look is applied, so a change in rank is the only thing that triggers rework.</summary>
        public int Level;

        /// <summary>
        /// Lead category of the applied look. Empty when the creature is not elite or was reset
        /// while dormant.
        /// </summary>
        public string Category = "";
        /// <summary>
        /// True while at least one slot holds our tint. Set from the ledger count after each pass.
        /// </summary>
        public bool Tinted;
        /// <summary>
        /// Always stored clamped. Only SetShellStage changes it.
        /// </summary>
        public int ShellStage;
        /// <summary>
        /// Keyed by slot, holding the block saved before the first tint, so a restore returns the
        /// look from before tinting rather than a previous tint.
        /// </summary>
        public readonly EliteTintLedger<Slot, Original> Tint = new(null);
    }

    /// <summary>One material slot of one renderer — everything the restoring pass needs to put the look back.</summary>
    private struct Slot : IEquatable<Slot>
    {
        /// <summary>
        /// Not part of equality or the hash, so a slot is identified by renderer instance id and
        /// material index alone.
        /// </summary>
        public Renderer Renderer;
        public int Index;
        public int Id;

        public bool Equals(Slot other)
        {
            return Id == other.Id && Index == other.Index;
        }

        public override bool Equals(object other)
        {
            return other is Slot slot && Equals(slot);
        }

        public override int GetHashCode()
        {
            // Example: Id 5 and Index 2 hash to 157. Large ids wrap silently in the default
            // unchecked context.
            return Id * 31 + Index;
        }
    }

    /// <summary>A slot's own block saved before tinting, and the working block the tint is built in.</summary>
    private sealed class Original
    {
        public MaterialPropertyBlock Block;
        public MaterialPropertyBlock Work;
    }

    /// <summary>Binds one slot so the shared tint composer can read and tint it.</summary>
    private sealed class SlotComposer : IEliteTintSlot
    {
        private Slot _slot;
        private Original _original;
        private Material _material;
        private Shader _shader;
        private readonly MaterialPropertyBlock _live = new();

        /// <summary>The red channel of the category colour.</summary>
        public float R;

        /// <summary>The green channel of the category colour.</summary>
        public float G;

        /// <summary>The blue channel of the category colour.</summary>
        public float B;

        /// <summary>How strongly the colour is blended in.</summary>
        public float Strength;

        /// <summary>The creature's current shell stage.</summary>
        public int ShellStage;

        /// <summary>
        /// Binds a slot and its saved original, reading the slot's material, shader and the renderer's live block.
        /// </summary>
        /// <param name="slot">The slot to bind.</param>
        /// <param name="original">The blocks saved for the slot.</param>
        public void Bind(Slot slot, Original original)
        {
            _slot = slot;
            _original = original;
            // Borrows the shared Materials buffer and clears it straight after, so the buffer is
            // empty again when the caller next fills it.
            slot.Renderer.GetSharedMaterials(Materials);
            // An index past the material count binds no material. The shader is then null and
            // Declared reports 0.
            _material = slot.Index < Materials.Count ? Materials[slot.Index] : null;
            Materials.Clear();
            _shader = _material == null ? null : _material.shader;
            // Without an index this reads the renderer-wide block, not the slot's own.
            slot.Renderer.GetPropertyBlock(_live);
        }

        /// <summary>
        /// Releases the bound slot.
        /// </summary>
        public void Clear()
        {
            _slot = default(Slot);
            _original = null;
            _material = null;
            _shader = null;
            _live.Clear();
        }

        /// <summary>Whether the slot's saved block is empty.</summary>
        public bool SlotEmpty => _original.Block.isEmpty;

        /// <summary>
        /// Reads the renderer-wide block into the working block.
        /// </summary>
        public void TakeRenderer() => _slot.Renderer.GetPropertyBlock(_original.Work);

        /// <summary>
        /// Puts the saved slot block back and reads it into the working block.
        /// </summary>
        public void TakeSlot()
        {
            // Writes the saved original back first, so the working block starts from the look
            // before tinting and a repeated tint does not stack on the last one.
            _slot.Renderer.SetPropertyBlock(_original.Block, _slot.Index);
            _slot.Renderer.GetPropertyBlock(_original.Work, _slot.Index);
        }

        /// <summary>The number of properties the slot's shader declares.</summary>
        public int Declared => _shader == null ? 0 : _shader.GetPropertyCount();
        /// <summary>
        /// Whether the saved slot block sets the given shader property.
        /// </summary>
        /// <param name="property">The shader property index.</param>
        /// <returns>True when the slot block has the property.</returns>
        public bool SlotHas(int property) => _original.Block.HasProperty(_shader.GetPropertyNameId(property));
        /// <summary>
        /// Whether the renderer-wide block sets the given shader property.
        /// </summary>
        /// <param name="property">The shader property index.</param>
        /// <returns>True when the renderer block has the property.</returns>
        public bool RendererHas(int property) => _live.HasProperty(_shader.GetPropertyNameId(property));
        /// <summary>
        /// Copies one property from the renderer-wide block into the working block.
        /// </summary>
        /// <param name="property">The shader property index.</param>
        public void CopyRenderer(int property)
        {
            int id = _shader.GetPropertyNameId(property);
            MaterialPropertyBlock block = _original.Work;
            switch (_shader.GetPropertyType(property))
            {
                case ShaderPropertyType.Color:
                    block.SetColor(id, _live.GetColor(id));
                    break;
                case ShaderPropertyType.Vector:
                    block.SetVector(id, _live.GetVector(id));
                    break;
                case ShaderPropertyType.Float:
                case ShaderPropertyType.Range:
                    block.SetFloat(id, _live.GetFloat(id));
                    break;
                case ShaderPropertyType.Int:
                    block.SetInteger(id, _live.GetInteger(id));
                    break;
                // A missing texture is left unset rather than written into the working block.
                case ShaderPropertyType.Texture:
                    Texture source = _live.GetTexture(id);
                    if (source != null) block.SetTexture(id, source);
                    break;
            }
        }

        /// <summary>
        /// Blends the category colour into the slot's base colour and applies the working block.
        /// </summary>
        public void Tint()
        {
            MaterialPropertyBlock block = _original.Work;
            // Base colour comes from the saved slot block first, then the renderer-wide block,
            // then the material, else white. Reading the saved block keeps repeated passes from
            // compounding the tint.
            Color color = _original.Block.HasColor(ColorId) ? _original.Block.GetColor(ColorId)
                : _live.HasColor(ColorId) ? _live.GetColor(ColorId)
                : _material != null ? _material.GetColor(ColorId)
                : Color.white;
            // Each channel gets its own fixed fourth argument. Alpha is carried over unchanged.
            block.SetColor(ColorId, new Color(
                RimehideMoveRules.TintChannel(color.r, R, Strength, 0.72f, ShellStage),
                RimehideMoveRules.TintChannel(color.g, G, Strength, 0.88f, ShellStage),
                RimehideMoveRules.TintChannel(color.b, B, Strength, 1f, ShellStage),
                color.a));
            // Only this material index is written; other slots of the renderer keep their blocks.
            _slot.Renderer.SetPropertyBlock(block, _slot.Index);
        }
    }

    /// <summary>
    /// Shared buffers reused by every pass. They are touched only from the driver's main-thread
    /// sweep and the calls it makes, and each is emptied after use.
    /// </summary>
    private static GameObject _host;
    private static readonly Dictionary<Character, Body> Bodies = new();
    private static readonly List<Character> Scratch = new();
    private static readonly List<Renderer> Renderers = new();
    private static readonly List<Material> Materials = new();
    private static readonly List<Slot> Slots = new();

    /// <summary>The reusable transaction delegate for one slot pass.</summary>
    private static readonly Func<Slot, bool> SlotAlive = slot => slot.Renderer != null;

    /// <summary>The slot pass's heap frame, bound before each transaction and released with it.</summary>
    private static readonly SlotComposer Composer = new();

    /// <summary>The reusable transaction delegate for one slot pass.</summary>
    private static readonly Func<Slot, Original> CaptureSlot = Capture;

    /// <summary>The reusable transaction delegate for one slot pass.</summary>
    private static readonly Action<Slot, Original> ComposeSlot = (slot, original) =>
    {
        Composer.Bind(slot, original);
        EliteTintCompose.Run(Composer);
    };

    /// <summary>The reusable transaction delegate for one slot pass.</summary>
    private static readonly Action<Slot, Original> RestoreSlot = (slot, original) =>
        slot.Renderer.SetPropertyBlock(original.Block.isEmpty ? null : original.Block, slot.Index);

    /// <summary>
    /// Creates the host that drives the sweeps and registers the teardown.
    /// </summary>
    public static void Init()
    {
        _host = new GameObject("CyriBex.EliteVisualsHost");
        // Keeps the driver alive across scene loads. Scene loss is handled in Driver.Update
        // instead.
        UnityEngine.Object.DontDestroyOnLoad(_host);
        _host.AddComponent<Driver>();
        LedgerTrack.Object(_host, "creatures elite visuals host");
        // The teardown runs Restore on every tracked creature before the state is dropped.
        Ledger.Add("creatures elite visuals state", TearDown);
    }

    /// <summary>
    /// Releases retained scene state and cached handles.
    /// </summary>
    private static void TearDown()
    {
        // Restore first, so scales and colours go back before the records that undo them are
        // cleared.
        foreach (KeyValuePair<Character, Body> pair in Bodies)
        {
            Restore(pair.Key, pair.Value);
        }

        Bodies.Clear();
        Scratch.Clear();
        Renderers.Clear();
        Materials.Clear();
        Slots.Clear();
        if (_host != null) UnityEngine.Object.Destroy(_host);
        _host = null;
        _sweeps = 0;
    }

    /// <summary>Describes one creature's visible look for the console.</summary>
    internal static string Describe(Character c)
    {
        return c == null || !Bodies.TryGetValue(c, out Body body)
            ? "look=none"
            : "look level=" + body.Level + " category=" + (body.Category.Length == 0 ? "-" : body.Category)
                + " scale=" + body.Factor.ToString("0.00") + " tinted=" + body.Tinted
                + " localScale=" + c.transform.localScale.x.ToString("0.000");
    }

    /// <summary>Counts sweeps so pruning runs on every sixteenth.</summary>
    private static int _sweeps;

    /// <summary>
    /// Makes one pass: applies, refreshes or removes the look on every known creature as its replicated elite data indicates, and prunes dead entries.
    /// </summary>
    private static void Sweep()
    {
        // At four sweeps a second, entries for destroyed creatures are pruned about every four
        // seconds.
        if (++_sweeps % 16 == 0) Prune();
        foreach (Character c in Character.GetAllCharacters())
        {
            if (c == null || c.IsPlayer() || c.m_nview == null || !c.m_nview.IsValid()) continue;
            // A dormant creature drops its look until it is woken again.
            if (CofferLook.Dormant(c))
            {
                // Level and Category are reset along with Ready, so waking forces a full fit even
                // if the elite data is unchanged.
                if (Bodies.TryGetValue(c, out Body dormant))
                {
                    Restore(c, dormant);
                    dormant.Ready = false;
                    dormant.Level = 0;
                    dormant.Category = "";
                }
                continue;
            }
            ZDO zdo = c.m_nview.GetZDO();
            if (zdo == null) continue;
            EliteRules.Elite elite;
            try
            {
                // A record that fails to read skips this creature for one sweep only; its current
                // look stays as it is.
                elite = Elites.Read(zdo);
            }
            catch (Exception)
            {
                continue;
            }

            bool tracked = Bodies.TryGetValue(c, out Body body);
            // Only meaningful for a tracked creature. A non-elite compares against an empty
            // category, so a tracked creature that loses elite status is refitted to the plain
            // look.
            bool changed = tracked && (!body.Ready
                || EliteVisualRules.NeedsRefit(body.Level, body.Category, elite.Level,
                    elite.Is ? EliteVisualRules.LeadCategory(elite.MutationIds) : ""));
            if (!elite.Is && !tracked) continue;

            if (!tracked)
            {
                // A first sighting only registers the creature. Ready starts false, so the fit
                // happens on the next sweep, 0.25 s later.
                Bodies[c] = new Body();
                continue;
            }

            if (!changed)
            {
                // TintStale is true whenever no plate glow is active, so an unchanged tinted
                // creature is recoloured on every sweep.
                if (body.Tinted && TintStale(c, body))
                    ApplyColor(c, body, elite.Level, elite.Is ? EliteVisualRules.LeadCategory(elite.MutationIds) : "");
                continue;
            }

            Fit(c, body, elite.Level, elite.Is ? EliteVisualRules.LeadCategory(elite.MutationIds) : "");
        }
    }

    /// <summary>
    /// Rescales the creature for its level, reapplies the tint and records the applied look.
    /// </summary>
    private static void Fit(Character c, Body body, int level, string category)
    {
        bool boss = c.IsBoss();
        float factor = EliteVisualRules.ScaleFactor(level, boss, ScaleSynced(c));
        // The scale is changed relative to the factor already applied, so the unamplified size
        // stays recoverable through Restore.
        if (!Mathf.Approximately(factor, body.Factor))
        {
            Vector3 scale = c.transform.localScale;
            c.transform.localScale = new Vector3(
                EliteVisualRules.Rescale(scale.x, body.Factor, factor),
                EliteVisualRules.Rescale(scale.y, body.Factor, factor),
                EliteVisualRules.Rescale(scale.z, body.Factor, factor));
            // Recorded so the next fit and Restore can divide this factor back out.
            body.Factor = factor;
        }

        ApplyColor(c, body, level, category);
        // The applied look is recorded only after scale and colour are done, so an exception above
        // leaves Ready false and the next sweep retries.
        body.Level = level;
        body.Category = category;
        body.Ready = true;
    }

    /// <summary>
    /// Applies the immediately observed shell state without waiting for the delayed replication sweep.
    /// </summary>
    /// <param name="c">The creature that is changing state.</param>
    /// <param name="stage">The current shell stage being applied.</param>
    internal static void SetShellStage(Character c, int stage)
    {
        if (c == null) return;
        if (!Bodies.TryGetValue(c, out Body body))
        {
            // Stage 0 on an untracked creature needs no entry, because that is already its look.
            if (stage == 0) return;
            Bodies[c] = body = new Body();
        }
        // Clamped before the comparison, so stages that clamp to the current value do nothing.
        stage = RimehideMoveRules.ClampStage(stage);
        if (body.ShellStage == stage) return;
        body.ShellStage = stage;
        ZDO zdo = c.m_nview != null && c.m_nview.IsValid() ? c.m_nview.GetZDO() : null;
        // Without a valid ZDO the default elite is used, which gives an empty category.
        EliteRules.Elite elite = zdo == null ? default(EliteRules.Elite) : Elites.Read(zdo);
        // Unlike Fit, this recolours only. Level, Category and Ready are left as they are.
        ApplyColor(c, body, elite.Level, elite.Is ? EliteVisualRules.LeadCategory(elite.MutationIds) : "");
    }

    /// <summary>
    /// Colours every useful material slot by the creature's elite category, scaled with the level.
    /// </summary>
    private static void ApplyColor(Character c, Body body, int level, string category)
    {
        // While a plate glow is active it owns the slot colours; tinting now would save the glow as our original.
        if (TendrilerSweep.GlowActive(c)) return;
        float strength = EliteVisualRules.TintStrength(level, c.IsBoss());
        float r = 1f, g = 1f, b = 1f;
        // A zero strength or a category without a colour turns the tint off entirely.
        if (strength > 0f && EliteVisualRules.TryCategoryColor(category, out r, out g, out b)) { }
        else strength = 0f;

        // With no graphics device there is nothing to draw, so any existing tint is removed
        // instead of applied.
        if (!EliteVisualRules.Tints(strength, body.ShellStage) || SystemInfo.graphicsDeviceType == GraphicsDeviceType.Null)
        {
            RestoreColor(c, body);
            return;
        }

        CollectSlots(c);
        // The ledger is given the liveness test before this pass's slots are applied.
        body.Tint.Forget(SlotAlive);
        // ComposeSlot reads these values from the shared composer, so they must be set before
        // Apply.
        Composer.R = r;
        Composer.G = g;
        Composer.B = b;
        Composer.Strength = strength;
        Composer.ShellStage = body.ShellStage;
        body.Tint.Apply(Slots, CaptureSlot, ComposeSlot);
        // Dropped afterwards so no renderer stays referenced between passes.
        Composer.Clear();
        Slots.Clear();
        body.Tinted = body.Tint.Count > 0;
    }

    /// <summary>Puts every saved slot block of a still-living renderer back and clears the tint.</summary>
    private static void RestoreColor(Character c, Body body)
    {
        // Read before Restore empties the ledger, so the glow recaptures only when a tint was
        // actually removed.
        bool tinted = body.Tint.Count > 0;
        body.Tint.Restore(SlotAlive, RestoreSlot);
        body.Tinted = false;
        // With the tint gone, the glow takes its snapshot of the plates again.
        if (tinted) TendrilerSweep.Recapture(c);
    }

    /// <summary>
    /// Saves the slot's current block into a new original, without changing renderer state.
    /// </summary>
    private static Original Capture(Slot slot)
    {
        // Two separate blocks: the tint is built in Work, so the saved Block keeps the original
        // untouched.
        Original original = new()
        {
            Block = new MaterialPropertyBlock(),
            Work = new MaterialPropertyBlock()
        };
        slot.Renderer.GetPropertyBlock(original.Block, slot.Index);
        return original;
    }

    /// <summary>
    /// Rebuilds the reusable slot buffer from the creature's current renderers.
    /// </summary>
    private static void CollectSlots(Character c)
    {
        Slots.Clear();
        Renderers.Clear();
        // Inactive children are included, so parts that are switched on later are tinted too.
        c.GetComponentsInChildren(true, Renderers);
        foreach (Renderer renderer in Renderers)
        {
            // Only mesh and skinned mesh renderers are tinted; every other renderer type is left
            // alone.
            if (!(renderer is SkinnedMeshRenderer) && !(renderer is MeshRenderer)) continue;
            // The ice plate is left to the plate glow, which owns its colours.
            if (renderer.name == "Rimehide ice plate") continue;
            renderer.GetSharedMaterials(Materials);
            for (int i = 0; i < Materials.Count; i++)
            {
                // Null materials and materials without _Color have nothing to tint.
                if (Materials[i] == null || !Materials[i].HasProperty(ColorId)) continue;
                Slots.Add(new Slot { Renderer = renderer, Index = i, Id = renderer.GetInstanceID() });
            }
        }

        Renderers.Clear();
        Materials.Clear();
    }

    /// <summary>Whether our tint may be reapplied, which is the case while no plate glow has taken the colours over.</summary>
    private static bool TintStale(Character c, Body body)
    {
        // The body is not consulted; only the glow decides.
        bool glow = TendrilerSweep.GlowActive(c);
        return !glow;
    }

    /// <summary>Marks a tracked creature so the next sweep fits its look again.</summary>
    internal static void RefitTint(Character c)
    {
        if (c == null || !Bodies.TryGetValue(c, out Body body)) return;
        // Only clears Ready; the next sweep then refits scale and tint.
        body.Ready = false;
    }


    /// <summary>
    /// Whether the creature's scale already replicates itself, so we must not also apply it. Vanilla creatures get the character's own ZNetView.m_syncInitialScale, the ZSyncTransform m_syncScale, or both.
    /// </summary>
    private static bool ScaleSynced(Character c)
    {
        // The result is passed to ScaleFactor, so a scale that already replicates is not applied a
        // second time.
        if (c.m_nview != null && c.m_nview.m_syncInitialScale) return true;
        ZSyncTransform sync = c.GetComponent<ZSyncTransform>();
        return sync != null && sync.m_syncScale;
    }

    /// <summary>
    /// Returns a creature to its unamplified look — when it goes dormant or on module teardown.
    /// </summary>
    private static void Restore(Character c, Body body)
    {
        if (c == null || body == null) return;
        // Rescaling from Factor back to 1 returns the size the creature had before amplification.
        if (!Mathf.Approximately(body.Factor, 1f))
        {
            Vector3 scale = c.transform.localScale;
            c.transform.localScale = new Vector3(
                EliteVisualRules.Rescale(scale.x, body.Factor, 1f),
                EliteVisualRules.Rescale(scale.y, body.Factor, 1f),
                EliteVisualRules.Rescale(scale.z, body.Factor, 1f));
            body.Factor = 1f;
        }

        RestoreColor(c, body);
    }

    /// <summary>
    /// Drops entries whose creature no longer exists.
    /// </summary>
    private static void Prune()
    {
        Scratch.Clear();
        foreach (Character key in Bodies.Keys)
        {
            // Destroyed Unity objects compare equal to null. They are collected first because the
            // dictionary cannot change while it is enumerated.
            if (key == null) Scratch.Add(key);
        }

        foreach (Character key in Scratch)
        {
            Bodies.Remove(key);
        }

        Scratch.Clear();
    }

    /// <summary>
    /// Runs a sweep four times a second while a scene is loaded.
    /// </summary>
    private sealed class Driver : MonoBehaviour
    {
        /// <summary>
        /// The time of the next sweep.
        /// </summary>
        private float _next;

        /// <summary>
        /// Sweeps when due, or forgets all creatures when no scene is loaded.
        /// </summary>
        private void Update()
        {
            if (Time.time < _next) return;
            // At most four sweeps a second. Time.time is scaled time, so sweeps slow or stop with
            // the time scale.
            _next = Time.time + 0.25f;
            if (ZNetScene.instance == null)
            {
                // With no scene the creatures are gone, so records are dropped without a restore.
                if (Bodies.Count > 0) Bodies.Clear();
                return;
            }

            try
            {
                Sweep();
            }
            catch (Exception ex)
            {
                // WarnOnce under one key, so a repeating failure logs once and later sweeps still
                // run.
                MwLog.WarnOnce("elites.visuals", "Elite look failed: " + ex.Message);
            }
        }
    }
}
