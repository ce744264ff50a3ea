/*
 * Tells whether a character is a dormant Coffer: with a valid network object it compares the
 * stored prefab hash and awake flag, otherwise it falls back to the prefab name alone.
 */
using CyriBex.Creatures.Content;
using UnityEngine;

namespace CyriBex.Creatures;

internal static class CofferLook
{
    private static readonly int Prefab = "MW_CofferLurker".GetStableHashCode();
    private static readonly int Awake = "MW_CofferAwake".GetStableHashCode();

    internal static bool Dormant(Character character)
    {
        if (character == null) return false;
        ZNetView? view = character.m_nview;
        var zdo = view != null && view.IsValid() ? view.GetZDO() : null;
        if (zdo == null)
            return CofferLookRules.IsLurker(Utils.GetPrefabName(character.gameObject));
        return zdo.GetPrefab() == Prefab && CofferLookRules.Dormant(
            true, zdo.GetBool(Awake));
    }
}
