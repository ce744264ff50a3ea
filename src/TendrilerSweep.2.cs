/*
 * Drives one creature's telegraphed sweep and its warning glow. On the owner, OnStart either
 * defers to the native attack, opens a signature move through the shared CreatureSignatureState
 * and holds the swing, or lets a due release through. OnStarted arms TendrilerSweepAttack, and
 * OnTrigger lands the hit only when Claim consumes the gate's sequence. ReleaseDue, run from
 * Update, starts the held attack once the rules call it due. Wherever the move is visible, Update
 * tints the tendril materials and spawns local puffs per pulse, and Restore puts the captured
 * property blocks back.
 */
using System;
using System.Collections.Generic;
using CyriBex.Core;
using CyriBex.Creatures.Content;
using UnityEngine;
using UnityEngine.Rendering;
namespace CyriBex.Creatures;

/// <summary>One Tendriler's warning glow and its owner-driven release weapon.</summary>
internal sealed class TendrilerSweep : MonoBehaviour
{
    private const string Prefab = "MW_AbyssalTendriler";
    private static readonly int ColorKey = Shader.PropertyToID("_Color");
    private static readonly int EmissionKey = Shader.PropertyToID("_EmissionColor");
    private const string EffectPrefab = "vfx_ghost_hit";
    /// <summary>
    /// Lets static callers such as GlowActive and Recapture find the live component for a humanoid;
    /// entries are added on enable and removed only by the component they point to.
    /// </summary>
    internal static readonly Dictionary<Humanoid, TendrilerSweep> Bodies = new();
    private readonly TendrilerSweepGate gate = new();
    private readonly CreatureSignatureObserver observer = new();
    private readonly List<Slot> slots = new();
    private readonly TendrilerSweepAttack attack = new();
    private Humanoid humanoid;
    private ZNetView view;
    /// <summary>
    /// Set by the ledger teardown so a component that is still waiting on its deferred Destroy
    /// never re-registers and no longer counts as present in Attach.
    /// </summary>
    private bool retired;
    private CreatureSignatureState stateRef;
    /// <summary>
    /// True between an OnStart that lets a released sweep through and the OnStarted that follows
    /// it; only this case marks the gate as started.
    /// </summary>
    private bool releasing;
    /// <summary>
    /// True when OnStart deferred to the native path, so OnStarted still arms the attack, without
    /// starting the gate.
    /// </summary>
    private bool nativeStarting;
    /// <summary>
    /// The frame sequence the pulse counter belongs to; a new sequence restarts the count from
    /// zero.
    /// </summary>
    private long pulseSequence;
    private int pulsesShown;
    /// <summary>
    /// Caches the component, but Unity's overloaded null check makes a destroyed component look
    /// null, so it is fetched again.
    /// </summary>
    private CreatureSignatureState state =>
        stateRef != null ? stateRef : stateRef = GetComponent<CreatureSignatureState>();
    /// <summary>
    /// Adds the component to creatures already spawned, matched by the ZDO's prefab hash, and
    /// registers a teardown that restores tints and removes every instance.
    /// </summary>
    internal static void Init()
    {
        foreach (var c in Character.GetAllCharacters())
        {
            // The Unity bool conversion skips destroyed characters before their view is touched.
            var d = c && c.m_nview != null && c.m_nview.IsValid() ? c.m_nview.GetZDO() : null;
            if (d != null && d.GetPrefab() == Prefab.GetStableHashCode())
                Attach(c.gameObject, Prefab);
        }
        Ledger.Add("tendriler sweep", () =>
        {
            // Iterates a copy because disabling and destroying each instance removes it from
            // Bodies.
            foreach (var c in new List<TendrilerSweep>(Bodies.Values))
                if (c) { c.retired = true; c.Restore(); c.enabled = false; Destroy(c); }
            Bodies.Clear();
        });
    }
    internal static void Attach(GameObject clone, string name)
    {
        if (name != Prefab) return;
        // A retired instance is ignored, so a fresh component can be added alongside one that is
        // still being torn down.
        foreach (var c in clone.GetComponents<TendrilerSweep>())
            if (!c.retired) return;
        clone.AddComponent<TendrilerSweep>();
    }
    private void Awake()
    {
        humanoid = GetComponent<Humanoid>();
        view = GetComponent<ZNetView>();
    }
    private void OnEnable()
    {
        if (humanoid != null && !retired) Bodies[humanoid] = this;
    }
    /// <summary>
    /// Disabling also drops any held gate and release flag, so a re-enabled creature starts with no
    /// pending sweep.
    /// </summary>
    private void OnDisable() { Restore(); gate.Reset(); releasing = false; Forget(); }
    private void OnDestroy() { Restore(); Forget(); }
    private void Forget()
    {
        if (humanoid != null && Bodies.TryGetValue(humanoid, out var c) && c == this)
            Bodies.Remove(humanoid);
    }
    /// <summary>
    /// Returning true leaves the start to the native attack; every false return also sets result to
    /// false, which blocks the start. Non-owners, creatures already attacking and non-sweep weapons
    /// pass straight through.
    /// </summary>
    internal bool OnStart(ref bool result)
    {
        releasing = false;
        nativeStarting = false;
        if (view == null || !view.IsValid() || !view.IsOwner() || humanoid.InAttack()) return true;
        var weapon = humanoid.GetCurrentWeapon();
        if (weapon == null || !TendrilerSweepRules.IsSweep(weapon.m_shared.m_name)) return true;
        // When the rules choose the native path for the current Enabled setting, any pending move
        // is cancelled and the gate cleared, so no stale sequence can be consumed later.
        if (TendrilerSweepRules.Start(false, default, 0, 0, CreatureSignatureState.Enabled)
            == TendrilerSweepStep.Native)
        {
            state?.Cancel();
            gate.Reset();
            nativeStarting = true;
            return true;
        }
        if (state == null)
        {
            result = false;
            return false;
        }
        // A frame counts as pending only if it can be read and the signature rules call it
        // pending; otherwise default frame data goes to Start.
        var pending = state.TryRead(out var frame) && CreatureSignatureRules.Pending(frame);
        var step = TendrilerSweepRules.Start(pending, frame, gate.Sequence, CreatureSignatureState.Now,
            true);
        // Begin opens a new telegraph instead of swinging, and the swing itself is blocked until a
        // release.
        if (step == TendrilerSweepStep.Begin)
        {
            gate.Reset();
            var facing = transform.forward;
            facing.y = 0f;
            // A facing almost straight up or down flattens to near zero length (under 0.01); world
            // forward stands in so the move still has a direction.
            if (facing.sqrMagnitude < 0.0001f) facing = Vector3.forward;
            result = false;
            if (!state.TryBegin(CreatureSignatureMove.TendrilerSweep, transform.position, facing,
                    out var started))
            {
                // When the move cannot begin, the weapon's last attack time is stamped with now.
                weapon.m_lastAttackTime = Time.time;
                return false;
            }
            gate.Begin(started.Sequence);
            return false;
        }
        // Hold keeps blocking the swing while the telegraph is still running.
        if (step == TendrilerSweepStep.Hold) { result = false; return false; }
        // Any other step lets the native start run as the release of the held move.
        releasing = true;
        return true;
    }
    /// <summary>
    /// Runs after the start attempt; the attack is armed only if the start succeeded and OnStart
    /// allowed it. Both flags are cleared on every call, so they never outlive one start.
    /// </summary>
    internal void OnStarted(bool result)
    {
        if (result && (releasing || nativeStarting))
        {
            attack.Start(humanoid.m_currentAttack, nativeStarting);
            if (releasing) gate.Start();
        }
        nativeStarting = false;
        releasing = false;
    }
    /// <summary>
    /// Non-owners and non-sweep attacks keep the native trigger; for the sweep,
    /// TendrilerSweepAttack decides, using Claim as the check for whether the hit may land.
    /// </summary>
    internal bool OnTrigger()
    {
        if (view == null || !view.IsValid() || !view.IsOwner()) return true;
        var current = humanoid.m_currentAttack;
        if (current == null
            || !TendrilerSweepRules.IsSweep(current.m_weapon?.m_shared.m_name)) return true;
        return attack.Hit(current, Claim);
    }
    /// <summary>
    /// A hit is claimed only after the gate has started and the state consumes that same sequence;
    /// any failed claim cancels the move so it cannot linger.
    /// </summary>
    private bool Claim()
    {
        bool claimed = state != null && gate.Started && view != null && view.IsValid()
            && view.IsOwner() && state.TryConsume(gate.Sequence, out _);
        if (!claimed) state?.Cancel();
        return claimed;
    }
    /// <summary>
    /// False while the state is anticipating a move, true when there is no state.
    /// </summary>
    internal bool KeepWeapon() { return state == null || !state.Anticipating; }
    /// <summary>
    /// Acts only on the owner while a begun move has not yet been released and is still pending and
    /// the creature is not already attacking.
    /// </summary>
    private void ReleaseDue()
    {
        if (retired || gate.Sequence <= 0 || gate.Started || state == null || view == null
            || !view.IsValid() || !view.IsOwner() || humanoid.InAttack()
            || !state.TryRead(out var frame) || !CreatureSignatureRules.Pending(frame)) return;
        var weapon = humanoid.GetCurrentWeapon();
        // If the creature has switched away from the sweep weapon, the held move is dropped rather
        // than released.
        if (weapon == null || !TendrilerSweepRules.IsSweep(weapon.m_shared.m_name))
        {
            state.Cancel();
            gate.Reset();
            return;
        }
        if (TendrilerSweepRules.Start(true, frame, gate.Sequence, CreatureSignatureState.Now, true)
            != TendrilerSweepStep.Release) return;
        var ai = GetComponent<MonsterAI>();
        var target = ai == null ? null : ai.GetTargetCreature();
        // Without a target the gate stays as it is, so the release is tried again on the next
        // frame.
        if (target != null) humanoid.StartAttack(target, false);
    }
    private void Update()
    {
        // Release runs first, so the visuals below already see the frame state after a release on
        // this frame.
        ReleaseDue();
        if (state == null || view == null || !view.IsValid() || humanoid == null)
        {
            Restore();
            return;
        }
        var z = view.GetZDO();
        // The glow shows only for a live, untamed creature whose current frame is this sweep,
        // visible for the ZDO owner at the shared clock and accepted by the observer; any failure
        // restores the materials.
        if (z == null || !CreatureSignatureState.Enabled || humanoid.IsDead()
            || humanoid.IsTamed() || !state.TryRead(out var frame)
            || frame.Move != CreatureSignatureMove.TendrilerSweep
            || !CreatureSignatureRules.Visible(frame, z.GetOwner(), CreatureSignatureState.Now)
            || !observer.Accept(frame, out _)) { Restore(); return; }
        // Headless runs with no graphics device skip tinting and effects but keep the release
        // logic above.
        if (SystemInfo.graphicsDeviceType == GraphicsDeviceType.Null) return;
        double now = CreatureSignatureState.Now;
        Glow(TendrilerSweepRules.Brightness(frame.Start, frame.Due, now));
        if (pulseSequence != frame.Sequence) { pulseSequence = frame.Sequence; pulsesShown = 0; }
        int due = TendrilerSweepRules.Pulses(frame.Start, frame.Due, now);
        // Catches up all pulses due so far, so a long frame spawns every missed pulse at once
        // instead of dropping them.
        while (pulsesShown < due) { pulsesShown++; Pulse(); }
    }
    /// <summary>
    /// Captured slots mean the tint is currently applied.
    /// </summary>
    internal static bool GlowActive(Character character)
    {
        return character is Humanoid hm && Bodies.TryGetValue(hm, out var s) && s.slots.Count > 0;
    }
    internal static void Recapture(Character character)
    {
        // Clears the captured slots without restoring them, so the next Glow captures the colours
        // that are current then.
        if (character is Humanoid hm && Bodies.TryGetValue(hm, out var s)) s.slots.Clear();
    }
    /// <summary>
    /// Only mesh renderers whose parent is named Tendril, including inactive ones, and only
    /// material slots with a _Color property are captured.
    /// </summary>
    private void Capture()
    {
        foreach (var renderer in GetComponentsInChildren<MeshRenderer>(true))
        {
            if (renderer.transform.parent == null
                || renderer.transform.parent.name != "Tendril") continue;
            var materials = renderer.sharedMaterials;
            for (var i = 0; i < materials.Length; i++)
            {
                var material = materials[i];
                if (material == null || !material.HasProperty(ColorKey)) continue;
                // The per-slot block is kept unchanged for Restore; a second copy falls back to
                // the renderer-wide block as the source of the base colours.
                var original = new MaterialPropertyBlock();
                renderer.GetPropertyBlock(original, i);
                var source = new MaterialPropertyBlock();
                renderer.GetPropertyBlock(source, i);
                if (source.isEmpty) renderer.GetPropertyBlock(source);
                bool emission = material.HasProperty(EmissionKey);
                slots.Add(new Slot
                {
                    Renderer = renderer, Index = i, Original = original, HasEmission = emission,
                    Color = source.HasColor(ColorKey) ? source.GetColor(ColorKey)
                        : material.GetColor(ColorKey),
                    Emission = emission
                        ? source.HasColor(EmissionKey) ? source.GetColor(EmissionKey)
                        : material.GetColor(EmissionKey) : default
                });
            }
        }
    }
    /// <summary>
    /// Captures lazily on the first glow, then scales each slot's base colour and emission by
    /// brightness, keeping alpha. For example, colour (0.5, 0.4, 0.2, 1) at brightness 0.5 becomes
    /// (0.25, 0.2, 0.1, 1).
    /// </summary>
    private void Glow(float brightness)
    {
        if (slots.Count == 0) Capture();
        foreach (var slot in slots)
        {
            if (slot.Renderer == null) continue;
            var block = new MaterialPropertyBlock();
            // Starts from the block already on the renderer so other properties set there are
            // kept.
            slot.Renderer.GetPropertyBlock(block, slot.Index);
            if (block.isEmpty) slot.Renderer.GetPropertyBlock(block);
            var color = slot.Color * brightness;
            color.a = slot.Color.a;
            block.SetColor(ColorKey, color);
            if (slot.HasEmission)
            {
                var emission = slot.Emission * brightness;
                emission.a = slot.Emission.a;
                block.SetColor(EmissionKey, emission);
            }
            slot.Renderer.SetPropertyBlock(block, slot.Index);
        }
    }
    /// <summary>
    /// An empty original is written back as null, which clears the per-slot block. The humanoid
    /// goes to EliteVisuals.RefitTint only when slots had been captured.
    /// </summary>
    private void Restore()
    {
        var changed = slots.Count > 0;
        foreach (var slot in slots)
            if (slot.Renderer != null)
                slot.Renderer.SetPropertyBlock(
                    slot.Original.isEmpty ? null : slot.Original, slot.Index);
        slots.Clear();
        if (changed) EliteVisuals.RefitTint(humanoid);
        pulseSequence = 0;
        pulsesShown = 0;
    }
    private void Pulse()
    {
        var scene = ZNetScene.instance;
        var prefab = scene == null ? null : scene.GetPrefab(EffectPrefab);
        // The effect is used only if it has no area damage, projectile, character, collider or
        // rigidbody anywhere in it; otherwise a single warning is logged and no pulse is shown.
        if (prefab == null || prefab.GetComponentInChildren<Aoe>(true) != null
            || prefab.GetComponentInChildren<Projectile>(true) != null
            || prefab.GetComponentInChildren<Character>(true) != null
            || prefab.GetComponentInChildren<Collider>(true) != null
            || prefab.GetComponentInChildren<Rigidbody>(true) != null)
        {
            MwLog.WarnOnce("creatures.tendriler.glow.effect",
                $"Tendriler glow effect unavailable: {EffectPrefab}");
            return;
        }
        // One puff per distinct tendril parent, even when it has several renderers or material
        // slots.
        var heads = new HashSet<Transform>();
        foreach (var slot in slots)
        {
            var head = slot.Renderer == null ? null : slot.Renderer.transform.parent;
            if (head == null || !heads.Add(head)) continue;
            // Local only: instantiated without a network id so peers never hear about
            // a second effect and no ZDO is created.
            bool old = ZNetView.m_forceDisableInit;
            // The finally block puts the flag back even if Instantiate throws, so later spawns are
            // not left without network init.
            ZNetView.m_forceDisableInit = true;
            GameObject puff;
            try
            {
                puff = UnityEngine.Object.Instantiate(prefab, slot.Renderer.bounds.center,
                    Quaternion.identity);
            }
            finally { ZNetView.m_forceDisableInit = old; }
            if (puff == null) continue;
            // Removes the effect's own timed destruction, transform sync and camera shake, so only
            // the fixed 2.5 second Destroy below ends it.
            foreach (var timed in puff.GetComponentsInChildren<TimedDestruction>(true))
                UnityEngine.Object.Destroy(timed);
            foreach (var sync in puff.GetComponentsInChildren<ZSyncTransform>(true))
                UnityEngine.Object.Destroy(sync);
            foreach (var cam in puff.GetComponentsInChildren<CamShaker>(true))
                UnityEngine.Object.Destroy(cam);
            UnityEngine.Object.Destroy(puff, 2.5f);
        }
    }
    /// <summary>
    /// One captured material slot: the renderer and material index, the base colour and emission
    /// that glow scales, and the property block to put back.
    /// </summary>
    private sealed class Slot
    {
        internal Renderer Renderer;
        internal int Index;
        internal Color Color;
        internal Color Emission;
        internal bool HasEmission;
        internal MaterialPropertyBlock Original;
    }
}
