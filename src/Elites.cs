/*
 * Holds the static state, settings and shared helpers for elite creatures, and recomputes the
 * maximum health of elite creatures owned on this peer. Init creates the settings, applies the
 * Harmony patch classes, registers RPCs and change handlers, and hands the ledger a callback that
 * undoes each step. ReconcileOwnerHealth picks one of three health paths: a full star-health
 * binding, the native elite formula, or mutation-only health while deferring to another levelling
 * add-on. It then either calls Refit or writes the current health. The star helpers keep a
 * baseline, level, confirmed flag and applied maximum in the creature's ZDO, so later passes can
 * tell their own writes from outside ones. Ground fields and aura carriers live in shared lists.
 * Fields are ticked at most once per second each, and the aura lists are rebuilt only when
 * AuraScan allows.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using UnityEngine;
using CyriBex.Core;

namespace CyriBex.Creatures {
    public static partial class Elites {
        static MethodInfo _minimapExplore;
        static float _beaconNext;
        static Setting<bool> _on, _inherit;
        static bool _taming;
        static Character _lineageParent;
        static int _lineageKind = 0;
        static Setting<float> _chance, _maxLevel;
        static Setting<string> _preset;
        static Setting<bool> _tiers, _harderRaids, _starDefer;
        static Setting<string> _customWeights;
        static Setting<float> _customMutations, _health, _defense, _damage, _drops;
        static Harmony _harmony;
        /// <summary>
        /// Depth counter read by InExtraDropRoll; any value above zero means an extra drop roll is
        /// in progress.
        /// </summary>
        static int _dropDepth;
        internal static bool InExtraDropRoll { get { return _dropDepth > 0; } }
        /// <summary>
        /// The null check runs first, so Of is never handed a null character. The tame state must
        /// pass EliteTameRules.EliteLoot before the elite flag matters at all.
        /// </summary>
        internal static bool HasEliteLoot(Character c) {
            return c != null && EliteTameRules.EliteLoot(c.IsTamed()) && Of(c).Is;
        }
        /// <summary>
        /// Walks drop → Character → network view → ZDO, and returns false (drops allowed) if any
        /// link is missing or invalid. With a ZDO, drops are suppressed for summons, decoys, or
        /// when MutationRules rejects the stored splinter generation.
        /// </summary>
        internal static bool DropsSuppressed(CharacterDrop drop) {
            Character source = drop != null ? drop.GetComponent<Character>() : null;
            ZDO zdo = source != null && source.m_nview != null && source.m_nview.IsValid() ? source.m_nview.GetZDO() : null;
            return zdo != null && (HeadsmanSummons.IsSummon(zdo) || IsDecoy(zdo)
                || MutationRules.SuppressSplinterDrops(zdo.GetInt(SplinterGenKey)));
        }
        /// <summary>
        /// Negative tool-tier values used as markers on HitData. IsMutationHit accepts either one,
        /// and the second marks a source that TamedNow reports as tamed.
        /// </summary>
        const short MutationHit = -21000;
        const short TamedMutationHit = -21001;
        static bool IsMutationHit(HitData hit) { return hit != null &&
            (hit.m_toolTier == MutationHit || hit.m_toolTier == TamedMutationHit); }
        /// <summary>
        /// Overwrites m_toolTier with one of the two markers, choosing by the source's tame state
        /// at this moment. The attacker is left as it was when posthumous is true or the source is
        /// null.
        /// </summary>
        static void StampMutationHit(HitData hit, Character source, bool sourceTamed = false,
            bool posthumous = false) {
            hit.m_toolTier = TamedNow(source, SourceData(source), sourceTamed) ? TamedMutationHit : MutationHit;
            if (!posthumous && source != null) hit.SetAttacker(source);
        }
        static bool _reflecting, _starMod, _inRefit;
        /// <summary>
        /// Routed RPC names. Sender and receiver must use these exact strings for a call to be
        /// delivered.
        /// </summary>
        const string FrostRpc = "MW_CreaturesFrost", SlowRpc = "MW_CreaturesSlow", DeathRattleRpc = "MW_CreaturesDeathRattle",
            DeathRattleRequestRpc = "MW_CreaturesDeathRattleRequest", StrikeRpc = "MW_CreaturesStrikeCount",
            StrikeRequestRpc = "MW_CreaturesStrikeCountRequest";
        const float FrostSeconds = 1.5f;
        static float _hotClock;
        /// <summary>
        /// Cleared to null by the ledger teardown in Init.
        /// </summary>
        internal static EliteRules.Elite? Forced;
        static ZRoutedRpc _rpc;
        static ZDOID _frostSource;
        const string AcceptedMutationHitRequestRpc = "MW_CreaturesAcceptedMutationHitRequest";
        const string AcceptedMutationHitRpc = "MW_CreaturesAcceptedMutationHit";
        /// <summary>
        /// ZDO keys for devour and clone state. StoredMeal reads the devour health and meal-count
        /// keys below.
        /// </summary>
        const string DevourCountKey = "MW_DevourMeals", DevourHealthKey = "MW_DevourHealth",
            DevourDamageKey = "MW_DevourDamage", DevourPreyKey = "MW_DevourPrey",
            CloneRevealRpc = "MW_CreaturesRevealClone", CloneDeadlineKey = "MW_CloneDeadline",
            CloneReadyKey = "MW_CloneReady", CloneUsesKey = "MW_CloneUses", CloneScaleKey = "MW_CloneScale";
        static Character _cloning;
        const string SlowRequestRpc = "MW_CreaturesSlowRequest", FrostRequestRpc = "MW_CreaturesFrostRequest",
            RollRpc = "MW_CreaturesEliteRoll", RollRequestRpc = "MW_CreaturesEliteRollRequest";
        static long GrowthPacketSender;
        const string SunderRpc = "MW_CreaturesSunder", SunderRequestRpc = "MW_CreaturesSunderRequest",
            GiftRpc = "MW_CreaturesGift", CartographerGiftRpc = "MW_CreaturesCartographerGift",
            GiftRequestRpc = "MW_CreaturesGiftRequest", GiftReadyRpc = "MW_CreaturesGiftReady";
        const string GildedLootKey = "MW_GildedLoot", GildedPointKey = "MW_GildedDeathPoint",
            GildedDoneKey = "MW_GildedCoinsDone", GildedPaidKey = "MW_GildedCoinsPaid";
        static Vector3? _gildedDropPoint;
        static ZDO _gildedRagdoll;
        const string HarvestRequestRpc = "MW_CreaturesHarvestRequest";
        static int _moveMask, _groundMask;
        static MoveSpace _moveQueries;
        const string MudRequestRpc = "MW_CreaturesMudRequestV2", MudSnapshotRpc = "MW_CreaturesMudSnapshot";
        static ZNetScene _mudScene;
        static float _mudNext, _mudSync;
        /// <summary>
        /// Returns 0 when no positive average health is stored, so a creature that has not fed gets
        /// no bonus. Otherwise the meal count is turned into effective meals by level before
        /// SavedMealBonus combines them with the average.
        /// </summary>
        static float StoredMeal(ZDO zdo) {
            float averageHealth = zdo.GetFloat(DevourHealthKey);
            if (averageHealth <= 0f) return 0f;
            int level = zdo.GetInt(LevelKey);
            return EliteMutationRules.SavedMealBonus(averageHealth,
                EliteMutationRules.Meals(level, zdo.GetInt(DevourCountKey)));
        }
        /// <summary>
        /// Decodes the mutation ids from the ZDO and uses an empty array when the key is absent.
        /// While standing down, a neutral mutation health multiplier of 1 forces the factor to 1,
        /// so the star count alone drives the native maximum. Otherwise the full elite multiplier
        /// from level, ids and HealthStep applies.
        /// </summary>
        static float FormulaMaximum(ZDO zdo, Character prefab, int stars) {
            int level = zdo.GetInt(LevelKey);
            string[] ids = zdo.GetString(MutationsKey, out string rawIds)
                ? MutationRules.Decode(rawIds) : Array.Empty<string>();
            float mutation = StandingDown && MutationRules.HealthMultiplier(ids) == 1f
                ? 1f : EliteRules.HealthMultiplier(level, ids, HealthStep);
            return EliteMutationRules.NativeMaximum(prefab.GetMaxHealthBase(), stars, mutation);
        }
        /// <summary>
        /// Returns 0 for a creature that Of does not report as elite. The level argument only feeds
        /// the native star scaling, while the multiplier always uses the elite's own level and the
        /// given step.
        /// </summary>
        static float EliteMaximum(Character character, int level, float step) {
            var elite = Of(character);
            if (!elite.Is) return 0f;
            return EliteMutationRules.NativeMaximum(character.GetMaxHealthBase(), level,
                EliteRules.HealthMultiplier(elite.Level, elite.MutationIds, step));
        }
        /// <summary>
        /// Applies only while standing down, and only to owned, non-player elites. The out value
        /// carries just the mutation health multiplier, so level growth is left to the other
        /// add-on.
        /// </summary>
        static bool TryStandDownMutation(Character c, out float mutation) {
            mutation = 1f;
            if (!StandingDown || !Owned(c) || c.IsPlayer()) return false;
            EliteRules.Elite elite = Of(c);
            if (!elite.Is) return false;
            mutation = MutationRules.HealthMultiplier(elite.MutationIds);
            return true;
        }
        /// <summary>
        /// The counterpart of TryStandDownMutation. It needs the star-health binding and no
        /// stand-down, and its factor includes both level growth (via HealthStep) and mutations.
        /// </summary>
        static bool TryFullStarHealth(Character c, out float factor) {
            factor = 1f;
            if (StandingDown || !HasStarHealthBinding || !Owned(c) || c.IsPlayer()) return false;
            EliteRules.Elite elite = Of(c);
            if (!elite.Is) return false;
            factor = EliteRules.HealthMultiplier(elite.Level, elite.MutationIds, HealthStep);
            return true;
        }
        /// <summary>
        /// When a stored baseline and applied maximum exist, and the current maximum exactly equals
        /// the horde-weakened applied value, the maximum is still the one written here, so the
        /// stored baseline is reused. Any other current value goes to CurrentBaseline to be
        /// rederived.
        /// </summary>
        static float StarBaseline(Character c, ZDO zdo, float mutation) {
            float current = zdo.GetFloat(ZDOVars.s_maxHealth, c.GetMaxHealthBase());
            float applied = zdo.GetFloat(EliteHealthRules.AppliedHealthKey);
            float baseline = zdo.GetFloat(EliteHealthRules.StarBaselineKey);
            if (baseline > 0f && applied > 0f && current.Equals(Hordes.WeakenedMaximum(zdo, applied)))
                return baseline;
            return StarModRules.CurrentBaseline(current, applied, baseline, mutation);
        }
        /// <summary>
        /// selectedNative is base health times level; for example, 200 base at level 3 gives 600.
        /// With no stored baseline, one is built from the current maximum, the stored full elite
        /// maximum and a horde-weakened level-1 elite maximum. SetupBaseline then weighs it against
        /// the stored star level and the confirmed flag.
        /// </summary>
        static (float, bool) StarSetupBaseline(Character c, ZDO zdo, float mutation, int level) {
            float selectedNative = c.GetMaxHealthBase() * level, baseline = zdo.GetFloat(EliteHealthRules.StarBaselineKey);
            if (baseline <= 0f) {
                var current = StarModRules.CurrentBaseline(zdo.GetFloat(ZDOVars.s_maxHealth),
                    zdo.GetFloat(EliteHealthRules.AppliedHealthKey), 0f, mutation);
                float full = zdo.GetFloat(EliteHealthRules.FullEliteMaximumKey);
                float hordes = Hordes.WeakenedMaximum(zdo, EliteMaximum(c, 1, _health != null ? _health.Value : EliteRules.DefaultHealthStep));
                baseline = StarModRules.UntrackedSetupBaseline(current, selectedNative, full, hordes, level);
            }
            return StarModRules.SetupBaseline(baseline, selectedNative,
                zdo.GetInt(EliteHealthRules.StarLevelKey), level,
                zdo.GetBool(EliteHealthRules.StarBaselineConfirmedKey));
        }
        /// <summary>
        /// Returns 0 without the star-health binding, which makes FullStarSetupBaseline fall back
        /// to the native product.
        /// </summary>
        static float ConfirmedFullStarBaseline(ZDO zdo, int level) {
            return HasStarHealthBinding ? StarModRules.ConfirmedBaseline(
                zdo.GetFloat(EliteHealthRules.StarBaselineKey),
                zdo.GetInt(EliteHealthRules.StarLevelKey),
                level, zdo.GetBool(EliteHealthRules.StarBaselineConfirmedKey)) : 0f;
        }
        /// <summary>
        /// Uses a confirmed baseline when it is positive; otherwise it uses base health times
        /// level, marked unconfirmed. For example, 200 base at level 2 with nothing confirmed gives
        /// (400, false).
        /// </summary>
        static (float Baseline, bool Confirmed) FullStarSetupBaseline(Character c, ZDO zdo, int level) {
            float confirmed = ConfirmedFullStarBaseline(zdo, level);
            return confirmed > 0f ? (confirmed, true) : (c.GetMaxHealthBase() * level, false);
        }
        /// <summary>
        /// Writes the new maximum and clears any leftover full elite maximum. It records the
        /// baseline and level, and writes the confirmed flag only when it changes. Applied health
        /// is stored as 0 when the factor is 1 and the result equals the baseline, so StarBaseline
        /// will not treat an untouched maximum as its own write.
        /// </summary>
        static void SetStarMaximum(Character c, ZDO zdo, float baseline, float factor, int level, bool confirmed) {
            float maximum = StarModRules.MutationMaximum(baseline, factor, Hordes.Multiplier(zdo));
            c.SetMaxHealth(maximum);
            if (zdo.GetFloat(EliteHealthRules.FullEliteMaximumKey) > 0f) zdo.Set(EliteHealthRules.FullEliteMaximumKey, 0f);
            zdo.Set(EliteHealthRules.StarBaselineKey, baseline);
            zdo.Set(EliteHealthRules.StarLevelKey, level);
            if (zdo.GetBool(EliteHealthRules.StarBaselineConfirmedKey) != confirmed)
                zdo.Set(EliteHealthRules.StarBaselineConfirmedKey, confirmed);
            zdo.Set(EliteHealthRules.AppliedHealthKey, factor == 1f && maximum == baseline ? 0f : maximum);
        }
        /// <summary>
        /// Reads the old maximum and health before SetStarMaximum changes them; after the write
        /// they could not be recovered.
        /// </summary>
        static void WriteFullStarMaximum(Character c, ZDO zdo, float baseline, float factor, int level, bool confirmed) {
            float previous = c.GetMaxHealth(), health = c.GetHealth();
            SetStarMaximum(c, zdo, baseline, factor, level, confirmed);
            // While a refit is running, only the maximum and its keys are written here, and health
            // is not rescaled or noted.
            if (_inRefit) return;
            DayScale.WriteHealth(c, zdo, EliteRules.RescaleHealth(health, previous, c.GetMaxHealth()));
            NoteHealth(c, zdo);
        }
        /// <summary>
        /// Runs only on the owner, for non-players. It first works out the maximum this peer wants,
        /// then lets EliteReconcileRules decide whether Refit is needed. previousMaximum is passed
        /// on to Refit, and wasElite lets a creature that has just lost elite status be refitted
        /// back.
        /// </summary>
        static void ReconcileOwnerHealth(Character character, ZDO zdo,
            bool wasElite = false, float previousMaximum = 0f) {
            if (!Owned(character) || character.IsPlayer()) return;
            bool elite = zdo.GetInt(LevelKey) > 0;
            float maximum = zdo.GetFloat(ZDOVars.s_maxHealth);
            float desired = 0f;
            // Full star binding: the maximum is the confirmed or native baseline scaled by the
            // elite factor and the horde multiplier.
            if (TryFullStarHealth(character, out float factor)) {
                (float selectedNative, _) = FullStarSetupBaseline(character, zdo,
                    zdo.GetInt(ZDOVars.s_level, character.GetLevel()));
                desired = StarModRules.MutationMaximum(selectedNative, factor, Hordes.Multiplier(zdo));
            } else if (!StandingDown) {
                desired = elite && Enabled ? Hordes.WeakenedMaximum(zdo,
                    EliteMaximum(character, zdo.GetInt(ZDOVars.s_level, character.GetLevel()), HealthStep)) : 0f;
            } else if (TryStandDownMutation(character, out float mutation)) {
                int level = zdo.GetInt(ZDOVars.s_level, character.GetLevel());
                (float baseline, _) = StarSetupBaseline(character, zdo, mutation, level);
                desired = StarModRules.MutationMaximum(baseline, mutation, Hordes.Multiplier(zdo));
            }
            // The projected health only counts for an enabled elite; otherwise 0 is passed.
            float projected = elite && Enabled ? zdo.GetFloat(EliteHealthRules.ProjectedHealthKey) : 0f;
            // True for a creature that lost its elite level while the native path is active.
            bool extinct = wasElite && !elite && !StandingDown;
            // hasCurrent tells whether the ZDO already stores health. If not, the character's live
            // value is used instead.
            bool hasCurrent = zdo.GetFloat(ZDOVars.s_health, out float current);
            float currentHealth = hasCurrent ? current : character.GetHealth();
            if (EliteReconcileRules.NeedsHealthRefit(currentHealth, projected,
                maximum, desired, zdo.GetFloat(EliteHealthRules.AppliedHealthKey), extinct))
                Refit(character, previousMaximum);
            else if ((StandingDown || HasStarHealthBinding) && desired > 0f && !hasCurrent && currentHealth > 0f)
                DayScale.WriteHealth(character, zdo, currentHealth);
        }
        static bool _raidSpawn, _loadingRaid;
        static int _mutationGeneration;
        /// <summary>
        /// Plugin identifier of the other levelling add-on. The type names below are resolved by
        /// reflection against it.
        /// </summary>
        internal const string StarLevelSystemGuid = "MidnightsFX.StarLevelSystem";
        const string StarHealthType = "StarLevelSystem.modules.Health.HealthModifications",
            StarHealthCache = "StarLevelSystem.common.DataObjects+CharacterCacheEntry";
        static MethodInfo _starHealthPatch, _getStarCacheEntry;
        static bool _starHealthShapeMatched;
        /// <summary>
        /// These forward to shared storage in Late. The ConditionalWeakTable entries are keyed by
        /// Character and do not keep a destroyed character alive.
        /// </summary>
        static System.Runtime.CompilerServices.ConditionalWeakTable<Character, Timer> Timers { get {return Late.Timers; } }
        static System.Runtime.CompilerServices.ConditionalWeakTable<Character, ShieldState> Shields { get {return Late.Shields; } }
        static List<HotState> PendingHots { get {return Late.PendingHots; } }
        static System.Runtime.CompilerServices.ConditionalWeakTable<Character, CombatState> Combats { get {return Late.Combats; } }
        static List<DotState> PendingDots { get {return Late.PendingDots; } }
        static List<DebuffState> PendingDebuffs { get {return Late.PendingDebuffs; } }
        static List<BurstState> PendingBursts { get {return Late.PendingBursts; } }
        static List<Field> Fields { get {return Late.Fields; } }
        /// <summary>
        /// Every owner-only path gates on this: the session must be allowed, the view and ZDO must
        /// be valid, this peer must own the ZDO, and the character must be alive.
        /// </summary>
        static bool Owned(Character c) {
            return CreatureSession.Allowed && c != null && c.m_nview != null && c.m_nview.IsValid()
                && c.m_nview.GetZDO() != null && c.m_nview.IsOwner() && !c.IsDead();
        }
        /// <summary>
        /// Matches only fields placed by this character that have not expired and lie within 2
        /// units (squared distance 4) of where it stands now.
        /// </summary>
        static bool InOwnField(Character c, string id) {
            foreach (Field field in Fields)
                if (field.Source == c && field.Id == id && field.Until > Time.time
                    && (field.Position - c.transform.position).sqrMagnitude <= 4f) return true;
            return false;
        }
        /// <summary>
        /// Expired fields are pruned before counting, so only live ones count against the cap.
        /// Same-id fields within 30 units (squared 900) are counted; with cap 2 and two already
        /// nearby, nothing is added. tell picks the normal visual over the death visual.
        /// </summary>
        static void AddField(Character c, string id, float seconds, int cap, float damage = 0f, bool tell = true) {
            if (!EffectOn(id)) return;
            Fields.RemoveAll(f => f.Until <= Time.time);
            int nearby = 0;
            foreach (Field field in Fields)
                if ((field.Position - c.transform.position).sqrMagnitude <= 900f && field.Id == id) nearby++;
            if (nearby >= cap) return;
            Fields.Add(new Field { Position = c.transform.position, Until = Time.time + seconds, Id = id,
                Damage = damage, Source = c, SourceZdo = SourceIdentity(c),
                SourceTamed = TamedNow(c, SourceData(c), false) });
            if (tell) MutationVisuals.Field(c, id, seconds);
            else MutationVisuals.DeathField(c, id, seconds);
        }
        /// <summary>
        /// Fields that have expired or that FieldActive rejects are removed first. Next then limits
        /// each remaining field to one effect per second.
        /// </summary>
        static void TickFields() {
            Fields.RemoveAll(f => f.Until <= Time.time || !FieldActive(f));
            foreach (Field field in Fields) {
                if (Time.time < field.Next) continue;
                field.Next = Time.time + 1f;
                // M12 poison compares squared distance with 9, a 3-unit radius. A tamed source
                // hurts any character FieldMayAffect allows, while a wild source hurts only
                // players.
                if (field.Id == "M12") {
                    const float poisonRange = 9f;
                    if (TamedNow(field.Source, SourceById(field.SourceZdo), field.SourceTamed)) {
                        foreach (Character c in Character.GetAllCharacters())
                            if (c != null && !c.IsDead()
                                && (c.transform.position - field.Position).sqrMagnitude <= poisonRange
                                && FieldMayAffect(field, c))
                                HurtCharacter(c, MutationRules.MiasmicCloudDamage, DotKind.Poison, field.Source, true, false);
                    } else {
                        foreach (Player p in Player.GetAllPlayers())
                            if (p != null && !p.IsDead()
                                && (p.transform.position - field.Position).sqrMagnitude <= poisonRange)
                                HurtCharacter(p, MutationRules.MiasmicCloudDamage, DotKind.Poison, field.Source, false, false);
                    }
                    continue;
                }
                // These are squared radii: M70 reaches 4 units, M76 6 units, and every other id 2
                // units.
                float range = field.Id == "M70" ? 16f : field.Id == "M76" ? 36f : 4f;
                foreach (Character c in Character.GetAllCharacters()) {
                    if (c == null || c.IsDead() || (c.transform.position - field.Position).sqrMagnitude > range) continue;
                    bool player = c.IsPlayer();
                    // A non-player is affected only when this peer owns it or the source counts as
                    // tamed, so each creature is handled by a single peer.
                    if (!player && !Owned(c) && !TamedNow(field.Source, SourceById(field.SourceZdo), field.SourceTamed))
                        continue;
                    if (!FieldMayAffect(field, c)) continue;
                    // Players in an M82 field are ignited with the field's stored damage and skip
                    // the per-tick fire hurt below.
                    if (field.Id == "M82" && player) { Ignite(c, field.Damage, field.Source); continue; }
                    // M70 deals 3 spirit and M82 deals 2 fire per tick; the last argument is true
                    // only for M70.
                    if (field.Id == "M70" || field.Id == "M82")
                        HurtCharacter(c, field.Id == "M70" ? 3f : 2f, field.Id == "M70" ? DotKind.Spirit : DotKind.Fire,
                            field.Source, field.SourceTamed, field.Id == "M70");
                    // A tamed source applies the registered hostile slow. A wild one applies a 0.2
                    // slow for 3 seconds, and players also receive the frost message.
                    if (field.Id == "M83") {
                        if (TamedNow(field.Source, SourceById(field.SourceZdo), field.SourceTamed)) AddHostileSlow(c, "M83");
                        else SetSlow(c, 0.2f, 3f, field.Source, "M83");
                        if (player) SendFrost(c, field.Source);
                    }
                }
            }
        }
        static List<Gift> Gifts { get {return Late.Gifts; } }
        static bool GiftActive(Character c, string id) {
            if (!EffectOn(id)) return false;
            foreach (Gift gift in Gifts)
                if (gift.Target == c && gift.Id == id && gift.Until > Time.time) return true;
            return false;
        }
        /// <summary>
        /// The radius is compared squared, so 12 means 12 units. With sameSpecies, carriers must
        /// share the target's prefab name, and the carrier's own mutation list must contain the id.
        /// </summary>
        static bool NearGift(Character c, string id, float radius, bool sameSpecies = false) {
            if (!Enabled || c == null) return false;
            foreach (Character carrier in NearbyAuraCarriers(id)) {
                if (carrier == null || carrier == c || carrier.IsDead()) continue;
                if ((carrier.transform.position - c.transform.position).sqrMagnitude > radius * radius) continue;
                if (sameSpecies && Utils.GetPrefabName(carrier.gameObject) != Utils.GetPrefabName(c.gameObject)) continue;
                if (MutationRules.Has(Of(carrier).MutationIds, id)) return true;
            }
            return false;
        }
        /// <summary>
        /// Only a tamed creature near a same-species M119 carrier within 12 units passes true;
        /// everything else gets the neutral result for 1.
        /// </summary>
        internal static float TameHealthFactor(Character c) {
            return MutationRules.TameAuraHealth(1f, c != null && c.IsTamed() && NearGift(c, "M119", 12f, true));
        }
        static List<Character> AuraCandidates { get { return Late.AuraCandidates; } }
        static List<Character> VeiledPackCarriers { get { return Late.VeiledPackCarriers; } }
        static List<Character> SanctuaryCarriers { get { return Late.SanctuaryCarriers; } }
        static List<Character> RallyCarriers { get { return Late.RallyCarriers; } }
        /// <summary>
        /// Invalidating AuraScan makes the next NearbyAuraCarriers call rebuild the lists instead
        /// of serving stale carriers.
        /// </summary>
        static void ClearAuraCandidates() { AuraCandidates.Clear(); VeiledPackCarriers.Clear();
            SanctuaryCarriers.Clear(); AuraScan.Invalidate(); }
        /// <summary>
        /// Rebuilds on unscaled time whenever AuraScan allows. M65 and M118 get their own narrower
        /// lists, and every other id gets the full candidate list. The cached list itself is
        /// returned, so callers share it.
        /// </summary>
        static List<Character> NearbyAuraCarriers(string id = null) {
            if (AuraScan.TryRefresh(Time.unscaledTimeAsDouble)) {
                AuraCandidates.Clear(); VeiledPackCarriers.Clear(); SanctuaryCarriers.Clear();
                foreach (Character character in Character.GetAllCharacters())
                    if (IsAuraCandidate(SourceData(character), out string[] ids)) {
                        AuraCandidates.Add(character);
                        if (AuraCarrierRules.MayCarryAura(ids, "M65")) VeiledPackCarriers.Add(character);
                        if (AuraCarrierRules.MayCarryAura(ids, "M118")) SanctuaryCarriers.Add(character);
                    }
            }
            return id == "M65" ? VeiledPackCarriers : id == "M118" ? SanctuaryCarriers : AuraCandidates;
        }
        /// <summary>
        /// Creatures without a positive stored level are never candidates. The selection stays null
        /// when no mutations key is stored, and AuraCarrierRules.CanCarry decides from the stars
        /// and that selection.
        /// </summary>
        static bool IsAuraCandidate(ZDO zdo, out string[] selection) {
            selection = null;
            if (zdo == null) return false;
            int stars = zdo.GetInt(LevelKey);
            if (stars <= 0) return false;
            if (zdo.GetString(MutationsKey, out string rawIds)) selection = SelectionRules(zdo).Decode(rawIds);
            return AuraCarrierRules.CanCarry(stars, selection);
        }
        static List<EchoState> PendingEchoes { get { return Late.PendingEchoes; } }
        static List<TrainerState> TrainerBuffs { get { return Late.TrainerBuffs; } }
        /// <summary>
        /// False until Init has created the toggle, and whenever the session disallows creatures.
        /// </summary>
        public static bool Enabled { get { return CreatureSession.Allowed && _on != null && _on.Value; } }
        internal static bool HarderRaids { get { return CreatureSession.Allowed && _harderRaids != null && _harderRaids.Value; } }

        /// <summary>
        /// Settings are created before the patches, RPCs and handlers that read them. The ledger
        /// callback at the end unsubscribes every handler and nulls every setting, so a second Init
        /// starts clean.
        /// </summary>
        public static void Init(SettingsPage page) {
            _on = page.Toggle("elites", "Elite creatures", true);
            _chance = page.Slider("elite_chance", "Elite chance %", 15f, 0f, 100f, 1f, SettingPolicy.Host);
            _preset = page.Choice("elite_preset", "Elite difficulty", "Normal", ElitePresetRules.Names);
            _maxLevel = page.Slider("elite_max_level", "Max elite level", EliteRules.DefaultMaxLevel, 1f, EliteRules.MaxLevel, 1f, SettingPolicy.Host);
            // These two settings only take effect under the Custom preset, like the custom weights
            // and mutation count below.
            page.Depends(_chance, _preset, "Custom"); page.Depends(_maxLevel, _preset, "Custom");
            _tiers = page.Toggle("elite_world_tiers", "Elite levels follow boss kills", true);
            _harderRaids = page.Toggle("harder_raids", "Harder raids", true);
            _starDefer = page.Toggle("elite_star_standdown", "Defer to another level mod", true, SettingPolicy.Host, true);
            _customWeights = page.Text("elite_custom_weights", "Custom level weights",
                ElitePresetRules.FormatWeights(ElitePresetRules.NormalWeights), SettingPolicy.Host, true);
            _customMutations = page.Slider("elite_custom_mutations", "Custom mutation count %",
                ElitePresetRules.DefaultMutationPercent, ElitePresetRules.MinMutationPercent, ElitePresetRules.MaxMutationPercent, 5f, SettingPolicy.Host);
            page.Depends(_customWeights, _preset, "Custom");
            page.Depends(_customMutations, _preset, "Custom");
            _health = page.Slider("elite_health_step", "Health per level", EliteRules.DefaultHealthStep, 0f, 3f, 0.05f);
            _defense = page.Slider("elite_defense_step", "Defense per level", EliteRules.DefaultDefensePercent, 0f, 25f, 1f);
            _damage = page.Slider("elite_damage_step", "Damage per level", 0.25f, 0f, 3f, 0.05f);
            _drops = page.Slider("elite_drop_step", "Drops per level", 1f, 0f, 5f, 0.1f);
            _inherit = page.Toggle("elite_tame_inherit", "Offspring inherit elite", true, SettingPolicy.Host, true);
            _harmony = new Harmony("miteren.cyribex.creatures.elites");
            _harmony.PatchAll(typeof(Patches));
            _harmony.PatchAll(typeof(RaidPatches));
            _harmony.PatchAll(typeof(AuthorityPatches));
            _harmony.PatchAll(typeof(TierPatches));
            _harmony.PatchAll(typeof(HostileSlowPatches));
            _harmony.PatchAll(typeof(HarvestPatches));
            _harmony.PatchAll(typeof(AfterV1Patches));
            RegisterHostileSlows(ObjectDB.instance);
            LedgerTrack.Patch(_harmony, "creatures elites");
            RegisterRpc();
            InitMudbound();
            // Toggling elites clears cached mutations, aura lists, tooltips and pending effects,
            // and refits health, so no state from the old value survives.
            _on.Changed += InvalidateMutations;
            _on.Changed += ClearAuraCandidates;
            _on.Changed += RefreshHealth;
            _health.Changed += RefreshHealth;
            _starDefer.Changed += RefreshStarDefer;
            LedgerTrack.Patch(StarHealthHarmony, "level mod health");
            _on.Changed += RefreshLucky;
            _on.Changed += CancelDisabledPending;
            _on.Changed += RefreshRally;
            _on.Changed += MutationTooltip.Clear;
            Ledger.Add("creatures elites state", () => {
                _on.Changed -= InvalidateMutations;
                _on.Changed -= ClearAuraCandidates;
                // A fresh table drops every cached selection instead of removing entries one by
                // one.
                Selections = new System.Runtime.CompilerServices.ConditionalWeakTable<ZDO, SelectionState>();
                _on.Changed -= RefreshHealth;
                _health.Changed -= RefreshHealth;
                _starDefer.Changed -= RefreshStarDefer;
                ClearStarHealthPatch();
                _on.Changed -= RefreshLucky;
                _on.Changed -= CancelDisabledPending;
                _on.Changed -= RefreshRally;
                _on.Changed -= MutationTooltip.Clear;
                ClearHostileSlowTemplates(); ClearDecoys(); ClearPending(); ClearAuthority();
                foreach (GameObject light in BeaconLights) if (light != null) UnityEngine.Object.Destroy(light);
                BeaconLights.Clear(); HarvestNode.Unbind();
                _on = null; _chance = null; _preset = null; _maxLevel = null; _tiers = _harderRaids = _starDefer = null;
                _starMod = false; _customWeights = null; _customMutations = _health = _defense = _damage =
                    _drops = null; Forced = null; _harmony = null;
                _inherit = null; _taming = false; _lineageParent = null; _lineageKind = 0; UnregisterRpc();
            });
        }
        internal static bool MutationOn(string id) { return true; }
        /// <summary>
        /// A parameterless overload so it can be subscribed to Changed events; it never refreshes
        /// the star baseline.
        /// </summary>
        static void RefreshHealth() { RefreshHealth(false); }

        /// <summary>
        /// Every character with a valid view is checked. EliteRules.ShouldRefit decides from
        /// ownership, player, death and stored level, and Refit gets 0 as the previous maximum.
        /// </summary>
        static void RefreshHealth(bool refreshStarBaseline) {
            foreach (Character c in Character.GetAllCharacters())
                if (c != null && c.m_nview != null && c.m_nview.IsValid()) {
                    ZDO zdo = c.m_nview.GetZDO();
                    if (zdo != null && EliteRules.ShouldRefit(c.m_nview.IsOwner(), c.IsPlayer(),
                        c.IsDead(), zdo.GetInt(LevelKey))) Refit(c, 0f, refreshStarBaseline);
                }
        }
    }
}
