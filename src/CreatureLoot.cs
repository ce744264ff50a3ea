/*
 * Rewrites creature drops from a JSON rule table keyed by prefab name. Init must run first: it
 * creates the hidden synced setting, applies the patches and registers a state reset. On the
 * server, the ZNet.Awake postfix calls ReloadLocal, which packs loot.json and publishes the
 * result. Active picks the text for the current role and parses it again only when that text
 * changes. The drop postfix and the two elite helpers all read that table.
 */
using System;
using System.Collections.Generic;
using System.IO;
using BepInEx;
using HarmonyLib;
using CyriBex.Core;
using CyriBex.Creatures.Content;
using UnityEngine;

namespace CyriBex.Creatures
{
    // Configurable drop tables. creatures/loot.json is server data; the server packs it into a hidden
    // synced setting, clients use the synced text (never the file), and an unusable file keeps the
    // vanilla drops. One Harmony patch (priority 200) rewrites the generated drop list of creatures
    // that have a rule.
    internal static class CreatureLoot
    {
        /// <summary>
        /// This is null until Init runs, and the reset action sets it back to null. Both
        /// ReloadLocal and Active check for that.
        /// </summary>
        private static CyriBex.Core.Setting<string> _data;
        // Packed text of the local loot file.
        private static string _localPacked = "";
        /// <summary>
        /// A null start makes the first Active call parse, even when the text is empty.
        /// </summary>
        private static string _activeText;
        private static Dictionary<string, LootRule> _active = new Dictionary<string, LootRule>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// This buffer is reused by every drop rewrite and cleared before each use.
        /// </summary>
        private static readonly List<KeyValuePair<string, int>> Vanilla = new List<KeyValuePair<string, int>>();
        /// <summary>
        /// A cached delegate avoids making a new one on every drop roll.
        /// </summary>
        private static readonly Func<string, bool> TrophyCheck = IsTrophy;

        private static class Patches
        {
            [HarmonyPatch(typeof(ZNet), "Awake")]
            [HarmonyPostfix]
            private static void WorldStart(ZNet __instance)
            {
                // Only the server reads the disk. Clients rely on the synced text.
                if (__instance != null && __instance.IsServer())
                    ReloadLocal();
            }

            [HarmonyPatch(typeof(CharacterDrop), nameof(CharacterDrop.GenerateDropList))]
            [HarmonyPostfix]
            [HarmonyPriority(Priority.Low)]
            private static void Drops(CharacterDrop __instance, List<KeyValuePair<GameObject, int>> __result)
            {
                try
                {
                    if (!CreatureSession.Allowed || __instance == null || __result == null
                        || !LootRules.ShouldApply(Elites.InExtraDropRoll, Elites.DropsSuppressed(__instance))) return;
                    var rules = Active();
                    if (rules.Count == 0) return;
                    var prefab = Utils.GetPrefabName(__instance.gameObject);
                    if (!rules.TryGetValue(prefab, out var rule)) return;
                    var creature = __instance.GetComponent<Character>();
                    bool boss = creature != null && creature.IsBoss();
                    var mode = LootRules.Effective(rule, boss);
                    // Vanilla leaves the vanilla list alone. So does Multiply when the creature
                    // already has elite loot.
                    if (mode == LootMode.Vanilla || (mode == LootMode.Multiply && Elites.HasEliteLoot(creature))) return;
                    Vanilla.Clear();
                    foreach (var drop in __result)
                        if (drop.Key != null) Vanilla.Add(new KeyValuePair<string, int>(Utils.GetPrefabName(drop.Key), drop.Value));
                    // The level is passed as level minus 1, so level 3 gives 2. It is 0 when there
                    // is no Character.
                    var planned = LootRules.Apply(rule, boss, Vanilla, creature != null ? creature.GetLevel() - 1 : 0,
                        () => UnityEngine.Random.value, TrophyCheck);
                    // Planned names reuse the objects from the original list first. Otherwise they
                    // come from ObjectDB, and names that resolve nowhere are dropped.
                    var objects = new Dictionary<string, GameObject>(StringComparer.Ordinal);
                    foreach (var drop in __result)
                        if (drop.Key != null) objects[Utils.GetPrefabName(drop.Key)] = drop.Key;
                    // The list is cleared in place because it is the game's own result list.
                    __result.Clear();
                    foreach (var entry in planned)
                    {
                        if (!objects.TryGetValue(entry.Key, out var go))
                            go = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(entry.Key) : null;
                        if (go != null) __result.Add(new KeyValuePair<GameObject, int>(go, entry.Value));
                    }
                }
                catch (Exception e)
                {
                    CyriBex.Core.MwLog.WarnOnce("creatures loot apply", "loot rules could not be applied: " + e.Message);
                }
            }
        }

        public static string Folder { get { return Path.Combine(Paths.ConfigPath, "CyriBex", "creatures"); } }

        private static bool IsClient { get { return ZNet.instance != null && !ZNet.instance.IsServer(); } }

        public static void Init(CyriBex.Core.SettingsPage page)
        {
            _data = page.Text("loot_rules_data", "Loot rules data (synced)", "", CyriBex.Core.SettingPolicy.Synced, true);
            page.Hide(_data);
            var harmony = new Harmony("examplemods.cyribex.creatures.loot");
            harmony.PatchAll(typeof(Patches));
            CyriBex.Core.LedgerTrack.Patch(harmony, "creatures loot rules");
            // The reset action restores the initial state. Afterwards the server packs nothing and
            // a client reads no synced text, so both get an empty table and vanilla drops.
            CyriBex.Core.Ledger.Add("creatures loot rules state", () =>
            {
                _data = null;
                _localPacked = "";
                _activeText = null;
                _active = new Dictionary<string, LootRule>(StringComparer.OrdinalIgnoreCase);
                Vanilla.Clear();
            });
        }

        // Server disk load at world start; the packed text is published through the synced setting.
        private static void ReloadLocal()
        {
            // Cleared first, so any failure leaves empty text, an empty table and vanilla drops.
            _localPacked = "";
            string file = Path.Combine(Folder, "loot.json");
            try
            {
                Directory.CreateDirectory(Folder);
                // A missing file is created from the example rules before being read.
                if (!File.Exists(file)) File.WriteAllText(file, LootRules.Example());
                long size = new FileInfo(file).Length;   // guarded above the read
                string why;
                // The file is read through a delegate, so Packed can judge the size before
                // reading. A non-null reason means the file was rejected.
                _localPacked = LootRules.Packed(size, () => File.ReadAllText(file), out why);
                if (why != null) CyriBex.Core.MwLog.WarnOnce("creatures loot rules", "loot rules " + file + " are not usable (" + why + "); using vanilla drops");
            }
            catch (Exception e)
            {
                CyriBex.Core.MwLog.WarnOnce("creatures loot rules", "loot rules could not be read: " + e.Message + "; using vanilla drops");
            }
            // The setting is pushed only when the packed text differs from what it already holds.
            var synced = _data;
            // TrySetLocal may refuse the text; the verdict is ignored here.
            if (synced != null && !string.Equals(synced.LocalText, _localPacked, StringComparison.Ordinal)) { string discard; synced.TrySetLocal(_localPacked, out discard); }
        }

        // Active table: the server (or no session) uses its own packed text, a client the synced
        // server text. Parsed again only when that text changes; an oversized or invalid text
        // yields an empty table.
        private static Dictionary<string, LootRule> Active()
        {
            string text;
            // The server, or a game with no ZNet, uses its own packed text. A client with no
            // server value gets an empty string.
            if (!IsClient) text = _localPacked;
            else if (_data == null || !_data.ServerHasValue) text = "";
            else text = _data.Value ?? "";
            // Ordinal comparison: the parse is reused until the text changes.
            if (string.Equals(text, _activeText, StringComparison.Ordinal)) return _active;
            _activeText = text;
            Dictionary<string, LootRule> table;
            string why;
            // Texts over 16384 characters are never parsed. For example, 20000 characters means no
            // rules and vanilla drops everywhere.
            _active = text.Length <= LootRules.MaxPacked && LootRules.TryParse(text, out table, out why)
                ? table : new Dictionary<string, LootRule>(StringComparer.OrdinalIgnoreCase);
            return _active;
        }

        /// <summary>
        /// Only a Multiply rule gives its factor. A Default rule, or no rule, gives 1.
        /// </summary>
        internal static float EliteFactor(Character creature) { LootRule rule; return Active().TryGetValue(Utils.GetPrefabName(creature.gameObject), out rule) && rule.Mode == LootMode.Multiply ? rule.Factor : 1f; }
        /// <summary>
        /// The factor is capped through BossLootRules in decimal before LootRules.Amount scales the
        /// amount.
        /// </summary>
        internal static int ScaleEliteReward(int amount, float factor) { return LootRules.Amount(amount, (float)BossLootRules.CapAspectMultiplier((decimal)factor)); }

        // Whether an item prefab is a trophy, by its shared item type.
        private static bool IsTrophy(string item)
        {
            var go = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(item) : null;
            var drop = go != null ? go.GetComponent<ItemDrop>() : null;
            if (drop != null && drop.m_itemData != null && drop.m_itemData.m_shared != null)
                return drop.m_itemData.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Trophy;
            // Unknown items, or items missing their shared data, are not trophies.
            return false;
        }

    }
}
