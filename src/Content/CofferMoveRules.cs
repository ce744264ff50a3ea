/*
 * Defines the coffer's moves and the shared timing that turns a move and its elapsed time into a
 * lid angle, plus the checks for biting and hopping and the leap launch. A bite opens at
 * openStart, eases to 55° over .18 s, holds until BiteCloseStart and closes over .25 s; a recorded
 * hit pulls the close earlier. Duration, LidAngle and the motion sampler all derive their times
 * from BiteCloseStart. LidTimeline wraps LidAngleAt with per-bite state, so a hit that becomes
 * known late does not snap the lid. Timestamps travel as whole milliseconds and moves as ints,
 * with −1 or None meaning unknown.
 */
using System;

namespace CyriBex.Creatures.Content
{
	/// <summary>
	/// Pure coffer move vocabulary and lid timing.
	/// </summary>
	public static class CofferMoveRules
	{
        public const string LidPath = "New/woodchesttop_closed";
        public const string HingeName = "MW_LidHinge";
        // The donor piece whose colliders the body borrows, while `MW_LidHinge` owns motion.
        public const string BodyDonor = "piece_chest_wood";
        /// <summary>The blob attack effect that a bite leaves out.</summary>
        public const string GasEffect = "vfx_blob_attack";
        /// <summary>The bite's damage, arc and reach.</summary>
        public const float BiteDamage = 18f, BiteAngle = 70f, BiteRange = 1.6f;
        public const float BiteAiRange = 1.4f, BiteHitHeight = .5f, BiteAiMaxAngle = 25f;
        public const float BiteAiInterval = 2.4f;
        public const float AwakeRestAngle = 20f, BiteOpenAngle = 55f;
        public const float BiteOpenTime = .18f, BiteHoldTime = .22f, BiteCloseTime = .25f;
        /// <summary>Chomp: a quick open, a short hold and a fast close.</summary>
        public const float ChompAngle = 45f, ChompOpenTime = .12f, ChompHoldTime = .2f, ChompCloseTime = .1f;

        /// <summary>
        /// Moves are sent as ints; 2 is not assigned, and Decode maps it to None.
        /// </summary>
        public enum LidMove
        {
            None = 0, Bite = 1, Chomp = 3, Lash = 4, Slam = 5
        }

        /// <summary>
        /// With the default .6 s lead, OpenStart gives .6 − .1 − .18 = .32, which is BiteOpenStart;
        /// the shortest lead, .28, gives 0, and the longest, 1, gives .72.
        /// </summary>
        public const float BiteHitTime = .6f, BiteHitLead = .1f, BiteOpenStart = .32f, BiteOpenEnd = .5f;
        public const float BiteAfterHit = .12f, BiteHoldLimit = .6f, BiteLeadMin = .28f, BiteLeadMax = 1f;
        /// <summary>
        /// HopTime is the leap's flight time and sets both launch speeds; HopInterval is the
        /// minimum gap between hops.
        /// </summary>
        public const float HopInterval = .9f, HopTime = .4f, HopReach = 2.5f;
        public const float LungeReach = 4, LeapStandOff = .9f;
        public const float PounceWindow = 1.5f;

        /// <summary>Everything presentational that wraps a bite, minus the gas clouds.</summary>
        public static bool KeepBiteEffect(string prefabName) =>
            prefabName != GasEffect && prefabName != "sfx_blob_attack";

        /// <summary>
        /// Prefix match, so copies with suffixed names also count; a null name is never gas.
        /// </summary>
        public static bool IsGasObject(string objectName) =>
            objectName != null && objectName.StartsWith(GasEffect, StringComparison.Ordinal);

        /// <summary>
        /// The close starts .12 s after contact, but never before the lid is fully open and never
        /// past the .6 s hold limit. At openStart .32 the lid is open at .5, so hit .4 gives .62,
        /// hit .8 gives .92, and no hit or a hit at or after 1.1 gives 1.22.
        /// </summary>
        public static float BiteCloseStart(float hit, float openStart = BiteOpenStart)
        {
			float open = openStart + BiteOpenTime, naturalCloseStart = open + BiteHoldLimit;
			return (hit >= 0 && hit < naturalCloseStart ?
				Math.Max(hit, open) : naturalCloseStart) + BiteAfterHit;
        }

		/// <summary>A bite commits its open well before impact. Non-positive or infinite values
		/// use the measured .6 s lead; the rest are clamped to the supported lead range.</summary>
		public static float Lead(float measured) =>
			measured > 0 && !float.IsInfinity(measured) ?
				measured < BiteLeadMin ? BiteLeadMin : measured > BiteLeadMax ?
					BiteLeadMax : measured : BiteHitTime;

		/// <summary>Launch frame for a supported lead; a position spends part of the lead arriving.</summary>
		public static float OpenStart(float lead) => Lead(lead) - BiteHitLead - BiteOpenTime;

        /// <summary>Published wire duration that the animator path and table sample share.</summary>
        public static float Duration(LidMove move, float hit = -1f, float openStart = BiteOpenStart) =>
            move == LidMove.Bite ? BiteCloseStart(hit, openStart) + BiteCloseTime :
            move == LidMove.Chomp ? ChompOpenTime + ChompHoldTime + ChompCloseTime : 0;

        /// <summary>Concrete production lid.
        /// `hit` is the committed jaw's immutable start, or negative when a general call has no hit.</summary>
        public static float LidAngle(LidMove move, float elapsed, float hit = -1f,
            float openStart = BiteOpenStart) => LidAngleAt(move,
            elapsed, move == LidMove.Bite ? BiteCloseStart(hit, openStart) : 0, openStart);

		/// <summary>An exact reading, without recovering a hit from a post-close timestamp.</summary>
		public static float LidAngleAt(LidMove move, float elapsed, float closeStart,
			float openStart = BiteOpenStart)
		{
			// None rests shut at 0°; every other move rests at 20° and opens to 45° for a chomp or
			// 55° otherwise.
			float rest = move == LidMove.None ? 0 : AwakeRestAngle,
				open = move == LidMove.Chomp ? ChompAngle : BiteOpenAngle;
			// A NaN or infinite fall should finish, not tween forever. Negative still means rest.
			if (!(elapsed >= 0) || float.IsInfinity(elapsed)) return rest;
			// A chomp runs on its own clock: open by .12 s, held until .32 s, and shut at .42 s,
			// the value Duration reports; openStart and closeStart are ignored.
			if (move == LidMove.Chomp)
				return elapsed < ChompOpenTime ? Lerp(rest, open,
					Smooth(elapsed / ChompOpenTime)) : elapsed <
					ChompOpenTime + ChompHoldTime ? open : elapsed - ChompOpenTime >=
					ChompHoldTime + ChompCloseTime ? rest :
					Lerp(open, rest, Smooth((elapsed - ChompOpenTime - ChompHoldTime) /
					ChompCloseTime));
			// Lash and Slam have no lid timeline and stay at rest.
			if (move != LidMove.Bite) return rest;
			float close = closeStart; // the committed timestamp decides contact
			// At openStart .32 and close 1.22, elapsed .41 is halfway through opening, where
			// Smooth gives .5, so the lid reads 37.5°; from 1.47 on it is back at 20°.
			if (elapsed < openStart || elapsed >= close + BiteCloseTime) return rest;
			return elapsed < openStart + BiteOpenTime ? Lerp(rest, BiteOpenAngle,
				Smooth((elapsed - openStart) / BiteOpenTime)) : elapsed < close ? open :
				Lerp(open, rest, Smooth((elapsed - close) / BiteCloseTime));
		}

		/// <summary>The strike animation already crossed a real, non-staggered, living weapon edge.</summary>
		public static bool TriggerReachesStrike(bool hasAttack, bool hasWeapon, bool staggering,
			bool dead) => hasAttack && hasWeapon && !staggering && !dead;

		/// <summary>The owner may publish only the contact its native swing actually resolved.</summary>
		public static bool PublishesHit(bool reachedStrike, bool nativeRan) =>
			reachedStrike && nativeRan;

		/// <summary>A hit timestamp counts only when it does not precede the bite's start.</summary>
		public static float HitElapsed(long startMs, long hitMs) => startMs > 0 && hitMs >= startMs ?
			(hitMs - startMs) / 1000f : -1;

		/// <summary>
		/// A first hit is accepted only for a bite with no hit recorded, before openStart + .78
		/// (1.1 s by default); a later hit would not move the close, since BiteCloseStart treats it
		/// like no hit.
		/// </summary>
		public static bool HitCounts(LidMove move, float elapsed, float hit,
			float openStart = BiteOpenStart) => move == LidMove.Bite && hit < 0 &&
			elapsed >= 0 && elapsed < openStart + BiteOpenTime + BiteHoldLimit;

        /// <summary>The contact instant the bite described. A hit still unknown at its own recorded
        /// close instant is judged late without changing the committed timestamp.</summary>
        public sealed class LidTimeline
        {
            /// <summary>
            /// Sequence number of the bite this state belongs to; a new number clears the other
            /// fields.
            /// </summary>
            int _seq;
            /// <summary>
            /// _sawUnknownHit records that the lid was already shown on the no-hit timeline;
            /// _decided makes the late-hit check run only once per bite.
            /// </summary>
            bool _sawUnknownHit, _decided;
            /// <summary>
            /// Frozen close start for a late hit; −1 when not in use.
            /// </summary>
            float _lateClose = -1;

            /// <summary>Lid angle for the observer's latest reading of a bite.</summary>
			public float Angle(int seq, LidMove move, float elapsed, float hit,
				float openStart = BiteOpenStart)
            {
                // The first bite can use sequence 0 without a reset, because the fields start
                // already cleared.
                if (seq != _seq) { _seq = seq; _sawUnknownHit = _decided = false; _lateClose = -1; }
				// Moves other than a bite read straight from LidAngleAt and keep no per-bite
				// state.
				if (move != LidMove.Bite) return LidAngleAt(move, elapsed, 0, BiteOpenStart);
				float close = BiteCloseStart(-1, openStart);
                // Written as !(hit >= 0) so that NaN is also treated as an unknown hit.
                if (!(hit >= 0))
                {
                    // Non-finite time is an observer fault, not evidence for or against a hit.
                    if (elapsed >= 0 && !float.IsInfinity(elapsed)) _sawUnknownHit = true;
                    return LidAngleAt(move, elapsed, close, openStart);
                }
                float committed = BiteCloseStart(hit, openStart);
                // At openStart .32, suppose the observer shows the lid open at .9 with no hit,
                // then learns of a hit at .4. Its committed close, .62, has already passed, so the
                // close is frozen at min(.9, 1.22) = .9 and the lid closes from 55° over .9 to
                // 1.15 s. Using .62 alone would jump straight to rest, since .9 ≥ .87.
                if (!_decided) {
                    _decided = true;
                    // A hit that arrives after its committed close keeps the close already under way.
                    if (_sawUnknownHit && committed < elapsed) _lateClose = Math.Min(elapsed, close);
                }
                return LidAngleAt(move, elapsed,
					_lateClose >= 0 ? _lateClose : committed, openStart);
            }
        }

        /// <summary>A chomp yields while a bite is still running.</summary>
		public static bool ChompYields(LidMove current, float elapsed) =>
			current == LidMove.Bite && elapsed >= 0 && elapsed < 1.97f;

		/// <summary>Only the owner of a wild, living coffer with moves enabled may bite.</summary>
		public static bool BiteEligible(bool movesOn, bool owner, bool tamed, bool dead) =>
			movesOn && owner && !tamed && !dead;

		/// <summary>Hop toward a seen target when alerted, grounded and idle, once the hop
		/// interval has passed and the target is beyond bite reach.</summary>
		public static bool Hops(bool movesOn, bool alerted, bool seesTarget, bool grounded, bool busy,
			float sinceHop, float distance) =>
			movesOn && alerted && seesTarget && grounded &&
				!busy && sinceHop >= HopInterval && distance > BiteAiRange;

		/// <summary>Launch velocity toward the target's centre.
		/// `reach` is the move's own horizontal authority, clamped through its stand-off band.</summary>
		public static void LeapVelocity(float distance, float radius, float reach,
			float gravity, out float forward, out float up)
		{
			// Negative or non-finite inputs are set to 0, and gravity falls back to 9.81.
			if (!Finite(distance) || distance < 0) distance = 0;
			if (!Finite(radius) || radius < 0) radius = 0;
			if (!Finite(gravity) || gravity <= 0) gravity = 9.81f;
			// Aims to land LeapStandOff short of the target's edge, with travel capped at reach;
			// distance 5, radius .5 and reach 2.5 give travel 3.6, capped to 2.5, so forward is
			// 6.25.
			float travel = distance - radius - LeapStandOff;
			travel = travel < 0 ? 0 : travel > reach ? reach : travel;
			forward = travel / HopTime;
			// Half of g·t as vertical speed puts the peak at HopTime/2 and returns to launch
			// height at HopTime; at 9.81 this is about 1.96.
			up = gravity * HopTime * .5f;
		}

		/// <summary>The hinge at the box's lower back edge, from its centre and extents.</summary>
		public static void HingePoint(float cx, float cy, float cz, float ex, float ey, float ez,
			out float x, out float y, out float z)
		{
			bool live = Finite(cx) && Finite(cy) && Finite(cz) && Finite(ex) && Finite(ey) &&
				Finite(ez) && ex >= 0 && ey >= 0 && ez >= 0;
			// The lower back edge is the centre minus the y and z extents; invalid input yields
			// the origin.
			x = live ? cx : 0; y = live ? cy - ey : 0; z = live ? cz - ez : 0;
		}

		static float Lerp(float from, float to, float t) => from + (to - from) * t;
		static float Smooth(float t)
		{
			// The same smoothstep as CofferMotionRules.Ramp, applied to a t that is already
			// normalised.
			t = t < 0 ? 0 : t > 1 ? 1 : t; return t * t * (3 - 2 * t);
		}
		static bool Finite(float v) => !float.IsNaN(v) && !float.IsInfinity(v);

		/// <summary>
		/// Unknown ints, including 2, become None.
		/// </summary>
		public static LidMove Decode(int value) => value == (int)LidMove.Bite ? LidMove.Bite :
			value == (int)LidMove.Chomp ? LidMove.Chomp : value == (int)LidMove.Lash ? LidMove.Lash :
			value == (int)LidMove.Slam ? LidMove.Slam : LidMove.None;
		/// <summary>Seconds to milliseconds; invalid or negative input gives zero.</summary>
		public static long ToMillis(double seconds) =>
			double.IsNaN(seconds) || double.IsInfinity(seconds) || seconds < 0 ?
				0 : (long)(seconds * 1000);
		/// <summary>
		/// Rebuilds seconds since a millisecond start. A startMs of 0 or less, which is what
		/// ToMillis gives for invalid time, reads as unknown (−1). A start in the future gives a
		/// negative elapsed, which LidAngleAt treats as rest.
		/// </summary>
		public static float Elapsed(double nowSeconds, long startMs) => startMs > 0 &&
			!double.IsNaN(nowSeconds) && !double.IsInfinity(nowSeconds) ?
			(float)(nowSeconds - startMs / 1000d) : -1;
	}
}
