/*
 * Handles server-checked behaviour for elite creature mutations. A dead M107 elite's owner can ask
 * the server for a short-lived harvest node, which it spawns after checks. Tamed elites with aura
 * mutations apply hostile slow status effects to nearby targets, and those effects come from
 * templates registered in the ObjectDB. MoveBody relocates a creature only after capsule clearance
 * checks pass. For M129, the server keeps the mud patches and sends each client a snapshot that
 * drives the local player's slow and the visuals. Raid elite limits and world tier announcements
 * use global keys and a broadcast message.
 */
using BepInEx.Configuration;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Object = UnityEngine.Object;
using Random = UnityEngine.Random;
using CyriBex.Core;

namespace CyriBex.Creatures
{
    public static partial class Elites
    {
        /// <summary>
        /// Collects ZDOs from the sector grid around pos into the shared HarvestNearby list.
        /// HarvestNodeRules.CountNear then counts them using each ZDO's UntilKey stamp and its x/z
        /// position. The list is cleared before and after, so no stale entries or ZDO references
        /// stay between calls.
        /// </summary>
        static int CountHarvestNodes(Vector3 pos)
        {
            HarvestNearby.Clear();
            ZDOMan.instance.FindSectorObjects(
                ZoneSystem.GetZone(pos),
                new SimulationDistance(1, 0, true),
                HarvestNearby,
                null);
            int count = HarvestNodeRules.CountNear(HarvestNearby, pos.x, pos.z, zdo => zdo.GetLong(HarvestNode.UntilKey), zdo => zdo.GetPosition().x, zdo => zdo.GetPosition().z);
            HarvestNearby.Clear();
            return count;
        }

        /// <summary>
        /// Routed RPC handler that runs only where ServerAuthority holds. A client asks for a
        /// harvest node at pos for a creature it reports as killed.
        /// </summary>
        static void RelayHarvest(long sender, ZDOID creature, Vector3 pos)
        {
            try
            {
                if (!Enabled || !ServerAuthority || _rpc == null || ZDOMan.instance == null || ZNetScene.instance == null) return;
                ZDO source = ZDOMan.instance.GetZDO(creature);
                EliteRules.Elite elite;
                // The creature must have an owner, the sender must pass CanRequest against the
                // server peer and that owner, its health must count as dead, and its elite record
                // must be readable.
                if (source == null || source.GetOwner() == 0L ||
                    !EliteAuthorityRules<ZDOID>.CanRequest(sender, _rpc.GetServerPeerID(), source.GetOwner()) ||
                    !GiftDeliveryRules.Dead(source.GetFloat(ZDOVars.s_health, float.PositiveInfinity)) ||
                    !Authority.TryRead(creature, source.GetPrefab(), out elite)) return;
                // The stored record is re-evaluated through Live before the mutation check, so the
                // live mutation list decides.
                elite = Live(elite);
                Vector3 delta = pos - source.GetPosition();
                // The requested point must pass RequestPosition relative to the creature's last
                // synced position, and a y below 0.1 is refused.
                if (!elite.Is || !MutationRules.Has(elite.MutationIds, "M107") || !HarvestNodeRules.RequestPosition(delta.x, delta.y, delta.z) || pos.y < 0.1f) return;
                GameObject sourcePrefab = ZNetScene.instance.GetPrefab(source.GetPrefab());
                Character sourceCharacter = sourcePrefab == null ? null : sourcePrefab.GetComponent<Character>();
                // The check uses the prefab's Character rather than an instance, so a creature
                // that is already destroyed can still be validated.
                if (sourceCharacter == null || sourceCharacter.IsPlayer()) return;
                // TrySpawn keeps receipts and refusals per creature. The count and create
                // delegates run only when it decides to spawn, and the new node is owned by the
                // creature's owner.
                HarvestNodeRules.TrySpawn(HarvestReceipts, HarvestRefusals, creature, Time.timeAsDouble, true, () => CountHarvestNodes(pos), DestroyedKillSource, () => CreateHarvestNode(pos, source.GetOwner()));
            }
            catch (Exception error) { MwLog.WarnOnce("elites.harvest.relay", "Harvest node request failed: " + error.Message); }
        }

        static void CreateHarvestNode(Vector3 pos, long owner)
        {
            // A random prefab id is tried first. If it does not resolve, the loop falls back to
            // the first id in list order that does.
            GameObject source = ZNetScene.instance.GetPrefab(HarvestPrefabs[Random.Range(0, HarvestPrefabs.Length)]);
            if (source == null)
                foreach (string id in HarvestPrefabs)
                {
                    source = ZNetScene.instance.GetPrefab(id);
                    if (source != null) break;
                }
            if (source == null) return;

            GameObject node = Object.Instantiate(source, pos, Quaternion.identity);
            ZNetView view = node == null ? null : node.GetComponent<ZNetView>();
            if (view == null || !view.IsValid()) return;
            ZDO zdo = view.GetZDO();
            // Both flags are cleared so the node is not saved with the world.
            zdo.Persistent = false;
            view.m_persistent = false;
            // The expiry is stamped in milliseconds of network time. CountHarvestNodes reads this
            // same key when it counts nearby nodes.
            zdo.Set(HarvestNode.UntilKey, HarvestNodeRules.Expiry(HarvestNodeRules.Millis(ZNet.instance.GetTimeSeconds())));
            zdo.SetOwner(owner);
            HarvestNode.Ensure(node);
        }

        /// <summary>
        /// Maps each hostile effect id to the stable hash of its status effect name. Dictionary.Add
        /// throws if HostileEffectIds holds the same id twice.
        /// </summary>
        static Dictionary<string, int> BuildHostileHashes()
        {
            Dictionary<string, int> hashes = new Dictionary<string, int>();
            foreach (string id in HostileEffectIds)
                hashes.Add(id, HostileSlowName(id).GetStableHashCode());
            return hashes;
        }

        static string HostileSlowName(string id) { return "MW_TameSlow_" + id; }
        /// <summary>
        /// Returns 0 for an id that has no entry.
        /// </summary>
        static int HostileHash(string id)
        {
            int hash;
            return HostileHashes.TryGetValue(id, out hash) ? hash : 0;
        }

        /// <summary>
        /// Runs once: templates are built only while the list is empty, so repeated registration
        /// reuses the same instances.
        /// </summary>
        static void EnsureHostileSlows()
        {
            if (HostileSlowTemplates.Count != 0) return;
            foreach (string id in HostileEffectIds)
            {
                HostileSlow slow = ScriptableObject.CreateInstance<HostileSlow>();
                slow.name = HostileSlowName(id);
                slow.Id = id;
                // M78 and M83 last 3 seconds; every other hostile effect lasts 2.
                slow.m_ttl = id == "M78" || id == "M83" ? 3f : 2f;
                HostileSlowTemplates.Add(slow);
            }
        }

        /// <summary>
        /// The templates must be in the ObjectDB status effect list, because AddStatusEffect
        /// resolves effects by name hash.
        /// </summary>
        static void RegisterHostileSlows(ObjectDB db)
        {
            if (db == null || db.m_StatusEffects == null) return;
            EnsureHostileSlows();
            HostileSlowLists.Register(db.m_StatusEffects, HostileSlowTemplates);
        }

        /// <summary>
        /// Teardown order matters. Active effects are removed from every character before the
        /// templates are unregistered and destroyed, so no character keeps an effect whose template
        /// is gone.
        /// </summary>
        static void ClearHostileSlowTemplates()
        {
            foreach (Character character in Character.GetAllCharacters())
                if (character != null && character.GetSEMan() != null)
                    foreach (string id in HostileEffectIds)
                        character.GetSEMan().RemoveStatusEffect(HostileHash(id), false);
            HostileSlowLists.Clear(HostileSlowTemplates);
            foreach (StatusEffect slow in HostileSlowTemplates) Object.Destroy(slow);
            HostileSlowTemplates.Clear();
            AuraCarriers.Clear();
            // Resetting the scan time makes the next RefreshHostileAuras rebuild the carrier list
            // at once.
            _auraScan = float.NegativeInfinity;
        }

        /// <summary>
        /// Applies the M78 effect to a killer that is still alive and that MayAffect allows the
        /// dying source to reach.
        /// </summary>
        static void AddWindedEnd(Character source, Character killer)
        {
            if (killer != null && !killer.IsDead() && MayAffect(source, killer)) AddHostileSlow(killer, "M78");
        }

        /// <summary>
        /// Does nothing if the target is not hittable, has no status manager, or the effect is
        /// switched off.
        /// </summary>
        static void AddHostileSlow(Character target, string id)
        {
            if (target == null || !TameMayHit(target) || target.GetSEMan() == null || !EffectOn(id)) return;
            target.GetSEMan().AddStatusEffect(HostileHash(id), true);
        }

        /// <summary>
        /// Rescans all characters at most once per second and caches the tamed ones that carry any
        /// hostile aura mutation. Every call then applies auras to this target from the cache.
        /// </summary>
        static void RefreshHostileAuras(Character target)
        {
            if (Time.time >= _auraScan)
            {
                _auraScan = Time.time + 1f;
                AuraCarriers.Clear();
                foreach (Character source in Character.GetAllCharacters())
                {
                    if (source == null || source.IsDead() || !source.IsTamed()) continue;
                    EliteRules.Elite elite = Of(source);
                    foreach (string id in HostileAuraIds) if (MutationRules.Has(elite.MutationIds, id))
                        {
                            // Raw keeps the carrier's mutation string, or null when it has no
                            // source data, so the effect can be checked against it later.
                            AuraCarriers.Add(new AuraCarrier { Source = source, Raw = SourceData(source)?.GetString(MutationsKey, ""), Ids = elite.MutationIds });
                            break;
                        }
                }
            }

            if (!TameMayHit(target) || target.GetSEMan() == null) return;
            foreach (AuraCarrier carrier in AuraCarriers)
            {
                Character source = carrier.Source;
                if (source == null || source.IsDead() || !source.IsTamed() || !MayAffect(source, target)) continue;
                // Squared distances avoid a square root. With radius 4, the limit is 16, so a
                // target 3.5 m away (12.25) is inside.
                float distance = (source.transform.position - target.transform.position).sqrMagnitude;
                foreach (string id in HostileAuraIds)
                {
                    if (!EffectOn(id) || !MutationRules.Has(carrier.Ids, id)) continue;
                    // Value index 1 of the mutation holds the aura radius, and index 0, read
                    // below, holds the strength.
                    float radius = MutationRules.Value(carrier.Ids, id, 1);
                    if (distance > radius * radius) continue;
                    SEMan manager = target.GetSEMan();
                    int hash = HostileHash(id);
                    // The effect is added or refreshed, then its fields are overwritten. When
                    // several carriers reach one target, the carrier processed last sets the
                    // source, radius and strength.
                    manager.AddStatusEffect(hash, true);
                    HostileSlow effect = manager.GetStatusEffect(hash) as HostileSlow;
                    if (effect == null) continue;
                    effect.Source = source;
                    effect.SourceId = SourceIdentity(source);
                    effect.Raw = carrier.Raw;
                    effect.Radius = radius;
                    effect.Strength = MutationRules.Value(carrier.Ids, id, 0);
                }
            }
        }

        /// <summary>
        /// Returns the effect's strength only while Active confirms it still applies to this
        /// target, and 0 otherwise.
        /// </summary>
        static float HostileCut(Character target, string id)
        {
            HostileSlow slow = target?.GetSEMan()?.GetStatusEffect(HostileHash(id)) as HostileSlow;
            return slow != null && slow.Active(target) ? slow.Strength : 0f;
        }

        /// <summary>
        /// The M64 strength is turned into an attack delay by HostileSlowRules.
        /// </summary>
        static float HostileAttackDelay(Character target) { return HostileSlowRules.AttackDelay(HostileCut(target, "M64")); }

        /// <summary>
        /// Computed lazily and cached. Zero means not yet computed, so a mask that resolves to 0 is
        /// looked up again on each call.
        /// </summary>
        static int MoveMask
        {
            get
            {
                if (_moveMask != 0) return _moveMask;
                return _moveMask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain", "blocker", "vehicle");
            }
        }
        static int GroundMask
        {
            get
            {
                if (_groundMask != 0) return _groundMask;
                return _groundMask = LayerMask.GetMask("terrain");
            }
        }
        /// <summary>
        /// Attempts an instant relocation of c to the target point. It returns true and the final
        /// point in landed only if the owner-side clearance checks pass.
        /// </summary>
        static bool MoveBody(Character c, Vector3 to, int kind, out Vector3 landed)
        {
            landed = to;
            if (!CreatureSession.Allowed || c == null || c.m_nview == null || !c.m_nview.IsValid()) return false;
            ZDO zdo = c.m_nview.GetZDO();
            if (zdo == null) return false;
            // Each character keeps one cooldown slot per move kind. The slot is stamped before the
            // attempt, so a failed try holds off retries of that kind.
            float[] cooldowns = Combats.GetOrCreateValue(c).MoveRefused;
            if (!MutationMoveRules.MayRetry(Time.time, cooldowns[kind])) return false;
            cooldowns[kind] = Time.time;
            Vector3 from = c.transform.position;
            Vector3 point = to;
            if (!c.IsFlying())
            {
                if (ZoneSystem.instance == null) return false;
                float floor;
                // The solid height is probed from 2 m above the target. The liquid level there,
                // together with swim depth, decides whether a walker may land.
                bool solid = ZoneSystem.instance.GetSolidHeight(new Vector3(to.x, to.y + 2f, to.z), out floor);
                float surface = solid ? Floating.GetLiquidLevel(new Vector3(to.x, floor, to.z), 0f, LiquidType.All) : 0f;
                if (!MutationMoveRules.MayLand(solid, floor, to.y, surface, c.m_swimDepth)) return false;
                // Ground movers are placed 0.1 above the floor that was found.
                point.y = floor + 0.1f;
            }
            else if (ZoneSystem.instance != null)
                point.y = MutationMoveRules.FlyerHeight(ZoneSystem.instance.GetGroundHeight(point), point.y);

            CapsuleCollider collider = c.GetCollider();
            if (collider == null || !collider.enabled) return false;
            Transform colliderTransform = collider.transform;
            Vector3 lossyScale = colliderTransform.lossyScale;
            // CapsuleCollider.direction 0, 1 and 2 mean the X, Y and Z axis. The scale along that
            // axis applies to the height, and the other two scales apply to the radius.
            Vector3 upAxis = collider.direction == 0 ? colliderTransform.right :
                (collider.direction == 2 ? colliderTransform.forward : colliderTransform.up);
            float vScale = collider.direction == 0 ? lossyScale.x :
                (collider.direction == 2 ? lossyScale.z : lossyScale.y);
            float xScale = collider.direction == 0 ? lossyScale.y : lossyScale.x;
            float zScale = collider.direction == 2 ? lossyScale.y : lossyScale.z;
            float radius;
            float half;
            MutationMoveRules.CapsuleSize(collider.height, collider.radius, vScale, xScale, zScale, out radius, out half);
            // The negated comparison also rejects a NaN radius.
            if (!(radius > 0f)) return false;
            Vector3 sameCenter = colliderTransform.TransformPoint(collider.center);
            // End points sit half units either side of the world-space center along the capsule
            // axis, and they feed the swept path check.
            Vector3 bottom = sameCenter - upAxis * half, top = sameCenter + upAxis * half;
            Vector3 moveStep = point - from;
            MoveVec step = new MoveVec(moveStep.x, moveStep.y, moveStep.z);
            // The query helper is bound to this body for the two clearance lambdas. The finally
            // block releases it even if an exception is thrown.
            MoveQueries.Bind(c.transform, c.m_body, collider, bottom, top, radius);
            bool moved;
            // The checks and the placement delegate run only through TryMoveBody, which is also
            // given ownership, the alive state and the squared step length.
            try { moved = MutationMoveRules.TryMoveBody(c.m_nview.IsOwner(), !c.IsDead(), moveStep.sqrMagnitude,
                () => MoveClearanceRules.PathClear(MoveQueries, new MoveVec(bottom.x, bottom.y, bottom.z), new MoveVec(top.x, top.y, top.z), radius, step),
                () => MoveClearanceRules.LandingClear(MoveQueries, step),
                delegate
                {
                    c.transform.position = point;
                    // Velocity is zeroed so the rigidbody does not carry old momentum from the new
                    // spot. The ZDO position is then synced for other peers.
                    if (c.m_body != null) { c.m_body.position = point; c.m_body.linearVelocity = Vector3.zero; }
                    zdo.SetPosition(point);
                }); }
            finally { MoveQueries.Release(); }
            if (!moved) return false;
            // A success clears the cooldown so the next move of this kind is not throttled.
            cooldowns[kind] = float.NegativeInfinity; landed = point;
            // Resetting the path time makes the AI plan a new path from the new position.
            BaseAI ai = c.GetBaseAI(); if (ai != null) ai.m_lastFindPathTime = float.NegativeInfinity;
            return true;
        }

        /// <summary>
        /// Network time in seconds, using 10,000,000 ticks per second: 25,000,000 ticks gives 2.5.
        /// It is 0 when there is no ZNet.
        /// </summary>
        static double MudNow { get { return ZNet.instance == null ? 0d : ZNet.instance.GetTime().Ticks / 10000000.0; } }
        /// <summary>
        /// Creates a host that survives scene loads and runs MudDriver. The ledger entry clears mud
        /// state and destroys the host when it is torn down.
        /// </summary>
        static void InitMudbound()
        {
            GameObject host = new GameObject("CyriBex.Mudbound");
            Object.DontDestroyOnLoad(host);
            host.AddComponent<MudDriver>();
            LedgerTrack.Object(host, "creatures mudbound");
            Ledger.Add("creatures mudbound state", delegate
            {
                ClearMudbound();
                Object.Destroy(host);
            });
        }

        static void ClearMudbound()
        {
            MudPatches.Clear();
            MudReceived.Clear();
            // Replacing the weak tables drops all per-creature and per-peer state at once.
            MudOwners = new ConditionalWeakTable<Character, MudboundWalk>();
            MudPeers = new ConditionalWeakTable<ZRpc, MudPeer>();
            MudHost = new MudPeer();
            _mudScene = null; _mudNext = 0f; _mudSync = 0f;
        }

        static bool MudSource(ZDOID id, out ZDO zdo)
        {
            zdo = ZDOMan.instance == null ? null : ZDOMan.instance.GetZDO(id);
            return MudSource(zdo);
        }
        /// <summary>
        /// A mud source is an untamed, living elite whose mutations include M129. A missing health
        /// value counts as the positive infinity default.
        /// </summary>
        static bool MudSource(ZDO zdo)
        {
            EliteRules.Elite elite;
            return zdo != null && !zdo.GetBool(ZDOVars.s_tamed, false) &&
                EliteTameRules.Alive(zdo.GetFloat(ZDOVars.s_health, float.PositiveInfinity)) &&
                Authority.TryRead(zdo.m_uid, zdo.GetPrefab(), out elite) && elite.Is &&
                MutationRules.Has(elite.MutationIds, "M129");
        }
        /// <summary>
        /// Drops patches whose source no longer qualifies or whose owner has changed since the
        /// patch was added.
        /// </summary>
        static void PruneMud(double now)
        {
            MudPatches.Prune(now, patch =>
            { ZDO zdo; return MudSource(patch.Source, out zdo) && zdo.GetOwner() == patch.Owner; });
        }

        /// <summary>
        /// With the Conditional attribute, calls and their argument evaluation are removed unless
        /// DEBUG is defined.
        /// </summary>
        [System.Diagnostics.Conditional("DEBUG")]
        static void TraceMud(string stage, ZDOID id, string reason, long sender = 0, float floor = 0f, float detail = 0f) { }
        static void IgnoreLegacyMud(long sender, ZDOID id) { }
        /// <summary>
        /// Server handler with two modes. ZDOID.None asks for a snapshot of the active patches, and
        /// any other id asks to add a patch under that creature.
        /// </summary>
        static void RequestMud(long sender, ZDOID id, float floorY)
        {
            if (!Enabled || !MutationOn("M129") || !ServerAuthority || _rpc == null) return;
            try
            {
                double now = MudNow;
                if (sender == 0) return;
                ZNetPeer peer = ZNet.instance.GetPeer(sender);
                // The sender must be a connected peer or the server itself; the server uses the
                // shared MudHost state.
                if (peer == null && sender != _rpc.GetServerPeerID()) return;
                MudPeer state = peer != null ? MudPeers.GetOrCreateValue(peer.m_rpc) : MudHost;
                if (id == ZDOID.None)
                {
                    // Snapshot requests are throttled to one per 0.5 s per peer, and SendSnapshot
                    // decides whether the revision or the resend timer calls for sending.
                    if (Time.time < state.Next) return;
                    state.Next = Time.time + 0.5f;
                    PruneMud(now);
                    if (!MudboundRules.SendSnapshot(state.Revision, MudPatches.Revision, MudPatches.Active.Count,
                        Time.time, state.ResendAt)) return;
                    ZPackage snapshot = new ZPackage();
                    // Layout is the count, then per patch the source, owner, sequence, position
                    // and until. ReceiveMud reads fields in exactly this order.
                    snapshot.Write(MudPatches.Active.Count);
                    foreach (MudboundPatches<ZDOID>.Patch item in MudPatches.Active)
                    {
                        snapshot.Write(item.Source); snapshot.Write(item.Owner); snapshot.Write(item.Sequence);
                        snapshot.Write(new Vector3(item.X, item.Y, item.Z)); snapshot.Write(item.Until);
                    }
                    _rpc.InvokeRoutedRPC(sender, MudSnapshotRpc, snapshot);
                    // Records the revision sent and schedules a resend after 3 s even if nothing
                    // changes.
                    state.Revision = MudPatches.Revision; state.ResendAt = Time.time + 3f;
                    return;
                }
                // Per-peer admission limits add requests, taking the current active patch count
                // into account.
                if (!state.Admission.Try(Time.timeAsDouble, MudPatches.Active.Count)) return;
                if (!MudPatches.CanAttempt(id, now)) return;
                ZDO requested = ZDOMan.instance == null ? null : ZDOMan.instance.GetZDO(id);
                if (requested == null) return;
                Vector3 sourcePosition = requested.GetPosition();
                if (!MudPatches.CanAdd(id, sender, now, sourcePosition.x, floorY, sourcePosition.z)) return;
                bool trustedSource = MudSource(requested);
                // Each check is separate so that each denial is traced with its own reason, before
                // the combined rule check below.
                if (sender != requested.GetOwner())
                { TraceMud("denied", requested.m_uid, "not-owner", sender, floorY, sourcePosition.y); return; }
                bool tamed = requested.GetBool(ZDOVars.s_tamed, false);
                if (tamed)
                { TraceMud("denied", requested.m_uid, "tamed", sender, floorY, sourcePosition.y); return; }
                float health = requested.GetFloat(ZDOVars.s_health, float.PositiveInfinity);
                if (!EliteTameRules.Alive(health))
                { TraceMud("denied", requested.m_uid, "unavailable", sender, floorY, sourcePosition.y); return; }
                if (!trustedSource)
                { TraceMud("skipped", requested.m_uid, "missing-authority", sender, floorY, sourcePosition.y); return; }
                if (!MudboundRules.CanRequest(Enabled && MutationOn("M129"), ServerAuthority, sender,
                    requested.GetOwner(), trustedSource, tamed, trustedSource, floorY, sourcePosition.y))
                { TraceMud("denied", requested.m_uid, "rule", sender, floorY, sourcePosition.y); return; }
                PruneMud(now);
                // Old patches are pruned first so expired or invalid entries do not count against
                // the new one.
                MudPatches.TryAdd(id, sender, now, sourcePosition.x, floorY, sourcePosition.z);
                TraceMud("accepted", id, "server", sender, floorY, sourcePosition.y);
            }
            catch (Exception error) { MwLog.WarnOnce("creatures.mud.request", "Mud patch request failed: " + error.Message); }
        }

        /// <summary>
        /// Client handler for the server's snapshot. CanReceive checks the sender against the
        /// server peer and the packet size.
        /// </summary>
        static void ReceiveMud(long sender, ZPackage packet)
        {
            if (_rpc == null || packet == null || !MudboundRules.CanReceive(Enabled && MutationOn("M129"),
                ServerAuthority, sender, _rpc.GetServerPeerID(), packet.Size()))
            { TraceMud("receive", ZDOID.None, "untrusted", sender, 0f, packet == null ? 0f : packet.Size()); return; }
            try
            {
                int count = packet.ReadInt();
                // The count must be from 0 to 64.
                if (count < 0 || count > 64)
                { TraceMud("receive", ZDOID.None, "bounds", sender, count, 0f); return; }

                double now = MudNow;
                List<MudboundPatches<ZDOID>.Patch> fresh =
                    new List<MudboundPatches<ZDOID>.Patch>(count);
                for (int i = 0; i < count; i++)
                {
                    ZDOID id = packet.ReadZDOID();
                    long owner = packet.ReadLong();
                    long sequence = packet.ReadLong();
                    Vector3 position = packet.ReadVector3();
                    double until = packet.ReadDouble();
                    // Any malformed entry aborts the whole snapshot and leaves the previous
                    // MudReceived unchanged. An expiry more than the lifetime plus 1 s ahead
                    // counts as malformed.
                    if (id == ZDOID.None || owner == 0 || sequence <= 0 || !MudboundRules.Finite(until) ||
                        until > now + MudboundRules.Lifetime + 1.0 || !MudboundRules.Finite(position.x) ||
                        !MudboundRules.Finite(position.y) || !MudboundRules.Finite(position.z))
                    {
                        TraceMud("receive", ZDOID.None, "malformed-snapshot", sender, position.y, count);
                        return;
                    }
                    // Entries that have already expired are skipped without rejecting the
                    // snapshot.
                    if (until <= now) continue;
                    fresh.Add(new MudboundPatches<ZDOID>.Patch
                        {Source = id, Owner = owner, Sequence = sequence, X = position.x,
                        Y = position.y, Z = position.z, Until = until});
                }
                // The list is swapped only after every entry has parsed, so a partial packet never
                // applies.
                MudReceived.Clear();
                MudReceived.AddRange(fresh);
                TraceMud("receive", ZDOID.None, "snapshot", sender, count, MudReceived.Count);
            }
            catch (Exception error) { MwLog.WarnOnce("creatures.mud.snapshot", "Mud patch snapshot rejected: " + error.Message); }
        }

        /// <summary>
        /// Only the local player is slowed. It returns the fixed Slow for the first valid patch
        /// containing them whose source is still untamed and owned by the recorded owner.
        /// </summary>
        static float MudSlow(Character target)
        {
            if (!Enabled || !MutationOn("M129") || target == null || target != Player.m_localPlayer ||
                target.IsDead()) return 0f;
            double now = MudNow;
            Vector3 here = target.transform.position;
            // The server reads its own active list, and clients read the last snapshot they
            // received.
            IReadOnlyList<MudboundPatches<ZDOID>.Patch> patches = ServerAuthority ? (IReadOnlyList<MudboundPatches<ZDOID>.Patch>)MudPatches.Active : MudReceived;
            foreach (MudboundPatches<ZDOID>.Patch patch in patches)
            {
                if (!MudboundRules.Valid(patch.X, patch.Y, patch.Z, patch.Until, now) ||
                    !MudboundRules.Contains(here.x - patch.X, here.y - patch.Y, here.z - patch.Z)) continue;
                ZDO source = ZDOMan.instance == null ? null : ZDOMan.instance.GetZDO(patch.Source);
                if (source != null && !source.GetBool(ZDOVars.s_tamed, false) &&
                    source.GetOwner() == patch.Owner) return MudboundRules.Slow;
            }
            return 0f;
        }

        /// <summary>
        /// Periodic mud driver. It resets on scene change and clears patches when mud is disabled.
        /// Every 0.25 s it requests snapshots, looks for patch spots under owned M129 creatures and
        /// refreshes the visuals.
        /// </summary>
        static void TickMudbound()
        {
            if (ZNetScene.instance != _mudScene)
            {
                ClearMudbound();
                _mudScene = ZNetScene.instance;
            }
            if (_mudScene == null || !CreatureSession.Allowed || !Enabled || !MutationOn("M129"))
            {
                MudPatches.Clear(); MudReceived.Clear();
                return;
            }
            if (Time.time < _mudNext) return;
            _mudNext = Time.time + 0.25f;
            RegisterRpc();
            if (_rpc == null) return;
            if (ServerAuthority) PruneMud(MudNow);
            else if (Time.time >= _mudSync)
            {
                _mudSync = Time.time + 0.5f;
                // Clients poll every 0.5 s, which matches the server's per-peer snapshot throttle.
                _rpc.InvokeRoutedRPC(_rpc.GetServerPeerID(), MudRequestRpc, ZDOID.None, 0f);
            }
            foreach (Character creature in Character.GetAllCharacters())
            {
                if (!Owned(creature) || creature.IsPlayer() || !MutationRules.Has(Of(creature).MutationIds, "M129")) continue;
                ZDOID id = creature.m_nview.GetZDO().m_uid;
                // Tamed creatures and creatures in the air leave no mud.
                if (creature.IsTamed() || !creature.IsOnGround()) continue;

                Vector3 pos = creature.transform.position;
                // The per-creature walk state decides, from time and x/z movement, when a new
                // patch may be requested.
                if (!MudOwners.GetOrCreateValue(creature).Step(Time.timeAsDouble, pos.x, pos.z)) continue;
                int mask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain");
                RaycastHit hit;
                // The ray starts 0.5 above the creature and reaches 1 m down. Surfaces with a
                // normal y below 0.65, steeper than about 49 degrees, are skipped.
                if (!Physics.Raycast(pos + Vector3.up * 0.5f, Vector3.down, out hit, 1f, mask,
                    QueryTriggerInteraction.Ignore) || hit.normal.y < 0.65f) continue;
                // The server calls the handler directly with its own peer id, which passes the
                // sender check there.
                if (ServerAuthority) RequestMud(_rpc.GetServerPeerID(), id, hit.point.y);
                else _rpc.InvokeRoutedRPC(_rpc.GetServerPeerID(), MudRequestRpc, id, hit.point.y);
            }
            // Visuals receive the remaining lifetime in seconds.
            IReadOnlyList<MudboundPatches<ZDOID>.Patch> visible = ServerAuthority ? (IReadOnlyList<MudboundPatches<ZDOID>.Patch>)MudPatches.Active : MudReceived;
            foreach (MudboundPatches<ZDOID>.Patch patch in visible)
                MutationVisuals.Mud(patch.Source, patch.Sequence,
                    new Vector3(patch.X, patch.Y, patch.Z), patch.Until - MudNow);
        }

        /// <summary>
        /// A raid creature is flagged as an event creature, or it is inside the active event area
        /// and its prefab hash matches a prefab in that event's spawn list.
        /// </summary>
        static bool RaidCandidate(ZDO zdo)
        {
            if (zdo.GetBool(ZDOVars.s_eventCreature, false)) return true;
            RandomEvent raid = RandEventSystem.instance == null ? null : RandEventSystem.instance.m_randomEvent;
            if (raid == null || !RandEventSystem.instance.IsInsideRandomEventArea(raid, zdo.GetPosition())) return false;
            foreach (SpawnSystem.SpawnData data in raid.m_spawn)
                if (data.m_prefab != null && Utils.GetPrefabName(data.m_prefab).GetStableHashCode() == zdo.GetPrefab()) return true;
            return false;
        }

        /// <summary>
        /// Leaves non-raid or non-elite records unchanged. Without a zone system or an active
        /// event, a raid elite is cancelled to the default record.
        /// </summary>
        static EliteRules.Elite LimitRaid(EliteRules.Elite elite, Vector3 position, bool raid)
        {
            if (!raid || !elite.Is) return elite;
            ZoneSystem zones = ZoneSystem.instance;
            string boss = RaidEliteRules.BossKey(BiomeAt(position));
            if (zones == null || RandEventSystem.instance?.m_randomEvent == null) return default(EliteRules.Elite);
            elite = RaidEliteRules.Limit(elite, true, boss != null && zones.GetGlobalKey(boss), zones.GetGlobalKey(RaidEliteKey));
            // Setting the raid key records that a raid elite has been allowed.
            if (elite.Is) zones.SetGlobalKey(RaidEliteKey);
            return elite;
        }

        /// <summary>
        /// Increments the generation counter that mutation caches compare against.
        /// </summary>
        static void InvalidateMutations() { _mutationGeneration++; }

        /// <summary>
        /// Selection rules are cached per ZDO object and rebuilt when the stored uid no longer
        /// matches, so state is not carried over to a different id.
        /// </summary>
        static MutationSelectionRules SelectionRules(ZDO zdo)
        {
            SelectionState state = Selections.GetOrCreateValue(zdo);
            if (state.Id != zdo.m_uid) { state.Id = zdo.m_uid; state.Rules = new MutationSelectionRules(); }
            return state.Rules;
        }

        static string[] ReadLegacySelection(ZDO zdo, int level)
        {
            // Reads the legacy AffixKey selection. The roll lambda gives MutationRules a way to
            // roll a fresh selection when it needs one.
            return MutationRules.ReadSelection(false, null, zdo.GetInt(AffixKey), zdo.IsOwner(),
                () => MutationRules.Roll(level, BiomeAt(zdo.GetPosition()), () => Random.value, MutationOn, 100));
        }

        /// <summary>
        /// Server only. It computes the level reached after a tier rise, using fallback values
        /// where config entries are missing, and broadcasts it to all peers when it is above 0.
        /// </summary>
        static void AnnounceTier(int before)
        {
            if (!ServerAuthority || !Enabled || _tiers == null) return;
            int after = WorldTierRules.Rise(true, _tiers.Value, _preset == null ? "Normal" : _preset.Value,
                _chance == null ? 5f : _chance.Value, _maxLevel == null ? 3 : Mathf.RoundToInt(_maxLevel.Value), before, DefeatedBosses());
            ZRoutedRpc rpc = ZRoutedRpc.instance;
            if (after <= 0 || rpc == null) return;
            rpc.InvokeRoutedRPC(0L, "ShowMessage", 1, Lang.T("creatures.tier_rise", "Elite creatures grow stronger: they can now reach level {0}.", after));
        }

    }
}
