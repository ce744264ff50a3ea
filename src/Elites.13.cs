/*
 * Adds elite creatures: Init creates the server-only elite settings, applies the Harmony patch
 * groups, hooks setting-change handlers and registers a Ledger teardown that undoes all of it.
 * Elite state lives on each creature's ZDO: Read and Effective decode its level and mutation list,
 * and Write stores them and keeps the server authority record and the aura scan in step. Timed
 * effects wait in shared static collections (Fields, Gifts and the pending queues), which
 * TickFields and the cancel helpers walk and ClearPending empties. The step properties and
 * DefenseFraction turn settings into numbers and fall back to fixed defaults once the settings are
 * gone.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using HarmonyLib;
using CyriBex.Core;
using UnityEngine;

namespace CyriBex.Creatures;

public static partial class Elites
{
    /// <summary>
    /// Cached reflection handle for Minimap.Explore, looked up lazily by ExploreAround; if the
    /// lookup returns null it stays null and the next call looks it up again.
    /// </summary>
    static MethodInfo _minimapExplore;
    static float _beaconNext;
    static Setting<bool> _on;
    static Setting<bool> _inherit;
    static bool _taming;
    static Character _lineageParent;
    static int _lineageKind;

    static Setting<float> _chance, _maxLevel, _health, _defense, _damage, _drops;
    static Setting<string> _preset;
    static Setting<bool> _tiers;
    static Setting<bool> _starDefer;
    internal static EliteRules.Elite? Forced;
    /// <summary>
    /// Cached result of StarModRules.Detected over the loaded plugin keys, filled the first time
    /// StandingDown gets past the defer toggle; the teardown sets it back to null so the next
    /// session detects again.
    /// </summary>
    static bool? _starMod;
    /// <summary>
    /// True only while Refit runs SetupMaxHealth; the finally in Refit clears it even when setup
    /// throws.
    /// </summary>
    static bool _inRefit;
    static float _hotClock;

    /// <summary>
    /// _on is null before Init and after teardown, so Enabled is false in both states as well as
    /// when the session disallows creatures.
    /// </summary>
    public static bool Enabled => CreatureSession.Allowed && _on != null && _on.Value;

    public static void Init(SettingsPage page)
    {
        _on = page.Toggle("elites", "Elite creatures", true, SettingPolicy.ServerOnly);
        _chance = page.Slider("elite_chance", "Elite chance %", 15f,
            0f, 100f, 1f, SettingPolicy.ServerOnly, true);
        _preset = page.Choice("elite_preset", "Elite difficulty", "Normal",
            ElitePresetRules.Names, SettingPolicy.ServerOnly);
        _maxLevel = page.Slider("elite_max_level", "Max elite level", 3f,
            1f, 8f, 1f, SettingPolicy.ServerOnly, true);
        // Chance and max level are tied through page.Depends to the preset choice "Custom"; custom
        // weights and the custom mutation count get the same tie below.
        page.Depends(_chance, _preset, "Custom");
        page.Depends(_maxLevel, _preset, "Custom");
        _tiers = page.Toggle("elite_world_tiers", "Elite levels follow boss kills", true,
            SettingPolicy.ServerOnly);
        _starDefer = page.Toggle("elite_star_standdown", "Defer to another level mod", true,
            SettingPolicy.ServerOnly, true);
        // Defaults to the Normal preset weights written out as text.
        _customWeights = page.Text("elite_custom_weights", "Custom level weights",
            ElitePresetRules.FormatWeights(ElitePresetRules.NormalWeights), SettingPolicy.ServerOnly, true);
        _customMutations = page.Slider("elite_custom_mutations", "Custom mutation count %",
            100f, 25f, 200f, 5f,
            SettingPolicy.ServerOnly, true);
        page.Depends(_customWeights, _preset, "Custom");
        page.Depends(_customMutations, _preset, "Custom");
        _health = page.Slider("elite_health_step", "Health per level", 1f,
            0f, 3f, 0.05f, SettingPolicy.ServerOnly, true);
        _defense = page.Slider("elite_defense_step", "Defense per level", 15f,
            0f, 25f, 1f, SettingPolicy.ServerOnly, true);
        _damage = page.Slider("elite_damage_step", "Damage per level", 0.25f,
            0f, 3f, 0.05f, SettingPolicy.ServerOnly, true);
        _drops = page.Slider("elite_drop_step", "Drops per level", 1f,
            0f, 5f, 0.1f, SettingPolicy.ServerOnly, true);
        _inherit = page.Toggle("elite_tame_inherit", "Offspring inherit elite", true,
            SettingPolicy.ServerOnly, true);
        // Every patch group goes onto this one Harmony instance, which is then handed to
        // LedgerTrack.Patch.
        _harmony = new Harmony("miteren.cyribex.creatures.elites");
        _harmony.PatchAll(typeof(Patches));
        _harmony.PatchAll(typeof(RaidPatches));
        _harmony.PatchAll(typeof(AuthorityPatches));
        _harmony.PatchAll(typeof(TierPatches));
        _harmony.PatchAll(typeof(HostileSlowPatches));
        _harmony.PatchAll(typeof(HarvestPatches));
        RegisterHostileSlows(ObjectDB.instance);
        LedgerTrack.Patch(_harmony, "creatures elites");
        RegisterRpc();
        InitMudbound();
        // Each handler added here is removed again in the Ledger teardown; one added here but not
        // removed there would keep firing after the settings it reads are nulled.
        _on.Changed += InvalidateMutations;
        _on.Changed += ClearAuraCandidates;
        _on.Changed += RefreshHealth;
        _health.Changed += RefreshHealth;
        _on.Changed += RefreshLucky;
        _on.Changed += CancelDisabledPending;
        _on.Changed += RefreshRally;
        // The teardown unhooks the handlers, swaps in an empty Selections table so no per-ZDO
        // selection state survives, empties the effect queues and authority data, destroys beacon
        // lights, unbinds the harvest node, nulls every setting and unregisters the RPCs.
        Ledger.Add("creatures elites state", () =>
        {
            _on.Changed -= InvalidateMutations;
            _on.Changed -= ClearAuraCandidates;
            Selections = new ConditionalWeakTable<ZDO, SelectionState>();
            _on.Changed -= RefreshHealth;
            _health.Changed -= RefreshHealth;
            _on.Changed -= RefreshLucky;
            _on.Changed -= CancelDisabledPending;
            _on.Changed -= RefreshRally;
            ClearHostileSlowTemplates();
            ClearPending();
            ClearAuthority();
            // Entries that were already destroyed compare equal to null and are skipped.
            foreach (var light in BeaconLights)
                if (light != null) UnityEngine.Object.Destroy(light);
            BeaconLights.Clear();
            HarvestNode.Unbind();
            // With the settings nulled, Enabled and StandingDown read false and the step
            // properties use their literal fallbacks: 1 for health, 0.25 for damage, 1 for drops,
            // and 15 for defense, so DefenseFraction returns 0.15.
            _on = null; _chance = null; _preset = null; _maxLevel = null; _tiers = null; _starDefer = null; _starMod = null;
            _customWeights = null; _customMutations = null;
            _health = null; _defense = null; _damage = null; _drops = null;
            Forced = null; _harmony = null; _inherit = null; _taming = false;
            _lineageParent = null; _lineageKind = 0;
            UnregisterRpc();
        });
    }

    /// <summary>
    /// Every id counts as on, so the MutationOn predicate passed to Live, Resolve and
    /// CancelDisabled accepts every mutation.
    /// </summary>
    internal static bool MutationOn(string id) => true;

    /// <summary>
    /// Runs when the elite toggle or the health step changes. Characters with a missing or invalid
    /// net view are skipped; for the rest, EliteRules.ShouldRefit decides from ownership, player
    /// flag, death state and the stored level whether Refit rebuilds health.
    /// </summary>
    static void RefreshHealth()
    {
        foreach (var c in Character.GetAllCharacters())
        {
            if (c == null || c.m_nview == null || !c.m_nview.IsValid()) continue;
            var zdo = c.m_nview.GetZDO();
            if (zdo == null || !EliteRules.ShouldRefit(
                    c.m_nview.IsOwner(), c.IsPlayer(), c.IsDead(),
                    zdo.GetInt(LevelKey))) continue;
            Refit(c);
        }
    }

    /// <summary>
    /// Rewrites the "cyribex.lucky" flag on every valid non-player character this peer owns. The
    /// flag is true only when Read reports an elite and EffectiveLucky accepts the decoded
    /// mutations under the current Enabled state, so non-elites get false written.
    /// </summary>
    static void RefreshLucky()
    {
        if (!CreatureSession.Allowed) return;
        foreach (var c in Character.GetAllCharacters())
        {
            if (c == null || c.IsPlayer() || c.m_nview == null || !c.m_nview.IsValid() ||
                !c.m_nview.IsOwner()) continue;
            var zdo = c.m_nview.GetZDO();
            if (zdo != null)
                zdo.Set("cyribex.lucky", Read(zdo).Is
                    && MutationRules.EffectiveLucky(Enabled, MutationOn("M115"),
                        MutationRules.Decode(zdo.GetString(MutationsKey, ""))));
        }
    }

    static bool EffectOn(string id) => MutationPendingRules.Effective(Enabled, MutationOn(id));

    /// <summary>
    /// The full check used for a living, locally owned creature: session allowed, valid view with a
    /// ZDO, owned here, not dead. TickFields treats such targets as friendly.
    /// </summary>
    static bool Owned(Character c)
    {
        return CreatureSession.Allowed && c != null && c.m_nview != null && c.m_nview.IsValid()
            && c.m_nview.GetZDO() != null && c.m_nview.IsOwner() && !c.IsDead();
    }

    /// <summary>
    /// True if c created an unexpired field with this id and still stands within 2 m of its centre
    /// (squared distance 4); for example, 1.5 m away gives 2.25, which counts.
    /// </summary>
    static bool InOwnField(Character c, string id)
    {
        foreach (var f in Fields)
        {
            if (f.Source != c || f.Id != id || f.Until <= Time.time) continue;
            if ((f.Position - c.transform.position).sqrMagnitude > 4f) continue;
            return true;
        }
        return false;
    }
    /// <summary>
    /// Drops expired fields first, then counts same-id fields whose centres are within 30 m of c
    /// (squared 900). If that count reaches cap, no field is added: with cap 2 and two such fields
    /// 20 m away (400 ≤ 900), the call does nothing. The source's ZDO identity and tamed state are
    /// stored so TickFields can pass them to TamedNow next to the live lookups. tell picks the
    /// normal field visual over the death-field visual.
    /// </summary>
    static void AddField(Character c, string id, float seconds, int cap,
        float damage = 0f, bool tell = true)
    {
        if (!EffectOn(id)) return;
        Fields.RemoveAll(f => f.Until <= Time.time);
        int inRange = 0;
        foreach (var f in Fields)
            if ((f.Position - c.transform.position).sqrMagnitude <= 900f &&
                f.Id == id)
                inRange++;
        if (inRange >= cap) return;
        Fields.Add(new Field
        {
            Position = c.transform.position, Until = Time.time + seconds, Id = id,
            Damage = damage, Source = c,
            SourceZdo = SourceIdentity(c),
            SourceTamed = TamedNow(c, SourceData(c))
        });
        if (tell) MutationVisuals.Field(c, id, seconds);
        else MutationVisuals.DeathField(c, id, seconds);
    }
    /// <summary>
    /// Removes expired or inactive fields, then lets each field act at most once per second through
    /// its Next time. M12 deals 2 poison within 3 m: a tamed source hits any character
    /// FieldMayAffect allows, a wild source hits only players. Other ids pick targets by the
    /// squared radius below.
    /// </summary>
    static void TickFields()
    {
        Fields.RemoveAll(f => f.Until <= Time.time || !FieldActive(f));
        foreach (var f in Fields)
        {
            if (Time.time < f.Next) continue;
            f.Next = Time.time + 1f;
            if (f.Id == "M12")
            {
                // Squared radius 9, a 3 m circle.
                const float r2 = 9f;
                if (TamedNow(f.Source, SourceById(f.SourceZdo), f.SourceTamed))
                {
                    foreach (var playerBase in Character.GetAllCharacters())
                    {
                        if (playerBase == null || playerBase.IsDead()) continue;
                        if ((playerBase.transform.position - f.Position).sqrMagnitude > r2) continue;
                        if (FieldMayAffect(f, playerBase))
                            HurtCharacter(playerBase, 2f, DotKind.Poison, f.Source, true);
                    }
                    continue;
                }
                foreach (var player in Player.GetAllPlayers())
                {
                    if (player == null || player.IsDead()) continue;
                    if ((player.transform.position - f.Position).sqrMagnitude > r2) continue;
                    HurtCharacter(player, 2f, DotKind.Poison, f.Source, false);
                }
                continue;
            }
            // Squared radii: M70 uses 16 (4 m), M76 uses 36 (6 m), any other id uses 4 (2 m).
            float radius2 = f.Id == "M70" ? 16f : f.Id == "M76" ? 36f : 4f;
            foreach (var c in Character.GetAllCharacters())
            {
                if (c == null || c.IsDead()) continue;
                if ((c.transform.position - f.Position).sqrMagnitude > radius2) continue;
                bool targetIsPlayer = c.IsPlayer();
                bool targetIsFriendly = Owned(c);
                bool tamedSource = TamedNow(f.Source, SourceById(f.SourceZdo),
                    f.SourceTamed);

                // A wild source's field reaches only players and creatures this peer owns; a tamed
                // source's field may reach any character, still subject to FieldMayAffect.
                if (!targetIsPlayer && !targetIsFriendly && !tamedSource) continue;
                if (!FieldMayAffect(f, c)) continue;
                // A player in an M82 field is ignited with the field's stored damage and takes no
                // tick damage that second; other M82 targets take 2 BrandBurn. M70 deals 3 Burn
                // and is the only one that counts tenacity.
                if (f.Id == "M82" && targetIsPlayer)
                {
                    Ignite(c, f.Damage, f.Source);
                    continue;
                }
                if (f.Id == "M70" || f.Id == "M82")
                    HurtCharacter(c, f.Id == "M70" ? 3f : 2f,
                        f.Id == "M70" ? DotKind.Burn : DotKind.BrandBurn, f.Source,
                        f.SourceTamed, countTenacity: f.Id == "M70");
                // M83 applies AddHostileSlow when the source is tamed, otherwise a 0.20 slow for 3
                // seconds; players also get frost through SendFrost.
                if (f.Id == "M83")
                {
                    if (tamedSource) AddHostileSlow(c, "M83");
                    else SetSlow(c, 0.20f, 3f, f.Source, "M83");
                    if (targetIsPlayer) SendFrost(c, f.Source);
                }
            }
        }
    }

    /// <summary>
    /// True whenever _dropDepth is positive.
    /// </summary>
    internal static bool InExtraDropRoll => _dropDepth > 0;
    static int _dropDepth;
    /// <summary>
    /// Marker values written into HitData.m_toolTier to tag damage as coming from a mutation; the
    /// second value marks a tamed source. IsMutationHit accepts either one.
    /// </summary>
    const short MutationHit = -21000;
    const short TamedMutationHit = -21001;

    /// <summary>
    /// True when the dropping creature's ZDO marks it as a summon or its splinter generation
    /// suppresses drops; a missing Character, view or ZDO gives false.
    /// </summary>
    internal static bool DropsSuppressed(CharacterDrop drop)
    {
        var c = drop != null ? drop.GetComponent<Character>() : null;
        var zdo = c != null && c.m_nview != null && c.m_nview.IsValid() ? c.m_nview.GetZDO() : null;
        return zdo != null && (HeadsmanSummons.IsSummon(zdo) ||
                               MutationRules.SuppressSplinterDrops(zdo.GetInt(SplinterGenKey)));
    }

    static bool IsMutationHit(HitData hit) =>
        hit != null && (hit.m_toolTier == MutationHit || hit.m_toolTier == TamedMutationHit);

    /// <summary>
    /// Picks the marker from TamedNow. A posthumous hit or a null source leaves the attacker unset.
    /// </summary>
    static void StampMutationHit(HitData hit, Character source, bool sourceTamed = false,
        bool posthumous = false)
    {
        hit.m_toolTier = TamedNow(source, SourceData(source), sourceTamed)
            ? TamedMutationHit : MutationHit;
        if (!posthumous && source != null) hit.SetAttacker(source);
    }

    static bool _reflecting;

    /// <summary>
    /// Checked with a linear scan for an unexpired gift that matches both the target and the id,
    /// after the EffectOn gate.
    /// </summary>
    static bool GiftActive(Character c, string id)
    {
        if (!EffectOn(id)) return false;
        for (int i = 0; i < Gifts.Count; i++)
        {
            var g = Gifts[i];
            if (g.Target == c && g.Id == id && g.Until > Time.time) return true;
        }
        return false;
    }

    /// <summary>
    /// Looks through the cached aura carriers, skipping c itself, dead carriers and carriers
    /// farther than radius (compared squared). With sameSpecies set, the prefab names must also
    /// match. Returns true at the first carrier whose mutation ids include id.
    /// </summary>
    static bool NearGift(Character c, string id, float radius, bool sameSpecies = false)
    {
        if (!Enabled || c == null) return false;
        foreach (var source in NearbyAuraCarriers())
        {
            if (source == null || source == c || source.IsDead()) continue;
            if ((source.transform.position - c.transform.position).sqrMagnitude > radius * radius)
                continue;
            if (sameSpecies && Utils.GetPrefabName(source.gameObject)
                    != Utils.GetPrefabName(c.gameObject))
                continue;
            if (MutationRules.Has(Of(source).MutationIds, id)) return true;
        }
        return false;
    }

    static void ClearAuraCandidates()
    {
        AuraCandidates.Clear();
        AuraScan.Invalidate();
    }

    /// <summary>
    /// Rebuilds the shared candidate list only when AuraScan.TryRefresh allows it at the current
    /// unscaled time; otherwise it returns the list from the last scan, which can hold destroyed
    /// characters, so callers check for null.
    /// </summary>
    static List<Character> NearbyAuraCarriers()
    {
        if (AuraScan.TryRefresh(Time.unscaledTimeAsDouble))
        {
            AuraCandidates.Clear();
            foreach (var candidate in Character.GetAllCharacters())
                if (IsAuraCandidate(SourceData(candidate))) AuraCandidates.Add(candidate);
        }
        return AuraCandidates;
    }

    /// <summary>
    /// A candidate needs a positive stored level. When the mutations key is absent, null is passed
    /// to AuraCarrierRules.CanCarry in place of a list.
    /// </summary>
    static bool IsAuraCandidate(ZDO zdo)
    {
        if (zdo == null) return false;
        int level = zdo.GetInt(LevelKey);
        if (level <= 0) return false;
        string[] mutations = zdo.GetString(MutationsKey, out string authored)
            ? SelectionRules(zdo).Decode(authored)
            : null;
        return AuraCarrierRules.CanCarry(level, mutations);
    }

    /// <summary>
    /// Frost ends at negative infinity so it reads as already expired, and its source is reset to
    /// None.
    /// </summary>
    static void ClearPending()
    {
        Fields.Clear(); PendingBursts.Clear(); PendingDots.Clear(); PendingDebuffs.Clear();
        PendingHots.Clear(); PendingEchoes.Clear(); Gifts.Clear();
        TrainerBuffs.Clear(); _frostUntil = float.NegativeInfinity; _frostSource = ZDOID.None;
    }

    /// <summary>
    /// When elites are disabled, every queue is emptied. Otherwise each queue is filtered by entry
    /// id, and each debuff slot is ticked with zero elapsed time. Slots without a source fall back
    /// to M4 for slow and M21 for sunder.
    /// </summary>
    static void CancelDisabledPending()
    {
        if (!Enabled) { ClearPending(); return; }
        MutationPendingRules.CancelDisabled(Fields, f => f.Id, Enabled, MutationOn);
        MutationPendingRules.CancelDisabled(PendingBursts, b => b.Id, Enabled, MutationOn);
        MutationPendingRules.CancelDisabled(PendingDots, d => d.Id, Enabled, MutationOn);
        MutationPendingRules.CancelDisabled(PendingHots, h => h.Id, Enabled, MutationOn);
        MutationPendingRules.CancelDisabled(Gifts, g => g.Id, Enabled, MutationOn);
        foreach (var state in PendingDebuffs)
        {
            state.Slow.Tick(0f, slot => MutationOn(slot.Source?.Id ?? "M4"));
            state.Sunder.Tick(0f, slot => MutationOn(slot.Source?.Id ?? "M21"));
        }
    }

    /// <summary>
    /// Fills Mutations from MutationIds, keeping only ids that MutationOn accepts.
    /// </summary>
    internal static EliteRules.Elite Live(EliteRules.Elite e)
    {
        e.Mutations = MutationRules.Active(e.MutationIds, MutationOn);
        return e;
    }
    static Setting<string> _customWeights;
    static Setting<float> _customMutations;
    static HarmonyLib.Harmony _harmony;

    /// <summary>
    /// True only when the defer toggle exists and is on, and a star-level plugin is detected;
    /// detection runs once and is cached in _starMod.
    /// </summary>
    internal static bool StandingDown =>
        _starDefer != null && _starDefer.Value &&
        (_starMod ?? (_starMod = StarModRules.Detected(Chainloader.PluginInfos.Keys))).Value;
    /// <summary>
    /// Each step passes through StarModRules.Step together with StandingDown, with a fixed fallback
    /// while its setting is null.
    /// </summary>
    internal static float HealthStep =>
        StarModRules.Step(_health != null ? _health.Value : 1f, StandingDown);
    /// <summary>
    /// EliteRules.ServerOrDefault chooses between the local value and the default, given whether
    /// this peer is the server, whether the server value is in effect and whether the server lacks
    /// CyriBex. The result is clamped to 0..25 percent and divided by 100: 15 gives 0.15, and 40
    /// clamps to 25 and gives 0.25.
    /// </summary>
    internal static float DefenseFraction()
    {
        float raw = _defense == null ? 15f : EliteRules.ServerOrDefault(ZNet.instance != null &&
                ZNet.instance.IsServer(), _defense.ServerInEffect,
            ModuleSetParity.ServerLacksCyriBex, _defense.Value, _defense.Default);
        if (raw < 0f) raw = 0f;
        if (raw > 25f) raw = 25f;
        return raw / 100f;
    }
    internal static float DamageStep =>
        StarModRules.Step(_damage != null ? _damage.Value : 0.25f, StandingDown);
    internal static float DropStep =>
        StarModRules.Step(_drops != null ? _drops.Value : 1f, StandingDown);

    /// <summary>
    /// Aspect spawns, summons and disallowed sessions return default; a null ZDO or a clamped level
    /// of 0 or less returns a non-elite with no mutations. When the mutations key is absent, the
    /// legacy selection is read and, on the owner, stored in encoded form with AffixKey zeroed, so
    /// later reads take the migrated path. The owner also refreshes the lucky flag on every read.
    /// </summary>
    internal static EliteRules.Elite Read(ZDO zdo)
    {
        if (!CreatureSession.Allowed || BossAspects.IsAspectSpawn(zdo)
            || HeadsmanSummons.IsSummon(zdo)) return default;
        if (zdo == null) return new EliteRules.Elite { Mutations = Array.Empty<string>() };
        var level = EliteRules.ClampLevel(zdo.GetInt(LevelKey));
        if (level <= 0) return new EliteRules.Elite { Mutations = Array.Empty<string>() };
        bool migrated = zdo.GetString(MutationsKey, out string authored);
        var mutations = migrated ? SelectionRules(zdo).Decode(authored)
            : ReadLegacySelection(zdo, level);
        if (!migrated && zdo.IsOwner())
        {
            zdo.Set(MutationsKey, MutationRules.Encode(mutations));
            zdo.Set(AffixKey, 0);
        }
        if (zdo.IsOwner())
            zdo.Set("cyribex.lucky", MutationRules.EffectiveLucky(Enabled,
                MutationOn("M115"), mutations));
        return new EliteRules.Elite { Level = level, Mutations = mutations };
    }

    /// <summary>
    /// Disabled elites or an invalid view give an empty non-elite; otherwise the creature's ZDO
    /// goes through Effective.
    /// </summary>
    internal static EliteRules.Elite Of(Character c)
    {
        if (!Enabled || c == null || c.m_nview == null || !c.m_nview.IsValid())
            return new EliteRules.Elite { Mutations = Array.Empty<string>() };
        return Effective(c.m_nview.GetZDO());
    }

    internal static bool InheritOn => _inherit == null || _inherit.Value;

    /// <summary>
    /// Non-elites come back straight from Read. Migrated elites resolve through
    /// SelectionRules.Resolve using the level, the tamed flag, _mutationGeneration and MutationOn.
    /// </summary>
    internal static EliteRules.Elite Effective(ZDO zdo)
    {
        var elite = Read(zdo);
        if (zdo == null || !elite.Is) return elite;
        if (!zdo.GetString(MutationsKey, out string authored))
        {
            // Public API elites of an older structure carry no slots. Migrate the spawn
            // once, but resolve this generation without storing the current chance roll.
            elite = Live(elite);
            elite.Mutations = EliteTameRules.ActiveMutations(zdo.GetBool(ZDOVars.s_tamed),
                elite.MutationIds);
            return elite;
        }
        return SelectionRules(zdo).Resolve(authored, elite.Level,
            zdo.GetBool(ZDOVars.s_tamed), _mutationGeneration, MutationOn);
    }
    /// <summary>
    /// Rules out players, bosses, tamed creatures, invalid views, boss aspect spawns, summons,
    /// splinter generations that SplinterNeverElite rejects, and prefab and faction pairs that
    /// EliteRules.NeverElite lists.
    /// </summary>
    static bool Eligible(Character c)
    {
        return c != null
            && !c.IsPlayer() && !c.IsBoss() && !c.IsTamed()
            && c.m_nview != null && c.m_nview.IsValid()
            && !BossAspects.IsAspectSpawn(c.m_nview.GetZDO())
            && !HeadsmanSummons.IsSummon(c.m_nview.GetZDO())
            && !MutationRules.SplinterNeverElite(c.m_nview.GetZDO().GetInt(SplinterGenKey))
            && !EliteRules.NeverElite(Utils.GetPrefabName(c.gameObject), c.m_faction.ToString());
    }

    internal static int BiomeAt(Vector3 pos)
    {
        // WorldGenerator is the server's authoritative read (shifted worlds aside); the
        // free Heightmap lookup covers clients, where the generator may be absent.
        if (WorldGenerator.instance != null)
            return (int)WorldGenerator.instance.GetBiome(pos);
        return (int)Heightmap.FindBiome(pos);
    }

    /// <summary>
    /// Only the owner refits. Max health is rebuilt with SetupMaxHealth, current health is rescaled
    /// from the old max to the new one by EliteRules.RescaleHealth and written both to the ZDO and
    /// to m_lastHealth, then logged.
    /// </summary>
    internal static void Refit(Character c)
    {
        if (!CreatureSession.Allowed) return;
        if (c == null || c.m_nview == null || !c.m_nview.IsValid() || c.m_nview.GetZDO() == null) return;
        var zdo = c.m_nview.GetZDO();
        if (zdo == null || !c.m_nview.IsOwner()) return;
        float oldMax = c.GetMaxHealth(), hp = c.GetHealth();
        _inRefit = true;
        try { c.SetupMaxHealth(); } finally { _inRefit = false; }
        float newMax = c.GetMaxHealth();
        float scaled = EliteRules.RescaleHealth(hp, oldMax, newMax);
        // A rescaled value at or above the new maximum is stored as exactly newMax.
        if (scaled >= newMax)
        {
            zdo.Set(ZDOVars.s_health, newMax);
            c.m_lastHealth = newMax;
        }
        else
        {
            zdo.Set(ZDOVars.s_health, scaled);
            c.m_lastHealth = scaled;
        }
        NoteHealth(c, zdo);
    }

    // Owner-side debug log of the rebuilt elite health values.
    static void NoteHealth(Character c, ZDO zdo)
    {
        if (c == null || zdo == null) return;
        var elite = Read(zdo);
        if (!elite.Is) return;
        MwLog.Debug("elite health: peer=" + ZNet.GetUID() +
            " owner=" + zdo.GetOwner() + " level=" + elite.Level +
            " base=" + c.GetMaxHealthBase().ToString("0.##") +
            " mult=" + EliteRules.HealthMultiplier(elite.Level, elite.MutationIds, HealthStep).ToString("0.##") +
            " max=" + c.GetMaxHealth().ToString("0.##") +
            " hp=" + c.GetHealth().ToString("0.##"));
    }

    static bool _loadingRaid;
    const string RaidEliteKey = "MWRaidEliteUsed";
    static bool _raidSpawn;
    /// <summary>
    /// Under server authority the ZDO's authority record is removed and observed again with the new
    /// elite before the values are stored. Level, encoded mutation ids and the lucky flag are
    /// written, and AffixKey is zeroed. An elite that can carry auras invalidates the aura scan, so
    /// the next NearbyAuraCarriers call rescans.
    /// </summary>
    static void Write(ZDO zdo, EliteRules.Elite e)
    {
        if (!CreatureSession.Allowed) return;
        if (ServerAuthority)
        {
            Authority.Remove(zdo.m_uid);
            Authority.Observe(zdo.m_uid, zdo.GetPrefab(), e, false, true, null);
            ObserveCub(zdo, false);
        }
        zdo.Set(LevelKey, e.Level);
        zdo.Set(MutationsKey, MutationRules.Encode(e.MutationIds));
        zdo.Set("cyribex.lucky", e.Is && MutationRules.EffectiveLucky(Enabled,
            MutationOn("M115"), e.MutationIds));
        zdo.Set(AffixKey, 0);
        if (e.Is && IsAuraCandidate(zdo)) AuraScan.Invalidate();
    }
    /// <summary>
    /// Passed by Effective into SelectionRules.Resolve.
    /// </summary>
    static int _mutationGeneration;

    /// <summary>
    /// A stored non-zero spawn position on the ZDO wins, so any peer reading it gets the same
    /// origin; a zero vector counts as unset. Otherwise the current position is used, and only the
    /// owner writes it back.
    /// </summary>
    static void EnsureSpawnPos(Character c, CombatState st)
    {
        if (!CreatureSession.Allowed) return;
        if (st.HaveSpawn || c == null || c.m_nview == null || !c.m_nview.IsValid()) return;
        var zdo = c.m_nview.GetZDO();
        if (zdo == null) return;
        if (zdo.GetVec3(SpawnPosKey, out Vector3 stored) && stored != Vector3.zero)
        {
            st.SpawnPos = stored;
        }
        else
        {
            st.SpawnPos = c.transform.position;
            if (zdo.IsOwner()) zdo.Set(SpawnPosKey, st.SpawnPos);
        }
        st.HaveSpawn = true;
    }

    /// <summary>
    /// Hides the creature only when M94 is on, its reveal window has passed and the viewer is
    /// farther away than M94's A value; if A were 20, a viewer 25 m away (625 &gt; 400) would not
    /// see it. A null viewer is never hidden from.
    /// </summary>
    internal static bool VeiledHiddenFrom(Character creature, Component viewer)
    {
        if (viewer == null || !Enabled || !MutationOn("M94")) return false;
        if (ZNet.instance != null &&
            EliteRules.Revealed(ZNet.instance.GetTimeSeconds(), VeiledRevealUntil(creature)))
            return false;
        float range = MutationCatalog.Get("M94").A;
        return (creature.transform.position - viewer.transform.position).sqrMagnitude > range * range;
    }

    /// <summary>
    /// The deadline is stored as whole milliseconds and returned in seconds; a missing key gives 0.
    /// </summary>
    static double VeiledRevealUntil(Character c)
    {
        if (c == null || c.m_nview == null || !c.m_nview.IsValid()) return 0d;
        var zdo = c.m_nview.GetZDO();
        if (zdo == null) return 0d;
        return zdo.GetLong(VeiledUntilKey, 0L) / 1000d;
    }

    /// <summary>
    /// Only the owner writes the deadline, multiplied by 1000 and truncated to a long.
    /// </summary>
    static void RevealVeiled(Character c, float seconds)
    {
        if (!CreatureSession.Allowed) return;
        if (c == null || c.m_nview == null || !c.m_nview.IsValid() || !c.m_nview.IsOwner()) return;
        var zdo = c.m_nview.GetZDO();
        if (zdo == null || ZNet.instance == null) return;
        zdo.Set(VeiledUntilKey,
            (long)(EliteRules.RevealDeadline(ZNet.instance.GetTimeSeconds(), seconds) * 1000d));
    }

    /// <summary>
    /// Calls Minimap.Explore through reflection with the position and radius; skipped when there is
    /// no minimap or the radius is zero or below.
    /// </summary>
    static void ExploreAround(Vector3 pos, float radius)
    {
        if (Minimap.instance == null || radius <= 0f) return;
        if (_minimapExplore == null)
            _minimapExplore = AccessTools.Method(typeof(Minimap), "Explore",
                new[] { typeof(Vector3), typeof(float) });
        if (_minimapExplore != null)
            _minimapExplore.Invoke(Minimap.instance, new object[] { pos, radius });
    }

    const string SlowRpc = "MW_CreaturesSlow";
    const string FrostRpc = "MW_CreaturesFrost";
    const string DeathRattleRpc = "MW_CreaturesDeathRattle";
    const string DeathRattleRequestRpc = "MW_CreaturesDeathRattleRequest";
    const string StrikeRpc = "MW_CreaturesStrikeCount";
    const string StrikeRequestRpc = "MW_CreaturesStrikeCountRequest";
    const float FrostSeconds = 1.5f;
    static ZRoutedRpc _rpc;
    static ZDOID _frostSource;
    const string SlowRequestRpc = "MW_CreaturesSlowRequest";
    const string FrostRequestRpc = "MW_CreaturesFrostRequest";
    const string RollRpc = "MW_CreaturesEliteRoll";

    const string SunderRpc = "MW_CreaturesSunder";
    const string SunderRequestRpc = "MW_CreaturesSunderRequest";
    const string GiftRpc = "MW_CreaturesGift";
    const string GiftRequestRpc = "MW_CreaturesGiftRequest";
    const string GiftReadyRpc = "MW_CreaturesGiftReady";
    const string GildedLootKey = "MW_GildedLoot";
    const string GildedPointKey = "MW_GildedDeathPoint";
    const string GildedDoneKey = "MW_GildedCoinsDone";
    const string GildedPaidKey = "MW_GildedCoinsPaid";
    static Vector3? _gildedDropPoint;
    static ZDO _gildedRagdoll;
    const string HarvestRequestRpc = "MW_CreaturesHarvestRequest";
    static long GrowthPacketSender;
    static int _moveMask;
    static int _groundMask;

    const string MudRequestRpc = "MW_CreaturesMudRequestV2";
    const string MudLegacyRequestRpc = "MW_CreaturesMudRequest";
    const string MudSnapshotRpc = "MW_CreaturesMudSnapshot";
    static ZNetScene _mudScene;
    static float _mudNext;
    static float _mudSync;
}
