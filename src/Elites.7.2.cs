/*
 * Harmony patches and nested types that apply elite-creature mutation behaviour on top of the
 * game's own character, drop, ragdoll and network code. Heal and movement hooks use a custom
 * status effect whose activity is rechecked every frame against its aura source. Authority patches
 * track which peer sent the current ZDO packet, snapshot level and mutation values around ZDO
 * deserialization, and refit local characters when either changes. Death patches fan an elite's
 * mutation ids out into nearby effects, delayed bursts, heal-over-time entries and brood spawns.
 * Drop patches scale loot, add extra rolls and coins, and pay gilded coins in stacks recorded on
 * the ragdoll's ZDO so a retry pays only what is left.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using CyriBex.Core;
using UnityEngine;

namespace CyriBex.Creatures
{
    public static partial class Elites
    {
        /// <summary>
        /// Heal reduction plus registration of the hostile slow effects into the object database.
        /// </summary>
        private static class HostileSlowPatches
        {
            [HarmonyPatch(typeof(Character), nameof(Character.RPC_Heal)), HarmonyPrefix]
            private static void Heal(Character __instance, ref float hp)
            {
                // The cut is clamped to 0..1 before use: a cut of 0.25 turns a 40 hp heal into 30,
                // a cut of 1 or more blocks the heal, and a negative cut leaves it unchanged.
                hp *= 1f - Mathf.Clamp01(HostileCut(__instance, "M63"));
            }

            /// <summary>
            /// Registration runs after both Awake and CopyOtherDB, so the effects exist whether the
            /// database was built locally or copied from another instance.
            /// </summary>
            [HarmonyPatch(typeof(ObjectDB), nameof(ObjectDB.Awake)), HarmonyPostfix]
            private static void Awake(ObjectDB __instance) => RegisterHostileSlows(__instance);

            [HarmonyPatch(typeof(ObjectDB), nameof(ObjectDB.CopyOtherDB)), HarmonyPostfix]
            private static void Copy(ObjectDB __instance) => RegisterHostileSlows(__instance);
        }

        /// <summary>
        /// Status effect that stays on a target only while its rules hold; Active is rechecked by
        /// IsDone, ModifyAttack and ModifySpeed, so one failed check ends every part of it.
        /// </summary>
        private sealed class HostileSlow : StatusEffect
        {
            /// <summary>
            /// Mutation id compared against fixed ids below to choose how the effect behaves.
            /// </summary>
            public string Id;
            public Character Source;
            /// <summary>
            /// Identity recorded at application; Active compares it with the live source so a
            /// reused reference to a different entity does not keep the aura alive.
            /// </summary>
            public ZDOID SourceId;
            /// <summary>
            /// Mutation string the source carried at application; if the source's current string
            /// differs, the aura stops.
            /// </summary>
            public string Raw;
            /// <summary>
            /// Aura reach passed to AuraActive together with the squared source-to-target distance.
            /// </summary>
            public float Radius;
            /// <summary>
            /// Used directly by ModifySpeed for M57 and by ModifyAttack for M61; the other ids take
            /// their fraction from HostileSlowRules.Fraction.
            /// </summary>
            public float Strength;

            /// <summary>
            /// A null target is always refused; otherwise the feature switch, the mutation toggle,
            /// whether the target is a player, its tamed state and TameMayHit are all handed to
            /// HostileSlowRules.Active.
            /// </summary>
            private bool TargetAllowed(Character target) => target != null &&
                HostileSlowRules.Active(Enabled, MutationOn(Id), target.IsPlayer(), TamedNow(target, SourceData(target), false), TameMayHit(target));

            public bool Active(Character target)
            {
                if (!TargetAllowed(target)) return false;
                // These two ids need no aura source and stay active for as long as the target
                // itself is allowed.
                if (Id == "M78" || Id == "M83") return true;
                // For aura ids, AuraActive gets whether the source is alive and tamed, whether its
                // identity and mutation string still match the recorded ones, whether it may
                // affect the target, and the squared distance.
                if (Source != null)
                    return HostileSlowRules.AuraActive(!Source.IsDead() && Source.IsTamed(), SourceIdentity(Source) == SourceId,
                        SourceData(Source)?.GetString(MutationsKey) == Raw,
                        MayAffect(Source, target), (Source.transform.position - target.transform.position).sqrMagnitude, Radius);
                // An aura id whose source reference is gone reports inactive, so IsDone removes
                // the effect on its next check.
                return false;
            }

            /// <summary>
            /// The same target rules gate adding the effect, so a disallowed target never receives
            /// it.
            /// </summary>
            public override bool CanAdd(Character character) => TargetAllowed(character);

            /// <summary>
            /// The effect ends as soon as it goes inactive, even if its normal duration has not run
            /// out.
            /// </summary>
            public override bool IsDone() => !Active(m_character) || base.IsDone();

            public override void ModifyAttack(Skills.SkillType skill, ref HitData hitData)
            {
                // Only M61 weakens the bearer's outgoing hits: with Strength 0.4, damage is
                // multiplied by 0.6, and Strength is clamped so damage never goes below zero.
                if (Id == "M61" && Active(m_character) && hitData != null)
                    hitData.m_damage.Modify(1f - Mathf.Clamp01(Strength));
            }

            public override void ModifySpeed(float baseSpeed, ref float speed, Character character, Vector3 dir)
            {
                // A multiplicative slow: with a fraction of 0.3, a speed of 5 becomes 3.5.
                if (Active(character)) speed *= 1f - (Id == "M57" ? Strength : HostileSlowRules.Fraction(Id));
            }
        }

        /// <summary>
        /// Plain holder pairing a source character with its raw mutation string and its parsed id
        /// array.
        /// </summary>
        private sealed class AuraCarrier { public Character Source; public string Raw; public string[] Ids; }

        private static class HarvestPatches
        {
            /// <summary>
            /// When a pickable wakes with a ZDO whose until value HarvestNodeRules counts as
            /// marked, it gets the harvest node component again, so nodes left by a death keep
            /// their behaviour after reload or on other clients.
            /// </summary>
            [HarmonyPatch(typeof(Pickable), nameof(Pickable.Awake)), HarmonyPostfix]
            private static void HarvestNodeBind(Pickable __instance)
            {
                try
                {
                    if (!CreatureSession.Allowed || __instance == null) return;
                    ZNetView view = __instance.GetComponent<ZNetView>();
                    // The ZDO is only read from a valid view; otherwise zdo stays null and nothing
                    // is bound.
                    ZDO zdo = view == null || !view.IsValid() ? null : view.GetZDO();
                    if (zdo != null && HarvestNodeRules.Marked(zdo.GetLong(HarvestNode.UntilKey))) HarvestNode.Ensure(__instance.gameObject);
                }
                catch (Exception error) { MwLog.WarnOnce("elites.harvest.bind", "Harvest node bind failed: " + error.Message); }
            }
        }

        private static class AuthorityPatches
        {
            /// <summary>
            /// Carried from the HandleDestroyedZDO prefix to its postfix: the adult id claimed from
            /// pending growth and the peer that sent it.
            /// </summary>
            private struct GrowthClaim
            {
                public ZDOID Adult;
                public long Sender;
            }

            /// <summary>
            /// Values captured before a ZDO is deserialized; Captured tells a real snapshot apart
            /// from the default one left on the server or after a failure.
            /// </summary>
            private struct RollState
            {
                public int Level;
                public string Mutations;
                public bool Captured;
            }

            [HarmonyPatch(typeof(ZDOMan), nameof(ZDOMan.RPC_ZDOData)), HarmonyPrefix]
            private static void BeginGrowthPacket(ZDOMan __instance, ZRpc rpc, out long __state)
            {
                // The previous sender is handed to the finalizer, so a nested or failing packet
                // still restores the outer value.
                long previous = GrowthPacketSender;
                __state = previous;
                // Off the server the sender is always 0; on the server it is the uid of the peer
                // that sent the packet, or 0 when the peer is not found.
                if (!ServerAuthority) { GrowthPacketSender = 0L; return; }
                ZDOMan.ZDOPeer peer = __instance.FindPeer(rpc);
                GrowthPacketSender = peer == null ? 0L : peer.m_peer.m_uid;
            }

            [HarmonyPatch(typeof(ZDOMan), nameof(ZDOMan.RPC_ZDOData)), HarmonyFinalizer]
            private static void EndGrowthPacket(long __state) => GrowthPacketSender = __state;

            [HarmonyPatch(typeof(ZDO), nameof(ZDO.Deserialize)), HarmonyPrefix]
            private static void BeforeReceive(ZDO __instance, out RollState __state)
            {
                __state = default;
                try
                {
                    // The server keeps no snapshot; only clients refit from received changes.
                    if (ServerAuthority) return;
                    __state = new RollState
                    {
                        Level = __instance.GetInt(LevelKey), Mutations = __instance.GetString(MutationsKey),
                        Captured = true
                    };
                }
                catch (Exception error) { MwLog.WarnOnce("elites.before", "Elite receive snapshot failed: " + error.Message); }
            }

            [HarmonyPatch(typeof(ZDO), nameof(ZDO.Deserialize)), HarmonyPostfix]
            private static void ReceivedZdo(ZDO __instance, RollState __state)
            {
                try
                {
                    // Validation runs on every side with the sender of the packet being handled,
                    // before the client-only change check.
                    ValidateReplicatedRoll(__instance, GrowthPacketSender);
                    // A refit happens only on a client with a scene and only when level or
                    // mutations changed: level 2 becoming 3 refits, while an identical packet
                    // returns here.
                    if (!__state.Captured || ServerAuthority || ZNetScene.instance == null
                        || (__state.Level == __instance.GetInt(LevelKey) && __state.Mutations == __instance.GetString(MutationsKey))) return;
                    GameObject instance = ZNetScene.instance.FindInstance(__instance.m_uid);
                    Character character = instance == null ? null : instance.GetComponent<Character>();
                    if (character != null)
                    {
                        // The aura scan is invalidated first, so the refit creature's new aura
                        // state is picked up on the next scan.
                        if (IsAuraCandidate(__instance)) AuraScan.Invalidate();
                        Elites.Refit(character);
                    }
                }
                catch (Exception error) { MwLog.WarnOnce("elites.receive", "Elite receive failed: " + error.Message); }
            }

            [HarmonyPatch(typeof(ZDOMan), nameof(ZDOMan.HandleDestroyedZDO)), HarmonyPrefix]
            private static void Destroyed(ZDOMan __instance, ZDOID uid, out GrowthClaim __state)
            {
                __state = default;
                // On the server a pending growth entry for the destroyed id may name its adult and
                // sender; these pass to the postfix, which runs after the game has removed the
                // ZDO.
                if (ServerAuthority) Growth.TryPending(uid, Time.timeAsDouble, out __state.Adult, out __state.Sender);
                ZDO zdo = __instance == null ? null : __instance.GetZDO(uid);
                // Cub tracking and growth retirement need the ZDO's data and owner, so they run
                // here, before the game's own destruction handling.
                if (zdo != null && ServerAuthority) { ObserveCub(zdo, false); Growth.Retire(uid, Time.timeAsDouble, zdo.GetOwner()); }
                // Authority is retired on every side; a ZDO that can no longer be found counts as
                // not tamed.
                Authority.Retire(uid, zdo != null && zdo.GetBool(ZDOVars.s_tamed));
            }

            [HarmonyPatch(typeof(ZDOMan), nameof(ZDOMan.HandleDestroyedZDO)), HarmonyPostfix]
            private static void CompleteGrowth(ZDOMan __instance, GrowthClaim __state)
            {
                // Runs only when the prefix claimed an adult; that adult's roll is then validated
                // against the peer that sent the growth.
                if (!ServerAuthority || __state.Adult == ZDOID.None) return;
                ZDO zdo = __instance.GetZDO(__state.Adult);
                if (zdo != null) ValidateReplicatedRoll(zdo, __state.Sender);
            }

            [HarmonyPatch(typeof(ZNet), nameof(ZNet.Awake)), HarmonyPrefix]
            private static void StartingWorld() { ClearPending(); ClearAuthority(); }

            [HarmonyPatch(typeof(ZDOMan), nameof(ZDOMan.Load)), HarmonyPostfix]
            private static void LoadedWorld(ZDOMan __instance)
            {
                try { ImportWorld(__instance); }
                catch (Exception error) { MwLog.WarnOnce("elites.load", "Elite import failed: " + error.Message); }
            }

            /// <summary>
            /// Chunk loads reuse the same import, including its logged failure handling.
            /// </summary>
            [HarmonyPatch(typeof(ZDOMan), nameof(ZDOMan.LoadChunks)), HarmonyPostfix]
            private static void LoadedChunks(ZDOMan __instance) => LoadedWorld(__instance);

            [HarmonyPatch(typeof(ZNet), nameof(ZNet.StopAll)), HarmonyPostfix]
            private static void StoppedWorld() { ClearPending(); ClearAuthority(); UnregisterRpc(); }
        }

        private static partial class Patches
        {
            private static readonly Stack<HitMark> HitMarks = new Stack<HitMark>();

            private struct FlightState
            {
                public float Health;
                public float Seconds;
            }

            private struct LeechMark
            {
                public float Health;
            }

            private struct HitMark
            {
                public bool Accepted;
                public bool BlockHeld;
            }

            [HarmonyPatch(typeof(Character), nameof(Character.OnDeath)), HarmonyPrefix]
            private static void OnDeath(Character __instance)
            {
                // Rally handling runs before every guard, so it happens on each death, even when
                // the feature is off or this peer is not the owner.
                DropRally(__instance);
                if (!Enabled || __instance == null || __instance.m_nview == null || !__instance.m_nview.IsValid()
                    || !__instance.m_nview.IsOwner())
                    return;
                ZDO source = __instance.m_nview.GetZDO();
                if (source == null) return;

                // Grieving pass: each living, networked, non-player ally carrying M55 within its
                // grieving radius gets a grieving deadline; with a radius of 10, squared distances
                // are compared with 100.
                foreach (Character other in Character.GetAllCharacters())
                {
                    if (other == null || other == __instance || other.IsPlayer() || other.IsDead() || other.m_nview == null
                        || !other.m_nview.IsValid()) continue;
                    if (!AllyOf(other, __instance)) continue;
                    var ally = Of(other);
                    if (!ally.Is || !MutationRules.Has(ally.MutationIds, "M55")) continue;
                    float radius = MutationRules.GrievingRadius(ally.MutationIds);
                    if ((other.transform.position - __instance.transform.position).sqrMagnitude > radius * radius)
                        continue;
                    Combats.GetOrCreateValue(other).GrievingUntil =
                        Time.time + MutationRules.GrievingSeconds(ally.MutationIds);
                }

                var elite = Effective(source);
                int splinterCopies = source.GetInt(SplinterGenKey);
                // A non-elite with a splinter generation above zero can still brood when M14 is
                // on, using the brood ids and its own generation; either way it gets none of the
                // elite effects below.
                if (!elite.Is)
                {
                    if (splinterCopies > 0 && MutationOn("M14"))
                    {
                        int broodCopies = MutationRules.SplinterCopies(BroodIds, splinterCopies);
                        if (broodCopies > 0)
                            Brood(__instance, broodCopies, MutationRules.SplinterHealthFraction(BroodIds, splinterCopies),
                                MutationRules.BroodAreaCap(BroodIds), splinterCopies);
                    }
                    return;
                }
                string[] ids = elite.MutationIds;
                // The killer is the attacker of the last hit, or null when there was none.
                Character killer = __instance.m_lastHit == null ? null : __instance.m_lastHit.GetAttacker();
                SendGifts(__instance, killer, ids);
                MutationVisuals.Died(__instance, ids);
                if (MutationRules.Has(ids, "M70")) AddField(__instance, "M70", 5f, 3, 0f, false);
                if (MutationRules.Has(ids, "M76")) AddField(__instance, "M76", 6f, 3, 0f, false);

                // Tamed state is read once and then chooses allies for rattle and heal, and the
                // branch for M78.
                bool tamed = TamedNow(__instance, SourceData(__instance), false);
                if (MutationRules.Has(ids, "M71") && killer != null && !killer.IsDead() && MayAffect(__instance, killer))
                    SetSunder(killer, 0.2f, 15f, "M71", __instance);
                if (MutationRules.Has(ids, "M78") && tamed) AddWindedEnd(__instance, killer);
                else if (MutationRules.Has(ids, "M78") && killer is Player owner && Owned(owner) && MayAffect(__instance, owner))
                    owner.UseStamina(owner.GetStamina() * 0.3f);
                if (MutationRules.Has(ids, "M103") && killer != null && killer.IsPlayer())
                {
                    // Any earlier trainer buff on this killer is removed first, so each target
                    // holds at most one, with duration from value 1 and bonus from value 0.
                    TrainerBuffs.RemoveAll(value => ReferenceEquals(value.Target, killer));
                    TrainerBuffs.Add(new TrainerState { Target = killer, Until = Time.time + MutationRules.Value(ids, "M103", 1),
                        Bonus = MutationRules.Value(ids, "M103", 0) });
                }
                if (MutationRules.Has(ids, "M107")) SpawnHarvestNode(__instance);
                // Map exploring runs only when the killer is this machine's local player.
                if (MutationRules.Has(ids, "M108") && killer is Player scout && ReferenceEquals(scout, Player.m_localPlayer))
                    ExploreAround(__instance.transform.position, MutationRules.Value(ids, "M108", 0));
                if (MutationRules.Has(ids, "M69"))
                    MwLog.Debug($"death rattle: carrier {__instance.name} died, tamed={tamed} effectOn={EffectOn("M69")}");
                foreach (Character other in Character.GetAllCharacters())
                {
                    if (other == null || other == __instance) continue;
                    bool player = other.IsPlayer();
                    // Distance is computed once per character and shared by every radius check
                    // below.
                    float distance = Vector3.Distance(other.transform.position, __instance.transform.position);
                    // Death rattle is checked before the player and ownership filter, so any
                    // living networked ally within 15 can receive it.
                    if (!other.IsDead() && other.m_nview != null && other.m_nview.IsValid()
                        && MutationRules.Has(ids, "M69") && distance <= 15f
                        && MutationTargetRules.IsAlly(tamed, other.m_faction == __instance.m_faction, player, other.IsTamed()))
                        GrantDeathRattle(__instance, other);
                    // The remaining effects reach only players and owned creatures; players must
                    // also be alive and networked.
                    if (!player && !Owned(other)) continue;
                    if (player && (other.IsDead() || other.m_nview == null || !other.m_nview.IsValid())) continue;

                    // Allies within 12 heal 15% of max health: a 200 max health ally gains 30.
                    if (MutationTargetRules.IsAlly(tamed, other.m_faction == __instance.m_faction, player, other.IsTamed())
                        && MutationRules.Has(ids, "M72") && distance <= 12f)
                        other.Heal(other.GetMaxHealth() * 0.15f, false);
                    if (MutationRules.Has(ids, "M73") && distance <= 5f && MayAffect(__instance, other))
                        SetSlow(other, 0.3f, 3f, __instance, "M73");
                    if (MutationRules.Has(ids, "M74") && distance <= 5f && Owned(other) && MayAffect(__instance, other))
                        other.Stagger(other.transform.position - __instance.transform.position);
                    // Within 40, a creature that can see the killer targets it; for a tamed
                    // carrier only tamed creatures respond, and only when the carrier may affect
                    // the killer.
                    if (MutationRules.Has(ids, "M75") && distance <= 40f && killer != null
                        && (!tamed || (other.IsTamed() && MayAffect(__instance, killer)))
                        && other.GetComponent<MonsterAI>() is MonsterAI ai && ai.CanSeeTarget(killer))
                        ai.SetTarget(killer);
                }
                float healersGift = MutationRules.HealersGiftFraction(ids);
                if (healersGift > 0f && killer != null && killer.IsPlayer() && killer.m_nview != null && killer.m_nview.IsValid())
                {
                    // The total heal is spread over at least 0.1 seconds: 20% of 150 max health
                    // over 5 seconds is 6 per second.
                    float seconds = Mathf.Max(0.1f, MutationRules.HealersGiftSeconds(ids));
                    float amount = killer.GetMaxHealth() * healersGift;
                    PendingHots.Add(new HotState { Id = "M106", Target = killer, Left = seconds, PerSecond = amount / seconds });
                }
                float burstDamage = MutationRules.VolatileDamage(ids);
                // The burst is queued rather than applied, so the identity, position and tamed
                // state it needs are copied now, while the dying character is still valid.
                if (burstDamage > 0f)
                    PendingBursts.Add(new BurstState
                    {
                        Position = __instance.GetCenterPoint(),
                        FireAt = Time.time + Mathf.Max(0.1f, MutationRules.VolatileFuseSeconds(ids)),
                        Id = "M13",
                        Source = __instance,
                        SourceZdo = SourceIdentity(__instance),
                        SourceTamed = tamed,
                        Damage = burstDamage,
                        Radius = MutationRules.VolatileRadius(ids)
                    });
                // The elite's own splinter count uses generation 0.
                int copies = MutationRules.SplinterCopies(ids, 0);
                if (copies > 0)
                    Brood(__instance, copies, MutationRules.SplinterHealthFraction(ids, 0),
                        MutationRules.BroodAreaCap(ids), 0);
                float bloated = MutationRules.BloatedDamage(ids);
                // The bloated burst always fires half a second after death, with damage and radius
                // from the mutation ids.
                if (bloated > 0f)
                    PendingBursts.Add(new BurstState { Position = __instance.GetCenterPoint(), FireAt = Time.time + .5f,
                        Id = "M125", Source = __instance, SourceZdo = SourceIdentity(__instance), SourceTamed = tamed,
                        Damage = bloated, Radius = MutationRules.BloatedRadius(ids) });
            }

            [HarmonyPatch(typeof(ZNetScene), nameof(ZNetScene.OnZDODestroyed)), HarmonyPrefix]
            private static void RemoteDeathTells(ZNetScene __instance, ZDO zdo)
            {
                if (!Enabled || __instance == null || zdo == null) return;
                ZNetView view = __instance.FindInstance(zdo); Character character = view == null ? null : view.GetComponent<Character>();
                if (character == null || character.IsPlayer() || character.IsDead() || character.m_nview == null || !character.m_nview.IsValid()) return;
                var elite = Of(character);
                if (elite.Is) MutationVisuals.Died(character, elite.MutationIds);
            }

            [HarmonyPatch(typeof(CharacterDrop), nameof(CharacterDrop.GenerateDropList)), HarmonyPrefix]
            private static bool SplinterDrops(CharacterDrop __instance, ref List<KeyValuePair<GameObject, int>> __result, bool __runOriginal = true)
            {
                // Honours an earlier prefix that already skipped the original; when drops are
                // suppressed, the result is an empty list and the original does not run.
                if (!__runOriginal) return false;
                if (!DropsSuppressed(__instance)) return true;
                __result = new List<KeyValuePair<GameObject, int>>();
                return false;
            }

            [HarmonyPatch(typeof(CharacterDrop), nameof(CharacterDrop.GenerateDropList)), HarmonyPostfix]
            private static void Drops(CharacterDrop __instance, List<KeyValuePair<GameObject, int>> __result)
            {
                if (__result == null) return;
                Character source = __instance == null ? null : __instance.GetComponent<Character>();
                if (source == null || source.m_nview == null || !source.m_nview.IsValid()) return;
                var elite = Of(source);
                if (!elite.Is || !EliteTameRules.EliteLoot(source.IsTamed())) return;

                _dropDepth++;
                try
                {
                    float multiplier = EliteRules.DropMultiplier(elite.Level, DropStep);
                    for (int i = 0; i < __result.Count; i++)
                        __result[i] = new KeyValuePair<GameObject, int>(__result[i].Key, EliteRules.ScaleDrop(__result[i].Value, multiplier));

                    // Nested calls only scale their own list; extra rolls and coins are added only
                    // by the outermost call, so rolls never multiply.
                    if (_dropDepth != 1) return;
                    int rolls = MutationRules.ExtraDropRolls(elite.MutationIds);
                    for (int i = 0; i < rolls; i++)
                        foreach (KeyValuePair<GameObject, int> pair in __instance.GenerateDropList())
                            __result.Add(pair);

                    int coins = MutationRules.GildedCoins(elite.MutationIds, elite.Level);
                    // Coins are added only when the count is positive and the prefab exists.
                    GameObject money = coins > 0 && ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab("Coins") : null;
                    if (money != null) __result.Add(new KeyValuePair<GameObject, int>(money, coins));
                }
                finally { _dropDepth--; }
            }

            [HarmonyPatch(typeof(CharacterDrop), nameof(CharacterDrop.OnDeath)), HarmonyPrefix]
            private static void GildedDeath(CharacterDrop __instance, out Vector3? __state)
            {
                // The previous drop point is saved so the finalizer can restore it; the point is
                // set to the corpse position only for a gilded loot carrier.
                __state = _gildedDropPoint;
                Character character = __instance.GetComponent<Character>();
                _gildedDropPoint = GildedLootCarrier(character) ? (Vector3?)character.transform.position : null;
            }

            /// <summary>The ragdoll owns the gilded pile and its durable spend marker.</summary>
            [HarmonyPatch(typeof(Ragdoll), nameof(Ragdoll.SaveLootList)), HarmonyPostfix]
            private static void GildedSaveLoot(Ragdoll __instance, CharacterDrop characterDrop)
            {
                // Only the owner of a valid ragdoll writes the gilded flag and the carrier's
                // position onto the ragdoll's ZDO.
                Character source = characterDrop == null ? null : characterDrop.GetComponent<Character>();
                ZNetView view = __instance.GetComponent<ZNetView>();
                if (!GildedLootCarrier(source) || view == null || !view.IsValid() || !view.IsOwner()) return;
                ZDO zdo = view.GetZDO();
                zdo.Set(GildedLootKey, true); zdo.Set(GildedPointKey, source.transform.position);
            }

            [HarmonyPatch(typeof(Ragdoll), nameof(Ragdoll.SpawnLoot)), HarmonyPrefix]
            private static void GildedRagdollLoot(Ragdoll __instance, out Vector3? __state)
            {
                // The gilded point is read back from the ragdoll's ZDO, defaulting to the
                // ragdoll's position; the ragdoll ZDO is kept only when a point was found, so coin
                // payments are recorded there.
                __state = _gildedDropPoint;
                ZNetView view = __instance.GetComponent<ZNetView>();
                ZDO zdo = view == null || !view.IsValid() || !view.IsOwner() ? null : view.GetZDO();
                _gildedDropPoint = zdo != null && zdo.GetBool(GildedLootKey) ? zdo.GetVec3(GildedPointKey, __instance.transform.position) : (Vector3?)null;
                _gildedRagdoll = _gildedDropPoint.HasValue ? zdo : null;
            }

            // Both gilded rolls restore the shared hook on every exit (no state leaks).
            [HarmonyPatch(typeof(CharacterDrop), nameof(CharacterDrop.OnDeath)), HarmonyFinalizer]
            private static void GildedDeathEnd(Vector3? __state) => _gildedDropPoint = __state;
            /// <summary>
            /// Restores the saved point and clears the ragdoll on every exit from SpawnLoot.
            /// </summary>
            [HarmonyPatch(typeof(Ragdoll), nameof(Ragdoll.SpawnLoot)), HarmonyFinalizer]
            private static void GildedRagdollEnd(Vector3? __state) { _gildedDropPoint = __state; _gildedRagdoll = null; }

            [HarmonyPatch(typeof(CharacterDrop), nameof(CharacterDrop.DropItems)), HarmonyPrefix]
            private static void GildedCoinStacks(ref List<KeyValuePair<GameObject, int>> drops, bool cheated)
            {
                // Runs only while a gilded point is set; without a coin prefab carrying item data,
                // drops are left untouched.
                if (!_gildedDropPoint.HasValue || drops == null) return;
                GameObject money = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab("Coins") : null;
                ItemDrop.ItemData template = money != null ? money.GetComponent<ItemDrop>()?.m_itemData : null;
                if (template == null) return;
                long toDrop = 0;
                var rest = new List<KeyValuePair<GameObject, int>>();
                // Every positive coin entry is taken out and summed into a long; the other entries
                // stay in the list for the game to drop.
                foreach (KeyValuePair<GameObject, int> pair in drops)
                {
                    if (pair.Key == money && pair.Value > 0) toDrop += pair.Value;
                    else rest.Add(pair);
                }
                if (toDrop == 0) return;
                drops = rest;
                long paid = _gildedRagdoll != null ? _gildedRagdoll.GetLong(GildedPaidKey) : 0;
                // A ragdoll already marked done keeps its coins removed, so a repeated spawn pays
                // nothing more.
                if (_gildedRagdoll != null && _gildedRagdoll.GetBool(GildedDoneKey)) return;

                ItemDrop.ItemData itemTemplate = template.Clone();
                itemTemplate.m_dropPrefab = money;
                // Each stack takes the current world level and the caller's cheated flag from the
                // shared template.
                itemTemplate.m_worldLevel = (byte)Game.m_worldLevel;
                itemTemplate.m_cheated = cheated;
                Vector3 point = _gildedDropPoint.Value + Vector3.up * .5f;
                // Only the part not yet paid is split into stacks no larger than the coin's max
                // stack size.
                foreach (int amount in GildedDropRules.Stacks(GildedDropRules.Remaining(toDrop, paid), itemTemplate.m_shared.m_maxStackSize))
                {
                    GameObject global = null;
                    try { global = UnityEngine.Object.Instantiate(itemTemplate.m_dropPrefab, point, Quaternion.identity); }
                    catch (Exception error)
                    {
                        MwLog.WarnOnce("creatures gilded drop", "gilded coin stack not dropped: " + error.Message);
                        // With a ragdoll, the amount paid so far is saved before the error is
                        // rethrown, so a later attempt resumes from there; without one, the failed
                        // stack is skipped.
                        if (_gildedRagdoll != null) { _gildedRagdoll.Set(GildedPaidKey, paid); throw; }
                        continue;
                    }
                    // Paid is saved after every stack, so if the loop breaks, the marker shows how
                    // many coins actually spawned.
                    paid = GildedDropRules.Note(paid, amount, global != null);
                    if (_gildedRagdoll != null) _gildedRagdoll.Set(GildedPaidKey, paid);
                    if (global == null) continue;
                    try
                    {
                        // Each stack gets its own clone, so stacks never share item data.
                        ItemDrop itemDrop = global.GetComponent<ItemDrop>(); itemDrop.m_itemData = itemTemplate.Clone();
                        if (itemDrop.m_itemData.m_quality > 1) itemDrop.SetQuality(itemDrop.m_itemData.m_quality);
                        if (amount > 0) itemDrop.m_itemData.m_stack = amount;
                        if (itemDrop.m_onDrop != null) itemDrop.m_onDrop(itemDrop);
                        itemDrop.Save();
                    }
                    catch (Exception error)
                    {
                        MwLog.WarnOnce("creatures gilded drop", "gilded coin stack not dropped: " + error.Message);
                        if (_gildedRagdoll != null) throw;
                    }
                }
                // The ragdoll is marked done only once the rule judges the full total paid.
                if (_gildedRagdoll != null && GildedDropRules.Finished(toDrop, paid)) _gildedRagdoll.Set(GildedDoneKey, true);
            }
        }

        private sealed partial class MoveSpace : IMoveSpace
        {
            private Transform _body;
            private Rigidbody _rigid;
            private CapsuleCollider _capsule;
            private Vector3 _bottom;
            private Vector3 _top;
            private Vector3 _offset;
            private float _radius;

            /// <summary>
            /// Stores the body, physics parts and capsule geometry used by the space's queries;
            /// Release must be called before a rebind to drop these references.
            /// </summary>
            internal void Bind(Transform body, Rigidbody rigid, CapsuleCollider capsule, Vector3 bottom, Vector3 top, float radius)
            {
                _body = body;
                _rigid = rigid;
                _capsule = capsule;
                _bottom = bottom;
                _top = top;
                _radius = radius;
            }

            /// <summary>
            /// Drops the object references and clears both result buffers, so no stale colliders
            /// stay reachable.
            /// </summary>
            internal void Release()
            {
                _body = null;
                _rigid = null;
                _capsule = null;
                Array.Clear(_hits, 0, _hits.Length);
                Array.Clear(_overlaps, 0, _overlaps.Length);
            }

            /// <summary>
            /// A collider belongs to the body when it is under the body's transform or shares its
            /// rigidbody.
            /// </summary>
            private bool Own(Collider other) =>
                other.transform.IsChildOf(_body) || (_rigid != null && other.attachedRigidbody == _rigid);

            /// <summary>
            /// Copies a MoveVec into a Unity vector component by component.
            /// </summary>
            private static Vector3 V(MoveVec v) => new Vector3(v.X, v.Y, v.Z);
        }
    }
}
