using System;

namespace CyriBex.Creatures
{
    /// <summary>
    /// Pure rules with no game calls, used by the patches and checkable on their own.
    /// </summary>
    public static class EliteMutationRules
    {
        public const float DevourReach = 2f, DevourPreyShare = 0.5f;
        public const float DevourGrowthPerMeal = 0.08f;
        public const float DevourSlowPerMeal = 0.04f;
        public const float DevourMaxHealthPerMeal = 60f, DevourMaxDamagePerMeal = 12f;
        public const int DevourHuntMeals = 2;

        public const float CloneRange = 12f, CloneCooldown = 12f, CloneHealthShare = .15f;
        private const float CloneRevealRange = 64f;
        public const int MaxClonesPerPeer = 8;

        /// <summary>
        /// M132 needs combat AI and the ability to hide, M130 and M131 need combat AI, and every
        /// other id is allowed.
        /// </summary>
        public static bool AllowsCarrier(string id, bool combatAI, bool canHide)
        {
            return id == "M132" ? combatAI && canHide : combatAI || (id != "M130" && id != "M131");
        }

        /// <summary>
        /// Clamps the meal count to 0..ClampLevel(level).
        /// </summary>
        public static int Meals(int level, int meals)
        {
            return Math.Max(0, Math.Min(EliteRules.ClampLevel(level), meals));
        }

        /// <summary>
        /// Prey health must be finite, positive and at most half the carrier's: a 400 hp carrier
        /// may devour 200 hp prey but not 201 hp prey. The prey must also be strictly smaller, and
        /// the meals eaten must stay below the level cap.
        /// </summary>
        public static bool CanDevour(int level, int meals, bool eligiblePrey, float preyHealth, float carrierHealth, float preyRadius, float carrierRadius)
        {
            return level > 0 && Meals(level, meals) < EliteRules.ClampLevel(level) && eligiblePrey &&
                Positive(preyHealth) && Positive(carrierHealth) && preyHealth <= carrierHealth * .5f &&
                Positive(preyRadius) && Positive(carrierRadius) && preyRadius < carrierRadius;
        }

        /// <summary>
        /// For example, 300 times 0.5 gives 150, then capped; a non-finite or non-positive amount
        /// gives 0.
        /// </summary>
        public static float MealBonus(float amount, float share, float cap)
        {
            return Positive(amount) ? Math.Min(amount * share, cap) : 0f;
        }

        /// <summary>
        /// Three saved meals at 60 each allow up to 180, never more than the amount itself.
        /// </summary>
        public static float SavedMealBonus(float amount, int meals, float perMeal = DevourMaxHealthPerMeal)
        {
            return Positive(amount) ? Math.Min(amount, meals * perMeal) : 0f;
        }

        public static float NativeMaximum(float baseHealth, int level, float multiplier)
        {
            return baseHealth * level * multiplier;
        }

        /// <summary>
        /// A NaN, negative or infinite meal bonus adds nothing.
        /// </summary>
        public static float DisplayedMaximum(float nativeMaximum, float meal)
        {
            return nativeMaximum + Meal(meal);
        }

        /// <summary>
        /// Removes the meal bonus from stored health and floors the result at 0.
        /// </summary>
        public static float ClampBaseline(float storedHealth, float meal)
        {
            float native = storedHealth - Meal(meal);
            return native > 0f ? native : 0f;
        }

        private static float Meal(float meal)
        {
            return meal > 0f && !float.IsPositiveInfinity(meal) ? meal : 0f;
        }

        /// <summary>
        /// The sender must be non-zero and own the object; blocked or non-positive hits do not
        /// count.
        /// </summary>
        public static bool CorrosionContact(long sender, long owner, bool blocked, float damage)
        {
            return sender != 0 && sender == owner && !blocked && Positive(damage);
        }

        /// <summary>
        /// Returns afterNative unchanged unless durability actually fell from a positive value.
        /// Extra wear plus a share of max is taken off. Items destroyed when broken keep at least
        /// min(before, max, 1). Example: before 50, after 48, max 100, multiplier 2, share 0.01
        /// gives corrosion 3 and a result of 45.
        /// </summary>
        public static float CorrodedDurability(float before, float afterNative, float max, bool destroysWhenBroken, float wearMultiplier, float maxShare)
        {
            if (!Positive(max) || !Positive(before) || afterNative < 0f || !(afterNative < before)) return afterNative;
            float floor = destroysWhenBroken ? Math.Min(before, Math.Min(max, 1f)) : 0f;
            float corrosion = (before - afterNative) * (wearMultiplier - 1f) + max * maxShare;
            return Math.Max(floor, Math.Min(max, afterNative - corrosion));
        }

        /// <summary>
        /// Levels below 2 give 0 uses, levels 2 and 3 give 1, and level 4 or higher gives 2.
        /// </summary>
        public static int CloneUses(int level)
        {
            return level < 2 ? 0 : level >= 4 ? 2 : 1;
        }

        /// <summary>
        /// Cloning needs a use left, no active clone, fewer than 8 decoys owned, and the ready time
        /// reached.
        /// </summary>
        public static bool CanClone(int level, int used, bool active, int ownedDecoys, double now, double readyAt)
        {
            return used >= 0 && used < CloneUses(level) && !active && ownedDecoys < MaxClonesPerPeer && now >= readyAt;
        }

        public static bool KeepClone(bool enabled, bool parentAlive, bool parentTamed, bool matchesParent, double now, double deadline)
        {
            return enabled && parentAlive && !parentTamed && matchesParent && deadline > now;
        }

        /// <summary>
        /// The reveal range is 64 m, compared as a squared distance of at most 4096. Negative or
        /// NaN distances fail.
        /// </summary>
        public static bool AcceptCloneReveal(long sender, long victimOwner, bool ownsCarrier, bool sameDecoy, float distanceSquared)
        {
            return sender != 0L && sender == victimOwner && ownsCarrier && sameDecoy && distanceSquared >= 0f && distanceSquared <= CloneRevealRange * CloneRevealRange;
        }

        public static bool SuppressCloneLoot(bool marked)
        {
            return marked;
        }

        /// <summary>
        /// NaN fails the first comparison, so NaN and both infinities count as not positive.
        /// </summary>
        private static bool Positive(float value)
        {
            return value > 0f && !float.IsInfinity(value);
        }
    }
}
