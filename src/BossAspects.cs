/*
 * Rolls and applies random boss aspects (stacking modifiers held as a selection string on the boss
 * ZDO) and keeps them in effect across peers. The server records altar presses and summon starts
 * from routed RPCs into pending AltarSummons. RollBoss then hands that stored selection to the
 * boss spawned from the altar, or rolls a fresh one. Tick runs per boss on every peer: it calls
 * each aspect's ticker and applies scale, while the owning peer also refits health, shield and
 * animation speed. Outgoing scales a boss's hits, and the Init methods register Harmony patch sets
 * and Ledger callbacks whose Clear methods reset the shared static tables.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.Linq;
using System.Runtime.CompilerServices;
using HarmonyLib;
using CyriBex.Core;
using UnityEngine;

namespace CyriBex.Creatures
{
    public static partial class BossAspects
    {
        /// <summary>
        /// Peers find routed RPCs and ZDO values only by these exact strings, so renaming one cuts
        /// it off from RPCs in flight and values already stored on ZDOs.
        /// </summary>
        private const string                                       AltarStartedRpc = "MW_CreaturesAltarStarted";
        private const string                                       AltarPressRpc   = "MW_CreaturesAltarPress";
        private const string                                       AltarKey        = "cyribex.boss.altar";
        private static Setting<bool>                               _altarChoice;
        /// <summary>
        /// ZDOID.None means no altar is mid-spawn; ClearAltars puts it back to None.
        /// </summary>
        private static ZDOID                                       _spawningAltar = ZDOID.None;
        private static string                                      _hoverAspects;
        private static string                                      _hoverLine;
        private static Color                                       _hoverHighlight;
        private const string                                       ArenaTargetKey = "cyribex.boss.arena.target";
        /// <summary>
        /// The boss whose Wintry aura reaches the local player at present. TickArena sets it, and
        /// the last qualifying boss in a frame wins.
        /// </summary>
        private static Character                                   _wintrySource;
        /// <summary>
        /// _wintryPlayer and the two effect fields record which player got which status effect
        /// instances from this code, so ReleaseWintry removes only those instances.
        /// </summary>
        private static Player                                      _wintryPlayer;
        private static StatusEffect                                _wintryCold;
        private static StatusEffect                                _wintryWet;
        private static SEMan                                       _wintryWeather;
        /// <summary>
        /// Outgoing skips any hit carrying this tool tier, which keeps such hits from being scaled
        /// by the boss multipliers again.
        /// </summary>
        private const short                                        ReflectedToolTier = short.MinValue;
        private static GameObject                                  _deathThroesHost;
        private static double                                      _knockedUntil;
        private const string                                       EchoRpc = "MW_CreaturesBossEcho";
        private const int                                          EchoSlots = 8;
        private const string                                       EchoSpawnKey = "cyribex.boss.spawn.echo";
        private static bool _echoReplaying;
        private static bool _echoSpawning;
        private const string                                       FixatedTargetKey = "cyribex.boss.fixated.target";
        private const string                                       GravityRpc = "MW_CreaturesBossGravity";
        private const int                                          GravityHitCap = 16;
        private static int                                         _gravityMask;
        private static int                                         _sweepMask;
        private const string                                       HexTargetKey = "cyribex.boss.hex.target";
        private static ArenaHex                                    _hexTemplate;
        private static int                                         _solidMask;

        private const    string                                    StampRpc = "MW_CreaturesBossAspectsV2";
        private static   Setting<bool>                             _on;
        private static   Setting<bool>                             _starsOn;
        private static   Setting<float>                            _slots;
        private static   ZRoutedRpc                                _rpc;
        private const string                                       SpawnParentKey = "cyribex.boss.spawn.parent";
        private const string                                       SpawnRpc       = "MW_CreaturesBossSpawn";
        private const string                                       SpawnStampRpc  = "MW_CreaturesBossSpawnStamp";
        private const string                                       TwinUsedKey   = "cyribex.boss.twin.used";
        private const string                                       TwinHealthKey = "cyribex.boss.twin.health";
        /// <summary>
        /// While this is not None, Refit leaves health alone.
        /// </summary>
        private static      ZDOID                                  _spawningBoss = ZDOID.None;
        private const       string                                 StormRpc = "MW_CreaturesBossStorm";
        private static      bool                                   _stormMaterialResolved;
        private static      Material                               _stormMaterialSource;
        /// <summary>
        /// ThreadStatic gives each thread its own copy of this field.
        /// </summary>
        [ThreadStatic] private static Humanoid _sunderingBlock;
        private const       string TetherAdmitRpc = "MW_CreaturesBossTetherAdmit";
        private const       string TetherTickRpc = "MW_CreaturesBossTetherTick";
        private static       TetherClock _tetherClock;
        private static      ArenaWarcall                          _warcallTemplate;
        private const       string                                DeathRpc = "MW_CreaturesBossDeath";

        /// <summary>
        /// Slots must be at least 1 before rounding. A setting of 0.6 gives false here, even though
        /// AltarRoll and RollBoss would round it to 1 slot.
        /// </summary>
        private static bool RotatingAltars
        {
            get { return Enabled && _altarChoice != null && _altarChoice.Value && _slots.Value >= 1f; }
        }
        private static void ClearAltars()
        {
            // Drops every pending summon, press and interaction, so nothing recorded earlier can
            // bind to a later spawn.
            AltarSummons.Clear();
            ExpiredAltars.Clear();
            AltarInteractions.Clear();
            AltarPresses.Clear();
            _spawningAltar = ZDOID.None;
        }
        /// <summary>
        /// A summon expires 30 real-time seconds after its Until. With Until = 100 and a clock of
        /// 131, it is removed. Expired keys go into the ExpiredAltars scratch list first, because a
        /// Dictionary cannot be changed while it is being enumerated. Interactions are pruned on
        /// the local real-time clock, presses on the server's network time.
        /// </summary>
        private static void PruneAltars()
        {
            ExpiredAltars.Clear();
            foreach (KeyValuePair<ZDOID, AltarSummon> item in AltarSummons)
            {
                if (Time.realtimeSinceStartupAsDouble > item.Value.Until + 30.0) ExpiredAltars.Add(item.Key);
            }
            foreach (ZDOID altar in ExpiredAltars)
            {
                AltarSummons.Remove(altar);
            }
            ExpiredAltars.Clear();
            AltarInteractions.Prune(Time.realtimeSinceStartupAsDouble);
            AltarPresses.Prune(ZNet.instance.GetTimeSeconds());
        }
        private static AltarInfo DescribeBowl(OfferingBowl bowl)
        {
            // The ?. with != true also turns away prefabs that have no Character component.
            if (bowl == null || bowl.m_bossPrefab == null || bowl.m_bossPrefab.GetComponent<Character>()?.IsBoss() != true) return null;
            return new AltarInfo
            {
                Prefab = bowl.m_bossPrefab.name.GetStableHashCode(),
                Delay = bowl.m_spawnBossDelay,
                Stars = _starsOn != null && _starsOn.Value ? WorldDefeats(bowl.m_bossPrefab) : 0,
            };
        }
        /// <summary>
        /// Builds three deferred lookups: the live instance in the scene, the registered prefab,
        /// and the prefab of the location behind a proxy. Because they are lambdas, no bowl is
        /// searched for until BossAltarRules.ResolveBowl calls one.
        /// </summary>
        private static AltarInfo AltarBowl(ZDO zdo)
        {
            ZNetScene scene = ZNetScene.instance;
            if (zdo == null || scene == null) return null;
            GameObject prefab = scene.GetPrefab(zdo.GetPrefab());
            return BossAltarRules.ResolveBowl(
                () => DescribeBowl(scene.FindInstance(zdo.m_uid)?.GetComponentInChildren<OfferingBowl>(true)),
                () => DescribeBowl(prefab == null ? null : prefab.GetComponentInChildren<OfferingBowl>(true)),
                () => LocationBowl(zdo, prefab));
        }
        private static AltarInfo LocationBowl(ZDO zdo, GameObject prefab)
        {
            // Only location proxies take this path. Their bowl sits in the location prefab, which
            // is found through the ZDO's stored location index.
            if (prefab == null || prefab.GetComponent<LocationProxy>() == null || ZoneSystem.instance == null) return null;
            ZoneSystem.ZoneLocation location = ZoneSystem.instance.GetLocation(zdo.GetInt(ZDOVars.s_location));
            if (location == null) return null;
            SoftReferenceableAssets.SoftReference<GameObject> reference = location.m_prefab;
            reference.Load();
            // The finally releases the soft reference even when DescribeBowl throws, so each Load
            // is matched by a Release.
            try { return DescribeBowl(reference.Asset == null ? null : reference.Asset.GetComponentInChildren<OfferingBowl>(true)); }
            finally { reference.Release(); }
        }

        private static string AltarRoll(ZDOID altar, OfferingBowl bowl, double pressed) { return AltarRoll(altar, DescribeBowl(bowl), pressed); }
        /// <summary>
        /// The roll takes its inputs from the altar id's two parts, the press time, the rounded
        /// slot count and the bowl's stars. Unlike RollBoss's fallback, it is given no random-value
        /// source.
        /// </summary>
        private static string AltarRoll(ZDOID altar, AltarInfo bowl, double pressed)
        {
            return BossAltarRules.Roll(
                altar.UserID,
                altar.ID,
                pressed,
                Mathf.RoundToInt(_slots.Value),
                bowl.Stars,
                AspectOn);
        }
        private static void AltarPressed(long sender, ZDOID altar, double pressed)
        {
            try
            {
                // The press is dropped unless this is the server, rotating altars are on, the
                // sender is a real peer, PressTime accepts the press time against server time, and
                // the altar ZDO resolves to a boss bowl.
                if (!Server || !RotatingAltars || sender == 0 || ZDOMan.instance == null || !BossAltarRules.PressTime(pressed, ZNet.instance.GetTimeSeconds()) ||
                    AltarBowl(ZDOMan.instance.GetZDO(altar)) == null) return;
                PruneAltars();
                // Each press is stored per altar and sender. AltarStarted later reads it back for
                // the summoner.
                AltarPresses.Record(altar, sender, pressed);
            }
            catch (Exception error)
            {
                // Exceptions are logged here instead of escaping into the RPC dispatch.
                Warn("altarpress", error);
            }
        }
        private static void AltarStarted(long sender, ZDOID altar, long summoner)
        {
            try
            {
                if (!Server || !RotatingAltars || ZDOMan.instance == null) return;
                PruneAltars();
                ZDO zdo = ZDOMan.instance.GetZDO(altar);
                // Accepted only from the altar ZDO's current owner, once per altar while a summon
                // is pending, and while fewer than 256 summons are pending.
                if (zdo == null || sender == 0 || sender != zdo.GetOwner() || AltarSummons.ContainsKey(altar) || AltarSummons.Count >= 256) return;
                // Looks up a relayed interaction for this altar and summoner, plus how long it was
                // held; BossAltarRules.Summoner decides whether the sender may start on the
                // summoner's behalf.
                long relay = AltarInteractions.Relayed(altar, summoner, Time.realtimeSinceStartupAsDouble, out double held);
                if (!BossAltarRules.Summoner(sender, summoner, relay, held)) return;
                // The summoner must have a recorded press, and the press time must still pass
                // PressTime.
                if (!AltarPresses.TryRead(altar, summoner, out double pressed) || !BossAltarRules.PressTime(pressed, ZNet.instance.GetTimeSeconds())) return;
                AltarInfo info = AltarBowl(zdo);
                if (info == null) return;
                bool nearby = false;
                // Scans every connected player and matches the player's character ZDO owner to the
                // summoner's peer id. Once a match within 30 m is found, nearby stays true.
                foreach (ZNet.PlayerInfo player in ZNet.instance.GetPlayerList())
                {
                    ZDO playerZdo = ZDOMan.instance.GetZDO(player.m_characterID);
                    if (playerZdo != null && playerZdo.GetOwner() == summoner && Vector3.Distance(playerZdo.GetPosition(), zdo.GetPosition()) <= 30f) nearby = true;
                }
                if (!nearby) return;
                AltarSummons.Add(altar, new AltarSummon
                {
                    Owner = sender,
                    Prefab = info.Prefab,
                    Selection = AltarRoll(altar, info, pressed),
                    Until = Time.realtimeSinceStartupAsDouble + Math.Max(0.1f, info.Delay),
                });
                // Consuming the interaction and press here means one press can start only one
                // summon.
                AltarInteractions.Remove(altar, summoner);
                AltarPresses.Remove(altar, summoner);
            }
            catch (Exception error)
            {
                Warn("altarstart", error);
            }
        }

        private static string RollBoss(ZDO boss)
        {
            // Extra slots come from the rounded slot setting and the boss's stars, and are 0 when
            // the feature is disabled.
            int extra = Enabled ? BossAspectRules.Slots(Mathf.RoundToInt(_slots.Value), Stars(boss)) : 0;
            // Links the boss to a pending summon through the altar id stored on its ZDO.
            ZDOID owner = boss.GetZDOID(AltarKey);
            if (!owner.IsNone() && AltarSummons.TryGetValue(owner, out AltarSummon summon) && BossAltarRules.CanBind(
                    boss.GetOwner(),
                    summon.Owner,
                    boss.GetPrefab(),
                    summon.Prefab,
                    Time.realtimeSinceStartupAsDouble,
                    summon.Until))
            {
                // The summon is removed once bound, so a second boss carrying the same altar id
                // falls through to a random roll.
                AltarSummons.Remove(owner);
                // If rotating altars were turned off after the press, the stored selection is set
                // aside and a fresh random roll is used.
                if (!RotatingAltars)
                    return BossAspectRules.Roll(
                        extra,
                        AspectOn,
                        () => UnityEngine.Random.value);
                return summon.Selection;
            }
            return BossAspectRules.Roll(
                extra,
                AspectOn,
                () => UnityEngine.Random.value);
        }
        private static void InitArena()
        {
            Harmony arenaHarmony = new Harmony("miteren.cyribex.creatures.bossaspectarena");
            arenaHarmony.PatchAll(typeof(ArenaPatches));
            LedgerTrack.Patch(arenaHarmony, "creatures boss arena aspects");
            Ledger.Add("creatures boss arena state", ClearArena);
        }
        /// <summary>
        /// ArenaEngagedKey is written only by the owning peer in TickArena; other peers read the
        /// flag from the synced ZDO.
        /// </summary>
        private static bool ArenaActive(Character boss, string aspect) { return Valid(boss) && !boss.IsDead() && HasActive(boss, aspect) && boss.m_nview.GetZDO().GetBool(ArenaEngagedKey); }
        private static void TickArena(Character boss, string selection)
        {
            // A boss with none of the four arena aspects, or a dead boss, has its arena state torn
            // down once, and only if it had any.
            if ((!BossAspectRules.Has(selection, "Wintry") && !BossAspectRules.Has(selection, "Hexing") &&
                 !BossAspectRules.Has(selection, "Warcaller") && !BossAspectRules.Has(selection, "EmberTrail")) || boss.IsDead())
            {
                if (ArenaTicks.ContainsKey(boss)) RemoveArena(boss);
                return;
            }
            double next;
            // Each boss is throttled on its own to one pass per TickInterval, using ArenaTicks as
            // its next due time.
            if (ArenaTicks.TryGetValue(boss, out next) && Now < next) return;
            ArenaTicks[boss] = Now + BossAspectArenaRules.TickInterval;
            if (Owned(boss))
            {
                Character target = boss.GetComponent<MonsterAI>()?.m_targetCreature;
                bool engaged = target != null && !target.IsDead();
                ZDO zdo = boss.m_nview.GetZDO();
                // The owner writes the engaged flag and target id only when they change, so ticks
                // with no change leave the ZDO untouched.
                if (zdo.GetBool(ArenaEngagedKey) != engaged) zdo.Set(ArenaEngagedKey, engaged);
                ZDOID targetId = engaged && Valid(target) ? target.GetZDOID() : ZDOID.None;
                if (zdo.GetZDOID(ArenaTargetKey) != targetId) zdo.Set(ArenaTargetKey, targetId);
            }
            Player player = Player.m_localPlayer;
            // The second flag is passed as false here, while WintryAffects passes the player's
            // near-fire state. Only the local, owned and living player is checked.
            if (Owned(player) && !player.IsDead() && ArenaActive(boss, "Wintry") && BossAspectArenaRules.Wintry(
                    true,
                    false,
                    (player.transform.position - boss.transform.position).sqrMagnitude))
            {
                _wintrySource = boss;
            }
            else if (_wintrySource == boss)
            {
                _wintrySource = null;
            }
            TickHexing(boss);
            TickWarcaller(boss);
            TickEmber(boss);
        }
        private static void RemoveArena(Character boss)
        {
            // Undoes what TickArena set up for one boss: its tick entry, the Wintry source if it
            // was this boss, and the hexing, warcaller and ember state.
            ArenaTicks.Remove(boss);
            if (_wintrySource == boss) _wintrySource = null;
            ClearHexing(boss);
            ClearWarcaller(boss);
            ClearEmber(boss);
        }
        private static void ClearArena()
        {
            // The keys are copied first, because RemoveArena removes entries from ArenaTicks
            // during the loop.
            foreach (Character character in new List<Character>(ArenaTicks.Keys)) RemoveArena(character);
            _wintrySource = null;
            ReleaseWintry();
            ClearHexing(null);
            ClearWarcaller(null);
            ClearEmber(null);
            _wintryWeather = null;
        }

        /// <summary>
        /// True when the player would be wet anyway: swimming, or out in rain with no roof and no
        /// shield generator overhead.
        /// </summary>
        private static bool NaturallyWet(Player player)
        {
            return player.IsSwimming() || (EnvMan.IsWet() && !player.m_underRoof && !ShieldGenerator.IsInsideShield(player.transform.position));
        }
        /// <summary>
        /// An effect is removed only when it is the very instance this code added, so cold or wet
        /// from another source stays. Wet is also kept when NaturallyWet holds. The fields are
        /// cleared even when the player is no longer owned.
        /// </summary>
        private static void ReleaseWintry()
        {
            Player player = _wintryPlayer;
            if (Owned(player))
            {
                SEMan manager = player.GetSEMan();
                if (_wintryCold != null && manager.GetStatusEffect(SEMan.s_statusEffectCold) == _wintryCold) manager.RemoveStatusEffect(_wintryCold);
                if (_wintryWet != null && manager.GetStatusEffect(SEMan.s_statusEffectWet) == _wintryWet && !NaturallyWet(player)) manager.RemoveStatusEffect(_wintryWet);
            }
            _wintryPlayer = null;
            _wintryWet = _wintryCold = null;
        }
        private static bool WintryAffects(Player player)
        {
            // The && chain reaches _wintrySource.transform only after ArenaActive has checked that
            // the source is valid, so a null source returns false before it is touched.
            return Owned(player) && !player.IsDead() && ArenaActive(_wintrySource, "Wintry") && BossAspectArenaRules.Wintry(
                       true,
                       player.m_nearFireTimer < BossAspectArenaRules.NativeFireGrace,
                       (player.transform.position - _wintrySource.transform.position).sqrMagnitude);
        }
        private static bool WintryColdAllowed(Player player)
        {
            // Any level of frost resistance, from slight through immune, blocks the Wintry cold.
            // Other modifiers fall to the default case, which blocks cold only inside a warm, cozy
            // area.
            switch (player.GetDamageModifiers().GetModifier(HitData.DamageType.Frost))
            {
            case HitData.DamageModifier.Resistant:
            case HitData.DamageModifier.VeryResistant:
            case HitData.DamageModifier.SlightlyResistant:
            case HitData.DamageModifier.Immune:
                return false;
            default:
                return !EffectArea.IsPointInsideArea(player.transform.position, EffectArea.Type.WarmCozyArea, 1f);
            }
        }
        private static void WintryEnvironment(Player player)
        {
            if (!Owned(player)) return;
            if (!WintryAffects(player))
            {
                ReleaseWintry();
                return;
            }
            // Moving to another player first takes the effects off the old one.
            if (_wintryPlayer != player)
            {
                ReleaseWintry();
                _wintryPlayer = player;
            }
            SEMan manager = player.GetSEMan();
            // Wet is added only when absent. When rain or swimming supplied the wet, _wintryWet
            // stays unset and the comparison below does not refresh it.
            if (!manager.HaveStatusEffect(SEMan.s_statusEffectWet)) _wintryWet = manager.AddStatusEffect(SEMan.s_statusEffectWet);
            if (manager.GetStatusEffect(SEMan.s_statusEffectWet) == _wintryWet) _wintryWet?.ResetTime();
            if (!WintryColdAllowed(player)) return;
            // Cold is added only when absent and has no timer reset, unlike wet.
            if (!manager.HaveStatusEffect(SEMan.s_statusEffectCold)) _wintryCold = manager.AddStatusEffect(SEMan.s_statusEffectCold);
        }
        private static void InitBonePlated()
        {
            Harmony bonePlatedHarmony = new Harmony("miteren.cyribex.creatures.boneplated");
            bonePlatedHarmony.PatchAll(typeof(BonePlatedPatches));
            LedgerTrack.Patch(bonePlatedHarmony, "creatures bone plated");
        }
        private static void InitCombat()
        {
            Harmony combatHarmony = new Harmony("miteren.cyribex.creatures.bossaspectcombat");
            combatHarmony.PatchAll(typeof(CombatPatches));
            LedgerTrack.Patch(combatHarmony, "creatures boss aspect combat");
        }
        private static void ClearCombat()
        {
            // Each Clear call resets its aspect's static state, and StopTetherClock ends the
            // tether clock.
            ClearEarthshaker();
            ClearDeathThroes();
            ClearDevourer();
            ClearStorm();
            ClearGravity();
            ClearEcho();
            StopTetherClock();
            // Puts every tracked boss back to its recorded scale, sets animation speed back to 1
            // where the owner's rules allow, and restores base health through Refit(restore). Each
            // boss is wrapped on its own, so one failure does not stop the rest.
            foreach (KeyValuePair<Character, VisualState> pair in Visuals)
            {
                try
                {
                    Character character = pair.Key;
                    if (character == null) continue;
                    character.transform.localScale = pair.Value.Scale;
                    if (Owned(character) && character.m_zanim != null && character.m_animator != null && BossAspectRules.ShouldSetAnimationSpeed(
                            Of(character),
                            character.m_animator.speed,
                            1f)) character.m_zanim.SetSpeed(1f);
                    Refit(character, true);
                }
                catch (Exception error)
                {
                    Warn("restore", error);
                }
            }
            Visuals.Clear();
        }

        private static bool Valid(Character character) { return character != null && character.m_nview != null && character.m_nview.IsValid(); }
        /// <summary>
        /// Also requires CreatureSession.Allowed, so while the session disallows it, every
        /// owner-only step is skipped.
        /// </summary>
        private static bool Owned(Character character) { return CreatureSession.Allowed && Valid(character) && character.m_nview.IsOwner(); }
        /// <summary>
        /// Non-bosses and invalid characters get an empty selection, which means no aspects.
        /// </summary>
        private static string Of(Character character) { return Valid(character) && character.IsBoss() ? Selection(character.m_nview.GetZDO()) : ""; }
        private static bool Night { get { return EnvMan.instance != null && EnvMan.IsNight(); } }

        private static void Refit(Character character, bool restore = false)
        {
            // Skips aspect spawns, and skips everything while _spawningBoss is set.
            if (!Owned(character) || !character.IsBoss() || character.IsDead() || IsAspectSpawn(character.m_nview.GetZDO()) || _spawningBoss != ZDOID.None) return;
            // Target max health is base × level × aspect multiplier × star multiplier. With base
            // 2500, level 1, aspect 1.2 and stars 1.5, that is 4500. Restore drops both
            // multipliers and gives 2500.
            float baseline = character.GetMaxHealthBase() * character.GetLevel() *
                             (restore ? 1f : BossAspectRules.Health(Of(character)) * BossStarRules.Health(Stars(character.m_nview.GetZDO())));
            float current = character.GetMaxHealth();
            // Approximately stops a float-equal target from being rewritten every tick.
            if (Mathf.Approximately(current, baseline)) return;
            // New health is worked out from the old maximum before SetMaxHealth replaces it.
            float health = EliteRules.RescaleHealth(character.GetHealth(), current, baseline);
            character.SetMaxHealth(baseline);
            character.SetHealth(health);
        }
        private static double Quiet(ZDO zdo)
        {
            long last = zdo.GetLong(ShieldHitKey);
            // ZNet time ticks are 100 ns, so dividing by 10,000,000 gives seconds; a gap of
            // 50,000,000 ticks is 5 s. A boss never hit, or no ZNet instance, yields 0.
            return last != 0 && ZNet.instance != null ? (ZNet.instance.GetTime().Ticks - last) / 10000000d : 0d;
        }
        private static float RefreshShield(Character character, string selection)
        {
            ZDO zdo = character.m_nview.GetZDO();
            // Reads -1 when no shield has been stored yet. The rules get that value and the time
            // since the last hit, and the result is written back only when it differs.
            float current = zdo.GetFloat(ShieldKey, -1f);
            float next = BossAspectRules.Shield(
                BossAspectRules.ShieldCapacity(selection, character.GetMaxHealth()),
                current,
                Quiet(zdo));
            if (next != current) zdo.Set(ShieldKey, next);
            return next;
        }
        private static void Tick(Character character)
        {
            if (!Valid(character) || !character.IsBoss()) return;
            // Only the server calls Ensure on the boss ZDO. The aspect tickers that follow run on
            // every peer.
            if (Server) Ensure(character.m_nview.GetZDO());
            string selection = Of(character);
            TickSummoner(character, selection);
            TickTwin(character, selection);
            TickStorm(character, selection);
            TickGravity(character, selection);
            TickEcho(character, selection);
            TickEarthshaker(character, selection);
            TickArena(character, selection);
            // Returns early only when there are no aspects, no stars and no stored visual state. A
            // boss that was already scaled keeps being updated.
            if (selection.Length == 0 && Stars(character.m_nview.GetZDO()) == 0 && !Visuals.ContainsKey(character)) return;

            VisualState state;
            if (!Visuals.TryGetValue(character, out state))
            {
                state = new VisualState { Scale = character.transform.localScale };
                Visuals.Add(character, state);
            }
            // Scale is taken from the recorded original each tick, so the multiplier never
            // compounds.
            character.transform.localScale = state.Scale * BossAspectRules.Size(selection);
            // Everything below changes owned state, so only the owning peer runs it.
            if (!Owned(character)) return;
            Refit(character);
            TickPhantom(character, selection);
            TickMending(character, selection);
            if (BossAspectRules.Has(selection, "Shielded")) RefreshShield(character, selection);

            if (character.m_zanim != null && character.m_animator != null)
            {
                // Speed depends on the selection, whether the boss is attacking, and its health
                // percentage; ShouldSetAnimationSpeed filters out needless SetSpeed calls.
                float speed = BossAspectRules.AnimationSpeed(selection, character.InAttack(), character.GetHealthPercentage());
                if (BossAspectRules.ShouldSetAnimationSpeed(selection, character.m_animator.speed, speed))
                    character.m_zanim.SetSpeed(speed);
            }
        }
        private static void Outgoing(HitData hit, Character victim = null)
        {
            if (hit == null || hit.m_toolTier == ReflectedToolTier || ZDOMan.instance == null) return;
            ZDO attacker = ZDOMan.instance.GetZDO(hit.m_attacker);
            if (attacker == null) return;
            // Multipliers stack in order: echo-spawn scale, star damage, then the aspect
            // multiplier times the fixation bonus against this victim.
            if (EchoSpawn(attacker)) hit.m_damage.Modify(BossEchoRules.DamageScale);
            hit.m_damage.Modify(BossStarRules.Damage(Stars(attacker)));
            string selection = Selection(attacker);
            if (selection.Length == 0) return;
            float max = attacker.GetFloat(ZDOVars.s_maxHealth, 1f);
            // The Math.Max floor avoids dividing by zero; a stored max of 0 becomes a divisor of
            // 1. A missing health value reads as full, which gives 1.
            float normalized = attacker.GetFloat(ZDOVars.s_health, max) / Math.Max(1f, max);
            hit.m_damage.Modify(BossAspectRules.Outgoing(selection, normalized, Night) * FixationBonus(attacker, victim));
            // The element bonus is based on the total already scaled, and only the first matching
            // element among Fire, Frost, Lightning and Poison receives it.
            float bonus = BossAspectRules.ElementBonus(selection, hit.GetTotalDamage());
            if (BossAspectRules.Has(selection, "Elementalist"))
            {
                if (selection.Contains("Elementalist.Fire")) hit.m_damage.m_fire += bonus;
                else if (selection.Contains("Elementalist.Frost")) hit.m_damage.m_frost += bonus;
                else if (selection.Contains("Elementalist.Lightning")) hit.m_damage.m_lightning += bonus;
                else if (selection.Contains("Elementalist.Poison")) hit.m_damage.m_poison += bonus;
            }
            // With no victim, the hit counts as staggerable.
            bool staggerable = victim == null || BossAspectRules.StaggerApplies(
                hit.m_dodgeable,
                victim.IsDodgeInvincible(),
                victim.IsDead(),
                victim.IsTeleporting(),
                victim.InCutscene());
            hit.m_staggerMultiplier = BossAspectRules.Stagger(
                selection,
                hit.m_staggerMultiplier,
                staggerable);
        }

        private static void InitDeathThroes()
        {
            Harmony deathThroesHarmony = new Harmony("miteren.cyribex.creatures.deaththroes");
            deathThroesHarmony.PatchAll(typeof(DeathThroesPatches));
            LedgerTrack.Patch(deathThroesHarmony, "creatures death throes");
            Ledger.Add("creatures death throes state", ClearDeathThroes);
        }
        private static void ClearDeathThroes()
        {
            // Destroying the host also stops any death-throes coroutines running on it.
            if (_deathThroesHost != null) UnityEngine.Object.Destroy(_deathThroesHost);
            _deathThroesHost = null;
            // A fresh table forgets which bosses have already burst.
            DeathBursts = new ConditionalWeakTable<Character, DeathThroesSeen>();
        }
        private static void StartDeathThroes(Character boss)
        {
            // Starts once per boss instance, only at zero health, and only if the boss has
            // DeathThroes.
            if (!Enabled || !Valid(boss) || !boss.IsBoss() || boss.GetHealth() > 0f ||
                !BossAspectRules.Has(Of(boss), "DeathThroes") || DeathBursts.TryGetValue(boss, out _)) return;
            DeathBursts.Add(boss, new DeathThroesSeen());
            // Base damage comes from the total damage of each default item and is then scaled by
            // stars and the aspect's outgoing multiplier at the moment of death.
            List<float> weaponDamage = new List<float>();
            Humanoid humanoid = boss as Humanoid;
            if (humanoid != null && humanoid.m_defaultItems != null)
            {
                foreach (GameObject item in humanoid.m_defaultItems)
                {
                    ItemDrop drop = item == null ? null : item.GetComponent<ItemDrop>();
                    if (drop != null) weaponDamage.Add(drop.m_itemData.GetDamage().GetTotalDamage());
                }
            }
            float damage = BossDeathThroesRules.Damage(weaponDamage) * BossStarRules.Damage(Stars(boss.m_nview.GetZDO())) * BossAspectRules.Outgoing(Of(boss), boss.GetHealthPercentage(), Night);
            // The driver host is made on first use and shared by every burst after that.
            if (_deathThroesHost == null)
            {
                _deathThroesHost = new GameObject("CyriBex.DeathThroes");
                _deathThroesHost.AddComponent<DeathThroesDriver>();
            }
            // Ownership is captured now, so only the peer that owned the boss when it died deals
            // damage; other peers play only the effects.
            _deathThroesHost.GetComponent<DeathThroesDriver>().StartCoroutine(DeathThroes(boss.transform.position, damage, Owned(boss)));
        }
        private static IEnumerator DeathThroes(Vector3 point, float damage, bool authority)
        {
            // Plays a spawn effect about every 0.25 s until Delay has passed. Each wait is cut to
            // the time left, and the loop stops early if the feature or aspect is turned off.
            float until = UnityEngine.Time.time + BossDeathThroesRules.Delay;
            while (UnityEngine.Time.time < until)
            {
                if (!Enabled || !AspectOn("DeathThroes")) yield break;
                AspectEffect("vfx_ghost_spawn", point, 0.4f);
                yield return new WaitForSeconds(Mathf.Min(0.25f, until - UnityEngine.Time.time));
            }
            if (!Enabled || !AspectOn("DeathThroes")) yield break;
            AspectEffect("vfx_ghost_death", point, 2f);
            if (!authority || damage <= 0f) yield break;
            List<Character> nearby = new List<Character>();
            // Collects characters within 8.01 m; only living players that pass
            // BossDeathThroesRules.Hit on squared distance are damaged.
            Character.GetCharactersInRange(point, 8.01f, nearby);
            foreach (Character character in nearby)
            {
                if (Valid(character) && character.IsPlayer() && !character.IsDead() &&
                    BossDeathThroesRules.Hit((character.transform.position - point).sqrMagnitude))
                {
                    // Damage is scaled by the difficulty scale at the player's position and the
                    // enemy damage rate, then capped against that player's max health.
                    float scale = Game.instance == null ? 1f : Game.instance.GetDifficultyDamageScalePlayer(character.transform.position) * Game.m_enemyDamageRate;
                    HitData hit = new HitData
                    {
                        m_point = character.GetCenterPoint(),
                        m_dir = (character.transform.position - point).normalized,
                        m_ranged = true,
                        m_hitType = HitData.HitType.EnemyHit,
                    };
                    hit.m_damage.m_blunt = BossDeathThroesRules.Capped(damage * scale, character.GetMaxHealth());
                    character.Damage(hit);
                }
            }
        }

        private static void InitDevourer()
        {
            Harmony harmony = new Harmony("miteren.cyribex.creatures.devourer");
            harmony.PatchAll(typeof(DevourerPatches));
            LedgerTrack.Patch(harmony, "creatures devourer");
            Ledger.Add("creatures devourer state", ClearDevourer);
        }
        private static void ClearDevourer() { Devoured = new ConditionalWeakTable<ZDO, DevouredDeath>(); }
        private static void DevourDeath(ZDO dead)
        {
            // Server only, and only for a ZDO whose stored health counts as dead.
            if (!Enabled || !Server || dead == null || ZNetScene.instance == null || ZDOMan.instance == null ||
                !BossStarRules.Dead(dead.GetFloat(ZDOVars.s_health, 1f))) return;
            GameObject prefab = ZNetScene.instance.GetPrefab(dead.GetPrefab());
            Character creature = prefab == null ? null : prefab.GetComponent<Character>();
            // Players and ZDOs with no Character prefab do not feed Devourer.
            if (creature == null || creature.IsPlayer()) return;
            // The weak table stores the last id processed per ZDO, so a death seen again does not
            // heal twice.
            DevouredDeath seen = Devoured.GetOrCreateValue(dead);
            if (seen.Id == dead.m_uid) return;
            seen.Id = dead.m_uid;
            // Every tracked boss that has an owner, has Devourer, is alive and passes the distance
            // check is healed, so several bosses can feed on one death.
            foreach (ZDOID id in Authority.Ids)
            {
                ZDO boss = ZDOMan.instance.GetZDO(id);
                if (boss == null || boss == dead || boss.GetOwner() == 0 ||
                    !BossAspectRules.Has(Selection(boss), "Devourer")) continue;
                float distanceSquared = (boss.GetPosition() - dead.GetPosition()).sqrMagnitude;
                if (!BossDevourerRules.Eligible(
                        false,
                        true,
                        boss.GetFloat(ZDOVars.s_health, 0f) > 0f,
                        distanceSquared)) continue;
                float heal = BossDevourerRules.Heal(boss.GetFloat(ZDOVars.s_maxHealth, 0f));
                // The heal RPC goes to the boss ZDO's owner, since that peer holds its health.
                if (heal > 0f) ZRoutedRpc.instance?.InvokeRoutedRPC(boss.GetOwner(), boss.m_uid, "RPC_Heal", heal, true);
            }
        }

        private static void InitDraining()
        {
            Harmony harmony = new Harmony("miteren.cyribex.creatures.draining");
            harmony.PatchAll(typeof(DrainingPatches));
            LedgerTrack.Patch(harmony, "creatures draining");
        }
        private static void InitEarthshaker()
        {
            Harmony earthshakerHarmony = new Harmony("miteren.cyribex.creatures.earthshaker");
            earthshakerHarmony.PatchAll(typeof(EarthshakerPatches));
            LedgerTrack.Patch(earthshakerHarmony, "creatures earthshaker");
            Ledger.Add("creatures earthshaker state", ClearEarthshaker);
        }
        private static void ClearEarthshaker()
        {
            // A fresh table forgets the stomps already seen, and _knockedUntil goes back to 0.
            Stomps = new ConditionalWeakTable<Character, StompSeen>();
            _knockedUntil = 0d;
        }
    }
}
