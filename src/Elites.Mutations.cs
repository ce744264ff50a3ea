/*
 * Adjusts combat damage around elite creatures in three stages: ScaleOutgoing scales a hit by its
 * elite attacker's level and mutations, ScaleIncoming reshapes it for an elite victim, and two
 * Harmony hooks on Character.RPC_Damage mark afflictions before the hit lands and strike back
 * after it. Both scaling methods fold their effects into multiplicative Modify calls on
 * hit.m_damage, and they keep per-creature timers and counters in the CombatState stored in
 * Combats. The shared _reflecting flag is raised around each Damage call on a synthetic hit built
 * here (screech, lightning, thorn reflect), so those nested hits skip every stage and cannot
 * chain.
 */
using CyriBex.Core;
using UnityEngine;

namespace CyriBex.Creatures
{
    public static partial class Elites
    {
        private static partial class Patches
        {
            /// <summary>Outgoing damage: the elite's modifier and active mutations.</summary>
            private static void ScaleOutgoing(HitData hit, Character victim)
            {
                // The _reflecting check keeps the synthetic hits raised elsewhere in this class
                // from being rescaled. A disabled system or a null hit leaves the damage
                // untouched.
                if (_reflecting || !Enabled || hit == null) return;

                // A witherer's lingering curse thins every blow a player lands.
                Character player = hit.GetAttacker();
                // The witherer's curse is checked only when a player lands the hit, whether or not
                // anything else below applies.
                if (player != null && player.IsPlayer())
                {
                    // The curse is capped at 0.99, so the multiplier stays at 0.01 or more. For
                    // example, a curse of 0.3 scales the hit by 0.7.
                    float curse = BestPlayerAura(player, MutationRules.WitheringDamageCut,
                        MutationRules.WitheringRadius);
                    if (curse > 0f) hit.m_damage.Modify(1f - Mathf.Min(curse, 0.99f));
                }

                // Everything past here needs the attacker's network object. A hit with no attacker
                // id, or one landed before ZDOMan exists, keeps only the curse cut.
                if (hit.m_attacker == ZDOID.None || ZDOMan.instance == null) return;
                ZDO source = ZDOMan.instance.GetZDO(hit.m_attacker);
                if (source == null) return;
                var who = Effective(source);

                // A tamed creature hits only what it may affect.
                if (player != null && victim != null && player.IsTamed() && !MayAffect(player, victim)) return;
                // Ally synergy: a rallied ally fights harder, a kin-sensing ally harder still.
                float allyBoost = AllyOutgoingRules.Multiplier(
                    player == null ? 0f : RallyBonusNear(player),
                    EffectOn("M69")
                    && AllyOutgoingRules.Active(source.GetLong(DeathRattleKey, 0L),
                        ZNet.instance == null ? 0d : ZNet.instance.GetTimeSeconds()));
                // The debug line is written only when the ally multiplier actually changes the
                // hit.
                if (allyBoost != 1f) MwLog.Debug("ally bonus: x" + allyBoost.ToString("0.###")
                    + " on a hit by " + (player == null ? "?" : player.name));
                // A non-elite attacker still gets the ally multiplier, but none of the elite
                // scaling, and it returns before any CombatState is created or touched.
                if (!who.Is)
                {
                    if (allyBoost != 1f) hit.m_damage.Modify(allyBoost);
                    return;
                }

                // f gathers every outgoing factor and is applied once at the very end. The
                // stateful steps below (stacks, counters, windows) update their state as the hit
                // passes through.
                var muts = who.MutationIds;
                // The level multiplier, the flat mutation multiplier and the ally boost are all
                // multiplied together. For example, 1.2 × 1.1 × 1.25 gives 1.65 before any
                // per-mutation factor.
                float f = EliteRules.DamageMultiplier(who.Level, DamageStep)
                        * MutationRules.OutgoingDamageMultiplier(muts) * allyBoost;
                Character attacker = hit.GetAttacker();

                // The per-mutation factors in this block need both an attacker character and a
                // victim.
                if (attacker != null && victim != null)
                {
                    // M66 counts living allies within 10 units (a squared distance of 100) and
                    // adds 10% per ally, capped at 40%. Three allies give f × 1.3, and six give f
                    // × 1.4.
                    if (MutationRules.Has(muts, "M66"))
                    {
                        int near = 0;
                        foreach (Character other in Character.GetAllCharacters())
                        {
                            if (other == null || other == attacker || other.IsDead()
                                || !AllyOf(attacker, other)) continue;
                            if ((other.transform.position - attacker.transform.position).sqrMagnitude <= 100f) near++;
                        }
                        f *= 1f + Mathf.Min(0.4f, near * 0.1f);
                    }
                    // M84 adds 20% in wet weather and M85 takes 10% at night. Both require EnvMan
                    // to exist.
                    if (MutationRules.Has(muts, "M84") && EnvMan.instance != null
                        && EnvMan.IsWet()) f *= 1.2f;
                    if (MutationRules.Has(muts, "M85") && EnvMan.instance != null
                        && !EnvMan.IsDay()) f *= 0.9f;
                    // M86 (Ember-Bound): weaker by day, stronger by night.
                    if (MutationRules.Has(muts, "M86") && EnvMan.instance != null)
                        f *= EnvMan.IsDay()
                            ? 1f - MutationRules.Value(muts, "M86", 1)
                            : 1f + MutationRules.Value(muts, "M86", 0);
                    // M87 (Vengeful Omen).
                    if (MutationRules.Has(muts, "M87"))
                        f *= 1f + MutationRules.Value(muts, "M87", 0);
                    // M99 (Home Held): stronger on the elite's own ground, weaker away from it.
                    if (MutationRules.Has(muts, "M99"))
                    {
                        // EnsureSpawnPos must run before SpawnPos is read. Value 1 is the home
                        // radius, compared as a squared distance, and value 0 is used both as the
                        // bonus and as the penalty. With 0.2, the hit is scaled by 1.2 at home and
                        // by 0.8 away.
                        CombatState hhCombat = Combats.GetOrCreateValue(attacker);
                        EnsureSpawnPos(attacker, hhCombat);
                        float zone = MutationRules.Value(muts, "M99", 1);
                        bool home = (attacker.transform.position - hhCombat.SpawnPos).sqrMagnitude <= zone * zone;
                        f *= home ? 1f + MutationRules.Value(muts, "M99", 0)
                                  : 1f - MutationRules.Value(muts, "M99", 0);
                    }
                    // M92 (Tar-Soaked): hits a wet target harder.
                    if (MutationRules.Has(muts, "M92") && victim != null
                        && victim.GetSEMan() != null
                        && victim.GetSEMan().HaveStatusEffect(SEMan.s_statusEffectWet))
                        f *= 1f + MutationRules.Value(muts, "M92", 1);
                    // M94 only calls RevealVeiled with its second value; it leaves f unchanged.
                    if (MutationRules.Has(muts, "M94"))
                        RevealVeiled(attacker, MutationRules.Value(muts, "M94", 1));
                    // M97 rolls its value-0 chance and, on success, opens the attacker's
                    // FeintUntil window for value-1 seconds. Damage is not changed here.
                    if (MutationRules.Has(muts, "M97") && UnityEngine.Random.value
                        < MutationRules.Value(muts, "M97", 0))
                        Combats.GetOrCreateValue(attacker).FeintUntil = Time.time
                            + MutationRules.Value(muts, "M97", 1);
                    // M100 queues a later echo hit on the victim at value-1 seconds from now. The
                    // echo's damage is value 2 times this hit's total, read before f is applied.
                    if (MutationRules.Has(muts, "M100") && victim != null
                        && UnityEngine.Random.value < MutationRules.Value(muts, "M100", 0))
                        PendingEchoes.Add(new EchoState
                        {
                            Target = victim, Source = attacker, SourceZdo = SourceIdentity(attacker),
                            SourceTamed = attacker.IsTamed(),
                            FireAt = Time.time + MutationRules.Value(muts, "M100", 1),
                            Damage = hit.GetTotalDamage() * MutationRules.Value(muts, "M100", 2)
                        });
                }

                // M25 reduces this elite's own outgoing damage by the whiplash reduction.
                if (MutationRules.Has(muts, "M25"))
                    f *= 1f - MutationRules.WhiplashDamageReduction(muts);
                // Executioner: hits the wounded harder.
                if (victim != null) f *= MutationRules.ExecutionerMultiplier(victim.GetHealth(),
                    victim.GetMaxHealth(), muts);
                // M26 adds its bonus only while IsBleeding reports the victim as bleeding.
                if (victim != null && MutationRules.Has(muts, "M26")
                    && IsBleeding(victim)) f *= 1f + MutationRules.BloodscentBonus(muts);
                // Combat state here is keyed on the attacking character; GetOrCreateValue creates
                // it on first use.
                Character atk = hit.GetAttacker();
                // The opening strike below uses ZNet network time and stamps stored on the ZDO.
                // The stored StrikeLastKey value is divided by 1000 to put it in the same seconds
                // as GetTimeSeconds. The other timers use local Time.time.
                if (atk != null)
                {
                    CombatState combat = Combats.GetOrCreateValue(atk);
                    float now = Time.time;
                    // Opening strike: the opener pays while the strike counter's window is open.
                    if (MutationRules.Has(muts, "M19")
                        && StrikeCountRules.OpeningPays(source.GetBool(OpeningKey, false),
                            ZNet.instance == null ? 0d : ZNet.instance.GetTimeSeconds(),
                            source.GetLong(StrikeLastKey, 0L) / 1000d,
                            MutationRules.OpeningStrikeResetSeconds(muts)))
                        f *= 1f + MutationRules.OpeningStrikeBonus(muts);
                    // Stacks reset when the gap since the last hit exceeds the reset time, and
                    // each hit uses the stack count from before it is raised. With 0.05 per hit
                    // and a maximum of 4, successive hits give ×1, ×1.05, ×1.10, ×1.15, ×1.20,
                    // ×1.20.
                    if (MutationRules.Has(muts, "M22"))
                    {
                        if (now - combat.RampantLastHit > MutationRules.RampantResetSeconds(muts))
                            combat.RampantStacks = 0;
                        f *= 1f + Mathf.Min(combat.RampantStacks, MutationRules.RampantMaxStacks(muts))
                            * MutationRules.RampantPerHit(muts);
                        combat.RampantStacks = (int)Mathf.Min(combat.RampantStacks + 1f,
                            MutationRules.RampantMaxStacks(muts));
                        combat.RampantLastHit = now;
                    }
                    // The spiteful window is opened in ScaleIncoming when this elite is struck by
                    // a ranged hit.
                    if (MutationRules.Has(muts, "M23")
                        && now < combat.SpitefulUntil) f *= 1f + MutationRules.SpitefulBonus(muts);
                    // Watchful Flurry: several hits' worth, each at a fraction.
                    if (MutationRules.Has(muts, "M20")
                        && StrikeCountRules.FlurryPays(source.GetInt(FlurryKey, 0)))
                        f *= MutationRules.FlurryHits(muts) * MutationRules.FlurryFraction(muts);
                    // The push force is raised to at least 40 × the stampede knockback and is
                    // never lowered.
                    if (MutationRules.Has(muts, "M7") && now < combat.StampedeUntil)
                        hit.m_pushForce = Mathf.Max(hit.m_pushForce,
                            40f * MutationRules.StampedeKnockback(muts));
                    // M30 rewards hits on the creature's own current target and penalises hits on
                    // anything else. A missing target counts as other.
                    if (MutationRules.Has(muts, "M30") && victim != null)
                    {
                        Character target = TargetOf(atk);
                        if (target != null && target == victim)
                            f *= 1f + MutationRules.DuelistTargetBonus(muts);
                        else f *= 1f - MutationRules.DuelistOtherPenalty(muts);
                    }
                    // AmbushStruck is set here and never cleared in this code, so the bonus pays
                    // only on the first hit recorded for this CombatState.
                    if (MutationRules.Has(muts, "M32")
                        && !combat.AmbushStruck)
                    {
                        combat.AmbushStruck = true;
                        f *= 1f + MutationRules.AmbushFirstStrikeBonus(muts);
                    }
                    // On every Nth hit the counter resets even when the cooldown or ownership
                    // checks then fail. A blocked stagger therefore waits a full interval before
                    // it is tried again.
                    if (MutationRules.Has(muts, "M27") && victim != null)
                    {
                        combat.ConcussiveHits++;
                        if (combat.ConcussiveHits >= (int)MutationRules.ConcussiveHitsInterval(muts))
                        {
                            combat.ConcussiveHits = 0;
                            // Only the owner of the attacker's network view staggers the victim,
                            // so the stagger is issued once and not by every client.
                            if (now - combat.ConcussiveLast >= MutationRules.ConcussiveCooldownSeconds(muts)
                                && atk.m_nview != null && atk.m_nview.IsValid() && atk.m_nview.IsOwner()
                                && victim.m_nview != null && victim.m_nview.IsValid()
                                && !victim.IsDead())
                            {
                                combat.ConcussiveLast = now;
                                victim.Stagger(-hit.m_dir);
                            }
                        }
                    }
                    // Damage is summed across hits that come within FrenziedSeconds of the
                    // previous one. Reaching the threshold while not already frenzied starts the
                    // window and clears the tally. This step changes state only, not f.
                    if (MutationRules.Has(muts, "M29"))
                    {
                        if (now - combat.LastHitTime > MutationRules.FrenziedSeconds(muts))
                            combat.FrenzyDamage = 0f;
                        combat.FrenzyDamage += hit.GetTotalDamage();
                        if (now >= combat.FrenziedUntil
                            && combat.FrenzyDamage >= MutationRules.FrenziedDamageThreshold(muts))
                        {
                            combat.FrenziedUntil = now + MutationRules.FrenziedSeconds(muts);
                            combat.FrenzyDamage = 0f;
                        }
                    }
                    // Each hit pushes the skirmish retreat window out again.
                    if (MutationRules.Has(muts, "M42"))
                        combat.SkirmishUntil = now + MutationRules.SkirmisherRetreatSeconds(muts);
                    // LastHitTime is written last so that the frenzy check above sees the time of
                    // the previous hit.
                    combat.LastHitTime = now;
                }

                hit.m_damage.Modify(f);
            }

            /// <summary>Incoming damage: defense points, armor shred, resolute, cornered,
            /// reflect, shielded, flat.</summary>
            private static void ScaleIncoming(Character victim, HitData hit)
            {
                // The same guard as the outgoing side, plus a null victim check.
                if (_reflecting || !Enabled || hit == null || victim == null) return;
                // Only the owner of the victim's network view runs the rest. State changes and
                // spawned hits then happen once per hit.
                if (victim.m_nview == null || !victim.m_nview.IsValid() || !victim.m_nview.IsOwner()) return;
                // An active sunder raises damage on any victim, elite or not. A sunder of 0.25
                // scales the hit by 1.25.
                float sunder = ActiveSunder(victim);
                if (sunder > 0f) hit.m_damage.Modify(1f + sunder);

                // A warded ally's hum softens the hit; not for players.
                if (!victim.IsPlayer())
                {
                    // The ward reduction is capped at 0.99, the same way as the witherer's curse.
                    float ward = BestAllyAura(victim, MutationRules.WardingHumDamageReduction,
                        MutationRules.WardingHumRadius);
                    if (ward > 0f) hit.m_damage.Modify(1f - Mathf.Min(ward, 0.99f));
                }

                // M67 (Brothers Bound): an owned creature near its bondmate takes part of the hit for it.
                if (!_reflecting && !victim.IsPlayer())
                {
                    // The first owned ally within 6 units whose elite record has M67 takes a
                    // quarter of the hit, capped at 100. An 80 hit moves 20: the hit is scaled by
                    // 1 − 20/80 = 0.75, and 20 is dealt to the bondmate as bleed.
                    foreach (Character other in Character.GetAllCharacters())
                    {
                        if (!Owned(other) || other == victim || !AllyOf(other, victim)) continue;
                        var bonded = Of(other);
                        if (!MutationRules.Has(bonded.MutationIds, "M67")) continue;
                        if (Vector3.Distance(other.transform.position, victim.transform.position) > 6f) continue;
                        float moved = Mathf.Min(100f, hit.GetTotalDamage() * 0.25f);
                        float whole = hit.GetTotalDamage();
                        // The whole > 0 check avoids dividing by zero on an empty hit.
                        if (whole > 0f) hit.m_damage.Modify(1f - moved / whole);
                        HurtCharacter(other, moved, DotKind.Bleed, null, false, false);
                        break;
                    }
                }

                // Everything from here on applies only to elite victims.
                EliteRules.Elite who = Of(victim);
                if (!who.Is) return;
                var muts = who.MutationIds;
                var state = Combats.GetOrCreateValue(victim);

                // Defense points: damage kept, before shielding absorbs.
                float defense = 0f;
                // defense records the hit's total before the elite reductions. The defense floor
                // at the end uses it.
                if (EliteRules.DefenseApplies(true, StandingDown, victim.IsTamed(), victim.IsBoss()))
                {
                    defense = hit.GetTotalDamage();
                    if (defense > 0f)
                        hit.m_damage.Modify(EliteRules.DefenseKept(who.Level, DefenseFraction()));
                }

                // M87 removes fire damage and cancels a burning effect; M88 removes frost,
                // amplifies fire by its value 0 and cancels a frost effect.
                if (MutationRules.Has(muts, "M87"))
                {
                    hit.m_damage.m_fire = 0f;
                    if (hit.m_statusEffectHash == SEMan.s_statusEffectBurning)
                        hit.m_statusEffectHash = 0;
                }
                if (MutationRules.Has(muts, "M88"))
                {
                    hit.m_damage.m_frost = 0f;
                    hit.m_damage.m_fire *= 1f + MutationRules.Value(muts, "M88", 0);
                    if (hit.m_statusEffectHash == SEMan.s_statusEffectFrost)
                        hit.m_statusEffectHash = 0;
                }
                // M98: cornered, it takes harder hits.
                if (MutationRules.Has(muts, "M98"))
                {
                    // M98 triggers at or below its value-0 health fraction, read before this hit
                    // lands, and raises damage by value 2.
                    float ls = victim.GetMaxHealth();
                    if (ls > 0f && victim.GetHealth() / ls
                        <= MutationRules.Value(muts, "M98", 0))
                        hit.m_damage.Modify(1f + MutationRules.Value(muts, "M98", 2));
                }
                // M77: untouchable until it revives.
                if (MutationRules.Has(muts, "M77")
                    && Time.time < state.ReviveAt)
                {
                    // The early return skips everything below, including the shield, adaptive
                    // learning and the defense floor, so the hit stays at zero.
                    hit.m_damage.Modify(0f);
                    return;
                }
                // M56: a melee hit is shrugged off once per cooldown.
                if (MutationRules.Has(muts, "M56") && !hit.m_ranged
                    && Time.time >= state.ReflexNext)
                {
                    // The reflex zeroes the hit but does not return. Later steps still run:
                    // tumbler counting still counts it, and the defense floor leaves it at zero
                    // because it needs a positive total.
                    state.ReflexNext = Time.time + MutationRules.ReflexCooldownSeconds(muts);
                    hit.m_damage.Modify(0f);
                }
                // M126 (Plated): the plating cuts physical damage.
                if (MutationRules.Has(muts, "M126"))
                {
                    // Only blunt, slash and pierce are scaled by PlatedKept; elemental parts are
                    // untouched.
                    float full = hit.m_damage.m_blunt + hit.m_damage.m_slash + hit.m_damage.m_pierce,
                        kept = MutationRules.PlatedKept(muts, full,
                        victim.GetHealth(), victim.GetMaxHealth());
                    if (kept < 1f)
                    {
                        hit.m_damage.m_blunt *= kept;
                        hit.m_damage.m_slash *= kept;
                        hit.m_damage.m_pierce *= kept;
                    }
                }
                // M49: a strike from behind bites less.
                if (MutationRules.Has(muts, "M49") && hit.m_backstabBonus > 1f)
                {
                    // Only the part of the backstab bonus above 1 is cut. A bonus of 3 with a cut
                    // of 0.5 becomes 1 + 2 × 0.5 = 2.
                    float cut = MutationRules.WaryBackstabReduction(muts);
                    hit.m_backstabBonus = 1f + (hit.m_backstabBonus - 1f) * (1f - cut);
                }
                // Resolute can remove knockback outright and, depending on health, remove stagger.
                if (MutationRules.ResoluteBlocksKnockback(muts)) hit.m_pushForce = 0f;
                if (MutationRules.ResoluteBlocksStagger(muts, victim.GetHealth(), victim.GetMaxHealth()))
                    hit.m_staggerMultiplier = 0f;
                // M121 / M122: a hard enough hit makes it screech, hushing or silencing those nearby.
                foreach (string screechId in new[] { "M121", "M122" })
                    if (MutationRules.Has(muts, screechId) && MutationRules.ScreechTriggered(hit.GetTotalDamage(),
                            victim.GetMaxHealth(), MutationRules.ScreechThreshold(muts, screechId), Time.time, state.ScreechNext)
                        && victim.m_nview != null && victim.m_nview.IsValid() && victim.m_nview.IsOwner())
                {
                    // M121 and M122 both use the same ScreechNext field, which this sets 10
                    // seconds ahead.
                    state.ScreechNext = Time.time + 10f;
                    float r = MutationRules.ScreechRadius(muts, screechId);
                    foreach (Character nearby in Character.GetAllCharacters())
                    {
                        if (nearby == null) continue;
                        // A wild screecher reaches only players; a tamed one whatever it may affect.
                        if (!victim.IsTamed() && !nearby.IsPlayer()) continue;
                        if (!MayAffect(victim, nearby) || nearby == null || nearby.IsDead()) continue;
                        Vector3 d = nearby.transform.position - victim.transform.position;
                        if (d.sqrMagnitude > r * r) continue;
                        // The 0.1 blunt hit is only a carrier for the status effect named below.
                        // _reflecting stops it from re-entering these hooks.
                        var hit2 = new HitData();
                        hit2.m_damage.m_blunt = 0.1f;
                        hit2.m_point = nearby.GetCenterPoint();
                        hit2.m_hitType = HitData.HitType.EnemyHit;
                        StampMutationHit(hit2, victim, false, false);
                        hit2.m_statusEffectHash = StringExtensionMethods.GetStableHashCode(
                            screechId == "M121" ? "MW_Hushed" : "MW_Silenced");
                        _reflecting = true;
                        try { nearby.Damage(hit2); } finally { _reflecting = false; }
                    }
                }
                // M53: staggers are shorter.
                if (MutationRules.Has(muts, "M53"))
                    hit.m_staggerMultiplier *= 1f - MutationRules.UnyieldingDurationReduction(muts);
                // M51 (Dug-In): still long enough, it takes less.
                // M55 (Grieving): while grieving, it takes less.
                if (MutationRules.Has(muts, "M51")
                    && state.DugInStill >= MutationRules.DugInStillSeconds(muts))
                    hit.m_damage.Modify(1f - MutationRules.DugInDamageReduction(muts));
                // M55 reduces damage only while the grieving window set elsewhere is open.
                if (MutationRules.Has(muts, "M55")
                    && Time.time < state.GrievingUntil)
                    hit.m_damage.Modify(1f - MutationRules.GrievingDamageReduction(muts));
                // M52: this kind of hit is learned.
                if (MutationRules.Has(muts, "M52")
                    && state.AdaptiveResist > 0f
                    && hit.m_damage.GetMajorityDamageType() == state.AdaptiveType)
                    hit.m_damage.Modify(1f - state.AdaptiveResist);
                // M47: once low, for a while no hit takes it below the floor.
                if (MutationRules.Has(muts, "M47"))
                {
                    // Last stand opens only once, the first time health falls to or below the
                    // threshold. During the window a hit is scaled so that health stops at the
                    // absolute floor. With 50 health, a floor of 10 and a 70 hit, allowed is 40,
                    // so the hit is scaled by 40/70.
                    float maxHp = victim.GetMaxHealth();
                    if (!state.LastStandUsed && maxHp > 0f
                        && victim.GetHealth() / maxHp <= MutationRules.LastStandThreshold(muts))
                    { state.LastStandUsed = true; state.LastStandUntil = Time.time + MutationRules.LastStandSeconds(muts); }
                    if (Time.time < state.LastStandUntil)
                    {
                        float floor = MutationRules.LastStandFloor(muts), hpNow = victim.GetHealth();
                        float total = hit.GetTotalDamage(), allowed = Mathf.Max(0f, hpNow - floor);
                        if (total > allowed && total > 0f) hit.m_damage.Modify(allowed / total);
                    }
                }
                // M45: a ranged shot turns aside.
                if (MutationRules.Has(muts, "M45") && hit.m_ranged
                    && UnityEngine.Random.value < MutationRules.DeflectingChance(muts))
                    hit.m_damage.Modify(0f);
                // M38 (Shadowstep): a heavy hit sends it away from the attacker; a tamed one only
                // from what it may affect.
                if (MutationRules.Has(muts, "M38") && (!victim.IsTamed() || MayAffect(victim, hit.GetAttacker()))
                    && Time.time >= state.ShadowstepNext
                    && hit.GetTotalDamage() >= victim.GetMaxHealth() * MutationRules.ShadowstepHealthThreshold(muts))
                {
                    // The escape direction is flattened to the ground plane. It falls back to the
                    // victim's forward when there is no attacker or the two stand on the same
                    // spot.
                    Character attacker = hit.GetAttacker();
                    Vector3 away = attacker != null
                        ? victim.transform.position - attacker.transform.position : victim.transform.forward;
                    away.y = 0f;
                    if (away.sqrMagnitude < 0.0001f) away = victim.transform.forward;
                    away.Normalize();
                    bool ok = MoveBody(victim,
                        victim.transform.position + away * MutationRules.ShadowstepDistance(muts),
                        2, out Vector3 lall);
                    // NextAfter receives whether the move succeeded, the current time, the
                    // cooldown and the old next time, and returns the new ShadowstepNext.
                    state.ShadowstepNext = MutationMoveRules.NextAfter(ok, Time.time,
                        MutationRules.ShadowstepCooldownSeconds(muts), state.ShadowstepNext);
                }
                // M40: after a run of hits it rolls aside and is briefly untouchable.
                if (MutationRules.Has(muts, "M40"))
                {
                    // During invulnerability every hit is zeroed and not counted. Otherwise, hits
                    // within 4 seconds of each other build a chain.
                    if (Time.time < state.TumblerInvulnUntil) hit.m_damage.Modify(0f);
                    else
                    {
                        if (Time.time - state.TumblerLastHit > 4f) state.TumblerHits = 0;
                        state.TumblerHits++;
                        state.TumblerLastHit = Time.time;
                        if (state.TumblerHits >= (int)MutationRules.TumblerHits(muts)
                            && Time.time >= state.TumblerNext)
                        {
                            // The roll tries 2 units to the right, then to the left. Only a
                            // successful move resets the chain and starts the cooldown and
                            // invulnerability; the triggering hit itself still lands.
                            Vector3 side = victim.transform.right * 2f;
                            Vector3 all;
                            if (MoveBody(victim, victim.transform.position + side,
                                    3, out all)
                                || MoveBody(victim, victim.transform.position - side,
                                    3, out all))
                            {
                                state.TumblerNext = Time.time + MutationRules.TumblerCooldownSeconds(muts);
                                state.TumblerHits = 0;
                                state.TumblerInvulnUntil = Time.time + MutationRules.TumblerInvulnSeconds(muts);
                            }
                        }
                    }
                }
                // M44: a flat cut off every hit, never below 1.
                if (MutationRules.Has(muts, "M44"))
                {
                    // A flat amount is subtracted by scaling, with the result kept at 1 or more. A
                    // 10 hit with a reduction of 4 becomes 6 (× 0.6), and a 3 hit becomes 1.
                    float whole = hit.GetTotalDamage();
                    if (whole > 0f)
                    {
                        float grist = Mathf.Max(1f, whole - MutationRules.GristleFlatReduction(muts));
                        hit.m_damage.Modify(grist / whole);
                    }
                }
                // M43 (Stone-Faced): edges and points bite less, blunt blows more.
                if (MutationRules.Has(muts, "M43"))
                {
                    // A fresh DamageTypes is filled with negative slash and pierce entries and a
                    // positive blunt entry, then passed to the per-type Modify overload.
                    HitData.DamageTypes shaped = new HitData.DamageTypes();
                    float cut = MutationRules.StoneskinSlashPierceReduction(muts);
                    shaped.m_slash = -cut;
                    shaped.m_pierce = -cut;
                    shaped.m_blunt = MutationRules.StoneskinBluntIncrease(muts);
                    hit.m_damage.Modify(shaped);
                }
                // A ranged hit on an M23 elite opens the spiteful window that ScaleOutgoing reads.
                if (hit.m_ranged && MutationRules.Has(muts, "M23"))
                    Combats.GetOrCreateValue(victim).SpitefulUntil = Time.time
                        + MutationRules.SpitefulSeconds(muts);
                // The general incoming multiplier is applied after all the per-mutation steps
                // above.
                float f = MutationRules.IncomingDamageMultiplier(muts);
                if (f != 1f) hit.m_damage.Modify(f);
                // Bulwark: front arc only.
                float front = MutationRules.BulwarkFrontReduction(muts);
                // The arc is centred on the victim's facing, so the check uses half of it. A 120°
                // arc covers attackers within 60° of forward.
                if (front > 0f)
                {
                    Character a = hit.GetAttacker();
                    if (a != null)
                    {
                        Vector3 toAttacker = a.transform.position - victim.transform.position;
                        toAttacker.y = 0f;
                        if (toAttacker.sqrMagnitude > 0.0001f
                            && Vector3.Angle(victim.transform.forward, toAttacker)
                                <= MutationRules.BulwarkArcDegrees(muts) * 0.5f)
                            hit.m_damage.Modify(1f - front);
                    }
                }
                // Shield absorbs what reaches it.
                EnsureShield(victim, who);
                // The shield takes what it can of the remaining hit. With 30 shield left and a 50
                // hit, it absorbs 30, the hit is scaled by 0.4, and the shield is empty.
                if (MutationRules.ShieldFraction(muts) > 0f && Shields.TryGetValue(victim, out ShieldState s)
                    && s.Remaining > 0f)
                {
                    float total = hit.GetTotalDamage();
                    if (total > 0f)
                    {
                        float absorbed = Mathf.Min(s.Remaining, total);
                        s.Remaining -= absorbed;
                        s.LastHit = Time.time;
                        if (total > 0.0001f)
                            hit.m_damage.Modify(Mathf.Max(0f, 1f - absorbed / total));
                    }
                }
                // M52 (Adaptive Hide): the kind that lands most gets learned.
                if (MutationRules.Has(muts, "M52"))
                {
                    // Learning uses the dominant type of the hit after all reductions. The same
                    // type as last time grows the resist up to AdaptiveMax; a new type restarts it
                    // at one step.
                    HitData.DamageType dominant = hit.m_damage.GetMajorityDamageType();
                    if (dominant == state.AdaptiveType)
                        state.AdaptiveResist = Mathf.Min(MutationRules.AdaptiveMax(muts),
                            state.AdaptiveResist + MutationRules.AdaptivePerHit(muts));
                    else { state.AdaptiveType = dominant; state.AdaptiveResist = MutationRules.AdaptivePerHit(muts); }
                }
                // Defense floor: the point of defense.
                if (defense > 0f)
                {
                    // If reductions brought a hit below 10% of its pre-defense total, it is raised
                    // back to that 10%. A 200 hit cut to 5 is scaled by 20/5 to land as 20. A
                    // fully zeroed hit stays zero.
                    float now = hit.GetTotalDamage();
                    float floor_ = defense * 0.1f;
                    if (now > 0f && now < floor_) hit.m_damage.Modify(floor_ / now);
                }
            }

            /// <summary>Retaliation (static charge, toxic, thorned): after an elite is hit.</summary>
            [HarmonyLib.HarmonyPatch(typeof(Character), nameof(Character.RPC_Damage)), HarmonyLib.HarmonyPostfix]
            private static void Thorned(Character __instance, HitData hit)
            {
                // Ranged hits and hits stamped as mutation hits never provoke retaliation, which
                // also stops two thorned elites from reflecting at each other.
                if (_reflecting || IsMutationHit(hit) || !Enabled || hit == null || hit.m_ranged) return;
                // Retaliation is run only by the owner of the elite's network view, so it fires
                // once.
                if (__instance == null || __instance.m_nview == null
                    || !__instance.m_nview.IsValid() || !__instance.m_nview.IsOwner()) return;
                var who = Of(__instance);
                if (!who.Is) return;
                Character attacker = hit.GetAttacker();
                if (attacker == null || attacker.m_nview == null || !attacker.m_nview.IsValid()) return;
                // Retaliation reaches only what this creature may affect.
                if (!MayAffect(__instance, attacker)) return;
                // The lightning strike, poison and thorn reflect are independent; one elite can
                // trigger all three on a single hit.
                var muts = who.MutationIds;
                if (MutationRules.Has(muts, "M89"))
                {
                    // M89 answers with a fixed lightning hit of its value 0, regardless of how
                    // hard the elite was struck.
                    var strike = new HitData();
                    strike.m_damage.m_lightning = MutationRules.Value(muts, "M89", 0);
                    strike.m_point = attacker.GetCenterPoint();
                    strike.m_hitType = HitData.HitType.EnemyHit;
                    strike.SetAttacker(__instance);
                    StampMutationHit(strike, __instance, false, false);
                    _reflecting = true;
                    try { attacker.Damage(strike); } finally { _reflecting = false; }
                }
                // M90 rolls its value-0 chance, then passes values 1 and 2 to AddDot as a poison
                // tagged with its id and this elite as source.
                if (MutationRules.Has(muts, "M90") && UnityEngine.Random.value
                    < MutationRules.Value(muts, "M90", 0))
                    AddDot(attacker, MutationRules.Value(muts, "M90", 1),
                        MutationRules.Value(muts, "M90", 2), DotKind.Poison,
                        "M90", __instance);
                float fraction = MutationRules.ThornedReflectFraction(muts);
                if (fraction <= 0f) return;
                // The reflect is a fraction of the hit, capped. A 60 hit with a fraction of 0.25
                // and a cap of 10 reflects 10.
                float reflect = Mathf.Min(MutationRules.ThornedReflectCap(muts), hit.GetTotalDamage() * fraction);
                if (reflect <= 0f) return;
                var back = new HitData();
                back.m_damage.m_damage = reflect;
                back.m_point = attacker.GetCenterPoint();
                // The direction points from the elite toward the attacker, so the push force
                // drives the attacker away.
                back.m_dir = (attacker.transform.position - __instance.transform.position).normalized;
                back.m_hitType = HitData.HitType.EnemyHit;
                back.m_pushForce = MutationRules.ThornedKnockback(muts);
                back.SetAttacker(__instance);
                StampMutationHit(back, __instance, false, false);
                _reflecting = true;
                try { attacker.Damage(back); } finally { _reflecting = false; }
            }

            /// <summary>
            /// Hit-borne afflictions — Hush, Rot, Sunder — marked on an elite's hit before it lands.
            /// </summary>
            [HarmonyLib.HarmonyPatch(typeof(Character), nameof(Character.RPC_Damage)), HarmonyLib.HarmonyPrefix]
            private static void OnHitAfflictions(Character __instance, HitData hit)
            {
                // As a prefix, this marks the hit before RPC_Damage processes it, so the
                // afflictions travel with the hit itself.
                if (_reflecting || IsMutationHit(hit)) return;
                // Only the owner of the struck creature marks the hit.
                if (!Enabled || !Owned(__instance) || hit == null) return;
                Character attacker = hit.GetAttacker();
                if (attacker == null || !MayAffect(attacker, __instance)) return;
                var who = Of(attacker);
                if (!who.Is) return;
                var muts = who.MutationIds;
                // Each of M121, M122 and M123 is checked on its own and passes its value 0 and the
                // attacker to Afflictions.OnHit, so one hit can carry several afflictions.
                if (MutationRules.Has(muts, "M121"))
                    Afflictions.OnHit(hit, AfflictionKind.Hush,
                        MutationRules.Value(muts, "M121", 0), attacker);
                if (MutationRules.Has(muts, "M122"))
                    Afflictions.OnHit(hit, AfflictionKind.Rot,
                        MutationRules.Value(muts, "M122", 0), attacker);
                if (MutationRules.Has(muts, "M123"))
                    Afflictions.OnHit(hit, AfflictionKind.Sunder,
                        MutationRules.Value(muts, "M123", 0), attacker);
            }
        }
    }
}
