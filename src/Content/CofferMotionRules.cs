/*
 * Turns a coffer's live state into one nine-channel pose per frame. A sleeping coffer gets the
 * closed shape; an awake one gets a breathing idle that authored keyframe clips override. Sample
 * builds the idle from a looping phase, then takes the first branch that applies: a running bite
 * with landing and flinch layered on top, a landing or hop, a flinch, the reveal, a hop lead-in,
 * or plain idle. Each clip is a sorted time table read by Curve, which eases between neighbouring
 * keys with Ramp and Blend. Bite stages read their times from CofferMoveRules.BiteCloseStart and
 * Duration, the same values that drive the lid angle.
 */
using System;

namespace CyriBex.Creatures.Content
{
    /// <summary>
    /// Pure Coffer motion vectors and value sampler. Runtime presentation evaluates only this data.
    /// </summary>
    public static class CofferMotionRules
    {
        public const string RevealKey = "MW_CofferReveal";
        public const string ProtectedHopKey = "MW_CofferProtectedHop";

        const double Tau = Math.PI * 2d;
        const uint SeedSpan = 4096u;
        const float RoamPeriod = 4f;
        const float RoamSway = 1.8f, RoamBreathe = 0.011f;
        const float RestAngle = 20f;
        public const float RevealTime = .84f, HitTime = .47f, HopSettle = .3f, ViewRange = 36f;

        /// <summary>
        /// Nine channels that are blended independently. The constructor defaults give the awake
        /// rest shape, with the lid at RestAngle and stretch 1, so table entries list only the
        /// leading channels they change.
        /// </summary>
        public readonly struct Pose
        {
            public readonly float Lid;
            public readonly float Pitch, Roll, Stretch, Lean;
            public readonly float Curl, Sway, Flick, Trail;
            public Pose(float lid = RestAngle, float pitch = 0, float roll = 0, float stretch = 1,
                float lean = 0, float curl = 0, float sway = 0, float flick = 0, float trail = 0)
            { Lid = lid; Pitch = pitch; Roll = roll; Stretch = stretch; Lean = lean; Curl = curl; Sway = sway; Flick = flick; Trail = trail; }
            
            /// <summary>
            /// Replaces only the lid angle, so body motion can come from a clip while the lid
            /// follows another source.
            /// </summary>
            internal Pose WithLid(float angle) => new Pose(angle, Pitch, Roll, Stretch, Lean, Curl, Sway, Flick, Trail);
        }

        /// <summary>
        /// Rest is the default pose; Closed shuts the lid to 0 and sets curl to 1, and is what a
        /// sleeping coffer returns.
        /// </summary>
        static readonly Pose Rest = new Pose(RestAngle), Closed = new Pose(0, 0, 0, 1, 0, 1);

        /// <summary>
        /// The last key is at .84 s, equal to RevealTime, so the reveal window in Sample spans the
        /// whole table.
        /// </summary>
        static readonly (float Time, Pose Value)[] Reveal =
        {
            (0,     Closed),
            (.08f,  new Pose(29, -7, 0, .99f, -.020f, .92f)),
            (.18f,  new Pose(58, -10, 2, 1.03f, -.050f, .38f, 0, .18f)),
            (.35f,  new Pose(40, -4, -3, 1.015f, .018f, 0, 0, .24f)),
            (.51f,  new Pose(24, 2, 2, .99f, .015f, 0, .48f)),
            (.68f,  new Pose(21, -1, -.7f, 1, 0, 0, .13f)),
            (.84f,  Rest)
        };

        /// <summary>
        /// The last key is at .47 s, equal to HitTime, the length of the hurt window in Sample.
        /// </summary>
        static readonly (float Time, Pose Value)[] Flinch =
        {
            (0,    Rest),
            (.08f, new Pose(2, -7, 3, .96f, -.052f, .99f)),
            (.17f, new Pose(0, -5, -2, .95f, -.063f, 1)),
            (.27f, new Pose(5, 1, 1.5f, .99f, -.021f, 1)),
            (.35f, new Pose(10, -1, -1, 1, 0, .86f)),
            (.47f, Rest)
        };

        /// <summary>Lift from rest into the hop.</summary>
        static readonly (float Time, Pose Value)[] Hop =
        {
            (-.08f, Rest),
            (0,     new Pose(RestAngle, 4, 1, .94f, -.015f, 0, 0, 0, .62f)),
            (.12f,  new Pose(45, 7, -1, 1.04f, .056f, 0, 0, 0, .92f)),
            (.26f,  new Pose(45, 9, -1, 1.025f, .063f, 0, 0, 0, 1)),
            (.42f,  new Pose(RestAngle, 4, 1, 1.01f, .047f, .28f))
        };

        /// <summary>
        /// The visible landing, a trough followed by a rebound.
        /// </summary>
        static readonly (float Time, Pose Value)[] Land =
        {
            (0,    new Pose(RestAngle, 4, -1, .94f, .047f, .28f)),
            (.09f, new Pose(RestAngle, -2, 1, 1.023f, .014f, 0, 0, .28f)),
            (.30f, Rest)
        };

        public static Pose Sample(bool awake, double now, int phaseSeed, float reveal, float hop,
            float landed, bool preload, float flinch, bool staggering,
            CofferMoveRules.LidMove move, float elapsed, float hit, float openStart, float lid)
        {
            // A sleeping coffer ignores every timer, including bite and hurt.
            if (!awake) return Closed;
            // The seed adds (seed mod 4096)/1024, just under 4 s, to the 4 s roam clock, so seeds
            // spread the breathing phase across the whole period; now 1 s with seed 0 gives a
            // phase of π/2.
            double phase = (now % RoamPeriod + (uint)phaseSeed % SeedSpan / 1024d) * (Tau /
                RoamPeriod);
            // Traced at phase π/2: wave is 1, so the lid lifts to 24° and stretch to 1.011;
            // heave is .5; pitch is 1.8·sin(π), which is 0.
            float wave = (1 - (float)Math.Cos(phase * 2)) / 2, heave = (1 - (float)Math.Cos(phase)) / 2;
            float rise = (float)Math.Sin(phase), settle = (float)Math.Max(0, Math.Sin(phase - .88));
            // Four squarings raise the clipped sine to the 16th power, leaving only a short flick
            // near its crest, .88 rad after the rise peak; at π/2, sin(.69) ≈ .64 shrinks to about
            // .0007.
            settle *= settle; settle *= settle; settle *= settle; settle *= settle;
            Pose idle = new Pose(RestAngle + 4 * wave, RoamSway * (float)Math.Sin(phase * 2),
                2 * rise, 1 + RoamBreathe * wave, .015f * rise, 0, heave, .28f * settle);
            // Landing covers the .3 s settle after touchdown or the first .6 s of the hop clock; a
            // negative timer means that stage is inactive.
            bool land = (landed >= 0 && landed < HopSettle) || (hop >= 0 && hop <= .6f);
            bool hurt = flinch >= 0 && flinch < HitTime;
            // A hurt coffer that is also staggering drops out of the reveal, so the flinch is not
            // masked.
            bool spotted = reveal >= 0 && reveal < RevealTime && !(hurt && staggering);
            // A bite keeps control past its nominal duration while the lid is still above rest, or
            // within .54 s of a hit, which is where Bite's recoil-to-idle blend ends.
            if (move == CofferMoveRules.LidMove.Bite && elapsed >= 0 &&
                (elapsed < CofferMoveRules.Duration(move, hit, openStart) || lid > RestAngle || (hit >= 0 && elapsed - hit < .54f)))
            {
                // An unfinished reveal still plays until the lid starts to open.
                if (spotted && elapsed < openStart) return Curve(Reveal, reveal, idle);
                // When the lid is back at rest and the first .18 s of opening have passed, it
                // eases to idle's lid between .37 and .54 s after the hit; with no hit (hit −1)
                // that window sits at negative time, so the ramp is already 1 and idle's lid
                // applies at once.
                float holding = lid > RestAngle || elapsed < openStart + CofferMoveRules.BiteOpenTime ? lid :
                    Mix(lid, idle.Lid, Ramp(elapsed, hit + .37f, hit + .54f));
                Pose value = Bite(elapsed, hit, openStart, holding, idle);
                if (land) {
                    Pose landing = landed >= 0 ? Curve(Land, landed, idle) : Curve(Hop, hop, idle);
                    // Layers the landing on the bite: the bite keeps lid, lean, curl and flick;
                    // pitch gains 45% of the landing pitch; roll and stretch come from the
                    // landing; trail is halved; sway drops to 0.
                    value = new Pose(value.Lid, value.Pitch + landing.Pitch * .45f,
                        landing.Roll, landing.Stretch, value.Lean, value.Curl, 0, value.Flick,
                        landing.Trail * .5f);
                }
                if (hurt) {
                    // Sampled against Rest rather than idle, and only 40% of its roll is added, so
                    // the bite shape stays readable.
                    Pose stagger = Curve(Flinch, flinch, Rest);
                    value = new Pose(value.Lid, value.Pitch, value.Roll + stagger.Roll * .4f,
                        value.Stretch, value.Lean, value.Curl, 0, value.Flick, value.Trail);
                }
                return value;
            }
            // Outside a bite, landing outranks hurt, reveal and the hop lead-in. The .42 s chomp
            // cut-off below equals the chomp's full length of .12 + .2 + .1 s.
            if (land) {
                Pose impact = landed >= 0 ? Curve(Land, landed, idle) : Curve(Hop, hop, idle);
                // Retain the live angle through an early chomp; otherwise the lid rests at idle.
                return impact.WithLid(move == CofferMoveRules.LidMove.Chomp && elapsed < .42f ? lid : idle.Lid);
            }
            if (hurt && !spotted) return Curve(Flinch, flinch, idle);
            if (spotted) return Curve(Reveal, reveal, idle);
            // Between hop .82 and .9 the clock is shifted into −.08..0 to play the Hop table's
            // lead-in crouch; hop .86 samples −.04, halfway through the segment, where Ramp also
            // gives .5.
            if (preload && hop >= .82f && hop < .9f) return Curve(Hop, hop - .9f, idle).WithLid(idle.Lid);
            return idle;
        }

        /// <summary>
        /// Body pose for a bite, with the caller's lid angle on every stage. Idle eases into a
        /// crouched closed pose until openStart, then opens over .18 s. With no hit it drifts back
        /// to idle over the natural close, 1.22 to 1.47 s at the default openStart of .32. After a
        /// hit it switches to the bitten pose, recoils by .26 s and returns to idle by .54 s.
        /// </summary>
        static Pose Bite(float elapsed, float hit, float openStart, float lid, Pose idle)
        {
            Pose closed = new Pose(lid, -8, 0, 1, -.056f, .45f), opening = new Pose(lid, 4, 0, 1.015f, .09f, .1f, 0, .22f, 0);
            Pose bitten = new Pose(lid, 10, -2, 1.025f, .139f, .32f);
            Pose recoil = new Pose(lid, -5, -1, .96f, -.036f, .66f);
            if (elapsed < openStart) return Blend(idle.WithLid(lid), closed, Ramp(elapsed, 0, openStart));
            if (hit < 0 || elapsed < hit)
            {
                // Hold open, then ease back toward the idle pose over the unhit close.
                float opened = Ramp(elapsed, openStart, openStart + CofferMoveRules.BiteOpenTime);
                return Blend(Blend(closed, opening, opened), idle.WithLid(lid),
                    Ramp(elapsed, CofferMoveRules.BiteCloseStart(-1, openStart),
                        CofferMoveRules.Duration(CofferMoveRules.LidMove.Bite, -1, openStart)));
            }
            // sinceHit is the time since contact; the bitten pose holds fully for .12 s because Ramp
            // stays 0 until then.
            float sinceHit = elapsed - hit;
            return sinceHit < .26f
                ? Blend(bitten, recoil, Ramp(sinceHit, .12f, .26f))
                : Blend(recoil, idle.WithLid(lid), Ramp(sinceHit, .26f, .54f));
        }

        // A health drop that leaves the creature alive starts a flinch.
        public static bool StartsFlinch(float previousHealth, float currentHealth) =>
            previousHealth > currentHealth && currentHealth > 0;
        /// <summary>
        /// No landing is marked in the first .28 s. The owner trusts its grounded flag; other
        /// observers accept .42 s (the Hop table's last key), or a near-level height change while
        /// stepping downward.
        /// </summary>
        public static bool MarksLanding(float elapsed, bool owner, bool grounded,
            float heightDelta, float step)
        {
            if (elapsed < .28f) return false;
            return owner ? grounded : elapsed >= .42f || (heightDelta <= .035f && step < 0);
        }

        /// <summary>A sorted, start-anchored value clock. Authored poses may differ in joint shape.</summary>
        static Pose Curve((float Time, Pose Value)[] frames, float at, Pose idle)
        {
            // Finds the first key later than at. Before the first key's time, Ramp clamps to 0 and
            // the opening key is returned; after the last key, the last key is returned as
            // authored.
            for (int i = 1; i < frames.Length; i++) {
                if (at >= frames[i].Time) continue;
                // A final key shaped like Rest (stretch 1, lid RestAngle) is replaced by the
                // caller's idle, so Reveal and Land end on the live breathing pose; Hop's last key
                // has stretch 1.01 and is kept.
                Pose target = i == frames.Length - 1 && frames[i].Value.Stretch == 1 && frames[i].Value.Lid == RestAngle ? idle : frames[i].Value;
                return Blend(frames[i - 1].Value, target, Ramp(at, frames[i - 1].Time, frames[i].Time));
            }
            return frames[frames.Length - 1].Value;
        }

        /// <summary>Cubic ease that starts and settles without a kink beside a timed impact.</summary>
        internal static float Ramp(float value, float start, float end)
        {
            // Smoothstep: t is clamped, then 3t² − 2t³, with zero slope at both ends; t .5 gives
            // .5 and t .25 gives about .156.
            float t = Clamp((value - start) / (end - start)); return t * t * (3 - 2 * t);
        }

        internal static float Clamp(float value) => Math.Max(0f, Math.Min(1, value));

        /// <summary>
        /// Every channel uses the same t.
        /// </summary>
        static Pose Blend(Pose a, Pose b, float t) => new Pose(Mix(a.Lid, b.Lid, t), Mix(a.Pitch, b.Pitch, t), Mix(a.Roll, b.Roll, t), Mix(a.Stretch, b.Stretch, t), Mix(a.Lean, b.Lean, t), Mix(a.Curl, b.Curl, t), Mix(a.Sway, b.Sway, t), Mix(a.Flick, b.Flick, t), Mix(a.Trail, b.Trail, t));

        static float Mix(float from, float to, float t) => from + (to - from) * t;
    }
}
