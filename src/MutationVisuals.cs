/*
 * Shows short-lived visual tells for mutated elite creatures. The creature's owner writes tell
 * records into a fixed set of slots on the creature's ZDO, and every client reads those slots on a
 * timer. Death fields go into similar slots on the local player's ZDO. A hidden Driver calls Tick
 * every frame: it resets on scene change, expires live effects, advances lingering spawners, reads
 * records every 0.2 s and scans auras every 0.5 s. Effects are local, unreplicated instances
 * recycled through per-prefab pools and throttled by a density-based budget. Init must run before
 * anything shows, and TearDown undoes it.
 */
using System;
using System.Collections.Generic;
using CyriBex.Core;
using UnityEngine;

namespace CyriBex.Creatures {
public static class MutationVisuals {
    /// <summary>
    /// Seconds between aura scans and between record reads, both measured against Time.time inside
    /// Tick.
    /// </summary>
    private const float ScanSeconds = 0.5f, RecordSeconds = .2f;
    private const string KeyPrefix = "cyribex.tell.v1.";
    /// <summary>
    /// Head of a creature's tell sequence. Readers compare it against their cursor, and Publish
    /// writes it only after the slot payload.
    /// </summary>
    private static readonly int SequenceKey
        = "cyribex.tell.v1.sequence".GetStableHashCode();
    /// <summary>
    /// One key per slot index, hashed from prefix, index and field name; for slot 0 of "kind" the
    /// text hashed is "cyribex.tell.v1.0.kind".
    /// </summary>
    private static readonly int[] SlotSequence = SlotKeys("sequence");
    private static readonly int[] SlotKind = SlotKeys("kind");
    private static readonly int[] SlotId = SlotKeys("id");
    private static readonly int[] SlotPosition = SlotKeys("position");
    private static readonly int[] SlotFrom = SlotKeys("from");
    private static readonly int[] SlotStart = SlotKeys("start");
    private static readonly int[] SlotSeconds = SlotKeys("seconds");
    /// <summary>
    /// Head of the death-field sequence, stored on a player's ZDO rather than on the creature's.
    /// </summary>
    private static readonly int FieldSequenceKey
        = "cyribex.tell.v1.field.sequence".GetStableHashCode();
    private static readonly int[] FieldSequence = SlotKeys("field.sequence");
    private static readonly int[] FieldId = SlotKeys("field.id");
    private static readonly int[] FieldUser = SlotKeys("field.user");
    private static readonly int[] FieldCreature = SlotKeys("field.creature");
    private static readonly int[] FieldStart = SlotKeys("field.start");
    private static readonly int[] FieldSeconds = SlotKeys("field.seconds");
    /// <summary>
    /// Null before Init and after TearDown; Density then falls back to "Normal".
    /// </summary>
    private static Setting<string> _density;
    private static GameObject _host;
    private static ZNetScene _scene;
    /// <summary>
    /// Last Time.time at which each throttled step ran; ClearWorld resets both to 0 so the next
    /// Tick runs both steps at once.
    /// </summary>
    private static float _lastScan, _lastRecords;
    /// <summary>
    /// Counts ReadRecords calls so reader pruning runs only on every 16th call.
    /// </summary>
    private static int _stamp;
    /// <summary>
    /// Timed repeat spawners. LingerSources is a scratch list that AddLinger refills on each call
    /// so the source limit can be checked.
    /// </summary>
    private static readonly List<Linger> Lingering = new List<Linger>();
    private static readonly List<ZDOID> LingerSources = new List<ZDOID>();
    private static readonly List<Live> Active = new List<Live>();
    /// <summary>
    /// Idle objects keyed by Source.Name, so mud-tinted copies ("#mud" suffix) never mix with plain
    /// copies of the same prefab.
    /// </summary>
    private static readonly Dictionary<string, Stack<GameObject>> Idle
        = new Dictionary<string, Stack<GameObject>>();
    /// <summary>
    /// Keyed by array reference (arrays use reference equality), so only the same array instance
    /// hits the cache; failed lookups are cached as null.
    /// </summary>
    private static readonly Dictionary<string[], Source> Sources
        = new Dictionary<string[], Source>();
    private static readonly List<string> AuraIds = new List<string>();

    private static string Density => _density == null ? "Normal" : _density.Value;
    internal static string CurrentDensity => Density;
    /// <summary>
    /// Network time in seconds (ticks divided by 1e7), or 0 when there is no ZNet.
    /// </summary>
    private static double NetNow => ZNet.instance == null
        ? 0 : ZNet.instance.GetTime().Ticks / 1e7;
    /// <summary>
    /// Builds the per-slot key table for one field name, with MutationTellRules.Slots entries.
    /// </summary>
    private static int[] SlotKeys(string field) {
        var keys = new int[MutationTellRules.Slots];
        for (int i = 0; i < keys.Length; i++)
            keys[i] = (KeyPrefix + i + "." + field).GetStableHashCode();
        return keys;
    }

    /// <summary>
    /// Creates the density setting and a persistent host that carries the Driver, and registers the
    /// host and TearDown with the ledger for cleanup.
    /// </summary>
    public static void Init(SettingsPage page) {
        _density = page.Choice("effect_density", "Effect density", "Normal",
            MutationVisualRules.Densities);
        _host = new GameObject("CyriBex.MutationVisualsHost");
        UnityEngine.Object.DontDestroyOnLoad(_host);
        _host.AddComponent<Driver>();
        LedgerTrack.Object(_host, "creatures mutation visuals host");
        Ledger.Add("creatures mutation visuals state", TearDown);
    }

    /// <summary>
    /// Ledger teardown: clears all world state, destroys the host and drops the setting, so Density
    /// reads "Normal" afterwards.
    /// </summary>
    private static void TearDown() {
        ClearWorld();
        if (_host != null) UnityEngine.Object.Destroy(_host);
        _host = null;
        _density = null;
    }
    /// <summary>
    /// Destroys live and pooled objects and forgets every cache, cursor, ledger and budget entry;
    /// Tick calls it whenever the scene instance changes.
    /// </summary>
    private static void ClearWorld() {
        foreach (var live in Active)
            if (live.Go != null) UnityEngine.Object.Destroy(live.Go);
        Active.Clear();
        foreach (var pool in Idle.Values) while (pool.Count > 0) {
            var go = pool.Pop();
            if (go != null) UnityEngine.Object.Destroy(go);
        }
        Idle.Clear(); Sources.Clear(); Lingering.Clear(); AuraIds.Clear();
        Readers.Clear(); MudReaders.Clear(); FieldReaders.Clear();
        DeathFields.Clear(); Fallen.Clear(); Budget.Clear();
        _scene = null; _lastScan = _lastRecords = 0f;
    }

    /// <summary>
    /// Publishes a Trail tell at the character's current position, using that same point as both
    /// position and origin.
    /// </summary>
    internal static void Field(Character c, string id, float seconds) {
        if (c != null) Publish(c, TellKind.Trail, id, c.transform.position,
            c.transform.position, seconds);
    }
    /// <summary>
    /// Position is the destination and from is the origin; Play spawns effects at both ends.
    /// </summary>
    internal static void Blink(Character c, Vector3 from, Vector3 to) {
        Publish(c, TellKind.Blink, "M6", to, from, 0f);
    }
    /// <summary>
    /// Only the owning client writes. Each call takes the next sequence number, fills that
    /// sequence's slot and moves the head last, so a reader that sees the head finds the payload
    /// already in place.
    /// </summary>
    internal static void Publish(Character c, TellKind kind, string id,
        Vector3 position, Vector3 from, float seconds) {
        if (!CreatureSession.Allowed || c == null || c.m_nview == null
            || !c.m_nview.IsValid() || !c.m_nview.IsOwner()) return;
        var zdo = c.m_nview.GetZDO();
        if (zdo == null || !MutationVisualRules.KindFits(kind, id)
            || ZNet.instance == null) return;
        // A stored head of long.MaxValue overflows to a negative value here, and the non-positive
        // check then drops the tell.
        long next = zdo.GetLong(SequenceKey, 0) + 1;
        if (next <= 0) return;
        int slot = MutationTellRules.Slot(next);
        zdo.Set(SlotKind[slot], (int)kind);
        zdo.Set(SlotId[slot], id);
        zdo.Set(SlotPosition[slot], position);
        zdo.Set(SlotFrom[slot], from);
        zdo.Set(SlotStart[slot], ZNet.instance.GetTime().Ticks);
        zdo.Set(SlotSeconds[slot], MutationVisualRules.ClampSeconds(seconds));
        // The slot's own sequence lets readers reject a slot that a later tell has overwritten.
        zdo.Set(SlotSequence[slot], next);
        zdo.Set(SequenceKey, next);   // publish last
    }
    // One finite ground field at a death's recorded place.
    internal static void DeathField(Character c, string id, float seconds) {
        // Unlike Publish, the record goes on the local player's ZDO; the creature is identified by
        // the two halves of its ZDOID.
        if (!CreatureSession.Allowed || c == null || c.m_nview == null
            || !c.m_nview.IsValid() || !c.m_nview.IsOwner()) return;
        var zdo = c.m_nview.GetZDO();
        if (zdo == null || ZNet.instance == null
            || MutationTellRules.DeathFieldSeconds(id) <= 0) return;
        // Kept in ticks for the record; ShowDeathField receives the same value converted to
        // seconds.
        long start = ZNet.instance.GetTime().Ticks;
        var witness = Player.m_localPlayer;
        bool local = witness != null && witness.m_nview != null
            && witness.m_nview.IsValid() && witness.m_nview.IsOwner();
        var witnessZdo = local ? witness.m_nview.GetZDO() : null;
        // Without an owned local player the sequence stays 0, so nothing is published but the
        // field is still shown locally.
        long sequence = witnessZdo == null ? 0
            : witnessZdo.GetLong(FieldSequenceKey, 0) + 1;
        if (sequence > 0) {
            int slot = MutationTellRules.Slot(sequence);
            witnessZdo.Set(FieldId[slot], id);
            // UserID and ID are stored separately and rebuilt into a ZDOID in ReadDeathFields.
            witnessZdo.Set(FieldUser[slot], zdo.m_uid.UserID);
            witnessZdo.Set(FieldCreature[slot], (long)zdo.m_uid.ID);
            witnessZdo.Set(FieldStart[slot], start);
            witnessZdo.Set(FieldSeconds[slot], MutationVisualRules.ClampSeconds(seconds));
            witnessZdo.Set(FieldSequence[slot], sequence);
            witnessZdo.Set(FieldSequenceKey, sequence);
        }
        ShowDeathField(zdo.m_uid, id, c.transform.position,
            start / 1e7, seconds);
    }
    /// <summary>
    /// Shows the field only if the viewer is in range and it is still fresh. Its length is capped
    /// by the id's own DeathFieldSeconds, and it lingers for the remaining time with a 1.2 spread.
    /// </summary>
    private static void ShowDeathField(ZDOID source, string id, Vector3 position,
        double start, float seconds) {
        string density = Density;
        if (!Elites.Enabled || !MutationVisualRules.Shows(density)
            || !Viewer(out var view)) return;
        if ((position - view).sqrMagnitude > MutationVisualRules.MaxRange * MutationVisualRules.MaxRange) return;  // 48 m cap
        if (!MutationTellRules.Fresh(start, Math.Min(seconds,
            MutationTellRules.DeathFieldSeconds(id)), NetNow, out float remaining))
            return;
        AddLinger(source, id, MutationVisualRules.Prefabs(MutationVisualRules.Theme(id), false),
            position, remaining,
            MutationVisualRules.Interval(TellKind.Trail, density), 1.2f, null);
    }
    /// <summary>
    /// Plays death visuals once per creature: fuse lingers, death bursts and, on non-owners, death
    /// fields.
    /// </summary>
    internal static void Died(Character c, IList<string> ids) {
        if (c == null || ids == null || c.m_nview == null || !c.m_nview.IsValid()) return;
        var zdo = c.m_nview.GetZDO(); if (zdo == null) return;
        if (!CreatureSession.Allowed || !Elites.Enabled) return;
        var creature = zdo.m_uid;
        bool owner = c.m_nview.IsOwner();
        // The set is emptied outright at 256 entries; after that, a creature already seen may play
        // its death visuals again.
        if (Fallen.Count >= 256) Fallen.Clear();
        // A repeated Died call for the same creature stops here.
        if (!Fallen.Add(creature)) return;
        string density = Density;
        if (!MutationVisualRules.Shows(density) || !Viewer(out var view)) return;
        Vector3 position = c.GetCenterPoint();
        if ((position - view).sqrMagnitude > MutationVisualRules.MaxRange * MutationVisualRules.MaxRange) return;
        for (int i = 0; i < ids.Count; i++) {
            string id = ids[i];
            var theme = MutationVisualRules.Theme(id);
            if (theme == TellTheme.Unknown) continue;
            // A fuse lingers for FuseSeconds and then, through Tick, spawns the burst prefabs as
            // its finale when it ends.
            if (MutationVisualRules.IsFuse(id)) {
                float fuse = MutationTellRules.FuseSeconds(id, ids);
                if (fuse > 0) AddLinger(creature, id,
                    MutationVisualRules.Prefabs(theme, false), position, fuse,
                    MutationVisualRules.Interval(TellKind.Fuse, density), .3f,
                    MutationVisualRules.Prefabs(theme, true));
                continue;
            }
            if (MutationVisualRules.IsDeathBurst(id))
                Spawn(creature, false, MutationVisualRules.Prefabs(theme, true), position);
            // Only non-owners go through the ledger here; it also supplies the start time and
            // length used to show the field.
            if (!owner && MutationTellRules.DeathFieldSeconds(id) > 0
                && DeathFields.Death(creature, id, zdo.GetOwner(),
                    c.transform.position.x, c.transform.position.y,
                    c.transform.position.z, NetNow, out double start, out float seconds))
                ShowDeathField(creature, id, c.transform.position, start, seconds);
        }
    }

    /// <summary>
    /// Gives the local player's position, or the main camera's when there is no player; returns
    /// false on dedicated servers or when neither exists.
    /// </summary>
    private static bool Viewer(out Vector3 position) {
        position = default;
        if (ZNet.instance == null || ZNet.instance.IsDedicated()) return false;
        if (Player.m_localPlayer != null) { position = Player.m_localPlayer.transform.position; return true; }
        var camera = Utils.GetMainCamera();
        if (camera == null) return false;
        position = camera.transform.position;
        return true;
    }

    /// <summary>
    /// Accepts durations in (0, Lifetime + 1] seconds. An Advance result of 0 for this sequence
    /// means it was already handled, so nothing is added.
    /// </summary>
    internal static void Mud(ZDOID source, long sequence, Vector3 position, double seconds) {
        if (seconds <= 0 || seconds > MudboundRules.Lifetime + 1
            || !Elites.Enabled
            || !MutationVisualRules.Shows(Density) || !Viewer(out var view)
            || (position - view).sqrMagnitude > MutationVisualRules.MaxRange * MutationVisualRules.MaxRange
            || MudReaders.Advance(sequence, 1, NetNow) == 0) return;
        // Mud spreads over 70 % of MudboundRules.Radius.
        AddLinger(source, "M129", MutationVisualRules.Prefabs(TellTheme.Mud, false),
            position, (float)seconds, MutationVisualRules.Interval(TellKind.Trail, Density),
            MudboundRules.Radius * .7f, null);
    }

    /// <summary>
    /// LingerSlot returns -2 to refuse. A non-negative value is an existing entry that is removed
    /// to make room. Any other value simply appends.
    /// </summary>
    private static void AddLinger(ZDOID source, string id, string[] prefabs,
        Vector3 position, float seconds, float interval, float spread, string[] finale) {
        if (prefabs == null || prefabs.Length == 0 || seconds <= 0) return;
        LingerSources.Clear();
        foreach (var linger in Lingering) LingerSources.Add(linger.Source);
        int slot = MutationTellRules.LingerSlot(LingerSources, source, MutationVisualRules.MaxLingering, MutationTellRules.MaxLingeringPerSource);
        if (slot == -2) return;
        if (slot >= 0) Lingering.RemoveAt(slot);
        // Until is on the local Time.time clock. Next starts at 0, so the first spawn happens on
        // the next Tick.
        Lingering.Add(new Linger { Source = source, Id = id, Prefabs = prefabs,
            Finale = finale, Position = position, Until = Time.time + MutationVisualRules.ClampSeconds(seconds),
            Interval = interval, Spread = spread });
    }

    /// <summary>
    /// Runs once per frame from Driver.Update.
    /// </summary>
    private static void Tick() {
        // A missing or replaced scene invalidates all pooled objects and cached prefabs, so
        // everything is cleared before continuing.
        if (ZNetScene.instance == null || ZNetScene.instance != _scene) {
            ClearWorld();
            _scene = ZNetScene.instance;
            if (_scene == null) return;
        }
        float now = Time.time;
        // Iterates backwards so RemoveAt keeps the remaining indices valid; expired or destroyed
        // objects return their budget through Release.
        for (int i = Active.Count - 1; i >= 0; i--) {
            var live = Active[i];
            if (live.Go == null || now >= live.Until) { Active.RemoveAt(i); Release(live); }
        }
        string density = Density;
        // While visuals are off, lingering spawners are dropped without finales. Resetting
        // _lastScan stops a burst of aura pulses when visuals come back.
        if (!MutationVisualRules.Shows(density) || !Elites.Enabled) {
            Lingering.Clear(); _lastScan = now; return;
        }
        for (int i = Lingering.Count - 1; i >= 0; i--) {
            var linger = Lingering[i];
            if (now >= linger.Until) {
                Lingering.RemoveAt(i);
                if (linger.Finale != null)
                    Spawn(linger.Source, false, linger.Finale, linger.Position);
            } else if (now >= linger.Next) {
                linger.Next = now + linger.Interval;
                // Random offset within Spread on the horizontal plane; height stays at the stored
                // position.
                var offset = UnityEngine.Random.insideUnitCircle * linger.Spread;
                Spawn(linger.Source, false, linger.Prefabs,
                    linger.Position + new Vector3(offset.x, 0, offset.y));
            }
        }
        if (now - _lastRecords >= RecordSeconds) {
            _lastRecords = now;
            // Mud cursors are pruned on the same 0.2 s cadence as record reads.
            ReadRecords(); MudReaders.Prune(NetNow);
        }
        if (now - _lastScan < ScanSeconds) return;
        // lastScan holds the previous scan time, not a delta, so AuraPulseDue sees the span from the
        // last scan to now.
        float lastScan = _lastScan; _lastScan = now;
        // Budget pruning runs each scan, even when there is no viewer.
        Budget.Prune(now);
        if (!Viewer(out var view)) return;
        float interval = MutationVisualRules.Interval(TellKind.Aura, density);
        float maxDistance = MutationVisualRules.MaxRange * MutationVisualRules.MaxRange;       // 48 m cap keeps this scan cheap
        // Only living, in-range, non-dormant elites that have aura mutations can pulse.
        foreach (var character in Character.GetAllCharacters()) {
            if (character == null || character.IsPlayer() || character.IsDead()
                || (character.transform.position - view).sqrMagnitude > maxDistance
                || CofferLook.Dormant(character))
                continue;
            var elite = Elites.Of(character);
            if (!elite.Is) continue;
            MutationVisualRules.Auras(elite.MutationIds, AuraIds);
            if (AuraIds.Count == 0) continue;
            // The phase comes from the instance id so different creatures pulse at different
            // moments; the returned index cycles through the creature's auras.
            float phase = MutationVisualRules.Phase(character.GetInstanceID(), interval);
            if (!MutationVisualRules.AuraPulseDue(lastScan, now, phase, interval, out int index)) continue;
            // Auras pass a default source and draw from the separate aura budget.
            Spawn(default, true,
                MutationVisualRules.Prefabs(MutationVisualRules.Theme(AuraIds[index % AuraIds.Count]), false),
                character.GetCenterPoint());
        }
    }

    /// <summary>
    /// Reads new tell records from every nearby non-player character, then from players' death
    /// fields.
    /// </summary>
    private static void ReadRecords() {
        bool seeVisuals = Viewer(out var view);
        float maxDistance = MutationVisualRules.MaxRange * MutationVisualRules.MaxRange; double netNow = NetNow; _stamp++;
        foreach (var creature in Character.GetAllCharacters()) {
            if (creature == null || creature.IsPlayer()
                || creature.m_nview == null || !creature.m_nview.IsValid()) continue;
            var zdo = creature.m_nview.GetZDO(); if (zdo == null) continue;
            long head = zdo.GetLong(SequenceKey, 0);
            // The cursor advances before the visibility checks, so records from a creature that is
            // skipped are not kept for later.
            long start = Readers.Advance(zdo.m_uid, head, netNow);
            if (start == 0) continue;
            if (!seeVisuals || creature.IsDead()
                || (creature.transform.position - view).sqrMagnitude > maxDistance
                || CofferLook.Dormant(creature)) continue;
            var elite = Elites.Of(creature); if (!elite.Is) continue;
            var position = zdo.GetPosition();
            // A slot holding a different sequence was overwritten or never written, and is
            // skipped.
            for (long sequence = start; sequence <= head; sequence++) {
                int slot = MutationTellRules.Slot(sequence);
                if (zdo.GetLong(SlotSequence[slot], 0) != sequence) continue;
                var recordPosition = zdo.GetVec3(SlotPosition[slot], Vector3.zero);
                var from = zdo.GetVec3(SlotFrom[slot], Vector3.zero);
                var record = new TellRecord {
                    Sequence = sequence, Kind = (TellKind)zdo.GetInt(SlotKind[slot]),
                    Id = zdo.GetString(SlotId[slot], ""), X = recordPosition.x, Y = recordPosition.y,
                    Z = recordPosition.z, FromX = from.x, FromY = from.y, FromZ = from.z,
                    Start = zdo.GetLong(SlotStart[slot]) / 1e7,
                    Seconds = zdo.GetFloat(SlotSeconds[slot]) };
                // A record plays only if it fits the creature's mutations and position and still
                // has time remaining.
                if (MutationTellRules.Valid(record,
                        elite.MutationIds, position.x, position.y, position.z)
                    && MutationTellRules.Fresh(record.Start,
                        record.Seconds, netNow, out float remaining))
                    Play(zdo.m_uid, record, recordPosition, from, remaining);
            }
        }
        ReadDeathFields(netNow);
        // Pruning runs on every 16th call, roughly every 3.2 s at the 0.2 s read spacing.
        if ((_stamp % 16) != 0) return;
        Readers.Prune(netNow); FieldReaders.Prune(netNow);
    }

    /// <summary>
    /// Skips the local player because DeathField already showed that player's own fields when they
    /// were written.
    /// </summary>
    private static void ReadDeathFields(double netNow) {
        foreach (var player in Player.GetAllPlayers()) {
            if (player == null || player == Player.m_localPlayer
                || player.m_nview == null || !player.m_nview.IsValid()) continue;
            var zdo = player.m_nview.GetZDO(); if (zdo == null) continue;
            long head = zdo.GetLong(FieldSequenceKey, 0);
            long start = FieldReaders.Advance(zdo.m_uid, head, netNow);
            if (start == 0) continue;
            for (long sequence = start; sequence <= head; sequence++) {
                int slot = MutationTellRules.Slot(sequence);
                if (zdo.GetLong(FieldSequence[slot], 0) != sequence) continue;
                string id = zdo.GetString(FieldId[slot], "");
                // The stored length is capped by the id's own DeathFieldSeconds, so an unknown id
                // gives 0 and is skipped.
                float seconds = Math.Min(MutationTellRules.DeathFieldSeconds(id),
                    zdo.GetFloat(FieldSeconds[slot]));
                double fieldStart = zdo.GetLong(FieldStart[slot]) / 1e7;
                if (seconds <= 0 || !MutationTellRules.Fresh(fieldStart,
                        seconds, netNow, out _)) continue;
                var field = new ZDOID(zdo.GetLong(FieldUser[slot]),
                    (uint)zdo.GetLong(FieldCreature[slot]));
                // The ledger decides whether this field is shown and supplies its position.
                if (!DeathFields.Made(field, id, zdo.GetOwner(), fieldStart, seconds,
                        netNow, out float x, out float y, out float z)) continue;
                ShowDeathField(field, id, new Vector3(x, y, z), fieldStart, seconds);
            }
        }
    }

    /// <summary>
    /// A Blink spawns one effect at each end; every other kind lingers at its position for the
    /// remaining seconds.
    /// </summary>
    private static void Play(ZDOID source, TellRecord record, Vector3 position, Vector3 from,
        float remaining) {
        string[] prefabs = MutationVisualRules.Prefabs(MutationVisualRules.Theme(record.Id), false);
        if (record.Kind == TellKind.Blink) {
            Spawn(source, false, prefabs, position); Spawn(source, false, prefabs, from); return;
        }
        AddLinger(source, record.Id, prefabs, position, remaining,
            MutationVisualRules.Interval(TellKind.Trail, Density), 1.2f, null);
    }

    /// <summary>
    /// Gets an object from the pool or creates one, after charging either the aura budget or the
    /// per-source budget.
    /// </summary>
    private static void Spawn(ZDOID source, bool aura, string[] prefabs, Vector3 position) {
        string density = Density;
        if (prefabs == null || prefabs.Length == 0) return;
        var spawnSource = Resolve(prefabs);
        if (spawnSource == null) return;
        float rate = MutationVisualRules.SpawnsPerSecond(density);
        int cap = MutationVisualRules.MaxLive(density);
        int auraSlot = 0;
        if (aura) {
            // A result of 0 means refused; any other slot number is kept in Live.Aura and handed
            // back when the object ends.
            auraSlot = Budget.TryAura(Time.time, rate, cap);
            if (auraSlot == 0) return;
        } else if (!Budget.TryRecord(source, Time.time,
                rate, cap, out var evict, out var victim)) {
            return;
        } else if (evict != TellEvict.None) EndOldest(evict, victim);
        GameObject go = null;
        if (Idle.TryGetValue(spawnSource.Name, out var pool))
            while (pool.Count > 0 && go == null) go = pool.Pop();
        if (go != null) {
            go.transform.SetPositionAndRotation(position, Quaternion.identity);
            go.SetActive(true);
        } else go = Create(spawnSource, position);
        // Failed creation returns the budget that was just charged.
        if (go == null) {
            if (aura) Budget.ReleaseAura(auraSlot);
            else Budget.Release(source);
            return;
        }
        Active.Add(new Live { Go = go, Name = spawnSource.Name, Until = Time.time + spawnSource.Lifetime,
            Source = source, Aura = auraSlot });
    }

    private static GameObject Create(Source source, Vector3 position) {
        // No NetView/replication: instantiate while init-disabled.
        bool previous = ZNetView.m_forceDisableInit;
        // The previous flag is restored in finally so that an exception cannot leave it set.
        ZNetView.m_forceDisableInit = true;
        GameObject go;
        try { go = UnityEngine.Object.Instantiate(source.Prefab, position, Quaternion.identity); }
        finally { ZNetView.m_forceDisableInit = previous; }
        if (go == null) return null;
        // Mud sources restart their particles with a brown start colour.
        if (source.Mud) foreach (var particles in go.GetComponentsInChildren<ParticleSystem>(true)) {
            particles.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            var main = particles.main; main.startColor = new Color(.28f, .17f, .08f, .85f);
            particles.Play(true);
        }
        // Removing self-destruction leaves lifetime to the pool, removing transform sync keeps
        // copies local, and removing camera shakers stops screen shake.
        foreach (var timedDestruction in go.GetComponentsInChildren<TimedDestruction>(true))
            UnityEngine.Object.Destroy(timedDestruction);
        foreach (var sync in go.GetComponentsInChildren<ZSyncTransform>(true))
            UnityEngine.Object.Destroy(sync);
        foreach (var shaker in go.GetComponentsInChildren<CamShaker>(true))
            UnityEngine.Object.Destroy(shaker);
        return go;
    }

    /// <summary>
    /// Active only ever appends, so the first match is the oldest. Aura evictions target entries
    /// whose Aura is 2; record evictions target non-aura entries of the victim. Recycle is used
    /// instead of Release, so the budget entry is not returned here.
    /// </summary>
    private static void EndOldest(TellEvict evict, ZDOID victim) {
        for (int i = 0; i < Active.Count; i++) {
            var live = Active[i];
            if (evict == TellEvict.Aura ? live.Aura != 2
                : live.Aura != 0 || live.Source != victim) continue;
            Active.RemoveAt(i); Recycle(live); return;
        }
    }

    private static void Release(Live live) {
        if (live.Aura != 0) Budget.ReleaseAura(live.Aura);
        else Budget.Release(live.Source);
        Recycle(live);
    }

    /// <summary>
    /// Deactivates the object and pools it, or destroys it when its pool already holds
    /// PoolPerPrefab objects.
    /// </summary>
    private static void Recycle(Live live) {
        if (live.Go == null) return;
        if (!Idle.TryGetValue(live.Name, out var pool))
            Idle[live.Name] = pool = new Stack<GameObject>();
        if (pool.Count >= MutationVisualRules.PoolPerPrefab) {
            UnityEngine.Object.Destroy(live.Go); return;
        }
        live.Go.SetActive(false); pool.Push(live.Go);
    }

    /// <summary>
    /// The first name that resolves to a usable prefab wins. Its lifetime is taken from the longest
    /// TimedDestruction timeout and passed through MutationVisualRules.Lifetime.
    /// </summary>
    private static Source Resolve(string[] prefabs) {
        if (Sources.TryGetValue(prefabs, out var result)) return result;
        Source resolved = null;
        foreach (string name in prefabs) {
            var prefab = _scene == null ? null : _scene.GetPrefab(name);
            if (prefab == null || !Usable(prefab)) continue;
            float lifetime = 0;
            foreach (var timedDestruction in prefab.GetComponentsInChildren<TimedDestruction>(true))
                lifetime = Mathf.Max(lifetime, timedDestruction.m_timeout);
            // Mud is detected by reference equality with the mud prefab array.
            bool mud = prefabs == MutationVisualRules.Prefabs(TellTheme.Mud, false);
            resolved = new Source {
                Name = mud ? name + "#mud" : name, Prefab = prefab,
                Lifetime = MutationVisualRules.Lifetime(lifetime), Mud = mud };
            break;
        }
        // Warns once per first prefab name; the null is cached, so the lookup is not retried until
        // ClearWorld.
        if (resolved == null) MwLog.WarnOnce("mutations.visuals." + prefabs[0],
            "No usable effect prefab for a mutation tell: " + String.Join(", ", prefabs));
        Sources[prefabs] = resolved; return resolved;
    }

    /// <summary>
    /// Rejects prefabs that carry damage, projectile, character, collider or rigidbody components
    /// anywhere in their hierarchy.
    /// </summary>
    private static bool Usable(GameObject prefab) =>
        prefab.GetComponentInChildren<Aoe>(true) == null
        && prefab.GetComponentInChildren<Projectile>(true) == null
        && prefab.GetComponentInChildren<Character>(true) == null
        && prefab.GetComponentInChildren<Collider>(true) == null
        && prefab.GetComponentInChildren<Rigidbody>(true) == null;

    /// <summary>
    /// One-line status summary of density, live, lingering, pooled, aura and reader counts.
    /// </summary>
    internal static string Describe() => "tells density=" + Density + " live=" + Active.Count
        + " lingering=" + Lingering.Count + " pooled=" + PooledCount()
        + " auras=" + Budget.AuraLive + " readers=" + Readers.Count;
    private static int PooledCount() {
        int result = 0; foreach (var pool in Idle.Values) result += pool.Count; return result;
    }

    /// <summary>
    /// Per-source cursors that track which sequence numbers have already been read.
    /// </summary>
    private static readonly TellReaders<ZDOID> Readers = new TellReaders<ZDOID>();
    private static readonly TellReaders<long> MudReaders = new TellReaders<long>();
    private static readonly TellReaders<ZDOID> FieldReaders = new TellReaders<ZDOID>();
    private static readonly DeathFieldLedger<ZDOID> DeathFields =
        new DeathFieldLedger<ZDOID>();
    /// <summary>
    /// Creatures whose death has been handled; Died caps the set.
    /// </summary>
    private static readonly HashSet<ZDOID> Fallen = new HashSet<ZDOID>();
    /// <summary>
    /// Spawn-rate and live-count limits, split into a per-source part and an aura part.
    /// </summary>
    private static readonly TellScheduler<ZDOID> Budget = new TellScheduler<ZDOID>();

    /// <summary>
    /// One spawned object. Aura is 0 for record spawns; otherwise it is the slot returned by
    /// TryAura.
    /// </summary>
    private struct Live {
        public GameObject Go;
        public string Name;
        public float Until;
        public ZDOID Source;
        public int Aura;
    }
    /// <summary>
    /// A class so that Tick can update Next on the entry held in the list.
    /// </summary>
    private sealed class Linger {
        public ZDOID Source;
        public string Id;
        public string[] Prefabs, Finale;
        public Vector3 Position;
        public float Until, Next, Interval, Spread;
    }
    /// <summary>
    /// A resolved prefab. Name is its pool key, and Lifetime is how long a copy stays active before
    /// it is recycled.
    /// </summary>
    private sealed class Source {
        public string Name;
        public GameObject Prefab;
        public float Lifetime;
        public bool Mud;
    }
    /// <summary>
    /// Swallows exceptions so a failing Tick only logs one warning instead of breaking every frame.
    /// </summary>
    private sealed class Driver : MonoBehaviour {
        private void Update() {
            try { Tick(); } catch (Exception e) {
                MwLog.WarnOnce("mutations.visuals", "Mutation tells failed: " + e.Message);
            }
        }
    }
}
}
