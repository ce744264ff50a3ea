/*
 * Adjusts combat, AI and player comfort for elite creatures through Harmony patches on game
 * methods. Each patch reads a creature's elite level and mutation ids through Of or Effective and
 * leaves the numbers to the rules classes. Prefixes that can skip the original honour
 * __runOriginal, so a skip by an earlier prefix is kept. Temporary changes travel from prefix to
 * postfix, either in Harmony's __state or in the shared AttackTimeScratch list, and are put back
 * once the original has run. Outgoing damage is gathered into one multiplier from auras, ally
 * bonuses, level and mutations, with per-attacker timers and stacks kept in Combats entries.
 */
using System;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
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
            /// Adds the value HearthComfortNear returns to the comfort level the game computed; the
            /// int cast truncates, so a bonus of 1.7 adds 1 and anything below 1 adds nothing.
            /// </summary>
            [HarmonyPatch(typeof(Player), nameof(Player.GetComfortLevel))]
            [HarmonyPostfix]
            static void HearthComfort(Player __instance, ref int __result)
            {
                if (!Enabled || __instance == null) return;
                float bonus = HearthComfortNear(__instance);
                if (bonus > 0f) __result += (int)bonus;
            }

            /// <summary>
            /// Runs before RaiseSkill and scales the gain passed in, so the game applies the raised
            /// amount; a TrainerBonus of 0.25 turns a gain of 2 into 2.5, and a bonus of zero or
            /// below leaves it untouched.
            /// </summary>
            [HarmonyPatch(typeof(Player), nameof(Player.RaiseSkill))]
            [HarmonyPrefix]
            static void TrainerXp(Player __instance, ref float value)
            {
                if (!Enabled || __instance == null) return;
                float bonus = TrainerBonus(__instance);
                if (bonus > 0f) value *= 1f + bonus;
            }

            /// <summary>
            /// Lengthens the rested effect when the player stands within range of a living,
            /// non-player elite that passes Owned and carries M109; the strongest qualifying elite
            /// wins and several elites do not add up.
            /// </summary>
            [HarmonyPatch(typeof(SE_Rested), nameof(SE_Rested.Setup))]
            [HarmonyPostfix]
            static void HearthRested(SE_Rested __instance, Character character)
            {
                if (!Enabled || __instance == null || character == null) return;
                Player player = character as Player;
                if (player == null) return;

                float best = 0f;
                foreach (Character c in Character.GetAllCharacters())
                {
                    if (!Owned(c) || c.IsPlayer() || c.IsDead()) continue;
                    EliteRules.Elite elite = Of(c);
                    if (!elite.Is || !MutationRules.Has(elite.MutationIds, "M109")) continue;
                    // The radius is the M109 value at index 2 and the strength the one at index 1;
                    // comparing squared distances avoids a square root, so radius 8 accepts any
                    // squared distance up to 64.
                    float radius = MutationRules.Value(elite.MutationIds, "M109", 2);
                    if ((c.transform.position - player.transform.position).sqrMagnitude > radius * radius) continue;
                    best = Mathf.Max(best, MutationRules.Value(elite.MutationIds, "M109", 1));
                }
                // The timer is multiplied by one plus the best strength, so a strength of 0.5
                // turns a 600 second rested effect into 900 seconds.
                if (best > 0f) __instance.m_ttl *= 1f + best;
            }

            /// <summary>
            /// M93 sentry howl: an alerted sentry elite alerts the allies its howl reaches.
            /// </summary>
            [HarmonyPatch(typeof(BaseAI), nameof(BaseAI.Alert))]
            [HarmonyPostfix]
            static void SentryHowl(BaseAI __instance)
            {
                // Runs after the sentry itself was alerted; only an elite that passes Owned and
                // carries M93 howls.
                if (!Enabled || __instance == null || __instance.m_character == null) return;
                Character sentry = __instance.m_character;
                if (!Owned(sentry)) return;
                EliteRules.Elite elite = Of(sentry);
                if (!elite.Is || !MutationRules.Has(elite.MutationIds, "M93")) return;

                // The M93 value at index 0 is the howl range, handed to HowlReaches together with
                // the squared distance to each candidate.
                float range = MutationRules.Value(elite.MutationIds, "M93", 0);
                foreach (Character ally in Character.GetAllCharacters())
                {
                    if (ally == null || ally == sentry || ally.IsDead()) continue;
                    if (ally.m_nview == null || !ally.m_nview.IsValid()) continue;
                    // An ally that fails Owned is skipped unless the sentry currently counts as
                    // tamed.
                    if (!Owned(ally) && !TamedNow(sentry, SourceData(sentry), false)) continue;
                    if (!MutationRules.HowlReaches(AllyOf(sentry, ally), ally.IsPlayer(),
                            (ally.transform.position - sentry.transform.position).sqrMagnitude, range)) continue;
                    BaseAI ai = ally.GetComponent<BaseAI>();
                    // The ally's own Alert call re-enters this postfix, so skipping allies that
                    // are already alerted stops a chain between sentries from passing through the
                    // same creatures again.
                    if (ai != null && !ai.IsAlerted()) ai.Alert();
                }
            }

            /// <summary>
            /// Restores the view and hearing ranges saved before the AI update.
            /// </summary>
            [HarmonyPatch(typeof(BaseAI), nameof(BaseAI.UpdateAI))]
            [HarmonyPostfix]
            static void PursuerPostfix(BaseAI __instance, SightState? __state)
            {
                // A null __state means no saved ranges reached this postfix, and the AI keeps the
                // ranges it ended the update with.
                if (__state.HasValue && __instance != null)
                {
                    __instance.m_viewRange = __state.Value.View;
                    __instance.m_hearRange = __state.Value.Hear;
                }
            }

            /// <summary>
            /// Pushback shield: resolute elites ignore knockback.
            /// </summary>
            [HarmonyPatch(typeof(Character), nameof(Character.ApplyPushback),
                new[] { typeof(Vector3), typeof(float) })]
            [HarmonyPrefix]
            static bool PushbackGate(Character __instance, bool __runOriginal = true)
            {
                // A false __runOriginal means an earlier prefix already cancelled the call, so
                // this one keeps it cancelled.
                if (!__runOriginal) return false;
                // With the add-on disabled or no valid network view, the game's pushback runs
                // unchanged.
                if (!Enabled || __instance == null || __instance.m_nview == null || !__instance.m_nview.IsValid())
                    return true;
                EliteRules.Elite elite = Of(__instance);
                // Returning false skips ApplyPushback, so a resolute elite is not moved by this
                // hit at all.
                return !elite.Is || !MutationRules.ResoluteBlocksKnockback(elite.MutationIds);
            }

            /// <summary>
            /// Root: zero movement speed for the rooted local player. Movement only,
            /// every action still works.
            /// </summary>
            [HarmonyPatch(typeof(SEMan), nameof(SEMan.ApplyStatusEffectSpeedMods))]
            [HarmonyPostfix]
            static void RootSpeed(SEMan __instance, ref float speed)
            {
                // The PendingDebuffs count is a cheap exit before IsRooted is asked, and here only
                // the local player's own status manager gets zero speed.
                if (!Enabled || __instance == null || PendingDebuffs.Count == 0) return;
                Player player = Player.m_localPlayer;
                if (player != null && player.GetSEMan() == __instance && IsRooted(player))
                    speed = 0f;
            }

            /// <summary>
            /// The jump path for root: a rooted character cannot jump.
            /// </summary>
            [HarmonyPatch(typeof(Character), nameof(Character.Jump))]
            [HarmonyPrefix]
            static bool RootJump(Character __instance, bool __runOriginal = true)
                => __runOriginal && (!Enabled || __instance == null || !IsRooted(__instance));

            /// <summary>
            /// Resolute elites above the health threshold shrug off stagger, and
            /// characters near a vigil do not stagger either.
            /// </summary>
            [HarmonyPatch(typeof(Character), nameof(Character.Stagger))]
            [HarmonyPrefix]
            static bool StaggerGate(Character __instance, bool __runOriginal = true)
            {
                if (!__runOriginal) return false;
                if (!Enabled || __instance == null || __instance.m_nview == null || !__instance.m_nview.IsValid())
                    return true;
                EliteRules.Elite elite = Of(__instance);
                // Health is read at the moment of the stagger, so whether ResoluteBlocksStagger
                // protects the elite follows the damage it has taken.
                if (elite.Is && MutationRules.ResoluteBlocksStagger(elite.MutationIds, __instance.GetHealth(), __instance.GetMaxHealth()))
                    return false;
                // The vigil check applies to any character, elite or not.
                if (NearVigil(__instance))
                    return false;
                return true;
            }

            /// <summary>Whiplash: a larger reach on this swing, restored in the postfix.</summary>
            [HarmonyPatch(typeof(Attack), nameof(Attack.DoMeleeAttack))]
            [HarmonyPrefix]
            static void WhiplashReachPrefix(Attack __instance, out float? __state)
            {
                // The original range is saved before any early exit, so the postfix restores it
                // even when no reach was added; a null instance yields a null state and nothing is
                // restored.
                __state = __instance == null ? null : __instance.m_attackRange;
                if (!Enabled || __instance == null || __instance.m_character == null) return;
                Humanoid attacker = __instance.m_character;
                // Players and creatures without a valid network view keep their normal reach.
                if (attacker.IsPlayer()
                    || attacker.m_nview == null
                    || !attacker.m_nview.IsValid()) return;
                EliteRules.Elite elite = Of(attacker);
                if (!elite.Is) return;
                float reach = MutationRules.WhiplashReach(elite.MutationIds);
                // For example, a range of 2 with a reach of 1.5 swings at 3.5 for this call only.
                if (reach > 0f) __instance.m_attackRange += reach;
            }

            /// <summary>
            /// Puts back the range WhiplashReachPrefix saved, so the added reach lasts for one
            /// DoMeleeAttack call.
            /// </summary>
            [HarmonyPatch(typeof(Attack), nameof(Attack.DoMeleeAttack))]
            [HarmonyPostfix]
            static void WhiplashReachPostfix(Attack __instance, float? __state)
            {
                if (__state.HasValue && __instance != null) __instance.m_attackRange = __state.Value;
            }

            /// <summary>
            /// Attack cadence: numbing aura on players, hostile slow, attack delay and
            /// frenzy all adjust the time since the last attack.
            /// </summary>
            [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.GetTimeSinceLastAttack))]
            [HarmonyPostfix]
            static void AttackClock(Humanoid __instance, ref float __result)
            {
                if (!Enabled || __instance == null || __instance.m_nview == null || !__instance.m_nview.IsValid())
                    return;

                // Players are slowed by the strongest numbing aura around them: a cut of 0.3
                // reports 70 percent of the real elapsed time, and the 0.99 cap keeps a positive
                // elapsed time above zero.
                if (__instance.IsPlayer())
                {
                    float cut = BestPlayerAura(__instance,
                        MutationRules.NumbingAttackSpeedCut, MutationRules.NumbingRadius);
                    if (cut > 0f) __result *= 1f - Mathf.Min(cut, 0.99f);
                    return;
                }

                // Non-players first pass through the hostile slow rules, which take the elapsed
                // time and the creature's hostile attack delay.
                __result = HostileSlowRules.AttackElapsed(__result, HostileAttackDelay(__instance));

                EliteRules.Elite elite = Of(__instance);

                // Attack delay: slows the windup, never the damage.
                if (elite.Is)
                {
                    // Dividing the elapsed time makes the attack ready later: with a factor of 2,
                    // four real seconds read as two. Factors at or below zero or close to 1 are
                    // skipped, which also avoids dividing by zero.
                    float factor = MutationRules.AttackDelayFactor(elite.MutationIds);
                    if (factor > 0f && !Mathf.Approximately(factor, 1f))
                        __result /= factor;

                    // M29 Frenzied: attacks come faster while the frenzy lasts.
                    CombatState combat = Combats.GetOrCreateValue(__instance);
                    // The frenzy window is the FrenziedUntil time that ScaleOutgoing sets, and
                    // GetOrCreateValue gives every elite asked here a combat state entry.
                    if (EffectOn("M29") && Time.time < combat.FrenziedUntil)
                        __result /= 1f + MutationRules.FrenziedSpeedBonus(elite.MutationIds);
                }
            }

            /// <summary>
            /// Feint hold: a pending elite feint keeps the attack from starting while
            /// the hold lasts.
            /// </summary>
            [HarmonyPatch(typeof(MonsterAI), nameof(MonsterAI.DoAttack))]
            [HarmonyPrefix]
            static bool FeintHoldPrefix(MonsterAI __instance, ref bool __result, bool __runOriginal = true)
            {
                if (!__runOriginal) return false;
                // Looks the attacker up without creating a state, so creatures that never feinted
                // gain no entry here.
                Humanoid attacker = __instance == null ? null : __instance.m_character as Humanoid;
                CombatState combat;
                if (attacker == null
                    || !Combats.TryGetValue(attacker, out combat)
                    || !FeintRules.Waiting(combat.FeintPending, combat.FeintHoldFrom)) return true;

                // Even with a waiting feint, FeintHolds decides whether the hold applies; if it
                // does not, the attack goes ahead.
                if (!FeintHolds(__instance, attacker, combat)) return true;

                // A held feint must not enter the swing path at all.
                __result = false;
                return false;
            }

            /// <summary>Attack delay: MonsterAI derives its attack timing from each weapon's
            /// m_lastAttackTime, so those are shifted for this update and restored in the
            /// postfix.</summary>
            [HarmonyPatch(typeof(MonsterAI), nameof(MonsterAI.UpdateAI))]
            [HarmonyPrefix]
            static void AttackDelayPrefix(MonsterAI __instance)
            {
                // The scratch list is shared with AttackDelayPostfix; clearing it first means the
                // postfix restores only items recorded during this call.
                AttackTimeScratch.Clear();
                if (__instance == null || __instance.m_character == null) return;

                Character c = __instance.m_character;
                if (c == null || c.m_nview == null || !c.m_nview.IsValid()
                    || c.m_nview.GetZDO() == null) return;

                EliteRules.Elite elite = Of(c);
                // The elite factor and the hostile delay multiply, so 1.5 and 1.2 give 1.8; a
                // combined factor at or below zero or near 1 leaves the weapons alone.
                float factor = MutationRules.AttackDelayFactor(elite.MutationIds) * HostileAttackDelay(c);
                if (factor <= 0f || Mathf.Approximately(factor, 1f)) return;

                Humanoid humanoid = c as Humanoid;
                Inventory inventory = humanoid != null ? humanoid.GetInventory() : null;
                if (inventory == null) return;

                foreach (ItemDrop.ItemData item in inventory.GetAllItems())
                {
                    if (item == null || item.m_shared == null) continue;
                    // Each item keeps its original and shifted times so the postfix can compare
                    // them with the time it finds after the update.
                    float shifted = HostileSlowRules.AttackLastTime(Time.time, item.m_lastAttackTime, factor);
                    AttackTimeScratch.Add(new ItemTime { Item = item, Time = item.m_lastAttackTime, Shifted = shifted });
                    item.m_lastAttackTime = shifted;
                }
            }

            /// <summary>
            /// Undoes AttackDelayPrefix item by item: AttackRestoreTime gets the item's current
            /// time, the shifted time and the original time, and the list is emptied afterwards.
            /// </summary>
            [HarmonyPatch(typeof(MonsterAI), nameof(MonsterAI.UpdateAI))]
            [HarmonyPostfix]
            static void AttackDelayPostfix()
            {
                // Surgical restore: never disturb a weapon swung while the original
                // MonsterAI.UpdateAI body ran.
                for (int i = 0; i < AttackTimeScratch.Count; i++)
                {
                    ItemTime entry = AttackTimeScratch[i];
                    entry.Item.m_lastAttackTime = HostileSlowRules.AttackRestoreTime(
                        entry.Item.m_lastAttackTime, entry.Shifted, entry.Time);
                }
                AttackTimeScratch.Clear();
            }

            /// <summary>
            /// Every incoming character hit: decides whether a mutation or tamed hit may
            /// land, then scales the attacker's and the victim's share.
            /// </summary>
            [HarmonyPatch(typeof(Character), nameof(Character.RPC_Damage))]
            [HarmonyPrefix]
            [HarmonyPriority(Priority.High)]
            static bool Damage(Character __instance, HitData hit, bool __runOriginal = true)
            {
                if (!__runOriginal) return false;
                if (__instance == null || __instance.m_nview == null
                    || !__instance.m_nview.IsValid()) return true;

                // hit may be null here; the null-conditional leaves attacker null, and every later
                // use of hit is guarded.
                Character attacker = hit?.GetAttacker();
                bool mutationHit = IsMutationHit(hit);
                bool tamedAttacker = attacker != null && TamedNow(attacker, SourceData(attacker), false);
                // AcceptHit gets each gate as a flag: add-on enabled, mutation hit, the TamedMutationHit
                // tool tier, an attacker id, a resolved attacker, and the taming checks. The ||
                // forms short-circuit, so MayAffect is only called for a tamed attacker and
                // TameMayHit only for a mutation hit with that tier. A false result skips the
                // game's damage entirely.
                if (!MutationTargetRules.AcceptHit(Enabled, mutationHit,
                        hit != null && hit.m_toolTier == TamedMutationHit, hit != null && hit.HaveAttacker(), attacker != null, tamedAttacker,
                        !tamedAttacker || MayAffect(attacker, __instance),
                        !mutationHit || hit.m_toolTier != TamedMutationHit || TameMayHit(__instance),
                        out bool damageSelf))
                    return false;
                // When AcceptHit reports damageSelf, the hit goes through without ScaleOutgoing or
                // ScaleIncoming.
                if (damageSelf)
                {
                    // The hit lands without an attacker identity.
                    hit.m_attacker = ZDOID.None;
                    return true;
                }

                // Attacker-side scaling runs before victim-side scaling, and both modify the same
                // HitData before the game applies it.
                ScaleOutgoing(hit, __instance);
                ScaleIncoming(__instance, hit);
                return true;
            }

            /// <summary>
            /// M94 Veiled Strike: striking makes a veiled elite seen (RevealVeiled). A
            /// prefix that never gates the hit, only the presentation state.
            /// </summary>
            [HarmonyPatch(typeof(Character), nameof(Character.Damage))]
            [HarmonyPrefix]
            static void VeiledStrike(Character __instance, HitData hit)
            {
                try
                {
                    // A hit with no attacker id cannot reveal anyone.
                    if (!Enabled || __instance == null || hit == null || hit.m_attacker == ZDOID.None) return;
                    Character attacker = hit.GetAttacker();
                    if (attacker == null) return;
                    bool tamed = Owned(attacker);
                    bool player = attacker.IsPlayer();
                    // Only non-player attackers that pass Owned contribute mutation ids; the rest
                    // pass an empty list, so the M94 flag is false for them.
                    string[] ids = tamed && !player ? Of(attacker).MutationIds : Array.Empty<string>();
                    // When a reveal applies, RevealVeiled receives the M94 value at index 1.
                    if (EliteRules.RevealsOnStrike(tamed, player, attacker == __instance,
                            IsMutationHit(hit), MutationRules.Has(ids, "M94")))
                        RevealVeiled(attacker, MutationRules.Value(ids, "M94", 1));
                }
                catch (Exception e) { MwLog.WarnOnce("elites.veiled", "Veiled reveal failed: " + e.Message); }
            }

            /// <summary>Every structural hit: piece mult / stonecutter.</summary>
            [HarmonyPatch(typeof(WearNTear), nameof(WearNTear.RPC_Damage))]
            [HarmonyPrefix]
            static void PieceDamage(HitData hit)
            {
                // Structural hits pass a null victim, so ScaleOutgoing skips the executioner,
                // bloodscent, duelist and every step that needs both sides, while the attacker's
                // timed and stacking mutations still count the hit.
                try
                {
                    ScaleOutgoing(hit, null);
                }
                catch (Exception e) { MwLog.WarnOnce("creatures-elite-piece-damage", "Creatures: elite damage scaling failed: " + e.GetType().Name); }
            }

            /// <summary>
            /// Destructible hits get the same attacker-side scaling with no victim and no exception
            /// handling.
            /// </summary>
            [HarmonyPatch(typeof(Destructible), nameof(Destructible.RPC_Damage))]
            [HarmonyPrefix]
            static void DestructibleDamage(HitData hit)
            {
                ScaleOutgoing(hit, null);
            }

            /// <summary>
            /// Scales a hit by its attacker: withering aura on players, ally bonuses,
            /// then the elite's level and every damage mutation it carries.
            /// </summary>
            static void ScaleOutgoing(HitData hit, Character victim)
            {
                // A set _reflecting flag, a disabled add-on or a null hit makes the method do
                // nothing.
                if (_reflecting || !Enabled || hit == null) return;
                Character attacker = hit.GetAttacker();

                // The withering cut goes straight onto the hit rather than into mult, so it holds
                // even when the code below returns early; a cut of 0.25 leaves 75 percent of the
                // damage.
                if (attacker != null && attacker.IsPlayer())
                {
                    float cut = BestPlayerAura(attacker,
                        MutationRules.WitheringDamageCut, MutationRules.WitheringRadius);
                    if (cut > 0f) hit.m_damage.Modify(1f - Mathf.Min(cut, 0.99f));
                }

                // Without an attacker id or a ZDOMan there is nothing further to scale.
                if (hit.m_attacker == ZDOID.None || ZDOMan.instance == null) return;
                ZDO zdo = ZDOMan.instance.GetZDO(hit.m_attacker);
                if (zdo == null) return;
                EliteRules.Elite elite = Effective(zdo);
                // A tamed attacker that MayAffect rejects for this victim gets no ally or elite
                // bonus.
                if (attacker != null && victim != null && attacker.IsTamed() && !MayAffect(attacker, victim)) return;

                // The rally bonus near the attacker and the M69 state, active according to the
                // time stored under DeathRattleKey and the current network time, combine into one
                // ally multiplier.
                float allyMult = AllyOutgoingRules.Multiplier(
                    attacker == null ? 0f : RallyBonusNear(attacker),
                    EffectOn("M69") && AllyOutgoingRules.Active(zdo.GetLong(DeathRattleKey, 0L),
                        ZNet.instance == null ? 0d : ZNet.instance.GetTimeSeconds()));
                if (allyMult != 1f)
                    MwLog.Debug("ally bonus: x" + allyMult.ToString("0.###") + " on a hit by "
                        + (attacker == null ? "?" : attacker.name));

                // Ordinary creatures stop here with only the ally multiplier, if any.
                if (!elite.Is)
                {
                    if (allyMult != 1f) hit.m_damage.Modify(allyMult);
                    return;
                }

                string[] ids = elite.MutationIds;
                // Elite factors multiply into mult, so a level factor of 1.3, a mutation factor of
                // 1.1 and an ally factor of 1.2 give about 1.72, applied once at the end.
                float mult = EliteRules.DamageMultiplier(elite.Level, DamageStep)
                    * MutationRules.OutgoingDamageMultiplier(ids) * allyMult;
                // The saved meal bonus is flat damage turned into a factor: a meal of 12 on a 40
                // damage hit multiplies by 1.3, which adds 12 before the other factors scale it.
                // The total > 0 check avoids dividing by zero.
                float meal = EliteMutationRules.SavedMealBonus(zdo.GetFloat(DevourDamageKey, 0f), DevouringMeals(zdo, elite), EliteMutationRules.DevourMaxDamagePerMeal);
                float total = hit.m_damage.GetTotalDamage();
                if (meal > 0f && total > 0f) mult *= 1f + meal / total;

                // These mutations need both sides of the hit, so structural hits skip them.
                if (attacker != null && victim != null)
                {
                    if (MutationRules.Has(ids, "M66"))
                    {
                        // M66 counts living allies within 10 units (squared 100) and adds 10
                        // percent for each, capped at 40 percent: three allies give 1.3, five
                        // still give 1.4.
                        int allies = 0;
                        foreach (Character other in Character.GetAllCharacters())
                        {
                            if (other == null || other == attacker || other.IsDead() || !AllyOf(attacker, other)) continue;
                            if ((other.transform.position - attacker.transform.position).sqrMagnitude <= 100f) allies++;
                        }
                        mult *= 1f + Mathf.Min(0.4f, allies * 0.1f);
                    }
                    if (MutationRules.Has(ids, "M84") && EnvMan.instance != null && EnvMan.IsWet())
                        mult *= 1.2f;
                    if (MutationRules.Has(ids, "M85") && EnvMan.instance != null && !EnvMan.IsDay())
                        mult *= 0.9f;
                    // M86 depends on daylight: by day the index 1 value is a penalty, by night the
                    // index 0 value is a bonus.
                    if (MutationRules.Has(ids, "M86") && EnvMan.instance != null)
                        mult *= EnvMan.IsDay()
                            ? 1f - MutationRules.Value(ids, "M86", 1)
                            : 1f + MutationRules.Value(ids, "M86", 0);
                    if (MutationRules.Has(ids, "M87"))
                        mult *= 1f + MutationRules.Value(ids, "M87", 0);
                    if (MutationRules.Has(ids, "M99"))
                    {
                        // M99 compares the attacker's position with the spawn position
                        // EnsureSpawnPos keeps in its combat state; the index 0 value is a bonus
                        // inside the index 1 radius and a penalty outside it, so 0.2 gives 1.2
                        // near home and 0.8 away.
                        CombatState home = Combats.GetOrCreateValue(attacker);
                        EnsureSpawnPos(attacker, home);
                        float radius = MutationRules.Value(ids, "M99", 1);
                        bool nearHome = (attacker.transform.position - home.SpawnPos).sqrMagnitude <= radius * radius;
                        mult *= nearHome
                            ? 1f + MutationRules.Value(ids, "M99", 0)
                            : 1f - MutationRules.Value(ids, "M99", 0);
                    }
                    // M92 adds the index 1 value when the victim has the wet status effect.
                    if (MutationRules.Has(ids, "M92") && victim.GetSEMan() != null
                        && victim.GetSEMan().HaveStatusEffect(SEMan.s_statusEffectWet))
                        mult *= 1f + MutationRules.Value(ids, "M92", 1);
                    if (MutationRules.Has(ids, "M94"))
                        RevealVeiled(attacker, MutationRules.Value(ids, "M94", 1));
                    // M100 rolls against the index 0 chance and queues an echo that fires after
                    // the index 1 delay; its damage is the index 2 fraction of the hit's total
                    // before mult is applied.
                    if (MutationRules.Has(ids, "M100") && UnityEngine.Random.value < MutationRules.Value(ids, "M100", 0))
                    {
                        PendingEchoes.Add(new EchoState
                        {
                            Target = victim,
                            Source = attacker,
                            SourceZdo = SourceIdentity(attacker),
                            SourceTamed = attacker.IsTamed(),
                            FireAt = Time.time + MutationRules.Value(ids, "M100", 1),
                            Damage = hit.GetTotalDamage() * MutationRules.Value(ids, "M100", 2)
                        });
                    }
                }

                // M25 lowers the factor by the whiplash damage reduction.
                if (MutationRules.Has(ids, "M25"))
                    mult *= 1f - MutationRules.WhiplashDamageReduction(ids);
                // The executioner factor takes the victim's current and maximum health.
                if (victim != null)
                    mult *= MutationRules.ExecutionerMultiplier(victim.GetHealth(), victim.GetMaxHealth(), ids);
                if (victim != null && MutationRules.Has(ids, "M26") && IsBleeding(victim))
                    mult *= 1f + MutationRules.BloodscentBonus(ids);

                if (attacker != null)
                {
                    // Combats keeps this state between hits, and this block also runs for
                    // structural hits.
                    CombatState combat = Combats.GetOrCreateValue(attacker);
                    float now = Time.time;
                    // M19 pays when OpeningPays accepts the stored opening flag and the time since
                    // the last strike; the stored value is divided by 1000 to match the seconds
                    // from ZNet.
                    if (MutationRules.Has(ids, "M19")
                        && StrikeCountRules.OpeningPays(zdo.GetBool(OpeningKey, false),
                            ZNet.instance == null ? 0d : ZNet.instance.GetTimeSeconds(),
                            zdo.GetLong(StrikeLastKey, 0L) / 1000d,
                            MutationRules.OpeningStrikeResetSeconds(ids)))
                        mult *= 1f + MutationRules.OpeningStrikeBonus(ids);
                    if (MutationRules.Has(ids, "M22"))
                    {
                        // A gap longer than the reset time clears the stacks, and the bonus uses
                        // the count before this hit is added: with 0.1 per hit and a cap of 3,
                        // successive hits give 1.0, 1.1, 1.2, 1.3, 1.3.
                        if (now - combat.RampantLastHit > MutationRules.RampantResetSeconds(ids))
                            combat.RampantStacks = 0;
                        mult *= 1f + Mathf.Min(combat.RampantStacks, MutationRules.RampantMaxStacks(ids)) * MutationRules.RampantPerHit(ids);
                        combat.RampantStacks = (int)Mathf.Min(combat.RampantStacks + 1f, MutationRules.RampantMaxStacks(ids));
                        combat.RampantLastHit = now;
                    }
                    if (MutationRules.Has(ids, "M23") && now < combat.SpitefulUntil)
                        mult *= 1f + MutationRules.SpitefulBonus(ids);
                    // M20 multiplies by hits times fraction, so 3 hits at 0.4 give 1.2.
                    if (MutationRules.Has(ids, "M20") && StrikeCountRules.FlurryPays(zdo.GetInt(FlurryKey, 0)))
                        mult *= MutationRules.FlurryHits(ids) * MutationRules.FlurryFraction(ids);
                    // During the stampede window M7 raises push force to at least 40 times the
                    // knockback value, never lowering a stronger push.
                    if (MutationRules.Has(ids, "M7") && now < combat.StampedeUntil)
                        hit.m_pushForce = Mathf.Max(hit.m_pushForce, 40f * MutationRules.StampedeKnockback(ids));
                    if (MutationRules.Has(ids, "M30") && victim != null)
                    {
                        // M30 compares the attacker's current target with the victim: the target
                        // takes the bonus, anyone else the penalty.
                        Character target = TargetOf(attacker);
                        if (target != null && target == victim)
                            mult *= 1f + MutationRules.DuelistTargetBonus(ids);
                        else
                            mult *= 1f - MutationRules.DuelistOtherPenalty(ids);
                    }
                    // Marking the state as struck pays the first-strike bonus once per combat
                    // state.
                    if (MutationRules.Has(ids, "M32") && !combat.AmbushStruck)
                    {
                        combat.AmbushStruck = true;
                        mult *= 1f + MutationRules.AmbushFirstStrikeBonus(ids);
                    }
                    if (MutationRules.Has(ids, "M29"))
                    {
                        // M29 sums hit damage within the frenzy window, and a gap longer than the
                        // window resets the sum; reaching the threshold while not frenzied starts
                        // a frenzy that AttackClock reads. The gap check needs the previous hit's
                        // time, which is why LastHitTime is updated after it.
                        if (now - combat.LastHitTime > MutationRules.FrenziedSeconds(ids))
                            combat.FrenzyDamage = 0f;
                        combat.FrenzyDamage += hit.GetTotalDamage();
                        if (now >= combat.FrenziedUntil && combat.FrenzyDamage >= MutationRules.FrenziedDamageThreshold(ids))
                        {
                            combat.FrenziedUntil = now + MutationRules.FrenziedSeconds(ids);
                            combat.FrenzyDamage = 0f;
                        }
                    }
                    combat.LastHitTime = now;
                }

                // One Modify call scales every damage type by the combined factor.
                hit.m_damage.Modify(mult);
            }
        }
    }
}
