/*
 * Replaces creature drop lists with rules from a loot.json file. When a world starts, the server
 * reads and packs the file and publishes the packed text through a hidden server-synced setting.
 * Each peer parses the text it sees into a cache keyed by creature prefab. A postfix on
 * CharacterDrop.GenerateDropList looks up the dying creature's rule and turns the vanilla result
 * into prefab-name pairs. LootRules.Apply computes the new list, and the result is rewritten in
 * place with resolved item prefabs. Clients use the server's value, while the server, or a peer
 * without ZNet, uses its own packed text.
 */
using System;
using System.Collections.Generic;
using System.IO;
using HarmonyLib;
using CyriBex.Core;
using UnityEngine;

namespace CyriBex.Creatures
{
    /// <summary>
    /// Loot rules for creatures, read from a local file on the server and synced to clients.
    /// </summary>
    internal static class CreatureLoot
    {
        /// <summary>
        /// Hidden setting that carries the packed rules text. It is null before Init and after the
        /// ledger reset.
        /// </summary>
        private static Setting<string> _data;
        private static string _localPacked = "";
        /// <summary>
        /// Parsed rules, cached together with _activeText, the exact text they came from. Active
        /// parses again only when that text changes.
        /// </summary>
        private static Dictionary<string, LootRule> _active
            = new Dictionary<string, LootRule>(StringComparer.OrdinalIgnoreCase);
        private static string _activeText;
        /// <summary>
        /// Scratch list reused by each drops call for vanilla prefab-name and count pairs. It is
        /// cleared before each use.
        /// </summary>
        private static readonly List<KeyValuePair<string, int>> Vanilla
            = new List<KeyValuePair<string, int>>();
        /// <summary>
        /// Held once as a field so every drop roll passes this same delegate.
        /// </summary>
        private static readonly Func<string, bool> TrophyCheck = IsTrophy;

        public static string Folder
        {
            get { return Path.Combine(BepInEx.Paths.ConfigPath, "CyriBex", "creatures"); }
        }

        private static bool IsClient
        {
            get { return ZNet.instance != null && !ZNet.instance.IsServer(); }
        }

        public static void Init(SettingsPage page)
        {
            _data = page.Text("loot_rules_data", "Loot rules data (synced)", "",
                SettingPolicy.ServerSync, true);
            page.Hide(_data);
            var harmony = new Harmony("miteren.cyribex.creatures.loot");
            harmony.PatchAll(typeof(Patches));
            LedgerTrack.Patch(harmony, "creatures loot rules");
            // The ledger cleanup drops the setting reference and all cached rules, so a later Init
            // starts from empty state.
            Ledger.Add("creatures loot rules state", () =>
            {
                _data = null;
                _localPacked = "";
                _activeText = null;
                _active = new Dictionary<string, LootRule>(StringComparer.OrdinalIgnoreCase);
                Vanilla.Clear();
            });
        }

        /// <summary>
        /// Creates the folder, and an example file if none exists, then packs the file with
        /// LootRules.Packed, passing its length and a lazy reader. On any problem or exception
        /// _localPacked stays empty, which means vanilla drops. The text is pushed into the synced
        /// setting only when it differs from the setting's current local text.
        /// </summary>
        private static void ReloadLocal()
        {
            _localPacked = "";
            string path = Path.Combine(Folder, "loot.json");
            try
            {
                Directory.CreateDirectory(Folder);
                if (!File.Exists(path)) File.WriteAllText(path, LootRules.Example());
                _localPacked = LootRules.Packed(new FileInfo(path).Length,
                    () => File.ReadAllText(path), out string problem);
                if (problem != null)
                    MwLog.WarnOnce("creatures loot rules",
                        $"loot rules {path} are not usable ({problem}); using vanilla drops");
            }
            catch (Exception e)
            {
                MwLog.WarnOnce("creatures loot rules",
                    $"loot rules could not be read: {e.Message}; using vanilla drops");
            }

            if (_data != null
                && !string.Equals(_data.LocalText, _localPacked, StringComparison.Ordinal))
                _data.TrySetLocal(_localPacked, out _);
        }

        private static Dictionary<string, LootRule> Active()
        {
            // Clients use only a value the server has actually supplied. Until then they see empty
            // text and so no rules.
            string text = IsClient
                ? (_data != null && _data.ServerHasValue ? (_data.Value ?? "") : "")
                : _localPacked;
            if (string.Equals(text, _activeText, StringComparison.Ordinal)) return _active;
            _activeText = text;
            var rules = new Dictionary<string, LootRule>(StringComparer.OrdinalIgnoreCase);
            // Text over 16384 characters, or text that fails to parse, gives an empty table rather
            // than a partial one. The text is still cached, so the same bad input is not parsed
            // again on every drop.
            if (text.Length > 16384
                || !LootRules.TryParse(text, out rules, out _))
                rules = new Dictionary<string, LootRule>(StringComparer.OrdinalIgnoreCase);
            _active = rules;
            return _active;
        }

        /// <summary>
        /// True only when ObjectDB resolves the name to an ItemDrop whose shared data has the
        /// trophy type. It is false while ObjectDB is not loaded.
        /// </summary>
        private static bool IsTrophy(string item)
        {
            GameObject prefab = ObjectDB.instance != null
                ? ObjectDB.instance.GetItemPrefab(item) : null;
            var drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
            return drop != null && drop.m_itemData?.m_shared != null
                && drop.m_itemData.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Trophy;
        }

        private static class Patches
        {
            [HarmonyPatch(typeof(ZNet), "Awake"), HarmonyPostfix]
            private static void WorldStart(ZNet __instance)
            {
                // Only the server reads the local file; clients get the rules through the setting.
                if (__instance != null && __instance.IsServer()) ReloadLocal();
            }

            [HarmonyPatch(typeof(CharacterDrop), nameof(CharacterDrop.GenerateDropList))]
            [HarmonyPostfix, HarmonyPriority(Priority.Low)]
            private static void Drops(CharacterDrop __instance,
                List<KeyValuePair<GameObject, int>> __result)
            {
                try
                {
                    // Skipped when the creature session is not allowed, or when
                    // LootRules.ShouldApply rejects the mix of an elite extra-drop roll and
                    // suppressed drops.
                    if (!CreatureSession.Allowed || __instance == null || __result == null
                        || !LootRules.ShouldApply(
                            Elites.InExtraDropRoll, Elites.DropsSuppressed(__instance))) return;
                    var rules = CreatureLoot.Active();
                    if (rules.Count == 0 || !rules.TryGetValue(
                            Utils.GetPrefabName(__instance.gameObject), out LootRule rule)) return;
                    var character = __instance.GetComponent<Character>();
                    bool boss = character != null && character.IsBoss();
                    // When a rule's effective source for this boss state is vanilla, the generated
                    // list is left untouched.
                    if (LootRules.Effective(rule, boss) == DropSource.Vanilla) return;
                    Vanilla.Clear();
                    foreach (KeyValuePair<GameObject, int> p in __result)
                        if (p.Key != null)
                            Vanilla.Add(new KeyValuePair<string, int>(
                                Utils.GetPrefabName(p.Key), p.Value));
                    // The level is passed zero-based: level 1 gives 0 and level 3 gives 2. Without
                    // a Character it is 0.
                    List<KeyValuePair<string, int>> applied = LootRules.Apply(
                        rule, boss, Vanilla, character != null ? character.GetLevel() - 1 : 0,
                        () => UnityEngine.Random.value, TrophyCheck);
                    // Maps names back to the GameObjects in the vanilla list so kept items reuse
                    // them. Other names are looked up in ObjectDB, and entries that resolve to
                    // nothing are dropped.
                    var existing = new Dictionary<string, GameObject>(StringComparer.Ordinal);
                    foreach (KeyValuePair<GameObject, int> p in __result)
                        if (p.Key != null) existing[Utils.GetPrefabName(p.Key)] = p.Key;
                    __result.Clear();
                    foreach (KeyValuePair<string, int> p in applied)
                    {
                        if (!existing.TryGetValue(p.Key, out GameObject resolved))
                            resolved = ObjectDB.instance != null
                                ? ObjectDB.instance.GetItemPrefab(p.Key) : null;
                        if (resolved != null)
                            __result.Add(new KeyValuePair<GameObject, int>(resolved, p.Value));
                    }
                }
                catch (Exception e)
                {
                    // On an exception, __result is left as it stood when the exception was thrown,
                    // and one warning is logged under this key.
                    MwLog.WarnOnce("creatures loot apply",
                        $"loot rules could not be applied: {e.Message}");
                }
            }
        }
    }
}
