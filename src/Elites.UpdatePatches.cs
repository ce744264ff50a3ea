/*
 * Harmony patches that run elite creatures from inside the game's own update, death, stat and drop
 * routines. The Character fixed-update postfix does per-frame bookkeeping for every character:
 * owner changes, beacon lights, revives and map pings. It then advances the shared pending heals,
 * fields, dots, debuffs, bursts, echoes and trainers on one global once-a-second clock. After
 * that, for owned, living, non-player elites, it runs each mutation's once-a-second effect on that
 * creature's own timer. Per-creature state sits in Combats, Timers and Shields, keyed by
 * character; OnDeath and the effects append to the static pending lists, which the clock drains.
 * The stat patches cut player stamina and health regeneration near aura elites, the drop patch
 * empties suppressed loot, and the ZDO-destroyed hook plays death visuals for living elites whose
 * network object is removed.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using CyriBex.Core;

namespace CyriBex.Creatures
{
    public static partial class Elites
    {
        private static partial class Patches
        {
            /// <summary>
            /// Runs after every character's fixed update, including players and non-elites. The
            /// first half does bookkeeping for all of them; the second half does the elite effects
            /// for owned creatures only. Some shared work is time-gated with statics, so it runs
            /// once per second no matter how many characters call in.
            /// </summary>
            [HarmonyPatch(typeof(Character), "CustomFixedUpdate")]
            [HarmonyPostfix]
            private static void Regen(Character __instance)
            {
                // Nothing runs outside an allowed session, not even the ownership tracking or the
                // pending-effect clock.
                if (!CreatureSession.Allowed)
                    return;

                Character character = __instance;
                if (character == null || character.m_nview == null || !character.m_nview.IsValid())
                    return;

                // on ownership transition re-baseline the cached cap:
                // MaxHealth survives a regift and goes stale.
                CombatState combat = Combats.GetOrCreateValue(character);
                // The ownership check reads the network object directly. SeenOwner starts out
                // different from the live owner, so the first frame a creature is seen also
                // reconciles its health.
                ZDO zdo = character.m_nview.GetZDO();
                if (zdo != null)
                {
                    long owner = zdo.GetOwner();
                    if (owner != combat.SeenOwner)
                    {
                        long previousOwner = combat.SeenOwner;
                        combat.SeenOwner = owner;
                        ReconcileOwnerHealth(character, zdo, false, 0f);
                        // previousOwner is zero on the first sighting, so the debug line appears only for
                        // real hand-overs that land on this peer.
                        if (previousOwner != 0 && character.m_nview.IsOwner())
                        {
                            EliteRules.Elite handedOver = Read(zdo);
                            if (handedOver.Is)
                                MwLog.Debug("elite owner: peer=" + ZNet.GetUID() + " owner=" + owner
                                    + " level=" + handedOver.Level + " hp=" + character.GetHealth().ToString("0.##")
                                    + " max=" + character.GetMaxHealth().ToString("0.##"));
                        }
                    }
                }

                // Called every frame with a ZDO that may be null; it is given no ownership or
                // elite check here.
                RequestOwnerRoll(character, zdo);

                // the beacon: a light on the carrier.
                {
                    // The light is parented to the carrier with local offsets kept, so it follows
                    // the creature. It is built once and its reference is kept in CombatState and
                    // BeaconLights. Losing M114 or dying destroys it; Unity's overloaded null
                    // check then treats the destroyed object as null, so the light can be rebuilt
                    // if the mutation returns.
                    if (MutationRules.Has(Of(character).MutationIds, "M114") && !character.IsDead())
                    {
                        if (combat.Beacon == null)
                        {
                            GameObject beacon = new GameObject("CyriBex Beacon");
                            beacon.transform.SetParent(character.transform, false);
                            Light light = beacon.AddComponent<Light>();
                            light.color = new Color(1f, 0.7f, 0.25f);
                            light.range = 12f;
                            light.intensity = 2f;
                            combat.Beacon = beacon;
                            BeaconLights.Add(beacon);
                        }
                    }
                    else if (combat.Beacon != null)
                        Object.Destroy(combat.Beacon);
                }

                // the revive: a pending reprieve brings the elite back at a fraction of its health.
                if (character.m_nview.IsOwner())
                {
                    // RecoverRevive receives four flags: the networked pending flag, whether a
                    // local timer is armed, whether that timer has run out, and Enabled. When it
                    // agrees, a living creature is lifted to at least 20% of its cap. Example: max
                    // 500 and health 3 gives 100, while health 150 stays 150. Both the flag and
                    // the timer are then cleared so this fires once.
                    ZDO reviveZdo = character.m_nview.GetZDO();
                    if (reviveZdo != null && MutationRules.RecoverRevive(
                        reviveZdo.GetBool(RevivePendingKey, false), combat.ReviveAt > 0f,
                        Time.time >= combat.ReviveAt, Enabled))
                    {
                        if (!character.IsDead())
                            character.SetHealth(Mathf.Max(character.GetHealth(),
                                character.GetMaxHealth() * 0.2f));
                        reviveZdo.Set(RevivePendingKey, false);
                        combat.ReviveAt = 0f;
                    }
                }
                else
                    combat.ReviveAt = 0f;

                // the ping: the area around beacon carriers near the local player is explored.
                if (Enabled && Player.m_localPlayer == character && Time.time >= _beaconNext)
                {
                    // _beaconNext is static, so the scan runs at most once a second. It runs only
                    // on the local player's own instance.
                    _beaconNext = Time.time + 1f;
                    foreach (Character other in Character.GetAllCharacters())
                    {
                        if (other == null || other.IsDead())
                            continue;
                        EliteRules.Elite otherElite = Of(other);
                        // 1600 is 40 squared, so carriers within 40 m of the player are counted.
                        // The area explored is centred on the carrier, not the player.
                        if (MutationRules.Has(otherElite.MutationIds, "M114")
                            && (other.transform.position - character.transform.position).sqrMagnitude <= 1600f)
                            ExploreAround(other.transform.position, 40f);
                    }
                }

                // tamed creatures never keep health above their cap.
                if (Owned(character) && character.IsTamed() && character.GetHealth() > character.GetMaxHealth())
                    character.SetHealth(character.GetMaxHealth());

                // the feast clears cold and freezing.
                if (Owned(character) && character.IsPlayer() && NearGift(character, "M116", 12f, false))
                {
                    SEMan statusEffects = character.GetSEMan();
                    if (statusEffects != null)
                    {
                        statusEffects.RemoveStatusEffect(ColdHash, true);
                        statusEffects.RemoveStatusEffect(FreezingHash, true);
                    }
                }

                // disabled: drop everything still pending.
                if (!Enabled)
                {
                    // Pending entries are dropped rather than frozen, so re-enabling does not
                    // resume half-finished heals or bursts.
                    ClearPending();
                    return;
                }
                float now = Time.time;
                // -- the once-a-second clock for pending heals, fields, dots, debuffs, bursts, echoes and trainers.
                if (now >= _hotClock)
                {
                    // _hotClock is static, so all the Tick calls below run once a second for the
                    // whole game. Whichever character's update first finds the clock due drives
                    // them.
                    _hotClock = now + 1f;
                    // The loop walks backwards so RemoveAt never shifts an entry that has not been
                    // visited yet.
                    for (int hi = PendingHots.Count - 1; hi >= 0; hi--)
                    {
                        HotState hot = PendingHots[hi];
                        // An entry is discarded without healing if its effect was switched off, or
                        // its target despawned, lost its network view or died.
                        if (!EffectOn(hot.Id) || hot.Target == null || hot.Target.m_nview == null
                            || !hot.Target.m_nview.IsValid() || hot.Target.IsDead())
                        {
                            PendingHots.RemoveAt(hi);
                            continue;
                        }
                        if (hot.PerSecond > 0f)
                            hot.Target.Heal(hot.PerSecond, true);
                        // Left counts whole ticks. Example: Left 5 and PerSecond 20 gives five
                        // heals of 20, so 100 in all, and the entry goes on the fifth tick.
                        hot.Left -= 1f;
                        if (hot.Left <= 0f)
                            PendingHots.RemoveAt(hi);
                    }
                    TickFields();
                    TickDots();
                    TickDebuffs();
                    TickBursts();
                    TickEchoes();
                    TickTrainers();
                }

                // From here on only the owning peer acts, and only for living non-players. Player
                // characters stop here after driving the shared clock.
                if (!Enabled || !character.m_nview.IsOwner() || character.IsDead() || character.IsPlayer())
                    return;
                // This timer is per creature, unlike the static clock above, so each elite's
                // one-second beat is phased from its own first tick.
                Timer timer = Timers.GetOrCreateValue(character);
                if (now < timer.Next)
                    return;
                timer.Next = now + 1f;
                // Called before the elite check, so ordinary creatures also refresh their hostile
                // auras once a second.
                RefreshHostileAuras(character);

                EliteRules.Elite elite = Effective(character.m_nview.GetZDO());
                if (!elite.Is)
                    return;
                // -- once a second: every effect reads the live bag so a mutation lost or
                // granted mid life changes the trait set on the next tick.
                float regen = EliteRules.RegenRate(elite.Level, elite.MutationIds);
                if (regen > 0f && character.GetHealth() < character.GetMaxHealth())
                    character.Heal(character.GetMaxHealth() * regen, false);

                if (MutationRules.ShieldFraction(elite.MutationIds) > 0f)
                {
                    // EnsureShield is called each tick before the lookup, so a creature that gains
                    // a shield mutation mid-life gets a shield state.
                    EnsureShield(character, elite);
                    if (Shields.TryGetValue(character, out ShieldState shield))
                    {
                        float recharge = MutationRules.ShieldRechargeSeconds(elite.MutationIds);
                        // The refill is all or nothing. Example: with a recharge of 5 and the last
                        // hit at t=100, the first tick at or after t=105 sets Remaining back to
                        // Max.
                        if (shield.Remaining < shield.Max && now - shield.LastHit >= recharge)
                            shield.Remaining = shield.Max;
                    }
                }

                float vitality = MutationRules.VitalityHealPerSecond(elite.MutationIds);
                if (vitality > 0f)
                {
                    float vitalityRadius = MutationRules.VitalityRadius(elite.MutationIds);
                    float vitalityRadiusSq = vitalityRadius * vitalityRadius;
                    // Players are healed here with no faction or tamed check; only distance and
                    // being alive count.
                    foreach (Player player in Player.GetAllPlayers())
                    {
                        if (player == null || player.IsDead())
                            continue;
                        if ((player.transform.position - character.transform.position).sqrMagnitude > vitalityRadiusSq)
                            continue;
                        player.Heal(vitality, false);
                    }
                }

                string[] ids = elite.MutationIds;
                float pestilence = MutationRules.PestilentDamagePerSecond(ids);
                if (pestilence > 0f)
                {
                    float pestilenceRadius = MutationRules.PestilentRadius(ids);
                    float pestilenceRadiusSq = pestilenceRadius * pestilenceRadius;
                    foreach (Character target in Character.GetAllCharacters())
                    {
                        if (target == null || target.IsDead())
                            continue;
                        // A currently tamed carrier hurts whatever MayAffect allows. An untamed
                        // one hurts only players, so wild creatures never poison each other.
                        if (TamedNow(character, SourceData(character), false) ? !MayAffect(character, target) : !target.IsPlayer())
                            continue;
                        if ((target.transform.position - character.transform.position).sqrMagnitude > pestilenceRadiusSq)
                            continue;
                        HurtCharacter(target, pestilence, DotKind.Poison, character, false, false);
                    }
                }

                // LeechingIdleHeal receives current and max health, the rate and whether the
                // creature has a target, and decides the idle heal from those.
                float idleHeal = MutationRules.LeechingIdleHeal(character.GetHealth(),
                    character.GetMaxHealth(), MutationRules.LeechingIdleRate(ids),
                    TargetOf(character) != null);
                if (idleHeal > 0f)
                    character.Heal(idleHeal, false);

                float trail = MutationRules.MiasmicTrailSeconds(ids);
                if (trail > 0f)
                {
                    Vector3 position = character.transform.position;
                    CombatState trailState = Combats.GetOrCreateValue(character);
                    // A new trail field is laid only when TrailDropDue accepts the distance in x
                    // and z from the last drop, with 2.5 as the step. HaveTrail starts false, so
                    // the first drop has no previous point. The position is recorded only when a
                    // field is laid.
                    if (MutationRules.TrailDropDue(trailState.HaveTrail, trailState.TrailPos.x, trailState.TrailPos.z, position.x, position.z, MutationRules.MiasmicTrailSpacing))
                    {
                        trailState.TrailPos = position;
                        trailState.HaveTrail = true;
                        AddField(character, "M12", trail, 8, 0f, true);
                    }
                }

                // the pending revive runs out or its mutation is gone: stand back up at a fraction.
                CombatState revive = Combats.GetOrCreateValue(character);
                // This is the owner-side fallback for a revive timer. It ends when its deadline
                // passes or when M77 is no longer in the bag. Only a creature held at about 1
                // health is lifted. Example: max 300 gives 60. A healthier creature just has the
                // timer cleared.
                if (revive.ReviveAt > 0f && (Time.time >= revive.ReviveAt || !MutationRules.Has(ids, "M77")))
                {
                    if (character.GetHealth() <= 1.01f)
                        character.SetHealth(Mathf.Max(character.GetHealth(), character.GetMaxHealth() * 0.2f));
                    revive.ReviveAt = 0f;
                }

                // the flame and frost fields around the carrier.
                if (MutationRules.Has(ids, "M82"))
                    AddField(character, "M82", 4f, 6, MutationRules.FlameIgniteDamage(ids), true);
                if (MutationRules.Has(ids, "M83"))
                {
                    AddField(character, "M83", MutationRules.FrostFieldSeconds, 6, 0f, true);
                    float frostHeal = MutationRules.FrostHeal(character.GetHealth(),
                        character.GetMaxHealth(), InOwnField(character, "M83"));
                    if (frostHeal > 0f)
                        character.Heal(frostHeal, false);
                }

                // the daytime heal: only while nobody is targeted.
                if (MutationRules.Has(ids, "M85") && EnvMan.instance != null && EnvMan.IsDay()
                    && TargetOf(character) == null)
                    character.Heal(character.GetMaxHealth() * 0.005f, false);

                // -- timed guards lapse.
                CombatState state = Combats.GetOrCreateValue(character);
                // Expired guards are zeroed, so other code can treat a non-zero value as active.
                if (Time.time >= state.TumblerInvulnUntil)
                    state.TumblerInvulnUntil = 0f;
                if (Time.time >= state.LastStandUntil)
                    state.LastStandUntil = 0f;
                // -- remember the creature's spawn point.
                EnsureSpawnPos(character, state);
                // -- M87 and M88 shake off burning and frost.
                if (MutationRules.Has(ids, "M87"))
                {
                    SEMan statusEffects = character.GetSEMan();
                    if (statusEffects != null && statusEffects.HaveStatusEffect(SEMan.s_statusEffectBurning))
                        statusEffects.RemoveStatusEffect(SEMan.s_statusEffectBurning, true);
                }
                if (MutationRules.Has(ids, "M88"))
                {
                    SEMan statusEffects = character.GetSEMan();
                    if (statusEffects != null && statusEffects.HaveStatusEffect(SEMan.s_statusEffectFrost))
                        statusEffects.RemoveStatusEffect(SEMan.s_statusEffectFrost, true);
                }
                // The three M91 values are read as damage, reach and cooldown. The cooldown is set
                // only when a hit lands, so a target out of reach is tried again on the next tick.
                if (MutationRules.Has(ids, "M91") && now >= state.CinderNext)
                {
                    Character cinderTarget = TargetOf(character);
                    float cinderRadius = MutationRules.Value(ids, "M91", 1);
                    if (cinderTarget != null && MayAffect(character, cinderTarget)
                        && (cinderTarget.transform.position - character.transform.position).sqrMagnitude <= cinderRadius * cinderRadius)
                    {
                        state.CinderNext = now + MutationRules.Value(ids, "M91", 2);
                        HurtCharacter(cinderTarget, MutationRules.Value(ids, "M91", 0), DotKind.Fire, character, false, false);
                    }
                }
                // -- cowing: the pulse staggers the targets in reach every few seconds.
                if (MutationRules.Has(ids, "M96") && now >= state.CowingNext)
                {
                    // The cooldown restarts as soon as the pulse is due, even if nobody is in
                    // reach.
                    state.CowingNext = now + MutationRules.Value(ids, "M96", 2);
                    float cowingRadius = MutationRules.Value(ids, "M96", 1);
                    foreach (Character target in Character.GetAllCharacters())
                    {
                        if (target == null || target.IsDead())
                            continue;
                        if (TamedNow(character, SourceData(character), false) ? !MayAffect(character, target) : !target.IsPlayer())
                            continue;
                        if ((target.transform.position - character.transform.position).sqrMagnitude > cowingRadius * cowingRadius)
                            continue;
                        // Blocking targets are not staggered. The push direction points from the
                        // carrier to the target.
                        if (!target.IsBlocking())
                            target.Stagger(target.transform.position - character.transform.position);
                    }
                }

                if (MutationRules.Has(ids, "M7") && now >= state.StampedeNext)
                {
                    // This opens a two-second stampede window each cooldown. The window itself is
                    // read outside this method.
                    state.StampedeUntil = now + 2f;
                    state.StampedeNext = now + MutationRules.StampedeCooldownSeconds(ids);
                }
                // blink and lunge each use their own cooldown.
                if (MutationRules.Has(ids, "M6"))
                {
                    Character blinkTarget = TargetOf(character);
                    float blinkDistance = blinkTarget != null
                        ? Vector3.Distance(character.transform.position, blinkTarget.transform.position) : 0f;
                    // For both blink and lunge, the cooldown starts only when the move reports
                    // success. A failed attempt is tried again on the next tick.
                    if (MutationRules.BlinkerDue(blinkTarget != null, blinkDistance, now, state.BlinkNext,
                            MutationRules.BlinkerMinRange(ids))
                        && Blink(character, MutationRules.BlinkerDistance(ids)))
                        state.BlinkNext = now + MutationRules.BlinkerCooldownSeconds(ids);
                }
                if (MutationRules.Has(ids, "M5") && now >= state.LungNext
                    && Lunge(character, MutationRules.LungingDistance(ids)))
                    state.LungNext = now + MutationRules.LungingCooldownSeconds(ids);
                if (MutationRules.Has(ids, "M33") && !state.BurrowerUsed
                    && character.GetHealth() <= character.GetMaxHealth() * MutationRules.BurrowerHealthThreshold(ids))
                {
                    // A random horizontal direction. The near-zero guard keeps Normalize from
                    // being handed a zero vector.
                    Vector3 side = new Vector3(Random.Range(-1f, 1f), 0f, Random.Range(-1f, 1f));
                    if (side.sqrMagnitude < 0.0001f) side = Vector3.forward;
                    side.Normalize();
                    // BurrowerUsed is set only on a successful move, so a blocked resurface is
                    // retried each tick while health stays under the threshold.
                    if (MoveBody(character,
                        character.transform.position + side * MutationRules.BurrowerResurfaceDistance(ids),
                        MutationMoveRules.KindBurrower, out _))
                        state.BurrowerUsed = true;
                }

                // dug in: standing still counts the seconds, moving resets.
                if (MutationRules.Has(ids, "M51"))
                {
                    Vector3 position = character.transform.position;
                    if (!state.DugInHavePos)
                    {
                        state.DugInLastPos = position;
                        state.DugInHavePos = true;
                        state.DugInStill = 0f;
                    }
                    else if ((position - state.DugInLastPos).sqrMagnitude < 0.01f)
                        state.DugInStill += 1;
                    else
                    {
                        state.DugInStill = 0f;
                        state.DugInLastPos = position;
                    }
                    state.DugInLastPos = position;
                }

                // the second wind: once, under the threshold, a heal spread over a few seconds.
                if (MutationRules.Has(ids, "M46") && !state.SecondWindUsed
                    && character.GetHealth() <= character.GetMaxHealth() * MutationRules.SecondWindThreshold(ids))
                {
                    // The flag is set before the heal is queued, so the second wind fires once per
                    // life. Example: max 1000, fraction 0.3 over 5 s gives 60 a second. The 0.1
                    // floor keeps the division off zero.
                    state.SecondWindUsed = true;
                    float windSeconds = Mathf.Max(0.1f, MutationRules.SecondWindSeconds(ids));
                    PendingHots.Add(new HotState
                    {
                        Id = "M46", Target = character, Left = windSeconds,
                        PerSecond = character.GetMaxHealth() * MutationRules.SecondWindHealFraction(ids) / windSeconds,
                    });
                }

                // the hardy: shorten burning, poison and frost, and pending dots.
                if (MutationRules.Has(ids, "M50"))
                {
                    float keep = MutationRules.HardyDurationReduction(ids);
                    if (keep > 0f)
                    {
                        SEMan statusEffects = character.GetSEMan();
                        if (statusEffects != null)
                        {
                            foreach (StatusEffect effect in statusEffects.GetStatusEffects())
                            {
                                if (effect == null) continue;
                                int hash = effect.NameHash();
                                if (hash != SEMan.s_statusEffectBurning && hash != SEMan.s_statusEffectPoison && hash != SEMan.s_statusEffectFrost)
                                    continue;
                                // Each tick takes keep/(1-keep) seconds off burning, poison and
                                // frost, so they run out in (1-keep) of their time. Example: keep
                                // 0.25 takes about 0.33 s a tick. The 0.01 floor keeps keep near 1
                                // from dividing by zero.
                                effect.SetDuration(effect.GetDuration() - keep / Mathf.Max(0.01f, 1f - keep));
                            }
                        }
                        for (int i = 0; i < PendingDots.Count; i++)
                        {
                            DotState dot = PendingDots[i];
                            if (dot.Target != character) continue;
                            // This compounds every tick. Example: keep 0.25 turns 8 s into 6, then
                            // 4.5.
                            dot.Left *= 1f - keep;
                            // The element is stored back into the list, which a value-type element
                            // would need for the change to hold.
                            PendingDots[i] = dot;
                        }
                    }
                }

                // the renewing: heal the allies in reach.
                float renewFraction = MutationRules.RenewingHealFraction(ids);
                if (renewFraction > 0f)
                {
                    float renewRadius = MutationRules.RenewingRadius(ids);
                    float renewRadiusSq = renewRadius * renewRadius;
                    // Each ally is healed by a share of its own cap, not the carrier's. The
                    // carrier itself and players are excluded.
                    foreach (Character ally in Character.GetAllCharacters())
                    {
                        if (ally == null || ally == character || ally.IsPlayer() || ally.IsDead()) continue;
                        if (!AllyOf(character, ally))
                            continue;
                        if ((ally.transform.position - character.transform.position).sqrMagnitude > renewRadiusSq)
                            continue;
                        ally.Heal(ally.GetMaxHealth() * renewFraction, false);
                    }
                }
            }

            [HarmonyPatch(typeof(Player), "UpdateStats", new System.Type[] { typeof(float) })]
            [HarmonyPrefix]
            private static void DreadStamina(Player __instance, out float? __state)
            {
                // The regen value is saved before any change and handed to the postfix through
                // Harmony's __state. It is saved even when the mod is disabled, so the restore
                // always sees the value from before this frame's prefix.
                __state = __instance != null ? __instance.m_staminaRegen : null;
                if (!Enabled || __instance == null)
                    return;
                float cut = BestPlayerAura(__instance, MutationRules.DreadStaminaRegenCut, MutationRules.DreadRadius);
                // The cut is capped at 99%, so some regen always remains. Example: cut 0.4 leaves
                // 60% of the stamina regen for this update.
                if (cut > 0f)
                    __instance.m_staminaRegen *= 1f - Mathf.Min(cut, 0.99f);
            }

            [HarmonyPatch(typeof(Player), "UpdateStats", new System.Type[] { typeof(float) })]
            [HarmonyPostfix]
            private static void DreadStaminaRestore(Player __instance, float? __state)
            {
                // -- the change is per frame and the saved value restores the cap exactly.
                if (__state.HasValue && __instance != null)
                    __instance.m_staminaRegen = __state.Value;
            }

            /// <summary>
            /// Multiplies the health regen multiplier only for the local player's effect manager;
            /// other characters' calls are left as they are.
            /// </summary>
            [HarmonyPatch(typeof(SEMan), "ModifyHealthRegen")]
            [HarmonyPostfix]
            private static void GrimPallRegen(SEMan __instance, ref float regenMultiplier)
            {
                if (!Enabled || __instance == null)
                    return;
                Player local = Player.m_localPlayer;
                if (local == null || local.GetSEMan() != __instance)
                    return;
                float cut = BestPlayerAura(local, MutationRules.GrimPallRegenCut, MutationRules.GrimPallRadius);
                // Example: cut 0.5 halves the multiplier, and a cut of 1.5 is capped to leave 1%.
                if (cut > 0f)
                    regenMultiplier *= 1f - Mathf.Min(cut, 0.99f);
            }

            [HarmonyPatch(typeof(Character), "OnDeath")]
            [HarmonyPrefix]
            private static void OnDeath(Character __instance)
            {
                // Called before every guard, so rally cleanup happens even when the mod is
                // disabled or the view is invalid.
                DropRally(__instance);
                if (!Enabled || __instance == null || __instance.m_nview == null || !__instance.m_nview.IsValid())
                    return;
                // only the owner runs the death effects.
                if (!__instance.m_nview.IsOwner() || __instance.m_nview.GetZDO() == null)
                    return;

                // -- grieving: allied M55 elites in reach get their grieving window.
                foreach (Character griever in Character.GetAllCharacters())
                {
                    // Each allied M55 elite uses its own grieving radius, measured from the dead
                    // creature.
                    if (griever == null || griever == __instance || griever.IsPlayer() || griever.IsDead() || griever.m_nview == null
                        || !griever.m_nview.IsValid())
                        continue;
                    if (!AllyOf(griever, __instance))
                        continue;
                    EliteRules.Elite grieverElite = Of(griever);
                    if (!grieverElite.Is || !MutationRules.Has(grieverElite.MutationIds, "M55"))
                        continue;
                    float griefRadius = MutationRules.GrievingRadius(grieverElite.MutationIds);
                    if ((griever.transform.position - __instance.transform.position).sqrMagnitude > griefRadius * griefRadius)
                        continue;
                    Combats.GetOrCreateValue(griever).GrievingUntil
                        = Time.time + MutationRules.GrievingSeconds(grieverElite.MutationIds);
                }

                ZDO zdo = __instance.m_nview.GetZDO();
                EliteRules.Elite elite = Effective(zdo);
                // The splinter generation is read from the dead creature's network data. A
                // non-elite with a generation above zero was itself spawned as brood and may split
                // again, using BroodIds and its generation.
                int generation = zdo.GetInt(SplinterGenKey, 0);
                if (!elite.Is)
                {
                    // a base creature can still carry a splinter generation.
                    if (generation > 0 && MutationOn("M14"))
                    {
                        int copies = MutationRules.SplinterCopies(BroodIds, generation);
                        if (copies > 0)
                            Brood(__instance, copies, MutationRules.SplinterHealthFraction(BroodIds, generation),
                                MutationRules.BroodAreaCap(BroodIds), generation);
                    }
                    return;
                }

                string[] ids = elite.MutationIds;
                // The killer is whatever the last hit's attacker is as a Character, or null. The
                // effects below check for null before using it.
                Character killer = __instance.m_lastHit != null ? __instance.m_lastHit.GetAttacker() : null;
                // -- the gifts and the death visuals.
                SendGifts(__instance, killer, ids);
                MutationVisuals.Died(__instance, ids);
                // -- the death fields.
                if (MutationRules.Has(ids, "M70"))
                    AddField(__instance, "M70", 5f, 3, 0f, false);
                if (MutationRules.Has(ids, "M76"))
                    AddField(__instance, "M76", 6f, 3, 0f, false);

                // Tamed status is taken at death and decides who counts as an ally or target for
                // the rattle, heal and retarget effects.
                bool tamedSource = TamedNow(__instance, SourceData(__instance), false);
                // -- M71: the killer is sundered.
                if (MutationRules.Has(ids, "M71") && killer != null && !killer.IsDead() && MayAffect(__instance, killer))
                    SetSunder(killer, 0.2f, 15f, "M71", __instance);
                // -- M78: a tamed carrier's winded end.
                if (MutationRules.Has(ids, "M78") && tamedSource)
                    AddWindedEnd(__instance, killer);
                // -- M107: the fallen carrier becomes the node its kind yields.
                if (MutationRules.Has(ids, "M107"))
                    SpawnHarvestNode(__instance);
                // -- M69: allies in reach are rallied.
                if (MutationRules.Has(ids, "M69"))
                    MwLog.Debug("death rattle: carrier " + __instance.name
                        + " died, tamed=" + tamedSource + " effectOn=" + EffectOn("M69"));
                // One pass over all characters serves M69, M72, M73, M74 and M75. The death rattle
                // is tested before the ownership filter, so it can reach characters this peer does
                // not own.
                foreach (Character other in Character.GetAllCharacters())
                {
                    if (other == null || other == __instance)
                        continue;
                    bool otherPlayer = other.IsPlayer();
                    float distance = Vector3.Distance(other.transform.position, __instance.transform.position);
                    // the death rattle reaches living allies within 15m.
                    if (!other.IsDead() && other.m_nview != null && other.m_nview.IsValid()
                        && MutationRules.Has(ids, "M69") && distance <= AllyOutgoingRules.DeathRattleRadius
                        && MutationTargetRules.IsAlly(tamedSource, other.m_faction == __instance.m_faction,
                            otherPlayer, other.IsTamed()))
                        GrantDeathRattle(__instance, other);
                    // The rest of the effects apply only to players or to characters this peer
                    // owns. Dead or invalid players are skipped too.
                    if (!otherPlayer && !Owned(other))
                        continue;
                    if (otherPlayer && (other.IsDead() || other.m_nview == null || !other.m_nview.IsValid()))
                        continue;
                    bool sameFaction = other.m_faction == __instance.m_faction;
                    // Allies within 12 m get 15% of their own cap. Example: max 200 heals 30.
                    if (MutationTargetRules.IsAlly(tamedSource, sameFaction, otherPlayer, other.IsTamed())
                        && MutationRules.Has(ids, "M72") && distance <= 12f)
                        other.Heal(other.GetMaxHealth() * 0.15f, false);
                    if (MutationRules.Has(ids, "M73") && distance <= 5f && MayAffect(__instance, other))
                        SetSlow(other, 0.3f, 3f, __instance, "M73");
                    if (MutationRules.Has(ids, "M74") && distance <= 5f && Owned(other) && MayAffect(__instance, other))
                        other.Stagger(other.transform.position - __instance.transform.position);
                    // -- M75: the survivors turn on the killer.
                    if (MutationRules.Has(ids, "M75") && distance <= 40f && killer != null
                        && (!tamedSource || (other.IsTamed() && MayAffect(__instance, killer))))
                    {
                        MonsterAI ai = other.GetComponent<MonsterAI>();
                        if (ai != null && ai.CanSeeTarget(killer))
                            ai.SetTarget(killer);
                    }
                }

                // -- M106: the killing player is healed over time.
                float gift = MutationRules.HealersGiftFraction(ids);
                if (gift > 0f && killer != null && killer.IsPlayer()
                    && killer.m_nview != null && killer.m_nview.IsValid())
                {
                    // The gift is spread over its duration. Example: gift 0.2 over 4 s for a max
                    // of 200 heals 10 a second. The 0.1 floor keeps the division off zero.
                    float giftSeconds = Mathf.Max(0.1f, MutationRules.HealersGiftSeconds(ids));
                    PendingHots.Add(new HotState
                    {
                        Id = "M106", Target = killer, Left = giftSeconds,
                        PerSecond = killer.GetMaxHealth() * gift / giftSeconds,
                    });
                }
                // -- M13: the corpse bursts after a fuse.
                float volatileDamage = MutationRules.VolatileDamage(ids);
                if (volatileDamage > 0f)
                    PendingBursts.Add(new BurstState
                    {
                        Position = __instance.GetCenterPoint(),
                        FireAt = Time.time + Mathf.Max(0.1f, MutationRules.VolatileFuseSeconds(ids)),
                        Id = "M13", Source = __instance,
                        SourceZdo = SourceIdentity(__instance), SourceTamed = tamedSource,
                        Damage = volatileDamage, Radius = MutationRules.VolatileRadius(ids),
                    });
                // -- M14: the carrier's brood.
                int broodCopies = MutationRules.SplinterCopies(ids, 0);
                if (broodCopies > 0)
                    Brood(__instance, broodCopies, MutationRules.SplinterHealthFraction(ids, 0),
                        MutationRules.BroodAreaCap(ids), 0);
                // -- M125: the bursting carrier, damage only, fused half a second.
                float bloatedDamage = MutationRules.BloatedDamage(ids);
                if (bloatedDamage > 0f)
                    PendingBursts.Add(new BurstState
                    {
                        Position = __instance.GetCenterPoint(),
                        FireAt = Time.time + MutationRules.BloatedFuseSeconds,
                        Id = "M125", Source = __instance,
                        SourceZdo = SourceIdentity(__instance), SourceTamed = tamedSource,
                        Damage = bloatedDamage, Radius = MutationRules.BloatedRadius(ids),
                    });
            }

            [HarmonyPatch(typeof(ZNetScene), "OnZDODestroyed")]
            [HarmonyPrefix]
            private static void RemoteDeathTells(ZNetScene __instance, ZDO zdo)
            {
                // For a living non-player elite whose network object is being removed, this plays
                // its death visuals. A character whose local death has already run is skipped.
                if (!Enabled || __instance == null || zdo == null)
                    return;
                ZNetView view = __instance.FindInstance(zdo);
                Character character = view != null ? view.GetComponent<Character>() : null;
                if (character == null || character.IsPlayer() || character.IsDead() || character.m_nview == null
                    || !character.m_nview.IsValid())
                    return;
                EliteRules.Elite elite = Of(character);
                if (elite.Is)
                    MutationVisuals.Died(character, elite.MutationIds);
            }

            [HarmonyPatch(typeof(CharacterDrop), "GenerateDropList")]
            [HarmonyPrefix]
            private static bool SplinterDrops(CharacterDrop __instance, ref List<KeyValuePair<GameObject, int>> __result, bool __runOriginal = true)
            {
                // If an earlier prefix has already skipped the original, this one also returns
                // false and leaves the result untouched.
                if (!__runOriginal) return false;
                // -- suppressed drops yield an empty list.
                if (!DropsSuppressed(__instance))
                    return true;
                // Returning false with an empty list skips the original drop generation, so
                // nothing drops.
                __result = new List<KeyValuePair<GameObject, int>>();
                return false;
            }
        }
    }
}
