/*
 * Holds more slot readers and small gates that take plain positions, times, health values and
 * flags from the caller and return a yes/no answer or a clamped amount. The Brood chain rules
 * build on BroodCopies and BroodHealthFraction and are keyed by a generation number the caller
 * passes in. The trail, root and screech gates need the caller to keep the last drop point,
 * cooldown times and time since a root ended, and to pass them in on every call.
 */
using System.Collections.Generic;

namespace CyriBex.Creatures
{
    // Every mutation's three numbers, owned in one place. Split from MutationRules.cs, which holds
    // the ladder assembly and the dials; nothing here assembles a ladder.
    public static partial class MutationRules
    {
        /// <summary>
        /// Pestilent's slot C, read under the Miasmic name; slots A and B are its damage per second
        /// and radius.
        /// </summary>
        public static float MiasmicTrailSeconds(IList<string> ids) =>
            TryDef(ids, IdPestilent, out MutationDef d) ? d.C : 0f;

        // @behaviour trailDropDue
        public static bool TrailDropDue(
            bool haveLast,
            float lastX,
            float lastZ,
            float x,
            float z,
            float spacing
        )
        {
            // With no earlier drop point, the first call is always due.
            if (!haveLast)
                return true;
            float dx = x - lastX;
            float dz = z - lastZ;
            // Compares squared distances, so no square root is needed: with spacing 2.5, a move
            // from (0,0) to (1.5,2) gives 2.25 + 4 = 6.25, exactly 2.5², which counts as due.
            return dx * dx + dz * dz >= spacing * spacing;
        }

        // contract: downward-generational-propagation
        public static bool SuppressSplinterDrops(int storedGeneration) => storedGeneration > 0;

        /// <summary>
        /// Both splinter checks treat any generation above 0 as a spawn, and generation 0 as the
        /// creature that started the chain.
        /// </summary>
        public static bool SplinterNeverElite(int storedGeneration) => storedGeneration > 0;

        // The rule a Brood death is judged by, so it is pure and headless-testable like the gates
        public static bool CanSplit(bool master, bool mutationOn, bool owner, int copies) =>
            master && mutationOn && owner && copies > 0;

        // "Two at death, then one," so the total a Brood can ever produce is bounded and down the
        // pack it falls until it stops
        public static int SplinterCopies(IList<string> ids, int generation)
        {
            // The count shrinks by the generation and stops at SplinterMaxGeneration: with
            // BroodCopies at 2, generation 0 gives 2, generation 1 gives max(1, 1) = 1, and
            // generation 2 gives 0. A negative generation acts as 0, and a base of 0 always gives
            // 0.
            int baseCount = BroodCopies(ids);
            return baseCount > 0 && generation < SplinterMaxGeneration
                ? System.Math.Max(1, baseCount - System.Math.Max(0, generation))
                : 0;
        }

        // Multiplicative down the chain, so a child spawns smaller than its parent did
        public static float SplinterHealthFraction(IList<string> ids, int generation)
        {
            float fraction = BroodHealthFraction(ids);
            // The fraction is raised to the power of generation + 1: with 0.5, generation 0 gets
            // 0.5 and generation 1 gets 0.25. A fraction of 0 or less returns 0 before Pow is
            // reached.
            return fraction <= 0f ? 0f : (float)System.Math.Pow(fraction, System.Math.Max(0, generation) + 1);
        }

        /// <summary>
        /// Bloated's slots B and C are read here; slot A goes into HealthMultiplier.
        /// </summary>
        public static float BloatedDamage(IList<string> ids) =>
            TryDef(ids, IdBloated, out MutationDef d) ? d.B : 0f;

        public static float BloatedRadius(IList<string> ids) =>
            TryDef(ids, IdBloated, out MutationDef d) ? d.C : 0f;

        public static float GrievingDamageReduction(IList<string> ids) =>
            TryDef(ids, IdGrieving, out MutationDef d) ? d.A : 0f;

        public static float GrievingSeconds(IList<string> ids) =>
            TryDef(ids, IdGrieving, out MutationDef d) ? d.B : 0f;

        public static float GrievingRadius(IList<string> ids) =>
            TryDef(ids, IdGrieving, out MutationDef d) ? d.C : 0f;

        public static float ReflexCooldownSeconds(IList<string> ids) =>
            TryDef(ids, IdReflex, out MutationDef d) ? d.A : 0f;

        public static float DreadStaminaRegenCut(IList<string> ids) =>
            TryDef(ids, IdDread, out MutationDef d) ? d.A : 0f;

        public static float DreadRadius(IList<string> ids) =>
            TryDef(ids, IdDread, out MutationDef d) ? d.B : 0f;

        public static float WardingHumDamageReduction(IList<string> ids) =>
            TryDef(ids, IdWardingHum, out MutationDef d) ? d.A : 0f;

        public static float WardingHumRadius(IList<string> ids) =>
            TryDef(ids, IdWardingHum, out MutationDef d) ? d.B : 0f;

        public static float RenewingHealFraction(IList<string> ids) =>
            TryDef(ids, IdRenewing, out MutationDef d) ? d.A : 0f;

        public static float RenewingRadius(IList<string> ids) =>
            TryDef(ids, IdRenewing, out MutationDef d) ? d.B : 0f;

        public static float QuickeningSpeedBonus(IList<string> ids) =>
            TryDef(ids, IdQuickening, out MutationDef d) ? d.A : 0f;

        public static float QuickeningRadius(IList<string> ids) =>
            TryDef(ids, IdQuickening, out MutationDef d) ? d.B : 0f;

        public static float WitheringDamageCut(IList<string> ids) =>
            TryDef(ids, IdWithering, out MutationDef d) ? d.A : 0f;

        public static float WitheringRadius(IList<string> ids) =>
            TryDef(ids, IdWithering, out MutationDef d) ? d.B : 0f;

        public static float VigilRadius(IList<string> ids) =>
            TryDef(ids, IdVigil, out MutationDef d) ? d.A : 0f;

        public static float GrimPallRegenCut(IList<string> ids) =>
            TryDef(ids, IdGrimPall, out MutationDef d) ? d.A : 0f;

        public static float GrimPallRadius(IList<string> ids) =>
            TryDef(ids, IdGrimPall, out MutationDef d) ? d.B : 0f;

        public static float NumbingAttackSpeedCut(IList<string> ids) =>
            TryDef(ids, IdNumbing, out MutationDef d) ? d.A : 0f;

        public static float NumbingRadius(IList<string> ids) =>
            TryDef(ids, IdNumbing, out MutationDef d) ? d.B : 0f;

        public static float VeiledPackDetectionCut(IList<string> ids) =>
            TryDef(ids, IdVeiledPack, out MutationDef d) ? d.A : 0f;

        public static float VeiledPackRadius(IList<string> ids) =>
            TryDef(ids, IdVeiledPack, out MutationDef d) ? d.B : 0f;

        public static float BlinkerCooldownSeconds(IList<string> ids) =>
            Has(ids, IdBlinker) && MutationCatalog.TryGet(IdBlinker, out MutationDef d) ? d.B : 0f;

        /// <summary>
        /// Slot C is the lower bound that BlinkerDue is given; the upper bound is the fixed
        /// BlinkerMaxRange, not a catalogue slot.
        /// </summary>
        public static float BlinkerMinRange(IList<string> ids) =>
            Has(ids, IdBlinker) && MutationCatalog.TryGet(IdBlinker, out MutationDef d) ? d.C : 0f;

        // @effect blinkerTeleport
        // min <= distance <= max, so a target already inside the floor is left to melee.
        public static bool BlinkerDue(
            bool hasTarget,
            float targetDistance,
            float now,
            float next,
            float minRange
        ) =>
            hasTarget
            && now >= next
            && targetDistance >= minRange
            && targetDistance <= BlinkerMaxRange;

        /// <summary>
        /// Knockback is blocked at any health, while stagger below depends on the health share.
        /// </summary>
        public static bool ResoluteBlocksKnockback(IList<string> ids) => Has(ids, IdResolute);

        /// <summary>
        /// Blocks stagger only while the health share is strictly above slot A: with A of 0.5, 60
        /// of 100 blocks and 50 of 100 does not. A max of 0 or less never blocks.
        /// </summary>
        public static bool ResoluteBlocksStagger(IList<string> ids, float health, float maxHealth) =>
            Has(ids, IdResolute) && maxHealth > 0f && health / maxHealth > ResoluteHealthThreshold(ids);

        // One definition for both screeches, so the two cannot drift
        public static float ScreechThreshold(IList<string> ids, string id) =>
            TryDef(ids, id, out MutationDef d) ? d.B : 0f;

        public static float ScreechRadius(IList<string> ids, string id) =>
            TryDef(ids, id, out MutationDef d) ? d.C : 0f;

        /// <summary>
        /// Needs the cooldown time reached and one hit at or above the threshold share of max
        /// health: a threshold of 0.25 with a max of 200 needs a hit of 50. The 0 that
        /// ScreechThreshold returns without the mutation never fires.
        /// </summary>
        public static bool ScreechTriggered(float damage, float maxHealth, float threshold, float now, float next)
        {
            return threshold > 0f && maxHealth > 0f && now >= next && damage >= maxHealth * threshold;
        }

        // @effect creatureStaminaRegenMult
        // The Veil's clamp: read beside the dial's regen scale, never in place of it.
        public static float FrostStaminaRegen(float multiplier, bool inFrostField) =>
            inFrostField ? multiplier * FrostStaminaCut : multiplier;

        // contract: trail-field-regen
        // One second's regen while standing on its own trail, clamped so it never overshoots.
        public static float FrostHeal(float health, float maxHealth, bool inOwnTrail)
        {
            // With a max of 200 a call heals 2, but at health 199 only the missing 1 is returned.
            if (!inOwnTrail || maxHealth <= 0f || health >= maxHealth)
                return 0f;
            float heal = maxHealth * FrostHealPerSecond;
            return heal < maxHealth - health ? heal : maxHealth - health;
        }

        public static float FlameIgniteDamage(IList<string> ids) =>
            TryDef(ids, "M82", out MutationDef d) ? d.A : 0f;

        /// <summary>
        /// distanceSqr is checked against the squared radius; players and other factions are never
        /// reached, and a radius of 0 reaches nothing.
        /// </summary>
        public static bool HowlReaches(bool sameFaction, bool isPlayer, float distanceSqr, float radius) =>
            sameFaction && !isPlayer && radius > 0f && distanceSqr <= radius * radius;

        public static float SnaggingRootSeconds(IList<string> ids) =>
            TryDef(ids, IdSnagging, out MutationDef d) ? d.C : 0f;

        /// <summary>
        /// All or nothing: there is no new root while one is still running, or before
        /// RootLockoutSeconds have passed since the last one ended. Three seconds after a root
        /// ends, a request returns 0; at four seconds it returns the full request.
        /// </summary>
        public static float RootGrant(float requested, float rootLeft, float sinceRootEnded)
        {
            if (requested <= 0f || rootLeft > 0f || sinceRootEnded < RootLockoutSeconds)
                return 0f;
            return requested;
        }
    }
}
