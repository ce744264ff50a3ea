/*
 * Pure rules for the Rimehide creature's frost shell and its slam. The shell's Stage runs from 0
 * to 3. Advance refills and keeps the shell, Strip removes one stage on strong fire or lightning
 * hits, and the stage scales physical damage and tint. The slam passes through SlamSelect, an
 * optional warning, SlamDue at its due time, and then a wave whose growing front WaveVictim checks
 * each tick. ReplacePostBlockCall rewrites IL to route one pushback call through the shell.
 */
namespace CyriBex.Creatures;

using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using CyriBex.Creatures.Content;
using static System.Math;

public static class RimehideMoveRules {
	public const String Prefab = "MW_RimehideJotun";
	public const Double StripCooldown = 0.6;
	/// <summary>
	/// Stage -1 counts as unset and becomes a full shell of 3 in Advance. CalmSince -1 means no
	/// calm period is being timed.
	/// </summary>
	public struct Shell { public Int32 Stage; public Double NextStrip, CalmSince; }
	public const Double CalmReset = 60;
	public const Single StripThreshold = 5;
	public const String SlamName = "Rimehide Slam";
	public const Double SlamLead = 1.35;
	public const Double SlamCooldown = 2 * 8;
	public const Double WaveDuration = .6, EventGrace = .5;
	public const Single SlamRadius = 3, WaveRadius = 6, SlamBlunt = 35, WaveFrost = 20;
	public const Double SlamRetry = 2;

	public static Boolean SlamDonor(String name) { return name == "MW_AtkRimehideSword_cleave" || name == "MW_AtkRimehideAxe_cleave"; }
	public static Boolean SlamEligible(Boolean enabled, Boolean owner, Boolean alive, Boolean tame, Boolean target, Double now, Double next) { return enabled && owner && alive && !tame && target && Finite(now) && Finite(next) && now >= next; }
	/// <summary>
	/// Checks run in order, so a starting slam is always Native even while another is pending. A
	/// pending slam refuses every other request.
	/// </summary>
	public static RimehideSlamChoice SlamSelect(Boolean starting, Boolean pending, Boolean secondary, String weapon, Boolean enabled, Boolean warnings, Boolean owner, Boolean alive, Boolean tame, Boolean creatureTarget, Boolean busy, Double now, Double next) {
		if (starting) return RimehideSlamChoice.Native;
		if (pending) return RimehideSlamChoice.Refuse;
		if (secondary || weapon != SlamName || !enabled || !warnings || busy) return RimehideSlamChoice.Native;
		// Passes true for enabled because it was already tested above.
		if (!SlamEligible(true, owner, alive, tame, creatureTarget, now, next)) return RimehideSlamChoice.Native;
		return RimehideSlamChoice.Warn;
	}
	public static RimehideSlamChoice SlamAfterWarning(Boolean ringShown) { return ringShown ? RimehideSlamChoice.Refuse : RimehideSlamChoice.Native; }
	/// <summary>
	/// For example, at now 10 a shown ring gives 26, while a failed warning retries at 12.
	/// </summary>
	public static Double SlamNext(Double now, Boolean ringShown) { return now + (ringShown ? SlamCooldown : SlamRetry); }
	public static RimehideSlamStep SlamDue(Boolean started, Boolean sameWeapon, Double now, Double due) {
		// With due 5, now 5.6 is past the 0.5 s grace and cancels. Now 5.2, not yet started and
		// with the same weapon, starts.
		if (!Finite(now) || !Finite(due) || now > due + EventGrace) return RimehideSlamStep.Cancel;
		if (now < due || started) return RimehideSlamStep.Wait;
		return sameWeapon ? RimehideSlamStep.Start : RimehideSlamStep.Cancel;
	}
	public static Single WaveHeight(Single distance) { return Math.Max(.75F, CreatureSignatureRules.Rise(distance)); }
	public static Boolean SoundDonor(Boolean hasAudioSource, Int32 clips) { return hasAudioSource && clips > 0; }
	/// <summary>
	/// Scales the roll to an index and clamps it. With 4 clips, roll 0.99 gives 3 and roll 1.0 also
	/// gives 3; NaN gives 0.
	/// </summary>
	public static Int32 ClipIndex(Int32 clips, Single roll) { return clips > 0 && !Single.IsNaN(roll) ? Max(0, Min(clips - 1, (Int32)(roll * clips))) : 0; }
	public static Boolean SlamEvent(Boolean pending, Boolean sameOwner, Boolean eligible, Double now, Double due) { return pending && sameOwner && eligible && Finite(now) && Finite(due) && now >= due && now <= due + EventGrace; }
	/// <summary>
	/// Grows linearly to WaveRadius over WaveDuration; elapsed 0.3 gives 0.5 × 6 = 3.
	/// </summary>
	public static Single WaveFront(Double elapsed) { return Finite(elapsed) ? (Single)(Max(0, Min(1, elapsed / WaveDuration)) * WaveRadius) : 0; }
	/// <summary>
	/// Hits only enemies with a clear path whose distance lies between the previous front and the
	/// current front (capped at 6), within 50° of facing. HashSet.Add returns false for an id
	/// already hit, so each victim counts once.
	/// </summary>
	public static Boolean WaveVictim<T>(HashSet<T> victims, T id, Single distance, Single previous, Single front, Single facingDot, Boolean enemy, Boolean clearPath) {
		if (!enemy || !clearPath || !Finite(distance) || !Finite(previous) || !Finite(front) || !Finite(facingDot) ||
			distance < Max(0, previous) || distance > Min(WaveRadius, front) || facingDot < Cos(50 * Math.PI / 180)) return false;
		return victims.Add(id);
	}
	/// <summary>
	/// Returns previous unchanged when it already equals seconds; otherwise it rounds, so 1.5 s
	/// becomes 15,000,000 ticks. The checked cast throws OverflowException on overflow.
	/// </summary>
	public static Int64 StoredTicks(Double seconds, Int64 previous) { return seconds != previous / (Double)TimeSpan.TicksPerSecond ? checked((Int64)Math.Round(seconds * TimeSpan.TicksPerSecond)) : previous; }

	public static Boolean ExcludeStrip(Boolean burning, Int32 toolTier) { return burning || toolTier == -21000 || toolTier == -21001; }
	/// <summary>
	/// Rolls back after a failed install. If the rollback also fails, one warning carries both
	/// messages. It returns false in either case.
	/// </summary>
	public static Boolean TryInstallShell(Action install, Action rollback, Action<String> warn) {
		try { install(); return true; } catch (Exception e) {
			try { rollback(); } catch (Exception cleanup) { warn(e.Message + "; unpatch failed: " + cleanup.Message); return false; }
			warn(e.Message); return false;
		}
	}
	public static Int32 ClampStage(Int32 stage) { return Max(0, Min(3, stage)); }
	/// <summary>
	/// Stage 3 leaves 0.4 of the damage, while stage 0 leaves all of it.
	/// </summary>
	public static Single PhysicalMultiplier(Int32 stage) { return 1F - .2F * ClampStage(stage); }
	public static Single TintWeight(Int32 stage) { return .06F * ClampStage(stage); }
	/// <summary>
	/// Blends the elite tint first, then layers the shell tint at up to 0.18 weight.
	/// </summary>
	public static Single TintChannel(Single basis, Single elite, Single eliteWeight, Single shell, Int32 stage) { return EliteVisualRules.Blend(EliteVisualRules.Blend(basis, elite, eliteWeight), shell, TintWeight(stage)); }
	public static void ReducePhysical(Int32 stage, ref Single blunt, ref Single slash, ref Single pierce) {
		Single multiplier = PhysicalMultiplier(stage);
		blunt *= multiplier; slash *= multiplier; pierce *= multiplier;
	}
	static Boolean Finite(Double value) { return !Double.IsNaN(value) && !Double.IsInfinity(value); }
	/// <summary>
	/// Taming empties the shell. Disabling only stops the calm timer. Otherwise the stage is
	/// clamped, and 60 s without alert refills it to 3.
	/// </summary>
	public static Shell Advance(Shell state, Double now, Boolean enabled, Boolean alerted, Boolean tamed) {
		if (!Finite(now)) return state;
		if (tamed) { state.Stage = 0; state.CalmSince = -1; return state; }
		if (!enabled) { state.CalmSince = -1; return state; }
		state.Stage = state.Stage == -1 ? 3 : ClampStage(state.Stage);
		// Pulls a far-future NextStrip back to at most one cooldown from now.
		if (!Finite(state.NextStrip) || state.NextStrip > now + StripCooldown) state.NextStrip = now + StripCooldown;
		if (alerted) state.CalmSince = -1;
		else if (!Finite(state.CalmSince) || state.CalmSince < 0 || state.CalmSince > now) state.CalmSince = now;
		else if (now - state.CalmSince >= CalmReset) state.Stage = 3;
		return state;
	}
	/// <summary>
	/// For example, a non-DoT hit with fire 6 at or after NextStrip drops stage 3 to 2, blocks
	/// further strips for 0.6 s and restarts the calm timer.
	/// </summary>
	public static Boolean Strip(ref Shell state, Double now, Single fire, Single lightning, Boolean damageOverTime) {
		if (!Finite(now) || damageOverTime || ClampStage(state.Stage) == 0 || !Finite(state.NextStrip) || now < state.NextStrip || (!(Finite(fire) && fire >= StripThreshold)) && (!(Finite(lightning) && lightning >= StripThreshold))) return false;
		state.Stage = ClampStage(state.Stage) - 1;
		state.NextStrip = now + StripCooldown;
		state.CalmSince = -1;
		return true;
	}
	/// <summary>
	/// The method is an iterator, so both checks throw only when the result is first enumerated. It
	/// then yields every instruction, swapping the single pushback call for a static call to
	/// shellAndPushback on a copy of that instruction.
	/// </summary>
	public static IEnumerable<CodeInstruction> ReplacePostBlockCall(IEnumerable<CodeInstruction> instructions, MethodInfo pushback, MethodInfo shellAndPushback) {
		if (pushback == null || shellAndPushback == null) throw new InvalidOperationException("Frost shell patch target missing");
		List<CodeInstruction> il = new List<CodeInstruction>(instructions);
		Int32 calls = il.FindAll(i => i.Calls(pushback)).Count;
		if (calls != 1) throw new InvalidOperationException("Frost shell requires one post-block pushback call; found " + calls);
		foreach (CodeInstruction instruction in il) {
			if (instruction.Calls(pushback)) yield return new CodeInstruction(instruction) { opcode = System.Reflection.Emit.OpCodes.Call, operand = shellAndPushback };
			else yield return instruction;
		}
	}
}
