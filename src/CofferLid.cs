/*
 * Animates a chest creature's lid, body and mouth, and runs its bite, lash and slam. On the owning
 * peer, OnAttackStarted turns the native attack into a bite, and TickCombat picks a slam or lash
 * from range and cooldowns. Both go through Commit and Publish, which write the move's kind,
 * sequence, start time, aim and gates into the ZDO. Each rendering peer's Update reads those keys
 * every frame, samples a pose, plays cues once per sequence in PresentCombat and applies the pose
 * in ApplyPose. Hits are dealt by DamageSpecial or PrepareBite; the victim's peer confirms a hit
 * through the ConfirmImpact RPC, which is matched by strike serial and candidate victim.
 */
using System;
using System.Collections.Generic;
using CyriBex.Core;
using CyriBex.Creatures.Content;
using UnityEngine;
using UnityEngine.Rendering;
using MW = CyriBex.Creatures.Content;

namespace CyriBex.Creatures;

/// <summary>Animates a Lurker's lid and runs its bite, lash and slam. The owner decides each move and writes it to the ZDO; every peer presents it from there.</summary>
internal sealed class CofferLid : MonoBehaviour
{
    /// <summary>
    /// Keys shared through the ZDO: the committed aim, the contact point, the strike counter, the
    /// owner revision at commit, the cancelled sequence and the flesh point. ReadyKey holds the
    /// earliest network time, in milliseconds, at which any new move may start.
    /// </summary>
    private const string AimKey = "MW_CofferAim", ContactKey = "MW_CofferContact", CombatSeq = "MW_CofferCombatSeq", FleshKey = "MW_CofferFleshPoint", EpochKey = "MW_CofferEpoch", CancelKey = "MW_CofferCancel", ReadyKey = "MW_CofferReady";
    /// <summary>
    /// Per-move cooldown gates, the victim and the sequence confirmed by the struck peer, and the
    /// name of the confirmation RPC.
    /// </summary>
    private const string BiteReady = "MW_CofferBiteReady", LashReady = "MW_CofferLashReady", SlamReady = "MW_CofferSlamReady", VictimKey = "MW_CofferHitVictim", ResultKey = "MW_CofferResultSeq", ConfirmRpc = "MW_CofferConfirm";
    /// <summary>
    /// The move this instance last committed as owner; it only counts while OwnsMove still matches
    /// the recorded epoch and sequence.
    /// </summary>
    private MW.CofferMoveRules.LidMove _committed = MW.CofferMoveRules.LidMove.None;
    private Attack _bite;
    /// <summary>
    /// _combatSequence is the SeqKey value that Publish will write for the committed move.
    /// _combatEpoch is the ZDO's owner revision at commit. _strikeSerial is the CombatSeq counter,
    /// sent truncated to short in the hit's item level.
    /// </summary>
    private int _combatSequence, _combatEpoch, _strikeSerial;
    /// <summary>
    /// _launched becomes true once the slam jump is forced. _wallHit is set by a steep collision
    /// during the slam. _donorParry keeps the character's own stagger-when-blocked value so it can
    /// be restored.
    /// </summary>
    private bool _launched, _wallHit, _donorParry;
    /// <summary>
    /// The victim of the last bite or lash by this owner; ConfirmImpact accepts a confirmation only
    /// for this ZDOID.
    /// </summary>
    private ZDOID _candidate = ZDOID.None;
    private LineRenderer _slamRing;
    /// <summary>
    /// The last sequence for which the windup cue, the contact cue, the flesh cue and the landing
    /// ring were shown here; comparing them with SeqKey makes each cue play once.
    /// </summary>
    private int _heardWindup, _heardContact, _sawFlesh, _ringSequence;

    internal const string SeqKey = "MW_CofferLidSeq", KindKey = "MW_CofferLidKind", StartKey = "MW_CofferLidStart", HitKey = "MW_CofferLidHit", LeadKey = "MW_CofferLidLead";
    /// <summary>
    /// Static, so it is shared by every Lurker. OnAttackHit sets it, and the next bite's Publish
    /// writes it to LeadKey.
    /// </summary>
    private static float _lead;
    private static CyriBex.Core.Setting<bool> _moves;
    private ZNetView _view;
    private Character _character;
    private MonsterAI _ai;
    private Transform _hinge;
    /// <summary>
    /// The lid angle last written to the hinge, so the rotation is written only when the angle
    /// changes.
    /// </summary>
    private float _applied;
    /// <summary>
    /// Turns the sequence, move and ages into a lid angle for Update.
    /// </summary>
    private readonly MW.CofferMoveRules.LidTimeline _timeline = new MW.CofferMoveRules.LidTimeline();
    private Transform _visual;
    private MeshRenderer _bodyRenderer;
    private Bounds _bodyBounds;
    /// <summary>
    /// _lastHealth feeds flinch detection, and _flinch is the Time.time of the last flinch, or -1.
    /// The hop fields are working state for ObserveLanding.
    /// </summary>
    private float _lastHealth, _flinch = -1f, _hopFloor, _lastHeight, _landed = -1f;
    /// <summary>
    /// The hop start stamp that ObserveLanding is tracking; a different stamp resets the floor
    /// height.
    /// </summary>
    private long _observedHop;
    /// <summary>
    /// _renders is false where no visuals are built. _deathShown stops Update once the remains have
    /// been shown.
    /// </summary>
    private bool _renders, _deathShown;

    /// <summary>False until the mouth's visibility has been applied once.</summary>
    private bool _mouthSet;
    /// <summary>
    /// The mouth's current visibility, compared by ShowMouth so that it writes only on a change.
    /// </summary>
    private bool _mouthOn;
    /// <summary>
    /// Scale and offsets of the mouth, set by FitFallbackMouth before CofferMouth.Build reads them
    /// in EnsureMouth.
    /// </summary>
    private Vector3 _mouthScale = Vector3.one;
    private Vector3 _mouthLower = Vector3.zero;
    private Vector3 _mouthUpper = Vector3.zero;
    private Renderer[] _mouthParts;
    /// <summary>
    /// Set once a build has been attempted, so a failed attempt is not repeated every frame.
    /// </summary>
    private bool _mouthTried;

    /// <summary>
    /// Stable hash of a chest prefab name, compared with the body hash stored in MW_CofferBody.
    /// </summary>
    private static readonly int SunkenChest = "TreasureChest_sunkencrypt".GetStableHashCode();

    /// <summary>The stored spawn dungeon when it is 1 or 2; otherwise derived from the nearest location and whether it lies in the swamp.</summary>
    internal static int SpawnDungeon(ZDO data, Vector3 position)
    {
        int held = data.GetInt("MW_CofferSpawnDungeon");
        if (held == CofferAttackRules.Burial || held == CofferAttackRules.Sunken) return held;
        // Any stored value other than 1 or 2 counts as unknown and is derived again. Without a
        // location, the creature's own position is used for the swamp test.
        Location where = Location.GetLocation(position);
        string near = where != null ? Utils.GetPrefabName(where.gameObject) : null;
        // Without a world generator, sunken is false.
        bool sunken = WorldGenerator.instance != null && WorldGenerator.instance.GetBiome(where != null ? where.transform.position : position) == Heightmap.Biome.Swamp;
        return CofferAttackRules.Dungeon(held, near, sunken);
    }

    /// <summary>
    /// Caches the result in the ZDO so later calls skip the lookup. A body stored as the sunken
    /// crypt chest gives 2 directly.
    /// </summary>
    private int Dungeon(ZDO zdo)
    {
        int held = zdo.GetInt("MW_CofferSpawnDungeon");
        if (held == CofferAttackRules.Burial || held == CofferAttackRules.Sunken) return held;
        held = zdo.GetInt("MW_CofferBody") == SunkenChest ? CofferAttackRules.Sunken : SpawnDungeon(zdo, transform.position);
        zdo.Set("MW_CofferSpawnDungeon", held);
        return held;
    }

    /// <summary>
    /// Called from Awake. The donor's stagger flag is read before SetParry overwrites it, so
    /// switching moves off can restore it.
    /// </summary>
    private void BindCombat()
    {
        if (_character == null) return;
        _donorParry = _character.m_staggerWhenBlocked;
        SetParry();
        // The victim's peer confirms a landed hit through this call.
        if (_view != null) _view.Register<ZDOID, int, Vector3>(ConfirmRpc, ConfirmImpact);
    }

    /// <summary>With moves on, a blocked Lurker staggers; otherwise it keeps the donor's setting.</summary>
    private void SetParry()
    {
        // Example: with moves off and a donor value of false, the flag goes back to false.
        if (_character != null) _character.m_staggerWhenBlocked = MovesOn || _donorParry;
    }

    /// <summary>Checked at every call, because a setting can change between phases. A false verdict leaves
    /// Valheim's normal behaviour in charge. Bosses and tamed creatures never qualify.</summary>
    private bool CanFight(ZDO zdo) => zdo != null && CreatureSession.Allowed && MW.CofferAttackRules.Eligible(MovesOn, zdo.GetBool("MW_CofferAwake"), _view.IsOwner(), !_character.IsDead() && _character.GetHealth() > 0f, _character.IsBoss(), _character.IsTamed());

    internal bool CanStartBite(Character target)
    {
        ZDO zdo = Zdo;
        // A bite may start only when the creature is eligible, the target is valid and Ready
        // clears both ReadyKey and BiteReady for the current time while no attack is running.
        return CanFight(zdo)
            && ZNet.instance != null
            && CofferAttackPhysics.Target(_character, target)
            && MW.CofferAttackRules.Ready(Now, zdo.GetLong(ReadyKey), zdo.GetLong(BiteReady), _character.InAttack());
    }

    /// <summary>
    /// Network time in milliseconds. It needs ZNet.instance, which is why callers check it first.
    /// </summary>
    private static long Now => MW.CofferMoveRules.ToMillis(ZNet.instance.GetTimeSeconds());

    /// <summary>
    /// Any move other than Lash or Bite, including Slam, Chomp and None, maps to the slam gate.
    /// </summary>
    private static string Cooldown(MW.CofferMoveRules.LidMove move) => move switch
    {
        MW.CofferMoveRules.LidMove.Lash => LashReady,
        MW.CofferMoveRules.LidMove.Bite => BiteReady,
        _ => SlamReady
    };

    /// <summary>
    /// Local state is set first and Publish runs last, so the SeqKey bump that OwnsMove compares
    /// comes after the aim and gates are written. Example: SeqKey 7 gives _combatSequence 8,
    /// Publish then writes 8, and OwnsMove matches.
    /// </summary>
    private void Commit(ZDO zdo, MW.CofferMoveRules.LidMove move, long now, Vector3 aim)
    {
        _combatEpoch = zdo.OwnerRevision;
        _combatSequence = zdo.GetInt(SeqKey) + 1;
        _committed = move;
        _candidate = ZDOID.None;
        _launched = _wallHit = false;
        _strikeSerial = zdo.GetInt(CombatSeq) + 1;
        zdo.Set(CombatSeq, _strikeSerial);
        zdo.Set(EpochKey, _combatEpoch);
        zdo.Set(AimKey, aim);
        zdo.Set(Cooldown(move), MW.CofferAttackRules.MoveGate(move, now));
        // Recovery is measured from the end of the windup, not from the start of the move.
        zdo.Set(ReadyKey, MW.CofferAttackRules.RecoveryGate(move, now + MW.CofferAttackRules.Milliseconds(MW.CofferAttackRules.Timing(move).windup)));
        Publish(zdo, move, now);
    }

    /// <summary>
    /// SameOwner compares the current owner revision and SeqKey with the values recorded at commit.
    /// </summary>
    private bool OwnsMove(ZDO zdo) => zdo != null && _committed != MW.CofferMoveRules.LidMove.None
        && MW.CofferAttackRules.SameOwner(zdo.OwnerRevision, _combatEpoch, zdo.GetInt(SeqKey), _combatSequence);

    /// <summary>
    /// Lets the native strike land only for the attack stored by OnAttackStarted, while the bite is
    /// neither cancelled nor already in contact, and inside the window HitCounts allows.
    /// </summary>
    internal bool ReachesBite(Attack attack)
    {
        ZDO zdo = Zdo;
        if (!CanFight(zdo) || ZNet.instance == null || !OwnsMove(zdo) || _committed != MW.CofferMoveRules.LidMove.Bite || attack != _bite) return false;
        if (!MW.CofferMoveRules.TriggerReachesStrike(attack != null, attack?.GetWeapon() != null, _character.IsStaggering(), _character.IsDead())) return false;
        if (zdo.GetInt(CancelKey) == _combatSequence || zdo.GetLong(HitKey) > 0L) return false;
        float age = MW.CofferMoveRules.Elapsed(ZNet.instance.GetTimeSeconds(), zdo.GetLong(StartKey));
        // -1 for the hit age means no contact has been made yet.
        if (!MW.CofferMoveRules.HitCounts(MW.CofferMoveRules.LidMove.Bite, age, -1f, MW.CofferMoveRules.OpenStart(zdo.GetFloat(LeadKey)))) return false;
        // Turns to the published aim, so the strike goes where every peer saw the move point.
        Face(zdo.GetVec3(AimKey, transform.forward));
        return true;
    }

    private void Face(Vector3 direction)
    {
        // The vertical part is dropped. A near-zero direction is ignored, because LookRotation
        // needs a nonzero vector.
        direction = CofferAttackPhysics.Flat(direction).normalized;
        if (direction.sqrMagnitude < 0.001f) return;
        _character.SetLookDir(direction);
        Quaternion pose = Quaternion.LookRotation(direction);
        // The rotation is written only when it differs noticeably, and it goes to both the root
        // and the body.
        if (Quaternion.Dot(transform.rotation, pose) < 0.9999f) transform.rotation = _character.m_body.rotation = pose;
    }

    /// <summary>
    /// The owner's per-tick driver. It returns true when it has taken over the AI this tick, and
    /// false to leave MonsterAI in charge. In order, it cancels an interrupted move, holds through
    /// recovery, keeps a bite alive, runs a lash or slam, and otherwise tries to start a slam or
    /// lash.
    /// </summary>
    internal bool TickCombat(MonsterAI monster)
    {
        ZDO zdo = Zdo;
        if (zdo == null || ZNet.instance == null || !_view.IsOwner()) return false;
        long now = Now;
        MW.CofferMoveRules.LidMove active = MW.CofferMoveRules.Decode(zdo.GetInt(KindKey));
        int sequence = zdo.GetInt(SeqKey);
        long start = zdo.GetLong(StartKey);
        // Age in seconds. It is negative while the start is still ahead, and very large when start
        // is 0.
        float age = (now - start) / 1000f;
        bool fights = CanFight(zdo);
        // A bite, lash or slam in its first 1.5 s, without contact and not yet cancelled, is
        // cancelled when fighting stops, ownership lapses or the body staggers. Writing CancelKey
        // makes every peer's Update treat the move as None.
        bool interrupted = start > 0L && zdo.GetLong(HitKey) == 0L && zdo.GetInt(CancelKey) != sequence && (active == MW.CofferMoveRules.LidMove.Bite || MW.CofferAttackRules.Special(active)) && age >= 0f && age < 1.5f && (!fights || !OwnsMove(zdo) || _character.IsStaggering());
        if (interrupted)
        {
            zdo.Set(CancelKey, sequence);
            return false;
        }
        if (!fights) return false;

        if (OwnsMove(zdo) && zdo.GetInt(CancelKey) != sequence)
        {
            long hit = zdo.GetLong(HitKey);
            if (hit > 0L)
            {
                // After contact, the creature stands still until the move's recovery time has
                // passed since the hit.
                if (now < hit + MW.CofferAttackRules.Milliseconds(MW.CofferAttackRules.Timing(_committed).gap))
                {
                    monster.StopMoving();
                    return true;
                }
            }
            else if (_committed == MW.CofferMoveRules.LidMove.Bite)
            {
                // Once the native strike has ended, cancel instead of holding the move open.
                if (age < 1.5f && (_character.InAttack() || age < 0.18f))
                {
                    // The bite is held while the native attack runs, up to 1.5 s, and always for
                    // the first 0.18 s so the attack can begin. Example: at age 0.1 with no attack
                    // it is held; at 0.3 with no attack it is cancelled.
                    monster.StopMoving();
                    Face(zdo.GetVec3(AimKey, transform.forward));
                    return true;
                }
                // Cancelling lets this same tick fall through and try a new slam or lash.
                zdo.Set(CancelKey, sequence);
            }
            else
            {
                // Lash and slam are steered tick by tick in TickSpecial.
                monster.StopMoving();
                TickSpecial(zdo, now, age);
                return true;
            }
        }

        // Only start a move from a free, grounded and steady state.
        if (!monster.IsAlerted() || _character.InAttack() || !_character.IsOnGround() || _character.IsStaggering() || (age < 0f && start > 0L) || now < zdo.GetLong(ReadyKey)) return false;
        // The target must be valid and in sight, and no more than 0.7 above or below.
        Character target = monster.GetTargetCreature();
        if (!CofferAttackPhysics.Target(_character, target) || !monster.CanSeeTarget(target)) return false;
        Vector3 delta = target.transform.position - transform.position;
        if (Mathf.Abs(delta.y) > MW.CofferAttackRules.VerticalOverlap) return false;
        Vector3 flat = CofferAttackPhysics.Flat(delta);
        // Gap is the distance to the target's edge. At 1.4 or less the native bite, whose AI range
        // RefreshBites sets to 1.4, handles it.
        float gap = flat.magnitude - target.GetRadius();
        if (gap <= MW.CofferMoveRules.BiteAiRange) return false;
        // A slam needs a gap over 1.85, a centre distance of at most about 4.05 and a plannable
        // landing just short of the target. Example: a target 3.5 away with radius 0.5 gives a gap
        // of 3.0, so a slam is tried; a lash is tried only up to a gap of 2.7.
        if (gap > 1.85f && flat.magnitude <= 4.0499997f && now >= zdo.GetLong(SlamReady) && CofferAttackPhysics.PlanLanding(_character, target.transform.position - flat.normalized * (_character.GetRadius() + target.GetRadius() + 0.1f), out Vector3 landing))
        {
            Face(landing - transform.position);
            Commit(zdo, MW.CofferMoveRules.LidMove.Slam, now, landing);
            return true;
        }
        // The lash covers gaps from 1.4 to 2.7, and also catches a slam that was not possible. Its
        // aim is a flat unit direction, while the slam's aim is a world point.
        if (gap <= MW.CofferAttackRules.LashReach && now >= zdo.GetLong(LashReady))
        {
            Face(flat);
            Commit(zdo, MW.CofferMoveRules.LidMove.Lash, now, flat.normalized);
            return true;
        }
        return false;
    }

    private void TickSpecial(ZDO zdo, long now, float age)
    {
        // For a lash, the aim is a direction; for a slam, it is the landing point.
        Vector3 aim = zdo.GetVec3(AimKey, Vector3.zero);
        if (_committed == MW.CofferMoveRules.LidMove.Lash)
        {
            Face(aim);
            // The first tick after the windup casts the lash. Contact then sets HitKey, so
            // TickCombat moves to recovery and the lash is not cast again.
            if (age < MW.CofferAttackRules.Timing(MW.CofferMoveRules.LidMove.Lash).windup) return;
            Vector3 mouth = transform.position + Vector3.up * 0.53f;
            Character victim = CofferAttackPhysics.Lash(_character, mouth, aim, out Vector3 point, out Collider collider);
            // Contact is recorded even on a miss, which ends the move the same way.
            Contact(zdo, now, point);
            if (victim != null) DamageSpecial(victim, point, collider, mouth);
            return;
        }

        if (!_launched)
        {
            // Before launch the slam cancels if the body leaves the ground, waits out 0.5 s, then
            // plans the landing again. A result more than about 0.17 from the stored aim cancels
            // the slam.
            Face(aim - transform.position);
            if (!_character.IsOnGround())
            {
                zdo.Set(CancelKey, _combatSequence);
                return;
            }
            if (age < MW.CofferAttackRules.SlamBrace) return;
            if (!CofferAttackPhysics.PlanLanding(_character, aim, out Vector3 verified) || (verified - aim).sqrMagnitude > 0.03f)
            {
                zdo.Set(CancelKey, _combatSequence);
                return;
            }
            _launched = true;
            // Horizontal speed covers the distance in 0.6 s, and an upward speed of g times 0.3
            // rises and falls back in that same 0.6 s. Example: 3 m at 9.81 gravity gives 5 m/s
            // flat and about 2.94 m/s up.
            Vector3 impulse = CofferAttackPhysics.Flat(aim - transform.position) / MW.CofferAttackRules.SlamFlight;
            _character.ForceJump(impulse + Vector3.up * (-Physics.gravity.y * MW.CofferAttackRules.SlamFlight * 0.5f), false);
            return;
        }

        // Time in the air since launch. A wall hit, or more than 0.9 s airborne, cancels the slam.
        float airborne = age - MW.CofferAttackRules.SlamBrace;
        if (_wallHit || airborne > 0.9f)
        {
            zdo.Set(CancelKey, _combatSequence);
            return;
        }
        if (!_character.IsOnGround()) return;

        Vector3 foot = transform.position;
        // A landing counts only after 0.41 s, within 0.6 across and 0.3 vertically of the aim, and
        // over found ground; anything else cancels.
        if (airborne < 0.41f || CofferAttackPhysics.Flat(foot - aim).sqrMagnitude > 0.36f || Mathf.Abs(foot.y - aim.y) > 0.3f || !CofferAttackPhysics.Ground(foot, out float landed))
        {
            zdo.Set(CancelKey, _combatSequence);
            return;
        }
        foot.y = landed;
        Contact(zdo, now, foot);
        // Each victim of the slam is damaged with the landing foot as origin.
        CofferAttackPhysics.Slam(_character, foot, (victim, point, collider) => DamageSpecial(victim, point, collider, foot));
    }

    private void OnCollisionEnter(Collision collision)
    {
        // Only a launched slam listens. Any solid contact whose normal is less than 0.5 upward
        // counts as a wall.
        if (!_launched || _committed != MW.CofferMoveRules.LidMove.Slam || !CofferAttackPhysics.SolidLayer(collision.gameObject.layer)) return;
        for (int index = 0; index < collision.contactCount; index++)
        {
            if (collision.GetContact(index).normal.y < 0.5f)
            {
                _wallHit = true;
                return;
            }
        }
    }

    private void Contact(ZDO zdo, long now, Vector3 point)
    {
        // Contact never pulls ReadyKey earlier. HitKey switches TickCombat into recovery and
        // starts the contact cues on every peer.
        zdo.Set(ContactKey, point);
        zdo.Set(ReadyKey, Math.Max(zdo.GetLong(ReadyKey), MW.CofferAttackRules.RecoveryGate(_committed, now)));
        zdo.Set(HitKey, now);
    }

    private void DamageSpecial(Character victim, Vector3 at, Collider collider, Vector3 origin)
    {
        ZDO zdo = Zdo;
        // Ownership and eligibility are checked again, because the slam callback and the lash run
        // after earlier checks.
        if (!OwnsMove(zdo) || !CanFight(zdo)) return;
        float amount = Amount(_committed, zdo);
        Vector3 flat = CofferAttackPhysics.Flat(victim.transform.position - origin);
        Vector3 direction = flat.normalized;
        // The hit can be blocked and dodged. A lash deals slash damage and a slam deals blunt
        // damage. When the victim stands on the origin, the direction falls back to forward.
        HitData hit = new()
        {
            m_point = at,
            m_dir = direction.sqrMagnitude > 0f ? direction : transform.forward,
            m_hitCollider = collider,
            m_dodgeable = true,
            m_blockable = true,
            m_hitType = HitData.HitType.EnemyHit,
            m_variant = MW.CofferAttackRules.Tag(_committed),
            m_itemLevel = (short)_strikeSerial,
            m_damage = _committed == MW.CofferMoveRules.LidMove.Lash ? new HitData.DamageTypes { m_slash = amount } : new HitData.DamageTypes { m_blunt = amount }
        };
        // Only a lash records a candidate, because ConfirmImpact turns slams away.
        if (_committed == MW.CofferMoveRules.LidMove.Lash) _candidate = victim.GetZDOID();
        hit.SetAttacker(_character);
        victim.Damage(hit);
    }

    /// <summary>
    /// Runs on every rendering peer. It shows the slam ring while the landing is pending, plays
    /// cues keyed by sequence and adjusts the pose for a lash or slam. It returns the tongue's
    /// stretch and coil for a lash, and zeros for anything else.
    /// </summary>
    private (float stretch, float coil) PresentCombat(ZDO zdo, MW.CofferMoveRules.LidMove move, float age, float hit, ref MW.CofferMotionRules.Pose pose)
    {
        int sequence = zdo.GetInt(SeqKey);
        bool present = zdo.GetInt(CancelKey) != sequence && (move == MW.CofferMoveRules.LidMove.Bite || MW.CofferAttackRules.Special(move)) && age >= 0f;
        bool pending = present && move == MW.CofferMoveRules.LidMove.Slam && hit < 0f && age < 1.3f;
        if (pending && _ringSequence != sequence) ShowLanding(zdo.GetVec3(AimKey, transform.position), sequence);
        if (!pending && _slamRing != null && _slamRing.enabled) _slamRing.enabled = false;
        if (!present) return default;
        // Each cue plays once per move, and only while it is recent.
        Vector3 mouth = transform.position + transform.forward * 0.39f + Vector3.up * 0.53f;
        // Each cue is tied to a sequence, so a late frame does not replay an old move's cue.
        if (sequence != _heardWindup && CofferAttackMotion.Recent(age, 0.24f))
        {
            _heardWindup = sequence;
            CofferAttackFx.Windup(move, mouth);
        }
        float sinceHit = age - hit;
        Vector3 spot = zdo.GetVec3(ContactKey, mouth);
        if (hit >= 0f && sequence != _heardContact && CofferAttackMotion.Recent(sinceHit, 0.26f))
        {
            _heardContact = sequence;
            CofferAttackFx.Contact(move, move == MW.CofferMoveRules.LidMove.Slam ? spot : mouth, transform.forward, sequence);
        }
        // ResultKey is the victim's confirmation, which may arrive a few ticks after the contact.
        bool confirmed = zdo.GetInt(ResultKey) == sequence && zdo.GetZDOID(VictimKey) != ZDOID.None;
        // The flesh cue needs a confirmation for this same sequence and a contact within the last
        // 0.42 s.
        if (confirmed && hit >= 0f && sequence != _sawFlesh && CofferAttackMotion.Recent(sinceHit, 0.42f))
        {
            _sawFlesh = sequence;
            CofferAttackFx.Flesh(move, zdo.GetVec3(FleshKey, spot), transform.forward, sequence);
        }
        if (!MW.CofferAttackRules.Special(move)) return default;
        pose = CofferAttackMotion.Pose(pose, move, age, hit);
        if (move != MW.CofferMoveRules.LidMove.Lash) return default;
        // The tongue extends with the lash; after contact it recoils.
        float extend = CofferAttackMotion.LashExtension(hit >= 0f ? sinceHit : age - MW.CofferAttackRules.Timing(move).windup, confirmed);
        // Example: a contact 1.655 away in local units gives (1.655 - 0.61) / 2.09 = 0.5 of the
        // extension; at 0.61 or less the tongue stays in.
        if (hit >= 0f)
        {
            // It reaches to the contact point rather than the full reach, so it never passes through a struck victim.
            float gap = CofferAttackPhysics.Flat(spot - transform.position).magnitude / Mathf.Max(0.01f, transform.lossyScale.z);
            // Dividing by the z scale turns the world distance into the creature's local units.
            extend *= Mathf.Clamp01((gap - 0.61f) / 2.0900002f);
        }
        return (extend, CofferAttackMotion.LashCoil(age));
    }

    /// <summary>Marks the slam's landing area on the ground while the leap is pending.</summary>
    private void ShowLanding(Vector3 target, int sequence)
    {
        // The sequence is recorded even when the ring is skipped, so a target 4 m or more away is
        // not tried again for this move.
        _ringSequence = sequence;
        if ((target - transform.position).sqrMagnitude >= 16f) return;
        if (_slamRing == null) _slamRing = CofferAttackFx.Ring(_visual);
        if (_slamRing == null) return;
        // Places a ring of radius 1.7 around the target; each point is snapped to the ground where
        // found and raised 0.035.
        for (int index = 0; index < _slamRing.positionCount; index++)
        {
            float angle = index * (Mathf.PI * 2f / _slamRing.positionCount);
            Vector3 point = target + new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle)) * MW.CofferAttackRules.SlamRadius;
            if (CofferAttackPhysics.Ground(point, out float height)) point.y = height;
            _slamRing.SetPosition(index, point + Vector3.up * 0.035f);
        }
        _slamRing.enabled = true;
    }

    /// <summary>Damage by move and spawn dungeon, scaled by star level and the registered bite's creature ratio.</summary>
    private float Amount(MW.CofferMoveRules.LidMove move, ZDO zdo)
    {
        // Uses the creature ratio of the bite shape that owns the current weapon, or 1 when none
        // matches. Example: damage 20 at star factor 1.5 with ratio 0.5 gives 15.
        ItemDrop.ItemData.SharedData shared = (_character as Humanoid)?.GetCurrentWeapon()?.m_shared;
        float ratio = 1f;
        foreach (BiteShape shape in Bites) if (ReferenceEquals(shape.Shared, shared)) { ratio = shape.CreatureRatio; break; }
        return CofferAttackRules.Damage(move, Dungeon(zdo)) * CofferAttackRules.StarFactor(_character.GetLevel()) * ratio;
    }

    internal bool PrepareBite(Character victim, HitData hit)
    {
        ZDO zdo = Zdo;
        // Runs on the owner before the native hit lands. It refuses a victim more than 0.7 above
        // or below.
        if (!CanFight(zdo) || !OwnsMove(zdo) || !CofferAttackPhysics.Target(_character, victim) || Mathf.Abs(victim.transform.position.y - transform.position.y) > MW.CofferAttackRules.VerticalOverlap) return false;
        // The donor's damage is replaced by blunt damage for the bite.
        hit.m_damage = new HitData.DamageTypes { m_blunt = Amount(MW.CofferMoveRules.LidMove.Bite, zdo) };
        // The strike serial lets the victim's confirmation be matched to this strike.
        hit.m_itemLevel = (short)_strikeSerial;
        _candidate = victim.GetZDOID();
        return true;
    }

    internal bool AcceptNativeHit(long sender, short sequence)
    {
        ZDO zdo = Zdo;
        // Checked where the hit arrives, which may not be the owner, so there are no owner or
        // health tests. The sender must be the ZDO's owner, and the serial is checked against
        // CombatSeq.
        return zdo != null
            && CreatureSession.Allowed
            && MovesOn
            && zdo.GetBool("MW_CofferAwake")
            && !_character.IsBoss()
            && !_character.IsTamed()
            && MW.CofferAttackRules.AcceptSender(sender, zdo.GetOwner(), sequence, zdo.GetInt(CombatSeq));
    }

    /// <summary>
    /// Sent through this Lurker's view, where ConfirmImpact is registered.
    /// </summary>
    internal void ConfirmFromVictim(Character victim, short sequence, Vector3 point) => _view.InvokeRPC(ConfirmRpc, victim.GetZDOID(), (int)sequence, point);

    private void ConfirmImpact(long sender, ZDOID victim, int sequence, Vector3 point)
    {
        ZDO zdo = Zdo;
        // Turns away slams, other victims, other serials, sequences already confirmed, and
        // anything more than 1.8 s after the move started.
        if (ZNet.instance == null || !OwnsMove(zdo) || !CanFight(zdo) || _committed == MW.CofferMoveRules.LidMove.Slam || victim == ZDOID.None || victim != _candidate || sequence != (short)_strikeSerial || zdo.GetInt(ResultKey) == _combatSequence || Now - zdo.GetLong(StartKey) > 1800L) return;
        ZDO attacked = ZDOMan.instance?.GetZDO(victim);
        // The sender must own the victim, and the point must lie within 3 of the victim.
        if (attacked == null || attacked.GetOwner() != sender || (point - attacked.GetPosition()).sqrMagnitude > 9f) return;
        zdo.Set(VictimKey, victim);
        zdo.Set(FleshKey, point);
        // ResultKey is written last, so a peer that sees it also sees the victim and the point.
        zdo.Set(ResultKey, _combatSequence);
    }

    /// <summary>The Lurker moves setting, on by default.</summary>
    internal static bool MovesOn => _moves != null && _moves.Value;

    internal static void Init(CyriBex.Core.SettingsPage page)
    {
        // A synced toggle that is on by default; each change re-applies or restores the bite
        // shapes.
        _moves = page.Toggle("lurker_moves", "Lurker moves", true, SettingPolicy.Synced, true);
        _moves.Changed += RefreshBites;
        // The teardown entry unsubscribes and clears all static state, including the shared lead
        // and the bite list.
        Ledger.Add("coffer lid state", () => { if (_moves != null) _moves.Changed -= RefreshBites; _moves = null; _lead = 0f; Bodies.Clear(); Bites.Clear(); CofferMouth.Clear(); CofferAttackFx.Clear(); });
        RefreshBites();
    }

    /// <summary>Registers a creature's weapon as the bite and keeps its own values so they can be restored.</summary>
    internal static void ConfigureBite(ItemDrop.ItemData.SharedData shared, float creatureRatio)
    {
        // Takes a snapshot of the donor values before RefreshBites changes them. The name change
        // is not restored.
        Attack attack = shared.m_attack;
        shared.m_name = "Coffer Bite";
        Bites.Add(new BiteShape
        {
            Shared = shared,
            OriginalType = attack.m_attackType,
            BiteType = Attack.AttackType.Horizontal,
            OriginalAngle = attack.m_attackAngle,
            OriginalRange = attack.m_attackRange,
            OriginalWidth = attack.m_attackRayWidth,
            OriginalHeight = attack.m_attackHeight,
            OriginalAiRange = shared.m_aiAttackRange,
            OriginalAiAngle = shared.m_aiAttackMaxAngle,
            OriginalAiInterval = shared.m_aiAttackInterval,
            OriginalWalls = attack.m_hitThroughWalls,
            OriginalTerrain = attack.m_hitTerrain,
            OriginalMulti = attack.m_multiHit,
            OriginalBlock = shared.m_blockable,
            OriginalDodge = shared.m_dodgeable,
            OriginalPitch = attack.m_maxYAngle,
            OriginalVariant = shared.m_hitVariant,
            CreatureRatio = creatureRatio,
            OriginalContact = shared.m_hitEffect,
            OriginalAttackContact = attack.m_hitEffect,
            OriginalDamages = shared.m_damages,
            OriginalTriggers = shared.m_triggerEffect,
            BiteTriggers = new EffectList { m_effectPrefabs = Array.FindAll(shared.m_triggerEffect.m_effectPrefabs, effect => effect.m_prefab == null || MW.CofferMoveRules.KeepBiteEffect(effect.m_prefab.name)) },
            BiteDamages = new HitData.DamageTypes { m_blunt = MW.CofferMoveRules.BiteDamage * creatureRatio }
        });
        RefreshBites();
    }

    /// <summary>An empty hit effect list for the bite; its contact cues are played by the lid.</summary>
    private static readonly EffectList NoBiteEffects = new();
    /// <summary>
    /// Filled in Awake and emptied in OnDestroy; RefreshBites walks it to re-apply parry.
    /// </summary>
    internal static readonly Dictionary<Character, CofferLid> Bodies = new();
    private static readonly List<BiteShape> Bites = new();
    /// <summary>
    /// The donor's values for one shared weapon, plus the values the bite uses in their place.
    /// </summary>
    private sealed class BiteShape
    {
        internal Attack.AttackType OriginalType, BiteType;
        internal ItemDrop.ItemData.SharedData Shared;
        internal float OriginalAngle, OriginalRange, OriginalWidth, OriginalHeight, OriginalAiRange, OriginalAiAngle, OriginalAiInterval;
        internal bool OriginalWalls, OriginalTerrain, OriginalMulti, OriginalBlock, OriginalDodge;
        internal float OriginalPitch, CreatureRatio;
        internal short OriginalVariant;
        internal EffectList OriginalContact, OriginalAttackContact;
        internal HitData.DamageTypes OriginalDamages, BiteDamages;
        internal EffectList OriginalTriggers, BiteTriggers;
    }

    /// <summary>Applies the bite shape to every registered attack while moves are on, and restores the donor's values when off, since the item data is shared.</summary>
    private static void RefreshBites()
    {
        // Read once, so every shape gets the same state in one pass.
        bool on = MovesOn;
        foreach (BiteShape shape in Bites)
        {
            Attack attack = shape.Shared.m_attack;
            if (on)
            {
                attack.m_attackType = shape.BiteType;
                // A fixed bite: a 70 degree arc, range 1.6, height 0.5 and no ray width, striking
                // one target, not through walls and not the terrain.
                attack.m_attackAngle = MW.CofferMoveRules.BiteAngle; attack.m_attackRange = MW.CofferMoveRules.BiteRange; attack.m_attackHeight = MW.CofferMoveRules.BiteHitHeight; attack.m_attackRayWidth = 0f;
                attack.m_hitThroughWalls = false; attack.m_hitTerrain = false; attack.m_multiHit = false; attack.m_maxYAngle = 0f;
                shape.Shared.m_blockable = true; shape.Shared.m_dodgeable = true;
                shape.Shared.m_hitVariant = CofferAttackRules.Tag(MW.CofferMoveRules.LidMove.Bite);
                // The lid plays the bite's contact cues, so the donor's hit effects are silenced.
                shape.Shared.m_hitEffect = attack.m_hitEffect = NoBiteEffects;
                // The AI range of 1.4 matches the gap below which TickCombat leaves the bite to
                // the AI.
                shape.Shared.m_aiAttackRange = MW.CofferMoveRules.BiteAiRange; shape.Shared.m_aiAttackMaxAngle = MW.CofferMoveRules.BiteAiMaxAngle; shape.Shared.m_aiAttackInterval = MW.CofferMoveRules.BiteAiInterval;
                shape.Shared.m_damages = shape.BiteDamages;
                // Only the trigger effects the bite keeps.
                shape.Shared.m_triggerEffect = shape.BiteTriggers;
            }
            else
            {
                attack.m_attackType = shape.OriginalType;
                attack.m_attackAngle = shape.OriginalAngle; attack.m_attackRange = shape.OriginalRange; attack.m_attackHeight = shape.OriginalHeight; attack.m_attackRayWidth = shape.OriginalWidth;
                attack.m_hitThroughWalls = shape.OriginalWalls; attack.m_hitTerrain = shape.OriginalTerrain; attack.m_multiHit = shape.OriginalMulti; attack.m_maxYAngle = shape.OriginalPitch;
                shape.Shared.m_blockable = shape.OriginalBlock; shape.Shared.m_dodgeable = shape.OriginalDodge; shape.Shared.m_hitVariant = shape.OriginalVariant;
                shape.Shared.m_hitEffect = shape.OriginalContact; attack.m_hitEffect = shape.OriginalAttackContact;
                shape.Shared.m_aiAttackRange = shape.OriginalAiRange; shape.Shared.m_aiAttackMaxAngle = shape.OriginalAiAngle; shape.Shared.m_aiAttackInterval = shape.OriginalAiInterval;
                shape.Shared.m_damages = shape.OriginalDamages;
                shape.Shared.m_triggerEffect = shape.OriginalTriggers;
            }
        }
        // The parry rule depends on MovesOn, so every live Lurker updates it.
        foreach (CofferLid body in Bodies.Values) if (body != null) body.SetParry();
    }

    /// <summary>Puts the lid under a hinge at its shut edge and adds this component to the clone.</summary>
    internal static void Attach(GameObject clone, Transform lid)
    {
        // Without a meshed lid nothing is attached, not even the component.
        MeshFilter filter = lid == null ? null : lid.GetComponent<MeshFilter>();
        if (filter == null || filter.sharedMesh == null) return;
        Bounds bounds = FrameBounds(clone.transform, lid);
        CofferMoveRules.HingePoint(bounds.center.x, bounds.center.y, bounds.center.z, bounds.extents.x, bounds.extents.y, bounds.extents.z, out float x, out float y, out float z);
        GameObject hinge = new("MW_LidHinge");
        // The hinge must exist before AddComponent, because Awake looks it up by name.
        hinge.transform.SetParent(clone.transform, false);
        hinge.transform.localPosition = new Vector3(x, y, z);
        // The lid is re-parented in place, keeping its world position, so the hinge can swing it
        // about the shut edge.
        lid.SetParent(hinge.transform, true);
        clone.AddComponent<CofferLid>();
    }

    /// <summary>Builds the visual root and the mouth once, on peers that render.</summary>
    internal void EnsureMouth()
    {
        // A peer that does not render never builds anything.
        if (_mouthTried || _hinge == null || ZNetScene.instance == null) return;
        if (!_renders) return;
        _mouthTried = true;
        // MatchBody runs first, so the mouth fit is set before Build reads it.
        MatchBody();
        Transform body = transform.Find(PartName(NewCreatureRules.CofferMeshPaths[0]));
        if (!HasLook(body)) return;
        _bodyRenderer = body.GetComponent<MeshRenderer>();
        _bodyBounds = FrameBounds(body);
        // Body and hinge move under one visual root, so the pose tilts and scales them together.
        _visual = new GameObject("MW_CofferVisual") { layer = gameObject.layer }.transform;
        _visual.SetParent(transform, false);
        // With the body and hinge under one root, the pose tilts and scales them together.
        body.SetParent(_visual, false);
        _hinge.SetParent(_visual, false);
        _mouthParts = CofferMouth.Build(_visual, _hinge, _mouthScale, _mouthLower, _mouthUpper);
    }

    /// <summary>Dresses the body and lid as the chest this Lurker came from, carried through local space,
    /// and fits the mouth to them; without a known chest the mouth is fitted to the bundled body.</summary>
    private void MatchBody()
    {
        ZDO zdo = Zdo;
        // A value of 0 means no chest is known, which leads to the bundled body and the wood fit.
        int chest = zdo == null ? 0 : zdo.GetInt("MW_CofferBody");
        GameObject source = chest == 0 ? null : ZNetScene.instance.GetPrefab(chest);
        Transform part = transform.Find(PartName(NewCreatureRules.CofferMeshPaths[0]));
        Transform top = _hinge.Find(PartName("New/woodchesttop_closed"));
        if (!HasLook(part) || !HasLook(top)) return;
        // The wood chest keeps the bundled look.
        if (source != null && source.name != "piece_chest_wood" && CreatureDefs.CofferChestParts(source, out Transform donorBase, out Transform donorTop))
        {
            Wear(part, donorBase, source.transform);
            // The hinge rotation is reset and the lid is moved under the root, so Wear writes
            // values in the same frame as the donor's.
            _hinge.localRotation = Quaternion.identity;
            _applied = 0f;
            top.SetParent(transform, false);
            Wear(top, donorTop, source.transform);
            // Re-seat the hinge on the dressed lid.
            Bounds slab = FrameBounds(top);
            // The hinge is placed at the dressed lid's shut edge, and the lid is re-parented in
            // place under it.
            CofferMoveRules.HingePoint(slab.center.x, slab.center.y, slab.center.z, slab.extents.x, slab.extents.y, slab.extents.z, out float hingeX, out float hingeY, out float hingeZ);
            _hinge.localPosition = new Vector3(hingeX, hingeY, hingeZ);
            top.SetParent(_hinge, true);
            // Crypt chests keep the default mouth; any other chest gets a fitted one.
            if (!CofferChestRules.IsCryptChest(source.name)) FitFallbackMouth(part, top, false);
            return;
        }
        FitFallbackMouth(part, top, true);
    }

    /// <summary>Sizes and places the mouth against the body's footprint, the hinge height and the lid's top.</summary>
    private void FitFallbackMouth(Transform body, Transform lid, bool wood)
    {
        // The footprint comes from the body's bounds in root space; the lid's top and the hinge
        // height fix the vertical placement.
        Bounds footprint = FrameBounds(body);
        CofferMouthRules.MouthFit fit = CofferMouthRules.Fit(CofferMouthRules.StoneFrame, new CofferMouthRules.Box(footprint.center.x, footprint.center.z, footprint.extents.x, footprint.extents.z, footprint.max.y, _hinge.localPosition.y), FrameBounds(lid).max.y, CofferMouthRules.UpperFangBase, wood);
        _mouthScale = new Vector3(fit.ScaleX, 1f, fit.ScaleZ);
        _mouthLower = new Vector3(fit.OffsetX, fit.LowerY, fit.OffsetZ);
        _mouthUpper = new Vector3(fit.OffsetX, fit.UpperY, fit.OffsetZ);
    }

    /// <summary>
    /// A path with no slash is returned whole, since -1 + 1 is 0.
    /// </summary>
    private static string PartName(string path) => path.Substring(path.LastIndexOf('/') + 1);

    internal static bool HasLook(Transform part)
    {
        MeshFilter filter = part == null ? null : part.GetComponent<MeshFilter>();
        return filter != null && filter.sharedMesh != null && part.GetComponent<MeshRenderer>() != null;
    }

    private static void Wear(Transform part, Transform source, Transform root)
    {
        // Copies the donor part's pose relative to its own prefab root into the part's local pose.
        // The scale is divided axis by axis.
        part.localPosition = root.InverseTransformPoint(source.position);
        part.localRotation = Quaternion.Inverse(root.rotation) * source.rotation;
        part.localScale = new(source.lossyScale.x / root.lossyScale.x, source.lossyScale.y / root.lossyScale.y, source.lossyScale.z / root.lossyScale.z);
        part.GetComponent<MeshFilter>().sharedMesh = source.GetComponent<MeshFilter>().sharedMesh;
        part.GetComponent<MeshRenderer>().sharedMaterials = source.GetComponent<MeshRenderer>().sharedMaterials;
    }

    /// <summary>The mesh bounds carried through to the root's space, each corner tested rather than the transformed
    /// centre and extents, because a rotated part swaps them.</summary>
    private Bounds FrameBounds(Transform part) => FrameBounds(transform, part);

    /// <summary>
    /// The corner bits pick a sign per axis. Example: corner 5 sets bits 1 and 4, giving +x, -y and
    /// +z.
    /// </summary>
    internal static Bounds FrameBounds(Transform frame, Transform part)
    {
        Bounds mesh = part.GetComponent<MeshFilter>().sharedMesh.bounds;
        Vector3 min = new(float.MaxValue, float.MaxValue, float.MaxValue), max = new(float.MinValue, float.MinValue, float.MinValue);
        for (int corner = 0; corner < 8; corner++)
        {
            Vector3 point = mesh.center + Vector3.Scale(mesh.extents, new((corner & 1) == 0 ? -1f : 1f, (corner & 2) == 0 ? -1f : 1f, (corner & 4) == 0 ? -1f : 1f));
            Vector3 inFrame = frame.InverseTransformPoint(part.TransformPoint(point));
            min = Vector3.Min(min, inFrame);
            max = Vector3.Max(max, inFrame);
        }
        Bounds result = default;
        result.SetMinMax(min, max);
        return result;
    }

    private void Awake()
    {
        // Runs on AddComponent, after Attach has made the hinge.
        _view = GetComponent<ZNetView>();
        _character = GetComponent<Character>();
        _ai = GetComponent<MonsterAI>();
        _hinge = transform.Find("MW_LidHinge");
        // A dedicated server builds nothing and simulates the same Lurker.
        _renders = CreatureBuildRules.BuildsVisuals(SystemInfo.graphicsDeviceType == GraphicsDeviceType.Null);
        if (_character != null) Bodies[_character] = this;
        BindCombat();
        ZDO saved = Zdo;
        // The mouth is built now only when a chest body is recorded; otherwise Update builds it.
        if (saved != null && saved.GetInt("MW_CofferBody") != 0) EnsureMouth();
    }

    private void OnDestroy()
    {
        if (_character != null) Bodies.Remove(_character);
    }

    /// <returns>null when the ZNetView is not valid yet, so callers can retry</returns>
    private ZDO Zdo => _view != null && _view.IsValid() ? _view.GetZDO() : null;

    /// <summary>The owner marks the moment of the sighting in network time, so every peer times the wake from it.</summary>
    internal static void Reveal(ZDO zdo)
    {
        // The reveal stamp needs network time, while the awake flag is set even without it.
        if (ZNet.instance != null) zdo.Set("MW_CofferReveal", MW.CofferMoveRules.ToMillis(ZNet.instance.GetTimeSeconds()));
        zdo.Set("MW_CofferAwake", true);
    }

    private bool Visible()
    {
        Player listener = Player.m_localPlayer;
        // Only counts while the body renderer is on screen and the local player is within 36.
        return listener != null && _bodyRenderer != null && _bodyRenderer.isVisible && (listener.transform.position - transform.position).sqrMagnitude <= CofferMotionRules.ViewRange * CofferMotionRules.ViewRange;
    }

    private void Update()
    {
        // Stops on peers that do not render, without a hinge, or once the remains are shown.
        if (!_renders || _hinge == null || _deathShown) return;
        ZDO zdo = Zdo;
        if (zdo == null) return;
        EnsureMouth();
        if (!zdo.GetBool("MW_CofferAwake") || !Visible() || ZNet.instance == null)
        {
            // Reset the view state while asleep or out of sight.
            _lastHealth = 0f;
            _flinch = -1f;
            _observedHop = 0L;
            if (_slamRing != null) _slamRing.enabled = false;
            _ringSequence = 0;
            return;
        }
        float health = _character.GetHealth();
        // Death switches to the remains instead of the pose.
        if (health <= 0f || _character.IsDead())
        {
            ShowDeath(false, health);
            return;
        }
        double now = ZNet.instance.GetTimeSeconds();
        // The flinch time is recorded when StartsFlinch sees the change from the last health.
        if (CofferMotionRules.StartsFlinch(_lastHealth, health)) _flinch = Time.time;
        _lastHealth = health;
        long start = zdo.GetLong(StartKey);
        MW.CofferMoveRules.LidMove active = MovesOn ? MW.CofferMoveRules.Decode(zdo.GetInt(KindKey)) : MW.CofferMoveRules.LidMove.None;
        float age = MW.CofferMoveRules.Elapsed(now, start);
        float hit = MW.CofferMoveRules.HitElapsed(start, zdo.GetLong(HitKey));
        float lead = MW.CofferMoveRules.OpenStart(zdo.GetFloat(LeadKey));
        // A cancelled move is treated as None for the lid and the pose.
        if (zdo.GetInt(CancelKey) == zdo.GetInt(SeqKey)) active = MW.CofferMoveRules.LidMove.None;
        float openness = _timeline.Angle(zdo.GetInt(SeqKey), active, age, hit, lead);
        // The hop comes from a chomp's start, otherwise from a hop stamp recorded by OnHop while
        // another move kept the lid.
        long hopFrom = active == MW.CofferMoveRules.LidMove.Chomp ? start : (MovesOn ? zdo.GetLong("MW_CofferProtectedHop") : 0L);
        float sinceHop = MW.CofferMoveRules.Elapsed(now, hopFrom);
        float landing = ObserveLanding(hopFrom, sinceHop);
        // The seed from the ZDO id gives each creature its own, repeatable variation. The flag is
        // owner-only: between 0.82 and 0.90 s after a hop, with a target and on the ground.
        MW.CofferMotionRules.Pose motion = MW.CofferMotionRules.Sample(true, now, zdo.m_uid.GetHashCode(), MW.CofferMoveRules.Elapsed(now, zdo.GetLong("MW_CofferReveal")), sinceHop, landing, sinceHop >= 0.82f && sinceHop < 0.90f && _view.IsOwner() && _ai != null && _ai.GetTargetCreature() != null && _character.IsOnGround(), _flinch < 0f ? -1f : Time.time - _flinch, _character.IsStaggering(), active, age, hit, lead, openness);
        var (stretch, coil) = PresentCombat(zdo, active, age, hit, ref motion);
        ApplyPose(motion, stretch, coil);
    }

    /// <summary>The remains are drawn locally; every peer decides from the same world state.</summary>
    internal void ShowDeath(bool nativeDeath, float health = 0f)
    {
        // _deathShown is set before drawing, so a failure is not retried every frame.
        if (!CofferDeathRules.Show(_renders, Visible(), Zdo?.GetBool("MW_CofferAwake") ?? false, _deathShown, nativeDeath, _view.IsOwner(), health)) return;
        _deathShown = true;
        try
        {
            // This is only the dead pose. Sink and despawn stay with Character.
            if (CofferRemains.Spawn(transform, _bodyRenderer, _hinge, _mouthParts)) _visual.gameObject.SetActive(false);
        }
        catch (Exception failure)
        {
            // A failure to draw the remains must not escape into the caller.
            CyriBex.Core.MwLog.WarnOnce("creatures.coffer.death", $"Coffer Lurker remains could not be drawn: {failure.Message}");
        }
    }

    /// <summary>Measures the time since the body landed from a hop, from its sampled height.</summary>
    private float ObserveLanding(long start, float age)
    {
        // No landing is reported outside 0 to 1.1 s after the hop.
        if (age < 0f || age > 1.1f) return -1f;
        float height = transform.position.y;
        if (start != _observedHop)
        {
            _observedHop = start;
            _hopFloor = _lastHeight = height;
            _landed = -1f;
        }
        // The first sample that MarksLanding accepts sets the landing age, and later samples keep
        // it.
        if (_landed < 0f && CofferMotionRules.MarksLanding(age, _view.IsOwner(), _character.IsOnGround(), height - _hopFloor, height - _lastHeight)) _landed = age;
        _lastHeight = height;
        return _landed < 0f ? -1f : age - _landed;
    }

    /// <summary>Tilts and scales the body about its feet, swings the lid and poses the mouth.</summary>
    private void ApplyPose(MW.CofferMotionRules.Pose pose, float lash, float coil)
    {
        // Example: a stretch of 0.8 gives a girth of 1 + 0.2 * 0.62 = 1.124.
        Quaternion tilt = Quaternion.Euler(pose.Pitch, 0f, pose.Roll);
        // Wider as it squashes, thinner as it stretches.
        float girth = 1f + (1f - pose.Stretch) * 0.62f;
        Vector3 scale = new(girth, pose.Stretch, girth);
        float rightY = (tilt * Vector3.right).y;
        float forwardY = (tilt * Vector3.forward).y;
        // Lift the root so the lowest tilted corner of the body stays on the ground.
        Vector3 bottom = new(_bodyBounds.center.x, _bodyBounds.min.y, _bodyBounds.center.z);
        // Gap is the lowest point of the tilted, scaled box below the root. The root is raised by
        // the difference so the body does not sink.
        Vector3 displaced = tilt * Vector3.Scale(bottom, scale);
        float gap = displaced.y - girth * (Mathf.Abs(rightY) * _bodyBounds.extents.x + Mathf.Abs(forwardY) * _bodyBounds.extents.z);
        // Lean moves the body forward or back.
        _visual.localPosition = new(0f, Mathf.Max(0f, _bodyBounds.min.y - gap), pose.Lean);
        _visual.localRotation = tilt;
        _visual.localScale = scale;
        if (!Mathf.Approximately(pose.Lid, _applied))
        {
            _applied = pose.Lid;
            // A negative X rotation swings the lid open by the pose angle.
            _hinge.localRotation = Quaternion.Euler(-pose.Lid, 0f, 0f);
        }
        // The mouth shows once the lid is open.
        ShowMouth(pose.Lid >= 2f);
        if (_mouthOn)
        {
            // Openness comes from the lid's angle.
            CofferMouth.Pose(_mouthParts, CofferMouthRules.OpenAmount(pose.Lid), pose.Curl, pose.Sway, pose.Flick, pose.Trail, lash, coil);
        }
    }

    /// <summary>Only on a change, so the renderers are not rewritten every frame.</summary>
    private void ShowMouth(bool awake)
    {
        // The first call always applies, because _mouthSet is false.
        if (_mouthParts == null || (_mouthSet && _mouthOn == awake)) return;
        _mouthSet = true;
        _mouthOn = awake;
        for (int index = 0; index < _mouthParts.Length; index++)
            if (_mouthParts[index] != null) _mouthParts[index].enabled = awake;
    }

    /// <summary>The owner starts a chomp on each hop, or only records the hop when the move in progress keeps the lid.</summary>
    internal void OnHop()
    {
        ZDO zdo = Zdo;
        // Only the owner, with moves on, publishes hops.
        if (zdo == null || !_view.IsOwner() || ZNet.instance == null || !MovesOn) return;
        double now = ZNet.instance.GetTimeSeconds();
        long stamp = MW.CofferMoveRules.ToMillis(now);
        // When ChompYields says the current move keeps the lid, only the hop time is recorded, for
        // the pose.
        if (MW.CofferMoveRules.ChompYields(MW.CofferMoveRules.Decode(zdo.GetInt(KindKey)), MW.CofferMoveRules.Elapsed(now, zdo.GetLong(StartKey))))
        {
            zdo.Set("MW_CofferProtectedHop", stamp);
            return;
        }
        Publish(zdo, MW.CofferMoveRules.LidMove.Chomp, stamp);
    }

    internal void OnAttackStarted(Attack attack)
    {
        ZDO zdo = Zdo;
        if (zdo == null || !_view.IsOwner() || ZNet.instance == null || !CanFight(zdo)) return;
        // The attack is stored so that ReachesBite can tell this bite apart from other attacks.
        _bite = attack;
        Commit(zdo, MW.CofferMoveRules.LidMove.Bite, Now, transform.forward);
    }

    internal void OnAttackHit()
    {
        ZDO zdo = Zdo;
        // Only counts when HitCounts accepts the current move's age.
        if (zdo == null || !_view.IsOwner() || ZNet.instance == null || !MovesOn) return;
        long start = zdo.GetLong(StartKey);
        double now = ZNet.instance.GetTimeSeconds();
        float age = MW.CofferMoveRules.Elapsed(now, start);
        if (!MW.CofferMoveRules.HitCounts(MW.CofferMoveRules.Decode(zdo.GetInt(KindKey)), age, MW.CofferMoveRules.HitElapsed(start, zdo.GetLong(HitKey)), MW.CofferMoveRules.OpenStart(zdo.GetFloat(LeadKey)))) return;
        // The contact time is never earlier than the move's start.
        Contact(zdo, Math.Max(start, MW.CofferMoveRules.ToMillis(now)), transform.position);
        // This lead is used by the next bite that is published.
        _lead = MW.CofferMoveRules.Lead(age);
    }

    /// <summary>The phase changes last, so a reader that sees the new phase already sees its time.</summary>
    private static void Publish(ZDO zdo, MW.CofferMoveRules.LidMove move, long startMs)
    {
        // HitKey is cleared first, so the new move starts with no contact. LeadKey is written only
        // for bites, and SeqKey is bumped last.
        zdo.Set(HitKey, 0L);
        if (move == MW.CofferMoveRules.LidMove.Bite) zdo.Set(LeadKey, _lead);
        zdo.Set(StartKey, startMs);
        zdo.Set(KindKey, (int)move);
        zdo.Set(SeqKey, zdo.GetInt(SeqKey) + 1);
    }
}
