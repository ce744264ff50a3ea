/*
 * Adjusts hits in both directions for elite creatures and applies the side effects their mutations
 * carry. ScaleIncoming passes one hit through a fixed order of multipliers and then puts a floor
 * under the result. Three patches on Character.RPC_Damage apply thorns and contact effects after
 * the game handles a hit, or apply afflictions before it does, while other patches change armour
 * and blocked blows. The static _reflecting flag is set around each hit these methods deal
 * themselves, so those hits are not scaled or reflected again. BlockHeld, set in Blocked, is read
 * by OnHitDebuffs.
 */
using System;
using HarmonyLib;
using CyriBex.Core;
using UnityEngine;

namespace CyriBex.Creatures
{
    public static partial class Elites
    {
        private static partial class Patches
        {
            private static void ScaleIncoming(Character victim, HitData hit)
            {
                // The _reflecting check keeps the warding hits dealt further down from being
                // scaled again when they come back through here.
                if (_reflecting || !Enabled || hit == null || victim == null) return;
                // Only the instance that owns the victim goes on, so the session timers and
                // counters below change once per hit and not on every client.
                if (victim.m_nview == null || !victim.m_nview.IsValid() || !victim.m_nview.IsOwner()) return;
                float sunder = ActiveSunder(victim);
                // Sunder raises the damage, for example 0.2 gives ×1.2.
                if (sunder > 0f) hit.m_damage.Modify(1f + sunder);
                if (!victim.IsPlayer())
                {
                    float wardingHum = BestAllyAura(victim, MutationRules.WardingHumDamageReduction,
                        MutationRules.WardingHumRadius);
                    // The cap of 0.99 means an aura never cancels a hit outright. For example, an
                    // aura of 0.3 gives ×0.7.
                    if (wardingHum > 0f) hit.m_damage.Modify(1f - Mathf.Min(wardingHum, 0.99f));
                }
                // Rallying: an ally of the victim within reach takes a share of the blow on itself.
                if (!_reflecting && !victim.IsPlayer())
                {
                    // The loop stops at the first ally that qualifies, so at most one ally shares
                    // a given blow.
                    foreach (Character other in Character.GetAllCharacters())
                    {
                        if (!Owned(other) || other == victim) continue;
                        if (!AllyOf(other, victim)) continue;
                        if (!MutationRules.Has(Of(other).MutationIds, "M67")) continue;
                        if (Vector3.Distance(other.transform.position,
                                victim.transform.position) > 6f) continue;

                        // The share is a quarter of the hit, capped at 100. A 300 hit gives a
                        // share of 75 and a modifier of 0.75, so the victim keeps 225. An 800 hit
                        // gives a share of 100 and a modifier of 0.875, so the victim keeps 700.
                        float share = Mathf.Min(100f, hit.GetTotalDamage() * 0.25f);
                        float total = hit.GetTotalDamage();
                        if (total > 0f) hit.m_damage.Modify((total - share) / total);
                        HurtCharacter(other, share, DotKind.Bleed, null, false, false);
                        break;
                    }
                }

                EliteRules.Elite victimElite = Of(victim);
                // Everything from here down applies only to elite victims.
                if (!victimElite.Is) return;
                string[] ids = victimElite.MutationIds;

                // The session entry per victim holds the cooldowns, counters and windows that
                // persist between hits.
                var combat = Combats.GetOrCreateValue(victim);
                float defenseBefore = 0f;
                // defenseBefore stays 0 unless the defence step runs and the hit does some damage.
                // In that case the floor at the end is skipped.
                if (EliteRules.DefenseApplies(true, StandingDown, victim.IsTamed(), victim.IsBoss()))
                {
                    defenseBefore = hit.GetTotalDamage();
                    if (defenseBefore > 0f)
                        hit.m_damage.Modify(
                            EliteRules.DefenseKept(victimElite.Level, DefenseFraction()));
                }
                if (MutationRules.Has(ids, "M87"))
                {
                    // Fire is zeroed and a burning status riding on the hit is dropped.
                    hit.m_damage.m_fire = 0f;
                    if (hit.m_statusEffectHash == SEMan.s_statusEffectBurning)
                        hit.m_statusEffectHash = 0;
                }
                if (MutationRules.Has(ids, "M88"))
                {
                    hit.m_damage.m_frost = 0f;
                    // Fire is raised only after M87 has zeroed it, so with both mutations fire
                    // stays 0. A value of 0.5 gives fire ×1.5.
                    hit.m_damage.m_fire *= 1f + MutationRules.Value(ids, "M88", 0);
                    if (hit.m_statusEffectHash == SEMan.s_statusEffectFrost)
                        hit.m_statusEffectHash = 0;
                }
                // Bloodied: below the health share the wearer takes harder blows.
                if (MutationRules.Has(ids, "M98"))
                {
                    float maxHp = victim.GetMaxHealth();
                    // Index 0 is the health share and index 2 is the extra damage. With 0.3 and
                    // 0.5, a victim at 25% health takes ×1.5.
                    if (maxHp > 0f && victim.GetHealth() / maxHp <=
                        MutationRules.Value(ids, "M98", 0))
                        hit.m_damage.Modify(1f + MutationRules.Value(ids, "M98", 2));
                }
                // While ReviveAt lies ahead, the hit is zeroed and the method returns at once. No
                // later step runs, including shield drain, adaptive stacking and the defence
                // floor.
                if (MutationRules.Has(ids, "M77") && Time.time < combat.ReviveAt)
                {
                    hit.m_damage.Modify(0f);
                    return;
                }
                // Reflex: when off cooldown, a melee blow is shrugged off entirely. Ranged hits are not.
                if (MutationRules.Has(ids, "M56") && !hit.m_ranged &&
                    Time.time >= combat.ReflexNext)
                {
                    // Unlike M77, this path does not return. Later steps still run on the zeroed
                    // hit, and the floor at the end leaves 0 damage at 0.
                    combat.ReflexNext = Time.time + MutationRules.ReflexCooldownSeconds(ids);
                    hit.m_damage.Modify(0f);
                }
                // Plated: blunt, slash and pierce are cut to what the plating lets through.
                if (MutationRules.Has(ids, "M126"))
                {
                    // Only the three physical types are passed to PlatedKept along with health. A
                    // keep of 1 or more leaves the hit unchanged.
                    float total = hit.m_damage.m_blunt + hit.m_damage.m_slash + hit.m_damage.m_pierce;
                    float keep = MutationRules.PlatedKept(ids, total, victim.GetHealth(),
                        victim.GetMaxHealth());
                    if (keep < 1f)
                    {
                        hit.m_damage.m_blunt *= keep;
                        hit.m_damage.m_slash *= keep;
                        hit.m_damage.m_pierce *= keep;
                    }
                }
                if (MutationRules.Has(ids, "M49") && hit.m_backstabBonus > 1f)
                {
                    float reduction = MutationRules.WaryBackstabReduction(ids);
                    // Only the bonus above 1 is reduced. A backstab of 3 with a reduction of 0.5
                    // becomes 1 + 2 × 0.5 = 2.
                    hit.m_backstabBonus = 1f + (hit.m_backstabBonus - 1f) * (1f - reduction);
                }
                if (MutationRules.ResoluteBlocksKnockback(ids))
                    hit.m_pushForce = 0f;
                // Resolute may shrug off the stagger too. A heavy enough blow on a Hushed or Silenced
                // wearer carries that effect to those nearby.
                if (MutationRules.ResoluteBlocksStagger(ids, victim.GetHealth(), victim.GetMaxHealth()))
                    hit.m_staggerMultiplier = 0f;
                // The same check runs for both mutations, and the two share the one ScreechNext
                // cooldown. Once one fires, it starts the 10 second wait for both.
                foreach (string warded in new[] { "M121", "M122" })
                {
                    if (!MutationRules.Has(ids, warded)) continue;
                    if (!MutationRules.ScreechTriggered(hit.GetTotalDamage(), victim.GetMaxHealth(),
                        MutationRules.ScreechThreshold(ids, warded), Time.time,
                        combat.ScreechNext)) continue;
                    // The victim's host wards the listeners, like any other effect its wearer's
                    // blows carry. Anywhere else, the blow just lands.
                    if (victim.m_nview == null || !victim.m_nview.IsValid() || !victim.m_nview.IsOwner()) continue;
                    combat.ScreechNext = Time.time + MutationRules.ScreechCooldownSeconds;
                    float radius = MutationRules.ScreechRadius(ids, warded);
                    foreach (Character listener in Character.GetAllCharacters())
                    {
                        // An untamed wearer reaches only players, while a tamed one reaches any
                        // listener that MayAffect allows.
                        if (listener == null || (!victim.IsTamed() && !listener.IsPlayer())) continue;
                        if (!MayAffect(victim, listener) || listener == null || listener.IsDead()) continue;
                        Vector3 toListener = listener.transform.position - victim.transform.position;
                        // Squared distances are compared here, so a radius of 5 tests against 25.
                        if (toListener.sqrMagnitude > radius * radius) continue;

                        var warding = new HitData();
                        // The token 0.1 blunt lets the hit register while doing almost no damage.
                        // The listener's effect comes from the status hash set below.
                        warding.m_damage.m_blunt = 0.1f;
                        warding.m_point = listener.GetCenterPoint();
                        warding.m_hitType = HitData.HitType.EnemyHit;
                        StampMutationHit(warding, victim, false, false);
                        warding.m_statusEffectHash = (warded == "M121"
                            ? "MW_Hushed" : "MW_Silenced").GetStableHashCode();
                        // The flag is cleared in finally, so a throw inside Damage cannot leave
                        // later hits treated as reflected.
                        _reflecting = true;
                        try { listener.Damage(warding); }
                        finally { _reflecting = false; }
                    }
                }
                if (MutationRules.Has(ids, "M53"))
                    hit.m_staggerMultiplier *= 1f - MutationRules.UnyieldingDurationReduction(ids);
                if (MutationRules.Has(ids, "M51") &&
                    combat.DugInStill >= MutationRules.DugInStillSeconds(ids))
                    hit.m_damage.Modify(1f - MutationRules.DugInDamageReduction(ids));
                if (MutationRules.Has(ids, "M55") && Time.time < combat.GrievingUntil)
                    hit.m_damage.Modify(1f - MutationRules.GrievingDamageReduction(ids));
                if (MutationRules.Has(ids, "M52") && combat.AdaptiveResist > 0f &&
                    hit.m_damage.GetMajorityDamageType() == combat.AdaptiveType)
                    hit.m_damage.Modify(1f - combat.AdaptiveResist);
                if (MutationRules.Has(ids, "M47"))
                {
                    float maxHp = victim.GetMaxHealth();
                    // LastStandUsed is not cleared anywhere in this method, so the window opens
                    // once per session.
                    if (!combat.LastStandUsed && maxHp > 0f &&
                        victim.GetHealth() / maxHp <= MutationRules.LastStandThreshold(ids))
                    {
                        combat.LastStandUsed = true;
                        combat.LastStandUntil = Time.time + MutationRules.LastStandSeconds(ids);
                    }
                    if (Time.time < combat.LastStandUntil)
                    {
                        float floor = MutationRules.LastStandFloor(ids);
                        float healthBefore = victim.GetHealth();
                        float damageBefore = hit.GetTotalDamage();
                        // The damage is capped to leave the floor. At 50 health with a floor of 1,
                        // 49 damage is allowed, and an 80 hit is scaled by 49/80. Later steps,
                        // such as the M43 blunt change or the incoming multiplier, still act on
                        // the result.
                        float allowed = Mathf.Max(0f, healthBefore - floor);
                        if (damageBefore > allowed && damageBefore > 0f)
                            hit.m_damage.Modify(allowed / damageBefore);
                    }
                }
                // Only ranged hits can be deflected, and the roll is against DeflectingChance each
                // hit.
                if (MutationRules.Has(ids, "M45") && hit.m_ranged &&
                    UnityEngine.Random.value < MutationRules.DeflectingChance(ids))
                    hit.m_damage.Modify(0f);
                // Shadowstep: a heavy enough blow sends the wearer away from the striker.
                if (MutationRules.Has(ids, "M38") &&
                    (!victim.IsTamed() || MayAffect(victim, hit.GetAttacker())) &&
                    Time.time >= combat.ShadowstepNext &&
                    hit.GetTotalDamage() >= victim.GetMaxHealth() *
                        MutationRules.ShadowstepHealthThreshold(ids))
                {
                    Character striker = hit.GetAttacker();
                    Vector3 away = striker != null
                                       ? victim.transform.position - striker.transform.position
                                       : victim.transform.forward;
                    away.y = 0f;
                    // If the striker stands on the wearer, the vector is near zero and Normalize
                    // would give nothing useful, so forward is used.
                    if (away.sqrMagnitude < 0.0001f) away = victim.transform.forward;
                    away.Normalize();
                    bool moved = MoveBody(victim,
                        victim.transform.position + away * MutationRules.ShadowstepDistance(ids),
                        MovementContext.Shadowstep, out _);
                    // The next allowed time is passed through NextAfter along with whether
                    // MoveBody succeeded and the previous value.
                    combat.ShadowstepNext = MutationMoveRules.NextAfter(moved, Time.time,
                        MutationRules.ShadowstepCooldownSeconds(ids), combat.ShadowstepNext);
                }
                if (MutationRules.Has(ids, "M40"))
                {
                    if (Time.time < combat.TumblerInvulnUntil)
                        hit.m_damage.Modify(0f);
                    else
                    {
                        // Hits more than 4 seconds apart reset the count. With a TumblerHits of 3,
                        // the third hit inside that span triggers the tumble.
                        if (Time.time - combat.TumblerLastHit > 4f)
                            combat.TumblerHits = 0;
                        combat.TumblerHits++;
                        combat.TumblerLastHit = Time.time;
                        if (combat.TumblerHits >= (int)MutationRules.TumblerHits(ids) &&
                            Time.time >= combat.TumblerNext)
                        {
                            // The body tries 2 units to the right first, then to the left. If both
                            // moves fail, the count is not reset, so the next hit tries again.
                            Vector3 side = victim.transform.right * 2f;
                            // Tumbling to either hand; only a tumble that stands up counts.
                            if (MoveBody(victim, victim.transform.position + side, MovementContext.ShadowstepPlayer, out _) ||
                                MoveBody(victim, victim.transform.position - side, MovementContext.ShadowstepPlayer, out _))
                            {
                                combat.TumblerNext = Time.time + MutationRules.TumblerCooldownSeconds(ids);
                                combat.TumblerHits = 0;
                                combat.TumblerInvulnUntil = Time.time + MutationRules.TumblerInvulnSeconds(ids);
                            }
                        }
                    }
                }
                if (MutationRules.Has(ids, "M44"))
                {
                    float before = hit.GetTotalDamage();
                    if (before > 0f)
                    {
                        // A flat amount is taken off the hit, leaving at least 1. A 10 hit with a
                        // reduction of 4 keeps 6. A 3 hit keeps 1, which means ×1/3.
                        float floor = Mathf.Max(1f, before - MutationRules.GristleFlatReduction(ids));
                        hit.m_damage.Modify(floor / before);
                    }
                }
                if (MutationRules.Has(ids, "M43"))
                {
                    // The struct starts zeroed, so only slash, pierce and blunt carry values:
                    // negative cuts for slash and pierce, and a positive change for blunt.
                    var stoneskin = default(HitData.DamageTypes);
                    float cut = MutationRules.StoneskinSlashPierceReduction(ids);
                    stoneskin.m_slash = -cut;
                    stoneskin.m_pierce = -cut;
                    stoneskin.m_blunt = MutationRules.StoneskinBluntIncrease(ids);
                    hit.m_damage.Modify(stoneskin);
                }
                // Only ranged hits start or extend the SpitefulUntil window.
                if (hit.m_ranged && MutationRules.Has(ids, "M23"))
                    Combats.GetOrCreateValue(victim).SpitefulUntil =
                        Time.time + MutationRules.SpitefulSeconds(ids);
                float incomingMultiplier = MutationRules.IncomingDamageMultiplier(ids);
                // A multiplier of exactly 1 is skipped.
                if (incomingMultiplier != 1f) hit.m_damage.Modify(incomingMultiplier);
                float bulwarkReduction = MutationRules.BulwarkFrontReduction(ids);
                if (bulwarkReduction > 0f)
                {
                    Character frontStriker = hit.GetAttacker();
                    if (frontStriker != null)
                    {
                        Vector3 toAttacker = frontStriker.transform.position - victim.transform.position;
                        // Height is flattened out, so the arc test looks at the horizontal plane
                        // only.
                        toAttacker.y = 0f;
                        if (toAttacker.sqrMagnitude > 0.0001f)
                        {
                            float angle = Vector3.Angle(victim.transform.forward, toAttacker);
                            // The arc is split in half around forward. An arc of 120 counts
                            // attackers within 60° either side.
                            if (angle <= MutationRules.BulwarkArcDegrees(ids) * 0.5f)
                                hit.m_damage.Modify(1f - bulwarkReduction);
                        }
                    }
                }
                // EnsureShield is called before the Shields lookup so the entry exists or is
                // refreshed for this victim.
                EnsureShield(victim, victimElite);
                if (MutationRules.ShieldFraction(ids) > 0f &&
                    Shields.TryGetValue(victim, out var shield) && shield.Remaining > 0f)
                {
                    float total = hit.GetTotalDamage();
                    if (total > 0f)
                    {
                        // The shield soaks up to its remaining amount. With 30 left and a 50 hit,
                        // it drops to 0 and the hit is scaled by 0.4, leaving 20.
                        float absorbed = Mathf.Min(shield.Remaining, total);
                        shield.Remaining -= absorbed;
                        shield.LastHit = Time.time;
                        if (total > 0.0001f)
                            hit.m_damage.Modify(Mathf.Max(0f, 1f - absorbed / total));
                    }
                }
                if (MutationRules.Has(ids, "M52"))
                {
                    HitData.DamageType type = hit.m_damage.GetMajorityDamageType();
                    // The same majority type stacks up to AdaptiveMax. A new type restarts at one
                    // step. With a step of 0.1 and a max of 0.4, four same-type hits reach 0.4.
                    if (type == combat.AdaptiveType)
                        combat.AdaptiveResist = Mathf.Min(MutationRules.AdaptiveMax(ids),
                            combat.AdaptiveResist + MutationRules.AdaptivePerHit(ids));
                    else
                    {
                        combat.AdaptiveType = type;
                        combat.AdaptiveResist = MutationRules.AdaptivePerHit(ids);
                    }
                }
                if (defenseBefore > 0f)
                {
                    float after = hit.GetTotalDamage();
                    // After every reduction, a hit keeps at least a tenth of its pre-defence
                    // damage. From 200, the floor is 20, and a hit cut to 5 is scaled by 4. A hit
                    // already at 0 stays 0.
                    float floor = defenseBefore * EliteRules.DamageTakenFloor;
                    if (after > 0f && after < floor) hit.m_damage.Modify(floor / after);
                }
            }

            /// <summary>
            /// Runs after the game has handled the damage, and only on the victim's owner, for
            /// melee hits on an elite.
            /// </summary>
            [HarmonyPatch(typeof(Character), nameof(Character.RPC_Damage))]
            [HarmonyPostfix]
            private static void Thorned(Character __instance, HitData hit)
            {
                // Reflected and mutation hits are excluded so thorns and charges never bounce back
                // and forth between two elites.
                if (_reflecting || IsMutationHit(hit) || !Enabled || hit == null || hit.m_ranged) return;
                if (__instance == null || __instance.m_nview == null || !__instance.m_nview.IsValid()) return;
                // Run where the wearer lives: the host reflects the thorns, and they run once.
                if (!__instance.m_nview.IsOwner()) return;
                EliteRules.Elite victimElite = Of(__instance);
                if (!victimElite.Is) return;
                Character attacker = hit.GetAttacker();
                if (attacker == null || attacker.m_nview == null || !attacker.m_nview.IsValid()) return;
                // MayAffect decides whether this wearer may harm this attacker at all. When it
                // refuses, no charge, poison or thorns follow.
                if (!MayAffect(__instance, attacker)) return;
                string[] ids = victimElite.MutationIds;
                if (MutationRules.Has(ids, "M89"))
                {
                    var charge = new HitData();
                    // The charge is pure lightning at Value index 0 and does not scale with the
                    // blow.
                    charge.m_damage.m_lightning = MutationRules.Value(ids, "M89", 0);
                    charge.m_point = attacker.GetCenterPoint();
                    charge.m_hitType = HitData.HitType.EnemyHit;
                    charge.SetAttacker(__instance);
                    StampMutationHit(charge, __instance, false, false);
                    _reflecting = true;
                    try { attacker.Damage(charge); }
                    finally { _reflecting = false; }
                }
                // Poisonous: a melee blow on the wearer may poison the attacker.
                if (MutationRules.Has(ids, "M90") &&
                    UnityEngine.Random.value < MutationRules.Value(ids, "M90", 0))
                    AddDot(attacker, MutationRules.Value(ids, "M90", 1),
                        MutationRules.Value(ids, "M90", 2), DotKind.Poison,
                        "M90", __instance);
                float fraction = MutationRules.ThornedReflectFraction(ids);
                if (fraction <= 0f) return;
                // The reflection is a share of the hit, capped. With a share of 0.2 and a cap of
                // 15, a 100 hit reflects 15 and a 50 hit reflects 10.
                float damage = Mathf.Min(MutationRules.ThornedReflectCap(ids), hit.GetTotalDamage() * fraction);
                if (damage <= 0f) return;

                var reflect = new HitData();
                reflect.m_damage.m_damage = damage;
                reflect.m_point = attacker.GetCenterPoint();
                // The direction runs from the wearer to the attacker and carries the
                // ThornedKnockback push force.
                reflect.m_dir = (attacker.transform.position - __instance.transform.position).normalized;
                reflect.m_hitType = HitData.HitType.EnemyHit;
                reflect.m_pushForce = MutationRules.ThornedKnockback(ids);
                reflect.SetAttacker(__instance);
                StampMutationHit(reflect, __instance, false, false);
                _reflecting = true;
                try { attacker.Damage(reflect); }
                finally { _reflecting = false; }
            }

            // The afflictions travel with the hit itself, from an elite attacker to its victim.
            [HarmonyPatch(typeof(Character), nameof(Character.RPC_Damage))]
            [HarmonyPrefix]
            private static void OnHitAfflictions(Character __instance, HitData hit)
            {
                // Runs before the game handles the hit, so whatever Afflictions.OnHit sets on the
                // hit is in place when the game processes it.
                if (_reflecting || IsMutationHit(hit) || !Enabled || !Owned(__instance) || hit == null) return;
                Character attacker = hit.GetAttacker();
                // MayAffect is checked with the attacker first here, the reverse of Thorned.
                if (attacker == null || !MayAffect(attacker, __instance)) return;
                EliteRules.Elite elite = Of(attacker);
                if (!elite.Is) return;
                string[] ids = elite.MutationIds;
                if (MutationRules.Has(ids, "M121"))
                    Afflictions.OnHit(hit, AfflictionKind.Hushed,
                        MutationRules.Value(ids, "M121", 0), attacker);
                if (MutationRules.Has(ids, "M122"))
                    Afflictions.OnHit(hit, AfflictionKind.Silenced,
                        MutationRules.Value(ids, "M122", 0), attacker);
                if (MutationRules.Has(ids, "M123"))
                    Afflictions.OnHit(hit, AfflictionKind.Overthrow,
                        MutationRules.Value(ids, "M123", 0), attacker);
            }

            [HarmonyPatch(typeof(Character), nameof(Character.RPC_Damage))]
            [HarmonyPostfix]
            private static void OnHitDebuffs(Character __instance, HitData hit)
            {
                // Unlike the patches above, most early exits here are logged through SkipNote with
                // their reason.
                if (_reflecting || IsMutationHit(hit) || __instance == null || hit == null) return;
                if (!Enabled)
                {
                    SkipNote(__instance, hit, "module off");
                    return;
                }
                // The victim's host applies the effects (any melee connect is owner-side).
                if (__instance.m_nview == null || !__instance.m_nview.IsValid() || !__instance.m_nview.IsOwner())
                {
                    SkipNote(__instance, hit, "victim not owned here");
                    return;
                }
                if (__instance.IsDead())
                {
                    SkipNote(__instance, hit, "victim dead");
                    return;
                }
                Character attacker = hit.GetAttacker();
                if (attacker == null)
                {
                    // A missing attacker is logged only when the victim is a player.
                    if (__instance.IsPlayer())
                        MwLog.Debug("elite contact: skipped, attacker not found for " + __instance.name);
                    return;
                }
                EliteRules.Elite attackerElite = Of(attacker);
                if (!attackerElite.Is)
                {
                    SkipNote(__instance, hit, "attacker is not an elite here");
                    return;
                }
                if (!MayAffect(attacker, __instance))
                {
                    MwLog.Debug("elite contact: skipped, " + attacker.name + " may not affect " +
                                __instance.name);
                    return;
                }

                string[] ids = attackerElite.MutationIds;
                // Whether the blow counts as a landed melee contact comes from HitAccepted and
                // BlockHeld together. BlockHeld is set in Blocked below.
                bool landedMeleeContact = HitAcceptanceRules.ContactDebuff(HitAccepted, BlockHeld);
                if (landedMeleeContact && AcceptedHitMutationRules.HasEffect(ids))
                    SendAcceptedMutationHit(attacker, __instance);
                if (MutationRules.Has(ids, "M79") ||
                    MutationRules.Has(ids, "M92") ||
                    MutationRules.Has(ids, "M17"))
                    MwLog.Debug("elite contact: victim=" + __instance.name + " attacker=" +
                                attacker.name + " kept=" + HitAccepted + " blockHeld=" + BlockHeld +
                                " contact=" + landedMeleeContact +
                                " health=" + __instance.GetHealth().ToString("0.#") +
                                " ranged=" + hit.m_ranged + " ids=" + string.Join(",", ids));

                // Scorching: a landed melee blow sets the victim burning.
                if (landedMeleeContact && MutationRules.Has(ids, "M79") && !hit.m_ranged)
                {
                    // One clock for the burn: it is set again, not stacked on top of itself.
                    PendingDots.RemoveAll(dot => dot.Target == __instance && dot.Kind == DotKind.Fire);
                    // With the earlier fire entries removed, a fresh hit restarts the burn at
                    // these values rather than adding a second one.
                    AddDot(__instance, 3f, 4f, DotKind.Fire, "M79", attacker);
                    MwLog.Debug("elite contact: Scorching applied to " + __instance.name +
                                " effectOn=" + EffectOn("M79"));
                }
                // A fifth of the hits stagger the victim and wound it a little more.
                if (MutationRules.Has(ids, "M80") &&
                    UnityEngine.Random.value < 0.2f)
                {
                    // The 0.2 roll passes about one hit in five. The extra 6 damage goes through
                    // HurtCharacter as a bleed.
                    __instance.Stagger(Vector3.zero);
                    HurtCharacter(__instance, 6f, DotKind.Bleed, attacker, false, false);
                }
                // M16 adds stagger damage here only when the attacker is tamed now. For other
                // attackers, the stamina effect comes through Blocked.
                if (TamedNow(attacker, SourceData(attacker), false) &&
                    MutationRules.Has(ids, "M16"))
                    __instance.AddStaggerDamage(MutationRules.CrushingStamina(ids), hit.m_dir, hit);
                // Half of the blow carries over to one other target standing near the wound.
                if (TamedNow(attacker, SourceData(attacker), false) &&
                    MutationRules.Has(ids, "M81"))
                    foreach (Character target in Character.GetAllCharacters())
                    {
                        // A tamed attacker's carry-over can reach any target within 5 units that
                        // MayAffect allows. The else branch below reaches only players.
                        if (target == null || target == __instance || target.IsDead() ||
                            !MayAffect(attacker, target)) continue;
                        if ((target.transform.position - __instance.transform.position).sqrMagnitude >
                            25f) continue;
                        // The first match takes half the total. A 40 hit passes on 20, and the
                        // loop stops there.
                        HurtCharacter(target, hit.GetTotalDamage() * 0.5f, DotKind.Bleed, attacker, false, false);
                        break;
                    }
                else if (MutationRules.Has(ids, "M81"))
                    foreach (Player player in Player.GetAllPlayers())
                    {
                        if (player == null || player == __instance || player.IsDead()) continue;
                        if ((player.transform.position - __instance.transform.position).sqrMagnitude >
                            25f) continue;
                        HurtCharacter(player, hit.GetTotalDamage() * 0.5f, DotKind.Bleed, attacker, false, false);
                        break;
                    }

                // Soaking: a landed connect leaves the victim wet.
                if (landedMeleeContact && MutationRules.Has(ids, "M92"))
                {
                    var statusEffects = __instance.GetSEMan();
                    if (statusEffects != null)
                    {
                        StatusEffect wet = statusEffects.AddStatusEffect(SEMan.s_statusEffectWet, true);
                        // The wet effect's duration is set to Value index 0, and when
                        // AddStatusEffect returns no effect, nothing is set.
                        if (wet != null) wet.SetDuration(MutationRules.Value(ids, "M92", 0));
                        MwLog.Debug("elite contact: Soaking applied to " + __instance.name +
                                    " status=" + (wet != null) +
                                    " asked=" + MutationRules.Value(ids, "M92", 0) +
                                    " remaining=" + (wet != null ? wet.GetRemaningTime().ToString("0.#") : "-"));
                    }
                }
                // Rending: connects bleed.
                if (MutationRules.Has(ids, "M2"))
                    AddBleed(__instance, MutationRules.RendingDamagePerSecond(ids), MutationRules.RendingSeconds(ids),
                        MutationRules.RendingMaxStacks(ids), attacker);
                // Venomous: a share of the hit comes back as poison over time.
                if (MutationRules.Has(ids, "M3"))
                {
                    float venomFraction = MutationRules.VenomousFraction(ids);
                    float venomSeconds = MutationRules.VenomousSeconds(ids);
                    float hitDamage = hit.GetTotalDamage();
                    // The share is spread over the duration. A 60 hit with a fraction of 0.25 over
                    // 5 seconds gives 3 per second, 15 in all.
                    if (venomFraction > 0f && venomSeconds > 0f && hitDamage > 0f)
                        AddDot(__instance, hitDamage * venomFraction / venomSeconds, venomSeconds,
                            DotKind.Poison, "M3", attacker);
                }
                // Frostbitten: a slow.
                if (MutationRules.Has(ids, "M4"))
                    SetSlow(__instance, MutationRules.FrostbittenSlowFraction(ids), MutationRules.FrostbittenSeconds(ids),
                        attacker, "M4");
                // Hamstring: a landed connect hampers jumping.
                if (landedMeleeContact && MutationRules.Has(ids, "M17"))
                {
                    // Only a landed melee contact hampers jumping, while the slow from M4 applies
                    // on any hit that gets this far.
                    SetHamper(__instance, MutationRules.HamstringJumpReduction(ids), MutationRules.HamstringSeconds(ids),
                        attacker);
                    MwLog.Debug("elite contact: Hamstring applied to " + __instance.name +
                                " effectOn=" + EffectOn("M17") +
                                " slow=" + MutationRules.HamstringJumpReduction(ids) +
                                " seconds=" + MutationRules.HamstringSeconds(ids));
                }
                // Snagging: a slow, and the victim is held in place for a spell.
                if (MutationRules.Has(ids, "M28"))
                {
                    // The slow and the root are set separately with their own durations, so the
                    // root may end before the slow.
                    SetSlow(__instance, MutationRules.SnaggingSlowFraction(ids), MutationRules.SnaggingSeconds(ids),
                        attacker, "M28");
                    SetRoot(__instance, MutationRules.SnaggingRootSeconds(ids), attacker);
                }
                // Sundering: the victim's armour is weakened for a while.
                if (MutationRules.Has(ids, "M21"))
                    SetSunder(__instance, MutationRules.SunderingArmorReduction(ids), MutationRules.SunderingSeconds(ids), "M21", attacker);
                // Cleaving: the blow carries on to others nearby.
                if (MutationRules.Has(ids, "M15"))
                    Cleave(__instance, hit, MutationRules.CleavingFraction(ids), MutationRules.CleavingRadius(ids));
            }

            [HarmonyPatch(typeof(HitData), nameof(HitData.ApplyArmor))]
            [HarmonyPrefix]
            private static void ArmorPrefix(HitData __instance, ref float ac)
            {
                // Runs before armour is applied, so the lowered ac through ref is what the hit is
                // measured against. No armour means nothing to pierce.
                if (!Enabled || __instance == null || ac <= 0f) return;
                Character attacker = __instance.GetAttacker();
                if (attacker == null) return;
                EliteRules.Elite elite = Of(attacker);
                if (!elite.Is) return;
                // Piercing: the blow gets past some of the armour.
                float pierce = MutationRules.PiercingArmorIgnore(elite.MutationIds);
                // A pierce of 0.3 turns armour 100 into 70.
                if (pierce > 0f) ac = ac * (1f - pierce);
            }

            [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.BlockAttack))]
            [HarmonyPostfix]
            private static void Blocked(Humanoid __instance, HitData hit, Character attacker, bool __result)
            {
                // BlockHeld is recorded before the Enabled check, so a block that leaves 0.1
                // damage or less is noted even with the module off.
                if (__result && hit != null && hit.GetTotalDamage() <= 0.1f) BlockHeld = true;
                if (!__result || !Enabled || __instance == null || attacker == null || hit == null) return;
                EliteRules.Elite elite = Of(attacker);
                if (!elite.Is) return;
                // Crushing: a blow turned by a shield drains the blocking player's stamina.
                float stamina = MutationRules.CrushingStamina(elite.MutationIds);
                if (stamina <= 0f) return;
                Player target = __instance as Player;
                // Stamina is drained only on the instance that owns the blocking player, so it is
                // spent once.
                if (target == null || target.m_nview == null || !target.m_nview.IsValid() ||
                    !target.m_nview.IsOwner()) return;
                target.UseStamina(stamina);
            }
        }
    }
}
