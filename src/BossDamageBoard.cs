/*
 * Builds a per-fight table of damage dealt to and taken from each boss and shows it to every
 * player who took part when the boss dies. Each peer's ApplyDamage patches measure health lost in
 * player–boss hits, including burn, spirit and poison ticks traced back to whoever applied them.
 * The hits are batched and sent to the server, which checks each sender against a player roster
 * and adds the hit to a per-boss tally. When the boss's owner reports its death, the server later
 * sends each participant's peer the finished rows. Each client then validates the rows and opens a
 * HUD panel.
 */
using CyriBex.Core;
using CyriBex.UI;
using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;
using UnityEngine.UI;
namespace CyriBex.Creatures;
internal static class BossDamageBoard {
    const string HitRpc = "MW_CreaturesBossBoardHit", DeathRpc = "MW_CreaturesBossBoardDeath", BoardRpc = "MW_CreaturesBossBoard";
    static readonly BossDamageRules.Tally<ZDOID> Tally = new();
    static readonly BossDamageRules.BoardState PendingBoard = new();
    /// <summary>
    /// These hashes are computed from the same names that Register uses, so Unregister removes
    /// exactly the handlers this class added.
    /// </summary>
    static readonly int HitHash = HitRpc.GetStableHashCode(), DeathHash = DeathRpc.GetStableHashCode(), BoardHash = BoardRpc.GetStableHashCode();
    static readonly BossDamageRules.EnabledEdge Switch = new();
    static readonly BossDamageRules.HitBatch<ZDOID> Batch = new();
    /// <summary>
    /// One package is reused by every Flush; it is cleared and refilled each time before being
    /// sent.
    /// </summary>
    static readonly ZPackage Scratch = new();
    /// <summary>
    /// Server-side roster keyed by each player's character ZDOID, holding at most 128 entries, each
    /// valid for 180 seconds after the player was last seen in the player list.
    /// </summary>
    static readonly Dictionary<ZDOID, Participant> Participants = new();
    static readonly List<ZDOID> ExpiredPlayers = new();
    static readonly BossDamageRules.StatusSources<ZDOID> StatusSources = new();
    static double _nextMiss;
    static Setting<bool> _on;
    static ZRoutedRpc _rpc;
    static KitPanel _window;
    /// <summary>
    /// Running count of hits this peer has sent. Each batch is numbered from _sequence + 1, so
    /// numbers start at 1 and run on across batches: after batches of 3 and 2, the next batch
    /// starts at 6.
    /// </summary>
    static long _sequence;
    static double _nextPrune, _nextPlayers;
    /// <summary>
    /// _damaged and _attacker are set only while a Character.RPC_Damage call is running, and
    /// _ticking only while a burning or poison UpdateStatusEffect runs. Outside those calls they
    /// fall back to their earlier values.
    /// </summary>
    static Character _damaged;
    static ZDOID _attacker = ZDOID.None;
    static StatusEffect _ticking;

    sealed class Participant {
        public long Peer;
        public string Name;
        public double Until;
    }

    /// <summary>
    /// Expired entries are dropped first, then every listed player with a live ZDO is refreshed. A
    /// player's Peer is the owner of their character ZDO, which is where the finished board is
    /// later sent.
    /// </summary>
    static void RememberPlayers() {
        if (ZDOMan.instance is null) return;
        var now = Time.realtimeSinceStartupAsDouble;
        ExpiredPlayers.Clear();
        // Keys are collected into a separate list before removal because a Dictionary cannot be
        // changed while it is being enumerated.
        foreach (var pair in Participants) if (now > pair.Value.Until) ExpiredPlayers.Add(pair.Key);
        foreach (var id in ExpiredPlayers) Participants.Remove(id);
        foreach (var player in ZNet.instance.GetPlayerList()) {
            var zdo = ZDOMan.instance.GetZDO(player.m_characterID);
            if (zdo is null) continue;
            if (!Participants.TryGetValue(player.m_characterID, out var participant)) {
                // Once the roster is full, new players are skipped, but players already listed are
                // still refreshed.
                if (Participants.Count >= 128) continue;
                Participants.Add(player.m_characterID, participant = new());
            }
            participant.Peer = zdo.GetOwner(); participant.Name = player.m_name;
            participant.Until = now + 180d;
        }
    }
    static bool Server => ZNet.instance && ZNet.instance.IsServer();
    static bool Enabled => CreatureSession.Allowed && _on != null && _on.Value;
    /// <summary>
    /// The toggle defaults to off and is synced. The ledger callback undoes everything this method
    /// sets up: it clears the tallies, removes the RPC handlers, drops the setting and resets the
    /// enabled edge.
    /// </summary>
    internal static void Init(SettingsPage page) {
        _on = page.Toggle("boss_damage_board", "Boss damage board", false, SettingPolicy.Synced, false);
        var harmony = new HarmonyLib.Harmony("miteren.cyribex.creatures.bossboard");
        harmony.PatchAll(typeof(Patches));
        harmony.PatchAll(typeof(StatusPatches));
        LedgerTrack.Patch(harmony, "creatures boss board");
        Ledger.Add("creatures boss board state", () => { Clear(); Unregister(); _on = null; Switch.Reset(); });
        Register();
    }

    /// <summary>
    /// Destroys the panel if one exists and closes the pending board state, so a board that has
    /// been received but not yet shown is closed as well.
    /// </summary>
    static void Close() {
        if (_window) UnityEngine.Object.Destroy(_window.gameObject);
        _window = null;
        PendingBoard.Close();
    }

    static void Clear() {
        Batch.Clear();
        _nextMiss = 0; Tally.Clear(); Participants.Clear(); ExpiredPlayers.Clear(); ClearStatus(); PendingBoard.Close(); Close(); _sequence = 0; _nextPrune = _nextPlayers = 0;
    }

    static void Unregister() {
        if (_rpc == null) return;
        _rpc.m_functions.Remove(HitHash);
        _rpc.m_functions.Remove(DeathHash);
        _rpc.m_functions.Remove(BoardHash);
        _rpc = null;
    }

    /// <summary>
    /// Safe to call every frame: it does nothing while the same ZRoutedRpc instance is in use. When
    /// a new session creates a new instance, the handlers are first removed from the old instance
    /// and then added to the new one.
    /// </summary>
    static void Register() {
        if (ZRoutedRpc.instance == null || _rpc == ZRoutedRpc.instance) return;
        Unregister();
        _rpc = ZRoutedRpc.instance;
        _rpc.Register<ZPackage>(HitRpc, Hit);
        _rpc.Register<ZDOID>(DeathRpc, Death);
        _rpc.Register<ZPackage>(BoardRpc, Board);
    }

    /// <summary>
    /// The check uses the prefab's Character.IsBoss flag. A null ZDO, a missing scene and aspect
    /// spawns all count as not a boss.
    /// </summary>
    static bool Boss(ZDO zdo) {
        if (zdo == null || ZNetScene.instance == null || BossAspects.IsAspectSpawn(zdo)) return false;
        var prefab = ZNetScene.instance.GetPrefab(zdo.GetPrefab());
        return prefab != null && (prefab.GetComponent<Character>()?.IsBoss() ?? false);
    }

    /// <summary>
    /// Runs on the server only. The packet holds a count, the first sequence number, then per hit
    /// the boss ZDOID, player ZDOID, a taken flag and the amount, in the order Flush writes them. A
    /// count outside 1..MaxEntries or a first number of zero or less rejects the whole packet. Hit
    /// i is recorded under sequence number first + i.
    /// </summary>
    static void Hit(long sender, ZPackage pkg) {
        try {
            if (!Server || !Enabled || ZDOMan.instance == null) return;
            int count = pkg.ReadInt();
            long first = pkg.ReadLong();
            if (count < 1 || count > BossDamageRules.HitBatch<ZDOID>.MaxEntries || first <= 0L) return;
            var now = Time.realtimeSinceStartupAsDouble;
            for (int i = 0; i < count; i++) {
                var boss = pkg.ReadZDOID(); var player = pkg.ReadZDOID(); bool taken = pkg.ReadBool(); float amount = pkg.ReadSingle();
                // An unknown player refreshes the roster at most once a second, so hit spam cannot force repeated roster work.
                if (!Participants.TryGetValue(player, out var participant) && now >= _nextMiss) {
                    _nextMiss = now + 1d;
                    RememberPlayers(); Participants.TryGetValue(player, out participant);
                }
                // Hits from players who are not on the roster, or whose entry has expired, are
                // dropped.
                if (participant == null || now > participant.Until) continue;
                // While a boss's tally is closing, its ZDO is not looked up and the finisher peer
                // reported by Tally is used instead. In the other cases the expected owner is the
                // player's peer for damage taken and the boss ZDO's owner for damage dealt; it is
                // passed to Accept together with the sender.
                bool finishing = Tally.Closing(boss, out var finisher);
                var zdo = finishing ? null : ZDOMan.instance.GetZDO(boss);
                if (finishing || Boss(zdo)) {
                    long owner = taken ? participant.Peer : finishing ? finisher : zdo.GetOwner();
                    if (BossDamageRules.Accept(sender, owner, true, false, true, amount))
                        Tally.Record(boss, sender, first + i, participant.Peer, participant.Name, amount, taken, now);
                }
            }
        } catch (Exception error) { MwLog.WarnOnce("bossboard.hit", "Boss board hit failed: " + error.Message); }
    }

    /// <summary>
    /// A death counts only if the boss ZDO's stored health is dead by BossDamageRules.Dead, where a
    /// missing health value is read as NaN. The report must also pass Accept for the ZDO's owner.
    /// The tally then begins finishing, tied to that owner and the current time.
    /// </summary>
    static void Death(long sender, ZDOID id) {
        try {
            if (!Server || !Enabled || ZDOMan.instance == null) return;
            var zdo = ZDOMan.instance.GetZDO(id);
            if (zdo == null || !BossDamageRules.Dead(zdo.GetFloat(ZDOVars.s_health, float.NaN)) || !BossDamageRules.Accept(sender, zdo.GetOwner(), Boss(zdo), false, true, 1f)) return;
            Tally.BeginFinish(id, zdo.GetOwner(), Time.realtimeSinceStartupAsDouble);
        } catch (Exception error) { MwLog.WarnOnce("bossboard.death", "Boss board death failed: " + error.Message); }
    }

    /// <summary>
    /// The batch is dropped, not kept, when creature sessions are not allowed or no RPC instance
    /// exists. The sequence counter moves forward by the batch size before sending, so the next
    /// batch's numbers follow straight on.
    /// </summary>
    static void Flush() {
        if (!CreatureSession.Allowed) { Batch.Clear(); return; }
        if (Batch.Count == 0) return;
        Register();
        if (_rpc == null) { Batch.Clear(); return; }
        Scratch.Clear();
        Scratch.Write(Batch.Count); Scratch.Write(_sequence + 1);
        for (int i = 0; i < Batch.Count; i++) {
            var entry = Batch[i];
            Scratch.Write(entry.Boss); Scratch.Write(entry.Player); Scratch.Write(entry.Taken); Scratch.Write(entry.Amount);
        }
        _sequence += Batch.Count;
        Batch.Clear();
        _rpc.InvokeRoutedRPC(_rpc.GetServerPeerID(), HitRpc, Scratch);
    }

    /// <summary>
    /// One package with the row count, then name, dealt and taken per row, is built once and sent
    /// to every row's peer; this layout matches what Board reads.
    /// </summary>
    static void Finish(ZDOID id) {
        var rows = Tally.Finish(id);
        if (rows.Length == 0) return;
        var pkg = new ZPackage();
        pkg.Write(rows.Length);
        foreach (var row in rows) { pkg.Write(row.Name); pkg.Write(row.Dealt); pkg.Write(row.Taken); }
        foreach (var row in rows) _rpc.InvokeRoutedRPC(row.Peer, BoardRpc, pkg);
        // A destroyed boss has no ZDO left, so its tally is dropped.
        if (ZDOMan.instance == null || ZDOMan.instance.GetZDO(id) == null) Tally.Remove(id);
    }

    /// <summary>
    /// Rows are accepted only from the server peer. A single bad row rejects the whole board: a
    /// name longer than 40 characters, or a dealt or taken value that is NaN, infinite, negative or
    /// above MaxDamage. Names pass through BossDamageRules.Name before they are stored.
    /// </summary>
    static void Board(long sender, ZPackage pkg) {
        try {
            if (!Enabled || _rpc == null || sender != _rpc.GetServerPeerID()) return;
            int count = pkg.ReadInt();
            if (count < 1 || count > BossDamageRules.MaxPlayers) return;
            var rows = new BossDamageRules.Row[count];
            for (int i = 0; i < count; i++) {
                string text = pkg.ReadString();
                float dealt = pkg.ReadSingle(), taken = pkg.ReadSingle();
                if (text.Length > 40 || float.IsNaN(dealt) || float.IsInfinity(dealt) || dealt < 0 || dealt > BossDamageRules.MaxDamage || float.IsNaN(taken) || float.IsInfinity(taken) || taken < 0 || taken > BossDamageRules.MaxDamage) return;
                rows[i] = new BossDamageRules.Row { Name = BossDamageRules.Name(text), Dealt = dealt, Taken = taken };
            }
            PendingBoard.Receive(rows, Time.realtimeSinceStartupAsDouble);
        } catch (Exception error) { MwLog.WarnOnce("bossboard.show", "Boss board display failed: " + error.Message); }
    }

    /// <summary>
    /// Any open panel is replaced. The panel is anchored at 85% of the screen height, centred
    /// horizontally. The list height is count * 32 + 12 capped at 360, so 5 rows give 172 and 12
    /// rows give 396, which is cut to 360.
    /// </summary>
    static void Show(BossDamageRules.Row[] rows) {
        try {
            var count = rows.Length;
            Close();
            PendingBoard.Shown(Time.realtimeSinceStartupAsDouble);
            _window = Kit.Panel(Root.Transform, Lang.T("creatures.boss_damage", "Boss damage"), 600);
            _window.Hud = true;
            var rect = (RectTransform)_window.transform;
            rect.anchorMin = rect.anchorMax = rect.pivot = new(0.5f, 0.85f);
            rect.anchoredPosition = Vector2.zero;
            var grid = Kit.Grid(_window.Content, 3);
            Kit.Section(grid.Next(), Lang.T("creatures.player", "Player"), null, false);
            Kit.Section(grid.Next(), Lang.T("creatures.damage_dealt", "Damage dealt"), null, false);
            Kit.Section(grid.Next(), Lang.T("creatures.damage_taken", "Damage taken"), null, false);
            var list = Kit.List(_window.Content, Math.Min(360, count * 32 + 12));
            list.Bare = true;
            grid = Kit.Grid(list.Content, 3);
            for (int i = 0; i < rows.Length; i++) {
                var row = rows[i];
                // Rich text is turned off so that a player's name is shown literally and never
                // parsed as markup.
                Kit.Label(grid.Next(), "Player", row.Name).richText = false;
                var dealt = Kit.Label(grid.Next(), "Dealt", row.Dealt.ToString("0", CultureInfo.InvariantCulture));
                // Only the first row's dealt value is highlighted, and only when it is above zero.
                if (i == 0 && row.Dealt > 0) dealt.color = Theme.Accent;
                Kit.Label(grid.Next(), "Taken", row.Taken.ToString("0", CultureInfo.InvariantCulture));
            }
            Kit.Button(_window.Content, Lang.T("creatures.close", "Close"), Close, false);
        } catch (Exception error) { Close(); MwLog.WarnOnce("bossboard.show", "Boss board display failed: " + error.Message); }
    }

    /// <summary>
    /// Holds the outer values of _damaged and _attacker so that a nested RPC_Damage call puts them
    /// back when it ends.
    /// </summary>
    struct DamageContext { public Character Victim; public ZDOID Attacker; }
    /// <summary>
    /// Each prefix saves the current context into __state and installs its own. The matching
    /// finalizer restores the saved value, and because Harmony finalizers also run when the patched
    /// method throws, the context cannot leak past the call.
    /// </summary>
    static class StatusPatches {
        [HarmonyLib.HarmonyPatch(typeof(Character), "RPC_Damage")]
        [HarmonyLib.HarmonyPrefix]
        static void Damage(Character __instance, HitData hit, out DamageContext __state) {
            __state = new() { Victim = _damaged, Attacker = _attacker };
            _damaged = __instance;
            _attacker = hit == null ? ZDOID.None : hit.m_attacker;
        }
        [HarmonyLib.HarmonyPatch(typeof(Character), "RPC_Damage")]
        [HarmonyLib.HarmonyFinalizer]
        static void DamageDone(DamageContext __state) { _damaged = __state.Victim; _attacker = __state.Attacker; }
        [HarmonyLib.HarmonyPatch(typeof(SE_Burning), "AddFireDamage")]
        [HarmonyLib.HarmonyPostfix] static void Burning(SE_Burning __instance, float damage, bool __result) { if (__result) Remember(__instance, damage, false); }
        [HarmonyLib.HarmonyPatch(typeof(SE_Burning), "AddSpiritDamage")]
        [HarmonyLib.HarmonyPostfix] static void Spirit(SE_Burning __instance, float damage, bool __result) { if (__result) Remember(__instance, damage, false); }
        [HarmonyLib.HarmonyPatch(typeof(SE_Poison), "AddDamage")]
        [HarmonyLib.HarmonyPrefix] static void Poison(SE_Poison __instance, float damage) { if (damage >= __instance.m_damageLeft) Remember(__instance, damage, true, __instance.m_damageLeft); }
        [HarmonyLib.HarmonyPatch(typeof(SE_Burning), "UpdateStatusEffect")]
        [HarmonyLib.HarmonyPrefix] static void Tick(StatusEffect __instance, out StatusEffect __state) { __state = _ticking; _ticking = __instance; }
        [HarmonyLib.HarmonyPatch(typeof(SE_Poison), "UpdateStatusEffect")]
        [HarmonyLib.HarmonyPrefix] static void PoisonTick(SE_Poison __instance, out StatusEffect __state) { __state = _ticking; _ticking = __instance; }
        [HarmonyLib.HarmonyPatch(typeof(SE_Poison), "UpdateStatusEffect")]
        [HarmonyLib.HarmonyFinalizer] static void PoisonTickDone(StatusEffect __state) { _ticking = __state; }
        [HarmonyLib.HarmonyPatch(typeof(SE_Burning), "UpdateStatusEffect")]
        [HarmonyLib.HarmonyFinalizer] static void TickDone(StatusEffect __state) { _ticking = __state; }
    }
    /// <summary>
    /// Only effects on players or bosses are tracked. The source is _attacker, which is the hit's
    /// attacker while RPC_Damage runs and None otherwise.
    /// </summary>
    static void Remember(StatusEffect effect, float amount, bool replace, float left = 0) {
        var target = effect.m_character;
        if (!Enabled || !target || (!target.IsPlayer() && !target.IsBoss())) return;
        if (replace) StatusSources.Replace(effect, _attacker, amount, left, Time.realtimeSinceStartupAsDouble);
        else StatusSources.Add(effect, _attacker, amount, Time.realtimeSinceStartupAsDouble);
    }
    static void ClearStatus() { StatusSources.Clear(); _damaged = null; _attacker = ZDOID.None; _ticking = null; }

    struct Observed { public float Health; public ZDOID Source; }
    static class Patches {
        [HarmonyLib.HarmonyPatch(typeof(Character), "ApplyDamage")]
        [HarmonyLib.HarmonyPrefix]
        static void Before(Character __instance, HitData hit, out Observed __state) {
            __state = new() { Health = -1f, Source = ZDOID.None };
            if (hit != null && hit.m_attacker.IsNone() && _ticking && _ticking.m_character == __instance) __state.Source = StatusSources.Tick(_ticking, hit.m_damage.m_fire + hit.m_damage.m_spirit + hit.m_damage.m_poison, Time.realtimeSinceStartupAsDouble);
            if (Enabled && __instance.m_nview && __instance.m_nview.IsValid() && __instance.m_nview.IsOwner()) __state.Health = __instance.GetHealth();
        }
        [HarmonyLib.HarmonyPatch(typeof(Character), "ApplyDamage")]
        [HarmonyLib.HarmonyPostfix]
        static void After(Character __instance, HitData hit, Observed __state) {
            try {
                if (__state.Health <= 0f || hit == null || ZDOMan.instance == null) return;
                float amount = BossDamageRules.Loss(__state.Health, __instance.GetHealth());
                if (amount <= 0f) return;
                bool player = __instance.IsPlayer();
                if (!player && !__instance.IsBoss()) return;
                var attacker = hit.m_attacker; if (attacker.IsNone()) attacker = __state.Source;
                var zdo = player ? ZDOMan.instance.GetZDO(attacker) : __instance.m_nview.GetZDO();
                var id = player ? __instance.GetZDOID() : attacker;
                if (id.IsNone() || zdo == null || (player ? !Boss(zdo) : BossAspects.IsAspectSpawn(zdo))) return;
                // Accept a locally known attacker only when it is a player.
                if (!player) {
                    var local = ZNetScene.instance == null ? null : ZNetScene.instance.FindInstance(id);
                    // An attacker that is not found locally is still sent; the server checks it
                    // against its roster.
                    if (local != null && local.GetComponent<Player>() == null) return;
                }
                // Batch.Add returning true triggers an immediate flush instead of waiting for the
                // batch's due time.
                if (Batch.Add(zdo.m_uid, id, player, amount, Time.realtimeSinceStartupAsDouble)) Flush();
            } catch (Exception error) { MwLog.WarnOnce("bossboard.observe", "Boss board observation failed: " + error.Message); }
        }

        // A client owner pushes the dead boss's ZDO to the server before announcing the death.
        [HarmonyLib.HarmonyPatch(typeof(Character), "OnDeath")]
        [HarmonyLib.HarmonyPrefix]
        static void Dying(Character __instance) {
            // Only the peer that owns the dead boss reports it. Pending hits are flushed first so
            // they are sent ahead of the death message.
            if (!Enabled || !__instance.IsBoss() || !__instance.IsDead() || !__instance.m_nview || !__instance.m_nview.IsValid() || !__instance.m_nview.IsOwner()) return;
            Register();
            if (_rpc == null) return;
            Flush();
            var zdo = __instance.m_nview.GetZDO();
            // The server already holds its own ZDO, so it skips the push and only announces the
            // death.
            if (!Server) {
                var peer = ZDOMan.instance.GetPeer(_rpc.GetServerPeerID());
                if (peer == null) return;
                var data = new ZPackage();
                zdo.Serialize(data);
                var pkg = new ZPackage();
                pkg.Write(0); pkg.Write(zdo.m_uid); pkg.Write(zdo.OwnerRevision); pkg.Write(zdo.DataRevision); pkg.Write(zdo.GetOwner()); pkg.Write(zdo.GetPosition()); pkg.Write(data); pkg.Write(ZDOID.None);
                peer.m_peer.m_rpc.Invoke("ZDOData", pkg);
            }
            _rpc.InvokeRoutedRPC(_rpc.GetServerPeerID(), DeathRpc, zdo.m_uid);
        }

        [HarmonyLib.HarmonyPatch(typeof(ZDOMan), "HandleDestroyedZDO")]
        [HarmonyLib.HarmonyPostfix] static void Destroyed(ZDOID uid) { if (!Tally.Closing(uid, out _)) Tally.Remove(uid); }
        [HarmonyLib.HarmonyPatch(typeof(ZNet), "Awake")]
        [HarmonyLib.HarmonyPostfix] static void Started() { Clear(); Register(); }
        [HarmonyLib.HarmonyPatch(typeof(ZNet), "StopAll")]
        [HarmonyLib.HarmonyPostfix] static void Stopped() => Clear();

        [HarmonyLib.HarmonyPatch(typeof(ZNet), "Update")]
        [HarmonyLib.HarmonyPostfix]
        static void Updated() {
            Register();
            if (Switch.Disabled(Enabled)) Clear();
            if (!Enabled) return;
            var now = Time.realtimeSinceStartupAsDouble;
            var rows = PendingBoard.Take(Player.m_localPlayer != null, now);
            if (rows != null) Show(rows);
            if (_window != null && PendingBoard.Expired(Time.realtimeSinceStartupAsDouble)) Close();
            if (Batch.Due(now)) Flush();
            if (BossDamageRules.CloseKey(_window != null, ZInput.GetKeyDown(KeyCode.Escape, false), ZInput.GetButtonDown("JoyMenu"), ZInput.GetButtonDown("JoyButtonB"))) Close();
            if (!Server) return;
            foreach (var id in Tally.Ready(now)) {
                try { Finish(id); } catch (Exception error) { MwLog.WarnOnce("bossboard.finish", "Boss board finish failed: " + error.Message); }
            }
            if (now >= _nextPlayers) { _nextPlayers = now + 1d; RememberPlayers(); }
            if (now < _nextPrune) return;
            _nextPrune = Time.realtimeSinceStartupAsDouble + 5d;
            Tally.Prune(Time.realtimeSinceStartupAsDouble, id => ZDOMan.instance != null && ZDOMan.instance.GetZDO(id) != null);
        }
    }
}
