/*
 * Builds a comma-separated list of boss aspect ids from a configured slot count and star level. It
 * also filters stored lists back into that shape and answers combat questions by looking up
 * membership in the list string. Roll and Normalize share the Compatible exclusion pairs, so
 * neither output holds an excluded pair or a repeated id. Every combat helper calls Has, which
 * caches a parsed set for each string instance. The generic class keeps one normalized selection
 * for each id and prefab, filled once from stored data or from a fresh roll.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace CyriBex.Creatures
{
	public static class BossAspectRules
	{
		public const int MaximumBaseSlots = 2, MaximumSlots = 6;
		/// <summary>
		/// Longer selection strings are refused outright: Normalize returns empty and Has returns
		/// false.
		/// </summary>
		const int MaximumSelectionLength = 128;
		public const float EnragedAttackSpeed = 1.2f;
		public static readonly string[] Available = new string[]
		{
			"Colossal", "Brutal", "Enraged", "Nightfall", "Elementalist", "Reflective", "Shielded", "Adaptive",
			"Fixated", "Bountiful", "Portalbound", "Phantom", "Mending", "Tethered", "Summoner", "Twin",
			"Stormbound", "Gravitic", "Echoing", "Earthshaker", "Sundering", "Draining", "DeathThroes", "BonePlated",
			"Steadfast", "Unshakable", "Devourer", "Wintry", "Hexing", "Warcaller", "EmberTrail"
		};
		public static readonly string[] Elements = new string[] { "Fire", "Frost", "Lightning", "Poison" };
		/// <summary>
		/// The configured count is clamped to 0..2 before the star bonus is added, so configured 5
		/// counts as 2, and the sum is then capped at six.
		/// </summary>
		public static int Slots(int configured, int stars = 0)
		{
			return Math.Min(MaximumSlots, Math.Max(0, Math.Min(MaximumBaseSlots, configured)) + BossStarRules.Clamp(stars));
		}
		/// <summary>
		/// Each pick removes itself and every remaining aspect incompatible with it, so the loop
		/// can end early with fewer entries than slots once the pool is empty. Elementalist draws a
		/// second random value for its element: 0.6 times four is 2.4, which gives Lightning.
		/// </summary>
		public static string Roll(int slots, Func<string, bool> enabled, Func<float> random)
		{
			int count = Math.Min(MaximumSlots, slots);
			if(count <= 0) return "";
			List<string> pool = new List<string>();
			foreach(string aspect in Available) if(enabled(aspect)) pool.Add(aspect);
			List<string> rolled = new List<string>();
			for(int i = 0; i < count && pool.Count > 0; i++)
			{
				int union = Index(random(), pool.Count);
				string id = pool[union];
				pool.RemoveAt(union);
				pool.RemoveAll(other=>!Compatible(id, other));
				if(id == "Elementalist") id += "." + Elements[Index(random(), Elements.Length)];
				rolled.Add(id);
			}
			return string.Join(",", rolled);
		}
		/// <summary>
		/// Clamps to just under 1 so a random value of exactly 1 picks the last index instead of
		/// overrunning. With five entries, 1.0 gives 4, while NaN and negatives give 0.
		/// </summary>
		static int Index(float value, int count)
		{
			return float.IsNaN(value) ? 0 : (int)(Math.Max(0.0, Math.Min(0.999999, value)) * count);
		}
		public static bool Compatible(string first, string second)
		{
			return !Excluded(first, second) && !Excluded(second, first);
		}
		/// <summary>
		/// The pairs are order-sensitive, but Compatible checks both directions, so each pair
		/// excludes the other either way round.
		/// </summary>
		static bool Excluded(string first, string second)
		{
			return first == "Draining" && second == "Sundering"
				|| first == "Unshakable" && second == "Brutal"
				|| first == "Warcaller" && second == "Summoner"
				|| first == "Steadfast" && second == "Shielded";
		}
		/// <summary>
		/// The first entry of each id is kept. Elementalist needs exactly one known element suffix
		/// and other ids need none, and an entry incompatible with an earlier kept one is dropped,
		/// so "Brutal,Brutal,Unshakable" becomes "Brutal".
		/// </summary>
		public static string Normalize(string raw)
		{
			if(string.IsNullOrEmpty(raw) || raw.Length > MaximumSelectionLength) return "";
			List<string> kept = new List<string>();
			HashSet<string> seen = new HashSet<string>();
			foreach(string entry in raw.Split(','))
			{
				string[] parts = entry.Split('.');
				string id = parts[0];
				if(Array.IndexOf(Available, id) < 0 || seen.Contains(id)) continue;
				if(id == "Elementalist" ? parts.Length != 2 || Array.IndexOf(Elements, parts[1]) < 0 : parts.Length != 1) continue;
				if(kept.Exists(other=>!Compatible(id, other))) continue;
				seen.Add(id); kept.Add(entry);
				if(kept.Count == MaximumSlots) break;
			}
			return string.Join(",", kept);
		}
		/// <summary>
		/// Keyed by string instance, so each selection is split once and its cached set is released
		/// when the string is collected.
		/// </summary>
		static readonly ConditionalWeakTable<string, HashSet<string>> Membership = new ConditionalWeakTable<string, HashSet<string>>();
		public static bool Has(string selection, string aspect)
		{
			if(string.IsNullOrEmpty(selection) || selection.Length > MaximumSelectionLength || aspect == null) return false;
			return Membership.GetValue(selection, ReadMembership).Contains(aspect);
		}
		/// <summary>
		/// Adds each whole entry plus every prefix before a dot, so "Elementalist.Fire" matches
		/// both "Elementalist" and "Elementalist.Fire".
		/// </summary>
		static HashSet<string> ReadMembership(string selection)
		{
			HashSet<string> members = new HashSet<string>(StringComparer.Ordinal);
			foreach(string entry in selection.Split(','))
			{
				members.Add(entry);
				for(int dot = entry.IndexOf('.'); dot >= 0; dot = entry.IndexOf('.', dot + 1))
					members.Add(entry.Substring(0, dot));
			}
			return members;
		}
		/// <summary>
		/// Produces display text only; the input is not normalized and must not be null.
		/// </summary>
		public static string Names(string selection)
		{
			return selection.Replace(",", " · ").Replace("Elementalist.", "Elementalist ")
				.Replace("DeathThroes", "Death Throes").Replace("BonePlated", "Bone-plated").Replace("EmberTrail", "Ember Trail");
		}
		public static float Health(string selection) { return Has(selection, "Colossal") ? 1.5f : 1f; }
		public static float Size(string selection) { return Has(selection, "Colossal") ? 1.3f : 1f; }
		public static float Movement(string selection) { return Has(selection, "Colossal") ? 0.75f : 1f; }
		/// <summary>
		/// Enrage starts strictly below 30% health, so exactly 0.30 is not enraged.
		/// </summary>
		public static bool Enraged(string selection, float healthFraction) { return Has(selection, "Enraged") && healthFraction < 0.30f; }
		public static float AttackSpeed(string selection, float healthFraction) { return Enraged(selection, healthFraction) ? EnragedAttackSpeed : 1f; }
		public static float AnimationSpeed(string selection, bool inAttack, float healthFraction) { return inAttack ? AttackSpeed(selection, healthFraction) : 1f; }
		/// <summary>
		/// Only flips between 1 and the enraged speed, and returns false when the values are
		/// already equal within a relative tolerance, so repeated calls stop rewriting the same
		/// value.
		/// </summary>
		public static bool ShouldSetAnimationSpeed(string selection, float current, float desired)
		{
			// Retain Valheim's below-threshold pause and new non-attack animations, but stop overwriting equivalent speed.
			return Has(selection, "Enraged") && current >= 0.01f && (desired == EnragedAttackSpeed && Math.Abs(current - 1f) < 0.000001f || desired == 1f && Math.Abs(current - EnragedAttackSpeed) < 0.000001f) && Math.Abs(current - desired) > 0.000001f * Math.Max(Math.Abs(current), Math.Abs(desired));
		}
		/// <summary>
		/// The factors multiply: Brutal plus enraged at night with Nightfall gives 1.25 × 1.3 × 1.2
		/// = 1.95.
		/// </summary>
		public static float Outgoing(string selection, float healthFraction, bool night)
		{
			return (Has(selection, "Brutal") ? 1.25f : 1f) * (Enraged(selection, healthFraction) ? 1.3f : 1f) * (night && Has(selection, "Nightfall") ? EnragedAttackSpeed : 1f);
		}
		public static bool StaggerApplies(bool dodgeable, bool dodgeInvincible, bool dead, bool teleporting, bool cutscene)
		{
			// Never establish or refresh a stagger on a boss Valheim itself leaves untouchable or
			// disqualified from one (dodgeInvincible / !dodgeable / CanBeStaggered's dead|teleport|cutscene).
			return !(dead || teleporting || cutscene) && !(dodgeable && dodgeInvincible);
		}
		public static float Stagger(string selection, float current) { return Stagger(selection, current, true); }
		/// <summary>
		/// When the stagger applies, Brutal raises the value to at least 100, so 40 becomes 100 and
		/// 150 stays 150.
		/// </summary>
		public static float Stagger(string selection, float current, bool applies)
		{
			return applies && Has(selection, "Brutal") ? Math.Max(100f, current) : current;
		}
		public static float Incoming(string selection, bool night) { return night && Has(selection, "Nightfall") ? 0.75f : 1f; }
		public static float ElementBonus(string selection, float damage) { return Has(selection, "Elementalist") ? Math.Max(0f, damage) * 0.2f : 0f; }
		public static float Reflect(string selection, bool ranged, float taken) { return Reflect(selection, ranged, taken, 1f); }
		/// <summary>
		/// Only melee hits reflect: 15% of the non-negative damage taken, divided by a positive
		/// difficulty scale, so 100 taken at scale 2 reflects 7.5. A scale of zero or less leaves
		/// the amount undivided.
		/// </summary>
		public static float Reflect(string selection, bool ranged, float taken, float difficultyScale)
		{
			if(ranged || !Has(selection, "Reflective")) return 0f;
			float reflected = Math.Max(0f, taken) * 0.15f;
			return difficultyScale > 0f ? reflected / difficultyScale : reflected;
		}
		// The shield tops up only after twenty seconds without damage.
		public static float ShieldCapacity(string selection, float maximum) { return Has(selection, "Shielded") ? Math.Max(0f, maximum) * 0.25f : 0f; }
		/// <summary>
		/// A negative remaining value also yields full capacity; otherwise remaining is clamped
		/// into 0..capacity.
		/// </summary>
		public static float Shield(float capacity, float remaining, double quietSeconds) { return remaining < 0f || quietSeconds >= 20.0 ? capacity : Math.Min(capacity, Math.Max(0f, remaining)); }
		/// <summary>
		/// Negative damage and shield count as zero. For example, 30 damage against a shield of 20
		/// leaves the shield at 0 and returns 10 to pass through.
		/// </summary>
		public static float Absorb(float damage, ref float shield)
		{
			float absorbed = Math.Min(Math.Max(0f, damage), Math.Max(0f, shield));
			shield -= absorbed;
			return Math.Max(0f, damage) - absorbed;
		}
		/// <summary>
		/// Non-positive damage never replaces the target; otherwise it changes once the window has
		/// ended or when a hit at least matches the hardest one recorded.
		/// </summary>
		public static bool ReplaceFixation(double now, double until, float hardest, float damage) { return damage > 0f && (now >= until || damage >= hardest); }
		public static bool FixatedSenses(bool canHear, bool canSee) { return canHear || canSee; }
		public static double FixationUntil(double now) { return now + 15.0; }
		public static float FixationDamage(bool samePlayer, double now, double until) { return samePlayer && now < until ? 1.25f : 1f; }
		public static bool PortalBlocked(bool alive, bool engaged, float distanceSquared) { return alive && engaged && distanceSquared <= 2500f; }
		public static double PhantomNext(double now) { return now + 20.0; }
		public static double PhantomUntil(double now) { return now + 1.0; }
		public static bool PhantomActive(double now, double until) { return now < until; }
		/// <summary>
		/// A next time of zero or less means no jump is scheduled.
		/// </summary>
		public static bool PhantomDue(double now, double next) { return next > 0.0 && now >= next; }
		/// <summary>
		/// The square root spreads points evenly over the 10-unit disc instead of bunching them at
		/// the centre; a random value of 0.25 gives radius 5.
		/// </summary>
		public static float PhantomRadius(float random) { return 10f * (float)Math.Sqrt(Math.Max(0f, Math.Min(1f, random))); }
		public static bool PhantomDistance(float squared) { return squared <= 100f; }
		public static bool PhantomGroundBand(float height, float originY) { return Math.Abs(height - originY) <= 3f; }
		public static bool PhantomSubmerged(float liquidLevel, float groundHeight, float swimDepth) { return liquidLevel > groundHeight + Math.Max(0f, swimDepth); }
		public static bool PhantomClearPath(bool lineBlocked) { return !lineBlocked; }
		public static float PhantomFlyerHeight(float groundHeight, float y) { return Math.Max(y, groundHeight + 2f); }
		/// <summary>
		/// The squared horizontal offset must be within 40 units squared, or within the origin's
		/// own squared horizontal distance from zero if that is larger.
		/// </summary>
		public static bool PhantomNearAnchor(float dx, float dz, float originX, float originZ) { return dx * dx + dz * dz <= Math.Max(1600f, originX * originX + originZ * originZ); }
	}
	public sealed class BossAspectAuthorityRules<T>
	{
		/// <summary>
		/// Maps each id to the prefab value it was first observed with and its normalized
		/// selection.
		/// </summary>
		readonly Dictionary<T, KeyValuePair<int, string>> _rolls = new Dictionary<T, KeyValuePair<int, string>>();
		public IEnumerable<T> Ids { get { return _rolls.Keys; } }
		public bool TryRead(T id, int prefab, out string selection)
		{
			selection = "";
			KeyValuePair<int, string> roll;
			if(!_rolls.TryGetValue(id, out roll) || roll.Key != prefab) return false;
			selection = roll.Value; return true;
		}
		/// <summary>
		/// An id already stored with a different prefab yields empty and is not rerolled until
		/// Remove or Clear. Otherwise the stored data (when disk is true) or a fresh roll is
		/// normalized and kept.
		/// </summary>
		public string Observe(T id, int prefab, bool disk, string asserted, Func<string> roll)
		{
			string selection;
			if(TryRead(id, prefab, out selection)) return selection;
			if(_rolls.ContainsKey(id)) return "";
			selection = BossAspectRules.Normalize(disk ? asserted : roll());
			_rolls.Add(id, new KeyValuePair<int, string>(prefab, selection));
			return selection;
		}
		public void Remove(T id) { _rolls.Remove(id); }
		public void Clear() { _rolls.Clear(); }
		// Only the peer whose server identifies it as owner may apply a boss creation package.
		public static bool CanApply(long sender, long server, bool owner, bool isServer)
		{
			return server != 0L && sender == server && owner && !isServer;
		}
		/// <summary>
		/// A negative storedStars counts as nothing stored unless rolled or hasSelection holds;
		/// null and empty strings compare equal.
		/// </summary>
		public static bool NeedsStamp(bool rolled, bool hasSelection, string stored, int storedStars, string canonical, int canonicalStars)
		{
			return (rolled || hasSelection || storedStars >= 0) && ((stored ?? "") != (canonical ?? "") || storedStars != canonicalStars);
		}
	}
}
