using System;
using HarmonyLib;
using CyriBex.Core;
using UnityEngine;

namespace CyriBex.Creatures
{
    public static partial class Elites
    {
        /// <summary>The here-and-now half of each Bloodmark's Harmony surface: the speed, reach, clock, alarm and guard bodies.</summary>
        private static partial class Patches
        {
            /// <summary>
            /// Scales a creature's movement speed: wet weather, roots, slows, active gifts, an ally's
            /// quickening aura and, for an elite, its own mutations.
            /// </summary>
            private static void Speed(Character c, ref float result)
            {
                if (c == null || c.m_nview == null || !c.m_nview.IsValid()) return;
                // This wet-weather bonus runs before the player exit, so it applies to any
                // character whose mutation ids include it.
                if (MutationRules.Has(Of(c).MutationIds, "M84") &&
                    EnvMan.instance != null && EnvMan.IsWet())
                    result *= 1.15f;

                // Returning here skips slows, gifts, auras and mutations, so nothing can lift a
                // rooted creature above zero.
                if (IsRooted(c)) { result = 0f; return; } // no movement speed while the root holds

                // Slows and mud cut speed, never by more than 99%.
                float cut = Mathf.Max(ActiveSlow(c), MudSlow(c));
                // A cut of 0.3 leaves 70% of the speed. A cut of 1.5 is capped and leaves 1%, so
                // speed never reaches zero here.
                if (cut > 0f) result *= 1f - Mathf.Min(cut, 0.99f);

                // An active gift quickens its bearer.
                if (GiftActive(c, "M117"))
                    result *= 1.2f;

                // Players get only weather, root, slows and gifts. Auras and mutations apply to
                // creatures only.
                if (c.IsPlayer()) return;
                float aura = BestAllyAura(c, MutationRules.QuickeningSpeedBonus, MutationRules.QuickeningRadius);
                if (aura > 0f) result *= 1f + aura;

                EliteRules.Elite elite = Of(c);
                if (!elite.Is) return; // ordinary creatures keep their speed
                // The mutation factors below multiply into this one value, which is applied once
                // at the end.
                float mutationSpeed = EliteRules.SpeedMultiplier(elite.Level, elite.MutationIds);
                string[] ids = elite.MutationIds;
                CombatState st = Combats.GetOrCreateValue(c);
                if (MutationRules.Has(ids, "M98"))
                {
                    float maxHealth = c.GetMaxHealth();
                    // Index 0 is the health fraction threshold and index 1 the bonus. For example,
                    // 20 of 100 health is 0.2, which is under a 0.3 threshold, so the bonus
                    // applies. A maximum health of zero skips the division.
                    if (maxHealth > 0f && c.GetHealth() / maxHealth <= MutationRules.Value(ids, "M98", 0))
                        mutationSpeed *= 1f + MutationRules.Value(ids, "M98", 1);
                }

                // A stampede is faster while its window is open.
                if (MutationRules.Has(ids, "M7") && Time.time < st.StampedeUntil)
                    mutationSpeed *= 1f + MutationRules.StampedeSpeedBonus(ids);

                // Strafing quickens the creature while its target is within the strafing radius.
                if (MutationRules.Has(ids, "M31"))
                {
                    Character quarry = TargetOf(c);
                    float radius = MutationRules.StrafingRadius(ids);
                    // Comparing squared distances avoids a square root. A radius of 5 admits
                    // squared distances up to 25.
                    if (quarry != null && (quarry.transform.position - c.transform.position).sqrMagnitude <= radius * radius)
                        mutationSpeed *= 1f + MutationRules.StrafingSpeedBonus(ids);
                }

                // A wallrunner climbs faster on ground steeper than its maximum slope.
                if (MutationRules.Has(ids, "M35") &&
                    c.GetLastGroundNormal().y < Mathf.Cos(MutationRules.WallrunnerMaxSlope(ids) * Mathf.Deg2Rad))
                    mutationSpeed *= 1f + MutationRules.WallrunnerClimbSpeedBonus(ids);

                // A swimmer is faster in the water.
                if (MutationRules.Has(ids, "M36") && c.IsSwimming())
                    mutationSpeed *= 1f + MutationRules.SwimmerSpeedBonus(ids);

                // The glider value is a whole factor rather than a 1-plus bonus, so it can slow as
                // well as quicken.
                if (MutationRules.Has(ids, "M41"))
                    mutationSpeed *= MutationRules.GliderSpeedFactor(ids, c.IsOnGround(), c.IsSwimming());

                if (MutationRules.Has(ids, "M37"))
                    mutationSpeed *= 1f + MutationRules.TreadlessSpeedBonus(ids);

                if (MutationRules.Has(ids, "M42") && Time.time < st.SkirmishUntil)
                    mutationSpeed *= 1f + MutationRules.SkirmisherRetreatSpeed(ids);

                result *= mutationSpeed;
            }

            /// <summary>
            /// A Skybound elite jumps with a scaled jump force; the original force is put back after
            /// the jump. Players are untouched.
            /// </summary>
            [HarmonyPatch(typeof(Character), nameof(Character.Jump))]
            [HarmonyPrefix]
            private static void SkyboundJumpPrefix(Character __instance, bool force, out float? __state)
            {
                // The force is captured before any gate, so the postfix restores whatever the
                // prefix saw on every path.
                __state = __instance != null ? __instance.m_jumpForce : (float?)null;
                if (!Enabled || __instance == null || __instance.m_nview == null || !__instance.m_nview.IsValid()) return;
                if (__instance.IsPlayer()) return;
                EliteRules.Elite elite = Of(__instance);
                if (!elite.Is) return;

                float multiplier = MutationRules.SkyboundJumpMultiplier(elite.MutationIds);
                // A multiplier of zero or less leaves the force alone. For example, 1.5 turns a
                // force of 8 into 12.
                if (multiplier > 0f) __instance.m_jumpForce *= multiplier;
            }

            [HarmonyPatch(typeof(Character), nameof(Character.Jump))]
            [HarmonyPostfix]
            private static void SkyboundJumpPostfix(Character __instance, float? __state)
            {
                // This restores even when the prefix changed nothing, which leaves the same value.
                if (__state.HasValue && __instance != null) __instance.m_jumpForce = __state.Value;
            }

            /// <summary>
            /// Adjusts a creature's sight and hearing for one AI pass: a spore field, a veiled pack and
            /// a nearby gift narrow them, a Pursuer's tracking range widens its sight, and one mutation
            /// scales it. The postfix puts the original ranges back.
            /// </summary>
            [HarmonyPatch(typeof(BaseAI), nameof(BaseAI.UpdateAI))]
            [HarmonyPrefix]
            private static void PursuerPrefix(BaseAI __instance, out SightState? __state)
            {
                // Both ranges are captured before any gate so the postfix can always restore them.
                __state = __instance != null ? new SightState { View = __instance.m_viewRange, Hear = __instance.m_hearRange } : (SightState?)null;
                if (!Enabled || __instance == null || __instance.m_character == null) return;
                Character c = __instance.m_character;
                if (c == null || c.m_nview == null || !c.m_nview.IsValid() || c.m_nview.GetZDO() == null) return;

                foreach (Field field in Fields)
                {
                    // 36 is a squared distance, so the field reaches 6 units. It cuts sight to a
                    // fifth, and the break lets only one field apply.
                    if (field.Id == "M76" && field.Until > Time.time && (field.Position - c.transform.position).sqrMagnitude <= 36f && FieldMayAffect(field, c)) { __instance.m_viewRange *= 0.2f; break; }
                }

                float cut = VeiledPackCutNear(c);
                // An elite carrying M65 ignores the veiled-pack cut. The cut is capped at 99%.
                if (cut > 0f && !(Of(c).Is && MutationRules.Has(Of(c).MutationIds, "M65")))
                    __instance.m_viewRange *= 1f - Mathf.Min(cut, 0.99f);

                // A nearby gift halves both sight and hearing.
                if (NearGift(c, "M118", 15f, false)) { __instance.m_viewRange *= 0.5f; __instance.m_hearRange *= 0.5f; }

                EliteRules.Elite elite = Of(c);
                if (!elite.Is) return;

                float extended = MutationRules.PursuerTrackingRange(elite.MutationIds);
                // Tracking range only widens sight, and it runs after the cuts, so it can override
                // them.
                if (extended > __instance.m_viewRange) __instance.m_viewRange = extended;

                // This factor comes last and scales whatever range the earlier steps left.
                if (MutationRules.Has(elite.MutationIds, "M95"))
                    __instance.m_viewRange *= MutationRules.Value(elite.MutationIds, "M95", 0);
            }

            /// <summary>
            /// A veiled elite cannot be seen by an AI it is hidden from, even when that AI's own check
            /// said it could.
            /// </summary>
            [HarmonyPatch(typeof(BaseAI), nameof(BaseAI.CanSeeTarget), typeof(Character))]
            [HarmonyPostfix]
            private static void VeiledSight(BaseAI __instance, Character target, ref bool __result)
            {
                // This only ever turns a seen result into unseen. Players are never hidden by it.
                if (!__result || !Enabled || __instance == null || target == null || target.IsPlayer()) return;
                EliteRules.Elite elite = Of(target);
                if (elite.Is && MutationRules.Has(elite.MutationIds, "M94") && VeiledHiddenFrom(target, __instance))
                    __result = false;
            }

            /// <summary>
            /// Raises MonsterAI's low-health flee settings for a wild elite with the gilded-flight
            /// mutation during its own AI pass; the postfix puts them back.
            /// </summary>
            [HarmonyPatch(typeof(MonsterAI), nameof(MonsterAI.UpdateAI))]
            [HarmonyPrefix]
            private static void GildedFlightPrefix(MonsterAI __instance, out FlightState? __state)
            {
                // The state stays null unless the flee settings are changed, so the postfix
                // restores only then.
                __state = null;
                if (!Enabled || __instance == null) return;
                Character c = __instance.m_character;
                // Only owned, untamed creatures have their flee settings raised.
                if (!Owned(c) || c.IsTamed()) return;
                EliteRules.Elite elite = Of(c);
                if (!elite.Is || !MutationRules.Has(elite.MutationIds, "M127")) return;

                __state = new FlightState { Health = __instance.m_fleeIfLowHealth, Seconds = __instance.m_fleeTimeSinceHurt };
                MutationRules.GildedFlight(elite.MutationIds,
                    __instance.m_fleeIfLowHealth, __instance.m_fleeTimeSinceHurt,
                    out __instance.m_fleeIfLowHealth, out __instance.m_fleeTimeSinceHurt);
            }

            [HarmonyPatch(typeof(MonsterAI), nameof(MonsterAI.UpdateAI))]
            [HarmonyPostfix]
            private static void GildedFlightPostfix(MonsterAI __instance, FlightState? __state)
            {
                if (__state.HasValue && __instance != null)
                {
                    __instance.m_fleeIfLowHealth = __state.Value.Health;
                    __instance.m_fleeTimeSinceHurt = __state.Value.Seconds;
                }
            }

            /// <summary>
            /// A docile elite does not flee, unless it also carries the mutation that lets it.
            /// </summary>
            [HarmonyPatch(typeof(BaseAI), nameof(BaseAI.Flee))]
            [HarmonyPrefix]
            private static bool DocileNoFlee(BaseAI __instance, bool __runOriginal = true)
            {
                // When an earlier prefix has already skipped the original, returning false keeps
                // it skipped.
                if (!__runOriginal) return false;
                if (!Enabled || __instance == null || __instance.m_character == null) return true;
                EliteRules.Elite elite = Of(__instance.m_character);
                // Fleeing is blocked only for an elite with M102 that lacks M113.
                return !elite.Is || MutationRules.Has(elite.MutationIds, "M113") || !MutationRules.Has(elite.MutationIds, "M102");
            }

            /// <summary>
            /// A docile elite tames faster: each step taken off its remaining tame time is scaled up.
            /// </summary>
            [HarmonyPatch(typeof(Tameable), nameof(Tameable.DecreaseRemainingTime))]
            [HarmonyPrefix]
            private static void DocileTame(Tameable __instance, ref float time)
            {
                if (!Enabled || __instance == null) return;
                Character c = __instance.GetComponent<Character>();
                if (c == null) return;
                EliteRules.Elite elite = Of(c);
                // For example, a value of 0.5 turns a 10-second step into 15.
                if (elite.Is && MutationRules.Has(elite.MutationIds, "M102"))
                    time *= 1f + MutationRules.Value(elite.MutationIds, "M102", 0);
            }

            /// <summary>
            /// A hearth elite near the player adds to the player's comfort level.
            /// </summary>
            [HarmonyPatch(typeof(Player), nameof(Player.GetComfortLevel))]
            [HarmonyPostfix]
            private static void HearthComfort(Player __instance, ref int __result)
            {
                if (!Enabled || __instance == null) return;
                float comfort = HearthComfortNear(__instance);
                // The bonus is truncated to an int, so 2.7 adds 2 and anything under 1 adds
                // nothing.
                if (comfort > 0f) __result += (int)comfort;
            }

            /// <summary>
            /// A trainer bonus near the player scales the experience each skill gain adds.
            /// </summary>
            [HarmonyPatch(typeof(Player), nameof(Player.RaiseSkill))]
            [HarmonyPrefix]
            private static void TrainerXp(Player __instance, ref float value)
            {
                if (!Enabled || __instance == null) return;
                float bonus = TrainerBonus(__instance);
                // For example, a bonus of 0.25 turns a gain of 1.0 into 1.25.
                if (bonus > 0f) value *= 1f + bonus;
            }

            /// <summary>
            /// The Rested effect set up on a player lasts longer when an owned hearth elite stands
            /// within its radius; the best bonus in range applies.
            /// </summary>
            [HarmonyPatch(typeof(SE_Rested), nameof(SE_Rested.Setup))]
            [HarmonyPostfix]
            private static void HearthRested(SE_Rested __instance, Character character)
            {
                if (!Enabled || __instance == null || character == null) return;
                Player player = character as Player;
                if (player == null) return;
                float best = 0f;
                foreach (Character owned in Character.GetAllCharacters())
                {
                    // Only owned, living, non-player creatures count as hearths.
                    if (!Owned(owned) || owned.IsPlayer() || owned.IsDead()) continue;
                    EliteRules.Elite elite = Of(owned);
                    if (!elite.Is || !MutationRules.Has(elite.MutationIds, "M109")) continue;
                    // Index 2 is the radius and index 1 the bonus. Bonuses from several hearths
                    // are not summed; only the largest counts.
                    float radius = MutationRules.Value(elite.MutationIds, "M109", 2);
                    if ((owned.transform.position - player.transform.position).sqrMagnitude <= radius * radius)
                        best = Mathf.Max(best, MutationRules.Value(elite.MutationIds, "M109", 1));
                }
                // For example, a duration of 480 with a bonus of 0.5 becomes 720.
                if (best > 0f) __instance.m_ttl *= 1f + best;
            }

            /// <summary>
            /// A sentry elite that is alerted alerts every other creature its howl reaches.
            /// </summary>
            [HarmonyPatch(typeof(BaseAI), nameof(BaseAI.Alert))]
            [HarmonyPostfix]
            private static void SentryHowl(BaseAI __instance)
            {
                if (!Enabled || __instance == null || __instance.m_character == null) return;
                Character caller = __instance.m_character;
                if (!Owned(caller)) return;
                EliteRules.Elite elite = Of(caller);
                if (!elite.Is || !MutationRules.Has(elite.MutationIds, "M93")) return;

                float radius = MutationRules.Value(elite.MutationIds, "M93", 0);
                foreach (Character other in Character.GetAllCharacters())
                {
                    if (other == null || other == caller || other.IsDead() || other.m_nview == null || !other.m_nview.IsValid()) continue;
                    // Only owned creatures are sounded, unless the caller is tamed.
                    if (!Owned(other) && !TamedNow(caller, SourceData(caller), false)) continue;
                    if (!MutationRules.HowlReaches(AllyOf(caller, other), other.IsPlayer(), (other.transform.position - caller.transform.position).sqrMagnitude, radius)) continue;
                    BaseAI ally = other.GetComponent<BaseAI>();
                    // Only allies not yet alerted are alerted. A sentry ally alerted here howls in
                    // turn through this same postfix.
                    if (ally != null && !ally.IsAlerted()) ally.Alert();
                }
            }

            /// <summary>
            /// Puts back the sight and hearing ranges the prefix changed.
            /// </summary>
            [HarmonyPatch(typeof(BaseAI), nameof(BaseAI.UpdateAI))]
            [HarmonyPostfix]
            private static void PursuerPostfix(BaseAI __instance, SightState? __state)
            {
                if (__state.HasValue && __instance != null) { __instance.m_viewRange = __state.Value.View; __instance.m_hearRange = __state.Value.Hear; }
            }

            /// <summary>A Resolute elite is not pushed back.</summary>
            [HarmonyPatch(typeof(Character), nameof(Character.ApplyPushback), typeof(Vector3), typeof(float))]
            [HarmonyPrefix]
            private static bool PushbackGate(Character __instance, bool __runOriginal = true)
            {
                // When an earlier prefix has already skipped the original, returning false keeps
                // it skipped.
                if (!__runOriginal) return false;
                if (!Enabled || __instance == null || __instance.m_nview == null || !__instance.m_nview.IsValid()) return true;
                EliteRules.Elite elite = Of(__instance);
                return !elite.Is || !MutationRules.ResoluteBlocksKnockback(elite.MutationIds);
            }

            /// <summary>
            /// A rooted local player has no movement speed from status effects while debuffs are pending.
            /// </summary>
            [HarmonyPatch(typeof(SEMan), nameof(SEMan.ApplyStatusEffectSpeedMods))]
            [HarmonyPostfix]
            private static void RootSpeed(SEMan __instance, ref float speed)
            {
                // With no debuffs pending this returns at once. Only the local player's own status
                // manager is zeroed.
                if (!Enabled || (object)__instance == null || PendingDebuffs.Count == 0) return;
                Player local = Player.m_localPlayer;
                if (local != null && (object)local.GetSEMan() == (object)__instance && IsRooted(local)) speed = 0f;
            }

            [HarmonyPatch(typeof(Character), nameof(Character.Jump))]
            [HarmonyPrefix]
            private static bool RootJump(Character __instance, bool __runOriginal = true)
            {
                // When an earlier prefix has already skipped the original, returning false keeps
                // it skipped. A rooted character cannot jump.
                if (!__runOriginal) return false;
                return !Enabled || __instance == null || !IsRooted(__instance);
            }

            /// <summary>
            /// A Resolute elite whose health allows it is not staggered, and nothing near a vigil is.
            /// </summary>
            [HarmonyPatch(typeof(Character), nameof(Character.Stagger))]
            [HarmonyPrefix]
            private static bool StaggerGate(Character __instance, bool __runOriginal = true)
            {
                // When an earlier prefix has already skipped the original, returning false keeps
                // it skipped.
                if (!__runOriginal) return false;
                if (!Enabled || __instance == null || __instance.m_nview == null || !__instance.m_nview.IsValid()) return true;
                EliteRules.Elite elite = Of(__instance);
                // Whether Resolute blocks the stagger depends on current and maximum health.
                if (elite.Is && MutationRules.ResoluteBlocksStagger(elite.MutationIds, __instance.GetHealth(), __instance.GetMaxHealth())) return false;
                // The vigil check applies to any character, elite or not.
                if (NearVigil(__instance)) return false;
                return true;
            }

            /// <summary>
            /// A whiplash elite's melee reach is extended for the swing only; the postfix restores the
            /// attack range.
            /// </summary>
            [HarmonyPatch(typeof(Attack), nameof(Attack.DoMeleeAttack))]
            [HarmonyPrefix]
            private static void WhiplashReachPrefix(Attack __instance, out float? __state)
            {
                // The range is captured before any gate so the postfix can always restore it.
                __state = __instance != null ? __instance.m_attackRange : (float?)null;
                if (!Enabled || __instance == null || __instance.m_character == null) return;
                Humanoid humanoid = __instance.m_character;
                if (humanoid.IsPlayer() || humanoid.m_nview == null || !humanoid.m_nview.IsValid()) return;
                EliteRules.Elite elite = Of(humanoid);
                if (!elite.Is) return;
                float reach = MutationRules.WhiplashReach(elite.MutationIds);
                if (reach > 0f) __instance.m_attackRange += reach;
            }

            [HarmonyPatch(typeof(Attack), nameof(Attack.DoMeleeAttack))]
            [HarmonyPostfix]
            private static void WhiplashReachPostfix(Attack __instance, float? __state)
            {
                if (__state.HasValue && __instance != null) __instance.m_attackRange = __state.Value;
            }

            /// <summary>
            /// Scales the time since the last attack. A player near a numbing aura recovers slower.
            /// A hostile creature's clock is paced by the common attack delay, then by its elite
            /// attack delay factor, a feint and a frenzy.
            /// </summary>
            [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.GetTimeSinceLastAttack))]
            [HarmonyPostfix]
            private static void AttackClock(Humanoid __instance, ref float __result)
            {
                if (!Enabled || __instance == null || __instance.m_nview == null || !__instance.m_nview.IsValid()) return;
                if (__instance.IsPlayer())
                {
                    // The cut is capped at 99%, so a player's elapsed time never drops to zero.
                    float cut = BestPlayerAura(__instance, MutationRules.NumbingAttackSpeedCut, MutationRules.NumbingRadius);
                    if (cut > 0f) __result *= 1f - Mathf.Min(cut, 0.99f);
                    return;
                }
                // The common attack delay paces every non-player creature, elite or not, before
                // any elite factor.
                __result = HostileSlowRules.AttackElapsed(__result, Elites.HostileAttackDelay(__instance));
                EliteRules.Elite elite = Of(__instance);
                if (!elite.Is) return;
                float extend = MutationRules.AttackDelayFactor(elite.MutationIds);
                // Dividing the elapsed time delays the next attack. A factor of 2 makes 4 seconds
                // read as 2. A factor of 1 or less than or equal to zero is skipped.
                if (extend > 0f && !Mathf.Approximately(extend, 1f)) __result /= extend;
                CombatState st = Combats.GetOrCreateValue(__instance);
                // While a feint lasts, elapsed time reads at a quarter, so 2 seconds count as 0.5.
                if (Time.time < st.FeintUntil) __result *= 0.25f;
                // A frenzy shortens the recovery between attacks.
                if (EffectOn("M29") && Time.time < st.FrenziedUntil)
                    __result /= 1f + MutationRules.FrenziedSpeedBonus(elite.MutationIds);
            }

            /// <summary>
            /// Stretches the last-attack time of every item a creature carries for its AI pass, so its
            /// attacks come at the delayed pace.
            /// </summary>
            [HarmonyPatch(typeof(MonsterAI), nameof(MonsterAI.UpdateAI))]
            [HarmonyPrefix]
            private static void AttackDelayPrefix(MonsterAI __instance)
            {
                // Each pass starts with an empty list, so the postfix restores only the items
                // stretched in this pass.
                AttackTimeScratch.Clear();
                if (__instance == null || __instance.m_character == null) return;
                Character character = __instance.m_character;
                if (character == null || character.m_nview == null || !character.m_nview.IsValid() || character.m_nview.GetZDO() == null) return;

                EliteRules.Elite elite = Of(character);
                // The elite's share and the common attack delay fold into one factor.
                float factor = MutationRules.AttackDelayFactor(elite.MutationIds) * HostileAttackDelay(character);
                // A factor of exactly 1, or one less than or equal to zero, leaves the item clocks
                // untouched.
                if (factor <= 0f || Mathf.Approximately(factor, 1f)) return;
                Humanoid humanoid = character as Humanoid;
                Inventory inventory = humanoid != null ? humanoid.GetInventory() : null;
                if (inventory == null) return;
                foreach (ItemDrop.ItemData item in inventory.GetAllItems())
                {
                    if (item == null || item.m_shared == null) continue;
                    // The original time is recorded before it is stretched so the postfix can put
                    // it back.
                    AttackTimeScratch.Add(new ItemTime { Item = item, Time = item.m_lastAttackTime });
                    item.m_lastAttackTime = HostileSlowRules.AttackLastTime(Time.time, item.m_lastAttackTime, factor);
                }
            }

            /// <summary>
            /// Put each creature's recorded clock back when its decisions have been made, so the stretched
            /// value never outlives the pass.
            /// </summary>
            [HarmonyPatch(typeof(MonsterAI), nameof(MonsterAI.UpdateAI))]
            [HarmonyPostfix]
            private static void AttackDelayPostfix()
            {
                // The times are restored in the order they were recorded, then the list is emptied
                // for the next pass.
                for (int i = 0; i < AttackTimeScratch.Count; i++) AttackTimeScratch[i].Item.m_lastAttackTime = AttackTimeScratch[i].Time;
                AttackTimeScratch.Clear();
            }

            /// <summary>
            /// Gates an incoming hit by the mutation target rules before the damage is applied: a refused
            /// hit is dropped, a neutral hit loses its attacker, and any other hit is scaled for the
            /// attacker's outgoing and the target's incoming damage.
            /// </summary>
            [HarmonyPatch(typeof(Character), "RPC_Damage")]
            [HarmonyPrefix]
            [HarmonyPriority(600)]
            private static bool Damage(Character __instance, HitData hit, bool __runOriginal = true)
            {
                // When an earlier prefix has already skipped the original, returning false keeps
                // it skipped. Priority 600 runs this gate ahead of prefixes at Harmony's normal
                // priority of 400.
                if (!__runOriginal) return false;
                if (__instance == null || __instance.m_nview == null || !__instance.m_nview.IsValid()) return true;
                Character attacker = hit != null ? hit.GetAttacker() : null;
                bool masterDamage = IsMutationHit(hit);
                bool tamed = attacker != null && TamedNow(attacker, SourceData(attacker), false);
                if (!MutationTargetRules.AcceptHit(Enabled, masterDamage, hit != null && hit.m_toolTier == -21001,
                    hit != null && hit.HaveAttacker(), attacker != null, tamed,
                    !tamed || MayAffect(attacker, __instance), !masterDamage || hit.m_toolTier != -21001 || TameMayHit(__instance),
                    out bool neutralEpic))
                {
                    return false;
                }
                if (neutralEpic)
                {
                    // A neutral hit keeps its damage but no longer names an attacker, and it
                    // returns before scaling, so it is never scaled.
                    hit.m_attacker = ZDOID.None;
                    return true;
                }
                // Outgoing scaling runs first, so the target's incoming factor applies to damage
                // the attacker's factor has already scaled.
                ScaleOutgoing(hit, __instance);
                ScaleIncoming(__instance, hit);
                return true;
            }

            /// <summary>
            /// A veiled attacker is revealed when its strike lands on a character. The hit itself is not
            /// changed.
            /// </summary>
            [HarmonyPatch(typeof(Character), nameof(Character.Damage))]
            [HarmonyPrefix]
            private static void VeiledStrike(Character __instance, HitData hit)
            {
                // Exceptions are caught and logged once, so a failed reveal never stops the damage
                // call.
                try
                {
                    if (!Enabled || __instance == null || hit == null || hit.m_attacker == ZDOID.None) return;
                    Character attacker = hit.GetAttacker();
                    if (attacker == null) return;
                    bool owned = Owned(attacker);
                    bool player = attacker.IsPlayer();
                    // Players and attackers that are not owned give no ids, so the veiled check is
                    // false for them.
                    string[] attackerIds = owned && !player ? Of(attacker).MutationIds : Array.Empty<string>();
                    if (EliteRules.RevealsOnStrike(owned, player, attacker == __instance, IsMutationHit(hit), MutationRules.Has(attackerIds, "M94")))
                        RevealVeiled(attacker, MutationRules.Value(attackerIds, "M94", 1));
                }
                catch (Exception e) { MwLog.WarnOnce("elites.veiled", "Veiled reveal failed: " + e.Message); }
            }

            /// <summary>
            /// Creature damage to building pieces is scaled the same way as outgoing damage.
            /// </summary>
            [HarmonyPatch(typeof(WearNTear), nameof(WearNTear.RPC_Damage))]
            [HarmonyPrefix]
            private static void PieceDamage(HitData hit) => ScaleOutgoing(hit, null);

            /// <summary>Creature damage to destructibles is scaled the same way as outgoing damage.</summary>
            [HarmonyPatch(typeof(Destructible), nameof(Destructible.RPC_Damage))]
            [HarmonyPrefix]
            private static void DestructibleDamage(HitData hit) => ScaleOutgoing(hit, null);
        }
    }
}
