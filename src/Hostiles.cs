/*
 * Supplies the physics queries behind creature movement, mud-feature state, raid-spawn bookkeeping
 * and a reusable record of tint originals. MoveSpace answers sweep, overlap and penetration
 * queries from fixed 64-entry buffers, with Overlap leaving its filtered colliders and offset for
 * Separation to read. The raid patches track spawn and load progress in saved-and-restored static
 * flags and block remote changes to raid budget keys. EliteTintLedger keeps the first captured
 * original per slot so repeated tints start from it and restores can put it back, while
 * EliteTintCompose orders one slot's copy and tint steps.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using HarmonyLib;
using CyriBex.Core;
using UnityEngine;

namespace CyriBex.Creatures
{
    public static partial class Elites
    {
        private sealed partial class MoveSpace : IMoveSpace
        {
            private readonly RaycastHit[] _hits = new RaycastHit[64];
            private readonly Collider[] _overlaps = new Collider[64];

            public int Sweep(MoveVec bottom, MoveVec top, float radius, MoveVec direction, float distance, bool ground)
            {
                // Ground sweeps test only ground layers; other sweeps use the movement layers with
                // the ground bits removed.
                var mask = ground ? GroundMask : MoveMask & ~GroundMask;
                var count = Physics.CapsuleCastNonAlloc(V(bottom), V(top), radius, V(direction), _hits, distance, mask,
                    QueryTriggerInteraction.Ignore);
                // A full buffer may mean hits were dropped, so -1 marks the result as unreliable
                // instead of returning a short count.
                if (count >= _hits.Length)
                {
                    return -1;
                }

                var obstacles = 0;
                for (var i = 0; i < count; ++i)
                {
                    var collider = _hits[i].collider;
                    // Colliders for which Own holds are skipped, so only foreign hits count as
                    // obstacles.
                    if (collider != null && !Own(collider))
                    {
                        ++obstacles;
                    }
                }
                return obstacles;
            }

            public int Overlap(MoveVec offset)
            {
                // The offset is stored for Separation, which must run after this call to test the
                // same shifted capsule.
                _offset = V(offset);
                var count = Physics.OverlapCapsuleNonAlloc(_bottom + _offset, _top + _offset, _radius, _overlaps,
                    MoveMask, QueryTriggerInteraction.Ignore);
                if (count >= _overlaps.Length)
                {
                    return -1;
                }

                // Keep foreign candidates contiguous for separation.
                var foreign = 0;
                for (var i = 0; i < count; ++i)
                {
                    var collider = _overlaps[i];
                    if (collider != null && !Own(collider))
                    {
                        // Compaction overwrites the buffer front, so indices from 0 to the
                        // returned count minus one are the only valid inputs to Separation.
                        _overlaps[foreign++] = collider;
                    }
                }
                return foreign;
            }

            public bool Separation(int index, out float up, out float depth)
            {
                var other = _overlaps[index];
                var local = _capsule.transform;
                // The creature's capsule is tested at its current pose plus the last Overlap
                // offset against the other collider's pose.
                var hit = Physics.ComputePenetration(_capsule, local.position + _offset, local.rotation,
                    other, other.transform.position, other.transform.rotation, out var direction, out depth);
                // Only the vertical part of the push-out direction is returned, alongside the
                // depth.
                up = direction.y;
                return hit;
            }
        }

        private sealed class MudPeer
        {
            public float Next;
            public float ResendAt;
            public long Revision = -1L;
            public readonly MudboundAdmission Admission = new MudboundAdmission();
        }

        private sealed class MudDriver : MonoBehaviour
        {
            private void Update()
            {
                try
                {
                    // Called every frame; exceptions are caught so the component keeps running,
                    // and the warning is logged only once.
                    TickMudbound();
                }
                catch (Exception ex)
                {
                    MwLog.WarnOnce("creatures.mud.tick", "Mud patches failed: " + ex.Message);
                }
            }
        }

        private static class RaidPatches
        {
            [HarmonyPatch(typeof(SpawnSystem), "Spawn"), HarmonyPrefix]
            private static void SpawnStart(bool eventSpawner, out bool __state, bool __runOriginal = true)
            {
                // The previous flag goes into __state so the finalizer can restore it, keeping
                // nested or failing spawns from leaking the flag.
                __state = _raidSpawn;
                // When another prefix has cancelled the original, the flag is left unchanged.
                if (__runOriginal)
                {
                    _raidSpawn = eventSpawner;
                }
            }

            [HarmonyPatch(typeof(SpawnSystem), "Spawn"), HarmonyFinalizer]
            private static void SpawnEnd(bool __state)
            {
                // Finalizers run even when Spawn throws, so the flag is restored in every case.
                _raidSpawn = __state;
            }

            [HarmonyPatch(typeof(RandEventSystem), "SetRandomEvent"), HarmonyPostfix]
            private static void RaidStarted()
            {
                // A raid started by a live event clears the raid elite key on the server; events
                // restored during Load keep it.
                if (ServerAuthority && !_loadingRaid)
                {
                    ZoneSystem.instance?.RemoveGlobalKey(RaidEliteKey);
                }
            }

            [HarmonyPatch(typeof(RandEventSystem), "Load"), HarmonyPrefix]
            private static void LoadStart(bool __runOriginal = true)
            {
                if (__runOriginal)
                {
                    _loadingRaid = true;
                }
            }

            [HarmonyPatch(typeof(RandEventSystem), "Load"), HarmonyFinalizer]
            private static void LoadEnd()
            {
                _loadingRaid = false;
            }

            [HarmonyPatch(typeof(ZoneSystem), "RPC_SetGlobalKey"), HarmonyPrefix]
            private static bool ProtectSet(long sender, string name, bool __runOriginal = true)
            {
                // Skips the original only for a budget key on the server when the sender is not
                // this peer; e.g. a client's RPC setting a budget key is ignored, while the
                // server's own call passes.
                return __runOriginal && (name == null ||
                       !RaidEliteRules.IsBudgetKey(name) || !ServerAuthority || sender == ZNet.GetUID());
            }

            [HarmonyPatch(typeof(ZoneSystem), "RPC_RemoveGlobalKey"), HarmonyPrefix]
            private static bool ProtectRemove(long sender, string name, bool __runOriginal = true)
            {
                // Removal applies the same check as setting.
                return __runOriginal && ProtectSet(sender, name, true);
            }
        }

        private sealed class SelectionState
        {
            public ZDOID Id;
            public MutationSelectionRules Rules = new MutationSelectionRules();
        }
    }

    /// <summary>
    /// Semantic state for every masked tint slot. Captured renderer materials may be owned elsewhere and therefore
    /// must not be destroyed; each slot retains its first original value until its runtime copy is cleaned/restored.
    /// </summary>
    public sealed class EliteTintLedger<TSlot, TOriginal>
    {
        private readonly Dictionary<TSlot, TOriginal> originals;
        private readonly List<TSlot> scratch = new List<TSlot>();

        public EliteTintLedger(IEqualityComparer<TSlot> comparer = null)
        {
            originals = new Dictionary<TSlot, TOriginal>(comparer);
        }

        public int Count => originals.Count;

        public void Apply(IEnumerable<TSlot> slots, Func<TSlot, TOriginal> capture, Action<TSlot, TOriginal> tint)
        {
            foreach (var slot in slots)
            {
                // Only the first capture is kept, so reapplying tints from the untouched original
                // instead of compounding earlier tints.
                if (!originals.TryGetValue(slot, out var original))
                {
                    originals[slot] = original = capture(slot);
                }
                tint(slot, original);
            }
        }

        public bool Stale(IEnumerable<TSlot> slots, Func<TSlot, bool> alive)
        {
            // Stale when a requested slot has no record yet or any recorded target is no longer
            // alive.
            foreach (var slot in slots)
            {
                if (!originals.ContainsKey(slot))
                {
                    return true;
                }
            }
            foreach (var target in originals.Keys)
            {
                if (!alive(target))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>Remove records whose target was replaced/destroyed without spending a restore write on it.</summary>
        public void Forget(Func<TSlot, bool> alive)
        {
            // Dead keys are gathered first because a Dictionary cannot be changed while it is
            // being enumerated.
            scratch.Clear();
            foreach (var pair in originals)
            {
                if (!alive(pair.Key))
                {
                    scratch.Add(pair.Key);
                }
            }
            foreach (var slot in scratch)
            {
                originals.Remove(slot);
            }
            scratch.Clear();
        }

        public void Restore(Func<TSlot, bool> alive, Action<TSlot, TOriginal> restore)
        {
            foreach (var pair in originals)
            {
                // Dead targets are skipped, yet every record is dropped afterwards, leaving the
                // ledger empty.
                if (alive(pair.Key))
                {
                    restore(pair.Key, pair.Value);
                }
            }
            originals.Clear();
        }
    }

    /// <summary>
    /// Runtime tint is one copy-on-write per renderer slot. A renderer with both owner and child slots copies its
    /// opaque slot 0 into its transparent child instead of sharing that material across two independently-owned
    /// target states.
    /// </summary>
    public static class EliteTintCompose
    {
        public static void Run(IEliteTintSlot slot)
        {
            // With no slot material yet, the renderer's materials are taken. Otherwise the slot's
            // own are taken, and each declared index it lacks is filled by copying the renderer's
            // material. Tinting follows in both cases.
            if (slot.SlotEmpty)
            {
                slot.TakeRenderer();
            }
            else
            {
                slot.TakeSlot();
                for (var materialIndex = 0; materialIndex < slot.Declared; ++materialIndex)
                {
                    if (!slot.SlotHas(materialIndex) && slot.RendererHas(materialIndex))
                    {
                        slot.CopyRenderer(materialIndex);
                    }
                }
            }
            slot.Tint();
        }
    }
}
