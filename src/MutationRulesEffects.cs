/*
 * Turns the list of ids a creature carries into the numbers its effects use, by reading slots A, B
 * and C of catalogue rows. An id counts only if Has matches it, ignoring case, and
 * MutationCatalog.TryGet then finds its row. TryDef runs the same two checks, so the two styles of
 * helper behave alike. Most helpers read a single slot, but the health, speed and attack-delay
 * helpers multiply several rows together. The Plated, Gilded and Executioner helpers also take
 * health, level or timing values from the caller. Nothing is cached: every call reads the list and
 * the catalogue again.
 */
using System;
using System.Collections.Generic;

namespace CyriBex.Creatures
{
    // The per-mutation numbers: each helper reads one slot of a mutation's catalogue row, and
    // gives the neutral value when the creature does not carry that mutation.
    public static partial class MutationRules
    {
        /// <summary>
        /// Starts at 1 and multiplies in each carried row, so the rows compound instead of adding:
        /// with Tough's A at 1.5 and Frail's A at 0.5, a creature carrying both ends at 1.5 × 0.5 =
        /// 0.75. A null or empty list gives exactly 1, because Has returns false for every id.
        /// </summary>
        public static float HealthMultiplier(IList<string> ids)
        {
            float multiplier = 1f;
            if (Has(ids, IdTough) && MutationCatalog.TryGet(IdTough, out MutationDef tough)) multiplier *= tough.A;
            if (Has(ids, IdFrail) && MutationCatalog.TryGet(IdFrail, out MutationDef frail)) multiplier *= frail.A;
            // Mad adds its B slot here, while SpeedMultiplier takes Mad's A slot, so one row
            // shapes both health and speed.
            if (Has(ids, IdMad) && MutationCatalog.TryGet(IdMad, out MutationDef mad)) multiplier *= mad.B;
            if (Has(ids, IdBloated) && MutationCatalog.TryGet(IdBloated, out MutationDef bloated)) multiplier *= bloated.A;
            return multiplier;
        }

        /// <summary>
        /// The same compounding product as HealthMultiplier, taken over Fast, Weary and Mad's A
        /// slot: Fast at 1.2 and Weary at 0.8 give 0.96, a little under the neutral 1.
        /// </summary>
        public static float SpeedMultiplier(IList<string> ids)
        {
            float multiplier = 1f;
            if (Has(ids, IdFast) && MutationCatalog.TryGet(IdFast, out MutationDef fast)) multiplier *= fast.A;
            if (Has(ids, IdWeary) && MutationCatalog.TryGet(IdWeary, out MutationDef weary)) multiplier *= weary.A;
            if (Has(ids, IdMad) && MutationCatalog.TryGet(IdMad, out MutationDef mad)) multiplier *= mad.A;
            return multiplier;
        }

        // @effect creatureSpeedFactor
        // Glider is the air bonus. The caller supplies whether the creature is grounded or swimming
        // so the same multiplier path can keep the ground and water calls neutral.
        public static float GliderSpeedFactor(IList<string> ids, bool grounded, bool swimming) =>
            !grounded && !swimming ? 1f + GliderGlideSpeedBonus(ids) : 1f;

        /// <summary>
        /// This is an additive rate, so its neutral value is 0 rather than 1, and the slot comes
        /// back as stored with no scaling.
        /// </summary>
        public static float RegenRate(IList<string> ids) =>
            Has(ids, IdRegen) && MutationCatalog.TryGet(IdRegen, out MutationDef d) ? d.A : 0f;

        /// <summary>
        /// Savage's A slot is stored as a bonus and turned into a multiplier here: an A of 0.25
        /// gives 1.25, and a creature without Savage gets exactly 1.
        /// </summary>
        public static float OutgoingDamageMultiplier(IList<string> ids) =>
            Has(ids, IdSavage) && MutationCatalog.TryGet(IdSavage, out MutationDef d) ? 1f + d.A : 1f;

        // Savage's and Weary's slots compound as plain products.
        public static float AttackDelayFactor(IList<string> ids)
        {
            // Savage's B and Weary's B scale the same factor, so values of 0.8 and 1.25 carried
            // together cancel to exactly 1.
            float factor = 1f;
            if (Has(ids, IdSavage) && MutationCatalog.TryGet(IdSavage, out MutationDef savage)) factor *= savage.B;
            if (Has(ids, IdWeary) && MutationCatalog.TryGet(IdWeary, out MutationDef weary)) factor *= weary.B;
            return factor;
        }

        /// <summary>
        /// Frail's B slot is mirrored around 1: a B of 0.7 gives 2 − 0.7 = 1.3, so a smaller stored
        /// value means more damage taken, and a B of 1 leaves damage unchanged.
        /// </summary>
        public static float IncomingDamageMultiplier(IList<string> ids) =>
            Has(ids, IdFrail) && MutationCatalog.TryGet(IdFrail, out MutationDef d) ? 2f - d.B : 1f;

        // Bulwark's flat slot only ever subtracts from damage arriving in its own arc
        public static float BulwarkFrontReduction(IList<string> ids) =>
            Has(ids, IdBulwark) && MutationCatalog.TryGet(IdBulwark, out MutationDef d) ? d.A : 0f;

        /// <summary>
        /// Reads slot B of the row whose slot A BulwarkFrontReduction reads, so both drop to 0
        /// together when Bulwark is absent.
        /// </summary>
        public static float BulwarkArcDegrees(IList<string> ids) =>
            Has(ids, IdBulwark) && MutationCatalog.TryGet(IdBulwark, out MutationDef d) ? d.B : 0f;

        // @behaviour thornedReflect
        public static float ThornedReflectFraction(IList<string> ids) =>
            Has(ids, IdThorned) && MutationCatalog.TryGet(IdThorned, out MutationDef d) ? d.A : 0f;

        /// <summary>
        /// The cap in slot B sits beside the fraction in slot A, and ThornedKnockback reads slot C
        /// of the same row.
        /// </summary>
        public static float ThornedReflectCap(IList<string> ids) =>
            Has(ids, IdThorned) && MutationCatalog.TryGet(IdThorned, out MutationDef d) ? d.B : 0f;

        public static float ThornedKnockback(IList<string> ids) =>
            TryDef(ids, IdThorned, out MutationDef d) ? d.C : 0f;

        /// <summary>
        /// Without Shielded, both this fraction and the recharge time below come back as 0, so a 0
        /// recharge also means the mutation is absent.
        /// </summary>
        public static float ShieldFraction(IList<string> ids) =>
            Has(ids, IdShielded) && MutationCatalog.TryGet(IdShielded, out MutationDef d) ? d.A : 0f;

        public static float ShieldRechargeSeconds(IList<string> ids) =>
            Has(ids, IdShielded) && MutationCatalog.TryGet(IdShielded, out MutationDef d) ? d.B : 0f;

        // @effect creatureDamageOutgoingMult
        public static float RallyingDamageBonus(IList<string> ids) =>
            Has(ids, IdRallying) && MutationCatalog.TryGet(IdRallying, out MutationDef d) ? d.A : 0f;

        /// <summary>
        /// Rending's three slots are read separately: A is damage per second, B is duration and C
        /// is the stack limit.
        /// </summary>
        public static float RendingDamagePerSecond(IList<string> ids) =>
            TryDef(ids, IdRending, out MutationDef d) ? d.A : 0f;

        public static float RendingSeconds(IList<string> ids) =>
            TryDef(ids, IdRending, out MutationDef d) ? d.B : 0f;

        /// <summary>
        /// The int cast truncates slot C toward zero, so a stored 3.9 gives 3 stacks.
        /// </summary>
        public static int RendingMaxStacks(IList<string> ids) =>
            TryDef(ids, IdRending, out MutationDef d) ? (int)d.C : 0;

        public static float VenomousFraction(IList<string> ids) =>
            TryDef(ids, IdVenomous, out MutationDef d) ? d.A : 0f;

        public static float VenomousSeconds(IList<string> ids) =>
            TryDef(ids, IdVenomous, out MutationDef d) ? d.B : 0f;

        /// <summary>
        /// Frostbitten's slow fraction and its duration come from one row, so neither can be
        /// present without the other.
        /// </summary>
        public static float FrostbittenSlowFraction(IList<string> ids) =>
            TryDef(ids, IdFrostbitten, out MutationDef d) ? d.A : 0f;

        public static float FrostbittenSeconds(IList<string> ids) =>
            TryDef(ids, IdFrostbitten, out MutationDef d) ? d.B : 0f;

        public static float LungingDistance(IList<string> ids) =>
            TryDef(ids, IdLunging, out MutationDef d) ? d.A : 0f;

        public static float LungingCooldownSeconds(IList<string> ids) =>
            TryDef(ids, IdLunging, out MutationDef d) ? d.B : 0f;

        public static float BlinkerDistance(IList<string> ids) =>
            TryDef(ids, IdBlinker, out MutationDef d) ? d.A : 0f;

        // @effect creatureSpeedFactor
        public static float StampedeSpeedBonus(IList<string> ids) =>
            TryDef(ids, IdStampede, out MutationDef d) ? d.A : 0f;

        public static float StampedeKnockback(IList<string> ids) =>
            TryDef(ids, IdStampede, out MutationDef d) ? d.B : 0f;

        public static float StampedeCooldownSeconds(IList<string> ids) =>
            TryDef(ids, IdStampede, out MutationDef d) ? d.C : 0f;

        /// <summary>
        /// Slot B of the row whose slot A RallyingDamageBonus reads, so the bonus and its radius
        /// always come from the same entry.
        /// </summary>
        public static float RallyingRadius(IList<string> ids) =>
            Has(ids, IdRallying) && MutationCatalog.TryGet(IdRallying, out MutationDef d) ? d.B : 0f;

        // Plated's armour is a flat part plus a share of max health, scaled by its third slot
        // while the creature is still at full health.
        public static float PlatedArmour(IList<string> ids, float health, float maxHealth)
        {
            // Gives 0 armour when Plated is absent, or when maxHealth is 0, negative, NaN or
            // infinite. The negated comparison is what catches NaN, so d.B × maxHealth below only
            // ever sees a finite positive maximum.
            if (!TryDef(ids, IdPlated, out MutationDef d) || !(maxHealth > 0f) || float.IsInfinity(maxHealth))
                return 0f;
            // A flat part plus a part scaled by health: with A of 5, B of 0.1 and maxHealth of
            // 200, the armour is 5 + 20 = 25.
            float armour = d.A + d.B * maxHealth;
            // At full health or above, the whole armour is scaled by slot C: with C of 2, the 25
            // above becomes 50, and it falls back to 25 once health drops below the maximum.
            return health >= maxHealth ? armour * d.C : armour;
        }

        /// <summary>
        /// A two-piece reduction whose pieces meet where armour equals half the damage. Below that
        /// point the armour is subtracted flat; at or above it, the damage falls to damage² / (4 ×
        /// armour). At armour = damage / 2 both formulas give damage / 2, so the curve has no jump.
        /// </summary>
        public static float ArmourCurve(float damage, float armour)
        {
            // Damage that is not positive, or is NaN or infinite, lets nothing through.
            if (!(damage > 0f) || float.IsInfinity(damage))
                return 0f;
            // Zero, negative or NaN armour lets the whole hit through.
            if (!(armour > 0f))
                return damage;
            // For example, damage 40 against armour 10 is under the halfway point of 20, so 30
            // gets through; damage 40 against armour 50 gives 1600 / 200 = 8.
            return armour < damage * 0.5f ? damage - armour : damage * damage / (armour * 4f);
        }

        // The share of a physical hit that gets through Plated's armour
        public static float PlatedKept(IList<string> ids, float physical, float health, float maxHealth)
        {
            // Returns a ratio, not an amount: hits that are not positive, or are NaN or infinite,
            // report 1, which leaves a multiplied hit unchanged.
            if (!(physical > 0f) || float.IsInfinity(physical))
                return 1f;
            float armour = PlatedArmour(ids, health, maxHealth);
            // Tracing 40 damage against 10 armour gives 30 / 40 = 0.75. With positive armour both
            // pieces of ArmourCurve stay below the damage, so the ratio stays under 1.
            return armour > 0f ? ArmourCurve(physical, armour) / physical : 1f;
        }

        /// <summary>
        /// Slot C is multiplied by the elite level, rounded with Math.Round's default
        /// round-half-to-even, then clamped to at least 1 and at most GildedMaxCoins. A C of 2.5 at
        /// level 3 rounds 7.5 to 8, a product of 55 stops at 40, and a level of 0 or below pays
        /// nothing.
        /// </summary>
        public static int GildedCoins(IList<string> ids, int eliteLevel) =>
            TryDef(ids, IdGilded, out MutationDef d) && eliteLevel > 0
                ? Math.Max(1, Math.Min(GildedMaxCoins, (int)Math.Round(d.C * eliteLevel)))
                : 0;

        /// <summary>
        /// Starts from the creature's own values and only raises them: health becomes at least slot
        /// A, and the time becomes at least slot B.
        /// </summary>
        public static void GildedFlight(
            IList<string> ids,
            float nativeHealth,
            float nativeSeconds,
            out float health,
            out float seconds
        )
        {
            health = nativeHealth;
            seconds = nativeSeconds;
            if (!TryDef(ids, IdGilded, out MutationDef d))
                return;
            health = Math.Max(nativeHealth, d.A);
            // When the creature's own health is 0 or below, slot B replaces its own seconds
            // outright instead of being compared with them.
            seconds = nativeHealth > 0f ? Math.Max(nativeSeconds, d.B) : d.B;
        }

        /// <summary>
        /// All four conditions must hold: the creature carries Gilded, has a target, was hurt less
        /// than slot B seconds ago, and its health share is below slot A. The same two slots set
        /// the floors in GildedFlight.
        /// </summary>
        public static bool GildedFlees(IList<string> ids, float healthShare, float sinceHurt, bool hasTarget) =>
            TryDef(ids, IdGilded, out MutationDef d) && hasTarget && sinceHurt < d.B && healthShare < d.A;

        public static float PestilentDamagePerSecond(IList<string> ids) =>
            TryDef(ids, IdPestilent, out MutationDef d) ? d.A : 0f;

        public static float PestilentRadius(IList<string> ids) =>
            TryDef(ids, IdPestilent, out MutationDef d) ? d.B : 0f;

        public static float VolatileDamage(IList<string> ids) =>
            TryDef(ids, IdVolatile, out MutationDef d) ? d.A : 0f;

        public static float VolatileRadius(IList<string> ids) =>
            TryDef(ids, IdVolatile, out MutationDef d) ? d.B : 0f;

        public static float VolatileFuseSeconds(IList<string> ids) =>
            TryDef(ids, IdVolatile, out MutationDef d) ? d.C : 0f;

        /// <summary>
        /// Truncated to an int; SplinterCopies takes this as the count at generation 0 and reduces
        /// it for later generations.
        /// </summary>
        public static int BroodCopies(IList<string> ids) =>
            TryDef(ids, IdBrood, out MutationDef d) ? (int)d.A : 0;

        /// <summary>
        /// SplinterHealthFraction raises this value to the power of generation + 1, so the stored
        /// number is the first spawn's share.
        /// </summary>
        public static float BroodHealthFraction(IList<string> ids) =>
            TryDef(ids, IdBrood, out MutationDef d) ? d.B : 0f;

        public static float BroodAreaCap(IList<string> ids) =>
            TryDef(ids, IdBrood, out MutationDef d) ? d.C : 0f;

        public static float CleavingFraction(IList<string> ids) =>
            TryDef(ids, IdCleaving, out MutationDef d) ? d.A : 0f;

        public static float CleavingRadius(IList<string> ids) =>
            TryDef(ids, IdCleaving, out MutationDef d) ? d.C : 0f;

        public static float CrushingStamina(IList<string> ids) =>
            TryDef(ids, IdCrushing, out MutationDef d) ? d.A : 0f;

        public static float HamstringSeconds(IList<string> ids) =>
            TryDef(ids, IdHamstring, out MutationDef d) ? d.A : 0f;

        public static float HamstringJumpReduction(IList<string> ids) =>
            TryDef(ids, IdHamstring, out MutationDef d) ? d.B : 0f;

        // @effect creatureDamageOutgoingMult
        public static float ExecutionerBonus(IList<string> ids) =>
            TryDef(ids, IdExecutioner, out MutationDef d) ? d.A : 0f;

        public static float ExecutionerThreshold(IList<string> ids) =>
            TryDef(ids, IdExecutioner, out MutationDef d) ? d.B : 0f;

        /// <summary>
        /// The multiplier is 1 + slot A only while health / max is strictly below slot B: with B of
        /// 0.3 and A of 0.5, health 25 of 100 gives 1.5 and 30 of 100 gives 1. A max of 0 or less
        /// returns 1 before the division.
        /// </summary>
        public static float ExecutionerMultiplier(float health, float max, IList<string> ids) =>
            max > 0f && Has(ids, IdExecutioner) && health / max < ExecutionerThreshold(ids)
                ? 1f + ExecutionerBonus(ids)
                : 1f;

        public static float OpeningStrikeBonus(IList<string> ids) =>
            TryDef(ids, IdOpeningStrike, out MutationDef d) ? d.A : 0f;

        public static float OpeningStrikeResetSeconds(IList<string> ids) =>
            TryDef(ids, IdOpeningStrike, out MutationDef d) ? d.B : 0f;

        /// <summary>
        /// The int cast truncates the stored hit count toward zero, in the same way as
        /// RendingMaxStacks.
        /// </summary>
        public static int FlurryHits(IList<string> ids) =>
            TryDef(ids, IdFlurry, out MutationDef d) ? (int)d.A : 0;

        public static float FlurryFraction(IList<string> ids) =>
            TryDef(ids, IdFlurry, out MutationDef d) ? d.B : 0f;

        public static float FlurrySeconds(IList<string> ids) =>
            TryDef(ids, IdFlurry, out MutationDef d) ? d.C : 0f;

        public static float SunderingArmorReduction(IList<string> ids) =>
            TryDef(ids, IdSundering, out MutationDef d) ? d.A : 0f;

        public static float SunderingSeconds(IList<string> ids) =>
            TryDef(ids, IdSundering, out MutationDef d) ? d.B : 0f;

        public static float RampantPerHit(IList<string> ids) =>
            TryDef(ids, IdRampant, out MutationDef d) ? d.A : 0f;

        /// <summary>
        /// Unlike RendingMaxStacks, this limit is returned as a float with no rounding.
        /// </summary>
        public static float RampantMaxStacks(IList<string> ids) =>
            TryDef(ids, IdRampant, out MutationDef d) ? d.B : 0f;

        public static float RampantResetSeconds(IList<string> ids) =>
            TryDef(ids, IdRampant, out MutationDef d) ? d.C : 0f;

        public static float SpitefulBonus(IList<string> ids) =>
            TryDef(ids, IdSpiteful, out MutationDef d) ? d.A : 0f;

        public static float SpitefulSeconds(IList<string> ids) =>
            TryDef(ids, IdSpiteful, out MutationDef d) ? d.B : 0f;

        public static float PiercingArmorIgnore(IList<string> ids) =>
            TryDef(ids, IdPiercing, out MutationDef d) ? d.A : 0f;

        public static float WhiplashReach(IList<string> ids) =>
            TryDef(ids, IdWhiplash, out MutationDef d) ? d.A : 0f;

        public static float WhiplashDamageReduction(IList<string> ids) =>
            TryDef(ids, IdWhiplash, out MutationDef d) ? d.B : 0f;

        public static float BloodscentBonus(IList<string> ids) =>
            TryDef(ids, IdBloodscent, out MutationDef d) ? d.A : 0f;

        public static float ConcussiveStunSeconds(IList<string> ids) =>
            TryDef(ids, IdConcussive, out MutationDef d) ? d.A : 0f;

        public static float ConcussiveCooldownSeconds(IList<string> ids) =>
            TryDef(ids, IdConcussive, out MutationDef d) ? d.B : 0f;

        public static float ConcussiveHitsInterval(IList<string> ids) =>
            TryDef(ids, IdConcussive, out MutationDef d) ? d.C : 0f;

        public static float SnaggingSlowFraction(IList<string> ids) =>
            TryDef(ids, IdSnagging, out MutationDef d) ? d.A : 0f;

        public static float SnaggingSeconds(IList<string> ids) =>
            TryDef(ids, IdSnagging, out MutationDef d) ? d.B : 0f;

        // @effect creatureSpeedFactor
        public static float FrenziedSpeedBonus(IList<string> ids) =>
            TryDef(ids, IdFrenzied, out MutationDef d) ? d.A : 0f;

        public static float FrenziedSeconds(IList<string> ids) =>
            TryDef(ids, IdFrenzied, out MutationDef d) ? d.B : 0f;

        public static float FrenziedDamageThreshold(IList<string> ids) =>
            TryDef(ids, IdFrenzied, out MutationDef d) ? d.C : 0f;

        /// <summary>
        /// The target bonus and the penalty for other targets are separate slots, and nothing here
        /// combines them into one factor.
        /// </summary>
        public static float DuelistTargetBonus(IList<string> ids) =>
            TryDef(ids, IdDuelist, out MutationDef d) ? d.A : 0f;

        public static float DuelistOtherPenalty(IList<string> ids) =>
            TryDef(ids, IdDuelist, out MutationDef d) ? d.B : 0f;

        public static float StrafingSpeedBonus(IList<string> ids) =>
            TryDef(ids, IdStrafing, out MutationDef d) ? d.A : 0f;

        public static float StrafingRadius(IList<string> ids) =>
            TryDef(ids, IdStrafing, out MutationDef d) ? d.B : 0f;

        // @behaviour ambusherStrike
        public static float AmbushTriggerRadius(IList<string> ids) =>
            TryDef(ids, IdAmbusher, out MutationDef d) ? d.A : 0f;

        public static float AmbushFirstStrikeBonus(IList<string> ids) =>
            TryDef(ids, IdAmbusher, out MutationDef d) ? d.B : 0f;

        // @behaviour burrowerEmerge
        public static float BurrowerHealthThreshold(IList<string> ids) =>
            TryDef(ids, IdBurrower, out MutationDef d) ? d.A : 0f;

        public static float BurrowerUndergroundSeconds(IList<string> ids) =>
            TryDef(ids, IdBurrower, out MutationDef d) ? d.B : 0f;

        public static float BurrowerResurfaceDistance(IList<string> ids) =>
            TryDef(ids, IdBurrower, out MutationDef d) ? d.C : 0f;

        // @effect creatureAction
        public static float SkyboundJumpMultiplier(IList<string> ids) =>
            TryDef(ids, IdSkybound, out MutationDef d) ? d.A : 0f;

        public static float SkyboundStaggerRadius(IList<string> ids) =>
            TryDef(ids, IdSkybound, out MutationDef d) ? d.B : 0f;

        public static float WallrunnerMaxSlope(IList<string> ids) =>
            TryDef(ids, IdWallrunner, out MutationDef d) ? d.A : 0f;

        public static float WallrunnerClimbSpeedBonus(IList<string> ids) =>
            TryDef(ids, IdWallrunner, out MutationDef d) ? d.B : 0f;

        public static float SwimmerSpeedBonus(IList<string> ids) =>
            TryDef(ids, IdSwimmer, out MutationDef d) ? d.A : 0f;

        public static float TreadlessSpeedBonus(IList<string> ids) =>
            TryDef(ids, IdTreadless, out MutationDef d) ? d.A : 0f;

        // @effect creatureAction
        public static float ShadowstepDistance(IList<string> ids) =>
            TryDef(ids, IdShadowstep, out MutationDef d) ? d.A : 0f;

        public static float ShadowstepHealthThreshold(IList<string> ids) =>
            TryDef(ids, IdShadowstep, out MutationDef d) ? d.B : 0f;

        public static float ShadowstepCooldownSeconds(IList<string> ids) =>
            TryDef(ids, IdShadowstep, out MutationDef d) ? d.C : 0f;

        // @behaviour pursuerUntilOutsideRange
        public static float PursuerTrackingRange(IList<string> ids) =>
            TryDef(ids, IdPursuer, out MutationDef d) ? d.A : 0f;

        public static float PursuerGiveUpSeconds(IList<string> ids) =>
            TryDef(ids, IdPursuer, out MutationDef d) ? d.B : 0f;

        public static float PursuerBaseRange(IList<string> ids) =>
            TryDef(ids, IdPursuer, out MutationDef d) ? d.C : 0f;

        // @behaviour tumblerReset
        public static float TumblerHits(IList<string> ids) =>
            TryDef(ids, IdTumbler, out MutationDef d) ? d.A : 0f;

        public static float TumblerInvulnSeconds(IList<string> ids) =>
            TryDef(ids, IdTumbler, out MutationDef d) ? d.B : 0f;

        public static float TumblerCooldownSeconds(IList<string> ids) =>
            TryDef(ids, IdTumbler, out MutationDef d) ? d.C : 0f;

        public static float GliderGlideSpeedBonus(IList<string> ids) =>
            TryDef(ids, IdGlider, out MutationDef d) ? d.A : 0f;

        public static float SkirmisherRetreatSpeed(IList<string> ids) =>
            TryDef(ids, IdSkirmisher, out MutationDef d) ? d.A : 0f;

        public static float SkirmisherRetreatSeconds(IList<string> ids) =>
            TryDef(ids, IdSkirmisher, out MutationDef d) ? d.B : 0f;

        public static float StoneskinSlashPierceReduction(IList<string> ids) =>
            TryDef(ids, IdStoneskin, out MutationDef d) ? d.A : 0f;

        public static float StoneskinBluntIncrease(IList<string> ids) =>
            TryDef(ids, IdStoneskin, out MutationDef d) ? d.B : 0f;

        public static float GristleFlatReduction(IList<string> ids) =>
            TryDef(ids, IdGristle, out MutationDef d) ? d.A : 0f;

        public static float DeflectingChance(IList<string> ids) =>
            TryDef(ids, IdDeflecting, out MutationDef d) ? d.A : 0f;

        // @behaviour secondWindHeal
        public static float SecondWindThreshold(IList<string> ids) =>
            TryDef(ids, IdSecondWind, out MutationDef d) ? d.A : 0f;

        public static float SecondWindHealFraction(IList<string> ids) =>
            TryDef(ids, IdSecondWind, out MutationDef d) ? d.B : 0f;

        public static float SecondWindSeconds(IList<string> ids) =>
            TryDef(ids, IdSecondWind, out MutationDef d) ? d.C : 0f;

        // @behaviour lastStandFloor
        public static float LastStandThreshold(IList<string> ids) =>
            TryDef(ids, IdLastStand, out MutationDef d) ? d.A : 0f;

        public static float LastStandSeconds(IList<string> ids) =>
            TryDef(ids, IdLastStand, out MutationDef d) ? d.B : 0f;

        /// <summary>
        /// Last Stand's threshold, duration and floor are slots A, B and C of one row, so all three
        /// are 0 together without the mutation.
        /// </summary>
        public static float LastStandFloor(IList<string> ids) =>
            TryDef(ids, IdLastStand, out MutationDef d) ? d.C : 0f;

        public static float ResoluteHealthThreshold(IList<string> ids) =>
            TryDef(ids, IdResolute, out MutationDef d) ? d.A : 0f;

        public static float WaryBackstabReduction(IList<string> ids) =>
            TryDef(ids, IdWary, out MutationDef d) ? d.A : 0f;

        public static float HardyDurationReduction(IList<string> ids) =>
            TryDef(ids, IdHardy, out MutationDef d) ? d.A : 0f;

        public static float DugInDamageReduction(IList<string> ids) =>
            TryDef(ids, IdDugIn, out MutationDef d) ? d.A : 0f;

        public static float DugInStillSeconds(IList<string> ids) =>
            TryDef(ids, IdDugIn, out MutationDef d) ? d.B : 0f;

        public static float AdaptivePerHit(IList<string> ids) =>
            TryDef(ids, IdAdaptive, out MutationDef d) ? d.A : 0f;

        public static float AdaptiveMax(IList<string> ids) =>
            TryDef(ids, IdAdaptive, out MutationDef d) ? d.B : 0f;

        /// <summary>
        /// As with every reduction helper in this file, a creature without the mutation gets 0
        /// here.
        /// </summary>
        public static float UnyieldingDurationReduction(IList<string> ids) =>
            TryDef(ids, IdUnyielding, out MutationDef d) ? d.A : 0f;
    }
}
