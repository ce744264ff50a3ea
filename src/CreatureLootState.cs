/*
 * What a creature's network record says about its loot and credit: a cloning decoy carries the
 * MW_CloningDecoy flag, so it gives no hit credit and counts as no destructible.
 */
namespace CyriBex.Creatures
{
    internal static class CreatureLootState
    {
        internal static bool IsCloningDecoy(Character character)
        {
            ZDO zdo = character != null && character.m_nview != null && character.m_nview.IsValid() ? character.m_nview.GetZDO() : null;
            return zdo != null && zdo.GetBool("MW_CloningDecoy", false);
        }
    }
}
