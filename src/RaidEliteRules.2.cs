/*
 * Decides whether a raid may keep an elite roll. A raid elite survives only when its boss is
 * defeated and the budget is unused; otherwise Limit returns the default Elite, and non-raid
 * spawns keep theirs unchanged. BossKey maps each listed biome value to a defeat key and gives
 * null for all others.
 */
namespace CyriBex.Creatures;

using System;

public static class RaidEliteRules {
	public static string BossKey(int biome) {
		switch (biome) {
		case 1: return "defeated_eikthyr";
		case 8: return "defeated_gdking";
		case 2: return "defeated_bonemass";
		case 4: return "defeated_dragon";
		case 16: return "defeated_goblinking";
		case 512: return "defeated_queen";
		case 32: return "defeated_fader";
		default: return null;
		}
	}
	/// <summary>
	/// Matches the bare name or the name followed by a space and more text, ignoring case, so
	/// "MWRaidEliteUsedX" does not match.
	/// </summary>
	public static bool IsBudgetKey(string name) { return name != null && (name.Equals("MWRaidEliteUsed", StringComparison.OrdinalIgnoreCase) || name.StartsWith("MWRaidEliteUsed ", StringComparison.OrdinalIgnoreCase)); }
	public static EliteRules.Elite Limit(EliteRules.Elite elite, bool raid, bool bossDefeated, bool used) { return !raid || Allowed(bossDefeated, used) ? elite : default(EliteRules.Elite); }
	public static bool Allowed(bool bossDefeated, bool used) { return bossDefeated && !used; }
}
