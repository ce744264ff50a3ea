/*
 * Holds the Headsman's tuning values and the pure decisions behind its thrown axe, rear swipe and
 * minion summon. Callers pass in angles, distances, elapsed times and sequence numbers. The rear
 * swipe and the rise both follow a windup-then-grace pattern in which a step result says wait, act
 * or cancel, and millisecond cooldowns come from NextReady. Summoned minions are placed from a
 * fixed order of candidate angles, limited to the two oldest by SummonKept, and removed by Fate
 * once any condition for keeping them fails.
 */
using System;
using System.Collections.Generic;

namespace CyriBex.Creatures.Content
{
    public static class HeadsmanMoveRules
    {
        public const string AxePrefab = "MW_HeadsmanAxe";
        public const string AxeDonor = "flintspear_projectile";
        public const string AxeVisualDonor = "Battleaxe";
        /// <summary>
        /// Falls back to the Battleaxe donor when the look for the axe attack is missing or has no
        /// model.
        /// </summary>
        public static string AxeVisual
        {
            get
            {
                WeaponLook look = CreatureLookRules.Weapon(AxeAttack);
                return look != null && look.Model != null ? look.Model : AxeVisualDonor;
            }
        }
        /// <summary>
        /// Uses 1 unless the look exists and its scale passes ValidScale.
        /// </summary>
        public static float AxeVisualScale
        {
            get
            {
                WeaponLook look = CreatureLookRules.Weapon(AxeAttack);
                return look != null && CreatureLookRules.ValidScale(look.Scale) ? look.Scale : 1f;
            }
        }
        public const string Prefab = "MW_CryptHeadsman";
        public const string AxeAttack = "MW_AtkCryptHeadsman";
        public const float AxeReleaseHeight = 1.5f;
        public const float AxeReleaseForward = 0.6f;
        public const float AxeAimHeight = 0.3f;
        public const string Sound = "sfx_draugr_hit";
        public const string Pose = "attack";
        public const float ThrowMinRange = 4f;
        public const float ThrowMaxRange = 10f;
        public const float ThrowCooldown = 14f;
        public const float ThrowRetry = 2f;
        public const float ThrowDamage = 24f;
        public const float AxeLifetime = 4f;
        public const float AxeSpeed = 18f;
        public const float AxeSpin = 720f;
        public const float LandedTime = 2f;
        public const float LandedSink = 0.12f;
        // Keep the whiff marker asymmetric: reach a shallow step the player stands on, never skim a low block
        // or buried prop seen at the same three-metre ray distance.
        public const float FloorProbeUp = 0.3f;
        /// <summary>
        /// IsFloor accepts a drop of up to FloorProbeUp + FloorProbeDown = 0.9 below the probe
        /// start.
        /// </summary>
        public const float FloorProbeDown = 0.6f;
        public const float FloorNormalY = 0.6f;
        /// <summary>
        /// To enter the rear sector the target must be within 50 degrees of straight behind; once
        /// inside it stays in out to 60 degrees, so a target on the edge does not flicker in and
        /// out.
        /// </summary>
        public const float RearSector = 100f;
        public const float RearSectorStay = 120f;
        public const float RearRange = 2f;
        public const float RearDwell = 0.35f;
        public const float RearCooldown = 7f;
        public const float RearWindup = 0.7f;
        public const float RearDamage = 22f;
        public const float RearArc = 120f;
        public const float RearArcRange = 2f;
        public const float RearGrace = 0.5f;
        public const float PoseLead = 0.45f;
        public const float SoundFresh = 0.3f;
        public const float SoundRange = 25f;
        public const string SummonPrefab = "MW_OssuaryBlademan";
        public const string RiseEffect = "vfx_skeleton_death";
        public const int SummonPair = 2;
        public const int SummonCap = 2;
        public const float SummonMinRadius = 1.5f;
        public const float SummonMaxRadius = 2.5f;
        public const float RiseTime = 0.9f;
        public const float RiseGrace = 0.5f;
        public const float SummonCooldown = 30f;
        public const float SummonLifetime = 35f;
        public const int SummonCandidates = 8;
        public const float SummonLevelStep = 0.6f;
        public const float SummonSpacing = 1f;
        public const float SummonHeadroom = 1.8f;
        public const float SummonBodyRadius = 0.3f;
        public const float SummonProbeUp = 1.0f;
        public const float SummonRecheckStep = 0.15f;

        /// <summary>
        /// Both bounds are inclusive, so exactly 4 m or 10 m still counts.
        /// </summary>
        public static bool InThrowRange(float distance) { return distance >= ThrowMinRange && distance <= ThrowMaxRange; }
        public static bool Ready(long nowMs, long readyMs) { return nowMs >= readyMs; }
        /// <summary>
        /// Cooldown seconds become milliseconds, truncated: 14 gives nowMs + 14000 and 2 gives
        /// nowMs + 2000.
        /// </summary>
        public static long NextReady(long nowMs, float cooldown) { return nowMs + (long)(cooldown * 1000f); }
        public static long ThrowNext(long nowMs, bool ringShown)
        {
            // A throw whose ring was not shown retries promptly; keep the fourteen-second interval for a
            // routine shot that actually left the blade.
            return NextReady(nowMs, ringShown ? ThrowCooldown : ThrowRetry);
        }

        // Positive means the target is to the Headsman's right. This deliberately ignores pitch.
        public static float Angle(float fx, float fz, float tx, float tz)
        {
            // Zero-length or non-finite vectors give 0, the same as straight ahead.
            if (!Finite(fx) || !Finite(fz) || !Finite(tx) || !Finite(tz) ||
                (fx == 0f && fz == 0f) || (tx == 0f && tz == 0f)) return 0f;
            // Takes the difference of the two bearings and wraps it into (-180, 180]. Forward (0,
            // 1) and target (1, 0) give 90 - 0 = 90, a target on the right.
            float degrees = (float)((Math.Atan2(tx, tz) - Math.Atan2(fx, fz)) * 180.0 / Math.PI);
            while (degrees > 180f) degrees -= 360f;
            while (degrees <= -180f) degrees += 360f;
            return degrees;
        }

        public static bool InRear(float angleFromForward, float distance, bool wasIn)
        {
            // The !(distance >= 0) form also rejects a NaN distance.
            if (!Finite(angleFromForward) || !(distance >= 0f) || distance > RearRange) return false;
            float edge = wasIn ? RearSectorStay : RearSector;
            // 180 - |angle| is the target's offset from directly behind; at angle 135 it is 45,
            // inside the 50-degree half-width for entering.
            return 180f - Math.Abs(angleFromForward) <= edge * 0.5f;
        }

        /// <summary>
        /// Adds time only while the target stays in the rear sector. Leaving it, or a negative, NaN
        /// or infinite dt, resets the dwell to 0, and a negative carried value restarts from 0.
        /// </summary>
        public static float Dwell(float current, bool inRear, float dt)
        {
            return inRear && dt >= 0f && !float.IsInfinity(dt) ?
                (current >= 0f ? current : 0f) + dt : 0f;
        }

        /// <summary>
        /// A rear swipe needs 0.35 s of unbroken dwell, a finished cooldown and no busy state.
        /// </summary>
        public static bool RearDue(float dwell, bool ready, bool busy)
        {
            return !busy && ready && dwell >= RearDwell;
        }

        public static bool InArc(float angleFromRear, float distance, float targetRadius)
        {
            if (!Finite(angleFromRear) || distance < 0f) return false;
            // Permit the target's radius beyond the authored two metres while preserving 60 degrees.
            float effective = RearArcRange + (targetRadius > 0f && Finite(targetRadius) ? targetRadius : 0f);
            // Example: a target of radius 0.5 is reachable out to 2.5 m, within 60 degrees either
            // side.
            return distance <= effective && Math.Abs(angleFromRear) <= RearArc * 0.5f;
        }

        public enum RearStepResult { Wait, Strike, Cancel }

        /// <summary>
        /// Waits until the windup ends and strikes between 0.7 s and 1.2 s. It cancels if the local
        /// sequence moved on, the time is invalid or the grace ran out. A sequence of 0, or one
        /// already struck, only waits, so each swipe strikes at most once.
        /// </summary>
        public static RearStepResult RearStep(float elapsed, int sequence, int localSequence, int struck)
        {
            if (sequence <= 0 || struck == sequence) return RearStepResult.Wait;
            if (localSequence != sequence || !(elapsed >= 0f) || float.IsInfinity(elapsed) ||
                elapsed > RearWindup + RearGrace) return RearStepResult.Cancel;
            return elapsed >= RearWindup ? RearStepResult.Strike : RearStepResult.Wait;
        }

        /// <summary>
        /// True only during the 0.7 s windup, the same span in which RearStep cannot yet strike.
        /// </summary>
        public static bool Rotating(float elapsed) { return elapsed >= 0f && elapsed < RearWindup; }

        /// <summary>
        /// Fires only on the update where elapsed crosses lead - PoseLead; for a 1 s lead that is
        /// 0.55 s. A lead under 0.45 clamps to 0, which fires only if the previous sample was
        /// negative.
        /// </summary>
        public static bool PoseDue(float lastElapsed, float elapsed, float lead)
        {
            float due = lead - PoseLead;
            if (due < 0f) due = 0f;
            return lastElapsed < due && elapsed >= due;
        }

        /// <summary>
        /// Each level above 1 adds half the base: ThrowDamage 24 at level 3 gives 24 * 2 = 48, and
        /// level 1 or lower keeps the base.
        /// </summary>
        public static float LevelDamage(float baseDamage, int level)
        {
            return baseDamage * (1f + Math.Max(0, level - 1) * 0.5f);
        }

        public static bool LandedVisible(float elapsed) { return elapsed >= 0f && elapsed < LandedTime; }
        public static bool SoundIsFresh(float elapsed) { return elapsed >= 0f && elapsed <= SoundFresh; }
        public static bool IsFloor(float normalY, float drop)
        {
            return normalY >= FloorNormalY && drop >= 0f && drop <= FloorProbeDown + FloorProbeUp;
        }

        /// <summary>
        /// Tops the pair back up: 0 live gives 2, 1 gives 1, and 2 or more gives 0; a negative
        /// count is treated as 0.
        /// </summary>
        public static int SummonCount(int live)
        {
            int count = SummonPair - Math.Max(0, live);
            return count > 0 ? Math.Min(count, SummonPair) : 0;
        }

        public static bool RiseDue(bool ready, bool pending, int wanted) { return ready && !pending && wanted > 0; }

        /// <summary>
        /// The order takes opposite sides first, then the perpendicular pair, then the diagonals,
        /// so consecutive indices land apart.
        /// </summary>
        private static readonly float[] CandidateAngles = { 0f, 180f, 90f, 270f, 45f, 225f, 135f, 315f };

        private static bool Finite(float value) { return !float.IsNaN(value) && !float.IsInfinity(value); }

        public static void SummonOffset(int index, float startAngle, float radiusRoll, out float x, out float z)
        {
            // A NaN or infinite start angle becomes 0, and the roll is clamped to [0, 1], with NaN
            // mapped to 0.
            if (!Finite(startAngle)) startAngle = 0f;
            if (!(radiusRoll >= 0f)) radiusRoll = 0f;
            else if (radiusRoll > 1f) radiusRoll = 1f;
            int candidates = CandidateAngles.Length;
            // The positive modulo wraps any index, so -1 picks 315 degrees and 9 picks 180.
            double angle = (startAngle + CandidateAngles[((index % candidates) + candidates) % candidates]) *
                Math.PI / 180.0;
            // A roll of 0.5 gives radius 2.0; angle 0 lies along +z because sin feeds x here,
            // unlike in RingOffset.
            float radius = SummonMinRadius + (SummonMaxRadius - SummonMinRadius) * radiusRoll;
            x = (float)(Math.Sin(angle) * radius);
            z = (float)(Math.Cos(angle) * radius);
        }

        public static bool SummonFloor(float normalY, float heightDelta, bool clearLine,
            bool clearBody, float spacing)
        {
            // A candidate spot needs a clear line and body, a floor normal of at least 0.6, a
            // height within 0.6 m of the reference and at least 1 m of spacing; a NaN spacing
            // fails.
            return clearLine && clearBody && normalY >= FloorNormalY && Math.Abs(heightDelta) <= SummonLevelStep &&
                !float.IsNaN(spacing) && spacing >= SummonSpacing;
        }

        /// <summary>
        /// Rechecks a standing minion with a 0.15 m height tolerance, much tighter than the 0.6 m
        /// allowed at placement.
        /// </summary>
        public static bool SummonStands(bool supported, float normalY, float floorDelta, bool clearBody)
        {
            return supported && clearBody && normalY >= FloorNormalY &&
                Math.Abs(floorDelta) <= SummonRecheckStep;
        }

        public enum RiseStepResult { Wait, Create, Cancel }
        /// <summary>
        /// Same pattern as RearStep: create between 0.9 s and 1.4 s, cancel on a changed local
        /// sequence, a bad time or an expired grace, and only wait once done.
        /// </summary>
        public static RiseStepResult RiseStep(float elapsed, int sequence, int localSequence, int done)
        {
            if (sequence <= 0 || done == sequence) return RiseStepResult.Wait;
            if (localSequence != sequence || !(elapsed >= 0f) || float.IsInfinity(elapsed) ||
                elapsed > RiseTime + RiseGrace) return RiseStepResult.Cancel;
            return elapsed >= RiseTime ? RiseStepResult.Create : RiseStepResult.Wait;
        }

        public static bool RiseTellFresh(float elapsed) { return elapsed >= 0f && elapsed < RiseTime; }
        /// <summary>
        /// A 35 s lifetime: a minion created at 1000 ms expires at 36000 ms.
        /// </summary>
        public static long SummonExpiry(long createdMs) { return createdMs + (long)(SummonLifetime * 1000f); }

        // Keep the two oldest live minions. Creation order follows sequence and slot; equal stamps fall back
        // to the user and then the id.
        public struct SummonRecord { public int Sequence; public int Slot; public long User; public uint Id; }

        private static int Order(SummonRecord a, SummonRecord b)
        {
            if (a.Sequence != b.Sequence) return a.Sequence.CompareTo(b.Sequence);
            if (a.Slot != b.Slot) return a.Slot.CompareTo(b.Slot);
            return a.User == b.User ? a.Id.CompareTo(b.Id) : a.User.CompareTo(b.User);
        }

        /// <summary>
        /// Counts siblings that sort strictly before self; self in the list compares equal and is
        /// skipped. An earlier sibling with the same sequence and slot makes self a duplicate,
        /// which is dropped at once. Other earlier siblings count once per sequence and slot,
        /// because a sibling is skipped when a record for the same slot sorts before it. Example:
        /// older (1,0) and (1,1) give self (2,0) two older siblings, so it is not kept.
        /// </summary>
        public static bool SummonKept(SummonRecord self, IList<SummonRecord> siblings)
        {
            int older = 0;
            if (siblings != null)
            {
                for (int i = 0; i < siblings.Count; i++)
                {
                    SummonRecord sibling = siblings[i];
                    if (Order(sibling, self) >= 0) continue;
                    if (sibling.Sequence == self.Sequence && sibling.Slot == self.Slot) return false;
                    bool distinct = true;
                    for (int j = 0; j < siblings.Count && distinct; j++)
                        distinct = siblings[j].Sequence != sibling.Sequence || siblings[j].Slot != sibling.Slot ||
                            Order(siblings[j], sibling) >= 0;
                    if (distinct) older++;
                }
            }
            return older < SummonPair;
        }

        /// <summary>Only a living, untamed, owned parent keeps its minions until their expiry.</summary>
        public enum SummonFate { Keep, Remove }
        /// <summary>
        /// Keeping needs every condition at once: moves on, not persistent, kept by SummonKept, a
        /// positive expiry not yet reached, and a known parent with health above 0. An expiry of 0
        /// always removes.
        /// </summary>
        public static SummonFate Fate(bool movesOn, bool persistent, long nowMs, long expiryMs,
            bool parentKnown, float parentHealth, bool parentTamed, bool parentOwned, bool kept)
        {
            return movesOn && !persistent && kept && expiryMs > 0 && nowMs < expiryMs &&
                parentKnown && parentHealth > 0f && !parentTamed && parentOwned ?
                SummonFate.Keep : SummonFate.Remove;
        }
    }
}
