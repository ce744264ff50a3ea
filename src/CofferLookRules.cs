/*
 * Pure rules, free of engine types, that decide when a lurker counts as dormant, swap its hover
 * name and text for the wooden chest strings while it is, and hide dormant entries in a
 * collection.
 */
using System;
using System.Collections;

namespace CyriBex.Creatures;

public static class CofferLookRules
{
    public const string Prefab = "MW_CofferLurker";
    public const string AwakeKey = "MW_CofferAwake";
    public const string ChestName = "$piece_chestwood";
    public const string ChestHoverText =
        "$piece_chestwood\n[<color=yellow><b>$KEY_Use</b></color>] $piece_container_open $msg_stackall_hover";

    public static bool IsLurker(string? prefabName) => prefabName == Prefab;

    public static bool Dormant(bool lurker, bool awake) => lurker && !awake;

    // Hides every dormant entry; an entry that fails is skipped and the rest go on.
    public static int Conceal(IDictionary? entries, Func<object, bool>? dormant,
        Action<object, object>? hide)
    {
        // Returns how many entries were hidden; any missing argument hides nothing and returns 0.
        if (entries == null || dormant == null || hide == null) return 0;
        int hidden = 0;
        foreach (DictionaryEntry entry in entries)
        {
            try
            {
                if (!dormant(entry.Key)) continue;
                hide(entry.Key, entry.Value);
                hidden++;
            }
            catch (Exception)
            {
            }
        }
        return hidden;
    }

    /// <summary>
    /// Awake creatures and non-lurkers keep their own name and text, with null turned into an empty
    /// string.
    /// </summary>
    public static string HoverName(bool lurker, bool awake, string? creatureName)
        => Dormant(lurker, awake) ? ChestName : creatureName ?? "";

    public static string HoverText(bool lurker, bool awake, string? creatureText)
        => Dormant(lurker, awake) ? ChestHoverText : creatureText ?? "";
}
