using System;

namespace CyriBex.Creatures
{
    /// <summary>
    ///     Pure rules for elite creatures: rolls, scaling, defence and loot. No game or Unity references,
    ///     so the policy can be tested without a running game.
    /// </summary>
    public static class EliteRules
    {
        /// <summary>Weight 70/25/5 picks among levels 1-3.</summary>
        public static readonly int[] LevelWeights = { 70, 25, 5 };

        /// <summary>
        /// Caps every level; the preset weight arrays are sized by it.
        /// </summary>
        public const int MaxLevel = 8;
        public const int DefaultMaxLevel = 3;

        /// <summary>Upper bound for a scaled drop amount.</summary>
        public const int DropCap = 100;

        /// <summary>Added health per level as a fraction of the base.</summary>
        public const float DefaultHealthStep = 1f;

        /// <summary>Percent of incoming damage a defending elite sheds per level.</summary>
        public const float DefaultDefensePercent = 15f;

        /// <summary>Least fraction of a hit the defence lets through.</summary>
        public const float DamageTakenFloor = 0.1f;

        /// <summary>Deadline the given number of seconds from now, never less than 0.1s away.</summary>
        public static double RevealDeadline(double networkNow, float seconds)
        {
            // A zero or negative duration still opens a 0.1 s window.
            return networkNow + Math.Max(0.1, seconds);
        }

        /// <summary>True while the deadline has not yet passed.</summary>
        public static bool Revealed(double networkNow, double deadline)
        {
            // Strict comparison: at the deadline itself the elite is no longer revealed.
            return networkNow < deadline;
        }

        /// <summary>A strike reveals a veiled elite only when the attacker is owned, is not a player, and the
        /// hit is neither the receiver's own nor produced by a mutation.</summary>
        public static bool RevealsOnStrike(bool ownedAttacker, bool attackerIsPlayer, bool selfHit,
            bool mutationHit, bool veiled)
        {
            return ownedAttacker && !attackerIsPlayer && !selfHit && !mutationHit && veiled;
        }

        /// <summary>True for a living, owned, non-player mob with a stored elite level.</summary>
        public static bool ShouldRefit(bool owner, bool player, bool dead, int storedLevel)
        {
            return owner && !player && !dead && storedLevel > 0;
        }

        /// <summary>Listed prefabs and the boss and training dummy factions never become elite.</summary>
        public static bool NeverElite(string prefab, string faction)
        {
            // Exact, case-sensitive matches only.
            return Array.IndexOf(NeverPrefabs, prefab) >= 0 || Array.IndexOf(NeverFactions, faction) >= 0;
        }

        public static Elite Roll(float chance, float gate, float level)
        {
            // Uses the three-level default weights.
            return Roll(chance, LevelWeights, gate, level);
        }

        /// <summary>Decides whether a mob is elite and at which level. Pure: <paramref name="gate"/> and <paramref name="level"/>
        /// are supplied by the caller (Unity random in game, a fixed point in tests).</summary>
        public static Elite Roll(float chance, int[] weights, float gate, float level)
        {
            // Elite only when gate falls below the clamped chance, so a chance of 1 or more makes
            // every gate below 1 elite.
            if (chance <= 0f || weights == null || gate >= Clamp01(chance))
                return new Elite { Mutations = Array.Empty<string>() };

            int total = 0;
            foreach (int w in weights)
                total += Math.Max(0, w);
            // The chance passed, but with no positive weight the mob still becomes a level-1
            // elite.
            if (total <= 0)
                return new Elite { Level = 1, Mutations = Array.Empty<string>() };

            // With weights 70/25/5, level 0.8 gives pick 80; the running sum passes 70, then
            // reaches 95 > 80, so level 2 is drawn.
            float pick = Clamp01(level) * total;
            int drawn = 1;
            int cumulative = 0;
            for (int i = 0; i < weights.Length; i++)
            {
                // Zero and negative slots are skipped, matching the total above; a level of 1
                // makes pick equal the total and lands on the last positive slot.
                if (weights[i] <= 0)
                    continue;
                cumulative += weights[i];
                drawn = i + 1;
                if (pick < cumulative)
                    break;
            }

            // Caps a draw from a weight array longer than eight slots.
            return new Elite { Level = Math.Min(MaxLevel, drawn), Mutations = Array.Empty<string>() };
        }

        public static int ClampLevel(int level)
        {
            return Math.Max(0, Math.Min(MaxLevel, level));
        }

        /// <summary>1 + step x level.</summary>
        public static float Step(int level, float step)
        {
            // Level 3 with step 1 gives 4; a negative step counts as 0.
            return 1f + Math.Max(0f, step) * ClampLevel(level);
        }

        /// <summary>
        ///     The level step times the mutations' health multiplier; a non-elite keeps its base health.
        /// </summary>
        public static float HealthMultiplier(int level, string[] mutations, float step)
        {
            // A non-elite keeps base health even when mutations are listed.
            if (ClampLevel(level) == 0)
                return 1f;
            return Step(level, step) * MutationRules.HealthMultiplier(mutations);
        }

        /// <summary>The configured value on the server, when the server sent one, or when the server lacks
        /// CyriBex; otherwise the declared default.</summary>
        public static float ServerOrDefault(bool isServer, bool serverValueArrived,
            bool serverLacksCyriBex, float value, float declaredDefault)
        {
            // Only a client still waiting on a server that runs CyriBex uses the declared
            // default.
            return (isServer || serverLacksCyriBex || serverValueArrived) ? value : declaredDefault;
        }

        /// <summary>Defence applies only to an elite that does not stand down and is neither tamed nor a boss.</summary>
        public static bool DefenseApplies(bool elite, bool standsDown, bool tamed, bool boss)
        {
            return elite && !standsDown && !tamed && !boss;
        }

        /// <summary>Fraction of damage kept after the per-level defence, never below zero.</summary>
        public static float DefenseKept(int level, float perLevel)
        {
            int clamped = ClampLevel(level);
            if (clamped <= 0)
                return 1f;
            // Level 3 at 0.15 sheds 0.45 and keeps 0.55; level 7 would shed 1.05, capped at 1 so
            // nothing is kept.
            double lifted = Math.Max(0.0, perLevel) * clamped;
            if (lifted > 1.0)
                lifted = 1.0;
            return (float)(1.0 - lifted);
        }

        /// <summary>Incoming damage with the defence applied. Zero or less yields zero, and the result is
        /// never taken below 10% of the hit.</summary>
        public static float DamageTaken(float damage, int level, float perLevel, bool apply,
            float factor, float flatOff)
        {
            // The negated test also sends NaN damage to zero.
            if (!(damage > 0f))
                return 0f;
            if (!apply)
                return damage;
            if (factor <= 0f)
                return 0f;
            // Damage 100 at level 2, perLevel 0.15, factor 1 and flatOff 5 gives 100 x 0.7 - 5 =
            // 65; at level 8 it drops below zero and the floor of 10 applies.
            float shaped = damage * DefenseKept(level, perLevel) * factor - Math.Max(0f, flatOff);
            float floor = damage * DamageTakenFloor;
            return shaped < floor ? floor : shaped;
        }

        public static float DamageMultiplier(int level, float step)
        {
            return Step(level, step);
        }

        public static float DropMultiplier(int level, float step)
        {
            return Step(level, step);
        }

        /// <summary>Speed comes only from a mutation; a plain level-1 elite runs at baseline.</summary>
        public static float SpeedMultiplier(int level, string[] mutations)
        {
            if (ClampLevel(level) <= 0)
                return 1f;
            return MutationRules.SpeedMultiplier(mutations);
        }

        public static float RegenRate(int level, string[] mutations)
        {
            if (ClampLevel(level) <= 0)
                return 0f;
            return MutationRules.RegenRate(mutations);
        }

        /// <summary>
        ///     A mob at or above full health ends at the new maximum; a wounded one keeps its proportion.
        /// </summary>
        public static float RescaleHealth(float health, float oldMax, float newMax)
        {
            if (newMax <= 0f)
                return 0f;
            // A non-positive old maximum would divide by zero, so the mob is set straight to the
            // new maximum.
            if (oldMax <= 0f || health >= oldMax)
                return newMax;
            // Health 50 of 100 rescaled to a maximum of 200 gives 100.
            return Math.Max(0f, Math.Min(newMax, newMax * (health / oldMax)));
        }

        /// <summary>
        ///     A base drop of 0 stays 0. The scaled amount never falls below the base and is capped at
        ///     <see cref="DropCap"/> unless the base already exceeds it.
        /// </summary>
        public static int ScaleDrop(int amount, float multiplier)
        {
            if (amount <= 0)
                return 0;
            // Multipliers below 1 count as 1; amount 3 at 2.5 gives 7.5, rounded to 8.
            int scaled = (int)Math.Round((double)(amount * Math.Max(1f, multiplier)), MidpointRounding.AwayFromZero);
            // Amount 60 at 2 gives 120, capped to 100; a base of 150 raises the cap to itself and
            // stays 150.
            return Math.Max(amount, Math.Min(Math.Max(amount, DropCap), scaled));
        }

        public static Affix ParseAffix(string name)
        {
            // Case-insensitive match on member names; null or unknown text gives Affix.None.
            foreach (Affix affix in Enum.GetValues(typeof(Affix)))
            {
                if (string.Equals(affix.ToString(), name, StringComparison.OrdinalIgnoreCase))
                    return affix;
            }
            return Affix.None;
        }

        private static float Clamp01(float v)
        {
            return v < 0f ? 0f : v > 1f ? 1f : v;
        }

        private static readonly string[] NeverPrefabs =
        {
            "GoblinDeepNorth",
            "DvergerDeepNorth",
            "ShadowPerson",
            "FallenWarrior",
        };

        private static readonly string[] NeverFactions =
        {
            "Boss",
            "TrainingDummy",
        };

        public struct Elite
        {
            public int Level;
            public string[] Mutations;

            /// <summary>
            /// Any positive level marks an elite; Roll returns level 0 for a non-elite.
            /// </summary>
            public bool Is => Level > 0;
            /// <summary>
            /// A null mutation list reads as empty.
            /// </summary>
            public string[] MutationIds => Mutations ?? Array.Empty<string>();
        }
    }
}
