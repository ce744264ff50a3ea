/*
 * Holds the shared static state of the boss aspect system and carries the Tethered, Warcaller and
 * boss-star logic together with the offering-altar hooks. A boss hit on a player is noted on the
 * peer that sees it, throttled per boss and player pair, and forwarded to the server. The server
 * re-checks the hit, keeps a list of timed ties and, driven by a clock object, sends damage ticks
 * to the owners of tied players. Star counts come from world global keys that the server raises
 * when it accepts a boss death. The altar patches report hovers, presses, spawn RPCs and newly
 * queued spawns to the server.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Runtime.CompilerServices;
using BepInEx;
using HarmonyLib;
using CyriBex.Core;
using UnityEngine;

namespace CyriBex.Creatures
{
    public static partial class BossAspects
    {
        /// <summary>
        /// Hash of the altar's spawn RPC name; Interaction compares it with each routed RPC's
        /// method hash so that only boss-spawn requests are recorded.
        /// </summary>
        private static readonly int SpawnBossHash = StringExtensionMethods.GetStableHashCode("RPC_SpawnBoss");
        /// <summary>
        /// Pending altar summons keyed by the altar's networked object id, holding who started
        /// them, what they spawn and until when they count.
        /// </summary>
        private static readonly Dictionary<ZDOID, AltarSummon> AltarSummons = new Dictionary<ZDOID, AltarSummon>();
        private static readonly List<ZDOID> ExpiredAltars = new List<ZDOID>();
        private static readonly BossAltarRules.Interactions<ZDOID> AltarInteractions = new BossAltarRules.Interactions<ZDOID>();
        private static readonly BossAltarRules.Interactions<ZDOID> AltarPresses = new BossAltarRules.Interactions<ZDOID>();
        /// <summary>
        /// The last altar, time window and countdown for which the hover text was built; together
        /// they decide when Hover rebuilds its cached strings.
        /// </summary>
        private static ZDOID _hoverAltar = ZDOID.None;
        /// <summary>
        /// long.MinValue never equals a real window, so the first hover always rebuilds.
        /// </summary>
        private static long _hoverWindow = long.MinValue;
        /// <summary>
        /// -1 never matches a real remaining count, and Hover also writes it to force the hover
        /// line to be rebuilt.
        /// </summary>
        private static int _hoverRemaining = -1;
        private static readonly int ArenaEngagedKey = StringExtensionMethods.GetStableHashCode("cyribex.boss.arena.engaged");
        /// <summary>
        /// Per-character timestamps for the arena aspect, keyed by live Character objects.
        /// </summary>
        private static readonly Dictionary<Character, double> ArenaTicks = new Dictionary<Character, double>();
        private static readonly int ShieldKey = StringExtensionMethods.GetStableHashCode("cyribex.boss.shield");
        private static readonly int ShieldHitKey = StringExtensionMethods.GetStableHashCode("cyribex.boss.shield.hit");
        private static readonly Dictionary<Character, VisualState> Visuals = new Dictionary<Character, VisualState>();
        /// <summary>
        /// ConditionalWeakTable holds its keys weakly, so an entry goes away once its Character or
        /// ZDO is collected and needs no explicit removal.
        /// </summary>
        private static ConditionalWeakTable<Character, DeathThroesSeen> DeathBursts = new ConditionalWeakTable<Character, DeathThroesSeen>();
        private static ConditionalWeakTable<ZDO, DevouredDeath> Devoured = new ConditionalWeakTable<ZDO, DevouredDeath>();
        private static readonly int EarthshakerNextKey = StringExtensionMethods.GetStableHashCode("cyribex.boss.earthshaker.next");
        private static readonly int EarthshakerDueKey = StringExtensionMethods.GetStableHashCode("cyribex.boss.earthshaker.due");
        private static ConditionalWeakTable<Character, StompSeen> Stomps = new ConditionalWeakTable<Character, StompSeen>();
        private static readonly int[] EchoPendingKeys = EchoKeys("pending");
        private static readonly int[] EchoGrantKeys = EchoKeys("grant");
        /// <summary>
        /// Per boss object id, arrays of long values paired with the int key arrays built by
        /// EchoKeys.
        /// </summary>
        private static readonly Dictionary<ZDOID, long[]> EchoGrants = new Dictionary<ZDOID, long[]>();
        private static readonly Dictionary<ZDOID, long[]> EchoReceipts = new Dictionary<ZDOID, long[]>();
        private static readonly int EchoWindowKey = StringExtensionMethods.GetStableHashCode("cyribex.boss.echo.window");
        private static readonly int EchoCountKey = StringExtensionMethods.GetStableHashCode("cyribex.boss.echo.count");
        private static readonly Dictionary<ZDOID, EchoBudget> EchoBudgets = new Dictionary<ZDOID, EchoBudget>();
        private static readonly Dictionary<ZDOID, List<EchoAttack>> Echoes = new Dictionary<ZDOID, List<EchoAttack>>();
        private static readonly HashSet<ZDOID> EchoSpawns = new HashSet<ZDOID>();
        private static readonly Dictionary<SpawnAbility, ZDOID> SpawnAbilities = new Dictionary<SpawnAbility, ZDOID>();
        private static readonly int EmberNextKey = StringExtensionMethods.GetStableHashCode("cyribex.boss.ember.next");
        private static readonly int EmberHitKey = StringExtensionMethods.GetStableHashCode("cyribex.boss.ember.hit");
        private static readonly int EmberLastKey = StringExtensionMethods.GetStableHashCode("cyribex.boss.ember.last");
        private static readonly int EmberSlotKey = StringExtensionMethods.GetStableHashCode("cyribex.boss.ember.slot");
        private static readonly int[] EmberPoints = EmberKeys("point");
        private static readonly int[] EmberUntils = EmberKeys("until");
        private static readonly int[] EmberElements = EmberKeys("element");
        private static readonly string[] EmberDonors = { "vfx_Burning", "vfx_Freezing", "vfx_Poison" };
        /// <summary>
        /// One template slot per donor effect name, so index i here matches EmberDonors[i].
        /// </summary>
        private static readonly GameObject[] EmberTemplates = new GameObject[EmberDonors.Length];
        private static readonly Dictionary<Character, EmberVisuals> EmberObjects = new Dictionary<Character, EmberVisuals>();
        private static readonly int AdaptiveKey = StringExtensionMethods.GetStableHashCode("cyribex.boss.adaptive");
        private static readonly int FixatedUntilKey = StringExtensionMethods.GetStableHashCode("cyribex.boss.fixated.until");
        private static readonly int FixatedDamageKey = StringExtensionMethods.GetStableHashCode("cyribex.boss.fixated.damage");
        private static readonly int GravityNextKey = StringExtensionMethods.GetStableHashCode("cyribex.boss.gravity.next");
        private static readonly int GravityUntilKey = StringExtensionMethods.GetStableHashCode("cyribex.boss.gravity.until");
        private static readonly Dictionary<ZDOID, GravityField> GravityFields = new Dictionary<ZDOID, GravityField>();
        private static readonly List<KeyValuePair<ZDOID, GravityField>> GravityScratch = new List<KeyValuePair<ZDOID, GravityField>>();
        /// <summary>
        /// Three buffers of equal length GravityHitCap, reused across casts instead of allocated on
        /// each call.
        /// </summary>
        private static readonly RaycastHit[] GravityHits = new RaycastHit[GravityHitCap];
        private static readonly float[] GravityHitDistances = new float[GravityHitCap];
        private static readonly float[] GravityHitNormals = new float[GravityHitCap];
        /// <summary>
        /// -1 marks a layer mask that has not been computed yet.
        /// </summary>
        private static int _sweepLayer = -1;
        private static readonly int HexNextKey = StringExtensionMethods.GetStableHashCode("cyribex.boss.hex.next");
        private static readonly int HexUntilKey = StringExtensionMethods.GetStableHashCode("cyribex.boss.hex.until");
        private static readonly int HexHash = StringExtensionMethods.GetStableHashCode("MW_BossHex");
        private static readonly int MendingUsesKey = StringExtensionMethods.GetStableHashCode("cyribex.boss.mending.uses");
        private static readonly int MendingSpentKey = StringExtensionMethods.GetStableHashCode("cyribex.boss.mending.spent");
        private static readonly int MendingUntilKey = StringExtensionMethods.GetStableHashCode("cyribex.boss.mending.until");
        private static readonly int MendingLastKey = StringExtensionMethods.GetStableHashCode("cyribex.boss.mending.last");
        private static readonly int MendingQuietKey = StringExtensionMethods.GetStableHashCode("cyribex.boss.mending.quiet");
        private static readonly int PhantomNextKey = StringExtensionMethods.GetStableHashCode("cyribex.boss.phantom.next");
        private static readonly int PhantomUntilKey = StringExtensionMethods.GetStableHashCode("cyribex.boss.phantom.until");
        internal static readonly int PhantomAnchorKey = StringExtensionMethods.GetStableHashCode("cyribex.boss.anchor");
        internal static readonly int SelectionKey = StringExtensionMethods.GetStableHashCode("cyribex.boss.aspects");
        /// <summary>
        /// Authority and selection rules for aspects, with the selection cache held weakly per ZDO.
        /// </summary>
        private static readonly BossAspectAuthorityRules<ZDOID> Authority = new BossAspectAuthorityRules<ZDOID>();
        private static ConditionalWeakTable<ZDO, BossSelectionCacheRules> SelectionCache = new ConditionalWeakTable<ZDO, BossSelectionCacheRules>();
        private static readonly Dictionary<string, Setting<bool>> Switches = new Dictionary<string, Setting<bool>>();
        private static readonly Dictionary<int, bool> BossPrefabs = new Dictionary<int, bool>();
        /// <summary>
        /// ZDOID values are stored under a pair of int hashes, and this pair is the slot that names
        /// a spawn's parent boss.
        /// </summary>
        private static readonly KeyValuePair<int, int> SpawnParentHashes = ZDO.GetHashZDOID("cyribex.boss.spawn.parent");
        private static readonly int SummonNextKey = StringExtensionMethods.GetStableHashCode("cyribex.boss.summon.next");
        private static readonly int SummonGrantKey = StringExtensionMethods.GetStableHashCode("cyribex.boss.summon.grant");
        private static readonly Dictionary<ZDOID, long> SummonGrants = new Dictionary<ZDOID, long>();
        private static readonly Dictionary<ZDOID, double> TwinRequests = new Dictionary<ZDOID, double>();
        private static readonly BossSpawnIndexRules<ZDOID> SpawnIndex = new BossSpawnIndexRules<ZDOID>();
        private static readonly Dictionary<ZDOID, HashSet<SpawnAbility>> ParentAbilities = new Dictionary<ZDOID, HashSet<SpawnAbility>>();
        private static readonly HashSet<ZDOID> Minions = new HashSet<ZDOID>();
        private static readonly HashSet<ZDOID> TwinUsed = new HashSet<ZDOID>();
        private static readonly int StormNextKey = StringExtensionMethods.GetStableHashCode("cyribex.boss.storm.next");
        private static readonly int[] StormDueKeys = StormKeys("due");
        private static readonly int[] StormPointKeys = StormKeys("point");
        private static readonly int[] StormDamageKeys = StormKeys("damage");
        private static readonly string[] StormPlayerKeys = { "cyribex.boss.storm.player.0", "cyribex.boss.storm.player.1" };
        /// <summary>
        /// Server-side tether state: Ties holds the active boss and player ties, and SentRecently
        /// holds the last send time per pair for throttling.
        /// </summary>
        private static readonly List<StormMarker> StormMarkers = new List<StormMarker>();
        private static readonly List<Tie> Ties = new List<Tie>();
        private static readonly List<Sent> SentRecently = new List<Sent>();
        private static readonly int WarcallHash = StringExtensionMethods.GetStableHashCode("MW_BossWarcall");
        private static readonly HashSet<Character> WarcallAllies = new HashSet<Character>();
        /// <summary>
        /// Stars are synced to clients through this ZDO int; the server reads StarCounts instead.
        /// </summary>
        private static readonly int StarsKey = StringExtensionMethods.GetStableHashCode("cyribex.boss.stars");
        private static readonly Dictionary<ZDOID, int> StarCounts = new Dictionary<ZDOID, int>();
        /// <summary>
        /// Ids of boss deaths already counted, so a repeated death report cannot raise the defeat
        /// count twice.
        /// </summary>
        private static readonly HashSet<ZDOID> CountedDeaths = new HashSet<ZDOID>();
        /// <summary>
        /// Called when a boss keeps a hit on a player. The hit is dropped unless the boss is live
        /// and has an active Tethered aspect, and the target is a living player within the tether
        /// admission distance.
        /// </summary>
        internal static void NoteKeptHit(Character boss, Character player)
        {
            if (!Valid(boss) || !Valid(player) || !player.IsPlayer() || player.IsDead()
                || !HasActive(boss, "Tethered")
                || !BossTetherRules.Admit((player.transform.position - boss.transform.position).sqrMagnitude))
            {
                return;
            }

            ZDO bossZdo = boss.m_nview.GetZDO();
            ZDO playerZdo = player.m_nview.GetZDO();
            if (bossZdo == null || playerZdo == null)
            {
                return;
            }
            // The pair is throttled and stamped before the host/client split, so both paths share
            // the same rate limit.
            double now = Now;
            if (!BossTetherRules.Allow(now, LastSent(bossZdo.m_uid, playerZdo.m_uid))) return;
            MarkSent(bossZdo.m_uid, playerZdo.m_uid, now);
            // On the host the tie is admitted directly, with the boss owner standing in as sender
            // so the owner check in HostAdmits can pass.
            if (Server)
            {
                // Host-local: no self-RPC registration or route in play.
                AdmitTether(bossZdo.GetOwner(), bossZdo, playerZdo);
                return;
            }
            // A client forwards only bosses it owns, which leaves one peer reporting each boss.
            if (!Owned(boss)) return;
            Register();
            if (_rpc == null) return;
            _rpc.InvokeRoutedRPC(_rpc.GetServerPeerID(), TetherAdmitRpc, bossZdo.m_uid, playerZdo.m_uid);
        }
        /// <summary>
        /// Linear scan of the small recent-send list; 0 means the pair has never been sent, and
        /// Allow treats that like any other stamp.
        /// </summary>
        private static double LastSent(ZDOID boss, ZDOID player)
        {
            for (int i = 0; i < SentRecently.Count; i++)
                if (SentRecently[i].Boss == boss && SentRecently[i].Player == player) return SentRecently[i].At;
            return 0d;
        }
        /// <summary>
        /// Sent is a struct, so the entry is copied, changed and written back; changing
        /// SentRecently[i].At in place would not compile.
        /// </summary>
        private static void MarkSent(ZDOID boss, ZDOID player, double now)
        {
            for (int i = 0; i < SentRecently.Count; i++)
            {
                if (SentRecently[i].Boss != boss || SentRecently[i].Player != player) continue;
                Sent value = SentRecently[i]; value.At = now; SentRecently[i] = value; return;
            }
            SentRecently.Add(new Sent { Boss = boss, Player = player, At = now });
        }
        /// <summary>
        /// RPC handler on the server. It resolves both ids to live ZDOs and passes the real sender
        /// on, so AdmitTether can check it against the boss owner.
        /// </summary>
        private static void OnTetherAdmit(long sender, ZDOID bossId, ZDOID playerId)
        {
            if (!Server || ZDOMan.instance == null) return;
            ZDO boss = ZDOMan.instance.GetZDO(bossId);
            ZDO player = ZDOMan.instance.GetZDO(playerId);
            if (boss == null || player == null) return;
            AdmitTether(sender, boss, player);
        }
        /// <summary>
        /// The server re-checks the claim against its own data: sender against boss owner, the
        /// Tethered selection stored on the boss, player health above zero, and distance. An
        /// existing tie is refreshed only once Allow passes for its last admission time.
        /// </summary>
        private static void AdmitTether(long sender, ZDO boss, ZDO player)
        {
            if (boss == null || player == null) return;
            if (!BossTetherRules.HostAdmits(Server, sender, boss.GetOwner(), BossAspectRules.Has(Selection(boss), "Tethered"),
                player.GetFloat(ZDOVars.s_health, 1f) > 0f, (player.GetPosition() - boss.GetPosition()).sqrMagnitude)) return;
            double now = Now; int existing = FindTie(boss.m_uid, player.m_uid);
            if (!BossTetherRules.Allow(now, existing >= 0 ? Ties[existing].Admitted : 0d)) return;
            // A new or refreshed tie lasts EngagementSeconds from now, and Admitted is reset to
            // feed the next throttle check.
            var value = new Tie { Boss = boss.m_uid, Player = player.m_uid, Until = now + BossTetherRules.EngagementSeconds, Admitted = now };
            if (existing >= 0) Ties[existing] = value; else Ties.Add(value);
            EnsureTetherClock();
        }
        /// <summary>
        /// Clock-driven server tick. The scan runs backwards so RemoveAt does not skip entries,
        /// ties expire or drop when the player is gone, ownerless or dead, and Hurts decides from
        /// time and distance whether a damage tick is sent.
        /// </summary>
        private static void HostTickTethers()
        {
            if (!Server || _rpc == null || ZDOMan.instance == null || ZNet.instance == null) return;
            double now = Now;
            for (int i = Ties.Count - 1; i >= 0; i--)
            {
                Tie tie = Ties[i]; ZDO boss = ZDOMan.instance.GetZDO(tie.Boss);
                // A missing health value reads as infinity, so a boss with no health field yet is
                // not taken as ended.
                float bossHealth = boss == null ? 0f : boss.GetFloat(ZDOVars.s_health, float.PositiveInfinity);
                // ForgetTether may change Ties, so setting i to Count (the loop then decrements
                // it) restarts the scan from the new end rather than using stale indices.
                if (BossTetherRules.BossEnded(boss != null, bossHealth)) { ForgetTether(tie.Boss); i = Ties.Count; continue; }
                if (now >= tie.Until) { Ties.RemoveAt(i); continue; }
                ZDO player = ZDOMan.instance.GetZDO(tie.Player);
                if (player == null || player.GetOwner() == 0L || player.GetFloat(ZDOVars.s_health, float.PositiveInfinity) <= 0f) { Ties.RemoveAt(i); continue; }
                if (!BossTetherRules.Hurts(now, tie.Until, (player.GetPosition() - boss.GetPosition()).sqrMagnitude)) continue;
                _rpc.InvokeRoutedRPC(player.GetOwner(), TetherTickRpc, player.m_uid);
            }
            // With no ties left, the clock is torn down, which also clears both tether lists.
            if (Ties.Count == 0) StopTetherClock();
        }
        /// <summary>
        /// Runs on the player's peer. It accepts ticks only from the server peer and applies them
        /// only to a player this peer owns, so each tick is applied at most once.
        /// </summary>
        private static void OnTetherTick(long sender, ZDOID playerId)
        {
            if (!CreatureSession.Allowed || _rpc == null || sender != _rpc.GetServerPeerID() || ZNetScene.instance == null) return;
            GameObject go = ZNetScene.instance.FindInstance(playerId); Player player = go == null ? null : go.GetComponent<Player>();
            if (player == null || player.IsDead() || player.m_nview == null || !player.m_nview.IsOwner()) return;
            // Damage is derived from the player's own max health by BossTetherRules, and a result
            // of zero or less skips the hit.
            float damage = BossTetherRules.Damage(player.GetMaxHealth());
            if (damage <= 0f) return;
            // The hit has no attacker and an EnemyHit type. m_toolTier is set to the lowest short
            // value.
            var data = new HitData { m_point = player.GetCenterPoint(), m_hitType = HitData.HitType.EnemyHit, m_toolTier = short.MinValue };
            data.m_damage.m_damage = damage;
            player.Damage(data);
        }
        /// <summary>
        /// Starts the server's tether clock on a persistent object at most once; while _tetherClock
        /// exists, further calls do nothing.
        /// </summary>
        private static void EnsureTetherClock()
        {
            if (!Server || _tetherClock != null) return;
            var go = new GameObject("CyriBex Tether"); UnityEngine.Object.DontDestroyOnLoad(go); _tetherClock = go.AddComponent<TetherClock>();
        }
        private static void StopTetherClock()
        {
            // Only the Destroy depends on the null check; the clock reference and both lists are
            // always reset.
            if (_tetherClock != null) UnityEngine.Object.Destroy(_tetherClock.gameObject); _tetherClock = null; Ties.Clear(); SentRecently.Clear();
        }
        private static void InitUnshakable()
        {
            // A separate Harmony instance with its own id applies the Unshakable patches, and the
            // same instance is handed to LedgerTrack.
            var harmony = new Harmony("miteren.cyribex.creatures.unshakable");
            harmony.PatchAll(typeof(UnshakablePatches));
            LedgerTrack.Patch(harmony, "creatures unshakable");
        }
        /// <summary>
        /// True when the boss has an active Warcaller aspect and this peer owns the ally.
        /// BossAspectArenaRules judges liveness, player, boss and tamed flags and range.
        /// </summary>
        private static bool WarcallActive(Character boss, Character ally)
        {
            return Valid(boss) && Owned(ally) && HasActive(boss, "Warcaller") && BossAspectArenaRules.Warcaller(!boss.IsDead(),
                !ally.IsDead(), ally.IsPlayer(), ally.IsBoss(), ally.IsTamed(), (ally.transform.position - boss.transform.position).sqrMagnitude);
        }
        /// <summary>
        /// Each tick hands the Warcall effect to owned nearby monsters. Aspect spawns, characters
        /// without MonsterAI, those barred from targeting and those that are not enemies of the
        /// boss's current target are skipped.
        /// </summary>
        private static void TickWarcaller(Character boss)
        {
            if (!HasActive(boss, "Warcaller") || boss.IsDead()) { ClearWarcaller(boss); return; }
            foreach (Character ally in Character.GetAllCharacters())
            {
                if (!WarcallActive(boss, ally) || ally.m_nview.GetZDO() == null || IsAspectSpawn(ally.m_nview.GetZDO())) continue;
                var monster = ally.GetComponent<MonsterAI>(); Character target = boss.GetComponent<MonsterAI>()?.m_targetCreature;
                if (monster == null || ally.m_aiCannotTargetOthers || (target != null && !BaseAI.IsEnemy(ally, target))) continue;
                SEMan manager = ally.GetSEMan(); var warcall = manager.GetStatusEffect(WarcallHash) as ArenaWarcall;
                if (warcall == null)
                {
                    // The template is built lazily from the GP_Eikthyr effect's icon and start
                    // effects. If that effect is missing, the whole tick ends and is tried again
                    // next time.
                    if (_warcallTemplate == null)
                    {
                        StatusEffect rally = ObjectDB.instance?.GetStatusEffect(StringExtensionMethods.GetStableHashCode("GP_Eikthyr"));
                        if (rally == null || rally.m_icon == null) return;
                        _warcallTemplate = ScriptableObject.CreateInstance<ArenaWarcall>();
                        _warcallTemplate.name = "MW_BossWarcall"; _warcallTemplate.m_name = "Warcall"; _warcallTemplate.m_icon = rally.m_icon;
                        _warcallTemplate.m_startEffects = rally.m_startEffects;
                        _warcallTemplate.m_ttl = BossAspectArenaRules.WarcallerLease;
                    }
                    // Each ally that gets the effect is tracked in WarcallAllies, so
                    // ClearWarcaller can find it later.
                    warcall = manager.AddStatusEffect(_warcallTemplate, false) as ArenaWarcall;
                    if (warcall == null) continue;
                    WarcallAllies.Add(ally);
                }
                // The effect is re-rallied only if it already came from this boss or has lapsed,
                // so another boss's active warcall is not taken over.
                if (warcall.Source == boss || !warcall.Active()) { warcall.Source = boss; warcall.ResetTime(); warcall.Rally(); }
            }
        }
        /// <summary>
        /// With a boss, removes warcalls sourced from that boss, stale entries and the boss itself.
        /// With null, removes every tracked warcall and then destroys the shared template.
        /// </summary>
        private static void ClearWarcaller(Character boss = null)
        {
            // Iterates over a copy because entries are removed from WarcallAllies inside the loop.
            foreach (Character ally in new List<Character>(WarcallAllies))
            {
                ArenaWarcall warcall = ally == null ? null : ally.GetSEMan()?.GetStatusEffect(WarcallHash) as ArenaWarcall;
                if (warcall == null || boss == null || warcall.Source == boss || ally == boss)
                {
                    if (warcall != null) ally.GetSEMan().RemoveStatusEffect(warcall);
                    WarcallAllies.Remove(ally);
                }
            }
            if (boss != null) return;
            // Only the Destroy depends on the null check; the reference is always cleared.
            if (_warcallTemplate != null) UnityEngine.Object.Destroy(_warcallTemplate); _warcallTemplate = null;
        }
        private static void ClearStars()
        {
            StarCounts.Clear();
            CountedDeaths.Clear();
        }
        /// <summary>
        /// Server-side star count for a boss; a boss that EnsureStars has not recorded yet reads as
        /// 0.
        /// </summary>
        private static int CanonicalStars(ZDO zdo)
        {
            return StarCounts.TryGetValue(zdo.m_uid, out var stars) ? stars : 0;
        }
        /// <summary>
        /// Returns 0 when stars are off, the object is not a boss prefab, or it is an aspect spawn.
        /// Clients clamp the synced ZDO value, while the server uses its own recorded count.
        /// </summary>
        private static int Stars(ZDO zdo)
        {
            if (!CreatureSession.Allowed || _starsOn == null || !_starsOn.Value || zdo == null || !BossPrefab(zdo) || IsAspectSpawn(zdo)) return 0;
            if (!Server) return BossStarRules.Clamp(zdo.GetInt(StarsKey));
            return CanonicalStars(zdo);
        }
        private static string DefeatKey(ZDO zdo)
        {
            return BossStarRules.Key(ZNetScene.instance.GetPrefab(zdo.GetPrefab()).name);
        }
        private static int WorldDefeats(ZDO zdo)
        {
            return WorldDefeats(ZNetScene.instance.GetPrefab(zdo.GetPrefab()));
        }
        /// <summary>
        /// Reads the defeat count from the name-based global key and falls back to a key built from
        /// the prefab name's stable hash. Read also gets whether the boss's own defeat global key
        /// is set.
        /// </summary>
        private static int WorldDefeats(GameObject prefab)
        {
            ZoneSystem zones = ZoneSystem.instance; if (zones == null || prefab == null) return 0;
            if (!zones.GetGlobalKey(BossStarRules.Key(prefab.name), out string value))
                zones.GetGlobalKey("cyribex.boss.defeats." + prefab.name.GetStableHashCode().ToString(CultureInfo.InvariantCulture), out value);
            var boss = prefab.GetComponent<Character>();
            return BossStarRules.Read(value, boss != null && !string.IsNullOrEmpty(boss.m_defeatSetGlobalKey) && zones.GetGlobalKey(boss.m_defeatSetGlobalKey));
        }
        /// <summary>
        /// Records the world defeat count once per boss id, so a boss keeps the star count it had
        /// when first seen even after later defeats raise the global key.
        /// </summary>
        private static void EnsureStars(ZDO zdo)
        {
            if (!StarCounts.ContainsKey(zdo.m_uid)) StarCounts.Add(zdo.m_uid, _starsOn != null && _starsOn.Value ? WorldDefeats(zdo) : 0);
        }
        /// <summary>
        /// Server handler for a reported boss death. The report counts only if some player owned by
        /// the sender is within 100 units of the boss and AcceptDeath also passes on ownership,
        /// boss prefab, aspect spawn, a prior count and health.
        /// </summary>
        private static void ReceiveDeath(long sender, ZDOID id)
        {
            try
            {
                if (!Server || ZDOMan.instance == null || ZoneSystem.instance == null) return;
                ZDO zdo = ZDOMan.instance.GetZDO(id); bool nearDeclaredDeath = false;
                if (zdo != null) foreach (var player in ZNet.instance.GetPlayerList())
                {
                    ZDO playerZdo = ZDOMan.instance.GetZDO(player.m_characterID);
                    if (playerZdo != null && playerZdo.GetOwner() == sender && Vector3.Distance(playerZdo.GetPosition(), zdo.GetPosition()) <= 100f) nearDeclaredDeath = true;
                }
                if (zdo == null || !BossStarRules.AcceptDeath(sender, zdo.GetOwner(), BossPrefab(zdo), IsAspectSpawn(zdo), CountedDeaths.Contains(id),
                    BossStarRules.Dead(zdo.GetFloat(ZDOVars.s_health, float.NaN)), nearDeclaredDeath)) return;
                // The id is marked counted before the key is written, so a repeat report is
                // refused by AcceptDeath.
                CountedDeaths.Add(id);
                int next = BossStarRules.Next(WorldDefeats(zdo));
                // The defeat count is stored as a "key value" global key, with the number written
                // in invariant culture so that WorldDefeats can read it back.
                ZoneSystem.instance.SetGlobalKey(DefeatKey(zdo) + " " + next.ToString(CultureInfo.InvariantCulture));
            }
            catch (Exception failure) { Warn("death", failure); }
        }
        /// <summary>
        /// A pending summon: the peer that started it, the boss prefab hash, the time until which
        /// it counts and the rolled aspect selection.
        /// </summary>
        private sealed class AltarSummon
        {
            public long Owner;
            public int Prefab;
            public double Until;
            public string Selection;
        }

        private sealed class AltarInfo
        {
            public int Prefab;
            public int Stars;
            public float Delay;
        }

        private static partial class AltarPatches
        {
            /// <summary>
            /// Runs after the altar inventory patch with the same target, so the aspect line is
            /// added after that patch's text.
            /// </summary>
            [HarmonyPatch(typeof(OfferingBowl), "GetHoverText")]
            [HarmonyPostfix]
            [HarmonyAfter("miteren.cyribex.world.altarinventory")]
            private static void Hover(OfferingBowl __instance, ref string __result)
            {
                try
                {
                    // Skipped unless rotating altars are on and the bowl is valid, not already
                    // spawning, and summons a Character flagged as boss.
                    if (!RotatingAltars || ZNet.instance == null || __instance.m_nview == null || !__instance.m_nview.IsValid()
                        || __instance.IsBossSpawnQueued() || __instance.m_bossPrefab == null
                        || __instance.m_bossPrefab.GetComponent<Character>()?.IsBoss() != true) return;
                    double now = ZNet.instance.GetTimeSeconds(); ZDOID id = __instance.m_nview.GetZDO().m_uid;
                    // Window identifies the current rotation period; Remaining is the countdown
                    // shown inside it.
                    long window = BossAltarRules.Window(now); int remaining = BossAltarRules.Remaining(now);
                    // The selection is rolled and the prefix rebuilt only when the altar, window
                    // or theme accent changes. Resetting _hoverRemaining then forces the line
                    // below to be rebuilt too.
                    if (id != _hoverAltar || window != _hoverWindow || _hoverHighlight != Theme.Accent)
                    {
                        string selection = AltarRoll(id, __instance, now);
                        _hoverHighlight = Theme.Accent;
                        _hoverAspects = BossAspectInfoRules.HoverPrefix(selection, ColorUtility.ToHtmlStringRGB(_hoverHighlight));
                        _hoverRemaining = -1;
                    }
                    if (id != _hoverAltar || window != _hoverWindow || remaining != _hoverRemaining)
                    {
                        _hoverAltar = id; _hoverWindow = window; _hoverRemaining = remaining;
                        // The countdown uses two digits, so 7 shows as "07". With no prefix, no
                        // line is appended.
                        _hoverLine = _hoverAspects == null ? null : _hoverAspects + remaining.ToString("00");
                    }
                    if (_hoverLine != null) __result += _hoverLine;
                }
                catch (Exception failure) { Warn("altarhover", failure); }
            }

            [HarmonyPatch(typeof(OfferingBowl), "InitiateSpawnBoss")]
            [HarmonyPrefix]
            private static void Pressed(OfferingBowl __instance, bool __runOriginal = true)
            {
                try
                {
                    if (!__runOriginal || !RotatingAltars || ZNet.instance == null || __instance.m_nview == null || !__instance.m_nview.IsValid()) return;
                    Register(); _rpc?.InvokeRoutedRPC(_rpc.GetServerPeerID(), AltarPressRpc, __instance.m_nview.GetZDO().m_uid, ZNet.instance.GetTimeSeconds());
                }
                catch (Exception failure) { Warn("altarpresssend", failure); }
            }

            /// <summary>
            /// Patching both routing and handling lets the server see spawn requests that it routes
            /// on and also those it handles itself.
            /// </summary>
            [HarmonyPatch(typeof(ZRoutedRpc), "RouteRPC")]
            [HarmonyPrefix]
            private static void Routed(ZRoutedRpc.RoutedRPCData __0)
            {
                Interaction(__0);
            }

            [HarmonyPatch(typeof(ZRoutedRpc), "HandleRoutedRPC")]
            [HarmonyPrefix]
            private static void Handled(ZRoutedRpc.RoutedRPCData __0)
            {
                Interaction(__0);
            }

            /// <summary>
            /// Server only: records which peer sent a spawn RPC to an object that resolves to an
            /// altar bowl, stamped with local real time after old entries are pruned.
            /// </summary>
            private static void Interaction(ZRoutedRpc.RoutedRPCData data)
            {
                if (!Server || data.m_targetZDO.IsNone() || data.m_methodHash != SpawnBossHash) return;
                if (AltarBowl(ZDOMan.instance?.GetZDO(data.m_targetZDO)) == null) return;
                PruneAltars(); AltarInteractions.Record(data.m_targetZDO, data.m_senderPeerID, Time.realtimeSinceStartupAsDouble);
            }

            [HarmonyPatch(typeof(OfferingBowl), "RPC_SpawnBoss")]
            [HarmonyPrefix]
            private static void Before(OfferingBowl __instance, out bool __state)
            {
                __state = __instance.IsBossSpawnQueued();
            }

            [HarmonyPatch(typeof(OfferingBowl), "RPC_SpawnBoss")]
            [HarmonyPostfix]
            private static void Started(OfferingBowl __instance, long senderId, bool __state)
            {
                try
                {
                    if (!RotatingAltars || __state || !__instance.IsBossSpawnQueued() || __instance.m_nview == null || !__instance.m_nview.IsOwner()) return;
                    Register(); _rpc?.InvokeRoutedRPC(_rpc.GetServerPeerID(), AltarStartedRpc, __instance.m_nview.GetZDO().m_uid, senderId);
                }
                catch (Exception failure) { Warn("altarqueue", failure); }
            }
        }
    }
}
