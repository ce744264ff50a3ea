/*
 * Harmony patches that keep boss-aspect state in step with the game's object lifecycle and apply
 * the aspects' combat effects. Objects spawned while _spawningBoss is set are indexed under their
 * parent boss, stripped of boss traits, kept out of saves, and cleaned up when the parent dies or
 * its ZDO is removed. Removed is the shared exit that drops a ZDO from the per-ZDO tables. On the
 * server, received ZDO data is overwritten with the host's own records. Other patches cap
 * Steadfast hits, add Sundering block costs, block stagger for Unshakable, route boss deaths to
 * the server and drive the warcall status effect.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using GUIFramework;
using HarmonyLib;
using UnityEngine;

namespace CyriBex.Creatures
{
    public static partial class BossAspects
    {
        private struct Tie { public ZDOID Boss, Player; public double Until, Admitted; }
        private struct Sent { public ZDOID Boss, Player; public double At; }
        private struct SpawnScope { public ZDOID Parent; public bool Echo; }
        private static partial class AuthorityPatches
        {
            /// <summary>
            /// Runs Import after a world load; each patch in this class catches errors and logs
            /// them through Warn, so a failure never escapes into the game's call.
            /// </summary>
            [HarmonyPatch(typeof(ZDOMan), nameof(ZDOMan.Load)), HarmonyPostfix]
            private static void Loaded(ZDOMan __instance)
            {
                try { Import(__instance); }
                catch (Exception error) { Warn("load", error); }
            }

            /// <summary>
            /// Chunk loads use the same import path.
            /// </summary>
            [HarmonyPatch(typeof(ZDOMan), nameof(ZDOMan.LoadChunks)), HarmonyPostfix]
            private static void LoadedChunks(ZDOMan __instance)
            {
                Loaded(__instance);
            }

            /// <summary>
            /// Validate runs on every ZDO right after its data is deserialized.
            /// </summary>
            [HarmonyPatch(typeof(ZDO), nameof(ZDO.Deserialize)), HarmonyPostfix]
            private static void Received(ZDO __instance)
            {
                try { Validate(__instance); }
                catch (Exception error) { Warn("validate", error); }
            }

            [HarmonyPatch(typeof(Character), nameof(Character.Awake)), HarmonyPostfix]
            private static void Spawned(Character __instance)
            {
                try
                {
                    // Only valid bosses in an allowed session are handled; PrepareChild, a prefix
                    // on the same Awake, has already cleared m_boss on aspect spawns.
                    if (!CreatureSession.Allowed ||
                        __instance.m_nview == null || !__instance.m_nview.IsValid() ||
                        !__instance.IsBoss())
                        return;
                    ZDO zdo = __instance.m_nview.GetZDO();
                    Ensure(zdo);
                    // Only the owner writes the anchor, and only when it is unset; an anchor of
                    // exactly Vector3.zero counts as unset, so the first position seen at Awake is
                    // recorded.
                    if (__instance.m_nview.IsOwner() &&
                        zdo.GetVec3(PhantomAnchorKey, Vector3.zero) == Vector3.zero)
                        zdo.Set(PhantomAnchorKey, __instance.transform.position);
                    Refit(__instance, false);
                }
                catch (Exception error) { Warn("spawn", error); }
            }

            [HarmonyPatch(typeof(ZDOMan), "HandleDestroyedZDO"), HarmonyPostfix]
            private static void Destroyed(ZDOID uid)
            {
                try
                {
                    // Drops the per-ZDO entries so ids of destroyed objects do not linger.
                    Authority.Remove(uid);
                    StarCounts.Remove(uid);
                    CountedDeaths.Remove(uid);
                }
                catch (Exception error) { Warn("destroy", error); }
            }

            [HarmonyPatch(typeof(ZNet), nameof(ZNet.StopAll)), HarmonyPostfix]
            private static void Stopped()
            {
                try
                {
                    // Clears the authority, star, altar, prefab and combat state when networking
                    // stops, so a later session starts empty; Stop in SpawnPatches clears spawns
                    // as a prefix of the same call.
                    Authority.Clear();
                    ClearStars();
                    ClearAltars();
                    BossPrefabs.Clear();
                    ClearCombat();
                    Unregister();
                }
                catch (Exception error) { Warn("stop", error); }
            }
        }
        private static class SpawnPatches
        {
            [HarmonyPatch(typeof(ZNetView), nameof(ZNetView.ResetZDO)), HarmonyPrefix]
            private static void Unloading(ZNetView __instance)
            {
                // A health of zero or less marks a death, so the ZDO's spawns are cleaned; a
                // missing health value defaults to 1 and counts as alive.
                if (!__instance.IsValid()) return;
                ZDO zdo = __instance.GetZDO();
                if (zdo.GetFloat(ZDOVars.s_health, 1f) <= 0f) CleanupChildren(zdo.m_uid);
                // Full removal happens only for indexed spawns whose ZDO has left ZDOMan; a plain
                // unload keeps the ZDO and so keeps its index entry.
                if (!SpawnIndex.Entries.ContainsKey(zdo.m_uid) || ZDOMan.instance?.GetZDO(zdo.m_uid) != null) return;
                Removed(zdo.m_uid);
            }

            [HarmonyPatch(typeof(Character), nameof(Character.Awake)), HarmonyPrefix]
            private static void PrepareChild(Character __instance)
            {
                ZNetView view = __instance.GetComponent<ZNetView>();
                // m_nview may not be set this early in Awake, so the view is fetched directly. The
                // prefix proceeds while a boss is spawning, or when the ZDO is already marked as
                // an aspect spawn.
                if (_spawningBoss.IsNone() && (view == null || !view.IsValid() || !IsAspectSpawn(view.GetZDO()))) return;
                // Clearing the boss flag, defeat key and cinematic before the game's Awake runs
                // means the spawn carries none of them.
                __instance.m_boss = false;
                __instance.m_defeatSetGlobalKey = "";
                __instance.m_dreamCinematic = "";
            }

            [HarmonyPatch(typeof(ZNetView), nameof(ZNetView.Awake)), HarmonyPostfix]
            private static void Created(ZNetView __instance)
            {
                if (!CreatureSession.Allowed || _spawningBoss.IsNone() || !__instance.IsValid()) return;
                ZDO zdo = __instance.GetZDO();
                // Each network view created during a boss spawn is indexed under that boss and
                // stamped with its id, so the link also exists in ZDO data for other peers.
                SpawnIndex.Add(zdo.m_uid, _spawningBoss);
                zdo.Set(SpawnParentKey, _spawningBoss);
                // Characters are marked persistent; FilterSave still removes aspect spawns from
                // save output.
                if (__instance.GetComponent<Character>() != null) { zdo.Persistent = true; __instance.m_persistent = true; }
                if (_echoSpawning) { EchoSpawns.Add(zdo.m_uid); zdo.Set(EchoSpawnKey, true); }
            }

            [HarmonyPatch(typeof(Character), nameof(Character.OnDeath)), HarmonyPrefix, HarmonyPriority(Priority.First)]
            private static bool Dying(Character __instance, bool __runOriginal = true)
            {
                // If an earlier prefix skipped OnDeath, this one does nothing.
                if (!__runOriginal || !Valid(__instance)) return __runOriginal;
                CleanupChildren(__instance.GetZDOID());
                // Every dying character's spawns are cleaned first; for aspect spawns the game's
                // OnDeath is skipped on every peer, and only the owner destroys the object.
                if (!IsAspectSpawn(__instance.m_nview.GetZDO())) return __runOriginal;
                if (Owned(__instance)) ZNetScene.instance.Destroy(__instance.gameObject);
                return false;
            }

            [HarmonyPatch(typeof(Character), nameof(Character.OnDestroy)), HarmonyPrefix]
            private static void Despawn(Character __instance)
            {
                if (!Valid(__instance)) return;
                ZDOID uid = __instance.GetZDOID();
                if (__instance.IsDead()) CleanupChildren(uid);
                // As in Unloading, full removal waits until the ZDO has left ZDOMan.
                if (!SpawnIndex.Entries.ContainsKey(uid) || ZDOMan.instance?.GetZDO(uid) != null) return;
                Removed(uid);
            }

            [HarmonyPatch(typeof(ZDOMan), nameof(ZDOMan.RemovePeer)), HarmonyPrefix]
            private static void Disconnect(ZNetPeer netPeer)
            {
                if (!Server || ZDOMan.instance == null) return;
                // Runs on the server only. The distinct parents are copied into a set so the loop
                // does not enumerate SpawnIndex while cleanup runs; parents whose ZDO no longer
                // exists have their spawns cleaned.
                HashSet<ZDOID> parents = new HashSet<ZDOID>(SpawnIndex.Entries.Values);
                foreach (ZDOID parent in parents)
                    if (ZDOMan.instance.GetZDO(parent) == null) CleanupChildren(parent);
            }

            [HarmonyPatch(typeof(ZDOMan), nameof(ZDOMan.DestroyZDO)), HarmonyPrefix]
            private static void Destroying(ZDO zdo) { if (zdo != null && zdo.IsOwner()) Removed(zdo.m_uid); }

            [HarmonyPatch(typeof(ZDOMan), nameof(ZDOMan.HandleDestroyedZDO)), HarmonyPrefix]
            private static void Removed(ZDOID uid)
            {
                CleanupChildren(uid);
                SpawnIndex.Remove(uid);
                Minions.Remove(uid);
                TwinUsed.Remove(uid);
                EchoSpawns.Remove(uid);
                SummonGrants.Remove(uid);
                EchoGrants.Remove(uid);
                EchoReceipts.Remove(uid);
                EchoBudgets.Remove(uid);
                TwinRequests.Remove(uid);
                ForgetTether(uid);
            }

            [HarmonyPatch(typeof(ZDO), nameof(ZDO.Deserialize)), HarmonyPostfix]
            private static void ReceivedSpawn(ZDO __instance)
            {
                // The server re-imposes its own records onto freshly received data, so values sent
                // by a client cannot replace them.
                if (Server && TwinUsed.Contains(__instance.m_uid))
                    ZDOExtraData.Set(__instance.m_uid, TwinUsedKey.GetStableHashCode(), 1);
                if (!Server) return;
                if (__instance.GetFloat(ZDOVars.s_health, 1f) <= 0f) CleanupChildren(__instance.m_uid);
                // Only positive grants are written back.
                long[] grants; if (EchoGrants.TryGetValue(__instance.m_uid, out grants))
                    for (int i = 0; i < grants.Length; i++) if (grants[i] > 0)
                        ZDOExtraData.Set(__instance.m_uid, EchoGrantKeys[i], grants[i]);
                EchoBudget budget; if (EchoBudgets.TryGetValue(__instance.m_uid, out budget))
                {
                    // The window start is scaled by 10,000,000 and stored as a long.
                    ZDOExtraData.Set(__instance.m_uid, EchoWindowKey, (long)(budget.Start * 10000000));
                    ZDOExtraData.Set(__instance.m_uid, EchoCountKey, budget.Count);
                }
                long summonGrant; if (SummonGrants.TryGetValue(__instance.m_uid, out summonGrant))
                    ZDOExtraData.Set(__instance.m_uid, SummonGrantKey, summonGrant);
                // A parent id carried in the data is added to the index, together with its echo
                // flag.
                ZDOID parent = __instance.GetZDOID(SpawnParentHashes);
                if (!parent.IsNone())
                {
                    SpawnIndex.Add(__instance.m_uid, parent);
                    if (__instance.GetBool(EchoSpawnKey, false)) EchoSpawns.Add(__instance.m_uid);
                }
                ZDOID owner;
                if (!SpawnIndex.Entries.TryGetValue(__instance.m_uid, out owner)) return;
                GameObject prefab = ZNetScene.instance == null ? null : ZNetScene.instance.GetPrefab(__instance.GetPrefab());
                // Only character prefabs are made persistent.
                if (prefab != null && prefab.GetComponent<Character>() != null) __instance.Persistent = true;
                KeyValuePair<int, int> keys = SpawnParentHashes;
                // Rewrites the parent id pair from the server's index, so the data always names
                // the indexed owner.
                ZDOExtraData.Set(__instance.m_uid, keys.Key, owner.UserID);
                ZDOExtraData.Set(__instance.m_uid, keys.Value, owner.ID);
            }

            [HarmonyPatch(typeof(ZDOMan), nameof(ZDOMan.GetSaveClonePerChunk)), HarmonyPostfix]
            private static void FilterSave(ref List<Tuple<ZoneSystem.ChunkIndex, List<ZDO>>> __result)
            {
                if (!Server) return;
                // Removes every aspect spawn from each chunk's save list, so they are not written
                // to the world even though they are marked persistent.
                foreach (Tuple<ZoneSystem.ChunkIndex, List<ZDO>> sector in __result)
                    sector.Item2.RemoveAll(IsAspectSpawn);
            }
            [HarmonyPatch(typeof(ZDOMan), nameof(ZDOMan.PrepareSave)), HarmonyPrefix]
            private static void BeforeSave()
            {
                if (!Server || ZDOMan.instance == null) return;
                // Writes the twin-used flag onto each tracked twin whose ZDO still exists, just
                // before the save is prepared.
                foreach (ZDOID twin in TwinUsed)
                    if (ZDOMan.instance.GetZDO(twin) != null)
                        ZDOExtraData.Set(twin, TwinUsedKey.GetStableHashCode(), 1);
            }

            [HarmonyPatch(typeof(Character), nameof(Character.SetupMaxHealth)), HarmonyPostfix]
            private static void CopyHealth(Character __instance)
            {
                // Owned aspect spawns with a stored twin health take that value as max health
                // while keeping their health ratio.
                if (!Owned(__instance) || !IsAspectSpawn(__instance.m_nview.GetZDO())) return;
                float twinHealth = __instance.m_nview.GetZDO().GetFloat(TwinHealthKey, 0f);
                if (twinHealth <= 0f) return;
                // The ratio is read before SetMaxHealth; for example, at 50% with a twin health of
                // 4000, the spawn ends at 2000 of 4000.
                float percent = __instance.GetHealthPercentage();
                __instance.SetMaxHealth(twinHealth);
                __instance.SetHealth(twinHealth * percent);
            }

            [HarmonyPatch(typeof(ZNet), nameof(ZNet.StopAll)), HarmonyPrefix]
            private static void Stop() { ClearSpawns(); }
        }
        private static class SteadfastPatches
        {
            /// <summary>
            /// Last priority runs after other prefixes have changed the hit, so the cap sees the
            /// final damage.
            /// </summary>
            [HarmonyPatch(typeof(Character), nameof(Character.ApplyDamage)), HarmonyPrefix, HarmonyPriority(Priority.Last)]
            private static void CapHit(Character __instance, HitData hit)
            {
                try
                {
                    if (hit == null || !Owned(__instance) || !BossAspectRules.Has(Of(__instance), "Steadfast")) return;
                    // The scale is the enemy difficulty damage scale times the player damage rate,
                    // or 1 without a Game instance; every damage type is multiplied by the same
                    // factor.
                    float scale = Game.instance == null ? 1f : Game.instance.GetDifficultyDamageScaleEnemy(__instance.transform.position) * Game.m_playerDamageRate;
                    hit.m_damage.Modify(BossSteadfastRules.Scale(hit.GetTotalDamage(), __instance.GetMaxHealth(), scale));
                }
                catch (Exception error) { Warn("steadfast", error); }
            }
        }
        private sealed class StormMarker { public ZDOID Boss; public GameObject Object; public Material Material; public double Until; }
        /// <summary>
        /// Carries state from the BlockAttack prefix to its finalizer, including the previous
        /// blocker, so nested blocks unwind in order.
        /// </summary>
        private sealed class SunderBlockState { public Humanoid Previous; public ItemDrop.ItemData Shield; public float Durability; }
        private static class SunderingPatches
        {
            [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.BlockAttack)), HarmonyPrefix]
            private static void Blocking(Humanoid __instance, HitData hit, out SunderBlockState __state)
            {
                // The previous blocker is saved and cleared first, so a block without Sundering
                // never inherits an outer one.
                __state = new SunderBlockState { Previous = _sunderingBlock };
                _sunderingBlock = null;
                try
                {
                    if (!Owned(__instance) || !__instance.IsPlayer() || hit == null) return;
                    if (!HasActive(hit.GetAttacker(), "Sundering")) return;
                    // Marks this player as the Sundering blocker for UseStamina and records the
                    // shield's durability before the block.
                    _sunderingBlock = __instance;
                    __state.Shield = __instance.GetCurrentBlocker();
                    if (__state.Shield != null) __state.Durability = __state.Shield.m_durability;
                }
                catch (Exception error) { Warn("sundering-block", error); }
            }

            [HarmonyPatch(typeof(Player), nameof(Player.UseStamina)), HarmonyPrefix]
            private static void BlockCost(Player __instance, ref float v)
            {
                // Stamina spent by the current Sundering blocker is adjusted; for everyone else
                // the flag is false.
                v = BossSunderingRules.Stamina(v, __instance == _sunderingBlock);
            }

            [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.BlockAttack)), HarmonyFinalizer]
            private static Exception Blocked(SunderBlockState __state, Exception __exception)
            {
                try
                {
                    ItemDrop.ItemData shield = __state == null ? null : __state.Shield;
                    if (shield != null && shield.m_shared.m_useDurability)
                        shield.m_durability -= BossSunderingRules.ExtraWear(__state.Durability, shield.m_durability);
                }
                catch (Exception error) { Warn("sundering-wear", error); }
                finally { _sunderingBlock = __state == null ? null : __state.Previous; }
                return __exception;
            }
        }
        private sealed class TetherClock : MonoBehaviour
        {
            /// <summary>
            /// Calls HostTickTethers once per second, first after one second, until the object is
            /// destroyed; errors are logged.
            /// </summary>
            private void OnEnable() { InvokeRepeating(nameof(Tick), 1f, 1f); }
            private void Tick() { try { HostTickTethers(); } catch (Exception error) { Warn("tether", error); } }
            private void OnDestroy() { CancelInvoke(); }
        }
        private static class UnshakablePatches
        {
            [HarmonyPatch(typeof(Character), "RPC_Stagger"), HarmonyPrefix]
            private static bool Stagger(Character __instance, bool __runOriginal = true)
            {
                // If an earlier prefix skipped the original, it stays skipped.
                if (!__runOriginal) return false;
                // Unshakable bosses skip the stagger; on error the stagger is allowed.
                try { return BossUnshakableRules.AllowStagger(BossAspectRules.Has(Of(__instance), "Unshakable")); }
                catch (Exception error) { Warn("unshakable-stagger", error); return true; }
            }

            [HarmonyPatch(typeof(Character), nameof(Character.AddStaggerDamage)), HarmonyPrefix]
            private static bool StaggerDamage(Character __instance, ref bool __result, bool __runOriginal = true)
            {
                if (!__runOriginal) return false;
                // Reuses the stagger decision; when the stagger is blocked, this reports no
                // stagger and skips the game's method.
                if (Stagger(__instance)) return true;
                __result = false;
                return false;
            }

            [HarmonyPatch(typeof(Character), nameof(Character.ApplyPushback), new[] { typeof(Vector3), typeof(float) }), HarmonyPrefix]
            private static void Push(Character __instance, ref float pushForce)
            {
                // Pushback force is scaled by the Unshakable rule; on error it stays as passed.
                try { pushForce = BossUnshakableRules.Pushback(pushForce, BossAspectRules.Has(Of(__instance), "Unshakable")); }
                catch (Exception error) { Warn("unshakable-push", error); }
            }
        }
        private static class StarPatches
        {
            [HarmonyPatch(typeof(Character), nameof(Character.OnDeath)), HarmonyPrefix]
            private static void Dying(Character __instance)
            {
                try
                {
                    // Only the owner reports a real boss death; aspect spawns and living bosses
                    // are ignored.
                    if (!Owned(__instance) || !__instance.IsBoss() || !__instance.IsDead() ||
                        IsAspectSpawn(__instance.m_nview.GetZDO())) return;
                    Register();
                    // The server handles the death directly with the ZDO's owner id. A client
                    // first sends the boss's current ZDO data to the host and then the death RPC,
                    // so the host holds the latest state when the death arrives.
                    if (Server) ReceiveDeath(__instance.m_nview.GetZDO().GetOwner(), __instance.GetZDOID());
                    else if (_rpc != null)
                    {
                        ZDO zdo = __instance.m_nview.GetZDO();
                        ZDOMan.ZDOPeer host = ZDOMan.instance.GetPeer(_rpc.GetServerPeerID());
                        // Without a host peer nothing is sent.
                        if (host == null) return;
                        ZPackage values = new ZPackage(); zdo.Serialize(values);
                        // Layout: a leading 0, the id, owner and data revisions, owner, position,
                        // the serialized values and ZDOID.None.
                        ZPackage data = new ZPackage(); data.Write(0);
                        data.Write(zdo.m_uid); data.Write(zdo.OwnerRevision); data.Write(zdo.DataRevision);
                        data.Write(zdo.GetOwner()); data.Write(zdo.GetPosition()); data.Write(values); data.Write(ZDOID.None);
                        host.m_peer.m_rpc.Invoke("ZDOData", data);
                        _rpc.InvokeRoutedRPC(_rpc.GetServerPeerID(), DeathRpc, zdo.m_uid);
                    }
                }
                catch (Exception error) { Warn("deathsend", error); }
            }

            [HarmonyPatch(typeof(Character), nameof(Character.GetHoverName)), HarmonyPostfix]
            private static void Name(Character __instance, ref string __result)
            {
                // Boss hover names are passed through BossStarRules.Name with the ZDO's star
                // count.
                if (Valid(__instance) && __instance.IsBoss())
                    __result = BossStarRules.Name(__result, Stars(__instance.m_nview.GetZDO()));
            }

            [HarmonyPatch(typeof(ZoneSystem), "RPC_SetGlobalKey"), HarmonyPrefix]
            private static bool Key(long sender, string name, bool __runOriginal = true)
            {
                // A global key change applies only when BossStarRules.AcceptKey allows it for this
                // sender; the server id is 0 when no routed RPC exists.
                return __runOriginal && BossStarRules.AcceptKey(sender,
                    ZRoutedRpc.instance == null ? 0L : ZRoutedRpc.instance.GetServerPeerID(), name);
            }

            [HarmonyPatch(typeof(ZoneSystem), "RPC_RemoveGlobalKey"), HarmonyPrefix]
            private static bool RemoveKey(long sender, string name, bool __runOriginal = true)
            {
                // Removal follows the same acceptance rule.
                return __runOriginal && Key(sender, name, true);
            }
        }
        /// <summary>
        /// Status effect tied to a Source character: it raises this character's damage, can
        /// retarget its AI to the source's arena target, and restores the old target when it stops.
        /// </summary>
        private sealed class ArenaWarcall : StatusEffect
        {
            public Character Source;
            private Character _previousTarget, _ralliedTarget;
            private StaticTarget _previousStatic;
            private bool _remembered, _previousAlert;
            private double _nextPulse;

            public bool Active() { return BossAspects.WarcallActive(Source, m_character); }
            /// <summary>
            /// Ends as soon as the warcall is no longer active, even before its own time runs out.
            /// </summary>
            public override bool IsDone() { return !Active() || base.IsDone(); }
            public override void ModifyAttack(Skills.SkillType skill, ref HitData hitData)
            {
                if (Active() && hitData != null) hitData.m_damage.Modify(BossAspectArenaRules.WarcallerDamage);
            }
            public Character Rally()
            {
                // The victim is the character named by the source's ArenaTargetKey; it must be
                // valid, alive, not this character, and visible to this AI.
                if (!Active() || ZNetScene.instance == null) return null;
                GameObject target = ZNetScene.instance.FindInstance(
                    Source.m_nview.GetZDO().GetZDOID(BossAspects.ArenaTargetKey));
                Character victim = target == null ? null : target.GetComponent<Character>();
                MonsterAI ai = m_character.GetComponent<MonsterAI>();
                if (!Valid(victim) || victim.IsDead() || victim == m_character ||
                    ai == null || !ai.CanSeeTarget(victim)) return null;
                // Only the first rally records the AI's own target, static target and alert state,
                // so repeated rallies do not overwrite what Stop restores.
                if (!_remembered)
                {
                    _previousTarget = ai.m_targetCreature;
                    _previousStatic = ai.m_targetStatic;
                    _previousAlert = ai.IsAlerted();
                    _remembered = true;
                }
                ai.m_targetCreature = _ralliedTarget = victim;
                ai.m_targetStatic = null;
                ai.m_lastKnownTargetPos = victim.transform.position;
                ai.m_timeSinceSensedTargetCreature = 0f;
                ai.SetTargetInfo(victim.GetZDOID());
                ai.SetAlerted(true);
                return victim;
            }
            public override void UpdateStatusEffect(float dt)
            {
                base.UpdateStatusEffect(dt);
                // _nextPulse starts at 0, so the first active update plays the start effects, and
                // they repeat every 4 seconds after that.
                if (!Active() || BossAspects.Now < _nextPulse) return;
                _nextPulse = BossAspects.Now + BossAspectArenaRules.WarcallerPulse;
                TriggerStartEffects();
            }
            public override void Stop()
            {
                BossAspects.WarcallAllies.Remove(m_character);
                MonsterAI ai = m_character == null ? null : m_character.GetComponent<MonsterAI>();
                // Restores only if the AI still targets the rallied victim, so a target chosen
                // since then is kept; the old target returns only if it is alive and visible.
                if (_remembered && Owned(m_character) && ai != null && ai.m_targetCreature == _ralliedTarget)
                {
                    ai.m_targetCreature = _previousTarget != null && !_previousTarget.IsDead() &&
                        ai.CanSeeTarget(_previousTarget) ? _previousTarget : null;
                    ai.m_targetStatic = _previousStatic;
                    ai.SetTargetInfo(Valid(ai.m_targetCreature) ? ai.m_targetCreature.GetZDOID() : ZDOID.None);
                    ai.SetAlerted(_previousAlert);
                }
                base.Stop();
            }
        }
    }
}
