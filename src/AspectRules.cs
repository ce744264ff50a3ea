/*
 * Rules for boss aspects. The code rolls up to two aspect ids from an enabled pool, puts stored
 * selections into canonical form, tests membership, and turns a selection into multipliers and
 * timings for health, size, damage, stagger, shields, fixation and phantom blinks. A selection is
 * a comma-separated string such as "Brutal,Elementalist.Fire", where Elementalist carries one
 * element after a dot. Roll and Normalize produce this form. Has reads it without allocating, and
 * the per-aspect multipliers gate on Has. BossAspectAuthorityRules keeps one normalized selection
 * per id and prefab, so a repeated observation returns the first result instead of rolling again.
 */
using System;
using System.Collections.Generic;

namespace CyriBex.Creatures
{
    public static class BossAspectRules
    {
        /// <summary>
        /// Caps the slot count in Slots, the loop in Roll and the number of entries Normalize
        /// keeps.
        /// </summary>
        public const int MaximumSlots = 2;
        /// <summary>
        /// AttackSpeed returns this value, and ShouldSetAnimationSpeed compares against it exactly,
        /// so both stay in step.
        /// </summary>
        public const float EnragedAttackSpeed = 1.2f;

        /// <summary>
        /// Roll fills its pool in this order and picks by index. Normalize rejects any id missing
        /// here, and the picker shows one toggle per entry in this order.
        /// </summary>
        public static readonly string[] Available =
        {
            "Colossal", "Brutal", "Enraged", "Nightfall", "Elementalist", "Reflective", "Shielded",
            "Adaptive", "Fixated", "Bountiful", "Portalbound",
            "Phantom", "Mending", "Tethered", "Summoner", "Twin",
            "Stormbound", "Gravitic",
            "Echoing", "Earthshaker", "Sundering", "Draining", "DeathThroes", "BonePlated", "Steadfast", "Unshakable", "Devourer", "Wintry", "Hexing", "Warcaller", "EmberTrail",
        };
        /// <summary>
        /// The only suffixes accepted after "Elementalist." by Normalize and Description, and the
        /// set Roll draws from.
        /// </summary>
        public static readonly string[] Elements = { "Fire", "Frost", "Lightning", "Poison" };

        public static int Slots(int configured, int stars = 0)
        {
            // A configured value of zero or less gives 0 slots, whatever the stars. Otherwise the
            // configured value is capped at 2, stars clamped to 0..5 are added, and the total is
            // capped at 2 again. For example, configured 1 with stars 0 gives 1, configured 1 with
            // stars 1 gives 2, and configured 5 with stars 3 gives 2.
            return configured > 0 ? Math.Min(MaximumSlots, Math.Min(MaximumSlots, configured) + Math.Max(0, Math.Min(5, stars))) : 0;
        }

        public static string Roll(int slots, Func<string, bool> enabled, Func<float> random)
        {
            // Only aspects the predicate accepts are eligible. If none are enabled, the result is
            // an empty string.
            List<string> pool = new List<string>();
            foreach (string aspect in Available)
                if (enabled(aspect))
                    pool.Add(aspect);
            List<string> chosen = new List<string>();
            // The requested slot count is clamped to 0..MaximumSlots, and the loop also stops
            // early once exclusions have emptied the pool.
            for (int slot = 0; slot < Math.Min(MaximumSlots, Math.Max(0, slots)) && pool.Count > 0; slot++)
            {
                // Each slot calls random once, plus one more call when Elementalist is picked.
                int index = Index(random(), pool.Count);
                string id = pool[index];
                pool.RemoveAt(index);
                // Dropping every aspect incompatible with the pick keeps excluded pairs out of the
                // second slot. For example, picking Draining removes Sundering from the pool.
                pool.RemoveAll(other => !Compatible(id, other));
                if (id == "Elementalist")
                    id += "." + Elements[Index(random(), Elements.Length)];
                chosen.Add(id);
            }
            return string.Join(",", chosen);
        }

        // A random source may return its endpoints or NaN. Clamp before using
        // the value as an index.
        private static int Index(float value, int count)
        {
            if (float.IsNaN(value))
                return 0;
            // The upper clamp keeps a value of 1 from indexing past the end. For example, with
            // count 4, the value 1 becomes 0.999999 × 4 = 3.999996, which truncates to 3. Negative
            // values give 0.
            return (int)(Math.Max(0.0, Math.Min(0.999999, value)) * count);
        }

        // Relationships are symmetric.
        public static bool Compatible(string first, string second)
        {
            // Excluded lists each pair in one direction only, so checking both orders makes
            // Compatible("Sundering", "Draining") false as well.
            return !Excluded(first, second) && !Excluded(second, first);
        }

        private static bool Excluded(string first, string second)
        {
            if (first == "Draining" && second == "Sundering") return true;
            // Brutal forces stagger; Unshakable forbids it.
            if (first == "Unshakable"      && second == "Brutal")   return true;
            if (first == "Warcaller" && second == "Summoner") return true;
            return first == "Steadfast" && second == "Shielded";
        }

        public static string Normalize(string raw)
        {
            // An empty input or one longer than 80 characters yields an empty selection.
            if (string.IsNullOrEmpty(raw) || raw.Length > 80)
                return "";
            List<string> result = new List<string>();
            HashSet<string> seen = new HashSet<string>();
            foreach (string entry in raw.Split(','))
            {
                string[] parts = entry.Split('.');
                // The id enters the seen set before its suffix is checked, so a rejected entry
                // still blocks the same id later. For example,
                // "Elementalist.Foo,Elementalist.Fire" yields "".
                if (Array.IndexOf(Available, parts[0]) < 0 || !seen.Add(parts[0]))
                    continue;
                // Elementalist must carry exactly one known element, and every other id must carry
                // no dot at all.
                if (parts[0] == "Elementalist"
                        ? parts.Length != 2 || Array.IndexOf(Elements, parts[1]) < 0
                        : parts.Length != 1)
                    continue;
                result.Add(entry);
                // Keeps the first two valid entries in input order. For example,
                // "Brutal,Foo,Brutal,Elementalist.Fire,Colossal" becomes
                // "Brutal,Elementalist.Fire".
                if (result.Count == MaximumSlots)
                    break;
            }
            return string.Join(",", result);
        }

        // Whole-label membership (not substring). ',' and '.' bound identifiers.
        // Allocation-free with short-circuit, so it is safe in hot per-frame/per-hit
        // paths.
        public static bool Has(string selection, string aspect)
        {
            // Walks each comma-delimited entry. An entry matches when it equals the aspect or
            // starts with the aspect followed by '.'. For example, in "Elementalist.Fire,Brutal"
            // both "Elementalist" and "Brutal" match, but "Brut" does not, because the character
            // after it is 'a', not '.'.
            if (string.IsNullOrEmpty(selection) || aspect == null)
                return false;
            int start = 0;
            // Using <= lets a trailing empty entry be scanned. The loop ends when start passes the
            // length by one.
            while (start <= selection.Length)
            {
                int end = selection.IndexOf(',', start);
                if (end < 0) end = selection.Length;
                int length = end - start;
                if (length >= aspect.Length &&
                    string.CompareOrdinal(selection, start, aspect, 0, aspect.Length) == 0 &&
                    (length == aspect.Length || selection[start + aspect.Length] == '.'))
                    return true;
                start = end + 1;
            }
            return false;
        }

        public static string Names(string selection)
        {
            // Converts a selection for display only. For example, "Brutal,Elementalist.Fire"
            // becomes "Brutal · Elementalist Fire". The result is not valid input for Has or
            // Normalize.
            return selection.Replace(",", " · ").Replace("Elementalist.", "Elementalist ")
                .Replace("DeathThroes", "Death Throes").Replace("BonePlated", "Bone-plated").Replace("EmberTrail", "Ember Trail");
        }

        public static float Health(string selection)
        {
            // Colossal alone drives health, size and movement. Any selection without it leaves
            // each factor at 1.
            return Has(selection, "Colossal") ? 1.5f : 1f;
        }

        public static float Size(string selection)
        {
            return Has(selection, "Colossal") ? 1.3f : 1f;
        }

        public static float Movement(string selection)
        {
            return Has(selection, "Colossal") ? 0.75f : 1f;
        }

        public static bool Enraged(string selection, float healthFraction)
        {
            // The comparison is strict, so a boss at exactly 30% health is not yet enraged.
            return Has(selection, "Enraged") && healthFraction < 0.3f;
        }

        public static float AttackSpeed(string selection, float healthFraction)
        {
            return Enraged(selection, healthFraction) ? EnragedAttackSpeed : 1f;
        }

        // Applied only while the boss is inside an attack.
        public static float AnimationSpeed(string selection, bool inAttack, float healthFraction)
        {
            // Outside an attack, an enraged boss still animates at the normal rate.
            return inAttack ? AttackSpeed(selection, healthFraction) : 1f;
        }

        // Only a transition between the normal and the enraged rate is written.
        public static bool ShouldSetAnimationSpeed(string selection, float current, float desired)
        {
            // Without Enraged nothing is written. A current speed below 0.01 is also left
            // untouched.
            if (!Has(selection, "Enraged") || current < 0.01f)
                return false;
            // Only a move from one of the two known rates to the other qualifies. For example,
            // current 1 with desired 1.2 writes, while current 0.5 with desired 1.2 does not, so
            // other speeds are left alone.
            if (desired == EnragedAttackSpeed && Math.Abs(current - 1f) < 0.000001f ||
                desired == 1f && Math.Abs(current - EnragedAttackSpeed) < 0.000001f)
                return Math.Abs(current - desired) > 0.000001f * Math.Max(Math.Abs(current), Math.Abs(desired));
            return false;
        }

        public static float Outgoing(string selection, float healthFraction, bool night)
        {
            // The factors multiply. For example, a Brutal boss below 30% health that is also
            // Enraged deals 1.25 × 1.30 = 1.625 times damage, and an Enraged Nightfall boss at
            // night below 30% deals 1.30 × 1.2 = 1.56 times.
            return (Has(selection, "Brutal") ? 1.25f : 1f)
                * (Enraged(selection, healthFraction) ? 1.30f : 1f)
                * (night && Has(selection, "Nightfall") ? 1.2f : 1f);
        }

        // Whether a stagger reaches the target at all.
        public static bool StaggerApplies(bool dodgeable, bool dodgeInvincible, bool dead, bool teleporting, bool cutscene)
        {
            // Dodge invincibility blocks only dodgeable staggers. Death, teleport or a cutscene
            // block every stagger.
            return !(dead || teleporting || cutscene || (dodgeable && dodgeInvincible));
        }

        public static float Stagger(string selection, float current)
        {
            return Stagger(selection, current, true);
        }

        public static float Stagger(string selection, float current, bool applies)
        {
            if (!applies)
                return current;
            if (Has(selection, "Brutal"))
                return Math.Max(100f, current);
            return current;
        }

        public static float Incoming(string selection, bool night)
        {
            return night && Has(selection, "Nightfall") ? 0.75f : 1f;
        }

        public static float ElementBonus(string selection, float damage)
        {
            // Negative damage adds nothing. For example, 50 damage adds 10.
            return Has(selection, "Elementalist") ? Math.Max(0f, damage) * 0.2f : 0f;
        }

        public static float Reflect(string selection, bool ranged, float taken)
        {
            return Reflect(selection, ranged, taken, 1f);
        }

        public static float Reflect(string selection, bool ranged, float taken, float difficultyScale)
        {
            if (ranged || !Has(selection, "Reflective"))
                return 0f;

            // Remove the difficulty scale so it returns 15% of the unscaled damage.
            float final = Math.Max(0f, taken) * 0.15f;
            // For example, 200 taken at scale 2 gives 30 / 2 = 15. A scale of zero or below leaves
            // the unscaled 30.
            return difficultyScale > 0f ? final / difficultyScale : final;
        }

        public static float ShieldCapacity(string selection, float maximum)
        {
            // For example, a maximum of 1000 gives a 250-point shield. Negative maxima give 0.
            return Has(selection, "Shielded") ? Math.Max(0f, maximum) * 0.25f : 0f;
        }

        public static float Shield(float capacity, float remaining, double quietSeconds)
        {
            // A negative remaining value and 20 quiet seconds both restore full capacity.
            // Otherwise the remaining value is clamped to 0..capacity. For example, with capacity
            // 250, remaining 80 after 5 s stays 80, but after 20 s it becomes 250.
            return remaining < 0f || quietSeconds >= 20d ? capacity : Math.Min(capacity, Math.Max(0f, remaining));
        }

        public static float Absorb(float damage, ref float shield)
        {
            // For example, damage 100 against shield 30 absorbs 30, leaves the shield at 0 and
            // returns 70. Negative damage absorbs nothing and returns 0.
            float absorbed = Math.Min(Math.Max(0f, damage), Math.Max(0f, shield));
            shield -= absorbed;
            return Math.Max(0f, damage) - absorbed;
        }

        public static bool ReplaceFixation(double now, double until, float hardest, float damage)
        {
            // A hit of zero or less never replaces the target. Otherwise the fixation moves when
            // the lock has expired or the hit ties or beats the hardest one.
            return damage > 0f && (now >= until || damage >= hardest);
        }

        public static bool FixatedSenses(bool canHear, bool canSee)
        {
            return canHear || canSee;
        }

        public static double FixationUntil(double now)
        {
            return now + 15d;
        }

        public static float FixationDamage(bool samePlayer, double now, double until)
        {
            return samePlayer && now < until ? 1.25f : 1f;
        }

        public static bool PortalBlocked(bool alive, bool engaged, float distanceSquared)
        {
            // 2500 is 50 squared, so blocking covers a radius of 50 around a live, engaged boss.
            return alive && engaged && distanceSquared <= 2500f;
        }

        public static double PhantomNext(double now) { return now + 20d; }
        public static double PhantomUntil(double now) { return now + 1d; }
        public static bool PhantomActive(double now, double until) { return now < until; }
        /// <summary>
        /// A next time of zero or less never counts as due.
        /// </summary>
        public static bool PhantomDue(double now, double next) { return next > 0d && now >= next; }
        // Area-uniform radial draw: sqrt(u) needs no rejection loop.
        public static float PhantomRadius(float random) { return 10f * (float)Math.Sqrt(Math.Max(0f, Math.Min(1f, random))); }
        /// <summary>
        /// 100 is 10 squared, matching the 10-unit maximum of PhantomRadius.
        /// </summary>
        public static bool PhantomDistance(float squared) { return squared <= 100f; }
        public static bool PhantomGroundBand(float height, float originY) { return Math.Abs(height - originY) <= 3f; }
        public static bool PhantomSubmerged(float liquidLevel, float groundHeight, float swimDepth)
        {
            // A negative swim depth is treated as 0.
            return liquidLevel > groundHeight + Math.Max(0f, swimDepth);
        }
        public static bool PhantomClearPath(bool lineBlocked)
        {
            return !lineBlocked;
        }
        // Keeps a flyer at least 2 above the ground.
        public static float PhantomFlyerHeight(float groundHeight, float y)
        {
            return Math.Max(y, groundHeight + 2f);
        }
        public static bool PhantomNearAnchor(float dx, float dz, float originX, float originZ)
        {
            // The allowed squared horizontal offset is at least 1600, which is 40 squared, and
            // grows with the origin's own squared distance from zero. For example, an origin at
            // (30, 40) allows 2500.
            return dx * dx + dz * dz <= Math.Max(1600f, originX * originX + originZ * originZ);
        }
    }

    /// <summary>
    /// Keeps one canonical selection per id, tied to the prefab it was first seen with, so repeated
    /// observations agree until Remove or Clear drops the entry.
    /// </summary>
    public sealed class BossAspectAuthorityRules<T>
    {
        private readonly Dictionary<T, KeyValuePair<int, string>> _rolls = new Dictionary<T, KeyValuePair<int, string>>();

        public IEnumerable<T> Ids { get { return _rolls.Keys; } }

        public bool TryRead(T id, int prefab, out string selection)
        {
            selection = "";
            KeyValuePair<int, string> value;
            // A stored id with a different prefab reads as absent, and selection stays "".
            if (!_rolls.TryGetValue(id, out value) || value.Key != prefab)
                return false;
            selection = value.Value;
            return true;
        }

        // The first observation of an id records its selection; a later one with
        // a different prefab gets none.
        public string Observe(T id, int prefab, bool disk, string asserted, Func<string> roll)
        {
            string existing;
            if (TryRead(id, prefab, out existing))
                return existing;
            // An id already held under another prefab gets no aspects, and its stored entry is not
            // overwritten.
            if (_rolls.ContainsKey(id))
                return "";
            // When disk is true, roll is not called. Both sources pass through Normalize, so
            // stored values are always canonical or "".
            string result = BossAspectRules.Normalize(disk ? asserted : roll());
            _rolls.Add(id, new KeyValuePair<int, string>(prefab, result));
            return result;
        }

        public void Remove(T id)
        {
            _rolls.Remove(id);
        }

        public void Clear()
        {
            _rolls.Clear();
        }

        public static bool CanApply(long sender, long server, bool owner, bool isServer)
        {
            // Applies only when a known nonzero server sent the message, this peer owns the
            // object, and this peer is not itself the server.
            return server != 0L && sender == server && owner && !isServer;
        }

        public static bool NeedsStamp(
            bool rolled, bool hasSelection, string stored, int storedStars,
            string canonical, int canonicalStars)
        {
            // With nothing rolled, no selection and a negative stored star count, nothing is
            // stamped. Otherwise a stamp is needed when the text differs, with null treated as "",
            // or when the stars differ.
            if (!rolled && !hasSelection && storedStars < 0)
                return false;
            return (stored ?? "") != (canonical ?? "") || storedStars != canonicalStars;
        }
    }
}
