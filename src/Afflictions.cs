/*
 * On-hit afflictions of elite attackers: with the mutation's chance, the hit carries the
 * affliction's status effect (MW_Hushed, MW_Silenced, MW_Overthrow) to its victim.
 */
namespace CyriBex.Creatures
{
    internal enum AfflictionKind
    {
        Hushed,
        Silenced,
        Overthrow
    }

    internal static class Afflictions
    {
        internal static int StatusHash(AfflictionKind kind) => ("MW_" + kind).GetStableHashCode();

        internal static void OnHit(HitData hit, AfflictionKind kind, float chance, Character attacker)
        {
            if (hit == null || attacker == null || !(chance > 0f) || UnityEngine.Random.value >= chance) return;
            hit.m_statusEffectHash = StatusHash(kind);
        }
    }
}
