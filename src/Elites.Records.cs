/*
 * Turns wild creatures into elites and keeps their state on the network object: the level, an
 * encoded mutation list, a lucky flag, a spawn point, a concealment deadline and lineage. Read and
 * Effective decode that state, and Read also migrates older records. Roll, ApplyLineage and Untier
 * write it through Write and then call Refit, which rebuilds maximum health and carries current
 * health across. The rest reads elites near a character to find the strongest rally, aura, vigil
 * or concealment effect, and it ages the shared pending lists of echoes, gifts, trainer buffs,
 * slows and hampers. Most writes happen only on the owner, and rolls also need server authority.
 */
using BepInEx.Bootstrap;
using HarmonyLib;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace CyriBex.Creatures
{
    public static partial class Elites
    {
        /// <summary>
        /// Recomputes the stored lucky flag on every creature this peer owns. The flag is true only
        /// when Read finds an elite and EffectiveLucky accepts the current mod switch, the M115
        /// switch and the decoded mutation list.
        /// </summary>
        private static void RefreshLucky()
        {
            if (!CreatureSession.Allowed) return;
            foreach (var c in Character.GetAllCharacters())
            {
                if (c == null || c.IsPlayer() || c.m_nview == null || !c.m_nview.IsValid() || !c.m_nview.IsOwner()) continue;
                var zdo = c.m_nview.GetZDO();
                if (zdo != null) zdo.Set("cyribex.lucky", Read(zdo).Is && MutationRules.EffectiveLucky(Enabled, MutationOn("M115"), MutationRules.Decode(zdo.GetString(MutationsKey, ""))));
            }
        }
        private static bool EffectOn(string id) => MutationPendingRules.Effective(Enabled, MutationOn(id));

        // mod off must strip every effect at once, not one per later frame
        private static void ClearPending()
        {
            Fields.Clear(); PendingBursts.Clear(); PendingDots.Clear(); PendingDebuffs.Clear();
            PendingHots.Clear(); PendingEchoes.Clear(); Gifts.Clear(); TrainerBuffs.Clear();
            _frostUntil = float.NegativeInfinity; _frostSource = ZDOID.None;
        }

        // GUI toggles land mid-flight: let go of any pending effect still
        // carrying a switched-off mutation (its ticks would otherwise
        // run out its duration despite the toggle)
        private static void CancelDisabledPending()
        {
            // With the whole mod off there is nothing to filter, so every pending effect is
            // dropped at once.
            if (!Enabled) { ClearPending(); return; }
            MutationPendingRules.CancelDisabled(Fields, f => f.Id, Enabled, MutationOn);
            MutationPendingRules.CancelDisabled(PendingBursts, b => b.Id, Enabled, MutationOn);
            MutationPendingRules.CancelDisabled(PendingDots, d => d.Id, Enabled, MutationOn);
            MutationPendingRules.CancelDisabled(PendingHots, h => h.Id, Enabled, MutationOn);
            MutationPendingRules.CancelDisabled(Gifts, g => g.Id, Enabled, MutationOn);
            // Debuff slots are filtered with an elapsed time of 0f, so the pass only applies the
            // per-slot test. A slot with no recorded source is judged by the M4 switch for slows
            // and the M21 switch for sunder.
            foreach (var debuff in PendingDebuffs)
            {
                debuff.Slow.Tick(0f, slot => MutationOn(slot.Source?.Id ?? "M4"));
                debuff.Sunder.Tick(0f, slot => MutationOn(slot.Source?.Id ?? "M21"));
            }
        }

        /// <summary>
        /// Narrows the stored mutation ids to those whose switch is currently on and puts the
        /// result in Mutations.
        /// </summary>
        internal static EliteRules.Elite Live(EliteRules.Elite elite) { elite.Mutations = MutationRules.Active(elite.MutationIds, MutationOn); return elite; }

        /// <summary>
        /// An unbound defer setting counts as false. StarModRules decides whether the detected star
        /// mod together with the setting makes this module step back.
        /// </summary>
        internal static bool StandingDown => StarModRules.StandsDown(_starDefer?.Value ?? false, _starMod);
        /// <summary>
        /// Does nothing until the defer setting is bound. Otherwise it looks for the star mod among
        /// the loaded plugin keys and reapplies the star-health patch to match.
        /// </summary>
        internal static void BindLevelMods()
        {
            if (_starDefer == null) return;
            _starMod = StarModRules.Detected(BepInEx.Bootstrap.Chainloader.PluginInfos.Keys);
            RefreshStarHealthPatch();
        }
        private static void RefreshStarDefer()
        {
            // Only matters when the star mod was detected; health is then re-fit under the new
            // stand-down state.
            if (!_starMod) return;
            RefreshStarHealthPatch();
            RefreshHealth(StandingDown);
        }

        /// <summary>
        /// Health, damage and drop steps fall back to 1, 0.25 and 1 when their settings are
        /// unbound, and each passes through StarModRules.Step with the stand-down state.
        /// </summary>
        internal static float HealthStep => StarModRules.Step(_health != null ? _health.Value : EliteRules.DefaultHealthStep, StandingDown);
        // clamped to 0..25%; 15% when the setting is not bound
        internal static float DefenseFraction() { if (_defense == null) return 0.15f; var raw = EliteRules.ServerOrDefault(ZNet.instance != null && ZNet.instance.IsServer(), _defense.ServerInEffect, CyriBex.Core.ModuleSetParity.ServerLacksCyriBex, _defense.Value, _defense.Default); if (raw < 0f) raw = 0f; if (raw > 25f) raw = 25f; return raw / 100f; }
        internal static float DamageStep => StarModRules.Step(_damage != null ? _damage.Value : 0.25f, StandingDown);
        internal static float DropStep => StarModRules.Step(_drops != null ? _drops.Value : 1f, StandingDown);

        internal static EliteRules.Elite Read(ZDO zdo)
        {
            // other modules' creatures are not elites of this module.
            if (!CreatureSession.Allowed || BossAspects.IsAspectSpawn(zdo) || IsDecoy(zdo) || HeadsmanSummons.IsSummon(zdo)) return default(EliteRules.Elite);
            // The null check comes after the early exit, so a null zdo that gets this far yields a
            // non-elite with an empty list.
            if (zdo == null) return new EliteRules.Elite { Mutations = new string[0] };
            // A level of 0 or below after clamping means the creature was rolled and came out
            // ordinary.
            var level = EliteRules.ClampLevel(zdo.GetInt(LevelKey, 0));
            if (level <= 0) return new EliteRules.Elite { Mutations = new string[0] };
            // If no encoded selection is stored, the ids are rebuilt from the older record by
            // ReadLegacySelection.
            bool stored = zdo.GetString(MutationsKey, out string encoded);
            var ids = stored ? SelectionRules(zdo).Decode(encoded)
                             : ReadLegacySelection(zdo, level);
            // Migration: the owner writes the rebuilt list and zeroes AffixKey, so later reads
            // take the stored path.
            if (!stored && zdo.IsOwner()) { zdo.Set(MutationsKey, MutationRules.Encode(ids)); zdo.Set(AffixKey, 0, false); }
            // The lucky flag is rewritten on every owner read, so it follows switch changes
            // without a separate pass.
            if (zdo.IsOwner()) zdo.Set("cyribex.lucky", MutationRules.EffectiveLucky(Enabled, MutationOn("M115"), ids));
            return new EliteRules.Elite { Level = level, Mutations = ids };
        }

        internal static EliteRules.Elite Of(Character c)
        {
            // While the mod is off, every creature reads as ordinary to callers that go through
            // Of.
            if (!Enabled || c == null || c.m_nview == null || !c.m_nview.IsValid()) return new EliteRules.Elite { Mutations = new string[0] };
            return Effective(c.m_nview.GetZDO());
        }

        /// <summary>
        /// An unbound inherit setting counts as on.
        /// </summary>
        internal static bool InheritOn => _inherit == null || _inherit.Value;

        internal static EliteRules.Elite Effective(ZDO zdo)
        {
            var read = Read(zdo);
            if (zdo == null || !read.Is) return read;
            // no stored selection: legacy elite with live config
            if (!zdo.GetString(MutationsKey, out string encoded)) { var legacy = Live(read); legacy.Mutations = EliteTameRules.ActiveMutations(zdo.GetBool(ZDOVars.s_tamed, false), legacy.MutationIds); return legacy; }
            // Stored selections resolve against the level, the tamed state and
            // _mutationGeneration, so the same record can give a different active set after a
            // generation change.
            return SelectionRules(zdo).Resolve(
                encoded, read.Level, zdo.GetBool(ZDOVars.s_tamed, false),
                _mutationGeneration, MutationOn);
        }

        /// <summary>
        /// Rolls are limited to wild, untamed non-boss creatures that are not players and have a
        /// valid network view. The clauses below also exclude aspect spawns, summons, decoys,
        /// splinters and prefab or faction pairs that EliteRules rejects.
        /// </summary>
        private static bool Eligible(Character c)
        {
            return c != null && !c.IsPlayer() && !c.IsBoss() && !c.IsTamed()
                && c.m_nview != null && c.m_nview.IsValid()
                // boss-aspect spawns are bosses, not elites
                && !BossAspects.IsAspectSpawn(c.m_nview.GetZDO())
                // Headsman summons are ritual, not ordinary wild spawns
                && !HeadsmanSummons.IsSummon(c.m_nview.GetZDO())
                // decoys are not elites
                && !IsDecoy(c.m_nview.GetZDO())
                // splinters carry a generation value and never roll elite
                && !MutationRules.SplinterNeverElite(c.m_nview.GetZDO().GetInt(SplinterGenKey, 0))
                && !EliteRules.NeverElite(Utils.GetPrefabName(c.gameObject), c.m_faction.ToString());
        }

        internal static int BiomeAt(UnityEngine.Vector3 pos)
        {
            // The world generator is preferred, and the heightmap lookup is the fallback when it
            // is absent.
            if (WorldGenerator.instance != null) return (int)WorldGenerator.instance.GetBiome(pos);
            return (int)Heightmap.FindBiome(pos);
        }

        /// <summary>
        /// Rebuilds maximum health and keeps current health consistent with it. Only the owner
        /// acts, and only while the session allows it.
        /// </summary>
        internal static void Refit(Character c, float previousMaximum = 0f, bool refreshStarBaseline = false)
        {
            if (!CreatureSession.Allowed) return;
            if (c == null || c.m_nview == null || !c.m_nview.IsValid() || c.m_nview.GetZDO() == null) return;
            var zdo = c.m_nview.GetZDO();
            if (zdo == null || !c.m_nview.IsOwner()) return;
            // A positive projected-health value takes the restore path below instead of plain
            // rescaling, and it is scaled by the day factor before being used as the old maximum.
            var projected = zdo.GetFloat(EliteHealthRules.ProjectedHealthKey, 0f);
            float dayFactor = DayScale.HealthFactor(c);
            // A caller-supplied previous maximum, such as Untier's value captured before the level
            // change, wins over the live one.
            float oldMax = EliteRules.RefitOldMaximum(projected * dayFactor, previousMaximum > 0f ? previousMaximum : c.GetMaxHealth());
            // When no health is stored, the creature is taken to be at full old maximum.
            float current = zdo.GetFloat(ZDOVars.s_health, out float stored) ? DayScaleRules.DisplayHealth(stored, dayFactor) : oldMax;
            // The projected value is consumed here, so a second Refit falls back to rescaling.
            if (projected > 0f) zdo.Set(EliteHealthRules.ProjectedHealthKey, 0f);
            // _inRefit marks the SetupMaxHealth call as internal. The finally block clears it even
            // if setup throws, so the flag cannot stay set.
            _inRefit = true;
            try
            {
                c.SetupMaxHealth();
                if (refreshStarBaseline) RefreshUnconfirmedStarMaximum(c, zdo);
            }
            finally { _inRefit = false; }
            float newMax = c.GetMaxHealth();
            // Projected health is restored with the tame health factor; otherwise current health
            // is rescaled from the old maximum to the new one.
            float next = projected > 0f ? EliteRules.RestoreProjectedHealth(current, oldMax, newMax, TameHealthFactor(c))
                                   : EliteRules.RescaleHealth(current, oldMax, newMax);
            DayScale.WriteHealth(c, zdo, next);
            NoteHealth(c, zdo);
        }

        private static void NoteHealth(Character c, ZDO zdo)
        {
            if (c == null || zdo == null) return;
            var read = Read(zdo);
            if (!read.Is) return;
            // Debug line comparing the base maximum, the elite multiplier and the resulting
            // maximum for this peer and owner.
            CyriBex.Core.MwLog.Debug("elite health: peer=" + ZNet.GetUID() + " owner=" + zdo.GetOwner() + " level=" + read.Level + " base=" + c.GetMaxHealthBase().ToString("0.##") + " mult=" + EliteRules.HealthMultiplier(read.Level, read.MutationIds, HealthStep).ToString("0.##") + " max=" + c.GetMaxHealth().ToString("0.##") + " hp=" + c.GetHealth().ToString("0.##"));
        }

        private static void Write(ZDO zdo, EliteRules.Elite elite)
        {
            if (!CreatureSession.Allowed) return;
            // Under server authority the authority record is dropped and observed again, so it
            // reflects the new level and mutations before the keys change.
            if (ServerAuthority)
            {
                Authority.Remove(zdo.m_uid);
                Authority.Observe(zdo.m_uid, zdo.GetPrefab(), elite, false, true);
                ObserveCub(zdo, false);
            }
            zdo.Set(LevelKey, elite.Level);
            zdo.Set(MutationsKey, MutationRules.Encode(elite.MutationIds));
            zdo.Set("cyribex.lucky", elite.Is && MutationRules.EffectiveLucky(Enabled, MutationOn("M115"), elite.MutationIds));
            // AffixKey is zeroed on every write, the same as in Read's migration step.
            zdo.Set(AffixKey, 0, false);

            // An aura-capable elite changes what the aura scan finds, so its cached result is
            // invalidated.
            if (elite.Is && IsAuraCandidate(zdo, out _)) AuraScan.Invalidate();
        }
        private static void EnsureSpawnPos(Character c, CombatState state)
        {
            if (!CreatureSession.Allowed) return;
            if (state.HaveSpawn || c == null || c.m_nview == null || !c.m_nview.IsValid()) return;
            var zdo = c.m_nview.GetZDO();
            if (zdo == null) return;
            // A stored zero vector counts as unset. A new spawn point comes from the current
            // position and is persisted only by the owner.
            if (zdo.GetVec3(SpawnPosKey, out Vector3 stored) && stored != Vector3.zero) state.SpawnPos = stored;
            else { state.SpawnPos = c.transform.position; if (zdo.IsOwner()) zdo.Set(SpawnPosKey, state.SpawnPos); }
            state.HaveSpawn = true;
        }

        // concealed elite stays hidden beyond its range until revealed.
        internal static bool VeiledHiddenFrom(Character creature, UnityEngine.Component viewer)
        {
            // A null viewer, a disabled mod or the M94 switch being off all mean the creature is
            // visible.
            if (viewer == null || !Enabled || !MutationOn("M94")) return false;
            // Without a ZNet instance the reveal deadline is not checked at all.
            if (ZNet.instance != null && EliteRules.Revealed(ZNet.instance.GetTimeSeconds(), VeiledRevealUntil(creature))) return false;
            var def = MutationCatalog.Get("M94");
            // The distance is compared squared against catalog value A. For example, A = 30 hides
            // the creature beyond a squared distance of 900.
            return (creature.transform.position - viewer.transform.position).sqrMagnitude > (def.A * def.A);
        }
        private static double VeiledRevealUntil(Character c)
        {
            if (c == null || c.m_nview == null || !c.m_nview.IsValid()) return 0;
            var zdo = c.m_nview.GetZDO();
            // The deadline is stored as whole milliseconds, so 125500 reads back as 125.5 seconds.
            // A missing key reads as 0, meaning not revealed.
            return zdo == null ? 0 : zdo.GetLong(VeiledUntilKey, 0) / 1000.0;
        }
        private static void RevealVeiled(Character c, float seconds)
        {
            if (!CreatureSession.Allowed) return;
            if (c == null || c.m_nview == null || !c.m_nview.IsValid() || !c.m_nview.IsOwner()) return;
            var zdo = c.m_nview.GetZDO();
            if (zdo == null || ZNet.instance == null) return;
            // Writes the new deadline in milliseconds, truncated to a long. Only the owner writes
            // it.
            zdo.Set(VeiledUntilKey, (long)(EliteRules.RevealDeadline(ZNet.instance.GetTimeSeconds(), seconds) * 1000.0));
        }

        private static void ExploreAround(Vector3 pos, float radius)
        {
            if (Minimap.instance == null || radius <= 0f) return;
            // The Minimap Explore method is looked up by reflection once and cached. If it is not
            // found, the call below does nothing and the lookup is tried again next time.
            if (_minimapExplore == null) _minimapExplore = AccessTools.Method(typeof(Minimap), "Explore", new[] { typeof(Vector3), typeof(float) });
            _minimapExplore?.Invoke(Minimap.instance, new object[] { pos, radius });
        }

        // fire each echo once its time has come
        private static void TickEchoes()
        {
            float now = UnityEngine.Time.time;
            // The list is walked backwards so RemoveAt does not skip the next entry.
            for (int i = PendingEchoes.Count - 1; i >= 0; i--)
            {
                var echo = PendingEchoes[i];
                if (now < echo.FireAt) continue;
                // An echo is removed before its checks, so one blocked by a switch or by
                // PendingMayAffect is dropped, not kept for later.
                PendingEchoes.RemoveAt(i);
                var target = echo.Target;
                if (EffectOn("M100") && PendingMayAffect(echo.Source, echo.SourceTamed, target, echo.SourceZdo))
                    if (target != null && !target.IsDead() && target.m_nview != null && target.m_nview.IsValid()) HurtCharacter(target, echo.Damage, DotKind.Bleed, echo.Source, echo.SourceTamed);
            }
        }

        // duration upkeep for gifts, beacon lights and trainer buffs
        private static void TickTrainers()
        {
            // Gifts whose target is no longer owned here expire early, the same as timed-out ones.
            Gifts.RemoveAll(g => !Owned(g.Target) || g.Until <= UnityEngine.Time.time);
            // Destroyed Unity lights compare equal to null, so this prunes lights whose objects
            // are gone.
            BeaconLights.RemoveAll(light => light == null);
            float now = UnityEngine.Time.time;
            for (int i = TrainerBuffs.Count - 1; i >= 0; i--) if (TrainerBuffs[i].Target == null || now >= TrainerBuffs[i].Until) TrainerBuffs.RemoveAt(i);
        }
        private static float TrainerBonus(Character c)
        {
            if (!EffectOn("M103") || c == null) return 0f;
            float now = UnityEngine.Time.time;
            // Returns the bonus of the first live entry for this character; later entries for the
            // same target are not consulted.
            for (int i = 0; i < TrainerBuffs.Count; i++) if (TrainerBuffs[i].Target == c && now < TrainerBuffs[i].Until) return TrainerBuffs[i].Bonus;
            return 0f;
        }
        /// <summary>
        /// Picks the highest M109 value at index 0 among owned, living elites whose index 2 radius
        /// reaches the player. The result is 0 if none do.
        /// </summary>
        private static float HearthComfortNear(Character player)
        {
            if (player == null) return 0f;
            float best = 0f;
            foreach (var c in Character.GetAllCharacters())
            {
                if (!Owned(c) || c.IsPlayer() || c.IsDead()) continue;
                var elite = Of(c);
                if (!elite.Is || !MutationRules.Has(elite.MutationIds, "M109")) continue;
                float radius = MutationRules.Value(elite.MutationIds, "M109", 2);
                // Distances are compared squared. For example, a radius of 8 admits a squared
                // distance up to 64.
                if ((c.transform.position - player.transform.position).sqrMagnitude > radius * radius) continue;
                best = Mathf.Max(best, MutationRules.Value(elite.MutationIds, "M109", 0));
            }
            return best;
        }

        private static void Roll(Character c)
        {
            if (!ServerAuthority || !Eligible(c)) return;
            if (!c.m_nview.IsOwner()) return;
            var zdo = c.m_nview.GetZDO();
            if (zdo == null) return;
            // -1 means never rolled, while 0 means rolled and ordinary. A creature that was
            // already rolled is only re-read, which lets Read migrate its record.
            if (zdo.GetInt(LevelKey, -1) != -1) { Read(zdo); return; }
            EliteRules.Elite elite;
            // A forced elite is applied even while the mod is off. A normal roll needs the mod
            // enabled.
            if (Forced.HasValue) elite = Forced.Value;
            else { if (!Enabled) return; elite = RollNew(c.transform.position, zdo.GetPrefab(), _raidSpawn || RaidCandidate(zdo)); }
            // Forced elites still pass through the raid limit, and rolled ones are assumed to come
            // out of RollNew already limited.
            if (Forced.HasValue) elite = LimitRaid(elite, c.transform.position, _raidSpawn || RaidCandidate(zdo));
            if (elite.Mutations == null) elite.Mutations = new string[0];
            Write(zdo, elite);
            // Only elites record a spawn point and get their health re-fit here.
            if (elite.Is) { zdo.Set(SpawnPosKey, c.transform.position); Refit(c); }
        }

        private static void ApplyLineage(Character child, Character parent, int kind)
        {
            if (!Enabled) return;
            if (child.m_nview == null || !child.m_nview.IsValid() || !child.m_nview.IsOwner()) return;
            if (parent.m_nview == null || !parent.m_nview.IsValid()) return;
            var childZdo = child.m_nview.GetZDO(); var parentZdo = parent.m_nview.GetZDO();
            // The parent's id is stored as its user part and its numeric part, which is cast to
            // long, along with the lineage kind. Any owner writes these, but only server authority
            // rolls the inherited elite below.
            childZdo.Set(LineageUserKey, parentZdo.m_uid.UserID);
            childZdo.Set(LineageIdKey, (long)parentZdo.m_uid.ID);
            childZdo.Set(LineageKindKey, kind);
            if (!ServerAuthority) return;
            var plan = CurrentPlan();
            // The child's elite comes from the parent's stored record, the current plan's level
            // cap and mutation percent, the inherit setting and a Unity random source.
            Write(childZdo, EliteTameRules.Lineage(
                kind, Read(parentZdo), plan.MaxLevel, InheritOn,
                () => UnityEngine.Random.value, plan.MutationPercent));
            Refit(child);
        }

        // remove elite wholly
        private static void Untier(Character c)
        {
            if (c.m_nview == null || !c.m_nview.IsValid() || !c.m_nview.IsOwner()) return;
            var zdo = c.m_nview.GetZDO();
            // Creatures that were never rolled or are already ordinary are left alone.
            if (zdo == null || zdo.GetInt(LevelKey, 0) <= 0) return;
            // The maximum is captured before the write so that Refit rescales from the elite's
            // maximum.
            var previousMax = c.GetMaxHealth();
            Write(zdo, new EliteRules.Elite { Level = 0, Mutations = new string[0] });
            // Drops the creature from the rally cache now that it has no mutations.
            NoteRally(c);
            Refit(c, previousMax);
        }

        // diagnostic summary of one creature
        internal static string Describe(Character c)
        {
            if (c == null || c.m_nview == null || !c.m_nview.IsValid()) return "invalid";
            var zdo = c.m_nview.GetZDO(); var elite = Read(zdo); var mutations = elite.MutationIds;
            return Utils.GetPrefabName(c.gameObject) + " type=" + c.GetType().Name
                + " elite=" + elite.Level + " mutations=" + MutationRules.DescribeIds(mutations)
                + " names=" + MutationRules.DescribeNames(mutations)
                + " stars=" + (c.GetLevel() - 1)
                + " tamed=" + c.IsTamed()
                + " hp=" + c.GetHealth().ToString("0") + "/" + c.GetMaxHealth().ToString("0")
                + " full=" + (c.GetHealth() >= c.GetMaxHealth())
                + " stored=" + (zdo.GetFloat(ZDOVars.s_health, -1f) >= 0f)
                + " hpx=" + (c.GetMaxHealth() / (c.GetMaxHealthBase() * c.GetLevel())).ToString("0.00")
                + " speed=" + EliteRules.SpeedMultiplier(elite.Level, mutations).ToString("0.00")
                + " move=" + c.GetAttackSpeedFactorMovement().ToString("0.00")
                + " flies=" + c.IsFlying()
                + " damage=" + EliteRules.DamageMultiplier(elite.Level, DamageStep).ToString("0.00")
                + " drops=" + EliteRules.DropMultiplier(elite.Level, DropStep).ToString("0.00")
                + " active=" + Enabled;
        }

        // Rallying carrier cache, rebuilt from the scene. The damage reader
        // lazily drops invalid, dead or no longer Rallying entries.
        internal static void RefreshRally()
        {
            RallyCarriers.Clear();
            // Rebuilds the cache from scratch; NoteRally adds only current carriers.
            foreach (var c in Character.GetAllCharacters()) NoteRally(c);
        }
        // keeps one character's cache entry in step: enabled, living Rallying carriers only
        private static void NoteRally(Character c)
        {
            if (c == null) return;
            bool carries = c.m_nview != null && c.m_nview.IsValid()
                && AllyOutgoingRules.RallyCarrier(
                    Enabled, !c.IsDead(), Of(c).MutationIds);
            // The IndexOf check keeps each character in the cache at most once.
            int index = RallyCarriers.IndexOf(c);
            if (carries) { if (index < 0) RallyCarriers.Add(c); }
            else if (index >= 0) RallyCarriers.RemoveAt(index);
        }
        /// <summary>
        /// Removes the character from the rally cache directly, with no mutation check.
        /// </summary>
        private static void DropRally(Character c) { if (c != null) RallyCarriers.Remove(c); }
        private static float RallyBonusNear(Character attacker)
        {
            if (attacker == null) return 0f;
            float best = 0f;
            // Walks the cache backwards so that pruning during the scan is safe. Dead or invalid
            // entries and carriers whose rally bonus is now zero are removed. Ones that are merely
            // out of range or not allied stay in the cache.
            for (int i = RallyCarriers.Count - 1; i >= 0; i--)
            {
                var c = RallyCarriers[i];
                if (c == null || c.IsDead() || c.m_nview == null || !c.m_nview.IsValid()) { RallyCarriers.RemoveAt(i); continue; }
                // A carrier never boosts itself or a player, and only allies of the attacker
                // count.
                if (c == attacker || c.IsPlayer() || !AllyOf(c, attacker)) continue;
                var mutations = Of(c).MutationIds;
                float bonus = MutationRules.RallyingDamageBonus(mutations);
                if (bonus <= 0f) { RallyCarriers.RemoveAt(i); continue; }
                float radius = MutationRules.RallyingRadius(mutations);
                if ((c.transform.position - attacker.transform.position).sqrMagnitude > radius * radius) continue;
                if (bonus > best) best = bonus;
            }
            return best;
        }

        /// <summary>
        /// Returns the highest positive aura value among living, allied elites near the subject,
        /// excluding the subject, for the getters passed in. An entry is skipped when its value or
        /// radius is zero or below.
        /// </summary>
        private static float BestAllyAura(Character subject, Func<IList<string>, float> valueOf, Func<IList<string>, float> radiusOf)
        {
            if (!Enabled || subject == null) return 0f;
            float best = 0f;
            foreach (var c in NearbyAuraCarriers())
            {
                if (c == null || c == subject || c.IsPlayer() || c.IsDead() || c.m_nview == null || !c.m_nview.IsValid() || !AllyOf(c, subject)) continue;
                var elite = Of(c);
                if (!elite.Is) continue;
                var mutations = elite.MutationIds;
                float value = valueOf(mutations); if (value <= 0f) continue;
                float radius = radiusOf(mutations); if (radius <= 0f) continue;
                if ((c.transform.position - subject.transform.position).sqrMagnitude > radius * radius) continue;
                if (value > best) best = value;
            }
            return best;
        }

        /// <summary>
        /// Player-side version of the scan above. It uses MayAffect instead of AllyOf and does
        /// nothing for non-players.
        /// </summary>
        private static float BestPlayerAura(Character player, Func<IList<string>, float> valueOf, Func<IList<string>, float> radiusOf)
        {
            if (!Enabled || player == null || !player.IsPlayer()) return 0f;
            float best = 0f;
            foreach (var c in NearbyAuraCarriers())
            {
                if (c == null || c.IsPlayer() || c.IsDead() || !MayAffect(c, player)
                    || c.m_nview == null || !c.m_nview.IsValid()) continue;
                var elite = Of(c);
                if (!elite.Is) continue;
                var mutations = elite.MutationIds;
                float value = valueOf(mutations); if (value <= 0f) continue;
                float radius = radiusOf(mutations); if (radius <= 0f) continue;
                if ((c.transform.position - player.transform.position).sqrMagnitude > radius * radius) continue;
                if (value > best) best = value;
            }
            return best;
        }

        /// <summary>
        /// Scans every character, not the aura carrier list, and returns on the first allied elite
        /// whose vigil radius reaches the subject. The boundary is inclusive.
        /// </summary>
        private static bool NearVigil(Character subject)
        {
            if (subject == null) return false;
            foreach (var c in Character.GetAllCharacters())
            {
                if (c == null || c == subject || c.IsPlayer() || c.IsDead() || c.m_nview == null || !c.m_nview.IsValid() || !AllyOf(c, subject)) continue;
                var elite = Of(c);
                if (!elite.Is) continue;
                float radius = MutationRules.VigilRadius(elite.MutationIds); if (radius <= 0f) continue;
                if ((c.transform.position - subject.transform.position).sqrMagnitude <= radius * radius) return true;
            }
            return false;
        }

        /// <summary>
        /// The M65 catalog value B is a fixed range shared by every carrier. The result is the
        /// largest detection cut among carriers in that range that may affect the subject.
        /// </summary>
        private static float VeiledPackCutNear(Character subject)
        {
            if (!Enabled || subject == null) return 0f;
            if (!MutationCatalog.TryGet("M65", out var def)) return 0f;
            float rangeSqr = def.B * def.B, best = 0f;
            foreach (var c in NearbyAuraCarriers("M65"))
            {
                if (c == null || c.IsPlayer() || c.IsDead()) continue;
                // The cheap squared-distance test runs before MayAffect and the view checks.
                if ((c.transform.position - subject.transform.position).sqrMagnitude > rangeSqr
                    || !MayAffect(c, subject) || c.m_nview == null || !c.m_nview.IsValid()) continue;
                var elite = Of(c);
                if (!elite.Is) continue;
                float cut = MutationRules.VeiledPackDetectionCut(elite.MutationIds);
                if (cut > best) best = cut;
            }
            return best;
        }

        private static void EnsureShield(Character c, EliteRules.Elite elite)
        {
            // The shield pool equals maximum health times the shield fraction, so 1000 health with
            // a fraction of 0.2 gives 200.
            float fraction = MutationRules.ShieldFraction(elite.MutationIds);
            if (fraction <= 0f) return;
            var shield = Shields.GetOrCreateValue(c);
            float max = c.GetMaxHealth() * fraction;
            // A change in maximum, for example after Refit moves 1000 to 1200, refills the shield
            // to the new size of 240 and restarts its last-hit time.
            if (!shield.Ready || shield.Max != max) { shield.Max = max; shield.Remaining = max; shield.Ready = true; shield.LastHit = UnityEngine.Time.time; }
        }

        /// <summary>
        /// Finds the single state for this target by linear search, creating and registering one on
        /// first use.
        /// </summary>
        private static DebuffState Debuff(Character target)
        {
            for (int i = 0; i < PendingDebuffs.Count; i++) if (PendingDebuffs[i].Target == target) return PendingDebuffs[i];
            var state = new DebuffState { Target = target };
            PendingDebuffs.Add(state);
            return state;
        }

        private static void SetSlow(Character target, float factor, float seconds, Character source = null, string id = "M4")
        {
            if (!EffectOn(id) || target == null || factor <= 0f || seconds <= 0f) return;
            // Players other than the local one get the slow sent to them instead of being tracked
            // here.
            if (target is Player player && player != Player.m_localPlayer) { SendSlow(player, source, factor, seconds); return; }
            var toughness = Of(target);
            // Unyielding shortens the duration by its reduction fraction: with 0.3, a 10 second
            // slow becomes 7 seconds.
            if (toughness.Is && MutationRules.Has(toughness.MutationIds, "M53")) seconds *= 1f - MutationRules.UnyieldingDurationReduction(toughness.MutationIds);
            var state = Debuff(target);
            // A creature slowing itself through M77 is recorded with no source form.
            var form = source == target && id == "M77" ? null : source;
            state.Slow.Grant(MutationPendingRules.DeathDebuff(id), CaptureDebuffSource(form, id),
                  factor, seconds);
        }

        private static void SetHamper(Character target, float slow, float seconds, Character source)
        {
            if (!EffectOn("M17") || target == null || seconds <= 0f) return;
            var toughness = Of(target);
            if (toughness.Is && MutationRules.Has(toughness.MutationIds, "M53")) seconds *= 1f - MutationRules.UnyieldingDurationReduction(toughness.MutationIds);
            var state = Debuff(target);
            // The newest hamper replaces the source, its identity, its tamed flag and the slow
            // amount.
            state.HamperSource = source; state.HamperZdo = SourceIdentity(source); state.HamperTamed = source != null && source.IsTamed();
            state.HamperSlow = slow;
            // The remaining time only grows: 3 seconds left plus a new 2 second hamper stays at 3.
            state.HamperLeft = Mathf.Max(state.HamperLeft, seconds);
        }
    }
}
