/*
 * Harmony patches that rescale a creature's drop list for elites and the day bonus, add mutation
 * loot rolls and gilded coins, make the corroding mutation wear armor further, and spawn the
 * gilded coins as stacks at the death point. The drop postfix appends the coins to the list. The
 * OnDeath and Ragdoll.SpawnLoot prefixes set the static _gildedDropPoint, and the DropItems prefix
 * reads it to pull those coins out and spawn them itself. When loot waits on a ragdoll, the
 * ragdoll's ZDO keeps the flag, the death point, the paid count and a done flag. Each prefix saves
 * the previous static value in __state and its finalizer restores it.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using CyriBex.Core;
using UnityEngine;

namespace CyriBex.Creatures
{
    public static partial class Elites
    {
        private static partial class Patches
        {
            /// <summary>
            /// Runs after every GenerateDropList call, including the nested calls this method makes
            /// below for extra rolls.
            /// </summary>
            [HarmonyPatch(typeof(CharacterDrop), "GenerateDropList")]
            [HarmonyPostfix]
            private static void Drops(CharacterDrop __instance, List<KeyValuePair<GameObject, int>> __result)
            {
                if (__result == null) { return; }
                Character creature = __instance != null ? __instance.GetComponent<Character>() : null;
                // A valid network view is required because ownership and the elite data are both
                // read through it.
                if (creature == null || creature.m_nview == null || !creature.m_nview.IsValid()) { return; }
                EliteRules.Elite info = Of(creature);
                bool drops = info.Is && EliteTameRules.EliteLoot(creature.IsTamed());
                // Only the owning client applies the day bonus, and bosses never get it; a bonus
                // of 0 means no day scaling.
                int bonus = !creature.IsBoss() && creature.m_nview.IsOwner() ? DayScale.Bonus : 0;
                if (!drops && bonus == 0) { return; }
                // _dropDepth counts nested runs, because the extra rolls below reenter this
                // postfix at depth 2; the finally block decrements it even on the early return or
                // an exception.
                _dropDepth++;
                try
                {
                    // A non-elite, or an elite whose loot the tame rule refuses, gets level 0,
                    // step 0 and factor 1, so only the day bonus can change its drops.
                    int level = drops ? info.Level : 0;
                    float step = drops ? DropStep : 0f;
                    float reward = drops ? CreatureLoot.EliteFactor(creature) : 1f;
                    for (int i = 0; i < __result.Count; i++)
                    {
                        KeyValuePair<GameObject, int> entry = __result[i];
                        // The day bonus and the reward factor reach only items CanMultiply
                        // accepts; other items get bonus 0 and factor 1 but still the level step.
                        bool day = (bonus > 0 || reward != 1f) && BossAspectInfoRules.CanMultiply(entry.Key);
                        int scaled = EliteRules.ScaleDayDrop(
                            entry.Value, level, step, day ? bonus : 0, day ? reward : 1f,
                            () => UnityEngine.Random.value);
                        // A result of 0 or less removes the entry, and i-- makes the loop re-read
                        // the same index; removing index 2 of 5 entries moves the old index 3 into
                        // index 2.
                        if (scaled <= 0) { __result.RemoveAt(i--); }
                        else { __result[i] = new KeyValuePair<GameObject, int>(entry.Key, scaled); }
                    }
                    // Nested runs stop here, so extra rolls never roll again and coins are added
                    // once, by the outermost call.
                    if (!drops || _dropDepth != 1) { return; }
                    int rolls = MutationRules.ExtraDropRolls(info.MutationIds);
                    for (int i = 0; i < rolls; i++)
                    {
                        // Each extra roll is already scaled by its own nested run of this postfix
                        // before it is appended.
                        foreach (KeyValuePair<GameObject, int> entry in __instance.GenerateDropList())
                        {
                            __result.Add(entry);
                        }
                    }
                    // Gilded coins ride on the OUTER list only; GildedCoinStacks later splits them
                    // into stacks at the carrier's position.
                    int coins = CreatureLoot.ScaleEliteReward(MutationRules.GildedCoins(info.MutationIds, info.Level), reward);
                    GameObject coin = coins > 0 && ObjectDB.instance != null
                        ? ObjectDB.instance.GetItemPrefab("Coins") : null;
                    if (coin != null) { __result.Add(new KeyValuePair<GameObject, int>(coin, coins)); }
                }
                finally { _dropDepth--; }
            }

            /// <summary>
            /// BeforeArmorWear passes ArmorWear to AfterArmorWear through __state; the default
            /// value leaves Corroding false, so AfterArmorWear does nothing.
            /// </summary>
            [HarmonyPatch(typeof(Player), "DamageArmorDurability")]
            [HarmonyPrefix]
            private static void BeforeArmorWear(Player __instance, HitData hit, out ArmorWear __state)
            {
                __state = default(ArmorWear);
                if (!Enabled || !Owned(__instance) || hit == null || IsMutationHit(hit) || !hit.HaveAttacker()) { return; }
                Character attacker = hit.GetAttacker();
                ZDO data = MutationData(attacker);
                // Corrosion needs mutation data on a non-player attacker, the contact rule's
                // approval (hit sender, attacker owner, block held, physical plus elemental
                // damage) and M131 among the attacker's mutations.
                if (data == null || attacker.IsPlayer()
                    || !EliteMutationRules.CorrosionContact(HitSender, data.GetOwner(), BlockHeld, hit.GetTotalPhysicalDamage() + hit.GetTotalElementalDamage())
                    || !MutationRules.Has(Of(attacker).MutationIds, "M131")) { return; }
                // Each slot's item and durability are recorded before the original call wears them
                // down.
                __state = new ArmorWear
                {
                    Corroding = true,
                    Chest = new WornPiece(__instance.m_chestItem),
                    Legs = new WornPiece(__instance.m_legItem),
                    Helmet = new WornPiece(__instance.m_helmetItem),
                    Cape = new WornPiece(__instance.m_shoulderItem)
                };
            }

            [HarmonyPatch(typeof(Player), "DamageArmorDurability")]
            [HarmonyPostfix]
            private static void AfterArmorWear(Player __instance, ArmorWear __state)
            {
                if (!__state.Corroding) { return; }
                MutationDef row = MutationCatalog.Get("M131");
                Corrode(__instance.m_chestItem, __state.Chest, row);
                Corrode(__instance.m_legItem, __state.Legs, row);
                Corrode(__instance.m_helmetItem, __state.Helmet, row);
                Corrode(__instance.m_shoulderItem, __state.Cape, row);
            }

            /// <summary>
            /// Acts only when the same item is still in the slot, uses durability and lost some in
            /// the original call; the rule then derives the new value from before and after, the
            /// maximum, the destroy-when-broken flag and the M131 row's A and B.
            /// </summary>
            private static void Corrode(ItemDrop.ItemData item, WornPiece before, MutationDef row)
            {
                if (item == null || item != before.Item || !item.m_shared.m_useDurability || item.m_durability >= before.Durability) { return; }
                item.m_durability = EliteMutationRules.CorrodedDurability(before.Durability, item.m_durability,
                    item.GetMaxDurability(), item.m_shared.m_destroyBroken, row.A, row.B);
            }

            // Remembers where a gilded carrier died while its drops are made.
            [HarmonyPatch(typeof(CharacterDrop), "OnDeath")]
            [HarmonyPrefix]
            private static void GildedDeath(CharacterDrop __instance, out Vector3? __state)
            {
                // The outer value is kept so GildedDeathEnd can restore it when this OnDeath ends,
                // including nested deaths.
                __state = _gildedDropPoint;
                Character creature = __instance.GetComponent<Character>();
                // A non-carrier sets null, so its DropItems during this death is not split.
                _gildedDropPoint = GildedLootCarrier(creature) ? creature.transform.position : null;
            }

            // Marks the ragdoll of a gilded carrier so its loot is split at the death point later.
            [HarmonyPatch(typeof(Ragdoll), "SaveLootList")]
            [HarmonyPostfix]
            private static void GildedSaveLoot(Ragdoll __instance, CharacterDrop characterDrop)
            {
                Character creature = characterDrop != null ? characterDrop.GetComponent<Character>() : null;
                ZNetView view = __instance.GetComponent<ZNetView>();
                // Only the owner writes the marks; they stay on the ragdoll until it spawns its
                // loot.
                if (!GildedLootCarrier(creature) || view == null || !view.IsValid() || !view.IsOwner())
                { return; }
                ZDO zdo = view.GetZDO();
                zdo.Set(GildedLootKey, true);
                // The death position is stored because GildedRagdollLoot reads the point from the
                // ZDO rather than from the creature.
                zdo.Set(GildedPointKey, creature.transform.position);
            }

            [HarmonyPatch(typeof(Ragdoll), "SpawnLoot")]
            [HarmonyPrefix]
            private static void GildedRagdollLoot(Ragdoll __instance, out Vector3? __state)
            {
                __state = _gildedDropPoint;
                ZNetView view = __instance.GetComponent<ZNetView>();
                ZDO zdo = view != null && view.IsValid() && view.IsOwner() ? view.GetZDO() : null;
                // Falls back to the ragdoll's own position when no point was stored.
                _gildedDropPoint = zdo != null && zdo.GetBool(GildedLootKey)
                    ? zdo.GetVec3(GildedPointKey, __instance.transform.position) : null;
                // _gildedRagdoll is set only together with a point, so paid and done tracking
                // exist only for marked ragdolls; a direct death leaves it null.
                _gildedRagdoll = _gildedDropPoint.HasValue ? zdo : null;
            }

            [HarmonyPatch(typeof(CharacterDrop), "OnDeath")]
            [HarmonyFinalizer]
            private static void GildedDeathEnd(Vector3? __state) { _gildedDropPoint = __state; }

            [HarmonyPatch(typeof(Ragdoll), "SpawnLoot")]
            [HarmonyFinalizer]
            private static void GildedRagdollEnd(Vector3? __state) { _gildedDropPoint = __state; _gildedRagdoll = null; }

            // CharacterDrop.DropItems: split gilded coins into stacks at the carrier's position.
            [HarmonyPatch(typeof(CharacterDrop), "DropItems")]
            [HarmonyPrefix]
            private static void GildedCoinStacks(ref List<KeyValuePair<GameObject, int>> drops, bool cheated)
            {
                // Acts only while a gilded death or a marked ragdoll's loot spawn is in progress.
                if (!_gildedDropPoint.HasValue || drops == null) { return; }
                GameObject coin = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab("Coins") : null;
                ItemDrop.ItemData itemData = coin != null ? coin.GetComponent<ItemDrop>()?.m_itemData : null;
                if (itemData == null) { return; }
                long total = 0;
                List<KeyValuePair<GameObject, int>> remaining = new List<KeyValuePair<GameObject, int>>();
                foreach (KeyValuePair<GameObject, int> entry in drops)
                {
                    // All coin entries are pooled, so entries of 40 and 25 give a total of 65;
                    // coin entries of 0 or less stay in the list.
                    if (entry.Key == coin && entry.Value > 0) { total += entry.Value; }
                    else { remaining.Add(entry); }
                }
                if (total == 0) { return; }
                // Coins are removed from the list the original DropItems receives and are spawned
                // here instead.
                drops = remaining;
                // The paid count is read back from the ragdoll, so a repeated run spawns only what
                // Remaining(total, paid) leaves.
                long paid = _gildedRagdoll != null ? _gildedRagdoll.GetLong(GildedPaidKey) : 0;
                // A finished ragdoll has its coins already removed above, so none are dropped
                // again.
                if (_gildedRagdoll != null && _gildedRagdoll.GetBool(GildedDoneKey)) { return; }
                // One template gets the prefab, world level and cheated flag and is cloned again
                // for each stack, so no two stacks share item data.
                ItemDrop.ItemData split = itemData.Clone();
                split.m_dropPrefab = coin;
                split.m_worldLevel = (byte)Game.m_worldLevel;
                split.m_cheated = cheated;
                Vector3 point = _gildedDropPoint.Value + Vector3.up * 0.5f;
                // Stacks are sized by the coin item's max stack size.
                foreach (int stack in GildedDropRules.Stacks(GildedDropRules.Remaining(total, paid), split.m_shared.m_maxStackSize))
                {
                    GameObject obj = null;
                    try { obj = UnityEngine.Object.Instantiate(split.m_dropPrefab, point, Quaternion.identity); }
                    catch (Exception exception)
                    {
                        MwLog.WarnOnce("creatures gilded drop", "gilded coin stack not dropped: " + exception.Message);
                        // The debt stays visible across a mid-loop exception, never as a false balance.
                        if (_gildedRagdoll != null) { _gildedRagdoll.Set(GildedPaidKey, paid); throw; }
                        continue;
                    }
                    paid = GildedDropRules.Note(paid, stack, obj != null);
                    // The count is stored after every stack, so a later exception leaves it
                    // matching what was already spawned.
                    if (_gildedRagdoll != null) { _gildedRagdoll.Set(GildedPaidKey, paid); }
                    if (obj == null) { continue; }
                    try
                    {
                        ItemDrop drop = obj.GetComponent<ItemDrop>();
                        drop.m_itemData = split.Clone();
                        if (drop.m_itemData.m_quality > 1) { drop.SetQuality(drop.m_itemData.m_quality); }
                        // A stack of 0 or less keeps the prefab's own stack size.
                        if (stack > 0) { drop.m_itemData.m_stack = stack; }
                        if (drop.m_onDrop != null) { drop.m_onDrop(drop); }
                        drop.Save();
                    }
                    catch (Exception exception)
                    {
                        MwLog.WarnOnce("creatures gilded drop", "gilded coin stack not dropped: " + exception.Message);
                        // Only ragdoll runs rethrow; a direct death logs and continues with the
                        // next stack.
                        if (_gildedRagdoll != null) { throw; }
                    }
                }
                // The done flag is set only when Finished accepts that the paid count covers the
                // total.
                if (_gildedRagdoll != null && GildedDropRules.Finished(total, paid)) { _gildedRagdoll.Set(GildedDoneKey, true); }
            }

            private static readonly Stack<HitMark> HitMarks = new Stack<HitMark>();

            /// <summary>
            /// Holds an equipped item and its durability at the time of the snapshot; an empty slot
            /// records durability 0.
            /// </summary>
            private readonly struct WornPiece
            {
                public readonly ItemDrop.ItemData Item;
                public readonly float Durability;

                public WornPiece(ItemDrop.ItemData item)
                {
                    Item = item;
                    Durability = item != null ? item.m_durability : 0f;
                }
            }

            private struct ArmorWear
            {
                public WornPiece Chest;
                public WornPiece Legs;
                public WornPiece Helmet;
                public WornPiece Cape;
                public bool Corroding;
            }

            private struct FlightState
            {
                public float Health;
                public float Seconds;
            }

            private struct HitMark
            {
                public bool Accepted;
                public bool BlockHeld;
                public long Sender;
            }

            private struct LeechMark
            {
                public float Health;
            }
        }
    }
}
