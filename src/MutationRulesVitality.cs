using System;
using System.Collections.Generic;

namespace CyriBex.Creatures
{
    // Leeching, and the health recovery shared with Healer's Gift and Vitality Aura.
    public static partial class MutationRules
    {
        // @effect creatureLootRollCounts
        public static int ExtraDropRolls(IList<string> ids) =>
            Has(ids, IdGenerous) && MutationCatalog.TryGet(IdGenerous, out MutationDef d) ? (int)d.A : 0;

        // @effect creatureDeathRevive
        public static float HealersGiftFraction(IList<string> ids) =>
            Has(ids, IdHealersGift) && MutationCatalog.TryGet(IdHealersGift, out MutationDef d) ? d.A : 0f;

        public static float HealersGiftSeconds(IList<string> ids) =>
            Has(ids, IdHealersGift) && MutationCatalog.TryGet(IdHealersGift, out MutationDef d) ? d.B : 0f;

        // @behaviour vitalityHealTick
        public static float VitalityHealPerSecond(IList<string> ids) =>
            Has(ids, IdVitalityAura) && MutationCatalog.TryGet(IdVitalityAura, out MutationDef d)
                ? d.A
                : 0f;

        public static float VitalityRadius(IList<string> ids) =>
            Has(ids, IdVitalityAura) && MutationCatalog.TryGet(IdVitalityAura, out MutationDef d)
                ? d.B
                : 0f;

        public static float LeechingFraction(IList<string> ids) =>
            TryDef(ids, IdLeeching, out MutationDef d) ? d.A : 0f;

        public static float LeechingIdleRate(IList<string> ids) =>
            TryDef(ids, IdLeeching, out MutationDef d) ? d.B : 0f;

        // @behaviour leechingRecover
        // Only toward max, and only when not fighting.
        public static float LeechingIdleHeal(
            float health,
            float maxHealth,
            float rate,
            bool hasTarget
        )
        {
            // The rate is a share of max per call, capped at what is missing. With max 100, rate
            // 0.02 and health 99, this gives min(1, 2) = 1.
            if (hasTarget || rate <= 0f || maxHealth <= 0f || health >= maxHealth)
                return 0f;
            return Math.Min(maxHealth - health, maxHealth * rate);
        }

        // contract: leeching - the leech inputs and formula
        // What a blow gave its victim. A blow that killed hands over all of its health, and a hit on
        // something already gone hands over none. A heal fraction is read off this, never off the
        // raw damage, because most of a swing is armoured away before the health moves.
        public static float DamageDealt(float healthBefore, float healthAfter)
        {
            // A victim already at 0 or below, or a NaN reading, gives nothing.
            if (float.IsNaN(healthBefore) || float.IsNaN(healthAfter) || healthBefore <= 0f)
                return 0f;
            float dealt = healthBefore - Math.Max(healthAfter, 0f);
            // Healing or no change counts as 0, never as negative damage dealt.
            return dealt > 0f ? dealt : 0f;
        }

        /// <summary>
        /// For example, health going 50 → 20 with a fraction of 0.1 heals 3. A NaN, zero or
        /// negative fraction heals nothing.
        /// </summary>
        public static float HealFromDealt(float healthBefore, float healthAfter, float fraction) =>
            float.IsNaN(fraction) || fraction <= 0f
                ? 0f
                : DamageDealt(healthBefore, healthAfter) * fraction;
    }
}
