/*
 * Turns creature definition records into runtime prefabs cloned from existing characters and
 * items, feeds them into spawn systems and crypt spawners, and converts marked crypt chests into a
 * chest creature that ambushes whoever opens or strikes them. Definitions arrive through a server
 * blob channel and CreatureDefinitionLife, whose Host callbacks register lazy builders in a
 * runtime prefab scope. During dungeon generation the Generate, PlaceRoom and ZNetView.Awake
 * patches collect crypt chest ZDOs per room, and Save or a reset's Staging event marks some of
 * them. Static fields carry generation and room context between patches, and prefix and finalizer
 * pairs save and restore them around each call.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using HarmonyLib;
using CyriBex.Core;
using CyriBex.Creatures.Content;
using UnityEngine;
using UnityEngine.Rendering;

namespace CyriBex.Creatures
{
    /// <summary>
    /// All state is static. Close, ClearResources and the ledger callbacks registered in Init and
    /// InitCryptPlacement are what reset it between sessions.
    /// </summary>
    static class CreatureDefs
    {
        /// <summary>
        /// Container RPC that asks the chest's owner to allow opening. The owner replies through
        /// RPC_OpenResponse, which CofferChestOpened intercepts to decide whether the chest opens
        /// or wakes.
        /// </summary>
        private const string OpenRequest = "RequestOpen";
        /// <summary>
        /// First-pass generation for the Generate call running now, or null. The Generate prefix
        /// saves the previous value in __state and the finalizer puts it back, so the field is only
        /// non-null inside a server-side Generate of an owned crypt.
        /// </summary>
        private static CofferGeneration _cofferGeneration;
        /// <summary>
        /// Room context for the PlaceRoom call in progress. The ZNetView.Awake postfix reads it so
        /// that each chest spawned during placement is credited to that room. It is saved and
        /// restored around PlaceRoom the same way.
        /// </summary>
        private static CofferRoomBuild _cofferRoom;
        /// <summary>
        /// Definitions registered since the last ClearDefinitions. It is null before the first load
        /// and after Close, and every reader treats null as having no custom creatures.
        /// </summary>
        private static List<Content.CreatureDef> _definitions;
        /// <summary>
        /// Blob channel for the definitions payload, created in Host.Open. Its FromServer and
        /// IsAuthority flags decide whether backups are used and whether a failed build throws.
        /// </summary>
        private static ServerBlobChannel _channel;
        /// <summary>
        /// Runtime prefab scope that owns every clone defined by Register. Clear and Dispose remove
        /// those prefabs.
        /// </summary>
        private static RuntimePrefabScope _scope;

        /// <summary>
        /// Tracks a marked chest by its WearNTear, because the structure Damage patch only receives
        /// the WearNTear. A chest without one is never tracked, so only opening or stacking can
        /// wake it. A second call for the same shell is ignored, so only one tag is added.
        /// </summary>
        private static void CofferChestSeen(Container chest)
        {
            WearNTear shell = chest == null ? null : chest.GetComponent<WearNTear>();
            if (shell == null || CofferChests.ContainsKey(shell)) return;
            CofferChests[shell] = chest;
            // The tag points back to the shell. CofferChestGranted reuses it, or adds one if this
            // method never ran for the chest.
            chest.gameObject.AddComponent<CofferChestTag>().Shell = shell;
        }

        /// <summary>
        /// Returns the chest's ZDO only when its view is valid and the mark is set, and null
        /// otherwise. Every coffer path starts here, so unmarked chests keep vanilla behaviour.
        /// </summary>
        private static ZDO MarkedChest(Container chest)
        {
            ZNetView view = chest == null ? null : chest.m_nview;
            ZDO zdo = view != null && view.IsValid() ? view.GetZDO() : null;
            return zdo != null && zdo.GetBool(CofferMark) ? zdo : null;
        }

        /// <summary>
        /// Starts a wake from the local side. When the chest is marked and a local player, a Game
        /// and a spawnable coffer prefab all exist, it sends the open request with the local player
        /// ID and returns true, so the caller can skip its own action. The swap only happens later,
        /// after the owner's reply reaches CofferChestGranted.
        /// </summary>
        private static bool CofferChestAsk(Container chest)
        {
            if (MarkedChest(chest) == null || Player.m_localPlayer == null || Game.instance == null || CofferPlacementPrefab() == null)
                return false;
            chest.m_nview.InvokeRPC(OpenRequest, Game.instance.GetPlayerProfile().GetPlayerID());
            return true;
        }

        /// <summary>
        /// Serializes the inventory into the same package format the chest keeps in its ZDO. The
        /// bytes can then be copied onto the creature and read back by Inventory.Load in
        /// DropCofferLoot.
        /// </summary>
        private static byte[] Packed(Inventory inventory)
        {
            ZPackage package = new ZPackage();
            inventory.Save(package);
            return package.GetArray();
        }

        /// <summary>
        /// Drops both the shell entry and any stored blow. The swap calls it on every exit path, so
        /// destroyed or unmarked chests leave no references in either table.
        /// </summary>
        private static void CofferChestForget(Container chest)
        {
            WearNTear shell = chest == null ? null : chest.GetComponent<WearNTear>();
            if (shell != null) CofferChests.Remove(shell);
            if (chest != null) CofferBlows.Remove(chest);
        }

        /// <summary>
        /// Runs when a granted open response arrives. A true result suppresses the vanilla open.
        /// With Open the chest opens normally. With Unmark the mark is cleared and tracking
        /// dropped, so the chest stays plain from then on. In any other case the waker is handed to
        /// the chest's tag through WakeAfterCall.
        /// </summary>
        private static bool CofferChestGranted(Container chest, Player waker)
        {
            ZDO zdo = MarkedChest(chest);
            if (zdo == null)
                return false;
            // OnPress weighs three facts: the chest is marked (already known here), whether there
            // is a waker and this peer owns the chest, and whether the coffer prefab is spawnable.
            CyriBex.Creatures.Content.CofferChestRules.Press press = CyriBex.Creatures.Content.CofferChestRules.OnPress(true, waker != null && chest.m_nview.IsOwner(), CofferPlacementPrefab() != null);
            if (press == CyriBex.Creatures.Content.CofferChestRules.Press.Native) return false;
            if (press == CyriBex.Creatures.Content.CofferChestRules.Press.Unmark)
            {
                zdo.Set(CofferMark, false);
                CofferChestForget(chest);
                return false;
            }
            CofferChestTag tag = chest.GetComponent<CofferChestTag>();
            if (tag == null) tag = chest.gameObject.AddComponent<CofferChestTag>();
            tag.WakeAfterCall(waker);
            return true;
        }

        /// <summary>
        /// Entry point for the delayed wake. Any exception from the swap is logged once under the
        /// placement key instead of escaping into game code.
        /// </summary>
        internal static void CofferChestWake(Container chest, Player waker)
        {
            try { CofferChestSwap(chest, waker); }
            catch (Exception e) { WarnCofferPlacement(e); }
        }

        /// <summary>
        /// Owner-side swap from chest to creature. It re-checks the mark and OnPress, captures the
        /// contents and clears the mark. It then spawns the creature at the chest's position and
        /// rotation and copies dungeon kind, chest prefab, reset origin, backfill source and loot
        /// onto its ZDO. Last, it destroys the chest and starts the ambush with the waker.
        /// </summary>
        private static void CofferChestSwap(Container chest, Player waker)
        {
            ZDO zdo = MarkedChest(chest);
            if (zdo == null) return;
            ZNetView chestView = chest.m_nview;
            GameObject prefab = CofferPlacementPrefab();
            // The decision is repeated because the wake runs after the grant, and ownership or the
            // prefab switch may have changed in between. Only Wake continues.
            if (CyriBex.Creatures.Content.CofferChestRules.OnPress(true, waker != null && chestView.IsOwner(), prefab != null)
                != CyriBex.Creatures.Content.CofferChestRules.Press.Wake) return;
            // Load refreshes the inventory from the ZDO before m_loading and the revision are
            // compared below.
            chest.Load();
            Inventory inventory = chest.m_inventory;

            // Contents packs the live inventory when it is loaded, not mid-load, and at the ZDO's
            // data revision. Otherwise it works from the ZDO's stored item bytes or string. A null
            // result ends the swap with the chest unmarked but intact.
            byte[] bytes = CyriBex.Creatures.Content.CofferChestRules.Contents(
                inventory != null && !chest.m_loading && chest.m_lastRevision == zdo.DataRevision,
                () => Packed(inventory), zdo.GetByteArray(ZDOVars.s_items), zdo.GetString(ZDOVars.s_items));
            // The dungeon kind is only looked up when there is something to carry.
            int dungeon = bytes == null ? 0 : CofferLid.SpawnDungeon(zdo, chest.transform.position);
            // The mark is cleared before anything is spawned. A swap that fails from here on
            // therefore leaves an ordinary chest, not one that retries on every press.
            zdo.Set(CofferMark, false);
            if (bytes == null) {
                CofferChestForget(chest);
                return;
            }
            Transform placed = chest.transform;
            // The creature takes the chest's exact position and rotation.
            GameObject mimic = UnityEngine.Object.Instantiate(prefab, placed.position, placed.rotation);
            ZDO born = mimic.GetComponent<ZNetView>()?.GetZDO();
            CofferAmbush ambush = mimic.GetComponent<CofferAmbush>();
            // Without a ZDO or a CofferAmbush the new object can hold neither loot nor ambush
            // state, so it is destroyed again and the chest stays.
            if (born == null || ambush == null) {
                UnityEngine.Object.Destroy(mimic);
                CofferChestForget(chest);
                return;
            }

            // Persistent keeps the creature's ZDO saved with the world, like the chest it
            // replaces.
            born.Persistent = true;
            // Same key that TryPlaceCoffers writes on marked chests, where it writes 1 for a
            // forest crypt and 2 for a sunken crypt. Here the value comes from
            // CofferLid.SpawnDungeon.
            born.Set("MW_CofferSpawnDungeon", dungeon);
            CofferLid.Reveal(born);
            // Records the chest's prefab hash on the creature.
            born.Set(CofferBody, zdo.GetPrefab());
            mimic.GetComponent<CofferLid>()?.EnsureMouth();
            // A zero origin means the chest carried none, so the key is only copied when it is
            // set.
            long origin = zdo.GetLong(CofferOrigin);
            if (origin != 0L) born.Set(CofferOrigin, origin);
            Vector3 source;
            // The backfill source written at placement is carried over when present.
            if (zdo.GetVec3(DungeonResetBuild.BackfillSource, out source))
                born.Set(DungeonResetBuild.BackfillSource, source);

            // Carry receives the contents, a writer that stores them on the creature, a reader
            // that reads them back, and a callback that empties the chest inventory. When Carry
            // fails, the creature is removed through ZNetScene.Destroy, which also removes its
            // ZDO, and the chest stays where it is.
            if (!CyriBex.Creatures.Content.CofferChestRules.Carry(bytes,
                loot => born.Set(CofferLoot, loot), () => born.GetByteArray(CofferLoot), () => { if (inventory != null) inventory.RemoveAll(); }))
            {
                ZNetScene.instance.Destroy(mimic);
                CofferChestForget(chest);
                return;
            }

            HitData blow = null;
            KeyValuePair<HitData, float> recorded;
            // A blow recorded by CofferChestHit is passed to the ambush only when BlowCounts
            // accepts the time elapsed since it was stored. Otherwise the ambush starts without
            // one.
            if (CofferBlows.TryGetValue(chest, out recorded) && CyriBex.Creatures.Content.CofferChestRules.BlowCounts(Time.time, recorded.Value))
                blow = recorded.Key;
            CofferChestForget(chest);
            // The chest is removed through ZNetScene so its ZDO goes too. It is forgotten first,
            // so no table still points at it.
            ZNetScene.instance.Destroy(chest.gameObject);
            // Ambush runs last, after the loot is on the creature and the chest is gone.
            ambush.Ambush(waker, blow);
        }

        /// <summary>
        /// Splits a chest prefab into lid and body. The lid is the container's closed-state object.
        /// The body is the sibling with the largest scaled bounding volume, skipping the lid, the
        /// open-state object, inactive parts and parts without a look. For example, sizes of 1 by
        /// 0.5 by 0.6 and 0.4 by 0.4 by 0.4 give 0.3 and 0.064, so the first wins. The lid is
        /// returned even when the method reports false.
        /// </summary>
        internal static bool CofferChestParts(GameObject chest, out Transform body, out Transform lid)
        {
            body = null;
            Container container = chest.GetComponent<Container>();
            lid = container == null || container.m_closed == null ? null : container.m_closed.transform;
            if (!CofferLid.HasLook(lid) || lid.parent == null) return false;
            Transform open = container.m_open == null ? null : container.m_open.transform;
            float largestVolume = 0f;
            foreach (Transform part in lid.parent)
            {
                if (part == lid || part == open || !part.gameObject.activeSelf || !CofferLid.HasLook(part)) continue;
                // lossyScale folds in both parent and own scale, so parts with different
                // transforms are compared by their real size.
                Vector3 size = Vector3.Scale(part.GetComponent<MeshFilter>().sharedMesh.bounds.size, part.lossyScale);
                float volume = Mathf.Abs(size.x * size.y * size.z);
                if (volume <= largestVolume) continue;
                largestVolume = volume;
                body = part;
            }
            return body != null;
        }

        /// <summary>
        /// Drops loot carried on a chest creature's ZDO. TakeLoot receives ownership, the stored
        /// bytes and a callback that overwrites the stored loot with an empty array. The drop runs
        /// only when TakeLoot returns true with bytes.
        /// </summary>
        internal static void DropCofferLoot(Character character, ZNetView view)
        {
            ZDO zdo = view != null && view.IsValid() ? view.GetZDO() : null;
            if (zdo == null || !CyriBex.Creatures.Content.CofferChestRules.TakeLoot(view.IsOwner(),
                zdo.GetByteArray(CofferLoot), () => zdo.Set(CofferLoot, Array.Empty<byte>()), out byte[] bytes))
                return;
            try
            {
                // A throwaway inventory used only to decode the saved package into items.
                Inventory inventory = new Inventory("", null, CofferChestRules.BagSize, CofferChestRules.BagSize);
                inventory.Load(new ZPackage(bytes));
                foreach (ItemDrop.ItemData item in inventory.GetAllItems())
                    ItemDrop.DropItem(item, 0, character.transform.position + Vector3.up * 0.5f + UnityEngine.Random.insideUnitSphere * 0.3f, Quaternion.Euler(0f, UnityEngine.Random.Range(0, 360), 0f));
            }
            catch (Exception e)
            {
                // Decode or drop errors are logged once per key and do not propagate into the
                // caller.
                MwLog.WarnOnce("creatures.coffer.loot", "Coffer Lurker loot drop failed: " + e.Message);
            }
        }

        /// <summary>
        /// ZDO keys are stored as stable hashes. This key string is internal, so other code can
        /// hash the same origin key.
        /// </summary>
        internal const string CofferOriginKey = "cyribex.dungeons.reset.origin";
        private static readonly int CofferOrigin = CofferOriginKey.GetStableHashCode();
        private static readonly int CofferLoot = "MW_CofferLoot".GetStableHashCode();
        private static readonly int CofferBody = "MW_CofferBody".GetStableHashCode();
        /// <summary>
        /// Marked chests currently loaded, keyed by their WearNTear for the structure Damage patch.
        /// </summary>
        internal static readonly Dictionary<WearNTear, Container> CofferChests = new Dictionary<WearNTear, Container>();
        /// <summary>
        /// Last qualifying hit on each chest, with the Time.time at which it was recorded. It is
        /// set before the open request and consumed by the swap.
        /// </summary>
        internal static readonly Dictionary<Container, KeyValuePair<HitData, float>> CofferBlows = new Dictionary<Container, KeyValuePair<HitData, float>>();
        private static readonly int CofferMark = "MW_CofferChest".GetStableHashCode();
        /// <summary>
        /// Reset generations waiting between Building and Staging. The weak table does not keep a
        /// generator alive if it is destroyed in between.
        /// </summary>
        private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<DungeonGenerator, CofferGeneration> CofferResets = new System.Runtime.CompilerServices.ConditionalWeakTable<DungeonGenerator, CofferGeneration>();

        /// <summary>
        /// Hooks the dungeon reset events. The ledger entry unhooks them and empties both chest
        /// tables on teardown.
        /// </summary>
        private static void InitCryptPlacement()
        {
            DungeonResetBuild.Building += BeginCofferReset;
            DungeonResetBuild.Staging += StageCofferReset;
            Ledger.Add("crypt Lurker placement", delegate
            {
                DungeonResetBuild.Building -= BeginCofferReset;
                DungeonResetBuild.Staging -= StageCofferReset;
                CofferChests.Clear();
                CofferBlows.Clear();
            });
        }

        /// <summary>
        /// Compares the prefab name with any parenthesised suffix and trailing spaces removed, so
        /// 'SomeChest (1)' is checked as 'SomeChest'.
        /// </summary>
        private static bool CryptChest(Container chest)
        {
            return CyriBex.Creatures.Content.CofferChestRules.IsCryptChest(
                Utils.GetPrefabName(chest.gameObject).Split('(')[0].TrimEnd());
        }

        /// <summary>
        /// Only the two crypt themes count. The theme is compared for equality, so a value that
        /// combines several flags does not match.
        /// </summary>
        private static bool CryptTheme(Room.Theme theme)
        {
            return theme == Room.Theme.ForestCrypt || theme == Room.Theme.SunkenCrypt;
        }

        /// <summary>
        /// A crypt dungeon must use the room-based Dungeon algorithm and one of the two crypt
        /// themes.
        /// </summary>
        private static bool CryptDungeon(DungeonGenerator dungeon)
        {
            return dungeon.m_algorithm == DungeonGenerator.Algorithm.Dungeon && CryptTheme(dungeon.m_themes);
        }

        /// <summary>
        /// Gate for every coffer path. It returns the built chest creature only when the session
        /// allows creatures, definitions are loaded, the MW_CofferLurker definition exists and is
        /// switched on, and its prefab built for real rather than as a placeholder. Null means
        /// chests behave as vanilla.
        /// </summary>
        private static GameObject CofferPlacementPrefab()
        {
            if (!CreatureSession.Allowed || _definitions == null) return null;
            Content.CreatureDef definition = _definitions.Find(delegate(Content.CreatureDef d) { return d.Name == "MW_CofferLurker"; });
            if (definition == null || !SpawnEnabled(definition)) return null;
            GameObject result = Find(definition.Name);
            return CreatureBuildRules.Spawnable(result != null, Placeholders, definition.Name) ? result : null;
        }

        /// <summary>
        /// Returns the dungeon ZDO only on its owner, so chest marking happens on that one peer.
        /// </summary>
        private static ZDO OwnedCrypt(DungeonGenerator dungeon)
        {
            if (!CryptDungeon(dungeon)) return null;
            ZNetView view = dungeon.m_nview;
            return view != null && view.IsValid() && view.IsOwner() ? view.GetZDO() : null;
        }

        /// <summary>
        /// The dungeon seed feeds a System.Random, so the same seed repeats the same picks over the
        /// same chest list.
        /// </summary>
        private static CofferGeneration BeginCofferBuild(DungeonGenerator dungeon, CyriBex.Creatures.Content.NewCreatureRules.CofferPass pass, int seed)
        {
            if (OwnedCrypt(dungeon) == null || CofferPlacementPrefab() == null) return null;
            return new CofferGeneration(dungeon, pass, seed);
        }

        /// <summary>
        /// Reset start: stores a Reset-pass generation for the generator until Staging.
        /// ConditionalWeakTable.Add throws if an entry already exists; the catch logs it and the
        /// earlier entry remains.
        /// </summary>
        private static void BeginCofferReset(DungeonGenerator dungeon, int seed)
        {
            try
            {
                CofferGeneration generation = BeginCofferBuild(dungeon, CyriBex.Creatures.Content.NewCreatureRules.CofferPass.Reset, seed);
                if (generation != null) CofferResets.Add(dungeon, generation);
            }
            catch (Exception e) { WarnCofferPlacement(e); }
        }

        /// <summary>
        /// The entry is removed before placing, so each reset generation places chests once.
        /// </summary>
        private static void StageCofferReset(DungeonGenerator dungeon)
        {
            CofferGeneration generation;
            if (!CofferResets.TryGetValue(dungeon, out generation)) return;
            CofferResets.Remove(dungeon);
            TryPlaceCoffers(generation);
        }

        private static void WarnCofferPlacement(Exception e)
        {
            MwLog.WarnOnce("creatures.coffer.placement", "Crypt Lurker placement skipped: " + e.Message);
        }

        /// <summary>
        /// Marks a random subset of the collected crypt chests. Pick gets each chest's room index
        /// and the generation's random source and yields indexes into the chest list. Chests whose
        /// ZDO is no longer current are skipped. Each marked chest gets its dungeon kind, the mark,
        /// and the dungeon position as backfill source.
        /// </summary>
        private static void TryPlaceCoffers(CofferGeneration generation)
        {
            try
            {
                ZDO dungeon = OwnedCrypt(generation.Dungeon);
                // Ownership and the prefab gate are checked again, because the layout is only
                // finished some time after the pass started.
                if (dungeon == null || CofferPlacementPrefab() == null) return;
                Vector3 dungeonPosition = dungeon.GetPosition();
                // candidates[i] is the room index of Chests[i], so indexes returned by Pick map
                // straight back to slots.
                int[] candidates = generation.Chests.Select(delegate(CofferSlot slot) { return slot.Room; }).ToArray();
                int marked = 0;
                foreach (int chosen in CyriBex.Creatures.Content.CofferChestRules.Pick(candidates, generation.Random.NextDouble))
                {
                    CofferSlot slot = generation.Chests[chosen];
                    if (!slot.Current) continue;
                    ZDO chest = slot.Chest;
                    // Writes 2 for a sunken crypt and 1 for a forest crypt.
                    chest.Set("MW_CofferSpawnDungeon", generation.Dungeon.m_themes == Room.Theme.SunkenCrypt ? CofferAttackRules.Sunken : CofferAttackRules.Burial);
                    chest.Set(CofferMark, true);
                    chest.Set(DungeonResetBuild.BackfillSource, dungeonPosition);
                    ++marked;
                    // Container.Awake for these chests ran before the mark existed, so any live
                    // instance is registered here instead.
                    ZNetView live = ZNetScene.instance == null ? null : ZNetScene.instance.FindInstance(chest);
                    if (live != null) CofferChestSeen(live.GetComponent<Container>());
                }
                // Logs a summary for each pass with the zone and the counts of rooms, chests and
                // marks.
                MwLog.Debug("crypt Lurker " + generation.Pass + " at " + ZoneSystem.GetZone(dungeonPosition) + ": " + generation.Rooms + " rooms, " + candidates.Length + " chests, " + marked + " marked");
            }
            catch (Exception e)
            {
                WarnCofferPlacement(e);
            }
        }

        /// <summary>
        /// Harmony patches applied by Init through PatchAll. Several prefixes take __runOriginal
        /// and return false when it is already false, so a skip decided by an earlier prefix is
        /// kept.
        /// </summary>
        private static class Patches
        {
            [HarmonyPatch(typeof(Container), "Awake")]
            [HarmonyPostfix]
            private static void CofferChestAwake(Container __instance)
            {
                // Chests loaded after marking already carry the mark on their ZDO and are
                // registered as they awake.
                if (MarkedChest(__instance) != null) CofferChestSeen(__instance);
            }

            /// <summary>
            /// VeryLow priority makes this run after other prefixes. Refused responses pass through
            /// untouched. A granted response goes to CofferChestGranted, whose true result skips
            /// the vanilla open; any error falls back to the vanilla path.
            /// </summary>
            [HarmonyPatch(typeof(Container), "RPC_OpenResponse")]
            [HarmonyPrefix]
            [HarmonyPriority(Priority.VeryLow)]
            private static bool CofferChestOpened(Container __instance, bool granted, bool __runOriginal = true)
            {
                if (!__runOriginal) return false;
                if (!granted) return true;
                try { return !CofferChestGranted(__instance, Player.m_localPlayer); }
                catch (Exception e) { WarnCofferPlacement(e); return true; }
            }

            /// <summary>
            /// Stacking into a marked chest is turned into an open request, and stacking is skipped
            /// when that request was sent.
            /// </summary>
            [HarmonyPatch(typeof(Container), "StackAll")]
            [HarmonyPrefix]
            private static bool CofferChestStack(Container __instance, bool __runOriginal = true)
            {
                if (!__runOriginal) return false;
                try { return !CofferChestAsk(__instance); }
                catch (Exception e) { WarnCofferPlacement(e); return true; }
            }

            /// <summary>
            /// Handles structure damage on a tracked chest. HitWakes is told whether an attacker
            /// exists and whether it is the local player. When it accepts, the hit is stored before
            /// the request, so the later swap can hand it to the ambush. If the request was sent,
            /// the chest takes no damage; if not, the stored blow is dropped and the damage goes
            /// through.
            /// </summary>
            [HarmonyPatch(typeof(WearNTear), "Damage")]
            [HarmonyPrefix]
            private static bool CofferChestHit(WearNTear __instance, HitData hit, bool __runOriginal = true)
            {
                if (!__runOriginal) return false;
                Container chest;
                // The count check limits hits on ordinary structures to a single test.
                if (CofferChests.Count == 0 || !CofferChests.TryGetValue(__instance, out chest) || chest == null) return true;
                try
                {
                    Character attacker = hit == null ? null : hit.GetAttacker();
                    if (!CyriBex.Creatures.Content.CofferChestRules.HitWakes(attacker != null,
                            attacker != null && attacker == Player.m_localPlayer)) return true;
                    CofferBlows[chest] = new KeyValuePair<HitData, float>(hit, Time.time);
                    if (CofferChestAsk(chest)) return false;
                    CofferBlows.Remove(chest);
                    return true;
                }
                catch (Exception e) { WarnCofferPlacement(e); return true; }
            }

            /// <summary>
            /// Runs first among the Character.Damage prefixes. Bite decides whether damage
            /// processing continues.
            /// </summary>
            [HarmonyPatch(typeof(Character), "Damage")]
            [HarmonyPrefix]
            [HarmonyPriority(Priority.First)]
            private static bool CofferNativeBite(Character __instance, HitData hit, bool __runOriginal)
            {
                return __runOriginal && CofferImpact.Bite(__instance, hit);
            }

            /// <summary>
            /// The RPC_Damage prefix, postfix and finalizer share one receipt through __state.
            /// Begin may create it and decides whether the RPC runs. Finish learns whether the
            /// original ran. End runs in the finalizer, so it runs even when RPC_Damage throws.
            /// </summary>
            [HarmonyPatch(typeof(Character), "RPC_Damage")]
            [HarmonyPrefix]
            private static bool CofferDamageStart(Character __instance, long sender, HitData hit, out CofferImpact.Receipt __state, bool __runOriginal)
            {
                __state = null;
                return __runOriginal && CofferImpact.Begin(__instance, hit, sender, out __state);
            }

            [HarmonyPatch(typeof(Character), "RPC_Damage")]
            [HarmonyPostfix]
            private static void CofferDamageEnd(Character __instance, HitData hit, CofferImpact.Receipt __state, bool __runOriginal)
            {
                CofferImpact.Finish(__instance, hit, __state, __runOriginal);
            }

            [HarmonyPatch(typeof(Character), "RPC_Damage")]
            [HarmonyFinalizer]
            private static void CofferDamageCleanup(HitData hit, CofferImpact.Receipt __state)
            {
                CofferImpact.End(hit, __state);
            }

            /// <summary>
            /// Passes every blocked hit to CofferImpact.
            /// </summary>
            [HarmonyPatch(typeof(HitData), "BlockDamage")]
            [HarmonyPostfix]
            private static void CofferGuard(HitData __instance)
            {
                CofferImpact.Blocked(__instance);
            }

            /// <summary>
            /// Records the receipt and the health before ApplyDamage. BeforeApplication may also
            /// change triggerEffects.
            /// </summary>
            [HarmonyPatch(typeof(Character), "ApplyDamage")]
            [HarmonyPrefix]
            private static void CofferBlood(Character __instance, HitData hit, ref bool triggerEffects, out (CofferImpact.Receipt, float) __state)
            {
                float before;
                CofferImpact.Receipt receipt = CofferImpact.BeforeApplication(__instance, hit, ref triggerEffects, out before);
                __state = (receipt, before);
            }

            [HarmonyPatch(typeof(Character), "ApplyDamage")]
            [HarmonyPostfix]
            private static void CofferAccepted(Character __instance, (CofferImpact.Receipt, float) __state, bool __runOriginal)
            {
                // The receipt counts as damaged only when health actually fell. For example, 100
                // before and 88 after sets it, while 100 before and 100 after does not.
                if (__runOriginal && __state.Item1 != null && __instance.GetHealth() < __state.Item2)
                    __state.Item1.Damaged = true;
            }

            /// <summary>
            /// Only narrows movement: a false result stays false, and a true one can be vetoed by
            /// CofferImpact.
            /// </summary>
            [HarmonyPatch(typeof(Character), "CanMove")]
            [HarmonyPostfix]
            private static void CofferRecoil(Character __instance, ref bool __result)
            {
                if (__result) __result = CofferImpact.CanMove(__instance);
            }

            /// <summary>
            /// When moves are on and the body's current weapon is the Coffer Bite, the attack may
            /// start only if the lid allows a bite on this target. Every other attack starts as
            /// usual.
            /// </summary>
            [HarmonyPatch(typeof(Humanoid), "StartAttack")]
            [HarmonyPrefix]
            private static bool CofferBiteGate(Humanoid __instance, Character target, bool __runOriginal = true)
            {
                if (!__runOriginal) return false;
                CofferLid lid;
                if (CofferLid.MovesOn && CofferLid.Bodies.TryGetValue(__instance, out lid))
                {
                    ItemDrop.ItemData weapon = __instance.GetCurrentWeapon();
                    if (weapon != null && weapon.m_shared.m_name == "Coffer Bite") return lid.CanStartBite(target);
                }
                return true;
            }

            /// <summary>
            /// After a successful start the lid is told about the bite. The weapon is read from the
            /// private m_currentAttack field that Harmony injects.
            /// </summary>
            [HarmonyPatch(typeof(Humanoid), "StartAttack")]
            [HarmonyPostfix]
            private static void CofferBite(Humanoid __instance, bool __result, Attack ___m_currentAttack)
            {
                if (!__result) return;
                ItemDrop.ItemData weapon = ___m_currentAttack == null ? null : ___m_currentAttack.GetWeapon();
                CofferLid lid;
                if (weapon != null && weapon.m_shared.m_name == "Coffer Bite" && CofferLid.Bodies.TryGetValue(__instance, out lid))
                    lid.OnAttackStarted(___m_currentAttack);
            }

            /// <summary>
            /// Decides whether a Coffer Bite trigger fires. With moves off, horizontal (melee)
            /// bites are suppressed and other attack types trigger normally. With moves on, the
            /// trigger runs only for a melee bite with a current weapon that ReachesBite accepts.
            /// __state carries that result to the postfix.
            /// </summary>
            [HarmonyPatch(typeof(Humanoid), "OnAttackTrigger")]
            [HarmonyPrefix]
            private static bool CofferBiteReach(Humanoid __instance, Attack ___m_currentAttack, out bool __state, bool __runOriginal = true)
            {
                __state = false;
                if (!__runOriginal) return false;
                ItemDrop.ItemData weapon = ___m_currentAttack == null ? null : ___m_currentAttack.GetWeapon();
                if (weapon == null || weapon.m_shared.m_name != "Coffer Bite" || !CofferLid.Bodies.TryGetValue(__instance, out CofferLid lid))
                    return true;
                bool melee = ___m_currentAttack.m_attackType == Attack.AttackType.Horizontal;
                if (!CofferLid.MovesOn) return !melee;
                return (__state = melee && __instance.GetCurrentWeapon() != null && lid.ReachesBite(___m_currentAttack));
            }

            /// <summary>
            /// PublishesHit combines the reach result with whether the trigger actually ran, before
            /// the lid is told of a hit.
            /// </summary>
            [HarmonyPatch(typeof(Humanoid), "OnAttackTrigger")]
            [HarmonyPostfix]
            private static void CofferBiteHit(Humanoid __instance, bool __state, bool __runOriginal)
            {
                CofferLid lid;
                if (CyriBex.Creatures.Content.CofferMoveRules.PublishesHit(__state, __runOriginal)
                    && CofferLid.Bodies.TryGetValue(__instance, out lid))
                    lid.OnAttackHit();
            }

            /// <summary>
            /// Saves the outer generation in __state and clears the field for this call. A new
            /// first-pass generation is started only on the server and not in client spawn mode.
            /// </summary>
            [HarmonyPatch(typeof(DungeonGenerator), "Generate", typeof(int), typeof(ZoneSystem.SpawnMode))]
            [HarmonyPrefix]
            private static void CofferGenerationStart(DungeonGenerator __instance, int seed, ZoneSystem.SpawnMode mode, out CofferGeneration __state)
            {
                __state = _cofferGeneration;
                _cofferGeneration = null;
                if (mode == ZoneSystem.SpawnMode.Client || ZNet.instance == null || !ZNet.instance.IsServer()) return;
                try { _cofferGeneration = BeginCofferBuild(__instance, CyriBex.Creatures.Content.NewCreatureRules.CofferPass.First, seed); }
                catch (Exception e) { WarnCofferPlacement(e); }
            }

            /// <summary>
            /// Puts the outer value back when Generate ends, including after a throw, so the
            /// generation started above does not outlive its call.
            /// </summary>
            [HarmonyPatch(typeof(DungeonGenerator), "Generate", typeof(int), typeof(ZoneSystem.SpawnMode))]
            [HarmonyFinalizer]
            private static void CofferGenerationEnd(CofferGeneration __state)
            {
                _cofferGeneration = __state;
            }

            /// <summary>
            /// Each GenerateRooms call of a first-pass generation restarts from zero rooms and no
            /// chests, so counts only cover the latest room pass.
            /// </summary>
            [HarmonyPatch(typeof(DungeonGenerator), "GenerateRooms")]
            [HarmonyPrefix]
            private static void CofferRoomsStart(DungeonGenerator __instance)
            {
                CofferGeneration generation = _cofferGeneration;
                if (generation == null || generation.Dungeon != __instance || generation.Pass != CyriBex.Creatures.Content.NewCreatureRules.CofferPass.First) return;
                generation.Rooms = 0;
                generation.Chests.Clear();
            }

            /// <summary>
            /// Marks the first-pass chests once the layout is saved. The field is cleared first, so
            /// placement runs once per Generate.
            /// </summary>
            [HarmonyPatch(typeof(DungeonGenerator), "Save")]
            [HarmonyPostfix]
            private static void CofferPlaceSavedLayout(DungeonGenerator __instance, bool __runOriginal)
            {
                CofferGeneration generation = _cofferGeneration;
                if (!__runOriginal || generation == null || generation.Dungeon != __instance || generation.Pass != CyriBex.Creatures.Content.NewCreatureRules.CofferPass.First) return;
                _cofferGeneration = null;
                TryPlaceCoffers(generation);
            }

            /// <summary>
            /// Builds a room context when the generator has a first-pass generation running or a
            /// reset generation pending. End caps and dividers get none. Crypt-themed rooms note
            /// whether any child container is a crypt chest, and only those rooms collect slots.
            /// </summary>
            [HarmonyPatch(typeof(DungeonGenerator), "PlaceRoom", typeof(DungeonDB.RoomData), typeof(Vector3), typeof(Quaternion), typeof(RoomConnection), typeof(ZoneSystem.SpawnMode))]
            [HarmonyPrefix]
            private static void CofferRoomStart(DungeonGenerator __instance, DungeonDB.RoomData roomData, out CofferRoomBuild __state)
            {
                __state = _cofferRoom;
                _cofferRoom = null;
                try
                {
                    CofferGeneration generation = _cofferGeneration;
                    if (generation == null || generation.Dungeon != __instance)
                    {
                        if (!CofferResets.TryGetValue(__instance, out generation)) return;
                    }
                    Room room = roomData.m_prefab.Asset.GetComponent<Room>();
                    if (room.m_endCap || room.m_divider) return;
                    CofferRoomBuild build = new CofferRoomBuild { Generation = generation };
                    if (CryptTheme(room.m_theme))
                        build.HasChests = room.GetComponentsInChildren<Container>().Any(CryptChest);
                    _cofferRoom = build;
                }
                catch (Exception e) { WarnCofferPlacement(e); }
            }

            /// <summary>
            /// Counts rooms that were actually placed. The count rises after placement, so chests
            /// created during a room's placement get the number of rooms placed before it. The
            /// first room's chests record 0, and the count then becomes 1.
            /// </summary>
            [HarmonyPatch(typeof(DungeonGenerator), "PlaceRoom", typeof(DungeonDB.RoomData), typeof(Vector3), typeof(Quaternion), typeof(RoomConnection), typeof(ZoneSystem.SpawnMode))]
            [HarmonyPostfix]
            private static void CofferRoomPlaced(Room __result)
            {
                CofferRoomBuild build = _cofferRoom;
                if (build != null && __result != null) ++build.Generation.Rooms;
            }

            [HarmonyPatch(typeof(DungeonGenerator), "PlaceRoom", typeof(DungeonDB.RoomData), typeof(Vector3), typeof(Quaternion), typeof(RoomConnection), typeof(ZoneSystem.SpawnMode))]
            [HarmonyFinalizer]
            private static void CofferRoomEnd(CofferRoomBuild __state)
            {
                _cofferRoom = __state;
            }

            /// <summary>
            /// While a room with chests is being placed, each crypt chest whose view this peer owns
            /// is recorded with the current room index and its ZDO.
            /// </summary>
            [HarmonyPatch(typeof(ZNetView), "Awake")]
            [HarmonyPostfix]
            private static void CofferGeneratedObject(ZNetView __instance)
            {
                CofferRoomBuild build = _cofferRoom;
                if (build == null || !build.HasChests) return;
                try
                {
                    if (!__instance.IsValid() || !__instance.IsOwner()) return;
                    Container chest = __instance.GetComponent<Container>();
                    if (chest == null || !CryptChest(chest)) return;
                    build.Generation.Chests.Add(new CofferSlot(build.Generation.Rooms, __instance.GetZDO()));
                }
                catch (Exception e) { WarnCofferPlacement(e); }
            }

            /// <summary>
            /// While HoldFacing reports true, the chest creature's rotation update is skipped and
            /// returns zero.
            /// </summary>
            [HarmonyPatch(typeof(Character), "UpdateRotation")]
            [HarmonyPrefix]
            private static bool CofferRotation(Character __instance, ref float __result, bool __runOriginal = true)
            {
                if (!__runOriginal) return false;
                CofferAmbush ambush;
                if (!CofferAmbush.Bodies.TryGetValue(__instance, out ambush) || !ambush.HoldFacing()) return true;
                __result = 0f;
                return false;
            }

            /// <summary>
            /// Owner-side AI step for the chest creature. Before waking, TakeUse reports whether it
            /// was spent and who struck it, and whether the body has lost health is passed as well.
            /// CofferStep turns this into Wake, Idle or a normal step. On Wake the creature is
            /// revealed and may target whoever struck it. On Idle the vanilla AI is skipped and
            /// movement stops. Otherwise AwakeTick may take over the tick.
            /// </summary>
            [HarmonyPatch(typeof(MonsterAI), "UpdateAI")]
            [HarmonyPrefix]
            private static bool CofferIdle(MonsterAI __instance, float dt, ref bool __result, bool __runOriginal = true)
            {
                if (!__runOriginal) return false;
                CofferAmbush ambush;
                if (!CreatureSession.Allowed || CofferAmbush.Live.Count == 0 || !CofferAmbush.Live.TryGetValue(__instance, out ambush)) return true;
                ZNetView view = ambush.View;
                if (view == null || !view.IsOwner() || view.GetZDO() == null) return true;
                ZDO zdo = view.GetZDO();
                // The awake flag is read before this step, so a creature that wakes now falls
                // through to AwakeTick in the same tick.
                bool awake = zdo.GetBool("MW_CofferAwake", false);
                Character struck = null;
                bool spent = !awake && ambush.TakeUse(out struck);
                Character body = awake ? null : __instance.GetComponent<Character>();
                CyriBex.Creatures.Content.NewCreatureRules.CofferStepResult step =
                    CyriBex.Creatures.Content.NewCreatureRules.CofferStep(true, awake, spent, body != null && body.GetHealth() < body.GetMaxHealth());
                if (step == CyriBex.Creatures.Content.NewCreatureRules.CofferStepResult.Wake)
                {
                    CofferLid.Reveal(zdo);
                    if (CyriBex.Creatures.Content.NewCreatureRules.CofferTargetsOnWake(spent, struck != null)) ambush.Ambush(struck, null);
                }
                if (step == CyriBex.Creatures.Content.NewCreatureRules.CofferStepResult.Idle)
                {
                    __instance.StopMoving();
                    ambush.HoldFacing();
                    __result = true;
                    return false;
                }
                // A false AwakeTick result lets the vanilla UpdateAI run.
                if (!ambush.AwakeTick(__instance, dt)) return true;
                __result = true;
                return false;
            }

            /// <summary>
            /// World lifecycle hooks. Each one forwards to CreatureDefinitionLife at the matching
            /// point of ZNet or ZNetScene.
            /// </summary>
            [HarmonyPatch(typeof(ZNet), "Awake")]
            [HarmonyPostfix]
            private static void WorldStart(ZNet __instance)
            {
                // Definition-file warnings are reset, so each world can log them again.
                _files.ResetWarnings();
                Life.WorldStart(__instance.IsServer());
            }

            [HarmonyPatch(typeof(ZNet), "StopAll")]
            [HarmonyPostfix]
            private static void WorldStop()
            {
                RaidRoster.Clear();
                CofferAttackFx.Clear();
                Life.WorldStop();
            }

            [HarmonyPatch(typeof(ZNetScene), "Awake")]
            [HarmonyPrefix]
            private static void SceneStarting() { Life.SceneStarting(); }

            /// <summary>
            /// Runs first; Life.MayCreateObjects can hold back ZNetScene's object creation and
            /// destruction pass.
            /// </summary>
            [HarmonyPatch(typeof(ZNetScene), "CreateDestroyObjects")]
            [HarmonyPrefix]
            [HarmonyPriority(Priority.First)]
            private static bool MayCreateObjects(bool __runOriginal = true)
            {
                return __runOriginal && Life.MayCreateObjects();
            }

            /// <summary>
            /// Both world save entry points consult Life.MaySave.
            /// </summary>
            [HarmonyPatch(typeof(ZNet), "Save")]
            [HarmonyPrefix]
            [HarmonyPriority(Priority.First)]
            private static bool MaySaveWorld(bool __runOriginal = true)
            {
                return __runOriginal && Life.MaySave;
            }

            [HarmonyPatch(typeof(ZNet), "SaveWorld")]
            [HarmonyPrefix]
            [HarmonyPriority(Priority.First)]
            private static bool MayWriteWorld(bool __runOriginal = true)
            {
                return __runOriginal && Life.MaySave;
            }

            [HarmonyPatch(typeof(ZNetScene), "OnDestroy")]
            [HarmonyPostfix]
            private static void SceneDestroyed()
            {
                // Backups are dropped with the scene, so the next ReadLocal decodes them again.
                _backupDefinitions = new Content.CreatureDef[0];
                Life.SceneDestroyed();
            }

            /// <summary>
            /// Before each spawn update, this system's custom spawn list is created or refreshed,
            /// and the raid roster is refreshed too.
            /// </summary>
            [HarmonyPatch(typeof(SpawnSystem), "UpdateSpawning")]
            [HarmonyPrefix]
            private static void Spawning(SpawnSystem __instance)
            {
                RefreshSpawns(__instance);
                RaidRoster.Refresh(RaidPrefab);
            }

            /// <summary>
            /// Removes the added spawn list from the system and destroys its component, so nothing
            /// stays keyed by a destroyed SpawnSystem.
            /// </summary>
            [HarmonyPatch(typeof(SpawnSystem), "OnDestroy")]
            [HarmonyPrefix]
            private static void Destroyed(SpawnSystem __instance)
            {
                SpawnSystemList list;
                if (!SpawnLists.TryGetValue(__instance, out list)) return;
                __instance.m_spawnLists.Remove(list);
                SpawnLists.Remove(__instance);
                if (list != null) UnityEngine.Object.Destroy(list);
            }

            /// <summary>
            /// Extra test applied only to the tendriler's spawn entries. Offshore samples terrain
            /// heights at integer offsets around the point. Without a world generator the point is
            /// refused.
            /// </summary>
            [HarmonyPatch(typeof(SpawnSystem), "IsSpawnPointGood")]
            [HarmonyPostfix]
            private static void Offshore(SpawnSystem.SpawnData spawn, Vector3 spawnPoint, ref bool __result)
            {
                if (!__result || spawn.m_name != "MW_AbyssalTendriler") return;
                WorldGenerator world = WorldGenerator.instance;
                if (world == null) { __result = false; return; }
                __result = CyriBex.Creatures.Content.NewCreatureRules.Offshore(
                    delegate(int x, int z) { return world.GetHeight(spawnPoint + new Vector3(x, 0f, z)); });
            }

            /// <summary>
            /// Adds the tendriler's shield drop. Priority 201 places it just before postfixes at
            /// Priority.Low. The drop needs an allowed session, a true ShouldApply result, the
            /// equipment plugin, the shield prefab and a passing TendrilerShield roll for the
            /// creature's level.
            /// </summary>
            [HarmonyPatch(typeof(CharacterDrop), "GenerateDropList")]
            [HarmonyPostfix]
            [HarmonyPriority(201)]
            private static void TendrilerLoot(CharacterDrop __instance, List<KeyValuePair<GameObject, int>> __result)
            {
                if (!CreatureSession.Allowed || !LootRules.ShouldApply(Elites.InExtraDropRoll, Elites.DropsSuppressed(__instance))) return;
                if (!EquipmentLoaded) return;
                if (Utils.GetPrefabName(__instance.gameObject) != "MW_AbyssalTendriler") return;
                Character character = __instance.GetComponent<Character>();
                GameObject shield = Find("MW_ShieldAbyssal");
                if (shield == null || character == null
                    || !CyriBex.Creatures.Content.NewCreatureRules.TendrilerShield(character.GetLevel(), UnityEngine.Random.value))
                    return;
                // Elites with elite loot get the single shield scaled by their elite factor, and
                // any other kill gets one. A scaled amount of zero or less adds nothing.
                int amount = Elites.HasEliteLoot(character)
                    ? CreatureLoot.ScaleEliteReward(1, CreatureLoot.EliteFactor(character)) : 1;
                if (amount > 0)
                    __result.Add(new KeyValuePair<GameObject, int>(shield, amount));
            }

            /// <summary>
            /// Holds the spawner's original prefab. The nullable __state lets the finalizer tell
            /// whether the prefix ran.
            /// </summary>
            private struct SpawnerPrefab
            {
                public GameObject Prefab;
            }

            /// <summary>
            /// Swaps a crypt spawner's prefab for a weighted pick among custom creatures that list
            /// this spawner. CryptCandidates filters them by whether the spawner is inside a
            /// dungeon interior, whether this peer owns that dungeon, and whether a
            /// once-per-dungeon receipt is already set. The summed weight goes through
            /// CryptVanillaWeight to give the weight for keeping the vanilla creature, and
            /// PickCrypt returns a negative index for that outcome.
            /// </summary>
            [HarmonyPatch(typeof(CreatureSpawner), "Spawn")]
            [HarmonyPrefix]
            private static void Crypt(CreatureSpawner __instance, out SpawnerPrefab? __state)
            {
                // The original prefab is saved before any return, so CryptDone can always restore
                // it.
                __state = new SpawnerPrefab { Prefab = __instance.m_creaturePrefab };
                if (!CreatureSession.Allowed) return;
                if (_definitions == null || __instance.m_nview == null || !__instance.m_nview.IsOwner()) return;
                string prefab = Utils.GetPrefabName(__instance.gameObject);
                List<Content.CreatureDef> eligible = _definitions.FindAll(
                    delegate(Content.CreatureDef d) { return SpawnEnabled(d) && Array.IndexOf(d.CryptSpawners, prefab) >= 0; });
                if (eligible.Count == 0) return;
                Location location = Location.GetLocation(__instance.transform.position);
                bool inCrypt = Character.InInterior(__instance.transform.position)
                    && location != null && location.m_hasInterior;
                ZNetView dungeonView = inCrypt && location.m_generator != null
                    ? location.m_generator.GetComponent<ZNetView>() : null;
                ZDO dungeon = dungeonView != null ? dungeonView.GetZDO() : null;
                eligible = CyriBex.Creatures.Content.NewCreatureRules.CryptCandidates(
                    eligible, prefab, inCrypt, dungeon != null && dungeonView.IsOwner(),
                    delegate(Content.CreatureDef d) { return dungeon != null && dungeon.GetBool(CyriBex.Creatures.Content.NewCreatureRules.ReceiptKey(d.Name)); },
                    SpawnEnabled);
                // Parallel lists: index i of prefabs, weights and receipts describes the same
                // candidate, matching the index PickCrypt returns.
                List<GameObject> prefabs = new List<GameObject>();
                List<float> weights = new List<float>();
                List<string> receipts = new List<string>();
                float customWeight = 0f;
                foreach (Content.CreatureDef d in eligible)
                {
                    GameObject result = Find(d.Name);
                    if (!CreatureBuildRules.Spawnable(result != null, Placeholders, d.Name)) continue;
                    prefabs.Add(result);
                    weights.Add(d.CryptWeight);
                    // Only once-per-dungeon creatures get a receipt key.
                    receipts.Add(d.OncePerDungeon ? CyriBex.Creatures.Content.NewCreatureRules.ReceiptKey(d.Name) : null);
                    customWeight += d.CryptWeight;
                }
                int choice = CyriBex.Creatures.Content.CreatureDefRules.PickCrypt(weights.ToArray(),
                    CyriBex.Creatures.Content.NewCreatureRules.CryptVanillaWeight(customWeight), UnityEngine.Random.value);
                if (choice < 0) return;
                // Picking a once-per-dungeon creature sets its receipt on the dungeon ZDO, which
                // CryptCandidates reads on later spawns.
                if (receipts[choice] != null) dungeon.Set(receipts[choice], true);
                // The swap only lasts for this Spawn call.
                __instance.m_creaturePrefab = prefabs[choice];
            }

            /// <summary>
            /// Adjusts the headsman's drops to world progress. Swamp placement and the number of
            /// defeated bosses, read from global keys, give a tier. The tier names a metal that
            /// replaces every Iron entry, and with the equipment plugin one weapon from the tier's
            /// list may be added.
            /// </summary>
            [HarmonyPatch(typeof(CharacterDrop), "GenerateDropList")]
            [HarmonyPostfix]
            [HarmonyPriority(201)]
            private static void HeadsmanLoot(CharacterDrop __instance, List<KeyValuePair<GameObject, int>> __result)
            {
                if (!CreatureSession.Allowed || !LootRules.ShouldApply(Elites.InExtraDropRoll, Elites.DropsSuppressed(__instance))) return;
                if (Utils.GetPrefabName(__instance.gameObject) != "MW_CryptHeadsman") return;
                Vector3 position = __instance.transform.position;
                Location location = Location.GetLocation(position);
                string locationPrefab = location != null ? Utils.GetPrefabName(location.gameObject) : null;
                WorldGenerator world = WorldGenerator.instance;
                // The biome is taken at the location's position when the creature is inside one,
                // and at the creature itself otherwise.
                Heightmap.Biome? biome = world == null ? null : world.GetBiome(location != null ? location.transform.position : position);
                bool swamp = CyriBex.Creatures.Content.NewCreatureRules.HeadsmanInSwamp(locationPrefab,
                    biome == Heightmap.Biome.Swamp);
                int bosses = CyriBex.Core.LootProgression.Bosses(delegate(string key) { return ZoneSystem.instance != null && ZoneSystem.instance.GetGlobalKey(key); });
                int tier = CyriBex.Creatures.Content.NewCreatureRules.HeadsmanLootTier(swamp, bosses);
                string metal = CyriBex.Creatures.Content.NewCreatureRules.HeadsmanMetal(tier);
                // When the tier keeps Iron, the list is left as it is.
                if (metal != "Iron")
                {
                    GameObject drop = Find(metal);
                    // Walking backwards keeps indexes valid while entries are removed. A missing
                    // metal prefab removes the Iron entries instead of keeping them.
                    for (int i = __result.Count - 1; i >= 0; --i)
                    {
                        KeyValuePair<GameObject, int> entry = __result[i];
                        if (entry.Key == null || entry.Key.name != "Iron") continue;
                        if (drop == null) __result.RemoveAt(i);
                        else __result[i] = new KeyValuePair<GameObject, int>(drop, entry.Value);
                    }
                }
                if (!EquipmentLoaded) return;
                List<GameObject> weapons = new List<GameObject>();
                foreach (string name in CyriBex.Creatures.Content.NewCreatureRules.HeadsmanWeapons(tier))
                {
                    GameObject result = Find(name);
                    if (result != null) weapons.Add(result);
                }
                // PickHeadsmanWeapon gets the number of weapons found and two random values. A
                // negative result adds no weapon.
                int selected = CyriBex.Creatures.Content.NewCreatureRules.PickHeadsmanWeapon(weapons.Count, UnityEngine.Random.value, UnityEngine.Random.value);
                if (selected >= 0) __result.Add(new KeyValuePair<GameObject, int>(weapons[selected], 1));
            }

            [HarmonyPatch(typeof(CreatureSpawner), "Spawn")]
            [HarmonyFinalizer]
            private static void CryptDone(CreatureSpawner __instance, SpawnerPrefab? __state)
            {
                // Restores the spawner's original prefab after Spawn, including when Spawn throws.
                if (__state.HasValue) __instance.m_creaturePrefab = __state.Value.Prefab;
            }

            /// <summary>
            /// While the headsman's move is busy, new attacks are refused with a false result.
            /// </summary>
            [HarmonyPatch(typeof(Humanoid), "StartAttack")]
            [HarmonyPrefix]
            private static bool HeadsmanHoldAttack(Humanoid __instance, ref bool __result, bool __runOriginal = true)
            {
                if (!__runOriginal) return false;
                HeadsmanMoves moves;
                if (HeadsmanMoves.Bodies.Count == 0 || !HeadsmanMoves.Bodies.TryGetValue(__instance, out moves) || !moves.Busy) return true;
                __result = false;
                return false;
            }

            [HarmonyPatch(typeof(Humanoid), "StartAttack")]
            [HarmonyPostfix]
            private static void HeadsmanAttackStarted(Humanoid __instance, bool __result)
            {
                HeadsmanMoves moves;
                // Tells the move logic whether the attack start succeeded.
                if (HeadsmanMoves.Bodies.Count > 0 && HeadsmanMoves.Bodies.TryGetValue(__instance, out moves)) moves.OnStarted(__result);
            }

            [HarmonyPatch(typeof(Humanoid), "OnAttackTrigger")]
            [HarmonyPrefix]
            private static bool HeadsmanPoseHit(Humanoid __instance, bool __runOriginal = true)
            {
                HeadsmanMoves moves;
                // For a headsman, OnTrigger decides whether the attack trigger runs. Other
                // humanoids are unaffected.
                return __runOriginal && (HeadsmanMoves.Bodies.Count == 0 || !HeadsmanMoves.Bodies.TryGetValue(__instance, out moves) || moves.OnTrigger());
            }

            /// <summary>
            /// Owner-side headsman tick. When OwnerTick returns true, it replaces the vanilla AI
            /// step for this frame.
            /// </summary>
            [HarmonyPatch(typeof(MonsterAI), "UpdateAI")]
            [HarmonyPrefix]
            private static bool HeadsmanMoveTick(MonsterAI __instance, float dt, ref bool __result, bool __runOriginal = true)
            {
                if (!__runOriginal) return false;
                if (!CreatureSession.Allowed || HeadsmanMoves.Bodies.Count == 0
                    || !(__instance.m_character is Humanoid humanoid)
                    || !HeadsmanMoves.Bodies.TryGetValue(humanoid, out HeadsmanMoves moves)) return true;
                ZNetView view = __instance.GetComponent<ZNetView>();
                if (view == null || !view.IsValid() || !view.IsOwner()) return true;
                if (!moves.OwnerTick(dt)) return true;
                __result = true;
                return false;
            }

            /// <summary>
            /// For the headsman's thrown axe, a hit on a destructible that is not a character has
            /// its damage zeroed for this OnHit. The original damage goes into __state for the
            /// postfix.
            /// </summary>
            [HarmonyPatch(typeof(Projectile), "OnHit")]
            [HarmonyPrefix]
            private static void HeadsmanAxeNoEnvironment(Projectile __instance, Collider collider, out HitData.DamageTypes? __state)
            {
                __state = null;
                if (collider == null || __instance.GetComponent<HeadsmanAxeFlight>() == null) return;
                GameObject target = Projectile.FindHitObject(collider);
                IDestructible destructible = target == null ? null : target.GetComponent<IDestructible>();
                if (destructible == null || destructible is Character) return;
                __state = __instance.m_damage;
                __instance.m_damage = default(HitData.DamageTypes);
            }

            [HarmonyPatch(typeof(Projectile), "OnHit")]
            [HarmonyPostfix]
            private static void HeadsmanAxeRestore(Projectile __instance, HitData.DamageTypes? __state)
            {
                // Restores the axe's damage for later hits.
                if (__state.HasValue && __instance != null) __instance.m_damage = __state.Value;
            }

            /// <summary>
            /// Creatures whose ZDO carries the summon mark get the summon component again when they
            /// load.
            /// </summary>
            [HarmonyPatch(typeof(Character), "Awake")]
            [HarmonyPostfix]
            private static void HeadsmanSummonBind(Character __instance)
            {
                if (!CreatureSession.Allowed || __instance == null || __instance.m_nview == null || !__instance.m_nview.IsValid()) return;
                if (HeadsmanSummons.Marked(__instance.m_nview.GetZDO())) HeadsmanSummon.Ensure(__instance.gameObject);
            }

            /// <summary>
            /// These hooks let TendrilerSweep veto or rewrite attack starts, triggers and weapon
            /// choice. Bodies without a sweep pass straight through.
            /// </summary>
            [HarmonyPatch(typeof(Humanoid), "StartAttack")]
            [HarmonyPrefix]
            private static bool TendrilerSweepStart(Humanoid __instance, ref bool __result, bool __runOriginal = true)
            {
                return __runOriginal && (TendrilerSweep.Bodies.Count == 0
                    || !TendrilerSweep.Bodies.TryGetValue(__instance, out TendrilerSweep sweep)
                    || sweep.OnStart(ref __result));
            }

            [HarmonyPatch(typeof(Humanoid), "StartAttack")]
            [HarmonyPostfix]
            private static void TendrilerSweepStarted(Humanoid __instance, bool __result)
            {
                TendrilerSweep sweep;
                if (TendrilerSweep.Bodies.Count > 0 && TendrilerSweep.Bodies.TryGetValue(__instance, out sweep))
                    sweep.OnStarted(__result);
            }

            [HarmonyPatch(typeof(Humanoid), "OnAttackTrigger")]
            [HarmonyPrefix]
            private static bool TendrilerSweepHit(Humanoid __instance, bool __runOriginal = true)
            {
                return __runOriginal && (TendrilerSweep.Bodies.Count == 0
                    || !TendrilerSweep.Bodies.TryGetValue(__instance, out TendrilerSweep sweep)
                    || sweep.OnTrigger());
            }

            [HarmonyPatch(typeof(Humanoid), "EquipBestWeapon")]
            [HarmonyPrefix]
            private static bool TendrilerSweepWeapon(Humanoid __instance, bool __runOriginal = true)
            {
                return __runOriginal && (TendrilerSweep.Bodies.Count == 0
                    || !TendrilerSweep.Bodies.TryGetValue(__instance, out TendrilerSweep sweep)
                    || sweep.KeepWeapon());
            }
        }

        /// <summary>
        /// Snapshot of a chest ZDO taken during generation. Current rejects it later when the ZDO
        /// is invalid, its id or prefab no longer match, or this peer no longer owns it.
        /// </summary>
        private readonly struct CofferSlot
        {
            internal readonly int Room;
            internal readonly ZDO Chest;
            internal readonly ZDOID Id;
            internal readonly int Prefab;

            internal CofferSlot(int room, ZDO chest)
            {
                Room = room;
                Chest = chest;
                Id = chest.m_uid;
                Prefab = chest.GetPrefab();
            }

            internal bool Current
            {
                get { return Chest.IsValid() && Chest.m_uid == Id && Chest.GetPrefab() == Prefab && Chest.IsOwner(); }
            }
        }

        /// <summary>
        /// State for one marking pass over a dungeon: its pass kind, a seeded random source, the
        /// room count and the chest slots collected so far.
        /// </summary>
        private sealed class CofferGeneration
        {
            internal readonly DungeonGenerator Dungeon;
            internal readonly CyriBex.Creatures.Content.NewCreatureRules.CofferPass Pass;
            internal readonly System.Random Random;
            internal int Rooms;
            internal readonly List<CofferSlot> Chests = new List<CofferSlot>();

            internal CofferGeneration(DungeonGenerator dungeon, CyriBex.Creatures.Content.NewCreatureRules.CofferPass pass, int seed)
            {
                Dungeon = dungeon;
                Pass = pass;
                Random = new System.Random(seed);
            }
        }

        /// <summary>
        /// Per-room context: the generation to credit and whether this room holds crypt chests.
        /// </summary>
        private sealed class CofferRoomBuild
        {
            internal CofferGeneration Generation;
            internal bool HasChests;
        }

        /// <summary>
        /// Connects CreatureDefinitionLife to this class's statics: session flags, local file
        /// access, publishing, and the register and build calls.
        /// </summary>
        private sealed class Host : ICreatureDefinitionHost
        {
            public bool Allowed { get { return CreatureSession.Allowed; } }
            public bool Server { get { return CreatureDefs.Server; } }
            public bool WorldLoaded { get { return CreatureDefs.WorldLoaded; } }
            public bool Authority { get { return _channel.IsAuthority; } }

            public void Open()
            {
                // Creates the prefab scope and the definitions channel and subscribes to the
                // channel's events. Close undoes all of this.
                _scope = RuntimePrefabs.CreateScope("creatures-definitions");
                _channel = ServerBlobs.Register("creatures", "definitions", 65601, true);
                _channel.Received += Received;
                _channel.SourceOfTruthChanged += SourceChanged;
            }

            public void Close()
            {
                // Handlers are removed before the channel is disposed. Then the prefabs, the
                // parity table and the built resources go, and the fields are nulled last.
                if (_channel != null) { _channel.Received -= Received; _channel.SourceOfTruthChanged -= SourceChanged; _channel.Dispose(); }
                _scope?.Dispose();
                ModuleSetParity.UnregisterTable("creatures", "definitions-v1");
                ClearResources();
                _definitions = null;
                _channel = null;
                _scope = null;
            }

            public string ReadLocal() { return CreatureDefs.ReadLocal(); }
            /// <summary>
            /// The payload is written to the definition file only when every definition built
            /// without a placeholder, so a partial build is never committed.
            /// </summary>
            public void Commit(string payload)
            {
                if (Placeholders.Count == 0)
                    _files.Commit(DefinitionFile, payload, MwLog.Warn);
            }
            /// <summary>
            /// Packs the payload and offers it to the channel, returning the channel's result.
            /// </summary>
            public bool Publish(string payload) { return _channel.TrySet(CreatureDefRules.Pack(payload)); }
            public void ClearDefinitions() { CreatureDefs.ClearDefinitions(); }
            public void Define(Content.CreatureDef definition) { Register(definition); }
            public void RegisterTable(string fingerprint) { ModuleSetParity.RegisterTable("creatures", "definitions-v1", fingerprint); }
            public void BuildRequired(string name) { CreatureDefs.BuildRequired(name); }
            public string Preflight(Content.CreatureDef[] definitions) { return CreatureDefs.Preflight(definitions); }
            public void Warn(string message) { MwLog.Warn(message); }
            public void WarnOnce(string key, string message) { MwLog.WarnOnce(key, message); }

            /// <summary>
            /// QuitDedicated and ReturnToMenu decide, given whether this is a dedicated server,
            /// between quitting the application and returning to the menu. The start scene is
            /// loaded in a finally block, so it loads even when Shutdown throws.
            /// </summary>
            public void StopServer()
            {
                try
                {
                    if (CreatureStartupRules.QuitDedicated(true, ZNet.instance.IsDedicated()))
                    {
                        Application.Quit();
                        return;
                    }
                    if (!CreatureStartupRules.ReturnToMenu(true, ZNet.instance.IsDedicated())) return;
                    Game game = Game.instance;
                    try
                    {
                        if (game != null) game.Shutdown(false);
                    }
                    finally
                    {
                        // Without a Game instance, the scene named start is loaded directly.
                        if (game != null) SystemResourceManager.FastLoadScene(game.m_startScene, SoftReferenceableAssets.SceneManagement.LoadSceneMode.Single);
                        else UnityEngine.SceneManagement.SceneManager.LoadScene("start");
                    }
                }
                catch (Exception e) { MwLog.WarnOnce("creatures.definitions.stop", "Creature definitions could not stop the server: " + e.Message); }
            }
        }

        /// <summary>
        /// Names of prefabs built as placeholders. Spawnable checks consult it, and Commit writes
        /// nothing while it holds any name.
        /// </summary>
        private static readonly HashSet<string> Placeholders = new HashSet<string>(StringComparer.Ordinal);
        /// <summary>
        /// Life holds the Host, which is how the definition lifecycle drives this class.
        /// </summary>
        private static readonly CreatureDefinitionLife Life = new CreatureDefinitionLife(new Host());
        private static readonly CreatureDefinitionFileRules _files = new CreatureDefinitionFileRules();

        /// <summary>
        /// Undoes everything built for the current definitions. Spawn lists come off their systems
        /// and are destroyed, caches and placeholders are emptied, and every copied material and
        /// prop mesh is destroyed.
        /// </summary>
        private static void ClearResources()
        {
            foreach (KeyValuePair<SpawnSystem, SpawnSystemList> entry in SpawnLists)
            {
                if (entry.Key != null) entry.Key.m_spawnLists.Remove(entry.Value);
                if (entry.Value != null) UnityEngine.Object.Destroy(entry.Value);
            }
            SpawnLists.Clear();
            SpawnPrefabs.Clear();
            Placeholders.Clear();
            // Clearing the owner makes ColdEnvironments read the environments again on next use.
            _coldOwner = null;
            _coldEnvironments.Clear();
            foreach (Material material in Materials)
                if (material != null) UnityEngine.Object.Destroy(material);
            Materials.Clear();
            foreach (Mesh mesh in PropMeshes)
                if (mesh != null) UnityEngine.Object.Destroy(mesh);
            PropMeshes.Clear();
        }

        /// <summary>
        /// Starts a fresh definition list. The prefab scope is cleared in every case except one: a
        /// server with a loaded world whose current list exists and is empty.
        /// </summary>
        private static void ClearDefinitions()
        {
            if (!Server || !WorldLoaded || _definitions == null || _definitions.Count != 0) _scope.Clear();
            ClearResources();
            _definitions = new List<Content.CreatureDef>();
        }

        /// <summary>
        /// Definitions decoded from the backup file. They feed backup builds when this peer is the
        /// authority and stay empty when nothing decoded.
        /// </summary>
        private static Content.CreatureDef[] _backupDefinitions = new Content.CreatureDef[0];
        private static string DefinitionFile { get { return Path.Combine(CreatureLoot.Folder, "definitions.json"); } }
        /// <summary>
        /// Reads the backup first and decodes it into _backupDefinitions, which is left empty when
        /// the backup is missing or cannot be decoded. It then reads the main file. SelectPayload
        /// may swap in the backup payload after checking donors with Available. If that check
        /// throws, the main payload is kept.
        /// </summary>
        private static string ReadLocal() { string backup = _files.Backup(DefinitionFile); Content.CreatureDef[] backupRecords; string reason; _backupDefinitions = backup != null && CreatureDefinitionDecodeRules.TryDecode(backup, out backupRecords, out reason) ? CreatureDefinitionDecodeRules.Combine(backupRecords) : new Content.CreatureDef[0]; string payload = _files.Read(DefinitionFile, message => MwLog.Warn(message), null); try
                {
                    string selected = CreatureDefinitionDonorRules.SelectPayload(payload, backup, Available);
                    if (selected != payload)
                        MwLog.Warn("Creature definitions retaining complete last-good payload after donor check");
                    payload = selected;
                }
                catch (Exception e)
                {
                    MwLog.Warn("Creature donor check failed; individual builds will use placeholders if needed: " + e.Message);
                } return payload; }

        /// <summary>
        /// Server means ZNet reports a server, and WorldLoaded only needs a ZNetScene.
        /// </summary>
        private static bool Server { get { return ZNet.instance != null && ZNet.instance.IsServer(); } }
        private static bool WorldLoaded { get { return ZNetScene.instance != null; } }
        /// <summary>
        /// Handles incoming definitions. Blobs are ignored while Life isn't listening or the server
        /// lacks the mod. The session is confirmed from the channel's source flags, and nothing
        /// more happens unless creatures end up allowed. The rally refresh only runs when this blob
        /// switched the session to allowed.
        /// </summary>
        private static void Received(string blob) { if (!Life.Listening || ModuleSetParity.ServerLacksCyriBex) return; bool before = CreatureSession.Allowed; CreatureSession.ConfirmDefinitions(_channel.FromServer, _channel.IsAuthority); if (!CreatureSession.Allowed) return; Elites.AnnounceGiftReceiver(); if (!before) Elites.RefreshRally(); Life.Receive(blob, _channel.FromServer, _channel.IsAuthority); }
        /// <summary>
        /// Gaining source-of-truth authority reloads definitions from the local files.
        /// </summary>
        private static void SourceChanged(bool authority) { if (authority) Life.ReloadLocal(); }


        /// <summary>
        /// Resolves a prefab by name. MW_ names only come from runtime prefabs. Other names try
        /// scene prefabs and then ObjectDB items, and Resolve also receives the items embedded in
        /// humanoid loadouts as a further source.
        /// </summary>
        private static GameObject Find(string name)
        {
            if (name == null) return null;
            if (name.StartsWith("MW_", StringComparison.Ordinal))
                return RuntimePrefabs.Get(name);
            GameObject prefab = null;
            if (ZNetScene.instance != null) prefab = ZNetScene.instance.GetPrefab(name);
            if (prefab == null && ObjectDB.instance != null) prefab = ObjectDB.instance.GetItemPrefab(name);
            return CreatureDonorLookupRules.Resolve(name, key => prefab, EmbeddedItems(), item => item.name);
        }

        /// <summary>
        /// Lazily yields every item prefab referenced by humanoid prefabs in the scene: default
        /// items, random weapons, random shields and random set items. Null arrays are treated as
        /// empty.
        /// </summary>
        private static IEnumerable<GameObject> EmbeddedItems()
        {
            ZNetScene scene = ZNetScene.instance;
            if (scene == null) yield break;
            foreach (GameObject actor in scene.m_prefabs)
            {
                if (actor == null) continue;
                Humanoid human = actor.GetComponent<Humanoid>();
                if (human == null) continue;
                foreach (GameObject item in human.m_defaultItems ?? new GameObject[0]) yield return item;
                foreach (GameObject item in human.m_randomWeapon ?? new GameObject[0]) yield return item;
                foreach (GameObject item in human.m_randomShield ?? new GameObject[0]) yield return item;
                foreach (Humanoid.ItemSet set in human.m_randomSets ?? new Humanoid.ItemSet[0])
                    foreach (GameObject item in (set == null ? null : set.m_items) ?? new GameObject[0]) yield return item;
            }
        }

        /// <summary>
        /// Logs a missing attack item once per definition and item and returns null, so it can
        /// serve directly as a failing result.
        /// </summary>
        private static GameObject MissingAttack(string definitionName, string name)
        {
            MwLog.WarnOnce("creatures.attack." + definitionName + "." + name, "Creature definition " + definitionName + " missing attack item " + name);
            return null;
        }

        /// <summary>
        /// Maps item names to prefabs. Remap keeps names that resolve to an item prefab and reports
        /// the rest through MissingAttack, and the kept names are then resolved again into prefabs.
        /// Null input gives null.
        /// </summary>
        private static GameObject[] Items(string[] names, string definitionName)
        {
            if (names == null) return null;
            return Array.ConvertAll(CreatureBuildRules.Remap(names,
                name =>
                {
                    GameObject prefab = Find(name);
                    return prefab != null && prefab.GetComponent<ItemDrop>() != null ? name : null;
                }, name => MissingAttack(definitionName, name)), name => Find(name));
        }

        /// <summary>
        /// True when the equipment plugin is loaded. MW_ drops and the equipment loot additions
        /// depend on it.
        /// </summary>
        private static bool EquipmentLoaded
        {
            get { return Chainloader.PluginInfos.ContainsKey("miteren.cyribex.equipment"); }
        }

        /// <summary>
        /// Builds one creature prefab by cloning BasePrefab. Item lists and drops are resolved
        /// first, so a failure there returns null before any clone exists. After cloning it applies
        /// scale, health, name, loadout, AI values, drops and looks, and any later failure destroys
        /// the clone.
        /// </summary>
        private static GameObject Build(Content.CreatureDef definition, Transform parent)
        {
            GameObject original = Find(definition.BasePrefab);
            // The base prefab must be a character.
            if (original == null || original.GetComponent<Character>() == null) return null;
            GameObject[] defaults = Items(definition.DefaultItems, definition.Name);
            GameObject[] random = Items(definition.RandomItems, definition.Name);
            // A listed item group that could not be resolved fails the whole build rather than
            // leaving the creature unarmed.
            if ((definition.DefaultItems != null && defaults == null)
                || (definition.RandomItems != null && random == null)) return null;
            List<CharacterDrop.Drop> drops = null;
            if (definition.Drops != null)
            {
                drops = new List<CharacterDrop.Drop>();
                foreach (CreatureDropDef drop in definition.Drops)
                {
                    // MW_ drops are skipped without the equipment plugin. A missing vanilla drop
                    // fails the build, while a missing MW_ drop is only left out.
                    if (drop.Item.StartsWith("MW_", StringComparison.Ordinal) && !EquipmentLoaded) continue;
                    GameObject prefab = Find(drop.Item);
                    if (prefab == null && !drop.Item.StartsWith("MW_", StringComparison.Ordinal))
                    {
                        return null;
                    }
                    if (prefab != null) drops.Add(new CharacterDrop.Drop
                    {
                        m_prefab = prefab, m_amountMin = drop.Min, m_amountMax = drop.Max,
                        m_chance = drop.Chance, m_levelMultiplier = drop.PerStar
                    });
                }
            }
            GameObject clone = RuntimePrefabs.Clone(original, parent);
            // Scale multiplies the donor's own scale: a donor at 1.2 with Scale 1.5 ends at 1.8.
            // Health is scaled the same way.
            clone.transform.localScale *= definition.Scale;
            clone.GetComponent<Character>().m_health *= definition.HealthRatio;
            string display = NewCreatureRules.DisplayName(definition.Name);
            // A null display name keeps the donor's name.
            if (display != null) clone.GetComponent<Character>().m_name = display;
            Humanoid humanoid = clone.GetComponent<Humanoid>();
            if (humanoid != null)
            {
                Humanoid.ItemSet[] sets = humanoid.m_randomSets;
                // Loadout groups: index 0 holds the default items, 1 the random weapons, and 2 and
                // up the items of each random set, in set order.
                GameObject[][] groups = AttackLoadout(humanoid);
                GameObject[] oldDefaults = humanoid.m_defaultItems;
                GameObject[] oldRandom = humanoid.m_randomWeapon;
                Func<GameObject[][], GameObject[][]> remap = null;
                // With RemapAttackSets, each item whose name matches an attack's BaseItem is
                // swapped for that attack's built prefab. This applies to the default group and
                // every set group; the random-weapon group at index 1 is left alone.
                if (definition.RemapAttackSets)
                    remap = current =>
                    {
                        GameObject[][] next = (GameObject[][])current.Clone();
                        next[0] = Remap(current[0]);
                        for (int set = 2; set < next.Length; ++set)
                            if (current[set] != null) next[set] = Remap(current[set]);
                        return next;

                        GameObject[] Remap(GameObject[] group)
                        {
                            return CreatureBuildRules.Remap(group ?? new GameObject[0], item =>
                            {
                                AttackItemDef attack = Array.Find(definition.Attacks, candidate =>
                                    item != null && candidate.BaseItem == item.name);
                                GameObject replacement = attack == null ? null : Find(attack.Name);
                                return replacement != null && replacement.GetComponent<ItemDrop>() != null ? replacement : null;
                            }, item => MissingAttack(definition.Name, item == null ? "null" : item.name));
                        }
                    };
                // ComposeLoadout merges the groups with the definition's items and the optional
                // remap, checking items with UsableAttack and warning when it keeps a native item.
                // Null aborts the build, the original array means nothing changed, and any other
                // array is the new loadout.
                GameObject[][] remapped = CreatureBuildRules.ComposeLoadout(groups, defaults, random, remap,
                    UsableAttack, item => BuildWarning(definition.Name,
                        "retaining native attack item " + item.name + " because remapping would leave no usable attack"));
                if (remapped == null)
                {
                    UnityEngine.Object.Destroy(clone);
                    return null;
                }
                // Compares array references: when nothing changed, the donor's own lists are put
                // back.
                if (remapped == groups)
                {
                    humanoid.m_defaultItems = oldDefaults;
                    humanoid.m_randomWeapon = oldRandom;
                    humanoid.m_randomSets = sets;
                }
                else
                {
                    humanoid.m_defaultItems = remapped[0];
                    humanoid.m_randomWeapon = remapped[1];
                    // Random sets are rebuilt only when a remap ran, and a set whose remapped
                    // items are empty is dropped. For example, sets A and B with B emptied leave
                    // only A.
                    if (remap != null)
                    {
                        List<Humanoid.ItemSet> keptSets = new List<Humanoid.ItemSet>();
                        for (int set = 0; sets != null && set < sets.Length; ++set)
                        {
                            GameObject[] items = remapped[2 + set];
                            if (sets[set] != null && items != null && items.Length > 0)
                                keptSets.Add(new Humanoid.ItemSet { m_name = sets[set].m_name, m_items = items });
                        }
                        humanoid.m_randomSets = keptSets.ToArray();
                    }
                }
                // ClearShields removes every random shield.
                if (definition.ClearShields) humanoid.m_randomShield = new GameObject[0];
            }
            BaseAI ai = clone.GetComponent<BaseAI>();
            if (ai != null)
            {
                // AI values are nullable, and only the ones the definition sets override the
                // donor's.
                if (definition.Ai.ViewRange != null) ai.m_viewRange = (float)definition.Ai.ViewRange;
                if (definition.Ai.HearRange != null) ai.m_hearRange = (float)definition.Ai.HearRange;
            }
            MonsterAI monster = clone.GetComponent<MonsterAI>();
            if (monster != null)
            {
                if (definition.Ai.AlertRange != null) monster.m_alertRange = (float)definition.Ai.AlertRange;
                if (definition.Ai.CircleInterval != null) monster.m_circleTargetInterval = (float)definition.Ai.CircleInterval;
                if (definition.Ai.CircleDistance != null) monster.m_circleTargetDistance = (float)definition.Ai.CircleDistance;
                if (definition.Ai.AttackPlayerObjects != null) monster.m_attackPlayerObjects = (bool)definition.Ai.AttackPlayerObjects;
            }
            CharacterDrop dropper = clone.GetComponent<CharacterDrop>();
            // A definition with drops replaces the whole drop list, adding a CharacterDrop if the
            // donor had none. Without drops, the donor's list stays.
            if (drops != null)
            {
                if (dropper == null) dropper = clone.AddComponent<CharacterDrop>();
                dropper.m_drops = drops;
            }
            // CofferProps also adds the ambush and lid components, so it runs even without
            // graphics, and its failure fails the build.
            if (definition.CofferVisuals && !CofferProps(clone))
            {
                UnityEngine.Object.Destroy(clone);
                return null;
            }
            if (definition.Name == "MW_RimehideJotun") clone.AddComponent<RimehideMoves>();
            // Tint, tendril props and looks are only built when BuildsVisuals allows it for the
            // current graphics device; headless runs report the Null device.
            if (CreatureBuildRules.BuildsVisuals(SystemInfo.graphicsDeviceType == GraphicsDeviceType.Null))
            {
                ApplyTint(clone, definition.Tint);
                if (definition.TendrilerVisuals && !TendrilerProps(clone, definition.Name))
                {
                    UnityEngine.Object.Destroy(clone);
                    return null;
                }
                DressLook(clone, definition.Name);
            }
            // Signature state, headsman moves and the tendriler sweep are attached on every build,
            // whether or not visuals were built.
            CreatureSignatureState.Attach(clone, definition.Name);
            if (definition.Name == "MW_CryptHeadsman") clone.AddComponent<HeadsmanMoves>();
            TendrilerSweep.Attach(clone, definition.Name);
            return clone;
        }

        /// <summary>
        /// Multiplies each material's _Color by the tint on copies, so the donor's shared materials
        /// stay untouched. For example, (1, 0.8, 0.6, 1) times (0.5, 0.5, 0.5, 1) gives (0.5, 0.4,
        /// 0.3, 1). The copies are listed in Materials for ClearResources. The array must hold at
        /// least four values.
        /// </summary>
        private static void ApplyTint(GameObject clone, float[] values)
        {
            if (values == null) return;
            Color tint = new Color(values[0], values[1], values[2], values[3]);
            foreach (Renderer renderer in clone.GetComponentsInChildren<Renderer>(true))
            {
                Material[] materials = renderer.sharedMaterials;
                for (int i = 0; i < materials.Length; ++i)
                {
                    if (materials[i] == null) continue;
                    Material material = new Material(materials[i]);
                    Materials.Add(material);
                    materials[i] = material;
                    if (material.HasProperty("_Color"))
                        material.SetColor("_Color", material.GetColor("_Color") * tint);
                }
                renderer.sharedMaterials = materials;
            }
        }

        /// <summary>
        /// Builds the group array described in Build, keeping null for a missing set so indexes
        /// stay aligned with m_randomSets.
        /// </summary>
        private static GameObject[][] AttackLoadout(Humanoid humanoid)
        {
            List<GameObject[]> groups = new List<GameObject[]> { humanoid.m_defaultItems, humanoid.m_randomWeapon };
            foreach (Humanoid.ItemSet set in humanoid.m_randomSets ?? new Humanoid.ItemSet[0])
                groups.Add(set == null ? null : set.m_items);
            return groups.ToArray();
        }

        /// <summary>
        /// An item counts as an attack only when it is a weapon with a primary or secondary attack.
        /// </summary>
        private static bool UsableAttack(GameObject item)
        {
            ItemDrop drop = item.GetComponent<ItemDrop>();
            return drop != null && drop.m_itemData.IsWeapon()
                && (drop.m_itemData.HavePrimaryAttack() || drop.m_itemData.HaveSecondaryAttack());
        }

        /// <summary>
        /// Builds one attack item by cloning BaseItem and scaling its damage, ranges, stagger and
        /// interval. It then applies per-creature special cases and optionally replaces and dresses
        /// the held visual. Returns null when a requested visual or projectile is unusable.
        /// </summary>
        private static GameObject BuildAttack(AttackItemDef definition, float creatureRatio, Transform parent, string definitionName)
        {
            GameObject original = Find(definition.BaseItem);
            if (original == null || original.GetComponent<ItemDrop>() == null) return MissingAttack(definitionName, definition.BaseItem);
            GameObject visualOriginal = definition.VisualItem == null ? null : Find(definition.VisualItem);
            Transform visualAttach = visualOriginal == null ? null : visualOriginal.transform.Find("attach");
            if (definition.VisualItem != null && visualAttach == null) return null;
            GameObject projectile = definition.Projectile == null ? null : Find(definition.Projectile);
            if (definition.Projectile != null && (projectile == null || original.GetComponent<ItemDrop>().m_itemData.m_shared.m_attack == null)) return null;
            GameObject clone = RuntimePrefabs.Clone(original, parent);
            ItemDrop.ItemData.SharedData shared = clone.GetComponent<ItemDrop>().m_itemData.m_shared;
            // AttackRatio gets the donor's total damage, the target damage and the damage ratio.
            // Its result is multiplied by the creature's ratio before Modify scales every damage
            // type.
            float scale = NewCreatureRules.AttackRatio(shared.m_damages.GetTotalDamage(), definition.TargetDamage, definition.DamageRatio);
            shared.m_damages.Modify(scale * creatureRatio);
            shared.m_aiAttackRange *= definition.RangeRatio;
            shared.m_attack.m_attackRange *= definition.RangeRatio;
            shared.m_attack.m_staggerMultiplier *= definition.StaggerRatio;
            // Area attacks use a fixed width and zero range.
            if (definition.AreaAttack)
            {
                shared.m_attack.m_attackType = Attack.AttackType.Area;
                shared.m_attack.m_attackRayWidth = AreaAttackWidth;
                shared.m_attack.m_attackRange = 0f;
            }
            if (definition.AttackAngle != null) shared.m_attack.m_attackAngle = (float)definition.AttackAngle;
            shared.m_aiAttackInterval *= definition.IntervalRatio;
            // Special cases are keyed by exact definition and attack names.
            if (definitionName == "MW_RimehideJotun" && RimehideMoveRules.SlamDonor(definition.Name))
                shared.m_name = "Rimehide Slam";
            if (definitionName == "MW_AbyssalTendriler")
            {
                if (definition.Name == "MW_AtkTendrilerBite") shared.m_aiPrioritized = true;
                if (definition.Name == "MW_AtkTendrilerSweep")
                {
                    shared.m_name = "Tendriler Sweep";
                    // The sweep hides the donor's visible weapon and uses fixed attack values.
                    // Chop and pickaxe damage are removed and the AI angle check is inverted.
                    Transform remoteAttach = clone.transform.Find("attach");
                    if (remoteAttach != null) remoteAttach.gameObject.SetActive(false);
                    shared.m_attack.m_attackAnimation = "attack";
                    shared.m_attack.m_attackHeight = 1f;
                    shared.m_attack.m_attackRange = 5f;
                    shared.m_attack.m_hitThroughWalls = false;
                    shared.m_attack.m_hitTerrain = false;
                    shared.m_damages.m_chop = 0f;
                    shared.m_damages.m_pickaxe = 0f;
                    shared.m_aiAttackRange = 3f;
                    shared.m_aiAttackMaxAngle = 45f;
                    shared.m_aiInvertAngleCheck = true;
                    shared.m_aiPrioritizedIfAngleCheckValid = true;
                }
            }
            // CofferLid sets up the chest bite using the creature's damage ratio.
            if (definitionName == "MW_CofferLurker" && definition.Name == "MW_AtkCoffer")
                CofferLid.ConfigureBite(shared, creatureRatio);
            if (projectile != null) shared.m_attack.m_attackProjectile = projectile;
            Transform attach = clone.transform.Find("attach");
            // With a VisualItem, the clone's own attach is deactivated immediately, because
            // Destroy only takes effect at the end of the frame. A copy of the visual's attach
            // takes its place under the same name.
            if (visualAttach != null)
            {
                Transform ownAttach = attach;
                if (ownAttach != null)
                {
                    ownAttach.gameObject.SetActive(false);
                    UnityEngine.Object.Destroy(ownAttach.gameObject);
                }
                GameObject copiedAttach = UnityEngine.Object.Instantiate(visualAttach.gameObject, clone.transform);
                copiedAttach.name = "attach";
                attach = copiedAttach.transform;
                // BowAttach holds the weapon like a bow and shows only the unloaded model.
                if (definition.BowAttach)
                {
                    shared.m_attachOverride = ItemDrop.ItemData.ItemType.Bow;
                    Transform loaded = copiedAttach.transform.Find("Loaded");
                    if (loaded != null) loaded.gameObject.SetActive(false);
                    Transform unloaded = copiedAttach.transform.Find("Unloaded");
                    if (unloaded != null) unloaded.gameObject.SetActive(true);
                }
            }
            // Looks are dressed on whichever attach is current at this point.
            if (CreatureBuildRules.BuildsVisuals(SystemInfo.graphicsDeviceType == GraphicsDeviceType.Null))
                DressAttack(clone, attach, definition.Name, definitionName);
            return clone;
        }

        private const int AreaAttackWidth = 5;


        /// <summary>
        /// Gives the chest creature a chest body. Every donor chest part is checked first, so
        /// nothing changes on failure. Then all of the creature's renderers are hidden, copies of
        /// the chest meshes are added, and the ambush and lid components are attached with the
        /// closed lid as pivot.
        /// </summary>
        private static bool CofferProps(GameObject clone)
        {
            GameObject donor = Find("piece_chest_wood");
            if (donor == null) return false;
            foreach (string path in NewCreatureRules.CofferMeshPaths)
            {
                Transform part = donor.transform.Find(path);
                if (part == null || part.GetComponent<MeshFilter>()?.sharedMesh == null || part.GetComponent<MeshRenderer>() == null)
                    return false;
            }

            foreach (Renderer renderer in clone.GetComponentsInChildren<Renderer>(true))
                renderer.enabled = false;
            Transform gleam = clone.transform.Find("Visual/particles");
            if (gleam != null) gleam.gameObject.SetActive(false);
            Transform lidPivot = null;
            foreach (string path in NewCreatureRules.CofferMeshPaths)
            {
                Transform part = donor.transform.Find(path);
                GameObject piece = new GameObject(part.name);
                piece.transform.SetParent(clone.transform, false);
                // Donor parts are placed relative to the donor root. Position and rotation are
                // taken in donor space, and scale is the ratio of world scales, so a part at world
                // scale 2 under a donor at 1 gets local scale 2.
                piece.transform.localPosition = donor.transform.InverseTransformPoint(part.position);
                piece.transform.localRotation = Quaternion.Inverse(donor.transform.rotation) * part.rotation;
                piece.transform.localScale = new Vector3(part.lossyScale.x / donor.transform.lossyScale.x,
                    part.lossyScale.y / donor.transform.lossyScale.y, part.lossyScale.z / donor.transform.lossyScale.z);
                piece.AddComponent<MeshFilter>().sharedMesh = part.GetComponent<MeshFilter>().sharedMesh;
                piece.AddComponent<MeshRenderer>().sharedMaterials = part.GetComponent<MeshRenderer>().sharedMaterials;
                // The closed-lid copy becomes the pivot passed to CofferLid.Attach.
                if (path == "New/woodchesttop_closed") lidPivot = piece.transform;
            }
            clone.AddComponent<CofferAmbush>();
            CofferLid.Attach(clone, lidPivot);
            return true;
        }

        /// <summary>
        /// Mounts two mirrored groups of tendrils on the serpent head, at side -1 and side 1, each
        /// holding a mesh copy of every skinned part of the donor staff. A part whose baked mesh
        /// fails ValidProp falls back to a copy of its shared mesh, or is left out. Both groups get
        /// one computed scale, parts with an implausible world size are removed, and an empty group
        /// is destroyed. A missing donor or head fails the build, while other failures keep the
        /// plain serpent.
        /// </summary>
        private static bool TendrilerProps(GameObject clone, string definitionName)
        {
            GameObject donor = Find("staff_greenroots_tentaroot");
            Transform head = clone.transform.Find("Visual/Armature/Root/Main/Tail2/Tail1/Head");
            if (donor == null || head == null)
            {
                MwLog.WarnOnce("creatures.tendriler.visual." + definitionName,
                    "Creature definition " + definitionName + " missing staff_greenroots_tentaroot or Serpent head visual");
                return false;
            }
            SkinnedMeshRenderer[] skins = donor.GetComponentsInChildren<SkinnedMeshRenderer>(true);
            if (skins.Length == 0) return false;
            Dictionary<int, GameObject> groups = new Dictionary<int, GameObject>();
            List<TendrilPart> parts = new List<TendrilPart>();
            // side is -1 and then 1. It mirrors the offset and roll and appears in the mesh names.
            for (int side = -1; side <= 1; side += 2)
            {
                int index = 0;
                foreach (SkinnedMeshRenderer skin in skins)
                {
                    Mesh mesh = new Mesh();
                    // BakeMesh captures the skinned mesh in its current pose into a new mesh owned
                    // here.
                    skin.BakeMesh(mesh);
                    mesh.RecalculateBounds();
                    int vertices = mesh.vertexCount;
                    Bounds bounds = mesh.bounds;
                    Vector3 size = bounds.size;
                    if (!CreatureBuildRules.ValidProp(vertices, size.magnitude))
                    {
                        UnityEngine.Object.Destroy(mesh);
                        mesh = skin.sharedMesh == null ? null : UnityEngine.Object.Instantiate(skin.sharedMesh);
                        if (mesh != null)
                        {
                            mesh.RecalculateBounds();
                            vertices = mesh.vertexCount;
                            bounds = mesh.bounds;
                            size = bounds.size;
                        }
                        if (mesh == null || !CreatureBuildRules.ValidProp(vertices, size.magnitude))
                        {
                            if (mesh != null) UnityEngine.Object.Destroy(mesh);
                            BuildWarning(definitionName, "collapsed tendril prop omitted; retaining visible Serpent body");
                            ++index;
                            continue;
                        }
                        BuildWarning(definitionName, "collapsed baked tendril replaced by authored mesh");
                    }
                    // The index also counts skipped parts, so mesh names stay tied to the donor
                    // order.
                    mesh.name = CreatureBuildRules.PropMeshName(definitionName, side, skin.name, index++);
                    // Every kept mesh is listed in PropMeshes for ClearResources.
                    PropMeshes.Add(mesh);
                    GameObject group;
                    if (!groups.TryGetValue(side, out group))
                    {
                        group = new GameObject("Tendril");
                        group.transform.SetParent(head, false);
                        // Groups sit to the left and right of the head, offset through LocalOffset
                        // with the head's world scale. They are pitched 65 degrees and rolled 45
                        // degrees toward opposite sides.
                        group.transform.localPosition = new Vector3(side * CreatureBuildRules.LocalOffset(0.8f, head.lossyScale.x), 0f, 0f);
                        group.transform.localRotation = Quaternion.Euler(65f, 0f, side * -45f);
                        groups[side] = group;
                    }
                    GameObject part = new GameObject(skin.name);
                    part.transform.SetParent(group.transform, false);
                    part.transform.localPosition = donor.transform.InverseTransformPoint(skin.transform.position);
                    part.transform.localRotation = Quaternion.Inverse(donor.transform.rotation) * skin.transform.rotation;
                    part.transform.localScale = Vector3.one;
                    parts.Add(new TendrilPart { Side = side, Object = part, Mesh = mesh, Skin = skin });
                }
            }
            // GroupScale derives one uniform scale from all parts' shapes and the given limits.
            // Zero or less means no usable scale.
            float scale = CreatureBuildRules.GroupScale(parts.ConvertAll<CreatureBuildRules.PartShape>(PartShape), CreatureBuildRules.TendrilTargetMeters, CreatureBuildRules.TendrilMinThicknessMeters, CreatureBuildRules.TendrilMaxBoost, CreatureBuildRules.TendrilRodAspect);
            // Without a scale every group and mesh is removed, but the build still succeeds with
            // the plain serpent.
            if (scale <= 0f)
            {
                foreach (GameObject group in groups.Values) UnityEngine.Object.Destroy(group);
                foreach (TendrilPart part in parts)
                {
                    PropMeshes.Remove(part.Mesh);
                    UnityEngine.Object.Destroy(part.Mesh);
                }
                BuildWarning(definitionName, "tendril prop scale could not be computed; retaining visible Serpent body");
                return true;
            }
            foreach (GameObject group in groups.Values) group.transform.localScale = Vector3.one * scale;
            HashSet<int> mounted = new HashSet<int>();
            // One tinted copy per source material is shared by every part on both sides.
            Dictionary<Material, Material> retextured = new Dictionary<Material, Material>();
            foreach (TendrilPart part in parts)
            {
                // The world-size check runs after the group scale is applied, because PartShape
                // reads the part's world matrix.
                if (!CreatureBuildRules.ValidWorldProp(part.Mesh.vertexCount, PartShape(part).Diagonal))
                {
                    BuildWarning(definitionName, "tendril prop part " + part.Mesh.name + " has an absurd world size; omitted");
                    UnityEngine.Object.Destroy(part.Object);
                    PropMeshes.Remove(part.Mesh);
                    UnityEngine.Object.Destroy(part.Mesh);
                    continue;
                }
                part.Object.AddComponent<MeshFilter>().sharedMesh = part.Mesh;
                Material[] materials = part.Skin.sharedMaterials;
                for (int i = 0; i < materials.Length; ++i)
                {
                    if (materials[i] == null) continue;
                    Material tinted;
                    if (!retextured.TryGetValue(materials[i], out tinted))
                    {
                        tinted = TendrilMaterial(materials[i]);
                        retextured.Add(materials[i], tinted);
                    }
                    materials[i] = tinted;
                }
                part.Object.AddComponent<MeshRenderer>().sharedMaterials = materials;
                mounted.Add(part.Side);
            }
            // A side whose parts were all removed loses its empty group.
            foreach (KeyValuePair<int, GameObject> group in groups) if (!mounted.Contains(group.Key)) UnityEngine.Object.Destroy(group.Value);
            return true;
        }

        /// <summary>
        /// Copies the donor material with a fixed colour. Where the shader supports it, the copy
        /// also gets a matching emission with the emission keyword switched on. The copy is tracked
        /// for ClearResources.
        /// </summary>
        private static Material TendrilMaterial(Material donor)
        {
            Material tinted = new Material(donor);
            Materials.Add(tinted);
            if (tinted.HasProperty("_Color")) tinted.SetColor("_Color", new Color(0.55f, 1f, 0.9f, 1f));
            if (tinted.HasProperty("_EmissionColor"))
            {
                tinted.SetColor("_EmissionColor", new Color(0.08f, 0.3f, 0.24f, 1f));
                LocalKeyword emission = tinted.shader.keywordSpace.FindKeyword("_EMISSION");
                if (emission.isValid) tinted.EnableKeyword(emission);
            }
            return tinted;
        }

        /// <summary>
        /// Passes the mesh's local bounds size and the part's world matrix, flattened row by row
        /// into 16 floats, to CreatureBuildRules.Shape.
        /// </summary>
        private static CreatureBuildRules.PartShape PartShape(TendrilPart part)
        {
            Vector3 size = part.Mesh.bounds.size;
            Matrix4x4 matrix = part.Object.transform.localToWorldMatrix;
            float[] floats = new float[16];
            for (int row = 0; row < 4; ++row)
                for (int column = 0; column < 4; ++column) floats[row * 4 + column] = matrix[row, column];
            return CreatureBuildRules.Shape(size.x, size.y, size.z, floats);
        }

        /// <summary>
        /// A creature spawns only in an allowed session. Its host switch decides when one exists;
        /// otherwise the definition's Enabled flag decides.
        /// </summary>
        private static bool SpawnEnabled(Content.CreatureDef definition)
        {
            if (!CreatureSession.Allowed) return false;
            Setting<bool> setting;
            return Switches.TryGetValue(definition.SettingsKey, out setting) ? setting.Value : definition.Enabled;
        }

        /// <summary>
        /// Unlike SpawnEnabled, a key without a switch counts as off.
        /// </summary>
        internal static bool RaidSwitchOn(string settingsKey)
        {
            Setting<bool> setting;
            return Switches.TryGetValue(settingsKey, out setting) && setting.Value;
        }

        /// <summary>
        /// A null key means a vanilla prefab looked up in the scene. Otherwise the switch must be
        /// on and the prefab built for real.
        /// </summary>
        private static GameObject RaidPrefab(string settingsKey, string prefabName)
        {
            if (settingsKey == null) return ZNetScene.instance == null ? null : ZNetScene.instance.GetPrefab(prefabName);
            if (!RaidSwitchOn(settingsKey)) return null;
            GameObject prefab = SpawnPrefabs.Get(prefabName, Find);
            return CreatureBuildRules.Spawnable(prefab != null, Placeholders, prefabName) ? prefab : null;
        }

        /// <summary>
        /// Keeps one custom SpawnSystemList per spawn system. On first use it adds one disabled
        /// entry per spawn row, in definition order. Each call then walks the definitions in the
        /// same order to set each entry's prefab and enabled flag. ClearResources removes these
        /// lists whenever definitions are cleared, so entries and rows stay aligned.
        /// </summary>
        private static void RefreshSpawns(SpawnSystem system)
        {
            if (!CreatureSession.Allowed || _definitions == null) return;
            SpawnSystemList list;
            if (!SpawnLists.TryGetValue(system, out list))
            {
                list = system.gameObject.AddComponent<SpawnSystemList>();
                // Biome and BiomeArea are parsed from the row's names with Enum.Parse, which
                // throws on an unknown name. The tendriler's entries allow levels up to 4 with a
                // 25 percent level-up chance; other creatures stay at level 1 with the override at
                // -1.
                foreach (Content.CreatureDef definition in _definitions)
                    foreach (CreatureSpawnDef row in definition.Spawns)
                        list.m_spawners.Add(new SpawnSystem.SpawnData
                        {
                            m_name = definition.Name, m_enabled = false,
                            m_biome = (Heightmap.Biome)Enum.Parse(typeof(Heightmap.Biome), row.Biome),
                            m_spawnChance = row.Chance, m_spawnInterval = row.Interval,
                            m_maxSpawned = row.MaxSpawned, m_groupSizeMin = row.GroupMin,
                            m_groupSizeMax = row.GroupMax, m_minAltitude = row.MinAltitude,
                            m_maxAltitude = row.MaxAltitude, m_spawnAtDay = row.Day,
                            m_spawnAtNight = row.Night, m_inForest = row.InForest,
                            m_outsideForest = row.OutsideForest, m_minOceanDepth = row.MinOceanDepth,
                            m_maxOceanDepth = row.MaxOceanDepth,
                            m_biomeArea = (Heightmap.BiomeArea)Enum.Parse(typeof(Heightmap.BiomeArea), row.BiomeArea),
                            m_spawnDistance = row.SpawnDistance, m_maxLevel = definition.Name == "MW_AbyssalTendriler" ? 4 : 1, m_overrideLevelupChance = definition.Name == "MW_AbyssalTendriler" ? 25f : -1f
                        });
                system.m_spawnLists.Add(list);
                SpawnLists.Add(system, list);
            }
            int index = 0;
            foreach (Content.CreatureDef definition in _definitions)
            {
                // Definitions without spawn rows added no entries, so skipping them keeps the
                // index aligned.
                if (definition.Spawns.Length == 0) continue;
                GameObject prefab = SpawnPrefabs.Get(definition.Name, Find);
                bool resolved = CreatureBuildRules.Spawnable(prefab != null, Placeholders, definition.Name);
                bool active = resolved && SpawnEnabled(definition);
                // Cold-only rows are limited to cold or freezing environments and stay off when
                // none exist.
                List<string> cold = definition.ColdOnly ? ColdEnvironments() : null;
                if (definition.ColdOnly && cold.Count == 0) active = false;
                foreach (CreatureSpawnDef row in definition.Spawns)
                {
                    SpawnSystem.SpawnData data = list.m_spawners[index++];
                    data.m_prefab = prefab;
                    data.m_enabled = active;
                    // Every cold-only entry references the same shared list.
                    if (definition.ColdOnly) data.m_requiredEnvironments = cold;
                }
            }
        }

        private static readonly List<string> _coldEnvironments = new List<string>();
        private static EnvMan _coldOwner;
        /// <summary>
        /// Cached list of environments marked cold or freezing. The list object is reused, so
        /// entries holding it see each refresh.
        /// </summary>
        private static List<string> ColdEnvironments()
        {
            // Re-read only for a new EnvMan instance
            if (_coldOwner == EnvMan.instance) return _coldEnvironments;
            _coldOwner = EnvMan.instance;
            _coldEnvironments.Clear();
            if (_coldOwner != null)
                foreach (EnvSetup environment in _coldOwner.m_environments)
                    if (environment.m_isCold || environment.m_isFreezing) _coldEnvironments.Add(environment.m_name);
            return _coldEnvironments;
        }

        /// <summary>
        /// Delegate to MonsterAI.SetTarget, resolved once by reflection. It is null when no such
        /// method exists, and CofferTarget then does nothing.
        /// </summary>
        private static readonly Action<MonsterAI, Character> CofferSetTarget = CofferTargetSetter();

        private static Action<MonsterAI, Character> CofferTargetSetter()
        {
            var method = AccessTools.Method(typeof(MonsterAI), "SetTarget", new[] { typeof(Character) });
            return method == null ? null : AccessTools.MethodDelegate<Action<MonsterAI, Character>>(method);
        }

        internal static void CofferTarget(MonsterAI ai, Character target)
        {
            if (CofferSetTarget != null) CofferSetTarget(ai, target);
        }

        /// <summary>
        /// Applies the named look. Eye materials on mesh and skinned renderers are swapped for
        /// glowing copies in the look's colour. Then each prop is added, and a failed prop is
        /// logged rather than failing the build.
        /// </summary>
        private static void DressLook(GameObject clone, string name)
        {
            CreatureLook look = CreatureLookRules.For(name);
            if (look == null) return;
            Color eye = new Color(look.R, look.G, look.B, 1f);
            foreach (Renderer renderer in clone.GetComponentsInChildren<Renderer>(true))
            {
                if (!(renderer is MeshRenderer || renderer is SkinnedMeshRenderer)) continue;
                Material[] materials = renderer.sharedMaterials;
                bool any = false;
                for (int i = 0; i < materials.Length; ++i)
                {
                    if (materials[i] == null || !CreatureLookRules.IsEye(materials[i].name)) continue;
                    materials[i] = EyeMaterial(materials[i], eye);
                    any = true;
                }
                if (any) renderer.sharedMaterials = materials;
            }
            foreach (LookProp prop in look.Props)
            {
                try { string failed = AddProp(clone, prop); if (failed != null) BuildWarning(name, "look prop " + prop.Item + " left out: " + failed); }
                catch (Exception e) { BuildWarning(name, "look prop " + prop.Item + " left out: " + e.Message); }
            }
        }

        /// <summary>
        /// RightHand, LeftHand and Helmet map to VisEquipment slots. Any other name resolves to the
        /// first transform with exactly that name, inactive ones included.
        /// </summary>
        private static Transform LookJoint(GameObject clone, string joint)
        {
            VisEquipment slots = clone.GetComponent<VisEquipment>();
            if (joint == "RightHand") return slots == null ? null : slots.m_rightHand;
            if (joint == "LeftHand") return slots == null ? null : slots.m_leftHand;
            if (joint == "Helmet") return slots == null ? null : slots.m_helmet;
            foreach (Transform child in clone.GetComponentsInChildren<Transform>(true))
                if (string.Equals(child.name, joint, StringComparison.Ordinal)) return child;
            return null;
        }

        /// <summary>
        /// Mounts one prop mesh taken from another prefab and returns null on success or a reason
        /// on failure. Native props sit under a scaled holder on the joint and keep their pose
        /// relative to the item's attach root. Other props use explicit offsets, rotation and
        /// scale.
        /// </summary>
        private static string AddProp(GameObject clone, LookProp prop)
        {
            GameObject source = Find(prop.Item);
            if (source == null) return "missing " + prop.Item;
            Transform node = source.transform.Find(prop.Path);
            MeshFilter filter = node == null ? null : node.GetComponent<MeshFilter>();
            MeshRenderer renderer = node == null ? null : node.GetComponent<MeshRenderer>();
            if (filter == null || filter.sharedMesh == null || renderer == null) return "no mesh at " + prop.Path;
            Transform basis = LookJoint(clone, prop.Joint);
            if (basis == null) return "no joint " + prop.Joint;
            Material[] materials = renderer.sharedMaterials;
            GameObject mount = new GameObject("MW_Look_" + prop.Item) { layer = basis.gameObject.layer };
            mount.AddComponent<MeshFilter>().sharedMesh = filter.sharedMesh;
            mount.AddComponent<MeshRenderer>().sharedMaterials = materials;
            if (prop.Native)
            {
                Transform attach = source.transform.Find(CreatureLookRules.AttachRoot(prop.Path));
                // JointScale turns the prop scale, the joint's world scale and the clone's world
                // scale into the holder scale. Any value not above zero is refused, NaN included.
                float ratio = CreatureLookRules.JointScale(prop.Scale, basis.lossyScale.x, clone.transform.lossyScale.x);
                if (attach == null || !CreatureLookRules.ValidScale(prop.Scale) || !(ratio > 0f))
                {
                    UnityEngine.Object.Destroy(mount);
                    return "unusable joint scale";
                }
                GameObject hold = new GameObject("MW_LookHold") { layer = mount.layer };
                hold.transform.SetParent(basis, false);
                hold.transform.localScale = Vector3.one * ratio;
                mount.transform.SetParent(hold.transform, false);
                // The mesh keeps its pose relative to the item's attach root.
                mount.transform.localPosition = attach.InverseTransformPoint(node.position);
                mount.transform.localRotation = Quaternion.Inverse(attach.rotation) * node.rotation;
                mount.transform.localScale = new Vector3(node.lossyScale.x / attach.lossyScale.x, node.lossyScale.y / attach.lossyScale.y, node.lossyScale.z / attach.lossyScale.z);
                return null;
            }
            if (!CreatureLookRules.ValidScale(prop.ScaleX) || !CreatureLookRules.ValidScale(prop.ScaleY)
                || !CreatureLookRules.ValidScale(prop.ScaleZ))
            {
                UnityEngine.Object.Destroy(mount);
                return "unusable scale";
            }
            // The pose is set in clone space first. SetParent with worldPositionStays then moves
            // the mount under the joint without changing its world pose, so X, Y and Z are offsets
            // along the clone's axes from the joint.
            mount.transform.SetParent(clone.transform, false);
            mount.transform.localPosition = clone.transform.InverseTransformPoint(basis.position) + new Vector3(prop.X, prop.Y, prop.Z);
            mount.transform.localRotation = Quaternion.Euler(prop.Pitch, prop.Yaw, prop.Roll);
            mount.transform.localScale = new Vector3(prop.ScaleX, prop.ScaleY, prop.ScaleZ);
            mount.transform.SetParent(basis, true);
            return null;
        }

        /// <summary>
        /// Optionally replaces the held model with a geometry copy of another weapon's attach, then
        /// scales it and applies a fit when the look defines one. A missing model keeps the donor
        /// weapon.
        /// </summary>
        private static void DressAttack(GameObject item, Transform held, string attackName, string definitionName)
        {
            WeaponLook weapon = CreatureLookRules.Weapon(attackName);
            CreatureLook look = CreatureLookRules.For(definitionName);
            if (weapon == null || look == null) return;
            if (weapon.Model != null)
            {
                GameObject source = Find(weapon.Model);
                Transform attach = source == null ? null : source.transform.Find("attach");
                GameObject geometry = attach == null ? null : GeometryCopy(attach, item.transform, "attach");
                if (geometry == null) BuildWarning(definitionName, "look weapon " + weapon.Model + " missing; keeping the donor weapon");
                else
                {
                    if (held != null)
                    {
                        // The old attach is renamed and deactivated before the deferred Destroy,
                        // so a Find for attach in the same frame only sees the new copy.
                        held.name = "attach_replaced";
                        held.gameObject.SetActive(false);
                        UnityEngine.Object.Destroy(held.gameObject);
                    }
                    held = geometry.transform;
                }
            }
            if (held == null) return;
            // Invalid scales are ignored, and a valid scale multiplies the current one.
            if (CreatureLookRules.ValidScale(weapon.Scale)) held.localScale *= weapon.Scale;
            if (!CreatureLookRules.HasFit(weapon)) return;
            if (CreatureLookRules.ValidFit(weapon)) FitHeld(held, weapon);
            else BuildWarning(definitionName, "look weapon fit for " + attackName + " unusable; keeping the model's own hold");
        }

        /// <summary>
        /// Inserts an MW_Fit node between the held root and its children, then offsets and rotates
        /// it, so the model moves while the held root stays put. FitOffset receives each axis's
        /// scale.
        /// </summary>
        private static void FitHeld(Transform held, WeaponLook weapon)
        {
            List<Transform> children = new List<Transform>();
            foreach (Transform child in held) children.Add(child);
            Transform grip = new GameObject("MW_Fit") { layer = held.gameObject.layer }.transform;
            grip.SetParent(held, false);
            Vector3 scale = held.localScale;
            grip.localPosition = new Vector3(CreatureLookRules.FitOffset(weapon.X, scale.x), CreatureLookRules.FitOffset(weapon.Y, scale.y), CreatureLookRules.FitOffset(weapon.Z, scale.z));
            grip.localRotation = Quaternion.Euler(weapon.Pitch, weapon.Yaw, weapon.Roll);
            foreach (Transform child in children) child.SetParent(grip, false);
        }

        /// <summary>
        /// Copies only the visible mesh geometry under source into a new hierarchy. Each mesh
        /// filter with an enabled renderer and active ancestors becomes a plain mesh object posed
        /// relative to source. The copy is returned only when it has pieces and NotGeometry returns
        /// null; otherwise it is deactivated and destroyed.
        /// </summary>
        internal static GameObject GeometryCopy(Transform source, Transform parent, string name)
        {
            GameObject root = new GameObject(name);
            if (parent != null) root.layer = parent.gameObject.layer;
            root.transform.SetParent(parent, false);
            root.transform.localPosition = source.localPosition;
            root.transform.localRotation = source.localRotation;
            root.transform.localScale = source.localScale;
            Vector3 scale = source.lossyScale;
            foreach (MeshFilter filter in source.GetComponentsInChildren<MeshFilter>(true))
            {
                MeshRenderer renderer = filter.GetComponent<MeshRenderer>();
                if (filter.sharedMesh == null || renderer == null || !renderer.enabled) continue;
                if (!ShownUnder(filter.transform, source)) continue;
                GameObject piece = new GameObject(filter.name) { layer = root.layer };
                piece.transform.SetParent(root.transform, false);
                piece.transform.localPosition = source.InverseTransformPoint(filter.transform.position);
                piece.transform.localRotation = Quaternion.Inverse(source.rotation) * filter.transform.rotation;
                Vector3 pieceScale = filter.transform.lossyScale;
                piece.transform.localScale = new Vector3(Ratio(pieceScale.x, scale.x), Ratio(pieceScale.y, scale.y), Ratio(pieceScale.z, scale.z));
                piece.AddComponent<MeshFilter>().sharedMesh = filter.sharedMesh;
                Renderer draw = piece.AddComponent<MeshRenderer>();
                draw.sharedMaterials = renderer.sharedMaterials;
                draw.shadowCastingMode = renderer.shadowCastingMode;
            }
            if (root.transform.childCount > 0 && NotGeometry(root) == null) return root;
            root.SetActive(false);
            UnityEngine.Object.Destroy(root);
            return null;
        }

        /// <summary>
        /// A zero divisor gives 1 instead of infinity; otherwise the result is a plain division, so
        /// 0.5 over 2 gives 0.25.
        /// </summary>
        private static float Ratio(float value, float by)
        {
            return Mathf.Approximately(by, 0f) ? 1f : value / by;
        }

        /// <summary>
        /// Checks activeSelf on the node and its parents, up to but not including source.
        /// </summary>
        private static bool ShownUnder(Transform node, Transform source)
        {
            for (; node != null && node != source; node = node.parent)
                if (!node.gameObject.activeSelf) return false;
            return true;
        }

        /// <summary>
        /// Lists component type names, with null for missing scripts, and lets CreatureLookRules
        /// name anything that is not plain geometry.
        /// </summary>
        internal static string NotGeometry(GameObject root)
        {
            List<string> names = new List<string>();
            foreach (Component component in root.GetComponentsInChildren<Component>(true))
                names.Add(component == null ? null : component.GetType().Name);
            return CreatureLookRules.NotGeometry(names);
        }

        /// <summary>
        /// Makes a glowing copy of an eye material. The colour is replaced but the donor's alpha
        /// kept, the tint colour is set, and emission is 1.5 times the colour with the emission
        /// keyword on. For example, (0.4, 0.2, 1) emits (0.6, 0.3, 1.5). The copy is tracked in
        /// Materials.
        /// </summary>
        private static Material EyeMaterial(Material donor, Color color)
        {
            Material glowing = new Material(donor);
            Materials.Add(glowing);
            if (glowing.HasProperty("_Color"))
            {
                Color donated = glowing.GetColor("_Color");
                glowing.SetColor("_Color", new Color(color.r, color.g, color.b, donated.a));
            }
            if (glowing.HasProperty("_TintColor")) glowing.SetColor("_TintColor", color);
            if (glowing.HasProperty("_EmissionColor"))
            {
                glowing.SetColor("_EmissionColor", new Color(color.r * CreatureLookRules.EyeGlow, color.g * CreatureLookRules.EyeGlow, color.b * CreatureLookRules.EyeGlow, 1f));
                LocalKeyword emission = glowing.shader.keywordSpace.FindKeyword("_EMISSION");
                if (emission.isValid) glowing.EnableKeyword(emission);
            }
            return glowing;
        }

        /// <summary>
        /// Summons need a character that was actually built, is not a boss, and has MonsterAI and
        /// ZNetView. Anything else yields null.
        /// </summary>
        internal static GameObject HeadsmanSummonPrefab()
        {
            GameObject prefab = Find("MW_OssuaryBlademan");
            if (!CreatureBuildRules.Spawnable(prefab != null, Placeholders, "MW_OssuaryBlademan")) return null;
            Character character = prefab.GetComponent<Character>();
            return character == null || character.IsBoss()
                || prefab.GetComponent<MonsterAI>() == null || prefab.GetComponent<ZNetView>() == null
                ? null : prefab;
        }

        /// <summary>
        /// Creates one host-authority toggle per custom creature, registers teardown in the ledger
        /// and starts the definition lifecycle. It then applies the patches and runs the crypt, lid
        /// and headsman setup.
        /// </summary>
        internal static void Init(SettingsPage page)
        {
            CreatureSignatureState.Init(page);
            TendrilerSweep.Init();
            SettingsSubpage creatures = page.Subpage("custom_creatures", "Custom creatures", true, null, false);
            Switches.Add("ossuary_knifer", creatures.Add(page.Toggle("ossuary_knifer", "Ossuary Knifer", SpawnDefaultRules.Enabled("ossuary_knifer"), SettingPolicy.HostAuthority, true)));
            Switches.Add("ossuary_blademan", creatures.Add(page.Toggle("ossuary_blademan", "Ossuary Blademan", SpawnDefaultRules.Enabled("ossuary_blademan"), SettingPolicy.HostAuthority, true)));
            Switches.Add("ossuary_hewer", creatures.Add(page.Toggle("ossuary_hewer", "Ossuary Hewer", SpawnDefaultRules.Enabled("ossuary_hewer"), SettingPolicy.HostAuthority, true)));
            Switches.Add("ossuary_crusher", creatures.Add(page.Toggle("ossuary_crusher", "Ossuary Crusher", SpawnDefaultRules.Enabled("ossuary_crusher"), SettingPolicy.HostAuthority, true)));
            Switches.Add("ossuary_lancer", creatures.Add(page.Toggle("ossuary_lancer", "Ossuary Lancer", SpawnDefaultRules.Enabled("ossuary_lancer"), SettingPolicy.HostAuthority, true)));
            Switches.Add("ossuary_reaper", creatures.Add(page.Toggle("ossuary_reaper", "Ossuary Reaper", SpawnDefaultRules.Enabled("ossuary_reaper"), SettingPolicy.HostAuthority, true)));
            Switches.Add("ossuary_archer", creatures.Add(page.Toggle("ossuary_archer", "Ossuary Archer", SpawnDefaultRules.Enabled("ossuary_archer"), SettingPolicy.HostAuthority, true)));
            Switches.Add("ossuary_bolter", creatures.Add(page.Toggle("ossuary_bolter", "Ossuary Bolter", SpawnDefaultRules.Enabled("ossuary_bolter"), SettingPolicy.HostAuthority, true)));
            Switches.Add("crypt_headsman", creatures.Add(page.Toggle("crypt_headsman", "Crypt Headsman", SpawnDefaultRules.Enabled("crypt_headsman"), SettingPolicy.HostAuthority, true)));
            Switches.Add("greydwarf_stonecaster", creatures.Add(page.Toggle("greydwarf_stonecaster", "Greydwarf Stonecaster", SpawnDefaultRules.Enabled("greydwarf_stonecaster"), SettingPolicy.HostAuthority, true)));
            Switches.Add("rimehide_jotun", creatures.Add(page.Toggle("rimehide_jotun", "Rimehide Jotun", SpawnDefaultRules.Enabled("rimehide_jotun"), SettingPolicy.HostAuthority, true)));
            Switches.Add("coffer_lurker", creatures.Add(page.Toggle("coffer_lurker", "Coffer Lurker", SpawnDefaultRules.Enabled("coffer_lurker"), SettingPolicy.HostAuthority, true)));
            Switches.Add("abyssal_tendriler", creatures.Add(page.Toggle("abyssal_tendriler", "Abyssal Tendriler", SpawnDefaultRules.Enabled("abyssal_tendriler"), SettingPolicy.HostAuthority, true)));
            // Teardown ends the lifecycle before the switches are dropped.
            Ledger.Add("creature definition state", delegate { Life.End(); Switches.Clear(); });
            Life.Start();
            Harmony harmony = new Harmony("miteren.cyribex.creatures.definitions");
            harmony.PatchAll(typeof(Patches));
            harmony.PatchAll(typeof(RaidRoster.Patches));
            LedgerTrack.Patch(harmony, "creature definitions");
            Ledger.Add("raid roster spawns", RaidRoster.Clear);
            InitCryptPlacement();
            CofferLid.Init(page);
            HeadsmanMoves.Init(page);
        }

        /// <summary>
        /// Donor check passed to SelectPayload. Its callbacks confirm a character donor, an item
        /// donor, an item with an attach child, and any prefab at all. Each warning is logged once.
        /// </summary>
        private static Content.CreatureDef[] Available(Content.CreatureDef[] definitions)
        {
            return CreatureDefinitionDonorRules.Filter(definitions, name =>
            {
                GameObject prefab = Find(name);
                return prefab != null && prefab.GetComponent<Character>() != null;
            }, name =>
            {
                GameObject prefab = Find(name);
                return prefab != null && prefab.GetComponent<ItemDrop>() != null;
            }, name =>
            {
                GameObject prefab = Find(name);
                return prefab != null && prefab.transform.Find("attach") != null;
            }, name => Find(name) != null,
            message => MwLog.WarnOnce("creatures.definitions.donor." + message, message));
        }

        /// <summary>
        /// Reads the core prefab registry's owner map and this scope's owner name by reflection,
        /// for CreatureDefinitionRegistryRules.Check. When the fields are missing or of another
        /// type, it warns once and returns null.
        /// </summary>
        private static string Preflight(Content.CreatureDef[] definitions)
        {
            System.Reflection.FieldInfo registryField = AccessTools.Field(typeof(RuntimePrefabs), "Ownership");
            System.Reflection.FieldInfo ownersField = AccessTools.Field(typeof(RuntimePrefabOwnership), "owners");
            System.Reflection.FieldInfo scopeField = AccessTools.Field(typeof(RuntimePrefabScope), "owner");
            if (registryField == null || ownersField == null || scopeField == null
                || registryField.FieldType != typeof(RuntimePrefabOwnership)
                || ownersField.FieldType != typeof(Dictionary<string, string>)
                || scopeField.FieldType != typeof(string))
            {
                MwLog.WarnOnce("creatures.definitions.registry.fields", "Creature registry preflight unavailable: Core ownership fields changed");
                return null;
            }
            object registry = registryField.GetValue(null);
            Dictionary<string, string> owners = (Dictionary<string, string>)ownersField.GetValue(registry);
            string scope = (string)scopeField.GetValue(_scope);
            return CreatureDefinitionRegistryRules.Check(definitions, owners, scope);
        }

        /// <summary>
        /// Only the authority treats a missing build as fatal.
        /// </summary>
        private static void BuildRequired(string name)
        {
            if (RuntimePrefabs.Get(name) == null && _channel.IsAuthority)
                throw new InvalidOperationException("Creature definition could not build " + name);
        }

        /// <summary>
        /// Defines lazy builders in the scope. Each attack gets its full build, a backup build for
        /// the authority and a placeholder builder. The creature's builder returns null while any
        /// attack prefab is still missing, and skips its own full build when any attack is a
        /// placeholder. It uses a backup only when the backup is the same definition and none of
        /// its attacks is a placeholder or missing.
        /// </summary>
        private static void Register(Content.CreatureDef definition)
        {
            foreach (AttackItemDef attack in definition.Attacks)
                _scope.Define(attack.Name, parent => CreatureBuildRules.Build(
                    () => BuildAttack(attack, definition.DamageRatio, parent, definition.Name),
                    () => _channel.IsAuthority ? BuildBackupAttack(attack.Name, definition, parent) : null,
                    () => Placeholder(attack.Name, parent),
                    message => BuildWarning(attack.Name, message)));
            _scope.Define(definition.Name, parent =>
            {
                foreach (AttackItemDef attack in definition.Attacks)
                    if (RuntimePrefabs.Get(attack.Name) == null) return null;
                return CreatureBuildRules.Build(() => Array.Exists(definition.Attacks, item => Placeholders.Contains(item.Name)) ? null : Build(definition, parent),
                    () =>
                    {
                        Content.CreatureDef backup = _channel.IsAuthority ? Array.Find(_backupDefinitions, item => item.Name == definition.Name) : null;
                        return CreatureBuildRules.SameDefinition(definition, backup)
                            && !Array.Exists(backup.Attacks, item => Placeholders.Contains(item.Name) || Find(item.Name) == null)
                            ? Build(backup, parent) : null;
                    },
                    () => Placeholder(definition.Name, parent),
                    message => BuildWarning(definition.Name, message));
            });
            // The definition is added after its builders are defined, so readers only see
            // definitions the scope knows.
            _definitions.Add(definition);
        }

        /// <summary>
        /// Finds the attack of the same name in a backup that matches the current definition, and
        /// builds it with the backup's values.
        /// </summary>
        private static GameObject BuildBackupAttack(string name, Content.CreatureDef current, Transform parent)
        {
            foreach (Content.CreatureDef backup in _backupDefinitions)
            {
                if (!CreatureBuildRules.SameDefinition(current, backup)) continue;
                foreach (AttackItemDef attack in backup.Attacks)
                    if (attack.Name == name) return BuildAttack(attack, backup.DamageRatio, parent, backup.Name);
            }
            return null;
        }

        /// <summary>
        /// Warnings are keyed by name and message, so each distinct message is logged once.
        /// </summary>
        private static void BuildWarning(string name, string message)
        {
            MwLog.WarnOnce("creatures.build." + name + "." + message, "Creature definition " + name + ": " + message);
        }

        /// <summary>
        /// Records the name and returns an empty, persistent networked object. The name still
        /// resolves to a prefab, while Spawnable and Commit see it as a placeholder.
        /// </summary>
        private static GameObject Placeholder(string name, Transform parent)
        {
            Placeholders.Add(name);
            GameObject holder = new GameObject(name);
            holder.transform.SetParent(parent, false);
            holder.AddComponent<ZNetView>().m_persistent = true;
            return holder;
        }

        /// <summary>
        /// Host-authority toggles by settings key, filled in Init.
        /// </summary>
        private static readonly Dictionary<string, Setting<bool>> Switches = new Dictionary<string, Setting<bool>>(StringComparer.Ordinal);
        /// <summary>
        /// Cache of spawn prefabs, where an entry counts as valid when it is non-null.
        /// </summary>
        private static readonly CreatureSpawnCacheRules<GameObject> SpawnPrefabs = new CreatureSpawnCacheRules<GameObject>(prefab => prefab != null);
        /// <summary>
        /// Materials copied for clones, destroyed by ClearResources.
        /// </summary>
        private static readonly List<Material> Materials = new List<Material>();
        /// <summary>
        /// Custom spawn list added to each spawn system, removed when the system is destroyed or
        /// resources are cleared.
        /// </summary>
        private static readonly Dictionary<SpawnSystem, SpawnSystemList> SpawnLists = new Dictionary<SpawnSystem, SpawnSystemList>();
        /// <summary>
        /// Meshes made for tendril props, destroyed by ClearResources.
        /// </summary>
        private static readonly List<Mesh> PropMeshes = new List<Mesh>();
        /// <summary>
        /// One tendril piece: its side, its object, its mesh and the donor skin it came from.
        /// </summary>
        private sealed class TendrilPart { public int Side; public GameObject Object; public Mesh Mesh; public SkinnedMeshRenderer Skin; }
    }
}
