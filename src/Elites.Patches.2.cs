/*
 * Harmony patches that make an elite creature's mutations take effect. They hook a character
 * taking damage, armor being applied, a humanoid blocking, the per-character fixed update and the
 * player's stat and health-regen updates. OnHitDebuffs runs on the peer that owns the victim and
 * applies the attacking elite's on-hit effects. Regen runs for every character each fixed update:
 * it handles owner changes, beacon lights and revive recovery, then advances the shared pending
 * lists (PendingHots, PendingDots and the other Tick helpers) once per second. After that, each
 * owned living creature gets its own once-per-second pass of passive mutations. The Dread prefix
 * and postfix must run as a pair, because the prefix changes a player field that only the postfix
 * puts back.
 */
using System;
using BepInEx.Configuration;
using HarmonyLib;
using CyriBex.Core;
using UnityEngine;

namespace CyriBex.Creatures;
public static partial class Elites
{
    private static partial class Patches
    {
        // Damage dealt BY an elite's mutations — passive, status and retaliation alike.
        [HarmonyPatch(typeof(Character), nameof(Character.RPC_Damage)), HarmonyPostfix]
        private static void OnHitDebuffs(Character __instance, HitData hit)
        {
            // Hits that IsMutationHit flags, and any hit arriving while _reflecting is set, return
            // here without a SkipNote. A null victim or hit also returns here, before anything
            // else is read.
            if (_reflecting || IsMutationHit(hit) || __instance == null || hit == null)
                return;
            if (!Enabled) { SkipNote(__instance, hit, "module off"); return; }
            // Effects are applied only where the victim's network view is valid and owned, so one
            // peer handles each hit rather than every client that sees it.
            if (__instance.m_nview == null || !__instance.m_nview.IsValid() || !__instance.m_nview.IsOwner()) { SkipNote(__instance, hit, "victim not owned here"); return; }
            if (__instance.IsDead()) { SkipNote(__instance, hit, "victim dead"); return; }
            var att = hit.GetAttacker();
            // A missing attacker is logged only when the victim is a player; other victims return
            // silently.
            if (att == null) { if (__instance.IsPlayer()) MwLog.Debug("elite contact: skipped, attacker not found for " + __instance.name); return; }
            var e = Of(att); if (!e.Is) { SkipNote(__instance, hit, "attacker is not an elite here"); return; }
            if (!MayAffect(att, __instance)) { MwLog.Debug("elite contact: skipped, " + att.name + " may not affect " + __instance.name); return; }
            var ids = e.MutationIds;
            // contact comes from HitAccepted and BlockHeld through
            // HitAcceptanceRules.ContactDebuff. Only Scorching (M79), Soaking (M92) and Hamstring
            // (M17) check it; every other mutation below applies whether or not the hit was kept
            // or blocked.
            var contact = HitAcceptanceRules.ContactDebuff(HitAccepted, BlockHeld);
            if (MutationRules.Has(ids, "M79") || MutationRules.Has(ids, "M92") || MutationRules.Has(ids, "M17"))
                MwLog.Debug("elite contact: victim=" + __instance.name + " attacker=" + att.name
                    + " kept=" + HitAccepted + " blockHeld=" + BlockHeld + " contact=" + contact
                    + " health=" + __instance.GetHealth().ToString("0.#") + " ranged=" + hit.m_ranged
                    + " ids=" + string.Join(",", ids));
            // Scorching also needs a melee hit, so ranged hits from the same elite never ignite.
            if (contact && MutationRules.Has(ids, "M79") && !hit.m_ranged)
            {
                // Scorching doesn't stack — refresh means a greatsword swing reads as one
                // hit of fire, not a burst of ticks that shred the victim.
                PendingDots.RemoveAll(d => d.Target == __instance && d.Kind == DotKind.Fire);
                // The second argument is damage per second and the third is seconds, as the
                // Venomous call below shows: 3 per second for 4 seconds, 12 fire damage in all per
                // refresh.
                AddDot(__instance, 3f, 4f, DotKind.Fire, "M79", att);
                MwLog.Debug("elite contact: Scorching applied to " + __instance.name
                    + " effectOn=" + EffectOn("M79"));
            }
            // A 20% roll on every hit, with no contact check: the victim is staggered with no
            // direction and takes a flat 6 bleed damage.
            if (MutationRules.Has(ids, "M80") && UnityEngine.Random.value < 0.20f)
            {
                __instance.Stagger(Vector3.zero);
                HurtCharacter(__instance, 6f, DotKind.Bleed, att);
            }
            // Crushing adds stagger damage only while the attacker is tamed. Its amount is the
            // same CrushingStamina value that Blocked drains from a blocking player.
            if (TamedNow(att, SourceData(att)) && MutationRules.Has(ids, "M16"))
                __instance.AddStaggerDamage(MutationRules.CrushingStamina(ids), hit.m_dir, hit);
            // While tamed, half the hit's total damage goes to the first other living character
            // within 5 m (25 is 5 squared) that MayAffect allows. For example, a 40-damage hit
            // sends 20 bleed to that one target, and the loop breaks after it.
            if (TamedNow(att, SourceData(att)) && MutationRules.Has(ids, "M81"))
            {
                // Tame half-damage spreads to one nearby foe instead of being lost.
                foreach (var other in Character.GetAllCharacters())
                    if (other != null && other != __instance && !other.IsDead() && MayAffect(att, other)
                        && (other.transform.position - __instance.transform.position).sqrMagnitude <= 25f)
                    {
                        HurtCharacter(other, hit.GetTotalDamage() * 0.5f, DotKind.Bleed, att);
                        break;
                    }
            }
            else if (MutationRules.Has(ids, "M81"))
            {
                // While untamed, the splash goes to the first living player within 5 m other than
                // the victim, and MayAffect is not consulted.
                foreach (var p in Player.GetAllPlayers())
                    if (p != null && p != __instance && !p.IsDead()
                        && (p.transform.position - __instance.transform.position).sqrMagnitude <= 25f)
                    {
                        HurtCharacter(p, hit.GetTotalDamage() * 0.5f, DotKind.Bleed, att);
                        break;
                    }
            }
            if (contact && MutationRules.Has(ids, "M92"))
            {
                var wetMan = __instance.GetSEMan();
                if (wetMan != null)
                {
                    // The wet status is added through the victim's SEMan, and its duration is set
                    // to value 0 of M92 whenever the add returns an effect.
                    var wet = wetMan.AddStatusEffect(SEMan.s_statusEffectWet, true);
                    if (wet != null) wet.SetDuration(MutationRules.Value(ids, "M92", 0));
                    MwLog.Debug("elite contact: Soaking applied to " + __instance.name
                        + " status=" + (wet != null) + " asked=" + MutationRules.Value(ids, "M92", 0)
                        + " remaining=" + (wet != null ? wet.GetRemaningTime().ToString("0.#") : "-"));
                }
            }
            // Rending stacks bleed up to RendingMaxStacks with its own per-second damage and
            // length, and no contact check.
            if (MutationRules.Has(ids, "M2"))
                AddBleed(__instance, MutationRules.RendingDamagePerSecond(ids), MutationRules.RendingSeconds(ids),
                    MutationRules.RendingMaxStacks(ids), att);
            if (MutationRules.Has(ids, "M3"))
            {
                var frac = MutationRules.VenomousFraction(ids);
                var secs = MutationRules.VenomousSeconds(ids);
                var dmg = hit.GetTotalDamage();
                // The guard keeps a zero length from dividing. For example, with fraction 0.5, 5
                // seconds and a 40-damage hit, that is 4 poison per second for 5 seconds, 20 in
                // all: the fraction of the hit spread over the time.
                if (frac > 0f && secs > 0f && dmg > 0f)
                    AddDot(__instance, dmg * frac / secs, secs, DotKind.Poison, "M3", att);
            }
            // Frostbitten slows by a fraction for a time, keyed by M4 so it can be told apart from
            // Snagging's slow.
            if (MutationRules.Has(ids, "M4"))
                SetSlow(__instance, MutationRules.FrostbittenSlowFraction(ids),
                    MutationRules.FrostbittenSeconds(ids), att, "M4");
            if (contact && MutationRules.Has(ids, "M17"))
            {
                SetHamper(__instance, MutationRules.HamstringJumpReduction(ids),
                    MutationRules.HamstringSeconds(ids), att);
                MwLog.Debug("elite contact: Hamstring applied to " + __instance.name
                    + " effectOn=" + EffectOn("M17") + " slow=" + MutationRules.HamstringJumpReduction(ids)
                    + " seconds=" + MutationRules.HamstringSeconds(ids));
            }
            // Snagging applies two separate effects, a slow and then a root, each with its own
            // duration.
            if (MutationRules.Has(ids, "M28"))
            {
                SetSlow(__instance, MutationRules.SnaggingSlowFraction(ids),
                    MutationRules.SnaggingSeconds(ids), att, "M28");
                SetRoot(__instance, MutationRules.SnaggingRootSeconds(ids), att);
            }
            if (MutationRules.Has(ids, "M21")) // Sundering — armor falls away, even through a block
                SetSunder(__instance, MutationRules.SunderingArmorReduction(ids),
                    MutationRules.SunderingSeconds(ids), "M21", att);
            // Cleave is handed the original hit plus a fraction and a radius, and works out any
            // spread damage from there.
            if (MutationRules.Has(ids, "M15"))
                Cleave(__instance, hit, MutationRules.CleavingFraction(ids), MutationRules.CleavingRadius(ids));
        }

        /// <summary>
        /// Runs before the game applies armor to a hit, lowering the armor value when the attacker
        /// is an elite with Piercing. For example, ignore 0.25 turns armor 40 into 30; zero or
        /// negative armor is left alone.
        /// </summary>
        [HarmonyPatch(typeof(HitData), nameof(HitData.ApplyArmor)), HarmonyPrefix]
        private static void ArmorPrefix(HitData __instance, ref float ac)
        {
            if (!Enabled || __instance == null || ac <= 0f) return;
            var att = __instance.GetAttacker(); if (att == null) return;
            var e = Of(att); if (!e.Is) return;
            var ignore = MutationRules.PiercingArmorIgnore(e.MutationIds);
            if (ignore > 0f) ac *= 1f - ignore;
        }

        /// <summary>
        /// BlockHeld is set on any successful block that lets 0.1 damage or less through. This
        /// happens before the Enabled and elite checks, so it is set even for ordinary attackers.
        /// </summary>
        [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.BlockAttack)), HarmonyPostfix]
        private static void Blocked(Humanoid __instance, HitData hit, Character attacker, bool __result)
        {
            // A block that leaves no damage through counts as held.
            if (__result && hit != null && hit.GetTotalDamage() <= 0.1f) BlockHeld = true;
            // The Crushing stamina drain needs a successful block, the module enabled and an elite
            // attacker.
            if (!__result || !Enabled || __instance == null || attacker == null || hit == null) return;
            var att = Of(attacker); if (!att.Is) return;
            var stamina = MutationRules.CrushingStamina(att.MutationIds);
            if (stamina <= 0f) return;
            // Stamina spend on a blocked hit — players only (creatures don't stamina).
            var player = __instance as Player;
            if (player == null) return;
            // Stamina is spent only on the peer that owns the blocking player's network view, so
            // the drain happens once.
            if (player.m_nview == null || !player.m_nview.IsValid() || !player.m_nview.IsOwner()) return;
            player.UseStamina(stamina);
        }

        /// <summary>
        /// Called for every character on every fixed update. The shared once-per-second work is
        /// gated by a single _hotClock, so it runs once per second in all however many characters
        /// call this.
        /// </summary>
        [HarmonyPatch(typeof(Character), nameof(Character.CustomFixedUpdate)), HarmonyPostfix]
        private static void Regen(Character __instance)
        {
            if (!CreatureSession.Allowed) return;
            var c = __instance;
            if (c == null || c.m_nview == null || !c.m_nview.IsValid()) return;
            // Combats holds one state entry per character. ls, trail, cs and ms below all fetch
            // that same entry.
            var ls = Combats.GetOrCreateValue(c);
            var zOwn = c.m_nview.GetZDO();
            if (zOwn != null)
            {
                var ownNow = zOwn.GetOwner();
                // The last owner id seen is stored. A change is logged only on a real handover (a
                // previous owner that isn't 0), and only by the peer that now owns the creature.
                if (ownNow != ls.SeenOwner)
                {
                    var previous = ls.SeenOwner;
                    ls.SeenOwner = ownNow;
                    if (previous != 0 && c.m_nview.IsOwner())
                    {
                        var tier = Read(zOwn);
                        if (tier.Is)
                            MwLog.Debug("elite owner: peer=" + ZNet.GetUID() + " owner=" + ownNow
                                + " level=" + tier.Level + " hp=" + c.GetHealth().ToString("0.##")
                                + " max=" + c.GetMaxHealth().ToString("0.##"));
                    }
                }
            }
            var e = Of(c);
            if (MutationRules.Has(e.MutationIds, "M114") && !c.IsDead())
            {
                // The beacon light is made once, as a child of the creature, and recorded in
                // BeaconLights. It is destroyed once the creature dies or no longer has M114.
                if (ls.Beacon == null)
                {
                    var b = new GameObject("CyriBex Beacon");
                    b.transform.SetParent(c.transform, false);
                    var lt = b.AddComponent<Light>();
                    lt.color = new Color(1f, 0.7f, 0.25f); lt.range = 12f; lt.intensity = 2f;
                    ls.Beacon = b;
                    BeaconLights.Add(b);
                }
            }
            else if (ls.Beacon != null) UnityEngine.Object.Destroy(ls.Beacon);
            // Only the owner keeps a revive timer; every other peer clears ReviveAt.
            if (!c.m_nview.IsOwner()) { ls.ReviveAt = 0f; }
            else
            {
                var zLast = c.m_nview.GetZDO();
                // RecoverRevive decides from the networked pending flag, whether a timer is
                // running, whether it has expired, and Enabled. When it says yes, a living
                // creature is raised to at least 20% of max health and the pending flag is
                // cleared.
                if (zLast != null && MutationRules.RecoverRevive(zLast.GetBool(RevivePendingKey), ls.ReviveAt > 0f, Time.time >= ls.ReviveAt, Enabled))
                {
                    if (!c.IsDead()) c.SetHealth(Mathf.Max(c.GetHealth(), c.GetMaxHealth() * 0.2f));
                    zLast.Set(RevivePendingKey, false);
                    ls.ReviveAt = 0f;
                }
            }

            // Only the local player's update does this, at most once a second: the map is revealed
            // 40 m around each living M114 elite within 40 m (1600 is 40 squared).
            if (Enabled && Player.m_localPlayer == c && Time.time >= _beaconNext)
            {
                _beaconNext = Time.time + 1f;
                foreach (var o in Character.GetAllCharacters())
                    if (o != null && !o.IsDead() && Of(o) is var oe && MutationRules.Has(oe.MutationIds, "M114")
                        && (o.transform.position - c.transform.position).sqrMagnitude <= 1600f)
                        ExploreAround(o.transform.position, 40f);
            }
            // A tamed creature's health is clamped so it never stays above its maximum.
            if (Owned(c) && c.IsTamed() && c.GetHealth() > c.GetMaxHealth())
                c.SetHealth(c.GetMaxHealth());
            // A player within 12 m of an M116 gift loses Cold and Freezing, and this is rechecked
            // on every fixed update.
            if (Owned(c) && c.IsPlayer() && NearGift(c, "M116", 12f, false))
            {
                var man = c.GetSEMan();
                if (man != null) { man.RemoveStatusEffect(ColdHash, true); man.RemoveStatusEffect(FreezingHash, true); }
            }
            // Disabled: no follow-up DoTs may continue either.
            if (!Enabled) { ClearPending(); return; }
            var t = Time.time;
            // The backward loop lets RemoveAt drop finished heals without skipping the next entry.
            // Each tick heals PerSecond and takes 1 from Left, so an entry with Left 5 heals five
            // times. Entries whose effect is switched off, or whose target is gone or dead, are
            // dropped without healing.
            if (t >= _hotClock)
            {
                _hotClock = t + 1f;
                for (int h = PendingHots.Count - 1; h >= 0; h--)
                {
                    var hot = PendingHots[h];
                    if (!EffectOn(hot.Id) || hot.Target == null || hot.Target.m_nview == null || !hot.Target.m_nview.IsValid() || hot.Target.IsDead()) { PendingHots.RemoveAt(h); continue; }
                    if (hot.PerSecond > 0f) hot.Target.Heal(hot.PerSecond, true);
                    hot.Left -= 1f;
                    if (hot.Left <= 0f) PendingHots.RemoveAt(h);
                }
                // The fields, DoTs, debuffs, bursts, echoes and trainers all advance on this same
                // once-per-second clock.
                TickFields(); TickDots(); TickDebuffs(); TickBursts(); TickEchoes(); TickTrainers();
            }

            // From here on, only living non-player creatures owned by this peer continue, each on
            // its own one-second timer held in Timers.
            if (!Enabled || !c.m_nview.IsOwner() || c.IsDead() || c.IsPlayer()) return;
            var state = Timers.GetOrCreateValue(c);
            if (t < state.Next) return;
            state.Next = t + 1f;
            RefreshHostileAuras(c);
            // Auras are refreshed before the elite check, so a creature that is not an elite still
            // gets RefreshHostileAuras before returning here.
            var life = Effective(c.m_nview.GetZDO()); if (!life.Is) return;
            var regen = EliteRules.RegenRate(life.Level, life.MutationIds);
            // Regen is a fraction of max health per second: a rate of 0.01 on 500 max heals 5 a
            // second, and only while the creature is hurt.
            if (regen > 0f && c.GetHealth() < c.GetMaxHealth())
                c.Heal(c.GetMaxHealth() * regen, false);
            if (MutationRules.ShieldFraction(life.MutationIds) > 0f)
            {
                // Shield bar — recharges only after going a while unhit.
                EnsureShield(c, life);
                if (Shields.TryGetValue(c, out var sh))
                {
                    var delay = MutationRules.ShieldRechargeSeconds(life.MutationIds);
                    // The shield refills all at once, and only after the recharge delay has passed
                    // since LastHit.
                    if (sh.Remaining < sh.Max && (t - sh.LastHit) >= delay) sh.Remaining = sh.Max;
                }
            }
            var vitality = MutationRules.VitalityHealPerSecond(life.MutationIds);
            if (vitality > 0f)
            {
                var vr = MutationRules.VitalityRadius(life.MutationIds);
                var vr2 = vr * vr;
                // Vitality heals every living player in range by a flat amount, not only the
                // creature's allies.
                foreach (var survivor in Player.GetAllPlayers())
                    if (survivor != null && !survivor.IsDead() && (survivor.transform.position - c.transform.position).sqrMagnitude <= vr2)
                        survivor.Heal(vitality, false);
            }
            var ids = life.MutationIds;
            var pestilent = MutationRules.PestilentDamagePerSecond(ids);
            if (pestilent > 0f)
            {
                var pr = MutationRules.PestilentRadius(ids); var pr2 = pr * pr;
                // While tamed, Pestilent hurts anything MayAffect allows. Otherwise it hurts only
                // players.
                foreach (var foe in Character.GetAllCharacters())
                    if (foe != null && !foe.IsDead() && (TamedNow(c, SourceData(c)) ? MayAffect(c, foe) : foe.IsPlayer())
                        && (foe.transform.position - c.transform.position).sqrMagnitude <= pr2)
                        HurtCharacter(foe, pestilent, DotKind.Poison, c);
            }
            // Whether the creature has a target is passed in, so LeechingIdleHeal can tell an idle
            // creature from one in a fight.
            var drained = MutationRules.LeechingIdleHeal(c.GetHealth(), c.GetMaxHealth(), MutationRules.LeechingIdleRate(ids), TargetOf(c) != null);
            if (drained > 0f) c.Heal(drained, false);
            var trailSeconds = MutationRules.MiasmicTrailSeconds(ids);
            if (trailSeconds > 0f)
            {
                var pos = c.transform.position;
                var trail = Combats.GetOrCreateValue(c);
                // A trail field is dropped when TrailDropDue judges, from the last drop point and
                // the current x and z with 2.5 as its threshold, that one is due. The position is
                // then saved for the next check.
                if (MutationRules.TrailDropDue(trail.HaveTrail, trail.TrailPos.x, trail.TrailPos.z, pos.x, pos.z, 2.5f))
                {
                    trail.TrailPos = pos; trail.HaveTrail = true;
                    AddField(c, "M12", trailSeconds, 8, 0f, damaging: true);
                }
            }
            var cs = Combats.GetOrCreateValue(c);
            // This is a fallback for revives. Once ReviveAt passes, or M77 is gone, a creature at
            // 1.01 health or less is raised to 20% of max (60 on 300), and the timer is cleared.
            if (cs.ReviveAt > 0f && (Time.time >= cs.ReviveAt || !MutationRules.Has(ids, "M77")))
            {
                if (c.GetHealth() <= 1.01f) c.SetHealth(Mathf.Max(c.GetHealth(), c.GetMaxHealth() * 0.2f));
                cs.ReviveAt = 0f;
            }
            if (MutationRules.Has(ids, "M82"))
                AddField(c, "M82", 4f, 6, MutationRules.FlameIgniteDamage(ids), damaging: true);
            if (MutationRules.Has(ids, "M83"))
            {
                AddField(c, "M83", 3f, 6, 0f, damaging: true);
                // Frost heals only as FrostHeal allows, which is told whether the creature is
                // standing in its own M83 field.
                var frostHeal = MutationRules.FrostHeal(c.GetHealth(), c.GetMaxHealth(), InOwnField(c, "M83"));
                if (frostHeal > 0f) c.Heal(frostHeal, false);
            }
            // Sunlit healing gives 0.5% of max per second, only by day and only with no target.
            if (MutationRules.Has(ids, "M85") && EnvMan.instance != null && EnvMan.IsDay() && TargetOf(c) == null)
                c.Heal(c.GetMaxHealth() * 0.005f, false);
            var ms = Combats.GetOrCreateValue(c);
            // Expired invulnerability and last-stand times are reset to 0, so a set value always
            // means an active window.
            if (Time.time >= ms.TumblerInvulnUntil) ms.TumblerInvulnUntil = 0f;
            if (Time.time >= ms.LastStandUntil) ms.LastStandUntil = 0f;
            EnsureSpawnPos(c, ms);
            if (MutationRules.Has(ids, "M87")) // Firewall — ignores its own fire
            {
                var man = c.GetSEMan();
                if (man != null && man.HaveStatusEffect(SEMan.s_statusEffectBurning))
                    man.RemoveStatusEffect(SEMan.s_statusEffectBurning, true);
            }
            if (MutationRules.Has(ids, "M88")) // Iceclad — ignores its own frost
            {
                var man = c.GetSEMan();
                if (man != null && man.HaveStatusEffect(SEMan.s_statusEffectFrost))
                    man.RemoveStatusEffect(SEMan.s_statusEffectFrost, true);
            }
            // Cinder uses three M91 values: 0 is damage, 1 is range and 2 is cooldown. The
            // cooldown starts only when a target in range is hit, so otherwise it tries again each
            // second.
            if (MutationRules.Has(ids, "M91") && t >= ms.CinderNext)
            {
                var target = TargetOf(c);
                var cr = MutationRules.Value(ids, "M91", 1);
                if (target != null && MayAffect(c, target) && (target.transform.position - c.transform.position).sqrMagnitude <= cr * cr)
                {
                    ms.CinderNext = t + MutationRules.Value(ids, "M91", 2);
                    HurtCharacter(target, MutationRules.Value(ids, "M91", 0), DotKind.Fire, c);
                }
            }
            if (MutationRules.Has(ids, "M96") && t >= ms.CowingNext)
            {
                // The Cowing cooldown is spent even when no one is in range. Anyone who is
                // blocking is spared, and the stagger pushes away from the creature.
                ms.CowingNext = t + MutationRules.Value(ids, "M96", 2);
                var wr = MutationRules.Value(ids, "M96", 1); var wr2 = wr * wr;
                foreach (var survivor in Character.GetAllCharacters())
                    if (survivor != null && !survivor.IsDead() && (TamedNow(c, SourceData(c)) ? MayAffect(c, survivor) : survivor.IsPlayer())
                        && (survivor.transform.position - c.transform.position).sqrMagnitude <= wr2 && !survivor.IsBlocking())
                        survivor.Stagger(survivor.transform.position - c.transform.position);
            }
            // Charges — the getaway and the punish window.
            if (MutationRules.Has(ids, "M7") && t >= ms.StampedeNext)
            {
                // Each cooldown opens a 2-second stampede window; StampedeUntil is only set here.
                ms.StampedeUntil = t + 2f;
                ms.StampedeNext = t + MutationRules.StampedeCooldownSeconds(ids);
            }
            if (MutationRules.Has(ids, "M6"))
            {
                var target = TargetOf(c);
                var dist = target != null ? Vector3.Distance(c.transform.position, target.transform.position) : 0f;
                // The blink cooldown starts only when Blink reports success, so a failed blink is
                // tried again next second.
                if (MutationRules.BlinkerDue(target != null, dist, t, ms.BlinkNext, MutationRules.BlinkerMinRange(ids)))
                    if (Blink(c, MutationRules.BlinkerDistance(ids)))
                        ms.BlinkNext = t + MutationRules.BlinkerCooldownSeconds(ids);
            }
            if (MutationRules.Has(ids, "M5") && t >= ms.LungNext
                && Lunge(c, MutationRules.LungingDistance(ids)))
                ms.LungNext = t + MutationRules.LungingCooldownSeconds(ids);
            if (MutationRules.Has(ids, "M33") && !ms.BurrowerUsed
                && c.GetHealth() <= c.GetMaxHealth() * MutationRules.BurrowerHealthThreshold(ids))
            {
                // Burrow out a little way off rather than through its own knees.
                var d = new Vector3(UnityEngine.Random.Range(-1f, 1f), 0f, UnityEngine.Random.Range(-1f, 1f));
                // A near-zero random direction would not normalize, so it falls back to forward.
                if (d.sqrMagnitude < 0.0001f) d = Vector3.forward;
                d.Normalize();
                // Burrower is marked used only when MoveBody succeeds. A failed move leaves it to
                // be tried on a later tick while health is still below the threshold.
                if (MoveBody(c, c.transform.position + d * MutationRules.BurrowerResurfaceDistance(ids), 4, out _))
                    ms.BurrowerUsed = true;
            }
            if (MutationRules.Has(ids, "M51"))
            {
                var here = c.transform.position;
                if (!ms.DugInHavePos) { ms.DugInLastPos = here; ms.DugInHavePos = true; ms.DugInStill = 0f; }
                else
                {
                    // DugInStill counts consecutive one-second ticks in which the creature moved
                    // less than 0.1 m (0.01 is 0.1 squared). Any larger move resets it to 0.
                    if ((here - ms.DugInLastPos).sqrMagnitude < 0.01f) { ms.DugInStill++; }
                    else { ms.DugInStill = 0f; ms.DugInLastPos = here; }
                }
                ms.DugInLastPos = here;
            }
            if (MutationRules.Has(ids, "M46") && !ms.SecondWindUsed
                && c.GetHealth() <= c.GetMaxHealth() * MutationRules.SecondWindThreshold(ids))
            {
                ms.SecondWindUsed = true;
                // The 0.1-second floor keeps the division defined. For example, 1000 max health,
                // fraction 0.3 and 5 seconds gives a heal of 60 per second for 5 ticks.
                float sws = Mathf.Max(0.1f, MutationRules.SecondWindSeconds(ids));
                PendingHots.Add(new HotState { Id = "M46", Target = c, Left = sws, PerSecond = c.GetMaxHealth() * MutationRules.SecondWindHealFraction(ids) / sws });
            }
            if (MutationRules.Has(ids, "M50"))
            {
                var frac = MutationRules.HardyDurationReduction(ids);
                if (frac > 0f)
                {
                    var man = c.GetSEMan();
                    if (man != null)
                        foreach (var stf in man.GetStatusEffects())
                        {
                            if (stf == null) continue;
                            var h = stf.NameHash();
                            if (h != SEMan.s_statusEffectBurning && h != SEMan.s_statusEffectPoison
                                && h != SEMan.s_statusEffectFrost) continue;
                            // Each second, Burning, Poison and Frost lose frac divided by (1 minus
                            // frac) seconds, with the divisor held at 0.01 or more. A frac of 0.2
                            // takes 0.25 s off per tick.
                            stf.SetDuration(stf.GetDuration() - frac / Mathf.Max(0.01f, 1f - frac));
                        }
                    for (int i = 0; i < PendingDots.Count; i++)
                    {
                        var d = PendingDots[i];
                        if (d.Target != c) continue;
                        // Pending DoTs on this creature shrink by the same fraction each tick. The
                        // changed entry is stored back into the list.
                        d.Left *= 1f - frac; PendingDots[i] = d;
                    }
                }
            }
            var renewing = MutationRules.RenewingHealFraction(ids);
            if (renewing > 0f)
            {
                // Only living allies, never players.
                var rr = MutationRules.RenewingRadius(ids); var rr2 = rr * rr;
                // Each nearby non-player ally is healed by a fraction of its own max health, not
                // the healer's.
                foreach (var o in Character.GetAllCharacters())
                    if (o != null && o != c && !o.IsPlayer() && !o.IsDead() && AllyOf(c, o)
                        && (o.transform.position - c.transform.position).sqrMagnitude <= rr2)
                        o.Heal(o.GetMaxHealth() * renewing, false);
            }
        }

        // Dread cuts the player's stamina regeneration for the duration of UpdateStats;
        // the postfix puts the original value back.
        [HarmonyPatch(typeof(Player), nameof(Player.UpdateStats), new Type[] { typeof(float) }), HarmonyPrefix]
        private static void DreadStamina(Player __instance, out float? __state)
        {
            // The original regen is captured before any early return, so the postfix can always
            // put it back, even when the module is disabled.
            __state = __instance != null ? (float?)__instance.m_staminaRegen : null;
            if (!Enabled || __instance == null) return;
            // Never the whole regen — the cut is capped at 99%.
            var dread = BestPlayerAura(__instance, MutationRules.DreadStaminaRegenCut, MutationRules.DreadRadius);
            // A dread of 0.5 halves stamina regen for this call. Dread of 1 or more is held to a
            // 99% cut.
            if (dread > 0f) __instance.m_staminaRegen *= 1f - Mathf.Min(dread, 0.99f);
        }

        [HarmonyPatch(typeof(Player), nameof(Player.UpdateStats), new Type[] { typeof(float) }), HarmonyPostfix]
        private static void DreadStaminaRestore(Player __instance, float? __state)
        {
            // The changed value must not outlive the call.
            if (__state.HasValue && __instance != null) __instance.m_staminaRegen = __state.Value;
        }

        // Grim Pall cuts the local player's health regeneration multiplier.
        [HarmonyPatch(typeof(SEMan), nameof(SEMan.ModifyHealthRegen)), HarmonyPostfix]
        private static void GrimPallRegen(SEMan __instance, ref float regenMultiplier)
        {
            // Only the local player's SEMan is changed; other characters' regen multipliers pass
            // through untouched.
            if (!Enabled || __instance == null) return;
            var local = Player.m_localPlayer;
            if (local == null || local.GetSEMan() != __instance) return;
            var pall = BestPlayerAura(local, MutationRules.GrimPallRegenCut, MutationRules.GrimPallRadius);
            // The cut multiplies whatever multiplier has already been built up, and is held below
            // 100% the same way as Dread.
            if (pall > 0f) regenMultiplier *= 1f - Mathf.Min(pall, 0.99f);
        }
    }
}
