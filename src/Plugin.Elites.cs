/*
 * Adds elite creature behaviour through Harmony patches, and keeps the pure decision rules in
 * EliteMutationRules so the patches only gather game state and act on the answer. Decoys are
 * checked every half second on their owner and removed when the rules say so; they are also kept
 * from attacking and from the game's own death handling. Incoming ZDO data is snapshotted before
 * Deserialize and compared after it, with the sending peer kept in GrowthPacketSender for the
 * length of the packet. Raid, spawn and load patches set scoped flags that their finalizers
 * restore. Status effects and heal patches scale speed, damage and healing by the hostile
 * mutations found near a target.
 */
using System;
using System.Text;
using System.Reflection.Emit;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;
using HarmonyLib;
using BepInEx;
using BepInEx.Configuration;
using CyriBex.Core;

namespace CyriBex.Creatures
{
    public static partial class Elites
    {
        private static partial class AfterV1Patches
        {
            /// <summary>
            /// Holds the next time a decoy may be re-checked.
            /// </summary>
            private sealed class Tick
            {
                public float Next;
            }

            /// <summary>
            /// Keys state weakly to the Character, so an entry goes away once its character is
            /// collected and needs no explicit removal.
            /// </summary>
            private static readonly ConditionalWeakTable<Character, Tick> Ticks = new ConditionalWeakTable<Character, Tick>();

            /// <summary>
            /// Runs the decoy checks only on the ZDO owner, so one peer makes the destroy call. A
            /// decoy whose health is at or below zero is removed at once. After that, the rest of
            /// the checks are throttled to one pass every 0.5 seconds per decoy.
            /// </summary>
            [HarmonyPatch(typeof(Character), nameof(Character.CustomFixedUpdate)), HarmonyPostfix]
            private static void CheckDecoy(Character __instance)
            {
                if (Decoys.Count == 0) return;
                ZDO zdo = MutationData(__instance);
                if (!IsDecoy(zdo) || !zdo.IsOwner() || ZNetScene.instance == null || ZNet.instance == null || ZDOMan.instance == null) return;
                if (__instance.GetHealth() <= 0f) { ZNetScene.instance.Destroy(__instance.gameObject); return; }
                Tick state = Ticks.GetOrCreateValue(__instance);
                if (Time.time < state.Next) return;
                state.Next = Time.time + 0.5f;
                // When the parent or its data cannot be found, parentZdo is null, all three parent
                // flags are false, and KeepClone removes the decoy.
                ZDOID parentId = zdo.GetZDOID(CloneParent);
                Character parent = ZNetScene.instance.FindInstance(parentId)?.GetComponent<Character>();
                ZDO parentZdo = MutationData(parent);
                bool enabled = EffectOn("M132");
                bool parentAlive = parentZdo != null && !parent.IsDead() && parent.GetHealth() > 0f;
                bool parentTamed = parentZdo != null && parentZdo.GetBool(ZDOVars.s_tamed, false);
                // The parent must still point back at this exact decoy, so an older decoy is
                // dropped once the parent has a newer one.
                bool matches = parentZdo != null && parentZdo.GetZDOID(CloneChild) == zdo.m_uid;
                // The deadline is stored in milliseconds and divided into seconds. For example,
                // 125000 gives 125.0: at 124.9 seconds the decoy is kept, and at 125.0 it is
                // destroyed because the comparison is strict.
                if (!EliteMutationRules.KeepClone(enabled, parentAlive, parentTamed, matches, ZNet.instance.GetTimeSeconds(), zdo.GetLong(CloneDeadlineKey, 0L) / 1000d))
                    ZNetScene.instance.Destroy(__instance.gameObject);
            }

            /// <summary>
            /// Runs first and passes on a skip already chosen by an earlier prefix. For a decoy,
            /// the original death handling is always skipped, and only the owner destroys the
            /// object; other peers do nothing.
            /// </summary>
            [HarmonyPatch(typeof(Character), nameof(Character.OnDeath)), HarmonyPrefix, HarmonyPriority(Priority.First)]
            private static bool DecoyDeath(Character __instance, bool __runOriginal = true)
            {
                if (!__runOriginal) return false;
                ZDO zdo = MutationData(__instance);
                if (!IsDecoy(zdo)) return true;
                if (zdo.IsOwner() && ZNetScene.instance != null) ZNetScene.instance.Destroy(__instance.gameObject);
                return false;
            }

            /// <summary>
            /// Decoys never run the original death check, so health loss alone does not kill them
            /// through it; CheckDecoy removes them at zero health instead.
            /// </summary>
            [HarmonyPatch(typeof(Character), nameof(Character.CheckDeath)), HarmonyPrefix, HarmonyPriority(Priority.First)]
            private static bool CheckDecoyDeath(Character __instance, bool __runOriginal = true)
            {
                return __runOriginal && !IsDecoy(MutationData(__instance));
            }

            /// <summary>
            /// Stops decoys from starting an attack; other humanoids attack as usual unless an
            /// earlier prefix skipped the call.
            /// </summary>
            [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.StartAttack)), HarmonyPrefix]
            private static bool DecoyCannotAttack(Humanoid __instance, bool __runOriginal = true)
            {
                return __runOriginal && !IsDecoy(MutationData(__instance));
            }

            /// <summary>
            /// Only calls that would show a non-player are changed. A carrier is hidden while
            /// CloningVeiled holds for it and its clone child; hiding calls pass through untouched.
            /// </summary>
            [HarmonyPatch(typeof(Character), nameof(Character.SetVisible)), HarmonyPrefix]
            private static void HideCloneCarrier(Character __instance, ref bool visible)
            {
                if (!visible || __instance.IsPlayer()) return;
                ZDO zdo = MutationData(__instance);
                if (zdo != null && CloningVeiled(zdo, zdo.GetZDOID(CloneChild))) visible = false;
            }

            /// <summary>
            /// Applies the same veil rule to the enemy health bar, so a hidden carrier shows no HUD
            /// either.
            /// </summary>
            [HarmonyPatch(typeof(EnemyHud), nameof(EnemyHud.TestShow)), HarmonyPostfix]
            private static void HideCloneHud(Character c, ref bool __result)
            {
                if (!__result) return;
                ZDO zdo = MutationData(c);
                if (zdo != null && CloningVeiled(zdo, zdo.GetZDOID(CloneChild))) __result = false;
            }

            private sealed class ShotCredit
            {
                internal Player Owner;
                internal bool Decoy;
                internal bool Other;
            }
        }

        /// <summary>
        /// Patches for checking replicated elite data, world start and stop, and destroyed objects.
        /// </summary>
        private static class AuthorityPatches
        {
            /// <summary>
            /// Values read before a ZDO is overwritten, compared after Deserialize to tell whether
            /// the elite roll changed.
            /// </summary>
            private struct RollState
            {
                public int Level;
                public string Mutations;
                public int Affix;
                public Character Character;
                public float PreviousMaximum;
            }

            /// <summary>
            /// A claim taken from Growth.TryPending before an object is destroyed and replayed in
            /// the postfix.
            /// </summary>
            private struct GrowthClaim
            {
                public ZDOID Adult;
                public long Sender;
            }

            /// <summary>
            /// Saves the previous sender so nested packets restore it. The sender is set only under
            /// server authority and falls back to 0 when the peer is unknown.
            /// </summary>
            [HarmonyPatch(typeof(ZDOMan), nameof(ZDOMan.RPC_ZDOData)), HarmonyPrefix]
            private static void BeginGrowthPacket(ZDOMan __instance, ZRpc rpc, out long __state)
            {
                __state = GrowthPacketSender;
                GrowthPacketSender = ServerAuthority ? __instance.FindPeer(rpc)?.m_peer.m_uid ?? 0L : 0L;
            }

            /// <summary>
            /// As a finalizer this runs even when RPC_ZDOData throws, so a stale sender never leaks
            /// into later packets.
            /// </summary>
            [HarmonyPatch(typeof(ZDOMan), nameof(ZDOMan.RPC_ZDOData)), HarmonyFinalizer]
            private static void EndGrowthPacket(long __state)
            {
                GrowthPacketSender = __state;
            }

            /// <summary>
            /// Clears pending and authority state before a new network session starts.
            /// </summary>
            [HarmonyPatch(typeof(ZNet), nameof(ZNet.Awake)), HarmonyPrefix]
            private static void StartingWorld()
            {
                ClearPending();
                ClearAuthority();
            }

            /// <summary>
            /// Import errors are logged once and swallowed, so world loading continues without
            /// elite data.
            /// </summary>
            [HarmonyPatch(typeof(ZDOMan), nameof(ZDOMan.Load)), HarmonyPostfix]
            private static void LoadedWorld(ZDOMan __instance)
            {
                try { ImportWorld(__instance); }
                catch (Exception exception) { MwLog.WarnOnce("elites.load", "Elite import failed: " + exception.Message); }
            }

            [HarmonyPatch(typeof(ZDOMan), nameof(ZDOMan.LoadChunks)), HarmonyPostfix]
            private static void LoadedChunks(ZDOMan __instance)
            {
                LoadedWorld(__instance);
            }

            /// <summary>
            /// Leaves the default state when no live non-player Character exists; the postfix still
            /// validates the data but skips health reconciling. PreviousMaximum is captured only
            /// for an existing elite owned locally, and is 0 otherwise.
            /// </summary>
            [HarmonyPatch(typeof(ZDO), nameof(ZDO.Deserialize)), HarmonyPrefix]
            private static void BeforeReceive(ZDO __instance, out RollState __state)
            {
                __state = default(RollState);
                try
                {
                    Character character = ZNetScene.instance?.FindInstance(__instance.m_uid)?.GetComponent<Character>();
                    if (character == null || character.IsPlayer()) return;
                    int level = __instance.GetInt(LevelKey, 0);
                    __state = new RollState
                    {
                        Character = character,
                        Level = level,
                        Mutations = __instance.GetString(MutationsKey, ""),
                        Affix = __instance.GetInt(AffixKey, 0),
                        PreviousMaximum = level > 0 && Owned(character) ? character.GetMaxHealth() : 0f
                    };
                }
                catch (Exception exception) { MwLog.WarnOnce("elites.before", "Elite receive snapshot failed: " + exception.Message); }
            }

            /// <summary>
            /// Validation runs on every received ZDO. Everything after it runs only when level,
            /// mutation string or affix actually changed.
            /// </summary>
            [HarmonyPatch(typeof(ZDO), nameof(ZDO.Deserialize)), HarmonyPostfix]
            private static void ReceivedZdo(ZDO __instance, RollState __state)
            {
                try
                {
                    ValidateReplicatedRoll(__instance, GrowthPacketSender);
                    Character character = __state.Character;
                    if (character == null || (__state.Level == __instance.GetInt(LevelKey, 0) && __state.Mutations == __instance.GetString(MutationsKey, "") && __state.Affix == __instance.GetInt(AffixKey, 0))) return;
                    if (IsAuraCandidate(__instance, out _)) AuraScan.Invalidate();
                    // Receives whether the creature was already an elite and its old maximum, so
                    // health can be rescaled from the previous value.
                    ReconcileOwnerHealth(character, __instance, __state.Level > 0, __state.PreviousMaximum);
                    NoteRally(character);
                }
                catch (Exception exception) { MwLog.WarnOnce("elites.receive", "Elite receive failed: " + exception.Message); }
            }

            /// <summary>
            /// The pending growth claim is taken before the ZDO is gone. On the server, the cub
            /// observation and growth record are retired with the last owner. Authority state is
            /// retired on every peer, tamed or not.
            /// </summary>
            [HarmonyPatch(typeof(ZDOMan), nameof(ZDOMan.HandleDestroyedZDO)), HarmonyPrefix]
            private static void Destroyed(ZDOMan __instance, ZDOID uid, out GrowthClaim __state)
            {
                __state = default(GrowthClaim);
                if (ServerAuthority) Growth.TryPending(uid, Time.timeAsDouble, out __state.Adult, out __state.Sender);
                ZDO zdo = __instance?.GetZDO(uid);
                if (zdo != null && ServerAuthority)
                {
                    ObserveCub(zdo, false);
                    Growth.Retire(uid, Time.timeAsDouble, zdo.GetOwner());
                }
                Authority.Retire(uid, zdo != null && zdo.GetBool(ZDOVars.s_tamed, false));
            }

            /// <summary>
            /// After the destroyed object is handled, the adult from the claim is validated again
            /// with the claimed sender.
            /// </summary>
            [HarmonyPatch(typeof(ZDOMan), nameof(ZDOMan.HandleDestroyedZDO)), HarmonyPostfix]
            private static void CompleteGrowth(ZDOMan __instance, GrowthClaim __state)
            {
                if (!ServerAuthority || __state.Adult == ZDOID.None) return;
                ZDO zdo = __instance.GetZDO(__state.Adult);
                if (zdo != null) ValidateReplicatedRoll(zdo, __state.Sender);
            }

            /// <summary>
            /// Clears per-session state and the RPC registration so the next world starts empty.
            /// </summary>
            [HarmonyPatch(typeof(ZNet), nameof(ZNet.StopAll)), HarmonyPostfix]
            private static void StoppedWorld()
            {
                ClearPending();
                ClearAuthority();
                UnregisterRpc();
            }
        }

        private static class HarvestPatches
        {
            /// <summary>
            /// Adds the harvest node component on Awake when the session allows it and the ZDO's
            /// UntilKey value counts as marked. An invalid or missing view gives a null ZDO and
            /// skips the node.
            /// </summary>
            [HarmonyPatch(typeof(Pickable), nameof(Pickable.Awake)), HarmonyPostfix]
            private static void HarvestNodeBind(Pickable __instance)
            {
                try
                {
                    if (!CreatureSession.Allowed || __instance == null) return;
                    ZNetView view = __instance.GetComponent<ZNetView>();
                    ZDO zdo = view == null || !view.IsValid() ? null : view.GetZDO();
                    if (zdo != null && HarvestNodeRules.Marked(zdo.GetLong(HarvestNode.UntilKey, 0L))) HarvestNode.Ensure(__instance.gameObject);
                }
                catch (Exception exception) { MwLog.WarnOnce("elites.harvest.bind", "Harvest node bind failed: " + exception.Message); }
            }
        }

        private sealed class AuraCarrier
        {
            public Character Source;
            public string Raw;
            public string[] Ids;
        }

        /// <summary>
        /// Supplies capsule physics queries to movement code. It uses fixed 64-slot buffers and
        /// leaves out colliders that belong to the moving body. Bind must be called before queries,
        /// and Release drops the references afterwards.
        /// </summary>
        private sealed class MoveSpace : IMoveSpace
        {
            private readonly RaycastHit[] _hits = new RaycastHit[64];
            private readonly Collider[] _overlaps = new Collider[64];
            private Transform _body;
            private Rigidbody _rigid;
            private CapsuleCollider _capsule;
            private Vector3 _bottom, _top, _offset;
            private float _radius;

            internal void Bind(Transform body, Rigidbody rigid, CapsuleCollider capsule, Vector3 bottom, Vector3 top, float radius)
            {
                _body = body; _rigid = rigid; _capsule = capsule; _bottom = bottom; _top = top; _radius = radius;
            }

            internal void Release()
            {
                _body = null; _rigid = null; _capsule = null;
                System.Array.Clear(_hits, 0, _hits.Length);
                System.Array.Clear(_overlaps, 0, _overlaps.Length);
            }

            /// <summary>
            /// A collider belongs to the body when it sits under the body's transform or shares its
            /// rigidbody.
            /// </summary>
            private bool Own(Collider other)
            {
                return other.transform.IsChildOf(_body) || (_rigid != null && other.attachedRigidbody == _rigid);
            }

            private static Vector3 V(MoveVec v) { return new Vector3(v.X, v.Y, v.Z); }

            /// <summary>
            /// Ground sweeps use GroundMask alone, and other sweeps use MoveMask without the ground
            /// bits. A full buffer returns -1 because results may have been cut off. Otherwise the
            /// result counts only hits outside the body.
            /// </summary>
            public int Sweep(MoveVec bottom, MoveVec top, float radius, MoveVec direction, float distance, bool ground)
            {
                int mask = ground ? GroundMask : MoveMask & ~GroundMask;
                int count = Physics.CapsuleCastNonAlloc(V(bottom), V(top), radius, V(direction), _hits, distance, mask, QueryTriggerInteraction.Ignore);
                if (count >= _hits.Length) return -1;
                int outside = 0;
                for (int i = 0; i < count; i++)
                {
                    Collider other = _hits[i].collider;
                    if (other != null && !Own(other)) ++outside;
                }
                return outside;
            }

            /// <summary>
            /// Stores the offset for Separation and packs foreign colliders to the front of the
            /// buffer. For example, three overlaps with the middle one being the body's own return
            /// 2, and slots 0 and 1 hold the other two.
            /// </summary>
            public int Overlap(MoveVec offset)
            {
                _offset = V(offset);
                int count = Physics.OverlapCapsuleNonAlloc(_bottom + _offset, _top + _offset, _radius, _overlaps, MoveMask, QueryTriggerInteraction.Ignore);
                if (count >= _overlaps.Length) return -1;
                int outside = 0;
                for (int i = 0; i < count; i++)
                {
                    Collider other = _overlaps[i];
                    if (other != null && !Own(other)) _overlaps[outside++] = other;
                }
                return outside;
            }

            /// <summary>
            /// The index must be below the count from the latest Overlap. The capsule is tested at
            /// that Overlap's offset, and only the vertical part of the push direction is returned.
            /// </summary>
            public bool Separation(int index, out float up, out float depth)
            {
                Collider other = _overlaps[index];
                Transform transform = _capsule.transform;
                bool overlapped = Physics.ComputePenetration(_capsule, transform.position + _offset, transform.rotation, other, other.transform.position, other.transform.rotation, out Vector3 direction, out depth);
                up = direction.y;
                return overlapped;
            }
        }

        private sealed class MudPeer
        {
            public float Next;
            public float ResendAt;
            public long Revision = -1;
            public readonly MudboundAdmission Admission = new MudboundAdmission();
        }

        /// <summary>
        /// Calls the mud tick each frame and logs the first failure once, so an exception does not
        /// leave Update.
        /// </summary>
        private sealed class MudDriver : MonoBehaviour
        {
            private void Update()
            {
                try { TickMudbound(); }
                catch (Exception exception) { MwLog.WarnOnce("creatures.mud.tick", "Mud patches failed: " + exception.Message); }
            }
        }

        private static class RaidPatches
        {
            /// <summary>
            /// On the server, outside raid loading, the MWRaidRising key follows whether a rising
            /// harder raid is running where a boss has been defeated. The key is written only when
            /// its state differs.
            /// </summary>
            [HarmonyPatch(typeof(RandEventSystem), nameof(RandEventSystem.SendCurrentRandomEvent)), HarmonyPostfix]
            private static void RaidSent(RandEventSystem __instance)
            {
                ZoneSystem zones = ZoneSystem.instance;
                if (!ServerAuthority || _loadingRaid || zones == null) return;
                RandomEvent raid = __instance.m_randomEvent;
                bool wanted = raid != null && HarderRaids && RaidWaveRules.Rising(raid.m_time, raid.m_duration) && BossDefeatedAt(zones, raid.m_pos);
                if (wanted == zones.GetGlobalKey("MWRaidRising")) return;
                if (wanted) zones.SetGlobalKey("MWRaidRising"); else zones.RemoveGlobalKey("MWRaidRising");
            }

            [HarmonyPatch(typeof(SpawnSystem), nameof(SpawnSystem.Spawn)), HarmonyPrefix]
            private static void SpawnStart(bool eventSpawner, out bool __state, bool __runOriginal = true)
            {
                __state = _raidSpawn;
                if (__runOriginal) _raidSpawn = eventSpawner;
            }

            [HarmonyPatch(typeof(SpawnSystem), nameof(SpawnSystem.Spawn)), HarmonyFinalizer]
            private static void SpawnEnd(bool __state)
            {
                _raidSpawn = __state;
            }

            /// <summary>
            /// A newly set event resets MWRaidEliteUsed, but events restored during Load do not,
            /// because _loadingRaid is set then.
            /// </summary>
            [HarmonyPatch(typeof(RandEventSystem), nameof(RandEventSystem.SetRandomEvent)), HarmonyPostfix]
            private static void RaidStarted()
            {
                if (ServerAuthority && !_loadingRaid) ZoneSystem.instance?.RemoveGlobalKey("MWRaidEliteUsed");
            }

            [HarmonyPatch(typeof(RandEventSystem), nameof(RandEventSystem.Load)), HarmonyPrefix]
            private static void LoadStart(bool __runOriginal = true)
            {
                if (__runOriginal) _loadingRaid = true;
            }

            /// <summary>
            /// Resets the loading flag even when Load throws.
            /// </summary>
            [HarmonyPatch(typeof(RandEventSystem), nameof(RandEventSystem.Load)), HarmonyFinalizer]
            private static void LoadEnd()
            {
                _loadingRaid = false;
            }

            /// <summary>
            /// Server keys are only accepted on the server from its own UID; null names, other keys
            /// and clients without server authority pass through.
            /// </summary>
            [HarmonyPatch(typeof(ZoneSystem), nameof(ZoneSystem.RPC_SetGlobalKey)), HarmonyPrefix]
            private static bool ProtectSet(long sender, string name, bool __runOriginal = true)
            {
                return __runOriginal && (name == null || !RaidEliteRules.IsServerKey(name) || !ServerAuthority || sender == ZNet.GetUID());
            }

            [HarmonyPatch(typeof(ZoneSystem), nameof(ZoneSystem.RPC_RemoveGlobalKey)), HarmonyPrefix]
            private static bool ProtectRemove(long sender, string name, bool __runOriginal = true)
            {
                // Removal follows the same sender rule as setting.
                return __runOriginal && ProtectSet(sender, name, true);
            }
        }

        private sealed class SelectionState
        {
            public ZDOID Id;
            public EliteReconcileRules RollReconcile;
            public MutationSelectionRules Rules = new MutationSelectionRules();
        }

        /// <summary>
        /// The boss count taken before the key RPC is handed to the postfix, so AnnounceTier can
        /// compare it with the count after the key is applied. The count is 0 without server
        /// authority or while the feature is disabled.
        /// </summary>
        private static class TierPatches
        {
            [HarmonyPatch(typeof(ZoneSystem), nameof(ZoneSystem.RPC_SetGlobalKey)), HarmonyPrefix]
            private static void BeforeKey(out int __state)
            {
                __state = ServerAuthority && Enabled ? DefeatedBosses() : 0;
            }

            [HarmonyPatch(typeof(ZoneSystem), nameof(ZoneSystem.RPC_SetGlobalKey)), HarmonyPostfix]
            private static void AfterKey(int __state)
            {
                try { AnnounceTier(__state); }
                catch (Exception exception) { MwLog.WarnOnce("elites.tier", "World tier message failed: " + exception.Message); }
            }
        }

        private enum DotKind { Bleed, Poison, Fire, Spirit }

        private struct ItemTime { public ItemDrop.ItemData Item; public float Time, Shifted; }
        private struct SightState { public float View, Hear; }
        private struct HealthProjection { internal float Plain; internal float Measured; }

        /// <summary>
        /// A slowing or weakening effect whose upkeep is re-checked against its source each time it
        /// is used.
        /// </summary>
        private sealed class HostileSlow : StatusEffect
        {
            public string Id;
            public Character Source;
            public ZDOID SourceId;
            public string Raw;
            public float Radius, Strength;

            private bool TargetAllowed(Character target)
            {
                return target != null && HostileSlowRules.Active(Enabled, MutationOn(Id), target.IsPlayer(), TamedNow(target, SourceData(target), false), TameMayHit(target));
            }

            /// <summary>
            /// M78 and M83 stay on whenever the target is allowed. The others need a source that is
            /// alive and tamed, whose identity and mutation string still match what was stored,
            /// which may affect the target, and which is within Radius by squared distance.
            /// </summary>
            public bool Active(Character target)
            {
                if (!TargetAllowed(target)) return false;
                if (Id == "M78" || Id == "M83") return true;
                if (Source != null)
                {
                    return HostileSlowRules.AuraActive(!Source.IsDead() && Source.IsTamed(), SourceIdentity(Source) == SourceId, SourceData(Source)?.GetString(MutationsKey, "") == Raw, MayAffect(Source, target), (Source.transform.position - target.transform.position).sqrMagnitude, Radius);
                }
                return false;
            }

            public override bool CanAdd(Character character)
            {
                return TargetAllowed(character);
            }

            /// <summary>
            /// Ends the effect as soon as it is no longer active, even if its time has not run out.
            /// </summary>
            public override bool IsDone()
            {
                return !Active(m_character) || base.IsDone();
            }

            public override void ModifyAttack(Skills.SkillType skill, ref HitData hitData)
            {
                // Strength is clamped to 0..1, so 0.3 keeps 70% of the damage and 1.5 removes all
                // of it.
                if (Id == "M61" && Active(m_character) && hitData != null) hitData.m_damage.Modify(1f - Mathf.Clamp01(Strength));
            }

            public override void ModifySpeed(float baseSpeed, ref float speed, Character character, Vector3 dir)
            {
                // M57 uses its Strength unclamped, while other ids use the fraction from the
                // rules. A Strength of 0.25 gives 75% of the speed.
                if (Active(character)) speed *= 1f - (Id == "M57" ? Strength : HostileSlowRules.Fraction(Id));
            }
        }

        private static class HostileSlowPatches
        {
            [HarmonyPatch(typeof(Character), nameof(Character.RPC_Heal)), HarmonyPrefix]
            private static void Heal(Character __instance, ref float hp)
            {
                // A cut of 0.4 turns a 50 point heal into 30; the cut is clamped, so it never
                // raises healing or turns it negative.
                hp *= 1f - Mathf.Clamp01(HostileCut(__instance, "M63"));
            }

            [HarmonyPatch(typeof(ObjectDB), nameof(ObjectDB.Awake)), HarmonyPostfix]
            private static void Awake(ObjectDB __instance)
            {
                RegisterHostileSlows(__instance);
            }

            /// <summary>
            /// Runs again after a database copy, so the copied ObjectDB also carries the slow
            /// effects.
            /// </summary>
            [HarmonyPatch(typeof(ObjectDB), nameof(ObjectDB.CopyOtherDB)), HarmonyPostfix]
            private static void Copy(ObjectDB __instance)
            {
                RegisterHostileSlows(__instance);
            }
        }
    }
}
