/*
 * Adds a charged sweep to creatures spawned from the tendriler prefab. The sweep is held back
 * until a shared signature frame says it is due, and its tendrils glow and pulse while the frame
 * is visible. On the network owner, OnStart asks TendrilerSweepRules what to do. Begin commits a
 * frame through CreatureSignatureState and records its sequence in the gate, and Hold keeps the
 * start suppressed. Update calls ReleaseDue each frame to start the held attack once the rules
 * return Release. OnStarted then starts the gate, and OnTrigger sends hits through
 * ConsumeSignature to use up the frame. The static Bodies map links each humanoid to its live
 * component, so GlowActive, Recapture and the Ledger teardown can reach it.
 */
using HarmonyLib;
using CyriBex.Core;
using CyriBex.Creatures.Content;
using System;
using System.Collections.Generic;
using UnityEngine;

namespace CyriBex.Creatures
{
    internal sealed class TendrilerSweep : MonoBehaviour
    {
        /// <summary>
        /// Init compares this name's stable hash with the ZDO prefab hash, and Attach compares it
        /// with the name it is passed.
        /// </summary>
        private const string Prefab = "MW_AbyssalTendriler";
        /// <summary>
        /// Shader property IDs are cached once and used for every property-block read and write.
        /// </summary>
        private static readonly int ColorKey =
            Shader.PropertyToID("_Color");
        private static readonly int EmissionKey =
            Shader.PropertyToID("_EmissionColor");
        /// <summary>
        /// Pulse looks this prefab up in ZNetScene each time it runs, so a missing prefab only
        /// produces a warning.
        /// </summary>
        private const string EffectPrefab = "vfx_ghost_hit";

        /// <summary>
        /// Holds at most one component per humanoid. OnEnable adds the entry only when the
        /// component is not retired. Forget removes it only if the entry still points to the same
        /// component, so an older component's teardown cannot evict a newer one.
        /// </summary>
        internal static readonly Dictionary<Humanoid, TendrilerSweep> Bodies =
            new Dictionary<Humanoid, TendrilerSweep>();

        private Humanoid humanoid;
        private ZNetView view;
        /// <summary>
        /// Tracks the sequence of the committed frame and whether the released attack has started.
        /// Sequence 0 means nothing is committed.
        /// </summary>
        private readonly TendrilerSweepGate gate =
            new TendrilerSweepGate();
        private readonly CreatureSignatureObserver observer =
            new CreatureSignatureObserver();
        /// <summary>
        /// Each entry is one captured renderer material that Glow has tinted. An empty list means
        /// no glow is applied, and GlowActive relies on that.
        /// </summary>
        private readonly List<Slot> slots = new List<Slot>();
        private readonly TendrilerSweepAttack attack =
            new TendrilerSweepAttack();
        /// <summary>
        /// The Ledger teardown sets this flag. It stops OnEnable from registering the component
        /// again and lets Attach add a fresh component beside a retired one.
        /// </summary>
        private bool retired;
        private CreatureSignatureState stateRef;
        /// <summary>
        /// These two flags carry the OnStart decision into OnStarted. releasing marks a held sweep
        /// being let through, and nativeStarting marks a start that bypasses signatures.
        /// </summary>
        private bool releasing;
        private bool nativeStarting;
        /// <summary>
        /// Counts the pulses already emitted for the frame with this sequence. Update resets the
        /// count when a new sequence appears, so each frame's pulses are counted from zero.
        /// </summary>
        private long pulseSequence;
        private int pulsesShown;

        /// <summary>
        /// The Unity null check makes this fetch the component again whenever the cached one is
        /// missing or destroyed, so a later-added state component is still picked up.
        /// </summary>
        private CreatureSignatureState state =>
            stateRef != null ?
            stateRef :
            stateRef = GetComponent<CreatureSignatureState>();

        internal static void Init()
        {
            // Attaches to characters that already exist, because they were spawned before this
            // code ran. Characters whose view is invalid are skipped.
            List<Character> characters = Character.GetAllCharacters();
            for (int i = 0; i < characters.Count; i++)
            {
                Character character = characters[i];
                ZDO zdo = character != null && character.m_nview != null &&
                    character.m_nview.IsValid() ?
                    character.m_nview.GetZDO() : null;
                if (zdo != null &&
                    zdo.GetPrefab() == (Prefab).GetStableHashCode())
                {
                    Attach(character.gameObject, Prefab);
                }
            }

            // Teardown copies Bodies.Values first because disabling a component runs OnDisable and
            // Forget, which remove entries from the dictionary being iterated. retired is set
            // before disabling so that OnEnable cannot register the component again.
            Ledger.Add(
                "tendriler sweep",
                delegate
                {
                    List<TendrilerSweep> active =
                        new List<TendrilerSweep>(Bodies.Values);
                    for (int i = 0; i < active.Count; i++)
                    {
                        TendrilerSweep sweep = active[i];
                        if (sweep == null)
                        {
                            continue;
                        }
                        sweep.retired = true;
                        sweep.Restore();
                        sweep.enabled = false;
                        UnityEngine.Object.Destroy(sweep);
                    }
                    Bodies.Clear();
                });
        }

        /// <summary>
        /// Adds a component only for the tendriler prefab, and only when every component already on
        /// the clone is retired. A second Attach call on the same clone does nothing.
        /// </summary>
        internal static void Attach(GameObject clone, string name)
        {
            if (name != Prefab)
            {
                return;
            }
            TendrilerSweep[] attached =
                clone.GetComponents<TendrilerSweep>();
            for (int i = 0; i < attached.Length; i++)
            {
                if (!attached[i].retired)
                {
                    return;
                }
            }
            clone.AddComponent<TendrilerSweep>();
        }

        private void Awake()
        {
            humanoid = GetComponent<Humanoid>();
            view = GetComponent<ZNetView>();
        }

        private void OnEnable()
        {
            if (humanoid != null && !retired)
            {
                Bodies[humanoid] = this;
            }
        }

        private void OnDisable()
        {
            // Restoring the glow and resetting the gate means a re-enabled component starts with
            // normal visuals and no committed sequence.
            Restore();
            gate.Reset();
            releasing = false;
            Forget();
        }

        private void OnDestroy()
        {
            // Calling Restore again after OnDisable is harmless: the slots are already empty, so
            // nothing is written and RefitTint is skipped.
            Restore();
            Forget();
        }

        private void Forget()
        {
            TendrilerSweep current;
            if (humanoid != null &&
                Bodies.TryGetValue(humanoid, out current) &&
                ReferenceEquals(current, this))
            {
                Bodies.Remove(humanoid);
            }
        }

        /// <summary>
        /// Returns true to let the normal attack start run, and false to skip it with result set to
        /// false. Non-owners, invalid views, attacks already in progress and non-sweep weapons all
        /// pass through unchanged.
        /// </summary>
        internal bool OnStart(ref bool result)
        {
            releasing = false;
            nativeStarting = false;
            if (view == null || !view.IsValid() ||
                !view.IsOwner() || humanoid.InAttack())
            {
                return true;
            }

            ItemDrop.ItemData weapon = humanoid.GetCurrentWeapon();
            if (weapon == null ||
                !TendrilerSweepRules.IsSweep(weapon.m_shared.m_name))
            {
                return true;
            }

            // Probes the rules with no pending frame and only the live Enabled flag. A Native
            // answer means the signature path is bypassed, so any pending frame is cancelled and
            // the gate is cleared.
            if (TendrilerSweepRules.Start(
                    false, default(CreatureSignatureFrame), 0,
                    0d, CreatureSignatureState.Enabled) ==
                TendrilerSweepStep.Native)
            {
                if (state != null)
                {
                    state.Cancel();
                }
                gate.Reset();
                nativeStarting = true;
                return true;
            }
            // Without a state component no frame can be committed, so the sweep is suppressed
            // instead of running unsynchronised.
            if (state == null)
            {
                result = false;
                return false;
            }

            CreatureSignatureFrame frame;
            // If TryRead fails, frame still holds whatever TryRead wrote to its out parameter, but
            // pending is false, so the rules see no frame.
            TendrilerSweepStep step = TendrilerSweepRules.Start(
                state.TryRead(out frame) &&
                CreatureSignatureRules.Pending(frame),
                frame, gate.Sequence,
                CreatureSignatureState.Now,
                true);
            if (step == TendrilerSweepStep.Begin)
            {
                gate.Reset();
                // Flattens the facing onto the ground plane. If the creature faces almost straight
                // up or down, for example forward (0,1,0), the flattened vector is near zero and
                // world forward is used instead.
                Vector3 direction = transform.forward;
                direction.y = 0f;
                if (direction.sqrMagnitude < 0.0001f)
                {
                    direction = Vector3.forward;
                }
                // Both outcomes below suppress this start. The sweep only runs later, when
                // ReleaseDue starts it again after the frame is due.
                result = false;
                CreatureSignatureFrame committed;
                if (!state.TryBegin(CreatureSignatureMove.TendrilerSweep,
                    transform.position, direction, out committed))
                {
                    weapon.m_lastAttackTime = Time.time;
                    return false;
                }
                // Stores the committed sequence. ReleaseDue and ConsumeSignature only act on a
                // frame with this sequence.
                gate.Begin(committed.Sequence);
                return false;
            }
            if (step == TendrilerSweepStep.Hold)
            {
                result = false;
                return false;
            }
            // Any other step is a release: the start may run, and OnStarted is told to arm the
            // attack and start the gate.
            releasing = true;
            return true;
        }

        internal void OnStarted(bool result)
        {
            // Only a successful start that this component released or passed natively arms the
            // attack. Only a release starts the gate, which ConsumeSignature requires. Both flags
            // are cleared either way, so a later unrelated start is not misread.
            if (result && (releasing || nativeStarting))
            {
                attack.Start(humanoid.m_currentAttack, nativeStarting);
                if (releasing)
                {
                    gate.Start();
                }
            }
            nativeStarting = false;
            releasing = false;
        }

        internal bool OnTrigger()
        {
            if (view == null || !view.IsValid() || !view.IsOwner())
            {
                return true;
            }

            Attack current = humanoid.m_currentAttack;
            // Returns true, letting the normal trigger run, when there is no current attack or it
            // is not a sweep. Otherwise attack.Hit decides, and it is given ConsumeSignature so a
            // hit can use up the frame.
            return current == null ||
                !TendrilerSweepRules.IsSweep(
                    current.m_weapon?.m_shared.m_name) ||
                attack.Hit(current, ConsumeSignature);
        }

        internal bool KeepWeapon()
        {
            // The weapon is kept whenever no state component exists.
            return state == null || !state.Anticipating;
        }

        private void ReleaseDue()
        {
            CreatureSignatureFrame frame;
            // Acts only on the owner, between committing a frame and starting the attack, while a
            // frame is still pending and no other attack is running.
            if (retired || gate.Sequence <= 0 || gate.Started ||
                state == null || view == null || !view.IsValid() ||
                !view.IsOwner() || humanoid.InAttack() ||
                !state.TryRead(out frame) ||
                !CreatureSignatureRules.Pending(frame))
            {
                return;
            }
            ItemDrop.ItemData weapon = humanoid.GetCurrentWeapon();
            // If the creature switched away from the sweep weapon while charging, the frame is
            // cancelled and the gate cleared, so the held sweep is dropped.
            if (weapon == null ||
                !TendrilerSweepRules.IsSweep(weapon.m_shared.m_name))
            {
                state.Cancel();
                gate.Reset();
                return;
            }
            if (TendrilerSweepRules.Start(
                    true, frame, gate.Sequence,
                    CreatureSignatureState.Now, true) !=
                TendrilerSweepStep.Release)
            {
                return;
            }
            // Releases against MonsterAI's current target. When there is no target, nothing starts
            // and the check repeats on the next Update.
            MonsterAI ai = GetComponent<MonsterAI>();
            Character target = ai == null ? null : ai.GetTargetCreature();
            if (target != null)
            {
                humanoid.StartAttack(target, false);
            }
        }

        bool ConsumeSignature()
        {
            CreatureSignatureFrame frame;
            // A frame is consumed only after the released attack has started and only with the
            // gate's sequence. Any failure cancels the pending signature, so a mismatched hit
            // cannot leave it pending.
            bool consumed = state != null && gate.Started &&
                view != null && view.IsValid() && view.IsOwner() &&
                state.TryConsume(gate.Sequence, out frame);
            if (!consumed)
            {
                state?.Cancel();
            }
            return consumed;
        }

        private void Update()
        {
            // The release check runs before the visual checks, so a sweep can release even when no
            // glow is shown.
            ReleaseDue();
            if (state == null || view == null || !view.IsValid() ||
                humanoid == null)
            {
                Restore();
                return;
            }

            ZDO zdo = view.GetZDO();
            double now;
            CreatureSignatureFrame frame;
            int target;
            bool firstChange;
            // Clears the glow when the frame is not a visible tendriler sweep, the creature is
            // dead or tamed, signatures are disabled, or the observer rejects the frame.
            if (zdo == null || !CreatureSignatureState.Enabled ||
                humanoid.IsDead() || humanoid.IsTamed() ||
                !state.TryRead(out frame) ||
                frame.Move != CreatureSignatureMove.TendrilerSweep ||
                !CreatureSignatureRules.Visible(
                    frame, zdo.GetOwner(), CreatureSignatureState.Now) ||
                !observer.Accept(frame, out firstChange))
            {
                Restore();
                return;
            }
            // With a Null graphics device nothing is captured, tinted or spawned. Slots stay
            // empty, so there is nothing to restore.
            if (SystemInfo.graphicsDeviceType ==
                UnityEngine.Rendering.GraphicsDeviceType.Null)
            {
                return;
            }

            now = CreatureSignatureState.Now;
            Glow(TendrilerSweepRules.Brightness(
                frame.Start, frame.Due, now));
            if (pulseSequence != frame.Sequence)
            {
                pulseSequence = frame.Sequence;
                pulsesShown = 0;
            }
            // target is the total number of pulses due by now. The loop emits only the missing
            // ones, so a frame that skips time still emits each pulse once. For example, with
            // pulsesShown 1 and target 3, two pulses fire this frame.
            target = TendrilerSweepRules.Pulses(
                frame.Start, frame.Due, now);
            while (pulsesShown < target)
            {
                pulsesShown++;
                Pulse();
            }
        }

        /// <summary>
        /// True only when the humanoid has a registered component that currently holds captured
        /// slots.
        /// </summary>
        internal static bool GlowActive(Character character)
        {
            Humanoid body = character as Humanoid;
            TendrilerSweep sweep;
            return body != null &&
                Bodies.TryGetValue(body, out sweep) &&
                sweep.slots.Count > 0;
        }

        /// <summary>
        /// Drops the captured slots without writing their originals back. The next Glow then
        /// captures the renderers' current values as the new baseline.
        /// </summary>
        internal static void Recapture(Character character)
        {
            Humanoid body = character as Humanoid;
            TendrilerSweep sweep;
            if (body != null && Bodies.TryGetValue(body, out sweep))
            {
                sweep.slots.Clear();
            }
        }

        private void Capture()
        {
            // Includes inactive children. Only mesh renderers whose direct parent is named
            // Tendril, and only material slots that have _Color, are captured.
            MeshRenderer[] renderers =
                GetComponentsInChildren<MeshRenderer>(true);
            for (int i = 0; i < renderers.Length; i++)
            {
                MeshRenderer renderer = renderers[i];
                if (renderer.transform.parent == null ||
                    renderer.transform.parent.name != "Tendril")
                {
                    continue;
                }
                Material[] materials = renderer.sharedMaterials;
                for (int index = 0; index < materials.Length; index++)
                {
                    Material material = materials[index];
                    if (material == null ||
                        !material.HasProperty(ColorKey))
                    {
                        continue;
                    }
                    // candidate keeps the slot's own block exactly as it is, possibly empty, for
                    // Restore. source falls back to the renderer-wide block to find the colour
                    // currently shown.
                    MaterialPropertyBlock candidate =
                        new MaterialPropertyBlock();
                    renderer.GetPropertyBlock(candidate, index);
                    MaterialPropertyBlock source =
                        new MaterialPropertyBlock();
                    renderer.GetPropertyBlock(source, index);
                    if (source.isEmpty)
                    {
                        renderer.GetPropertyBlock(source);
                    }
                    bool emission =
                        material.HasProperty(EmissionKey);
                    // The base colour comes from the block when it is set there, otherwise from
                    // the material. Emission is read only when the material has that property.
                    slots.Add(new Slot
                    {
                        Renderer = renderer,
                        Index = index,
                        Original = candidate,
                        Color = source.HasColor(ColorKey) ?
                            source.GetColor(ColorKey) :
                            material.GetColor(ColorKey),
                        HasEmission = emission,
                        Emission = emission ?
                            source.HasColor(EmissionKey) ?
                                source.GetColor(EmissionKey) :
                                material.GetColor(EmissionKey) :
                            default(Color)
                    });
                }
            }
        }

        private void Glow(float brightness)
        {
            // Captures lazily, so the baseline is taken on the first frame the glow is needed.
            if (slots.Count == 0)
            {
                Capture();
            }
            for (int i = 0; i < slots.Count; i++)
            {
                Slot slot = slots[i];
                if (slot.Renderer == null)
                {
                    continue;
                }
                MaterialPropertyBlock block =
                    new MaterialPropertyBlock();
                slot.Renderer.GetPropertyBlock(block, slot.Index);
                if (block.isEmpty)
                {
                    slot.Renderer.GetPropertyBlock(block);
                }
                // Scales from the stored base colour each time, so repeated calls do not compound.
                // Alpha is kept. For example, base (0.4,0.2,0.8,1) at brightness 2 gives
                // (0.8,0.4,1.6,1).
                Color glow = slot.Color * brightness;
                glow.a = slot.Color.a;
                block.SetColor(ColorKey, glow);
                if (slot.HasEmission)
                {
                    Color emission = slot.Emission * brightness;
                    emission.a = slot.Emission.a;
                    block.SetColor(EmissionKey, emission);
                }
                slot.Renderer.SetPropertyBlock(block, slot.Index);
            }
        }

        private void Restore()
        {
            bool changed = slots.Count > 0;
            for (int i = 0; i < slots.Count; i++)
            {
                Slot slot = slots[i];
                if (slot.Renderer != null)
                {
                    // An empty original is written back as null, which removes the per-slot
                    // override instead of storing an empty block.
                    slot.Renderer.SetPropertyBlock(
                        slot.Original.isEmpty ?
                        null : slot.Original, slot.Index);
                }
            }
            slots.Clear();
            // The glow overwrote _Color, so EliteVisuals is asked to refit the humanoid's tint,
            // but only if something had been captured.
            if (changed)
            {
                EliteVisuals.RefitTint(humanoid);
            }
            pulseSequence = 0;
            pulsesShown = 0;
        }

        private void Pulse()
        {
            ZNetScene scene = ZNetScene.instance;
            GameObject template = scene == null ? null :
                scene.GetPrefab(EffectPrefab);
            // The effect is used only if it has no damage, projectile, character, collider or
            // rigidbody parts, so the copy can only be visual. Otherwise a one-time warning is
            // logged.
            if (template == null ||
                template.GetComponentInChildren<Aoe>(true) != null ||
                template.GetComponentInChildren<Projectile>(true) !=
                    null ||
                template.GetComponentInChildren<Character>(true) !=
                    null ||
                template.GetComponentInChildren<Collider>(true) != null ||
                template.GetComponentInChildren<Rigidbody>(true) != null)
            {
                MwLog.WarnOnce(
                    "creatures.tendriler.glow.effect",
                    "Tendriler glow effect unavailable: " +
                    EffectPrefab);
                return;
            }
            HashSet<Transform> anchors =
                new HashSet<Transform>();
            for (int i = 0; i < slots.Count; i++)
            {
                Renderer renderer = slots[i].Renderer;
                Transform anchor = renderer == null ?
                    null : renderer.transform.parent;
                // Emits one effect per distinct Tendril parent, even when several renderers or
                // materials share that parent.
                if (anchor == null || !anchors.Add(anchor))
                {
                    continue;
                }
                // The flag is set only while the effect is instantiated. The finally block
                // restores the previous value even if Instantiate throws.
                bool init = ZNetView.m_forceDisableInit;
                ZNetView.m_forceDisableInit = true;
                GameObject effect;
                try
                {
                    effect = UnityEngine.Object.Instantiate(
                        template, renderer.bounds.center,
                        Quaternion.identity);
                }
                finally
                {
                    ZNetView.m_forceDisableInit = init;
                }
                if (effect == null)
                {
                    continue;
                }
                // Removes the components that time the effect out, sync it over the network or
                // shake the camera. The copy then lives exactly 2.5 seconds.
                TimedDestruction[] timed =
                    effect.GetComponentsInChildren<TimedDestruction>(
                        true);
                for (int t = 0; t < timed.Length; t++)
                {
                    UnityEngine.Object.Destroy(timed[t]);
                }
                ZSyncTransform[] syncs =
                    effect.GetComponentsInChildren<ZSyncTransform>(true);
                for (int s = 0; s < syncs.Length; s++)
                {
                    UnityEngine.Object.Destroy(syncs[s]);
                }
                CamShaker[] shakers =
                    effect.GetComponentsInChildren<CamShaker>(true);
                for (int s = 0; s < shakers.Length; s++)
                {
                    UnityEngine.Object.Destroy(shakers[s]);
                }
                UnityEngine.Object.Destroy(effect, 2.5f);
            }
        }

        /// <summary>
        /// One captured material slot. Original is the untouched block that Restore writes back,
        /// and Color and Emission are the base values that Glow scales.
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
}
