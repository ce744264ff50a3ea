using System;

namespace CyriBex.Creatures.Content;

/// <summary>Cofferfish lid moves: a dormant rattle and the gas bite's snap.</summary>
public static class CofferMoveRules
{
    public const string LidPath = "New/woodchesttop_closed";
    public const string HingeName = "MW_LidHinge";

    public const string GasEffect = "vfx_blob_attack";

    public const float BiteDamage = 18f;
    public const float BiteAngle = 70f;
    public const float BiteRange = 1.6f;
    public const float BiteAiRange = 1.4f;
    public const float BiteHitHeight = 0.5f;
    /// <summary>The lid is already open slightly, as if it never finished closing.</summary>
    public const float AwakeRestAngle = 20f;
    public const float RestEaseTime = 0.25f;
    public const float BiteOpenAngle = 55f;
    public const float BiteOpenTime = 0.18f;
    public const float BiteHoldTime = 0.22f;
    public const float BiteCloseTime = 0.25f;
    public const float BiteHitTime = 0.6f;
    public const float BiteHitLead = 0.1f;
    public const float BiteOpenStart = 0.32f;
    public const float BiteOpenEnd = 0.5f;
    /// <summary>The lid stays open this long after the gas leaves.</summary>
    public const float BiteAfterHit = 0.12f;
    /// <summary>A strike at or past this is declared finished without the lid.</summary>
    public const float BiteHoldLimit = 0.6f;

    /// <summary>The lag's clamp range.</summary>
    public const float BiteLeadMin = 0.28f;
    public const float BiteLeadMax = 1f;

    public const float RattleAngle = 8f;
    public const float RattleTime = 0.15f;
    public const float RattleMinDelay = 25f;
    public const float RattleMaxDelay = 45f;
    public const float RattleGrace = 0.5f;

    public const float RattleVolume = 0.3f;
    public const float RattleHearRange = 20f;
    public const float SoundFresh = 0.3f;

    public const string RattleSound = "sfx_blob_hit";

    public static bool KeepBiteEffect(string prefabName)
    {
        // Only the exact gas prefab name is excluded.
        return prefabName != GasEffect;
    }

    /// <summary>True for the confirmed native gas instance.</summary>
    public static bool IsGasObject(string objectName)
    {
        // A prefix match, so instance names with a suffix still count.
        return objectName != null && objectName.StartsWith(GasEffect, StringComparison.Ordinal);
    }

    public static float BiteCloseStart(float hit, float openStart = BiteOpenStart)
    {
        var done = openStart + BiteOpenTime;
        var shut = done + BiteHoldLimit;
        // Default openStart 0.32: done = 0.5, shut = 1.1. Hit 0.4 closes at 0.5 + 0.12 = 0.62. Hit
        // -1, NaN, or 1.1 or later closes at 1.22.
        var closeAt = hit >= 0f && hit < shut ? Math.Max(hit, done) : shut;
        return closeAt + BiteAfterHit;
    }

    /// <summary>The measured lag, clamped. NaN, Infinity, zero and negatives fall
    /// back to the old flat lead.</summary>
    public static float Lead(float measured)
    {
        // NaN fails the > 0 test and falls back to 0.6. Examples: 0.1 becomes 0.28 and 2 becomes
        // 1.
        return measured > 0f && !float.IsInfinity(measured)
            ? (measured < BiteLeadMin ? BiteLeadMin : measured > BiteLeadMax ? BiteLeadMax : measured)
            : BiteHitTime;
    }

    public static float OpenStart(float lead)
    {
        // Lead 0.6 gives 0.6 - 0.1 - 0.18 = 0.32, the default. The 0.28 floor gives 0, so the open
        // never starts before the move.
        return Lead(lead) - BiteHitLead - BiteOpenTime;
    }

    /// <summary>How long a full move takes to play; 0 for nothing to play.</summary>
    public static float Duration(LidMove move, float hit = -1f, float openStart = BiteOpenStart)
    {
        switch (move)
        {
            case LidMove.Rattle:
                return RattleTime;
            case LidMove.Bite:
                // With no hit: 1.22 + 0.25 = 1.47 s.
                return BiteCloseStart(hit, openStart) + BiteCloseTime;
            case LidMove.None:
            default:
                return 0f;
        }
    }

    public static float LidAngle(LidMove move, float elapsed, float hit = -1f,
        float openStart = BiteOpenStart)
    {
        return LidAngleAt(move, elapsed, move == LidMove.Bite ? BiteCloseStart(hit, openStart) : 0f,
            openStart);
    }

    /// <summary>The angle at elapsed with the close start already resolved.</summary>
    public static float LidAngleAt(LidMove move, float elapsed, float closeStart,
        float openStart = BiteOpenStart)
    {
        // A bite rests at the awake angle before and after; the other moves rest shut.
        var shut = move == LidMove.Bite ? AwakeRestAngle : 0f;
        if (!(elapsed >= 0f) || float.IsInfinity(elapsed)) return shut;
        if (move == LidMove.Rattle)
        {
            // One half-sine from 0 up to 8 degrees at 0.075 s and back to 0 at 0.15 s.
            return elapsed >= RattleTime ? 0f
                : RattleAngle * (float)Math.Sin(Math.PI * elapsed / RattleTime);
        }
        if (move != LidMove.Bite || elapsed < openStart || elapsed >= closeStart + BiteCloseTime) return shut;

        if (elapsed < openStart + BiteOpenTime)
            return Lerp(shut, BiteOpenAngle, Smooth((elapsed - openStart) / BiteOpenTime));
        if (elapsed < closeStart) return BiteOpenAngle;
        return Lerp(BiteOpenAngle, shut, Smooth((elapsed - closeStart) / BiteCloseTime));
    }

    /// <summary>Whether this trigger can actually land: the attack has a weapon
    /// and is not interrupted.</summary>
    public static bool TriggerReachesStrike(bool hasAttack, bool hasWeapon,
        bool staggering, bool dead)
    {
        return hasAttack && hasWeapon && !staggering && !dead;
    }

    /// <summary>Whether a strike trigger may publish a new hit.</summary>
    public static bool PublishesHit(bool reachedStrike, bool nativeRan)
    {
        return reachedStrike && nativeRan;
    }

    /// <summary>Seconds from a move's start to the native trigger, or -1 while the
    /// strike has not fired (or the two readings are inconsistent).</summary>
    public static float HitElapsed(long startMs, long hitMs)
    {
        // Start 1000 ms and hit 1450 ms give 0.45 s.
        return startMs > 0 && hitMs >= startMs ? (hitMs - startMs) / 1000f : -1f;
    }

    public static bool HitCounts(LidMove move, float elapsed, float hit,
        float openStart = BiteOpenStart)
    {
        // Counts only while no hit is known and before openStart + 0.18 + 0.6, which is 1.1 s by
        // default.
        return move == LidMove.Bite && hit < 0f
            && elapsed >= 0f && elapsed < openStart + BiteOpenTime + BiteHitTime;
    }

    private static float Lerp(float from, float to, float t)
    {
        return from + (to - from) * t;
    }

    private static float Smooth(float t)
    {
        t = t < 0f ? 0f : t > 1f ? 1f : t;
        return t * t * (3f - 2f * t);
    }

    public enum LidMove
    {
        None = 0,
        Bite = 1,
        Rattle = 2,
    }

    /// <summary>Unknown values are None, never a move.</summary>
    public static LidMove Decode(int value)
    {
        switch (value)
        {
            case 2:
                return LidMove.Rattle;
            case 1:
                return LidMove.Bite;
            case 0:
            default:
                return LidMove.None;
        }
    }

    /// <summary>Whole milliseconds; invalid input is 0.</summary>
    public static long ToMillis(double seconds)
    {
        return !double.IsNaN(seconds) && !double.IsInfinity(seconds) && seconds >= 0d
            ? (long)(seconds * 1000d) : 0L;
    }

    /// <summary>Seconds a move has been running: -1 when the start is unset or the
    /// clock is invalid.</summary>
    public static float Elapsed(double nowSeconds, long startMs)
    {
        // A startMs of 0 means unset.
        return startMs > 0 && !double.IsNaN(nowSeconds) && !double.IsInfinity(nowSeconds)
            ? (float)(nowSeconds - startMs / 1000d) : -1f;
    }

    /// <summary>The delay to a next rattle, 25 to 45 seconds; a NaN or negative
    /// uniform is 25.</summary>
    public static float NextRattleDelay(float roll)
    {
        if (!(roll >= 0f)) roll = 0f;
        else if (roll > 1f) roll = 1f;
        // A roll of 0.5 gives 35 s; rolls above 1 clamp to 45.
        return RattleMinDelay + (RattleMaxDelay - RattleMinDelay) * roll;
    }

    /// <summary>Whether the passive rattle may play now.</summary>
    public static bool LidEligible(bool movesOn, bool owner, bool dormant, bool alerted,
        bool tamed, bool dead)
    {
        return movesOn && owner && dormant && !alerted && !tamed && !dead;
    }

    /// <summary>Whether a bite may open the lid.</summary>
    public static bool BiteEligible(bool movesOn, bool owner, bool tamed, bool dead)
    {
        return movesOn && owner && !tamed && !dead;
    }

    /// <summary>One decision of the rattle's schedule. Wait: check again next
    /// frame. Fire: due and still eligible, inside grace. Reschedule: unset or
    /// past grace, so wait for the next one without playing: a multi-second
    /// hitch does not become a burst of clanks.</summary>
    public static RattleStepResult RattleStep(bool eligible, long nowMs, long dueMs)
    {
        if (!eligible) return RattleStepResult.Wait;
        if (dueMs <= 0) return RattleStepResult.Reschedule;
        if (nowMs < dueMs) return RattleStepResult.Wait;
        // Grace is 500 ms. Due 1000 fires up to now 1500; at 1501 it reschedules.
        return nowMs - dueMs > (long)(RattleGrace * 1000f)
            ? RattleStepResult.Reschedule : RattleStepResult.Fire;
    }

    /// <summary>Whether a positioned sound is still fresh enough to play.
    /// Negative and NaN elapsed never play.</summary>
    public static bool SoundIsFresh(float elapsed)
    {
        return elapsed >= 0f && elapsed <= SoundFresh;
    }

    /// <summary>Negative and NaN distances are not audible.</summary>
    public static bool SoundIsAudible(float distance)
    {
        return distance >= 0f && distance <= RattleHearRange;
    }

    /// <summary>Where the hinge sits: the centre lowered by the extents on y and z.
    /// Invalid or negative input puts it at the origin.</summary>
    public static void HingePoint(float cx, float cy, float cz, float ex, float ey, float ez,
        out float x, out float y, out float z)
    {
        var bad = !Finite(cx) || !Finite(cy) || !Finite(cz) || !Finite(ex) || !Finite(ey)
            || !Finite(ez) || ex < 0f || ey < 0f || ez < 0f;
        x = bad ? 0f : cx;
        y = bad ? 0f : cy - ey;
        z = bad ? 0f : cz - ez;
    }

    private static bool Finite(float v)
    {
        return !float.IsNaN(v) && !float.IsInfinity(v);
    }

    /// <summary>The lid's resting pose, eased between dormant, awake and dead.</summary>
    public sealed class LidPose
    {
        private State _state;
        private float _angle;
        private float _from;
        private float _elapsed;

        /// <summary>awake is alerted or merely engaged; moveAngle is the current
        /// move's raw angle.</summary>
        public float Step(bool awake, bool dead, float moveAngle, float deltaTime)
        {
            var next = dead ? State.Dead : awake ? State.Awake : State.Dormant;
            if (_state != next)
            {
                // The first step after construction starts fully eased, so a spawned lid takes its
                // pose at once.
                _elapsed = _state == State.Unknown ? RestEaseTime : 0f;
                _from = _angle;
                _state = next;
            }
            // Once eased, the lid follows the move angle directly, or stays shut when dead.
            if (_elapsed >= RestEaseTime) return _angle = dead ? 0f : moveAngle;
            // A zero or negative delta does not advance the ease.
            if (deltaTime > 0f) _elapsed = Math.Min(RestEaseTime, _elapsed + deltaTime);
            var pose = Lerp(_from, next == State.Awake ? AwakeRestAngle : 0f,
                Smooth(_elapsed / RestEaseTime));
            if (next != State.Awake) return _angle = pose;
            // Maps the move angle from 20..55 onto 0..1. At 37.5 the lid sits halfway between the
            // eased pose and fully open.
            var combat = (moveAngle - AwakeRestAngle) / (BiteOpenAngle - AwakeRestAngle);
            return _angle = Lerp(pose, BiteOpenAngle, combat);
        }

        private enum State
        {
            Unknown,
            Dormant,
            Awake,
            Dead,
        }
    }

    /// <summary>A bite's close start, decided once per move when a hit arrives
    /// late.</summary>
    public sealed class LidTimeline
    {
        private int _seq;
        private bool _sawUnknownHit;
        private bool _decided;
        private float _lateClose = -1f;

        /// <summary>seq keys the decision to one move; hit is the current strike
        /// estimate; elapsed the move's.</summary>
        public float Angle(int seq, LidMove move, float elapsed, float hit,
            float openStart = BiteOpenStart)
        {
            // A new sequence discards the previous move's decision.
            if (seq != _seq)
            {
                _seq = seq;
                _sawUnknownHit = _decided = false;
                _lateClose = -1f;
            }
            if (move != LidMove.Bite) return LidAngleAt(move, elapsed, 0f);
            var close = BiteCloseStart(-1f, openStart);
            // With no hit yet, the lid follows the no-hit close, and the timeline records that
            // such a frame was drawn.
            if (!(hit >= 0f))
            {
                if (elapsed >= 0f && !float.IsInfinity(elapsed)) _sawUnknownHit = true;
                return LidAngleAt(move, elapsed, close, openStart);
            }
            var real = BiteCloseStart(hit, openStart);
            if (!_decided)
            {
                _decided = true;
                // The hit arrived after its close time had passed, so closing starts now rather
                // than jumping backwards. A hit of 0.4 seen at 0.8 gives real 0.62 and a late
                // close of 0.8.
                if (_sawUnknownHit && real < elapsed)
                {
                    _lateClose = Math.Min(elapsed, close);
                }
            }
            return LidAngleAt(move, elapsed, _lateClose >= 0f ? _lateClose : real,
                openStart);
        }
    }

    public enum RattleStepResult
    {
        Wait,
        Fire,
        Reschedule,
    }
}
