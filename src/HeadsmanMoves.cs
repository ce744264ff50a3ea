/*
 * Adds three special moves to a creature: a telegraphed thrown axe, an arc strike at a target that
 * lingers behind it, and an optional pair of summons at the spot where the axe lands on a floor.
 * OwnerTick runs on the owning peer and advances pending moves or starts new ones by writing
 * sequence counters, timestamps, points and directions to the creature's ZDO. Update runs on every
 * peer and compares those counters with the last values it saw, to play sounds, show the landed
 * axe and mark rise points. A ZDO-backed move is pending while its sequence key differs from its
 * Struck or Done key, so a move is closed by copying the sequence across. Init sets up the
 * settings, the axe prefab and a teardown that releases them again.
 */
using System.Collections.Generic;
using CyriBex.Core;
using CyriBex.Creatures.Content;
using UnityEngine;

namespace CyriBex.Creatures;

/// <summary>
/// The Headsman's signature moves: a thrown axe, a strike at whoever stands
/// behind him, and the pair that rises where the axe lands.
/// </summary>
internal sealed class HeadsmanMoves : MonoBehaviour
{
    /// <summary>
    /// ZDO keys shared by all peers; Ready keys hold the millisecond time a move may start again,
    /// and each Seq key is an increasing counter matched against a Struck or Done key or a locally
    /// seen value.
    /// </summary>
    internal const string ThrowReadyKey = "MW_HeadThrowReady";
    internal const string RearReadyKey = "MW_HeadRearReady";
    internal const string RearSeqKey = "MW_HeadRearSeq";
    internal const string RearStartKey = "MW_HeadRearStart";
    internal const string RearDirKey = "MW_HeadRearDir";
    internal const string RearStruckKey = "MW_HeadRearStruck";
    internal const string AxeSeqKey = "MW_HeadAxeSeq";
    internal const string AxeStartKey = "MW_HeadAxeStart";
    internal const string AxePosKey = "MW_HeadAxePos";
    internal const string AxeDirKey = "MW_HeadAxeDir";
    internal const string RiseReadyKey = "MW_HeadRiseReady";
    internal const string RiseSeqKey = "MW_HeadRiseSeq";
    internal const string RiseDoneKey = "MW_HeadRiseDone";
    internal const string RiseStartKey = "MW_HeadRiseStart";
    internal const string RiseCountKey = "MW_HeadRiseCount";

    /// <summary>
    /// Static state filled by Init and reset to null by its teardown; the masks stay 0 until first
    /// use and are then looked up once.
    /// </summary>
    private static Setting<bool> _moves;
    private static Setting<bool> _rise;
    private static RuntimePrefabScope _scope;
    private static int _solidMask;
    private static int _floorMask;

    /// <summary>
    /// False before Init, after teardown, with the toggle off or when the session disallows
    /// creature moves.
    /// </summary>
    internal static bool MovesOn => _moves != null && _moves.Value && CreatureSession.Allowed;
    /// <summary>
    /// The rise needs its own toggle and everything MovesOn needs, so turning off the moves also
    /// turns off the rise.
    /// </summary>
    internal static bool RiseOn => _rise != null && _rise.Value && MovesOn;

    internal static void Init(SettingsPage page)
    {
        _moves = page.Toggle("headsman_moves", "Headsman moves", true, SettingPolicy.Synced, true);
        // Any change of the toggle, in either direction, cancels the moves in progress on every
        // registered body.
        _moves.Changed += CancelAll;
        _rise = page.Toggle("headsman_rise", "Headsman rise pair", false, SettingPolicy.Synced, true);
        _scope = RuntimePrefabs.CreateScope("creatures-headsman");
        _scope.Define("MW_HeadsmanAxe", BuildAxe);
        // The teardown walks a snapshot of Bodies, destroys each live component, then empties the
        // registries and disposes of the prefab scope.
        Ledger.Add("headsman moves", () =>
        {
            if (_moves != null) _moves.Changed -= CancelAll;
            foreach (HeadsmanMoves body in new List<HeadsmanMoves>(Bodies.Values))
                if (body != null) UnityEngine.Object.Destroy(body);
            HeadsmanSummons.Clear();
            Bodies.Clear();
            _moves = null; _rise = null;
            _scope?.Dispose(); _scope = null;
        });
    }

    private static void CancelAll()
    {
        // The null check skips entries whose Unity object was destroyed but not yet removed from
        // the dictionary.
        foreach (HeadsmanMoves body in Bodies.Values)
            if (body != null) body.CancelMoves();
    }

    /// <summary>
    /// A copy of the vanilla spear projectile carrying the axe's geometry,
    /// stripped of its spawns, bounce and status effect.
    /// </summary>
    private static GameObject BuildAxe(Transform parent)
    {
        // Returning null yields no axe prefab; it happens when the scene or object database isn't
        // ready, a source prefab or its "attach" child is missing, or the spear has an ItemDrop or
        // Aoe or lacks its network view or projectile.
        if (ZNetScene.instance == null || ObjectDB.instance == null) return null;
        GameObject source = ZNetScene.instance.GetPrefab("flintspear_projectile");
        GameObject visual = ZNetScene.instance.GetPrefab(HeadsmanMoveRules.AxeVisual)
            ?? ObjectDB.instance.GetItemPrefab(HeadsmanMoveRules.AxeVisual);
        Transform geom = visual == null ? null : visual.transform.Find("attach");
        if (source == null || geom == null || source.GetComponent<ZNetView>() == null
            || source.GetComponent<Projectile>() == null || source.GetComponent<ItemDrop>() != null
            || source.GetComponent<Aoe>() != null) return null;
        GameObject geometry = CreatureDefs.GeometryCopy(geom, null, "visual");
        if (geometry == null) return null;
        // Every spawn, bounce, area and status feature of the spear is turned off, and gravity is
        // 0, so the axe flies straight until it hits something or its lifetime ends.
        GameObject axe = RuntimePrefabs.Clone(source, parent);
        Projectile projectile = axe.GetComponent<Projectile>();
        projectile.m_spawnOnHit = null;
        projectile.m_randomSpawnOnHit = new List<GameObject>();
        projectile.m_respawnItemOnHit = false;
        projectile.m_spawnOnTtl = false;
        projectile.m_bounce = false;
        projectile.m_aoe = 0f;
        projectile.m_hitMidFlight = false;
        projectile.m_statusEffect = "";
        projectile.m_canChangeVisuals = false;
        projectile.m_stayAfterHitStatic = false;
        projectile.m_stayAfterHitDynamic = false;
        projectile.m_attachToClosestBone = false;
        projectile.m_attachToRigidBody = false;
        projectile.m_onlyStopOnTerrain = false;
        projectile.m_canHitWater = true;
        projectile.m_gravity = 0f;
        projectile.m_ttl = HeadsmanMoveRules.AxeLifetime;
        projectile.m_rotateVisual = HeadsmanMoveRules.AxeSpin;
        projectile.m_rotateVisualY = 0f;
        projectile.m_rotateVisualZ = 0f;
        // The new geometry goes where the spear's visual was, under the same parent, or under the
        // root when the spear has no visual.
        Transform parentOfVisual = projectile.m_visual != null ? projectile.m_visual.transform.parent : axe.transform;
        if (projectile.m_visual != null)
        {
            // Destroy takes effect only at the end of the frame, so the old visual is hidden first
            // to keep it from showing next to the new geometry.
            projectile.m_visual.SetActive(false);
            UnityEngine.Object.Destroy(projectile.m_visual);
        }
        geometry.transform.SetParent(parentOfVisual, false);
        geometry.transform.localPosition = Vector3.zero;
        geometry.transform.localRotation = Quaternion.Euler(0f, 90f, 0f);
        geometry.transform.localScale = Vector3.one * HeadsmanMoveRules.AxeVisualScale;
        // Each child takes the layer of the object that held the old visual, so the copy is
        // treated like the visual it replaces.
        foreach (Transform child in geometry.GetComponentsInChildren<Transform>(true))
            child.gameObject.layer = parentOfVisual.gameObject.layer;
        foreach (MeshRenderer mesh in geometry.GetComponentsInChildren<MeshRenderer>(true))
            mesh.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        // The projectile's visual now points at the axe geometry, so the spin applies to it and
        // ShowLanded later copies this same geometry.
        projectile.m_visual = geometry;
        axe.AddComponent<HeadsmanAxeFlight>();
        return axe;
    }

    private ZNetView _view;
    private Humanoid _character;
    private MonsterAI _ai;
    private ZSyncAnimation _anim;
    private CreatureSignatureState _signature;
    /// <summary>
    /// Non-zero while this instance owns a throw that has not yet fired; it holds the signature
    /// frame's sequence.
    /// </summary>
    private long _throwSeq;
    /// <summary>
    /// Values ending in Seen are per-peer memories of the last sequence Update reacted to; the
    /// Local values are the sequence this instance started, passed into the step rules.
    /// </summary>
    private long _seenThrowSeq;
    private int _rearLocal;
    private int _seenRearSeq;
    private int _seenAxeSeq;
    private int _riseLocal;
    private int _seenRiseSeq;
    /// <summary>
    /// Seconds the target has spent in the rear zone; _rearIn is the previous zone result, fed back
    /// into InRear.
    /// </summary>
    private float _dwell;
    private bool _rearIn;
    private GameObject _landed;
    /// <summary>
    /// Elapsed time at the previous tick, or -1 before the first, so PoseDue can tell when the
    /// windup crosses its pose moment.
    /// </summary>
    private float _throwLast = -1f;
    private float _rearLast = -1f;
    private readonly HeadsmanPoseGate _gate = new HeadsmanPoseGate();

    /// <summary>
    /// RisePoints is a shared two-slot buffer that matches RisePosKeys; it is filled and read
    /// within a single call.
    /// </summary>
    internal static readonly string[] RisePosKeys = { "MW_HeadRisePos0", "MW_HeadRisePos1" };
    private static readonly Vector3[] RisePoints = new Vector3[2];
    /// <summary>
    /// Maps each creature to its component, so CancelAll and the teardown can reach every live
    /// instance.
    /// </summary>
    internal static readonly Dictionary<Character, HeadsmanMoves> Bodies = new Dictionary<Character, HeadsmanMoves>();
    private static readonly List<Character> Near = new List<Character>();

    private void Awake()
    {
        _view = GetComponent<ZNetView>();
        _character = GetComponent<Humanoid>();
        _ai = GetComponent<MonsterAI>();
        _anim = GetComponent<ZSyncAnimation>();
        // Registration happens only when the object has a Humanoid, and OnDestroy removes the same
        // key.
        if (_character != null) Bodies[_character] = this;
    }

    private void OnDestroy()
    {
        if (_character != null) Bodies.Remove(_character);
        // A landed axe still on screen would outlive its creature, so it is destroyed here.
        if (_landed != null) UnityEngine.Object.Destroy(_landed);
    }

    /// <summary>
    /// Null when the view is missing or invalid; every caller treats null as a reason to do
    /// nothing.
    /// </summary>
    private ZDO Zdo => _view != null && _view.IsValid() ? _view.GetZDO() : null;

    private CreatureSignatureState Signature => _signature != null ? _signature : (_signature = GetComponent<CreatureSignatureState>());

    /// <summary>
    /// Falls back to 0 when there is no network instance; NowMs converts the same time to
    /// milliseconds.
    /// </summary>
    private static double Now => ZNet.instance != null ? ZNet.instance.GetTimeSeconds() : 0d;

    private static long NowMs => CofferMoveRules.ToMillis(Now);

    private bool Hostile => _character != null && !_character.IsDead() && !_character.IsTamed();

    /// <summary>
    /// True while a local throw is pending, the signature state is anticipating, or the ZDO has an
    /// open rear strike; a pending rise does not count.
    /// </summary>
    internal bool Busy
    {
        get
        {
            if (_throwSeq != 0L) return true;
            CreatureSignatureState state = Signature;
            if (state != null && state.Anticipating) return true;
            ZDO zdo = Zdo;
            return zdo != null && zdo.GetInt(RearSeqKey, 0) != zdo.GetInt(RearStruckKey, 0);
        }
    }

    internal void CancelMoves()
    {
        // The signature is cancelled only when this instance owns a throw, so a foreign
        // anticipation is left alone.
        if (_throwSeq != 0L) Signature?.Cancel();
        _throwSeq = 0L;
        _throwLast = -1f;
        _rearLocal = 0;
        _dwell = 0f;
        _rearIn = false;
        ZDO zdo = Zdo;
        // Only the owner writes the ZDO; it closes an open rear strike by copying its sequence
        // into the struck key.
        if (zdo != null && _view.IsOwner() && zdo.GetInt(RearSeqKey, 0) != zdo.GetInt(RearStruckKey, 0))
            zdo.Set(RearStruckKey, zdo.GetInt(RearSeqKey, 0));
        if (zdo != null && _view.IsOwner()) CancelRise(zdo);
    }

    private void CancelRise(ZDO zdo)
    {
        // Marks the current rise sequence done, so TickRise sees seq == done and creates nothing.
        _riseLocal = 0;
        if (zdo.GetInt(RiseSeqKey, 0) != zdo.GetInt(RiseDoneKey, 0))
            zdo.Set(RiseDoneKey, zdo.GetInt(RiseSeqKey, 0));
    }

    /// <summary>
    /// Returns true while a move holds the creature this tick, and false when nothing new was
    /// started.
    /// </summary>
    internal bool OwnerTick(float dt)
    {
        ZDO zdo = Zdo;
        if (zdo == null || !_view.IsOwner() || ZNet.instance == null) return false;
        // The rise is ticked before the toggle check, so a pending rise still reaches TickRise's
        // Cancel branch after the moves are turned off.
        TickRise(zdo);
        if (!MovesOn || !Hostile)
        {
            if (Busy) CancelMoves();
            return false;
        }
        // A single | runs both ticks every frame, so the rear timeline keeps advancing even while
        // a throw is pending.
        if (TickThrow(zdo) | TickRear(zdo)) return true;
        Character target = _ai != null ? _ai.GetTargetCreature() : null;
        // With no living target, or during a native attack or stagger, the dwell and the rear flag
        // reset, so the dwell must build up again from zero.
        if (target == null || target.IsDead() || _character.InAttack() || _character.IsStaggering())
        {
            _dwell = 0f;
            _rearIn = false;
            return false;
        }
        // Flattened to the ground plane, so the angle and the distance ignore height differences.
        Vector3 toTarget = target.transform.position - transform.position;
        toTarget.y = 0f;
        Vector3 forward = transform.forward;
        float angle = HeadsmanMoveRules.Angle(forward.x, forward.z, toTarget.x, toTarget.z);
        _rearIn = HeadsmanMoveRules.InRear(angle, toTarget.magnitude, _rearIn);
        _dwell = HeadsmanMoveRules.Dwell(_dwell, _rearIn, dt);
        long now = NowMs;
        // The rear strike is checked before the throw, so when both are due the strike wins.
        if (HeadsmanMoveRules.RearDue(_dwell, HeadsmanMoveRules.Ready(now, zdo.GetLong(RearReadyKey, 0L)), false))
            return BeginRear(zdo, toTarget.normalized, now);
        // The checks run in order and BeginThrow comes last, so a throw starts only when range,
        // cooldown and line of sight all hold.
        return HeadsmanMoveRules.InThrowRange(toTarget.magnitude)
            && HeadsmanMoveRules.Ready(now, zdo.GetLong(ThrowReadyKey, 0L))
            && _ai.CanSeeTarget(target)
            && BeginThrow(zdo, target, now);
    }

    private bool BeginThrow(ZDO zdo, Character target, long now)
    {
        if (RuntimePrefabs.Get("MW_HeadsmanAxe") == null) return false;
        CreatureSignatureState state = Signature;
        Vector3 direction = target.transform.position - transform.position;
        CreatureSignatureFrame frame = default(CreatureSignatureFrame);
        // TryBegin needs a signature state and can fail, for example when the warning ring has no
        // room.
        bool begun = state != null && state.TryBegin(CreatureSignatureMove.HeadsmanAxe, target.transform.position, direction, out frame);
        // The next ready time is written in both cases, with begun passed so ThrowNext can choose
        // the delay.
        zdo.Set(ThrowReadyKey, HeadsmanMoveRules.ThrowNext(now, begun));
        if (!begun)
        {
            MwLog.Debug("Headsman throw skipped: no room for the warning ring, native attack kept");
            return false;
        }
        _throwSeq = frame.Sequence;
        _throwLast = -1f;
        _ai.StopMoving();
        return true;
    }

    private bool TickThrow(ZDO zdo)
    {
        if (_throwSeq == 0L) return false;
        CreatureSignatureState state = Signature;
        CreatureSignatureFrame frame;
        // The local throw is dropped when the frame is gone, was replaced by another sequence, or
        // is no longer pending.
        if (state == null || !state.TryRead(out frame) || frame.Sequence != _throwSeq || !CreatureSignatureRules.Pending(frame))
        {
            _throwSeq = 0L;
            return false;
        }
        float elapsed = (float)(Now - frame.Start);
        Character target = _ai != null ? _ai.GetTargetCreature() : null;
        // While tracking is allowed, the aim is moved to the target's current position, so the
        // foot point follows the target.
        if (target != null && CreatureSignatureRules.CanTrack(frame, Now))
            state.TryAim(_throwSeq, target.transform.position, target.transform.position - transform.position);
        Vector3 look = new Vector3(frame.DirectionX, 0f, frame.DirectionZ);
        if (look.sqrMagnitude > 0.01f) _character.SetLookDir(look, 0f);
        _ai.StopMoving();
        // The attack pose fires once, on the tick where PoseDue sees the elapsed time cross into
        // its window.
        if (HeadsmanMoveRules.PoseDue(_throwLast, elapsed, (float)(frame.Due - frame.Start)))
            StartPose();
        _throwLast = elapsed;
        // The throw keeps holding the creature until the frame's Due time, then consumes the frame
        // and launches at the consumed point.
        if (Now < frame.Due) return true;
        CreatureSignatureFrame consumed;
        if (state.TryConsume(_throwSeq, out consumed))
            Launch(new Vector3(consumed.X, consumed.Y, consumed.Z));
        _throwSeq = 0L;
        return false;
    }

    private void Launch(Vector3 footPoint)
    {
        GameObject prefab = RuntimePrefabs.Get("MW_HeadsmanAxe");
        if (prefab == null || prefab.GetComponent<Projectile>() == null) return;
        // The release height scales with the creature's Y scale, so a larger creature throws from
        // higher up.
        Vector3 from = transform.position + Vector3.up * (HeadsmanMoveRules.AxeReleaseHeight * transform.localScale.y) + transform.forward * HeadsmanMoveRules.AxeReleaseForward;
        Vector3 toward = footPoint + Vector3.up * HeadsmanMoveRules.AxeAimHeight - from;
        // A release point on top of the aim point gives no direction, so nothing is thrown.
        if (toward.sqrMagnitude < 0.01f) return;
        Vector3 velocity = toward.normalized * HeadsmanMoveRules.AxeSpeed;
        Projectile projectile = UnityEngine.Object.Instantiate(prefab, from, Quaternion.LookRotation(velocity)).GetComponent<Projectile>();
        HitData hit = new HitData { m_blockable = true, m_dodgeable = true, m_pushForce = 10f, m_skill = Skills.SkillType.None };
        // The slash damage grows with the creature's level through LevelDamage.
        hit.m_damage.m_slash = HeadsmanMoveRules.LevelDamage(HeadsmanMoveRules.ThrowDamage, _character.GetLevel());
        projectile.Setup(_character, velocity, -1f, hit, null, null);
        // The callback holds the component rather than the method, so a destroyed component, which
        // Unity treats as null, is skipped.
        HeadsmanMoves self = this;
        projectile.m_onHit = (collider, point, water) =>
        {
            if (self != null) self.OnAxeHit(collider, point, water, velocity);
        };
    }

    private void OnAxeHit(Collider collider, Vector3 point, bool water, Vector3 velocity)
    {
        ZDO zdo = Zdo;
        // Only the owner records a landing, and only for a hostile creature whose axe did not hit
        // water.
        if (water || zdo == null || !_view.IsOwner() || !Hostile) return;
        // A hit on any part of a character leaves no landed axe.
        if (collider != null && collider.GetComponentInParent<Character>() != null) return;
        if (_floorMask == 0)
            _floorMask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain");
        RaycastHit floor;
        // The ray starts FloorProbeUp above the hit point and looks straight down, ignoring
        // triggers.
        if (!Physics.Raycast(point + Vector3.up * HeadsmanMoveRules.FloorProbeUp, Vector3.down, out floor, 0.90000004f, _floorMask, QueryTriggerInteraction.Ignore)) return;
        // IsFloor gets the surface's upward normal and the drop from the ray's start to the floor,
        // so walls and deep drops are rejected.
        if (!HeadsmanMoveRules.IsFloor(floor.normal.y, point.y + HeadsmanMoveRules.FloorProbeUp - floor.point.y)) return;
        velocity.y = 0f;
        zdo.Set(AxePosKey, floor.point);
        // The flattened flight direction orients the landed axe; a nearly vertical flight falls
        // back to the creature's facing.
        zdo.Set(AxeDirKey, velocity.sqrMagnitude > 0.01f ? velocity.normalized : transform.forward);
        zdo.Set(AxeStartKey, NowMs);
        // The counter is raised after the position, direction and time are written, and peers
        // react to it in Update.
        zdo.Set(AxeSeqKey, zdo.GetInt(AxeSeqKey, 0) + 1);
        BeginRise(zdo, floor.point);
    }

    private void BeginRise(ZDO zdo, Vector3 axe)
    {
        if (!RiseOn) return;
        long now = NowMs;
        bool pending = zdo.GetInt(RiseSeqKey, 0) != zdo.GetInt(RiseDoneKey, 0);
        // The count depends on how many summons of this creature are alive.
        int count = HeadsmanMoveRules.SummonCount(HeadsmanSummons.Live(zdo.m_uid));
        // Summoned creatures never summon, and a rise starts only when the cooldown is ready, none
        // is pending and RiseDue accepts the count.
        if (HeadsmanSummons.IsSummon(zdo) || !HeadsmanMoveRules.RiseDue(HeadsmanMoveRules.Ready(now, zdo.GetLong(RiseReadyKey, 0L)), pending, count)) return;
        if (CreatureDefs.HeadsmanSummonPrefab() == null) return;
        // Fills up to count slots of the shared buffer near the landing point; finding no point
        // cancels the rise.
        int found = HeadsmanSummons.FindPoints(axe, count, RisePoints);
        if (found == 0) return;
        for (int i = 0; i < found; i++)
            zdo.Set(RisePosKeys[i], RisePoints[i]);
        zdo.Set(RiseCountKey, found);
        zdo.Set(RiseStartKey, now);
        zdo.Set(RiseReadyKey, HeadsmanMoveRules.NextReady(now, HeadsmanMoveRules.SummonCooldown));
        // The sequence is raised last, so the stored points, count and start belong to it;
        // _riseLocal marks this instance as the one that began it.
        int seq = zdo.GetInt(RiseSeqKey, 0) + 1;
        zdo.Set(RiseSeqKey, seq);
        _riseLocal = seq;
    }

    private void TickRise(ZDO zdo)
    {
        int seq = zdo.GetInt(RiseSeqKey, 0);
        int done = zdo.GetInt(RiseDoneKey, 0);
        if (seq == done) return;
        // A disabled rise or a creature that is no longer hostile is treated as Cancel, which
        // closes the sequence without creating anything.
        HeadsmanMoveRules.RiseStepResult step = RiseOn && Hostile
            ? HeadsmanMoveRules.RiseStep(CofferMoveRules.Elapsed(Now, zdo.GetLong(RiseStartKey, 0L)), seq, _riseLocal, done)
            : HeadsmanMoveRules.RiseStepResult.Cancel;
        if (step == HeadsmanMoveRules.RiseStepResult.Wait) return;
        // Any result other than Wait closes the sequence before anything is created, so one rise
        // creates its pair at most once.
        zdo.Set(RiseDoneKey, seq);
        _riseLocal = 0;
        if (step != HeadsmanMoveRules.RiseStepResult.Create) return;
        // The count is clamped to the stored count, the two key slots and the current SummonCount;
        // with 2 stored, 2 slots and a SummonCount of 1, one summon is created.
        int count = System.Math.Min(System.Math.Min(zdo.GetInt(RiseCountKey, 0), RisePosKeys.Length), HeadsmanMoveRules.SummonCount(HeadsmanSummons.Live(zdo.m_uid)));
        for (int i = 0; i < count; i++)
            RisePoints[i] = zdo.GetVec3(RisePosKeys[i], transform.position);
        HeadsmanSummons.Create(zdo, seq, RisePoints, count, NowMs);
    }

    private bool BeginRear(ZDO zdo, Vector3 direction, long now)
    {
        // A nearly zero direction starts nothing, so the caller falls through to false.
        if (direction.sqrMagnitude < 0.01f) return false;
        int seq = zdo.GetInt(RearSeqKey, 0) + 1;
        zdo.Set(RearDirKey, direction);
        zdo.Set(RearStartKey, now);
        zdo.Set(RearSeqKey, seq);
        // The cooldown starts when the strike begins, not when it lands.
        zdo.Set(RearReadyKey, HeadsmanMoveRules.NextReady(now, HeadsmanMoveRules.RearCooldown));
        _rearLocal = seq;
        _rearLast = -1f;
        _dwell = 0f;
        _rearIn = false;
        _ai.StopMoving();
        return true;
    }

    private bool TickRear(ZDO zdo)
    {
        int seq = zdo.GetInt(RearSeqKey, 0);
        int struck = zdo.GetInt(RearStruckKey, 0);
        // Equal counters mean no open strike, so the creature is free this tick.
        if (seq == struck) return false;
        float elapsed = CofferMoveRules.Elapsed(Now, zdo.GetLong(RearStartKey, 0L));
        HeadsmanMoveRules.RearStepResult step = HeadsmanMoveRules.RearStep(elapsed, seq, _rearLocal, struck);
        if (step == HeadsmanMoveRules.RearStepResult.Cancel)
        {
            zdo.Set(RearStruckKey, seq);
            _rearLocal = 0;
            return false;
        }
        Vector3 dir = zdo.GetVec3(RearDirKey, transform.forward);
        // The creature turns toward the stored direction only during the rotating part of the
        // windup.
        if (HeadsmanMoveRules.Rotating(elapsed)) _character.SetLookDir(dir, 0.2f);
        _ai.StopMoving();
        if (HeadsmanMoveRules.PoseDue(_rearLast, elapsed, HeadsmanMoveRules.RearWindup)) StartPose();
        _rearLast = elapsed;
        if (step == HeadsmanMoveRules.RearStepResult.Wait) return true;
        // The sequence is closed before the strike runs, so a strike lands once per sequence.
        zdo.Set(RearStruckKey, seq);
        _rearLocal = 0;
        RearStrike(dir);
        return false;
    }

    private void RearStrike(Vector3 dir)
    {
        if (_solidMask == 0)
            _solidMask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain");
        Near.Clear();
        // Characters within 3.5 units are gathered first, then filtered down to living enemies
        // inside the arc.
        Character.GetCharactersInRange(transform.position, 3.5f, Near);
        float damage = HeadsmanMoveRules.LevelDamage(HeadsmanMoveRules.RearDamage, _character.GetLevel());
        // The sight line starts one unit above the feet, and any solid on the mask between that
        // point and the victim's center blocks the hit.
        Vector3 eye = transform.position + Vector3.up * 1f;
        foreach (Character victim in Near)
        {
            if (victim == null || victim == _character || victim.IsDead() || !BaseAI.IsEnemy(_character, victim)) continue;
            Vector3 offset = victim.transform.position - transform.position;
            offset.y = 0f;
            if (!HeadsmanMoveRules.InArc(HeadsmanMoveRules.Angle(dir.x, dir.z, offset.x, offset.z), offset.magnitude, victim.GetRadius())
                || Physics.Linecast(eye, victim.GetCenterPoint(), _solidMask, QueryTriggerInteraction.Ignore)) continue;
            HitData hit = new HitData { m_point = victim.GetCenterPoint(), m_dir = offset.normalized, m_blockable = true, m_dodgeable = true, m_pushForce = 30f, m_hitType = HitData.HitType.EnemyHit };
            hit.m_damage.m_slash = damage;
            hit.SetAttacker(_character);
            victim.Damage(hit);
        }
        // Clearing again leaves no references in the shared static list after the strike.
        Near.Clear();
    }

    private void StartPose()
    {
        // Any native attack is stopped first, so the triggered animation isn't fighting it.
        HoldNative();
        if (_anim != null) _anim.SetTrigger("attack");
    }

    private void HoldNative()
    {
        // The gate decides whether to step in; the current attack is stopped and moved to the
        // previous slot, so the creature has none in progress.
        if (!_gate.Hold(_character != null && _character.m_currentAttack != null)) return;
        _character.m_currentAttack.Stop();
        _character.m_previousAttack = _character.m_currentAttack;
        _character.m_currentAttack = null;
    }

    /// <summary>
    /// These callbacks forward animation start and hit events to the pose gate.
    /// </summary>
    internal void OnStarted(bool started) => _gate.Started(started);
    internal bool OnTrigger() => _gate.Hit();

    private void RearWarning(Vector3 direction) { }

    private void Update()
    {
        // Runs on every peer; while busy, native attacks are held back here as well as in the
        // owner's ticks.
        if (Busy) HoldNative();
        ZDO zdo = Zdo;
        if (zdo == null || ZNet.instance == null || !MovesOn)
        {
            // With no ZDO or with the moves off, any landed axe is removed and nothing else
            // happens.
            ClearLanded();
            return;
        }
        CreatureSignatureState state = Signature;
        CreatureSignatureFrame frame;
        if (state != null && state.TryRead(out frame) && frame.Move == CreatureSignatureMove.HeadsmanAxe && frame.Sequence != _seenThrowSeq)
        {
            _seenThrowSeq = frame.Sequence;
            // The sound plays only for a recent start, so a sequence first seen late, for example
            // after joining, stays silent.
            if (HeadsmanMoveRules.SoundIsFresh((float)(Now - frame.Start))) PlaySound();
        }
        int rearSeq = zdo.GetInt(RearSeqKey, 0);
        if (rearSeq != _seenRearSeq)
        {
            _seenRearSeq = rearSeq;
            if (HeadsmanMoveRules.SoundIsFresh(CofferMoveRules.Elapsed(Now, zdo.GetLong(RearStartKey, 0L))))
            {
                RearWarning(zdo.GetVec3(RearDirKey, transform.forward));
                PlaySound();
            }
        }
        int axeSeq = zdo.GetInt(AxeSeqKey, 0);
        float axeElapsed = CofferMoveRules.Elapsed(Now, zdo.GetLong(AxeStartKey, 0L));
        if (axeSeq != _seenAxeSeq)
        {
            _seenAxeSeq = axeSeq;
            if (HeadsmanMoveRules.LandedVisible(axeElapsed))
                ShowLanded(zdo.GetVec3(AxePosKey, transform.position), zdo.GetVec3(AxeDirKey, transform.forward), HeadsmanMoveRules.LandedTime - axeElapsed);
        }
        int riseSeq = zdo.GetInt(RiseSeqKey, 0);
        if (riseSeq != _seenRiseSeq)
        {
            _seenRiseSeq = riseSeq;
            // Rise points are marked only while the rise is enabled, still pending and recent.
            if (RiseOn && riseSeq != zdo.GetInt(RiseDoneKey, 0) && HeadsmanMoveRules.RiseTellFresh(CofferMoveRules.Elapsed(Now, zdo.GetLong(RiseStartKey, 0L))))
            {
                for (int i = 0; i < zdo.GetInt(RiseCountKey, 0) && i < RisePosKeys.Length; i++)
                    HeadsmanSummons.Tell(zdo.GetVec3(RisePosKeys[i], transform.position));
            }
        }
    }

    /// <summary>
    /// False on a peer without a graphics device, where no visuals or sounds are built.
    /// </summary>
    private bool Graphics => CreatureBuildRules.BuildsVisuals(SystemInfo.graphicsDeviceType == UnityEngine.Rendering.GraphicsDeviceType.Null);

    private void ShowLanded(Vector3 point, Vector3 direction, float seconds)
    {
        ClearLanded();
        if (!Graphics || seconds <= 0f) return;
        GameObject prefab = RuntimePrefabs.Get("MW_HeadsmanAxe");
        GameObject visual = prefab == null ? null : prefab.GetComponent<Projectile>()?.m_visual;
        if (visual == null) return;
        direction.y = 0f;
        if (direction.sqrMagnitude < 0.01f) direction = Vector3.forward;
        // A fresh copy of the axe geometry, separate from the prefab, so the prefab is never
        // moved.
        _landed = CreatureDefs.GeometryCopy(visual.transform, null, "MW_HeadsmanAxeLanded");
        if (_landed == null) return;
        _landed.transform.position = point + Vector3.down * HeadsmanMoveRules.LandedSink;
        // Yaw follows the flight direction, then a fixed tilt leans the axe as if stuck in the
        // ground.
        _landed.transform.rotation = Quaternion.LookRotation(direction.normalized) * Quaternion.Euler(-60f, 90f, 0f);
        _landed.SetActive(true);
        // Destroyed on a timer; _landed then compares equal to null, so ClearLanded does nothing.
        UnityEngine.Object.Destroy(_landed, seconds);
    }

    private void ClearLanded()
    {
        if (_landed == null) return;
        UnityEngine.Object.Destroy(_landed);
        _landed = null;
    }

    private void PlaySound()
    {
        Player player = Player.m_localPlayer;
        if (player == null || ZNetScene.instance == null || !Graphics) return;
        // The sound plays only for a local player within SoundRange of the creature.
        if (Vector3.Distance(player.transform.position, transform.position) > HeadsmanMoveRules.SoundRange) return;
        GameObject sfx = ZNetScene.instance.GetPrefab("sfx_draugr_hit");
        // The effect prefab is used only if it is a plain local sound without network, area or
        // projectile parts, and each copy is destroyed after three seconds.
        if (sfx == null || sfx.GetComponent<ZSFX>() == null || sfx.GetComponent<ZNetView>() != null
            || sfx.GetComponent<Aoe>() != null || sfx.GetComponent<Projectile>() != null) return;
        UnityEngine.Object.Destroy(UnityEngine.Object.Instantiate(sfx, transform.position + Vector3.up, Quaternion.identity), 3f);
    }
}
