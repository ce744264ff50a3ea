/*
 * Harmony patches that connect the boss aspect features to the game's own methods for altar
 * summons, environment updates, damage, death, despawn, movement, AI targeting, loot and portals.
 * They hand off to BossAspects helpers and rule classes, and share static state such as
 * _spawningAltar, _wintryWeather, ArenaTicks, WarcallAllies and Visuals. Where a value must live
 * only for the length of one vanilla call, a prefix saves the old value in __state and a finalizer
 * puts it back. The finalizer runs whether the call returns or throws, so nested calls unwind
 * correctly. Many patch bodies catch their own exceptions and report them through Warn, so a
 * failing aspect does not break the game method it hooks.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using CyriBex.Shared;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace CyriBex.Creatures
{
    public static partial class BossAspects
    {
        private static partial class AltarPatches
        {
            // Remembers which altar is summoning while the vanilla summon
            // code runs, so the boss spawned then can be stamped. The prefix
            // saves what was already there and the clean-up puts it back, so
            // a nested summon's finally cannot clear an enclosing one while
            // that boss is still spawning.
            [HarmonyPatch(typeof(OfferingBowl), "DelayedSpawnBoss")]
            [HarmonyPrefix]
            static void Spawning(OfferingBowl __instance, out ZDOID __state)
            {
                // Keeps the value from any enclosing summon in __state, so Spawned can restore it.
                __state = _spawningAltar;
                // Uses the altar's network object id. When the view is missing or invalid it uses
                // ZDOID.None, which Created treats as no summon in progress.
                _spawningAltar = __instance.m_nview != null && __instance.m_nview.IsValid()
                    ? __instance.m_nview.GetZDO().m_uid
                    : ZDOID.None;
            }

            /// <summary>
            /// Returns void, so it does not touch the exception. If DelayedSpawnBoss throws, that
            /// exception still propagates after the restore.
            /// </summary>
            [HarmonyPatch(typeof(OfferingBowl), "DelayedSpawnBoss")]
            [HarmonyFinalizer]
            static void Spawned(ZDOID __state)
            {
                // Finalizers run while a normal exception is still unwinding
                // it, so what is restored must not replace it.
                _spawningAltar = __state;
            }

            /// <summary>
            /// Runs for every network view that wakes. Priority.First puts it ahead of other Awake
            /// postfixes, so the altar link is already on the ZDO when they run.
            /// </summary>
            [HarmonyPatch(typeof(ZNetView), "Awake")]
            [HarmonyPostfix]
            [HarmonyPriority(Priority.First)]
            static void Created(ZNetView __instance)
            {
                // Stamps nothing outside a summon window or when the creature session disallows
                // it.
                if (!CreatureSession.Allowed || _spawningAltar.IsNone()) return;
                // Only the owner writes to the ZDO, so remote copies of the boss do not write it a
                // second time.
                if (!__instance.IsValid() || !__instance.IsOwner()) return;
                Character self = __instance.GetComponent<Character>();
                // Anything else created while the altar is summoning is skipped. Only boss
                // characters get the link.
                if (self == null || !self.IsBoss()) return;
                // Links the boss to its altar by storing the altar's ZDOID under AltarKey.
                __instance.GetZDO().Set(AltarKey, _spawningAltar);
            }
        }

        /// <summary>
        /// Arena aspect hooks: keeping wintry cold on players during environment updates, dropping
        /// arena state when a tracked character dies or despawns, and Hexing and Warcall effects on
        /// stamina, movement and AI targets.
        /// </summary>
        private static class ArenaPatches
        {
            [HarmonyPatch(typeof(Player), nameof(Player.UpdateEnvStatusEffects))]
            [HarmonyPrefix]
            static void BeginEnvironment(Player __instance, out SEMan __state)
            {
                // The previous marking goes into __state so EndEnvironment can restore it after a
                // nested update.
                __state = _wintryWeather;
                // Cleared first, so a check that throws leaves no SEMan marked for this update.
                _wintryWeather = null;
                try
                {
                    // Only when the player is both affected and allowed wintry cold does this
                    // SEMan get marked. KeepWintryCold compares against it by reference.
                    if (WintryAffects(__instance) && WintryColdAllowed(__instance))
                        _wintryWeather = __instance.GetSEMan();
                }
                catch (Exception exception) { Warn("wintry-weather", exception); }
            }

            /// <summary>
            /// Runs after the original and after the Environment postfix, so Environment still sees
            /// this update's marking. Returning __exception unchanged lets any exception propagate.
            /// </summary>
            [HarmonyPatch(typeof(Player), nameof(Player.UpdateEnvStatusEffects))]
            [HarmonyFinalizer]
            static Exception EndEnvironment(SEMan __state, Exception __exception)
            {
                _wintryWeather = __state;
                return __exception;
            }

            [HarmonyPatch(typeof(SEMan), nameof(SEMan.RemoveStatusEffect), new[] { typeof(int), typeof(bool) })]
            [HarmonyPrefix]
            static bool KeepWintryCold(SEMan __instance, int nameHash, ref bool __result, bool __runOriginal = true)
            {
                // An earlier prefix already skipped the original. Keep it skipped and leave
                // __result as that prefix set it.
                if (!__runOriginal) return false;
                // Only the cold effect is considered. Every other hash removes normally.
                if (nameHash != SEMan.s_statusEffectCold) return true;
                // KeepCold decides from two facts: whether this SEMan is the one marked during the
                // current environment update, and whether it has cold at all. A false answer lets
                // the original removal run.
                if (!BossAspectArenaRules.KeepCold(
                    ReferenceEquals(_wintryWeather, __instance),
                    __instance.HaveStatusEffect(nameHash)))
                    return true;
                // The cold belongs to the field.
                __result = true;
                // Reports the removal as done while skipping it, so callers carry on and the cold
                // effect remains.
                return false;
            }

            [HarmonyPatch(typeof(Player), nameof(Player.UpdateEnvStatusEffects))]
            [HarmonyPostfix]
            static void Environment(Player __instance)
            {
                // Runs while _wintryWeather still holds this update's marking, because the
                // finalizer has not yet restored it.
                try { WintryEnvironment(__instance); }
                catch (Exception exception) { Warn("wintry", exception); }
            }

            [HarmonyPatch(typeof(Character), nameof(Character.OnDeath))]
            [HarmonyPrefix]
            static void Died(Character __instance)
            {
                // Death and destruction both route through Gone. A creature that dies and is later
                // destroyed reaches RemoveArena from both.
                Gone(__instance);
            }

            [HarmonyPatch(typeof(Character), nameof(Character.OnDestroy))]
            [HarmonyPrefix]
            static void Despawned(Character __instance)
            {
                Gone(__instance);
            }

            static void Gone(Character character)
            {
                try
                {
                    if (character == null) return;
                    // A character counts as part of an arena when it has an arena tick entry or is
                    // a warcall ally.
                    bool arena = ArenaTicks.ContainsKey(character) || WarcallAllies.Contains(character);
                    // Ordinary creatures that are neither tracked nor bosses cost only these
                    // lookups and never reach RemoveArena.
                    if (!arena && !character.IsBoss()) return;
                    RemoveArena(character);
                }
                catch (Exception exception) { Warn("arena-gone", exception); }
            }

            [HarmonyPatch(typeof(ZNet), nameof(ZNet.StopAll))]
            [HarmonyPrefix]
            static void Stopped()
            {
                // Runs before the network shuts down, so ClearArena acts before ZNet.StopAll does.
                ClearArena();
            }

            /// <summary>
            /// Priority.Last applies the hex factor after other postfixes, so it scales their final
            /// result. With 1.2 already applied and a rule value of 0.5, the multiplier ends at
            /// 0.6.
            /// </summary>
            [HarmonyPatch(typeof(SEMan), nameof(SEMan.ModifyStaminaRegen))]
            [HarmonyPostfix]
            [HarmonyPriority(Priority.Last)]
            static void HexRegen(SEMan __instance, ref float staminaMultiplier)
            {
                try
                {
                    Player player = Player.m_localPlayer;
                    // Only the local player's own SEMan is affected. Calls for any other SEMan
                    // return unchanged.
                    if (!Owned(player) || player.GetSEMan() != __instance) return;

                    // The effect must both be an ArenaHex and still report Active. An expired hex
                    // that has not yet been removed no longer slows regeneration.
                    if (__instance.GetStatusEffect(HexHash) is ArenaHex hex && hex.Active())
                        staminaMultiplier *= BossAspectArenaRules.HexStaminaRegen;
                }
                catch (Exception exception) { Warn("hex-regen", exception); }
            }

            [HarmonyPatch(typeof(Character), nameof(Character.GetAttackSpeedFactorMovement))]
            [HarmonyPostfix]
            static void WarcallMovement(Character __instance, ref float __result)
            {
                try
                {
                    // The count check skips the set lookup when there are no allies. Only allies
                    // this client owns are sped up.
                    if (WarcallAllies.Count == 0 || !WarcallAllies.Contains(__instance) || !Owned(__instance)) return;
                    // With WarcallerSpeed 1.5, a movement factor of 0.8 becomes 1.2.
                    if (__instance.GetSEMan().GetStatusEffect(WarcallHash) is ArenaWarcall warcall && warcall.Active())
                        __result *= BossAspectArenaRules.WarcallerSpeed;
                }
                catch (Exception exception) { Warn("warcall-movement", exception); }
            }

            // Humanoid overrides this hook independently of Character.
            [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.GetAttackSpeedFactorMovement))]
            [HarmonyPostfix]
            static void WarcallHumanoidMovement(Humanoid __instance, ref float __result)
            {
                // Same logic as WarcallMovement, so warcall speed applies to Humanoid allies as
                // well.
                WarcallMovement(__instance, ref __result);
            }

            [HarmonyPatch(typeof(MonsterAI), "UpdateTarget")]
            [HarmonyPostfix]
            static void RallyTarget(MonsterAI __instance, ref bool canHearTarget, ref bool canSeeTarget)
            {
                try
                {
                    if (WarcallAllies.Count == 0
                        || !WarcallAllies.Contains(__instance.m_character)
                        || !Owned(__instance.m_character)) return;
                    // The ally's warcall effect supplies the rally target. If the effect is absent
                    // or not an ArenaWarcall, the null-conditional yields null and nothing
                    // changes.
                    Character target = (__instance.m_character.GetSEMan()
                        .GetStatusEffect(WarcallHash) as ArenaWarcall)?.Rally();
                    if (target == null) return;
                    // The target is reported as heard whatever its range, while sight still uses
                    // the AI's own line-of-sight check.
                    canHearTarget = true;
                    canSeeTarget = __instance.CanSeeTarget(target);
                }
                catch (Exception exception) { Warn("warcall-target", exception); }
            }
        }

        /// <summary>
        /// Priority.First puts this scaling ahead of CombatPatches.Incoming, which is also an
        /// ApplyDamage prefix. Adaptive, incoming modifiers and the shield therefore work on the
        /// already reduced values.
        /// </summary>
        private static class BonePlatedPatches
        {
            [HarmonyPatch(typeof(Character), nameof(Character.ApplyDamage))]
            [HarmonyPrefix]
            [HarmonyPriority(Priority.First)]
            static void Incoming(Character __instance, HitData hit)
            {
                try
                {
                    if (hit == null || !Owned(__instance)
                        || !BossAspectRules.Has(Of(__instance), "BonePlated"))
                        return;
                    // Only slash, pierce and blunt are scaled, in place through ref. Fire, frost
                    // and the other damage types pass untouched.
                    BossBonePlatedRules.Scale(
                        ref hit.m_damage.m_slash, ref hit.m_damage.m_pierce, ref hit.m_damage.m_blunt);
                }
                catch (Exception exception) { Warn("bone-plated", exception); }
            }
        }


        private sealed class VisualState
        {
            public Vector3 Scale;
        }

        /// <summary>
        /// General combat hooks: a per-fixed-update tick, visuals cleanup, health refit, movement
        /// and attack speed scaling, outgoing damage, incoming damage with shields, and reflection.
        /// </summary>
        private static class CombatPatches
        {
            [HarmonyPatch(typeof(Character), nameof(Character.CustomFixedUpdate))]
            [HarmonyPostfix]
            static void Updated(Character __instance, float dt)
            {
                try
                {
                    // Tick runs before TickGravityPlayer, and both run after the vanilla fixed
                    // update for every character.
                    Tick(__instance);
                    TickGravityPlayer(__instance, dt);
                }
                catch (Exception exception) { Warn("tick", exception); }
            }

            [HarmonyPatch(typeof(Character), nameof(Character.OnDestroy))]
            [HarmonyPostfix]
            static void Destroyed(Character __instance)
            {
                // Postfix, so the visuals entry is removed only after the game's own OnDestroy has
                // run.
                try { Visuals.Remove(__instance); }
                catch (Exception exception) { Warn("visuals", exception); }
            }

            [HarmonyPatch(typeof(Character), nameof(Character.SetupMaxHealth))]
            [HarmonyPostfix]
            static void HealthSetup(Character __instance)
            {
                // Refit runs after the vanilla health setup, so whatever it changes is applied on
                // top of the vanilla values.
                try { Refit(__instance); }
                catch (Exception exception) { Warn("health", exception); }
            }

            [HarmonyPatch(typeof(Character), nameof(Character.GetAttackSpeedFactorMovement))]
            [HarmonyPostfix]
            static void Move(Character __instance, ref float __result)
            {
                // Multiplies rather than replaces. A factor of 0.9 and a rule value of 1.2 give
                // 1.08.
                try { __result *= BossAspectRules.Movement(Of(__instance)); }
                catch (Exception exception) { Warn("move", exception); }
            }

            // Humanoid computes movement separately from the Character
            // method.
            [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.GetAttackSpeedFactorMovement))]
            [HarmonyPostfix]
            static void HumanoidMove(Humanoid __instance, ref float __result)
            {
                Move(__instance, ref __result);
            }

            [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.GetTimeSinceLastAttack))]
            [HarmonyPostfix]
            static void AttackClock(Humanoid __instance, ref float __result)
            {
                // Scales the elapsed time that attack checks read, based on the health percentage.
                // With a rule value of 1.5, 2 s since the last attack reads as 3 s.
                try { __result *= BossAspectRules.AttackSpeed(Of(__instance), __instance.GetHealthPercentage()); }
                catch (Exception exception) { Warn("clock", exception); }
            }

            [HarmonyPatch(typeof(Character), nameof(Character.RPC_Damage))]
            [HarmonyPrefix]
            static void Damage(Character __instance, HitData hit, out float __state)
            {
                // -1 is the sentinel for no boss health snapshot. Reflect skips when __state is
                // below zero.
                __state = -1f;
                try
                {
                    if (!Owned(__instance) || hit == null) return;
                    // Outgoing is applied to every hit on an owned character, boss or not.
                    Outgoing(hit, __instance);
                    // Boss health before the hit lets Reflect measure the damage actually taken. A
                    // boss at 500 that ends at 420 took 80.
                    if (__instance.IsBoss()) __state = __instance.GetHealth();
                }
                catch (Exception exception) { Warn("damage", exception); }
            }

            [HarmonyPatch(typeof(WearNTear), nameof(WearNTear.RPC_Damage))]
            [HarmonyPrefix]
            static void Piece(HitData hit)
            {
                // Building pieces get Outgoing with no target character.
                try { Outgoing(hit, null); }
                catch (Exception exception) { Warn("piece", exception); }
            }

            [HarmonyPatch(typeof(Destructible), nameof(global::Destructible.RPC_Damage))]
            [HarmonyPrefix]
            static void Destructible(HitData hit)
            {
                // Destructible objects share the same outgoing handling as building pieces.
                Piece(hit);
            }

            [HarmonyPatch(typeof(Character), nameof(Character.ApplyDamage))]
            [HarmonyPrefix]
            static void Incoming(Character __instance, HitData hit)
            {
                try
                {
                    // Phased characters report IsTeleporting as true through PhantomPatches, so
                    // phased bosses take this early return as well.
                    if (!Owned(__instance) || !__instance.IsBoss() || hit == null
                        || __instance.IsDead() || __instance.IsTeleporting() || __instance.InCutscene()) return;
                    string selection = Of(__instance);
                    // Adaptive sees the hit before the aspect's incoming modifier scales it.
                    if (BossAspectRules.Has(selection, "Adaptive")) Adaptive(__instance, hit);
                    hit.m_damage.Modify(BossAspectRules.Incoming(selection, Night));
                    // No shield work when the aspect is absent or the hit has been reduced to
                    // nothing.
                    if (!BossAspectRules.Has(selection, "Shielded") || hit.GetTotalDamage() <= 0f) return;

                    float shield = RefreshShield(__instance, selection);
                    // Without a Game instance the scale is 1, so raw and displayed values are
                    // treated as equal.
                    float scale = Game.instance != null
                        ? Game.instance.GetDifficultyDamageScaleEnemy(__instance.transform.position) * Game.m_playerDamageRate
                        : 1f;
                    // The bar is in displayed hit points, while hit.m_damage
                    // still carries the attacker's player-powered values. Put
                    // both on the identical difficulty-scaled numeric basis
                    // before converting the absorbed amount into a ratio.
                    float total = hit.GetTotalDamage() * scale;
                    // Guards the division below. A scale of zero would otherwise divide by zero.
                    if (total <= 0f) return;
                    // Absorb lowers shield through ref. The returned amount divided by total
                    // becomes the multiplier for every damage type: total 100 with 40 returned
                    // leaves the hit at 0.4 of its values.
                    float absorbed = BossAspectRules.Absorb(total, ref shield);
                    hit.m_damage.Modify(absorbed / total);
                    ZDO zdo = __instance.m_nview.GetZDO();
                    // Stores the remaining shield and the hit time in ticks, so shield state is
                    // carried on the boss's ZDO.
                    zdo.Set(ShieldKey, shield);
                    if (ZNet.instance != null)
                        zdo.Set(ShieldHitKey, ZNet.instance.GetTime().Ticks);
                }
                catch (Exception exception) { Warn("incoming", exception); }
            }

            [HarmonyPatch(typeof(Character), nameof(Character.RPC_Damage))]
            [HarmonyPostfix]
            static void Reflect(Character __instance, HitData hit, float __state)
            {
                try
                {
                    // ReflectedToolTier in m_toolTier marks the reflected hit built below. Skipping
                    // it stops two reflecting bosses from bouncing damage back and forth forever.
                    // __state below zero means the prefix found no owned boss.
                    if (__state < 0f || !Owned(__instance) || hit == null || hit.m_toolTier == ReflectedToolTier) return;
                    // Fixation is weighted by health lost. Math.Max clamps to zero if the boss
                    // healed during the call.
                    RememberFixation(__instance, hit.GetAttacker(), Math.Max(0f, __state - __instance.GetHealth()));
                    Character target = hit.GetAttacker();
                    // The player-side difficulty scale is used because the reflected hit lands on
                    // the attacker.
                    float scale = Game.instance == null || !Valid(target)
                        ? 1f
                        : Game.instance.GetDifficultyDamageScalePlayer(target.transform.position) * Game.m_enemyDamageRate;
                    float reflected = BossAspectRules.Reflect(
                        Of(__instance), hit.m_ranged, __state - __instance.GetHealth(), scale);
                    // Nothing is sent back to a missing or invalid attacker, or to the boss
                    // itself.
                    if (reflected <= 0f || !Valid(target) || target == __instance) return;
                    // The reflected hit is tagged with ReflectedToolTier and marked ranged, so it
                    // is never reflected in turn.
                    HitData back = new HitData
                    {
                        m_point = target.GetCenterPoint(),
                        m_toolTier = ReflectedToolTier,
                        m_ranged = true,
                        m_hitType = HitData.HitType.EnemyHit
                    };
                    // The reflected amount goes into the generic m_damage field, not into a typed
                    // damage.
                    back.m_damage.m_damage = reflected;
                    back.SetAttacker(__instance);
                    target.Damage(back);
                }
                catch (Exception exception) { Warn("reflect", exception); }
            }
        }

        private sealed class DeathThroesSeen
        {
        }

        private sealed class DeathThroesDriver : MonoBehaviour
        {
        }

        /// <summary>
        /// Starts death throes either when an owned character dies here, or when any character's
        /// ZDO is destroyed and its view is still in the scene.
        /// </summary>
        private static class DeathThroesPatches
        {
            [HarmonyPatch(typeof(Character), nameof(Character.OnDeath))]
            [HarmonyPrefix]
            static void Dying(Character __instance)
            {
                try
                {
                    if (Owned(__instance)) StartDeathThroes(__instance);
                }
                catch (Exception exception) { Warn("death-throes", exception); }
            }

            [HarmonyPatch(typeof(ZNetScene), "OnZDODestroyed")]
            [HarmonyPrefix]
            static void RemoteDeath(ZNetScene __instance, ZDO zdo)
            {
                try
                {
                    if (!Enabled || __instance == null || zdo == null) return;
                    // Only objects that still have a view in this scene can start death throes
                    // this way.
                    ZNetView view = __instance.FindInstance(zdo);
                    if (view != null) StartDeathThroes(view.GetComponent<Character>());
                }
                catch (Exception exception) { Warn("death-throes-remote", exception); }
            }
        }

        private sealed class DevouredDeath
        {
            public ZDOID Id;
        }

        /// <summary>
        /// Reports owned non-player deaths to DevourDeath. The server calls it directly, while a
        /// client pushes the dead creature's ZDO to the server. Local ZDO destruction also calls
        /// it.
        /// </summary>
        private static class DevourerPatches
        {
            [HarmonyPatch(typeof(Character), nameof(Character.OnDeath))]
            [HarmonyPrefix]
            static void Dying(Character __instance)
            {
                try
                {
                    // The IsDead check makes sure the creature has really died before its state is
                    // reported.
                    if (!Enabled || !Owned(__instance) || __instance.IsPlayer() ||
                        !__instance.IsDead()) return;
                    ZDO zdo = __instance.m_nview.GetZDO();
                    // The server handles the death at once, with no network round trip.
                    if (Server)
                    {
                        DevourDeath(zdo);
                        return;
                    }
                    ZRoutedRpc rpc = ZRoutedRpc.instance;
                    ZDOMan.ZDOPeer peer = rpc == null || ZDOMan.instance == null
                        ? null
                        : ZDOMan.instance.GetPeer(rpc.GetServerPeerID());
                    // No server peer means nothing is sent and no death is reported from this
                    // client.
                    if (peer == null) return;
                    // The full ZDO is serialized first and then nested as one package inside the
                    // outer payload.
                    ZPackage saved = new ZPackage();
                    zdo.Serialize(saved);
                    ZPackage data = new ZPackage();
                    // The writes below follow the layout of the game's ZDOData RPC, so adding,
                    // removing or reordering fields changes what the server reads.
                    data.Write(0);
                    data.Write(zdo.m_uid);
                    data.Write(zdo.OwnerRevision);
                    data.Write(zdo.DataRevision);
                    data.Write(zdo.GetOwner());
                    data.Write(zdo.GetPosition());
                    data.Write(saved);
                    data.Write(ZDOID.None);
                    peer.m_peer.m_rpc.Invoke("ZDOData", data);
                }
                catch (Exception exception) { Warn("devourer-death", exception); }
            }

            [HarmonyPatch(typeof(ZNetScene), nameof(ZNetScene.OnZDODestroyed))]
            [HarmonyPrefix]
            static void Destroyed(ZDO zdo)
            {
                // Runs for every ZDO destroyed through OnZDODestroyed, including ones that died on
                // other clients.
                try { DevourDeath(zdo); }
                catch (Exception exception) { Warn("devourer-remote-death", exception); }
            }
        }

        /// <summary>
        /// Turns health that a player loses to a Draining attacker into stamina drain. The prefix
        /// snapshots health and the postfix compares it after the hit.
        /// </summary>
        private static class DrainingPatches
        {
            [HarmonyPatch(typeof(Character), nameof(Character.ApplyDamage))]
            [HarmonyPrefix]
            static void BeforeHit(Character __instance, HitData hit, out float __state)
            {
                // -1 means no snapshot. AfterHit skips any state of zero or below.
                __state = -1f;
                try
                {
                    if (!Owned(__instance) || !__instance.IsPlayer() || hit == null) return;
                    // The snapshot is taken only when the attacker has Draining active.
                    if (HasActive(hit.GetAttacker(), "Draining")) __state = __instance.GetHealth();
                }
                catch (Exception exception) { Warn("draining-hit", exception); }
            }

            [HarmonyPatch(typeof(Character), nameof(Character.ApplyDamage))]
            [HarmonyPostfix]
            static void AfterHit(Character __instance, float __state)
            {
                try
                {
                    if (__state <= 0f || !Owned(__instance)) return;
                    // Stamina is computed from health before and after the hit. A player who took
                    // no loss gets no drain.
                    float stamina = BossDrainingRules.Stamina(__state, __instance.GetHealth());
                    if (stamina > 0f) __instance.UseStamina(stamina);
                }
                catch (Exception exception) { Warn("draining-stamina", exception); }
            }
        }

        private sealed class StompSeen
        {
            public long Warning;
            public long Impact;
        }

        /// <summary>
        /// Makes the local player report as staggering while the earthshaker knockdown time in
        /// _knockedUntil is still running.
        /// </summary>
        private static class EarthshakerPatches
        {
            [HarmonyPatch(typeof(Character), nameof(Character.IsStaggering))]
            [HarmonyPostfix]
            static void Knocked(Character __instance, ref bool __result)
            {
                // Cheap exits come first: no knockdown stored, aspects disabled, or some character
                // other than the local player.
                if (_knockedUntil <= 0 || !Enabled || __instance != Player.m_localPlayer) return;
                if (BossEarthshakerRules.Active(Now, _knockedUntil))
                    __result = true;
            }
        }

        private sealed class EchoBudget
        {
            public double Start;
            public int Count;
        }

        private sealed class EchoAttack
        {
            public Attack Attack;
            public bool Projectile;
            public double Due;
            public long Stamp;
            public int Slot;
        }

        /// <summary>
        /// Wraps boss spawn abilities and attack side effects, so anything spawned carries its
        /// parent boss and echo flag. It also queues echoes of projectile and area attacks and
        /// scales damage from echo-spawned effects by DamageScale.
        /// </summary>
        private static class EchoPatches
        {
            [HarmonyPatch(typeof(SpawnAbility), nameof(SpawnAbility.Spawn))]
            [HarmonyPostfix]
            static void Ability(SpawnAbility __instance, ref System.Collections.IEnumerator __result)
            {
                // Starts from the boss currently being spawned and the current echo flag.
                SpawnScope scope = new SpawnScope
                {
                    Parent = _spawningBoss,
                    Echo = _echoSpawning
                };
                // With no boss spawning, the scope comes from the ability owner's own
                // SpawnParentKey, so children of spawned minions stay linked to the same boss.
                if (scope.Parent.IsNone())
                {
                    Character owner = __instance.m_owner;
                    if (!Valid(owner)) return;
                    scope.Parent = owner.m_nview.GetZDO().GetZDOID(SpawnParentKey);
                    if (scope.Parent.IsNone()) return;
                    scope.Echo = EchoSpawn(owner.m_nview.GetZDO());
                }
                // Replaces the coroutine with SpawnAbilitySteps, passing in the original
                // enumerator and the scope.
                __result = SpawnAbilitySteps(__instance, __result, scope.Parent, scope.Echo);
            }

            [HarmonyPatch(typeof(Attack), nameof(Attack.FireProjectileBurst))]
            [HarmonyPostfix]
            static void ProjectileAttack(Attack __instance)
            {
                // Runs after the vanilla projectile burst, so the echo is queued only once that
                // burst has finished without throwing.
                QueueEcho(__instance, projectile: true);
            }

            [HarmonyPatch(typeof(Attack), nameof(Attack.DoAreaAttack))]
            [HarmonyPostfix]
            static void AreaAttack(Attack __instance)
            {
                QueueEcho(__instance, projectile: false);
            }

            static void ChildAttack(Attack __instance, out SpawnScope __state)
            {
                EnterSpawn(__instance.m_character != null ? __instance.m_character.m_nview : null, out __state);
            }

            static void ChildAttackEnd(SpawnScope __state) { ExitSpawn(__state); }

            [HarmonyPatch(typeof(Projectile), nameof(Projectile.SpawnOnHit))]
            [HarmonyPrefix]
            static void ProjectileChildren(Projectile __instance, out SpawnScope __state)
            {
                // The finalizer below exits the scope even if SpawnOnHit throws, so the scope
                // never leaks into later spawns.
                EnterSpawn(__instance.m_nview, out __state);
            }

            [HarmonyPatch(typeof(Projectile), nameof(Projectile.SpawnOnHit))]
            [HarmonyFinalizer]
            static void ProjectileChildrenEnd(SpawnScope __state) { ExitSpawn(__state); }

            static void AreaChildren(Aoe __instance, out SpawnScope __state)
            {
                EnterSpawn(__instance.m_nview, out __state);
            }

            static void AreaChildrenEnd(SpawnScope __state) { ExitSpawn(__state); }

            [HarmonyPatch(typeof(Aoe), nameof(Aoe.GetDamage), new Type[] { typeof(int) })]
            [HarmonyPostfix]
            static void AreaDamage(Aoe __instance, ref HitData.DamageTypes __result)
            {
                // Only area effects whose ZDO is flagged as echo-spawned are scaled.
                if (__instance.m_nview != null && __instance.m_nview.IsValid() &&
                    EchoSpawn(__instance.m_nview.GetZDO()))
                {
                    // When the area effect takes its damage from attack settings through
                    // m_hitData, that damage is left alone.
                    if (!__instance.m_useAttackSettings || __instance.m_hitData == null)
                        __result.Modify(BossEchoRules.DamageScale);
                }
            }

            [HarmonyPatch(typeof(Projectile), nameof(Projectile.Setup))]
            [HarmonyPostfix]
            static void ProjectileDamage(Projectile __instance, HitData hitData)
            {
                // Only projectiles set up without hit data from an attack are scaled, and only if
                // they are echo-spawned.
                if (hitData == null && __instance.m_nview != null &&
                    __instance.m_nview.IsValid() && EchoSpawn(__instance.m_nview.GetZDO()))
                    __instance.m_damage.Modify(BossEchoRules.DamageScale);
            }
        }

        private sealed class EmberVisuals
        {
            /// <summary>
            /// Parallel arrays of HazardLimit entries. The objects and their stamps share the same
            /// index.
            /// </summary>
            public readonly GameObject[] Objects = new GameObject[BossEmberRules.HazardLimit];
            public readonly long[] Stamps = new long[BossEmberRules.HazardLimit];
        }

        /// <summary>
        /// Encounter hooks: Fixated bosses chasing one player, extra aspect loot for bosses, and
        /// portals that refuse to work near a boss fight.
        /// </summary>
        private static class EncounterPatches
        {
            [HarmonyPatch(typeof(MonsterAI), "UpdateTarget")]
            [HarmonyPostfix]
            static void Target(MonsterAI __instance, ref bool canHearTarget, ref bool canSeeTarget)
            {
                try
                {
                    Character self = __instance.m_character;
                    if (!Owned(self) || !BossAspectRules.Has(Of(self), "Fixated")) return;
                    ZDO zdo = self.m_nview.GetZDO();
                    // FixatedUntilKey holds .NET ticks. Dividing by 1e7 turns them into seconds
                    // for the comparison with Now, so 300,000,000 ticks reads as 30 s.
                    if (Now >= zdo.GetLong(FixatedUntilKey) / 1e7 || ZNetScene.instance == null) return;
                    GameObject targetObject = ZNetScene.instance.FindInstance(zdo.GetZDOID(FixatedTargetKey));
                    Player target = targetObject == null ? null : targetObject.GetComponent<Player>();
                    if (target == null || target.IsDead()) return;
                    bool heard = __instance.CanHearTarget(target);
                    bool sees = __instance.CanSeeTarget(target);
                    // FixatedSenses decides from the real hearing and sight checks whether the
                    // fixation can take hold.
                    if (!BossAspectRules.FixatedSenses(heard, sees)) return;
                    // Overrides the AI's choice, clears any static target and syncs the target
                    // info, so the chosen player is the one the AI targets and reports.
                    __instance.m_targetCreature = target;
                    __instance.m_targetStatic = null;
                    canHearTarget = heard;
                    canSeeTarget = sees;
                    __instance.SetTargetInfo(target.GetZDOID());
                }
                catch (Exception exception) { Warn("fixated", exception); }
            }

            [HarmonyPatch(typeof(CharacterDrop), nameof(CharacterDrop.GenerateDropList))]
            [HarmonyPostfix]
            [HarmonyPriority(Priority.First)]
            static void AspectLoot(CharacterDrop __instance,
                List<KeyValuePair<GameObject, int>> __result)
            {
                try
                {
                    if (__instance == null || __result == null || __instance.m_drops == null) return;
                    Character character = __instance.GetComponent<Character>();
                    if (!Owned(character) || !character.IsBoss()) return;
                    decimal multiplier = BossAspectInfoRules.LootMultiplier(Of(character));
                    // A multiplier of 1 or less leaves the drop list untouched.
                    if (multiplier <= 1m) return;
                    for (int i = 0; i < __result.Count; i++)
                    {
                        KeyValuePair<GameObject, int> entry = __result[i];
                        // Only entries whose prefab is in this creature's own drop table are
                        // multiplied.
                        if (entry.Key == null || !__instance.m_drops.Exists(drop => drop != null
                            && drop.m_prefab == entry.Key)) continue;
                        ItemDrop item = entry.Key.GetComponent<ItemDrop>();
                        bool trophy = item != null && item.m_itemData?.m_shared?.m_itemType
                            == ItemDrop.ItemData.ItemType.Trophy;
                        // CanMultiply filters by prefab name and trophy flag. Amount receives a
                        // random source along with the count and multiplier.
                        if (BossAspectInfoRules.CanMultiply(Utils.GetPrefabName(entry.Key), trophy))
                            __result[i] = new KeyValuePair<GameObject, int>(entry.Key,
                                BossAspectInfoRules.Amount(entry.Value, multiplier, () => UnityEngine.Random.value));
                    }
                }
                catch (Exception exception) { Warn("aspectloot", exception); }
            }

            [HarmonyPatch(typeof(TeleportWorld), nameof(TeleportWorld.Teleport))]
            [HarmonyPrefix]
            static bool Portal(TeleportWorld __instance, Player player, bool __runOriginal = true)
            {
                // An earlier prefix already skipped the teleport. Keep it skipped.
                if (!__runOriginal) return false;
                try
                {
                    // Whether the portal is blocked is decided from the portal's position.
                    if (!Enabled || !BlockPortal(__instance.transform.position)) return true;
                    if (player != null) player.Message(MessageHud.MessageType.Center, "$msg_blockedbyboss");
                    // The teleport is skipped and the player sees the blocked-by-boss message. If
                    // this check throws, the catch returns true and the teleport goes ahead.
                    return false;
                }
                catch (Exception exception) { Warn("portal", exception); return true; }
            }
        }

        private sealed class GravityField
        {
            public Vector3 Point;
            public double Until;
        }

        /// <summary>
        /// A status effect that stays active only while its target is owned and alive, its Source
        /// still has Hexing in an active arena, and its Until time has not passed.
        /// </summary>
        private sealed class ArenaHex : StatusEffect
        {
            public Character Source;
            public double Until;

            public bool Active()
            {
                return Owned(m_character) && !m_character.IsDead() &&
                    ArenaActive(Source, "Hexing") &&
                    BossAspectArenaRules.HexActive(Now, Until);
            }

            /// <summary>
            /// The effect ends as soon as any Active condition fails, even before its base duration
            /// runs out.
            /// </summary>
            public override bool IsDone() { return !Active() || base.IsDone(); }
        }

        /// <summary>
        /// Phased characters report as teleporting and are never treated as enemies by AI checks.
        /// </summary>
        private static class PhantomPatches
        {
            [HarmonyPatch(typeof(Character), nameof(Character.IsTeleporting))]
            [HarmonyPostfix]
            static void Untargetable(Character __instance, ref bool __result)
            {
                // Only ever sets the result to true. Characters that are not phased keep the
                // vanilla answer.
                try { if (Phased(__instance)) __result = true; }
                catch (Exception exception) { Warn("phase", exception); }
            }

            /// <summary>
            /// Only the second character is checked, so a phased character is never counted as an
            /// enemy, while it can still count others as enemies.
            /// </summary>
            [HarmonyPatch(typeof(BaseAI), nameof(BaseAI.IsEnemy), new[] { typeof(Character), typeof(Character) })]
            [HarmonyPrefix]
            static bool Target(Character b, ref bool __result, bool __runOriginal = true)
            {
                // An earlier prefix already skipped the original. Keep it skipped.
                if (!__runOriginal) return false;
                try
                {
                    if (!Phased(b)) return true;
                    __result = false;
                    return false;
                }
                catch (Exception exception) { Warn("phase-target", exception); return true; }
            }
        }

        private static partial class AuthorityPatches
        {
            [HarmonyPatch(typeof(ZNet), nameof(ZNet.Awake))]
            [HarmonyPostfix]
            static void Started()
            {
                try
                {
                    // Every per-world cache is cleared before Register runs, so nothing from the
                    // previous world's session carries into the new ZNet.
                    Authority.Clear();
                    ClearStars();
                    ClearAltars();
                    BossPrefabs.Clear();
                    ClearCombat();
                    Register();
                }
                catch (Exception exception) { Warn("start", exception); }
            }
        }
    }
}
