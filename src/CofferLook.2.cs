using UnityEngine;

namespace CyriBex.Creatures;

/// <summary>
/// Makes a dormant Coffer Lurker look like the chest it is (a Wood Chest's name and usage text). Whether
/// the lurker is awake is read from its ZDO, so every client agrees on the disguise.
/// </summary>
internal static class CofferLook
{
    // the creature's ZDO: prefab and the awake flag
    private static readonly int Prefab = StringExtensionMethods.GetStableHashCode("MW_CofferLurker");
    /// <summary>
    /// These hashes must be of the same strings as CofferLookRules.Prefab and AwakeKey, or the ZDO
    /// check never matches.
    /// </summary>
    private static readonly int Awake = StringExtensionMethods.GetStableHashCode("MW_CofferAwake");

    /// <summary>True when this is a dormant (not yet woken) Coffer Lurker. ZDO first;
    /// the prefab name is the fallback while the ZDO is not ready.</summary>
    internal static bool Dormant(Character c)
    {
        if (c == null) return false;
        ZNetView view = c.m_nview;
        ZDO zdo = view != null && view.IsValid() ? view.GetZDO() : null;
        // Without a ZDO the awake flag can't be read, so any lurker, matched by prefab name,
        // counts as dormant until its ZDO is valid.
        return zdo == null
            ? CofferLookRules.IsLurker(Utils.GetPrefabName(c.gameObject))
            : zdo.GetPrefab() == Prefab && CofferLookRules.Dormant(true, zdo.GetBool(Awake));
    }
}

/// <summary>Pure rules behind the dormant lurker's disguise.</summary>
public static class CofferLookRules
{
    /// <summary>The creature's ZNetView prefab name (and thereby its ZDO prefab hash).</summary>
    public const string Prefab = "MW_CofferLurker";

    /// <summary>Creature-ZDO bool: woken at least once.</summary>
    public const string AwakeKey = "MW_CofferAwake";

    /// <summary>Vanilla "Wood Chest" piece name token.</summary>
    public const string ChestName = "$piece_chestwood";

    /// <summary>Vanilla Wood Chest usage text: the name, then the Use/open hint.</summary>
    public const string ChestHoverText = "$piece_chestwood\n[<color=yellow><b>$KEY_Use</b></color>] $piece_container_open $msg_stackall_hover";

    public static bool IsLurker(string prefabName) => prefabName == Prefab;
    /// <summary>
    /// Dormant only for a lurker whose awake flag is unset; once it is set the disguise is off.
    /// </summary>
    public static bool Dormant(bool lurker, bool awake) => lurker && !awake;

    /// <summary>
    /// Hides every entry whose key <paramref name="dormant"/> calls a dormant lurker from a scan map.
    /// Returns the number hidden.
    /// </summary>
    public static int Conceal(System.Collections.IDictionary entries,
        System.Func<object, bool> dormant, System.Action<object, object> hide)
    {
        // Any null argument hides nothing and returns 0.
        if (entries == null || dormant == null || hide == null) return 0;
        int hidden = 0;
        foreach (System.Collections.DictionaryEntry entry in entries)
        {
            // A throw from dormant or hide skips that entry, and it is not counted.
            try
            {
                if (!dormant(entry.Key)) continue;
                hide(entry.Key, entry.Value);
                hidden++;
            }
            catch (System.Exception) { } // one odd element never blocks the rest
        }
        return hidden;
    }

    /// <summary>
    /// Anything but a dormant lurker keeps its own name; a null name becomes an empty string.
    /// </summary>
    public static string HoverName(bool lurker, bool awake, string creatureName)
        => Dormant(lurker, awake) ? ChestName : creatureName ?? "";

    public static string HoverText(bool lurker, bool awake, string creatureText)
        => Dormant(lurker, awake) ? ChestHoverText : creatureText ?? "";
}
