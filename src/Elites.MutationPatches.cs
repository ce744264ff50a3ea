/*
 * Harmony patches that hook the game's damage, health, movement, AI, status-effect, taming and
 * breeding methods to apply elite mutations and player gifts. Several hooks share static state
 * across calls: RPC_Damage's finalizer pops a HitMark stack to restore HitAccepted, BlockHeld and
 * HitSender, and the ApplyDamage postfix reads those values. Procreate and GrowUpdate set
 * _lineageParent, which the SetLevel postfix consumes, and MakeTame raises _taming for SetTamed to
 * read. Prefix and postfix pairs save a field in __state and put it back after the original runs.
 * Maximum health is handled in three places: a SetupMaxHealth prefix, a transpiler that reroutes
 * SetMaxHealth calls, and a GetMaxHealth postfix.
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
        private static partial class Patches
        {
            /// <summary>
            /// Uses __state.Health as the victim's health before the damage. A negative value turns
            /// off every effect below except the HitAccepted test, which also requires it to be
            /// non-negative. Runs the leech, shared-heal and strike-count effects only for a kept
            /// hit dealt by a living, valid non-player attacker.
            /// </summary>
            [HarmonyPatch(typeof(Character), "ApplyDamage"), HarmonyPostfix]
            private static void LeechAfter(Character __instance, HitData hit, LeechMark __state)
            {
                // A hit counts as kept only while a receipt is open (HitMarks not empty) and the
                // victim's health actually fell. A fully absorbed hit leaves HitAccepted as it
                // was.
                if (HitMarks.Count > 0 && __state.Health >= 0f && __instance != null && __instance.GetHealth() < __state.Health) HitAccepted = true;
                if (__state.Health >= 0f && PlayerHitByCreature(__instance, hit)) MwLog.Debug(
                    "elite hit: ApplyDamage on " + __instance.name + " health " + __state.Health.ToString("0.#")
                    + " -> " + __instance.GetHealth().ToString("0.#") + " kept=" + HitAccepted);
                if (!HitAccepted || __state.Health < 0f || hit == null || __instance == null) return;
                Character attacker = hit.GetAttacker();
                // Boss hits are noted before the player check, so a boss also records kept hits
                // from players.
                if (__instance.IsBoss() && attacker != null) BossAspects.NoteKeptHit(__instance, attacker);
                if (attacker == null || attacker.IsDead() || attacker.IsPlayer()) return;
                if (attacker.m_nview == null || !attacker.m_nview.IsValid()) return;
                EliteRules.Elite attackerElite = Of(attacker);
                // The clone is revealed only by a direct, unblocked, non-mutation hit whose RPC
                // sender owns the attacker's ZDO.
                if (!BlockHeld && !IsMutationHit(hit) && HitSender == attacker.m_nview.GetZDO().GetOwner()) RevealCloneOnHit(attacker, __instance, attackerElite);
                if (attackerElite.Is && MutationRules.Has(attackerElite.MutationIds, "M54"))
                {
                    // Passes the health before and after the hit together with the M54 fraction,
                    // and heals only a positive result.
                    float dealt = MutationRules.HealFromDealt(__state.Health, __instance.GetHealth(), MutationRules.LeechingFraction(attackerElite.MutationIds));
                    if (dealt > 0f) attacker.Heal(dealt, false);
                }
                // M68: an allied Bloodthirsty creature within 10 m lets the attacker heal from the damage dealt.
                foreach (Character ally in Character.GetAllCharacters())
                {
                    // Distance is measured from the ally to the attacker, not to the victim, so
                    // the ally only has to be near the creature that struck.
                    if (ally == null || ally.IsDead() || !AllyOf(ally, attacker)) continue;
                    if (!MutationRules.Has(Of(ally).MutationIds, "M68")) continue;
                    if (Vector3.Distance(ally.transform.position, attacker.transform.position) > 10f) continue;
                    // Uses a fixed 0.1 fraction of the health lost in this hit, whatever the
                    // ally's own level.
                    float shared = MutationRules.HealFromDealt(__state.Health, __instance.GetHealth(), 0.1f);
                    // Both branches end the loop, so only the first qualifying ally is checked.
                    // Several Bloodthirsty allies do not stack, and a zero result stops the search
                    // instead of trying another ally.
                    if (shared <= 0f) break;
                    attacker.Heal(shared, false);
                    break;
                }
                // The strike counter advances only after the heal effects, and only when
                // StrikeCountRules accepts the kept and blocked flags.
                if (StrikeCountRules.Counts(HitAccepted, BlockHeld)) AdvanceStrike(attacker);
            }
            /// <summary>
            /// As a finalizer with Priority.Last, it runs after the other patches and also when
            /// RPC_Damage throws. This keeps the HitMark stack balanced. It pops only when __state
            /// is true, so a receipt that pushed nothing never removes another receipt's mark.
            /// </summary>
            [HarmonyPatch(typeof(Character), "RPC_Damage"), HarmonyFinalizer, HarmonyPriority(Priority.Last)]
            private static void HitReceiptEnd(bool __state)
            {
                if (!__state || HitMarks.Count == 0) return;
                // Restores the enclosing receipt's flags and sender, so a nested damage RPC does
                // not leave its values behind for the outer one.
                HitMark outer = HitMarks.Pop();
                HitAccepted = outer.Accepted;
                BlockHeld = outer.BlockHeld;
                HitSender = outer.Sender;
            }
            /// <summary>
            /// Only the ZDO owner acts, and only for a living non-player with M77. The ZDO flag
            /// mw.risen limits the revival to once per creature, across owners and reloads.
            /// </summary>
            [HarmonyPatch(typeof(Character), "SetHealth"), HarmonyPrefix]
            private static void RiseAgain(Character __instance, ref float health)
            {
                if (!Enabled || __instance == null || __instance.IsDead() || __instance.IsPlayer()) return;
                if (__instance.m_nview == null || !__instance.m_nview.IsValid() || !__instance.m_nview.IsOwner()) return;
                EliteRules.Elite elite = Of(__instance);
                if (!elite.Is || !MutationRules.Has(elite.MutationIds, "M77")) return;
                ZDO zdo = __instance.m_nview.GetZDO();
                if (zdo == null) return;
                CombatState state = Combats.GetOrCreateValue(__instance);
                // During the 5 second window after a revival, RiseAgainRules.Held rewrites every
                // incoming health value. The flag passed is true, as it is in Spends below.
                if (Time.time < state.ReviveAt)
                {
                    health = RiseAgainRules.Held(__instance.GetHealth(), health, true);
                    return;
                }
                // Spends gets the current health, the requested health and the stored risen flag.
                // When it returns false, the write goes through unchanged.
                if (!RiseAgainRules.Spends(__instance.GetHealth(), health, true, zdo.GetBool("mw.risen", false), false)) return;
                zdo.Set("mw.risen", true);
                zdo.Set(RevivePendingKey, true);
                state.ReviveAt = Time.time + 5f;
                // The creature is left at 1 health and slowed by 99% for the same 5 seconds that
                // ReviveAt covers.
                health = 1f;
                SetSlow(__instance, 0.99f, 5f, __instance, "M77");
            }
            [HarmonyPatch(typeof(Character), "SetHealth"), HarmonyTranspiler]
            private static IEnumerable<CodeInstruction> StoreHealth(IEnumerable<CodeInstruction> instructions)
                => DayScale.StoreBaselineHealth(instructions);
            /// <summary>
            /// The order matters. Meal health is applied first, then the tame factor multiplies the
            /// result, and the day-scale factor comes last. For example, 100 after meals with a
            /// tame factor of 1.5 gives 150 before day scaling.
            /// </summary>
            [HarmonyPatch(typeof(Character), "GetMaxHealth"), HarmonyPostfix]
            private static void TamerHealth(Character __instance, ref float __result)
            {
                __result = EliteMutationRules.DisplayedMaximum(__result, MealHealth(__instance));
                __result = __result * TameHealthFactor(__instance);
                __result = DayScaleRules.DisplayHealth(__result, DayScale.HealthFactor(__instance));
            }
            /// <summary>
            /// Registers the RPC each time ZNet wakes, so every new network session gets the
            /// handler.
            /// </summary>
            [HarmonyPatch(typeof(ZNet), "Awake"), HarmonyPostfix]
            private static void NetworkStarted() => RegisterRpc();
            /// <summary>
            /// Inserts a call to Elites.SlickGround at the point SlickWalkingRules picks around
            /// Character.m_slipping in UpdateWalking.
            /// </summary>
            [HarmonyPatch(typeof(Character), "UpdateWalking"), HarmonyTranspiler]
            private static IEnumerable<CodeInstruction> SlickWalking(IEnumerable<CodeInstruction> instructions)
                => SlickWalkingRules.InsertHook(instructions, AccessTools.Field(typeof(Character), "m_slipping"), AccessTools.Method(typeof(Elites), nameof(Elites.SlickGround)));
            [HarmonyPatch(typeof(SEMan), "ModifyEitrRegen"), HarmonyPostfix]
            private static void EitrGift(SEMan __instance, ref float eitrMultiplier)
            {
                Player player = Player.m_localPlayer;
                if (Owned(player) && player.GetSEMan() == __instance && GiftActive(player, "M110"))
                    eitrMultiplier *= 1.4f;
            }
            [HarmonyPatch(typeof(SEMan), "ModifyStaminaRegen"), HarmonyPostfix]
            private static void StaminaGift(SEMan __instance, ref float staminaMultiplier)
            {
                Player player = Player.m_localPlayer;
                if (Owned(player) && player.GetSEMan() == __instance && GiftActive(player, "M111"))
                    staminaMultiplier *= 1.4f;
                // The frost adjustment applies to the local player without the Owned check, after
                // any M111 gift bonus.
                if (player != null && player.GetSEMan() == __instance) staminaMultiplier = MutationRules.FrostStaminaRegen(staminaMultiplier, HasStaminaSlow(player));
            }
            [HarmonyPatch(typeof(SEMan), nameof(SEMan.AddStatusEffect), new[] { typeof(int), typeof(bool), typeof(int), typeof(float), typeof(short) }), HarmonyPrefix]
            private static bool GiftImmunity(SEMan __instance, int nameHash, bool __runOriginal = true)
            {
                // Respects an earlier prefix that already cancelled the call.
                if (!__runOriginal) return false;
                Player player = Player.m_localPlayer;
                if (!Owned(player) || player.GetSEMan() != __instance) return true;
                bool chilled = nameHash == ColdHash || nameHash == FreezingHash;
                if (chilled && NearGift(player, "M116", 12f, false)) return false;
                return !GiftActive(player, "M120") || (!chilled && nameHash != SEMan.s_statusEffectWet && nameHash != SEMan.s_statusEffectPoison);
            }
            [HarmonyPatch(typeof(MonsterAI), "UpdateAI"), HarmonyPrefix]
            private static bool Pacifist(MonsterAI __instance, float dt, bool __runOriginal = true)
            {
                if (!__runOriginal) return false;
                if (__instance == null || !Owned(__instance.m_character) || !MutationRules.Has(Of(__instance.m_character).MutationIds, "M113")) return true;
                Character threat = __instance.m_targetCreature;
                Character owner = __instance.m_character;
                if (owner.IsTamed())
                {
                    // Works in squared distances, so view range 20 allows anything up to 400. The
                    // loop keeps the closest character the owner may affect.
                    float bestDistance = __instance.m_viewRange * __instance.m_viewRange;
                    threat = null;
                    foreach (Character other in Character.GetAllCharacters())
                    {
                        if (other == null || other == owner || other.IsDead()) continue;
                        float distance = (other.transform.position - __instance.transform.position).sqrMagnitude;
                        if (distance > bestDistance || !MayAffect(owner, other)) continue;
                        bestDistance = distance;
                        threat = other;
                    }
                    // A tamed M113 creature with nothing in range falls back to its normal AI for
                    // this update.
                    if (threat == null) return true;
                }
                else if (threat == null)
                {
                    // Wild creature without a target: flee from the first living player in view range.
                    foreach (Player player in Player.GetAllPlayers())
                    {
                        if (player == null || player.IsDead()) continue;
                        if ((player.transform.position - __instance.transform.position).sqrMagnitude <= __instance.m_viewRange * __instance.m_viewRange) { threat = player; break; }
                    }
                }
                // With no threat found, the wild creature stays where it is, and its target is
                // still cleared.
                if (threat != null) __instance.Flee(dt, threat.transform.position);
                __instance.m_targetCreature = null;
                return false;
            }
            [HarmonyPatch(typeof(Character), "Awake"), HarmonyPostfix]
            private static void Awake(Character __instance)
            {
                if (__instance == null || __instance.m_nview == null || !__instance.m_nview.IsValid()) return;
                ZDO zdo = __instance.m_nview.GetZDO();
                __instance.m_lastHealth = DayScale.StoredHealth(__instance, __instance.m_lastHealth);
                CorrectDevourMaximum(__instance);
                string[] ids;
                if (IsAuraCandidate(zdo, out ids)) AuraScan.Invalidate();
                if (zdo != null) ReconcileOwnerHealth(__instance, zdo, false, 0f);
                if (!__instance.m_tamed) Roll(__instance);
                NoteRally(__instance);
            }
            [HarmonyPatch(typeof(Character), "OnDestroy"), HarmonyPostfix]
            private static void RemoveAuraCandidate(Character __instance)
            {
                AuraCandidates.Remove(__instance);
                VeiledPackCarriers.Remove(__instance);
                SanctuaryCarriers.Remove(__instance);
                DropRally(__instance);
            }
            [HarmonyPatch(typeof(Character), "RPC_SetTamed"), HarmonyPostfix]
            private static void SetTamed(Character __instance)
            {
                if (__instance == null || __instance.m_nview == null || !__instance.m_nview.IsValid()) return;
                if (!__instance.m_tamed) return;
                if (!EliteTameRules.KeepsOnTame(_taming)) Untier(__instance);
                else if (__instance.m_nview.IsOwner() && Read(__instance.m_nview.GetZDO()).Is) Refit(__instance, 0f, false);
                NoteRally(__instance);
            }
            /// <summary>
            /// _taming is true only while MakeTame runs. The finalizer clears it even if MakeTame
            /// throws, so other tame paths see false.
            /// </summary>
            [HarmonyPatch(typeof(MonsterAI), "MakeTame"), HarmonyPrefix]
            private static void TamingStart() => _taming = true;
            [HarmonyPatch(typeof(MonsterAI), "MakeTame"), HarmonyFinalizer]
            private static void TamingEnd() => _taming = false;
            [HarmonyPatch(typeof(Procreation), "Procreate"), HarmonyPrefix]
            private static void BirthStart(Procreation __instance) => LineageStart(__instance, 1);
            [HarmonyPatch(typeof(Procreation), "Procreate"), HarmonyFinalizer]
            private static void BirthEnd() => _lineageParent = null;
            [HarmonyPatch(typeof(Growup), "GrowUpdate"), HarmonyPrefix]
            private static void GrowStart(Growup __instance) => LineageStart(__instance, 2);
            [HarmonyPatch(typeof(Growup), "GrowUpdate"), HarmonyFinalizer]
            private static void GrowEnd() => _lineageParent = null;
            private static void LineageStart(Component source, int kind)
            {
                // The parent is the Character on the same object as the Procreation or Growup
                // component, or null when there is none.
                _lineageParent = source != null ? source.GetComponent<Character>() : null;
                _lineageKind = kind;
            }
            // Breeding and growing create ordinary creatures, then call SetLevel for the
            // natural birth size while still inside these wrappers.
            [HarmonyPatch(typeof(Character), "SetLevel"), HarmonyPostfix]
            private static void LevelSet(Character __instance)
            {
                // Applies only to a tamed creature other than the parent. The parent is cleared
                // before ApplyLineage, so any SetLevel call made during it cannot apply the
                // lineage a second time.
                Character parent = _lineageParent;
                if (parent == null || __instance == null || __instance == parent || !__instance.m_tamed) return;
                _lineageParent = null;
                try { ApplyLineage(__instance, parent, _lineageKind); }
                catch (Exception e) { MwLog.WarnOnce("elites.lineage", "Elite lineage failed: " + e.Message); }
            }
            [HarmonyPatch(typeof(Character), "SetupMaxHealth"), HarmonyPrefix]
            private static bool SetupMaxHealth(Character __instance, bool __runOriginal = true)
            {
                if (!__runOriginal) return false;
                if (__instance == null || __instance.m_nview == null || !__instance.m_nview.IsValid() || !__instance.m_nview.IsOwner()) return true;
                ZDO zdo = __instance.m_nview.GetZDO();
                if (zdo == null) return true;
                if (StandingDown) return true;
                // Prefers the level stored in the ZDO and falls back to the character's own level.
                int level = zdo.GetInt(ZDOVars.s_level, __instance.GetLevel());
                if (TryFullStarHealth(__instance, out float fullStarFactor))
                {
                    var (fullStarBaseline, confirmed) = FullStarSetupBaseline(__instance, zdo, level);
                    WriteFullStarMaximum(__instance, zdo, fullStarBaseline, fullStarFactor, level, confirmed);
                    return false;
                }
                float maximum = EliteMaximum(__instance, level, HealthStep);
                // Clears any applied stand-down value before the elite maximum is written, so
                // later reads do not treat it as current.
                if (zdo.GetFloat(EliteHealthRules.AppliedHealthKey, 0f) > 0f) zdo.Set(EliteHealthRules.AppliedHealthKey, 0f);
                // A non-positive elite maximum hands control back to the original setup.
                if (maximum <= 0f) return true;
                // Record the full value before the weakened investment takes it down.
                if (_starMod) zdo.Set(EliteHealthRules.FullEliteMaximumKey, Hordes.WeakenedMaximum(zdo, maximum));
                // A creature that was at full health stays at full health under the new maximum.
                bool wasWhole = !_inRefit && __instance.GetHealth() >= __instance.GetMaxHealth();
                __instance.SetMaxHealth(maximum);
                if (wasWhole) DayScale.WriteHealth(__instance, zdo, __instance.GetMaxHealth());
                // The health note is skipped during a refit, leaving the refit to handle health.
                if (!_inRefit) NoteHealth(__instance, zdo);
                return false;
            }
            /// <summary>
            /// Replaces every call to Character.SetMaxHealth inside SetupMaxHealth with
            /// WriteSetupMaximum. The original's maximum is therefore always routed through the
            /// check below.
            /// </summary>
            [HarmonyPatch(typeof(Character), "SetupMaxHealth"), HarmonyTranspiler]
            private static IEnumerable<CodeInstruction> SetupStarHealth(IEnumerable<CodeInstruction> instructions)
                => Transpilers.MethodReplacer(instructions, AccessTools.Method(typeof(Character), nameof(Character.SetMaxHealth)), AccessTools.Method(typeof(Patches), nameof(WriteSetupMaximum)));
            private static void WriteSetupMaximum(Character c, float maximum)
            {
                ZDO zdo = c.m_nview.GetZDO();
                // Passes the value through unchanged unless a stand-down mutation supplies a
                // baseline, or stand-down is active for an owned creature with a positive applied
                // value.
                if (!TryStandDownMutation(c, out float mutation) && (!StandingDown || !Owned(c) || zdo.GetFloat(EliteHealthRules.AppliedHealthKey, 0f) <= 0f))
                { c.SetMaxHealth(maximum); return; }
                // Measured before the write: only a creature already at full health is topped up below.
                bool wasWhole = !_inRefit && c.GetHealth() >= c.GetMaxHealth();
                // During a refit the level stored in the ZDO is authoritative.
                int level = _inRefit ? zdo.GetInt(ZDOVars.s_level, c.GetLevel()) : c.GetLevel();
                // Works out the baseline the mutations own, then writes the star maximum from it
                // at the chosen level.
                var (mutationOwnedBaseline, confirmed) = StarSetupBaseline(c, zdo, mutation, level);
                SetStarMaximum(c, zdo, mutationOwnedBaseline, mutation, level, confirmed);
                // A creature that was at full health stays at full health under the new maximum.
                if (wasWhole) DayScale.WriteHealth(c, zdo, c.GetMaxHealth());
                if (!_inRefit) NoteHealth(c, zdo);
            }
            // Resets a stored maximum that still carries devoured meal health to the native maximum.
            private static void CorrectDevourMaximum(Character c)
            {
                // Acts only on the owner of a non-player, and only when meal health is positive.
                if (c == null || c.IsPlayer() || c.m_nview == null || !c.m_nview.IsValid() || !c.m_nview.IsOwner()) return;
                float meal = MealHealth(c);
                if (meal <= 0f) return;
                EliteRules.Elite elite = Of(c);
                // The native maximum is built from the base maximum, the character level and the
                // elite health multiplier, without any meal health.
                float native = EliteMutationRules.NativeMaximum(c.GetMaxHealthBase(), c.GetLevel(), EliteRules.HealthMultiplier(elite.Level, elite.MutationIds, HealthStep));
                ZDO zdo = c.m_nview.GetZDO();
                float maximum = zdo.GetFloat(ZDOVars.s_maxHealth, 0f);
                // Counts as applied only when the applied key exists and equals the stored maximum
                // exactly.
                bool applied = zdo.GetFloat(EliteHealthRules.AppliedHealthKey, out float appliedHealth) && maximum.Equals(appliedHealth);
                bool standDown = StandingDown;
                // Since && binds tighter than ||, this returns when stand-down is active with a
                // star baseline, or when any confirmed full-star baseline exists.
                if (standDown && zdo.GetFloat(EliteHealthRules.StarBaselineKey, 0f) > 0f
                    || ConfirmedFullStarBaseline(zdo, zdo.GetInt(ZDOVars.s_level, c.GetLevel())) > 0f) return;
                if (!EliteRules.CorrectLegacyMaximum(standDown, applied, maximum, native, meal)) return;
                c.SetMaxHealth(native);
                // An applied record follows the correction: it becomes the native value during
                // stand-down and is cleared otherwise.
                if (applied) zdo.Set(EliteHealthRules.AppliedHealthKey, standDown ? native : 0f);
            }
            [HarmonyPatch(typeof(Character), "GetAttackSpeedFactorMovement"), HarmonyPostfix]
            private static void Move(Character __instance, ref float __result)
            {
                Speed(__instance, ref __result);
            }
            [HarmonyPatch(typeof(Humanoid), "GetAttackSpeedFactorMovement"), HarmonyPostfix]
            private static void HumanoidMove(Humanoid __instance, ref float __result)
            {
                Speed(__instance, ref __result);
            }
            private static void Speed(Character c, ref float result)
            {
                if (c == null || c.m_nview == null || !c.m_nview.IsValid()) return;
                // M84: faster while the weather is wet.
                if (MutationRules.Has(Of(c).MutationIds, "M84") && EnvMan.instance != null && EnvMan.IsWet()) result *= 1.15f;
                if (IsRooted(c)) { result = 0f; return; }
                float slow = Mathf.Max(ActiveSlow(c), MudSlow(c));
                // The stronger of the active slow and the mud slow applies, capped at 0.99. For
                // example, a slow of 0.3 gives ×0.7, and a slow of 1.5 gives ×0.01, never a
                // negative speed.
                if (slow > 0f) result *= 1f - Mathf.Min(slow, 0.99f);
                // M117 gift: +20% movement.
                if (GiftActive(c, "M117")) result *= 1.2f;
                if (c.IsPlayer()) return;
                float quickening = BestAllyAura(c, MutationRules.QuickeningSpeedBonus, MutationRules.QuickeningRadius);
                if (quickening > 0f) result *= 1f + quickening;
                EliteRules.Elite elite = Of(c);
                if (!elite.Is) return;
                float multiplier = EliteRules.SpeedMultiplier(elite.Level, elite.MutationIds);
                // Each devoured meal takes 4% off the multiplier. Three meals give 1 − 0.12 =
                // 0.88.
                multiplier *= 1f - DevouringMeals(c.m_nview.GetZDO(), elite) * EliteMutationRules.DevourSlowPerMeal;
                string[] mutations = elite.MutationIds;
                CombatState state = Combats.GetOrCreateValue(c);
                // M98 value 0 is the health-fraction threshold and value 1 is the bonus. At or
                // below the threshold, the speed gains 1 plus the bonus.
                if (MutationRules.Has(mutations, "M98") && c.GetMaxHealth() > 0f && c.GetHealth() / c.GetMaxHealth() <= MutationRules.Value(mutations, "M98", 0)) multiplier *= 1f + MutationRules.Value(mutations, "M98", 1);
                if (MutationRules.Has(mutations, "M7") && Time.time < state.StampedeUntil) multiplier *= 1f + MutationRules.StampedeSpeedBonus(mutations);
                if (MutationRules.Has(mutations, "M31"))
                {
                Character target = TargetOf(c);
                float strafingRadius = MutationRules.StrafingRadius(mutations);
                // Compares squared distances. With a strafing radius of 8, the target must be
                // within 64 squared metres.
                if (target != null && (target.transform.position - c.transform.position).sqrMagnitude <= strafingRadius * strafingRadius)
                    multiplier *= 1f + MutationRules.StrafingSpeedBonus(mutations);
            }
                // Ground steeper than the maximum slope has a normal with y below cos(slope). At
                // 45°, that is any y under about 0.707.
                if (MutationRules.Has(mutations, "M35") && c.GetLastGroundNormal().y < Mathf.Cos(MutationRules.WallrunnerMaxSlope(mutations) * Mathf.Deg2Rad))
                    multiplier *= 1f + MutationRules.WallrunnerClimbSpeedBonus(mutations);
                if (MutationRules.Has(mutations, "M36") && c.IsSwimming()) multiplier *= 1f + MutationRules.SwimmerSpeedBonus(mutations);
                if (MutationRules.Has(mutations, "M41")) multiplier *= MutationRules.GliderSpeedFactor(mutations, c.IsOnGround(), c.IsSwimming());
                if (MutationRules.Has(mutations, "M37")) multiplier *= 1f + MutationRules.TreadlessSpeedBonus(mutations);
                if (MutationRules.Has(mutations, "M42") && Time.time < state.SkirmishUntil) multiplier *= 1f + MutationRules.SkirmisherRetreatSpeed(mutations);
                result *= multiplier;
            }
            // Skybound Leap: the prefix scales the jump force for this jump and the postfix
            // restores the value it saved.
            [HarmonyPatch(typeof(Character), "Jump"), HarmonyPrefix]
            private static void SkyboundJumpPrefix(Character __instance, bool force, out float? __state)
            {
                // The jump force is saved before the other checks, so the postfix restores it
                // whenever the instance exists, even when nothing was scaled.
                __state = __instance == null ? null : __instance.m_jumpForce;
                if (!Enabled || __instance == null || __instance.m_nview == null || !__instance.m_nview.IsValid()) return;
                if (__instance.IsPlayer()) return;
                EliteRules.Elite elite = Of(__instance);
                if (!elite.Is) return;
                float multiplier = MutationRules.SkyboundJumpMultiplier(elite.MutationIds);
                // A multiplier of zero or less leaves the jump force unchanged.
                if (multiplier > 0f) __instance.m_jumpForce *= multiplier;
            }
            [HarmonyPatch(typeof(Character), "Jump"), HarmonyPostfix]
            private static void SkyboundJumpPostfix(Character __instance, float? __state)
            {
                if (__state.HasValue && __instance != null) __instance.m_jumpForce = __state.Value;
            }
            // Adjusts sight and hearing for this AI update; the previous ranges are kept in the state.
            [HarmonyPatch(typeof(BaseAI), "UpdateAI"), HarmonyPrefix]
            private static void PursuerPrefix(BaseAI __instance, out SightState? __state)
            {
                __state = null;
                if (!Enabled || __instance == null) return;
                Character c = __instance.m_character;
                if (!Owned(c)) return;
                __state = new SightState { View = __instance.m_viewRange, Hear = __instance.m_hearRange };
                foreach (Field field in Fields)
                {
                    if (field.Id != "M76" || field.Until <= Time.time) continue;
                    // The first live M76 field within 6 m (36 squared) that may affect this
                    // creature cuts sight to 20%. Further fields do not stack.
                    if ((field.Position - c.transform.position).sqrMagnitude <= 36f && FieldMayAffect(field, c))
                    { __instance.m_viewRange *= 0.2f; break; }
                }
                // Pack Veil: sight is cut near a carrier, except for creatures with M65.
                float veil = VeiledPackCutNear(c);
                // The veil applies to non-elites, and to elites without M65. The cut is capped at
                // 0.99, so sight never drops to zero.
                if (veil > 0f && !Of(c).Is || veil > 0f && !MutationRules.Has(Of(c).MutationIds, "M65")) __instance.m_viewRange *= 1f - Mathf.Min(veil, 0.99f);
                // Within 15 m of an M118 gift, both sight and hearing are halved.
                if (NearGift(c, "M118", 15f, false)) { __instance.m_viewRange *= 0.5f; __instance.m_hearRange *= 0.5f; }
                EliteRules.Elite elite = Of(c);
                if (!elite.Is) return;
                float tracking = MutationRules.PursuerTrackingRange(elite.MutationIds);
                // Tracking only raises sight to a floor after all the cuts above. The M95 value
                // then scales the result.
                if (tracking > __instance.m_viewRange) __instance.m_viewRange = tracking;
                if (MutationRules.Has(elite.MutationIds, "M95")) __instance.m_viewRange *= MutationRules.Value(elite.MutationIds, "M95", 0);
            }
            [HarmonyPatch(typeof(BaseAI), nameof(BaseAI.CanSeeTarget), new[] { typeof(Character) }), HarmonyPostfix]
            private static void VeiledSight(BaseAI __instance, Character target, ref bool __result)
            {
                // Only turns a positive sighting into a miss, and never hides players.
                if (!__result || !Enabled || __instance == null || target == null || target.IsPlayer()) return;
                EliteRules.Elite elite = Of(target);
                if (elite.Is && MutationRules.Has(elite.MutationIds, "M94") && VeiledHiddenFrom(target, __instance)) __result = false;
            }
            [HarmonyPatch(typeof(MonsterAI), "UpdateAI"), HarmonyPrefix]
            private static void GildedFlightPrefix(MonsterAI __instance, out FlightState? __state)
            {
                __state = null;
                if (!Enabled || __instance == null) return;
                Character c = __instance.m_character;
                if (!Owned(c) || c.IsTamed()) return;
                EliteRules.Elite elite = Of(c);
                if (!elite.Is || !MutationRules.Has(elite.MutationIds, "M127")) return;
                __state = new FlightState { Health = __instance.m_fleeIfLowHealth, Seconds = __instance.m_fleeTimeSinceHurt };
                MutationRules.GildedFlight(elite.MutationIds, __instance.m_fleeIfLowHealth, __instance.m_fleeTimeSinceHurt, out float health, out float seconds);
                __instance.m_fleeIfLowHealth = health;
                __instance.m_fleeTimeSinceHurt = seconds;
            }
            [HarmonyPatch(typeof(MonsterAI), "UpdateAI"), HarmonyPostfix]
            private static void GildedFlightPostfix(MonsterAI __instance, FlightState? __state)
            {
                if (__state.HasValue && __instance != null)
                {
                    __instance.m_fleeIfLowHealth = __state.Value.Health;
                    __instance.m_fleeTimeSinceHurt = __state.Value.Seconds;
                }
            }
            // Docile (M102) elites do not flee, unless they also carry M113.
            [HarmonyPatch(typeof(BaseAI), "Flee"), HarmonyPrefix]
            private static bool DocileNoFlee(BaseAI __instance, bool __runOriginal = true)
            {
                if (!__runOriginal) return false;
                if (!Enabled || __instance == null || __instance.m_character == null) return true;
                EliteRules.Elite elite = Of(__instance.m_character);
                return !elite.Is || MutationRules.Has(elite.MutationIds, "M113") || !MutationRules.Has(elite.MutationIds, "M102");
            }
            // Docile (M102) elites are tamed faster.
            [HarmonyPatch(typeof(Tameable), "DecreaseRemainingTime"), HarmonyPrefix]
            private static void DocileTame(Tameable __instance, ref float time)
            {
                // Each call's time decrease is multiplied by 1 plus the M102 value. A value of 0.5
                // makes every taming tick count 1.5 times.
                if (!Enabled || __instance == null) return;
                Character c = __instance.GetComponent<Character>();
                if (c == null) return;
                EliteRules.Elite elite = Of(c);
                if (elite.Is && MutationRules.Has(elite.MutationIds, "M102")) time *= 1f + MutationRules.Value(elite.MutationIds, "M102", 0);
            }
        }
    }
}
