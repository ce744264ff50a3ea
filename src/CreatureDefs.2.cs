/*
 * Builds runtime creature and attack-item prefabs from a definition payload and hooks them into
 * spawning, crypt spawners, dungeon generation, loot and combat through Harmony patches. A
 * lifecycle object is built with the nested Host, and the Host exposes this class's static state
 * to it: the prefab scope, the blob channel, the local definitions file, clearing, registering and
 * the server stop. Register defines a lazy builder in the scope for each creature and each attack
 * item. Each builder tries the current definition first, then the matching backup definition on
 * the authority, then an empty placeholder. Built prefabs are then looked up by name through Find,
 * both by the spawn lists refreshed for each SpawnSystem and by the coffer placement that runs
 * while a crypt dungeon generates. Every material copy, baked mesh and spawn list made along the
 * way is kept in a static collection, and ClearResources releases them all together.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using HarmonyLib;
using CyriBex.Core;
using CyriBex.Creatures.Content;
using BepInEx;
using BepInEx.Bootstrap;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.SceneManagement;

namespace CyriBex.Creatures
{
    internal static class CreatureDefs
    {
        /// <summary>
        /// Placement state for the dungeon now generating. It is non-null only between the Generate
        /// prefix and its finalizer, and only for a dungeon chosen for a coffer roll. Each coffer
        /// patch sets it to null on an exception, so the rest of that generation skips placement.
        /// </summary>
        private static CofferGeneration _cofferGeneration;
        /// <summary>
        /// Definitions registered since the last ClearDefinitions, kept in registration order.
        /// RefreshSpawns uses that order to line up its spawn entries. Null means no definitions
        /// are loaded, which is the state before Open and after Close, and in that state the spawn,
        /// crypt and coffer patches return early.
        /// </summary>
        private static List<CreatureDef> _definitions;
        /// <summary>
        /// Blob channel that carries the payload. Its IsAuthority flag decides whether backup
        /// builds are tried and whether BuildRequired throws, so it must be open before any prefab
        /// in the scope is built.
        /// </summary>
        private static ServerBlobChannel _channel;

        /// <summary>
        /// Matches the two crypt chest prefabs by name. The name is cut at the first '(' and
        /// trailing spaces are trimmed, so an instance named "TreasureChest_sunkencrypt (1)"
        /// becomes "TreasureChest_sunkencrypt" and matches.
        /// </summary>
        private static bool CryptChest(Container chest)
        {
            string asset = Utils.GetPrefabName(chest.gameObject).Split('(')[0].TrimEnd();
            return asset == "TreasureChest_forestcrypt" || asset == "TreasureChest_sunkencrypt";
        }

        /// <summary>
        /// A null room, for example a prefab without a Room component, counts as not being a crypt
        /// room, so callers need no null check of their own.
        /// </summary>
        private static bool CryptRoom(Room room)
        {
            return room != null && (room.m_theme == Room.Theme.ForestCrypt
                || room.m_theme == Room.Theme.SunkenCrypt);
        }

        /// <summary>
        /// World pose for a possible coffer: either a crypt chest socket that was left empty, or a
        /// free spot beside a chest that was generated.
        /// </summary>
        private sealed class CofferSlot
        {
            internal Vector3 Position;
            internal Quaternion Rotation;
        }

        /// <summary>
        /// State for one dungeon's coffer roll. RoomPosition and RoomRotation hold the pose of the
        /// room being placed, and RoomChests holds the crypt chests of that room's prefab. Unused
        /// holds the empty sockets found so far, and UnusedChests stops one chest from yielding two
        /// slots. Generated holds the crypt chests that woke up as owned network objects.
        /// </summary>
        private sealed class CofferGeneration
        {
            internal DungeonGenerator Dungeon;
            internal ZoneSystem.SpawnMode Mode;
            /// <summary>
            /// Seeded with the Generate seed, so a given dungeon seed always gives the same roll,
            /// pick and beside-chest offsets.
            /// </summary>
            internal System.Random Random;
            internal Vector3 RoomPosition;
            internal Quaternion RoomRotation;
            internal readonly HashSet<Container> RoomChests = new HashSet<Container>();
            internal readonly HashSet<Container> UnusedChests = new HashSet<Container>();
            internal readonly List<CofferSlot> Unused = new List<CofferSlot>();
            internal readonly List<Container> Generated = new List<Container>();
        }

        /// <summary>
        /// Definitions decoded from the backup file by ReadLocal. Backup builds use them only on
        /// the authority, and SceneDestroyed empties them so the next world reads its own backup.
        /// </summary>
        private static CreatureDef[] _backupDefinitions = Array.Empty<CreatureDef>();
        /// <summary>
        /// Names that were built as placeholders. Spawning, crypt swaps, coffer placement and the
        /// headsman summon exclude these names through Spawnable. Commit writes nothing while any
        /// name is here, so a payload that needed a placeholder is never saved over the file.
        /// </summary>
        private static readonly HashSet<string> Placeholders = new HashSet<string>(StringComparer.Ordinal);
        private static readonly CreatureDefinitionLife Life
            = new CreatureDefinitionLife(new Host());
        private static readonly CreatureDefinitionFileRules _files
            = new CreatureDefinitionFileRules();

        /// <summary>
        /// Adapter the lifecycle object is built with. Each member forwards to this class's static
        /// state, so the members that touch _channel or _scope only work between Open and Close.
        /// </summary>
        private sealed class Host : ICreatureDefinitionHost
        {
            public bool Allowed => CreatureSession.Allowed;
            public bool Server => CreatureDefs.Server;
            public bool WorldLoaded => CreatureDefs.WorldLoaded;
            public bool Authority => _channel.IsAuthority;

            /// <summary>
            /// Creates the scope and the channel before subscribing, because Received and
            /// SourceChanged both read _channel.
            /// </summary>
            public void Open()
            {
                _scope = RuntimePrefabs.CreateScope("creatures-definitions");
                _channel = ServerBlobs.Register("creatures", "definitions", 65601);
                _channel.Received += Received;
                _channel.SourceOfTruthChanged += SourceChanged;
            }

            /// <summary>
            /// Unsubscribes before disposing so a late blob cannot reach a disposed channel. It
            /// then releases the scope, the parity table and all tracked resources, and nulls the
            /// fields so a later Open starts from nothing. With a null channel it skips only the
            /// channel steps.
            /// </summary>
            public void Close()
            {
                if (_channel != null)
                {
                    _channel.Received -= Received;
                    _channel.SourceOfTruthChanged -= SourceChanged;
                    _channel.Dispose();
                }
                _scope?.Dispose();
                ModuleSetParity.UnregisterTable("creatures", "definitions-v1");
                ClearResources();
                _definitions = null;
                _channel = null;
                _scope = null;
            }

            public string ReadLocal()
            {
                return CreatureDefs.ReadLocal();
            }

            public void Commit(string payload)
            {
                // If any name became a placeholder, at least one prefab could not be built from
                // this payload, so the file keeps its earlier content.
                if (Placeholders.Count == 0)
                {
                    _files.Commit(DefinitionFile, payload, MwLog.Warn);
                }
            }

            public bool Publish(string payload)
            {
                // Returns whatever TrySet reports for the packed payload. This class does not
                // retry.
                return _channel.TrySet(
                    CreatureDefRules.Pack(payload));
            }

            public void ClearDefinitions()
            {
                CreatureDefs.ClearDefinitions();
            }

            public void Define(CreatureDef definition)
            {
                Register(definition);
            }

            public void RegisterTable(string fingerprint)
            {
                ModuleSetParity.RegisterTable("creatures", "definitions-v1", fingerprint);
            }

            public void BuildRequired(string name)
            {
                CreatureDefs.BuildRequired(name);
            }

            public string Preflight(CreatureDef[] definitions)
            {
                return CreatureDefs.Preflight(definitions);
            }

            public void Warn(string message)
            {
                MwLog.Warn(message);
            }

            public void WarnOnce(string key, string message)
            {
                MwLog.WarnOnce(key, message);
            }

            /// <summary>
            /// Quits the process when the startup rules say a dedicated server should quit.
            /// Otherwise, if the rules call for it, it shuts the game down and returns to the start
            /// scene. Any exception in either path ends in a single warning, keyed so it is
            /// reported once.
            /// </summary>
            public void StopServer()
            {
                try
                {
                    if (CreatureStartupRules.QuitDedicated(
                        true, ZNet.instance.IsDedicated()))
                    {
                        UnityEngine.Application.Quit();
                    }
                    else if (CreatureStartupRules.ReturnToMenu(
                        true, ZNet.instance.IsDedicated()))
                    {
                        Game game = Game.instance;
                        try
                        {
                            if (game != null) game.Shutdown(false);
                        }
                        finally
                        {
                            // Runs in the finally block, so the start scene loads even if Shutdown
                            // throws. Without a Game instance it loads the scene named "start"
                            // directly.
                            if (game != null) SystemResourceManager.FastLoadScene(
                                game.m_startScene);
                            else SceneManager.LoadScene("start");
                        }
                    }
                }
                catch (Exception e)
                {
                    MwLog.WarnOnce("creatures.definitions.stop", "Creature definitions could"
                        + " not stop the server: " + e.Message);
                }
            }
        }

        /// <summary>
        /// Registry scope that holds the lazily built creature and attack prefabs. Open creates it,
        /// ClearDefinitions clears it and Close disposes it.
        /// </summary>
        private static RuntimePrefabScope _scope;

        /// <summary>
        /// Clears the scope in every case except one: a server with a loaded world whose current
        /// list exists and is empty. For example, with the server up, the world loaded and Count 0,
        /// the scope is kept; with Count 2 it is cleared. ClearResources also drops the spawn
        /// lists, so RefreshSpawns rebuilds them to match the new list's order.
        /// </summary>
        private static void ClearDefinitions()
        {
            if (!Server || !WorldLoaded || _definitions == null
                || _definitions.Count != 0) _scope.Clear();
            ClearResources();
            _definitions = new List<CreatureDef>();
        }

        /// <summary>
        /// Spawn toggles keyed by settings key. SpawnEnabled uses a toggle when one exists for a
        /// definition, and falls back to the definition's own Enabled flag when none does.
        /// </summary>
        private static readonly Dictionary<string, Setting<bool>> Switches
            = new Dictionary<string, Setting<bool>>(StringComparer.Ordinal);

        /// <summary>
        /// Registers one toggle for each built-in creature, then registers teardown that ends the
        /// lifecycle and drops the toggles, then starts the lifecycle. After that it applies the
        /// Patches class and initialises the coffer lid and headsman behaviours. Dictionary.Add
        /// throws on a repeated key, so Init can run again only after the teardown has cleared
        /// Switches.
        /// </summary>
        internal static void Init(SettingsPage page)
        {
            CreatureSignatureState.Init(page);
            TendrilerSweep.Init();
            Switches.Add("ossuary_knifer", page.Toggle("ossuary_knifer", "Ossuary Knifer",
                SpawnDefaultRules.Enabled("ossuary_knifer"), SettingPolicy.AffectsUniverse));
            Switches.Add("ossuary_blademan", page.Toggle("ossuary_blademan", "Ossuary Blademan",
                SpawnDefaultRules.Enabled("ossuary_blademan"), SettingPolicy.AffectsUniverse));
            Switches.Add("ossuary_hewer", page.Toggle("ossuary_hewer", "Ossuary Hewer",
                SpawnDefaultRules.Enabled("ossuary_hewer"), SettingPolicy.AffectsUniverse));
            Switches.Add("ossuary_crusher", page.Toggle("ossuary_crusher", "Ossuary Crusher",
                SpawnDefaultRules.Enabled("ossuary_crusher"), SettingPolicy.AffectsUniverse));
            Switches.Add("ossuary_lancer", page.Toggle("ossuary_lancer", "Ossuary Lancer",
                SpawnDefaultRules.Enabled("ossuary_lancer"), SettingPolicy.AffectsUniverse));
            Switches.Add("ossuary_reaper", page.Toggle("ossuary_reaper", "Ossuary Reaper",
                SpawnDefaultRules.Enabled("ossuary_reaper"), SettingPolicy.AffectsUniverse));
            Switches.Add("ossuary_archer", page.Toggle("ossuary_archer", "Ossuary Archer",
                SpawnDefaultRules.Enabled("ossuary_archer"), SettingPolicy.AffectsUniverse));
            Switches.Add("ossuary_bolter", page.Toggle("ossuary_bolter", "Ossuary Bolter",
                SpawnDefaultRules.Enabled("ossuary_bolter"), SettingPolicy.AffectsUniverse));
            Switches.Add("crypt_headsman", page.Toggle("crypt_headsman", "Crypt Headsman",
                SpawnDefaultRules.Enabled("crypt_headsman"), SettingPolicy.AffectsUniverse));
            Switches.Add("greydwarf_stonecaster", page.Toggle("greydwarf_stonecaster",
                "Greydwarf Stonecaster",
                SpawnDefaultRules.Enabled("greydwarf_stonecaster"), SettingPolicy.AffectsUniverse));
            Switches.Add("rimehide_jotun", page.Toggle("rimehide_jotun", "Rimehide Jotun",
                SpawnDefaultRules.Enabled("rimehide_jotun"), SettingPolicy.AffectsUniverse));
            Switches.Add("coffer_lurker", page.Toggle("coffer_lurker", "Coffer Lurker",
                SpawnDefaultRules.Enabled("coffer_lurker"), SettingPolicy.AffectsUniverse));
            Switches.Add("abyssal_tendriler", page.Toggle("abyssal_tendriler", "Abyssal Tendriler",
                SpawnDefaultRules.Enabled("abyssal_tendriler"), SettingPolicy.AffectsUniverse));
            // Teardown ends the lifecycle before clearing the toggles, which SpawnEnabled reads.
            Ledger.Add("creature definition state", () => {
                Life.End();
                Switches.Clear();
            });
            Life.Start();

            // Every patch in Patches is applied through this one Harmony instance, and the same
            // instance is handed to LedgerTrack.
            Harmony harmony = new Harmony("miteren.cyribex.creatures.definitions");
            harmony.PatchAll(typeof(Patches));
            LedgerTrack.Patch(harmony, "creature definitions");

            CofferLid.Init(page);
            HeadsmanMoves.Init(page);
        }

        /// <summary>
        /// Keeps only the definitions whose donors exist, by passing four predicates to the donor
        /// rules. A creature donor needs a Character, an item donor needs an ItemDrop, a visual
        /// donor needs an "attach" child, and any other donor just has to resolve. Each distinct
        /// message is warned once.
        /// </summary>
        private static CreatureDef[] Available(CreatureDef[] definitions)
        {
            return CreatureDefinitionDonorRules.Filter(definitions,
                name => {
                    UnityEngine.GameObject prefab = Find(name);
                    return prefab != null && prefab.GetComponent<Character>() != null;
                },
                name => {
                    UnityEngine.GameObject prefab = Find(name);
                    return prefab != null && prefab.GetComponent<ItemDrop>() != null;
                },
                name => {
                    UnityEngine.GameObject prefab = Find(name);
                    return prefab != null && prefab.transform.Find("attach") != null;
                },
                name => Find(name) != null,
                message => MwLog.WarnOnce("creatures.definitions.donor."
                    + message, message));
        }

        /// <summary>
        /// Reads Core's private ownership map and this scope's owner name by reflection, then hands
        /// them with the definitions to the registry check and returns its result. If any field is
        /// missing or has an unexpected type, it warns once and returns null without running the
        /// check.
        /// </summary>
        private static string Preflight(CreatureDef[] definitions)
        {
            System.Reflection.FieldInfo ownership
                = AccessTools.Field(typeof(RuntimePrefabs), "Ownership");
            System.Reflection.FieldInfo owners = AccessTools.Field(
                typeof(RuntimePrefabOwnership), "owners");
            System.Reflection.FieldInfo scopeOwner = AccessTools.Field(
                typeof(RuntimePrefabScope), "owner");
            if (ownership == null || owners == null || scopeOwner == null
                || ownership.FieldType != typeof(RuntimePrefabOwnership)
                || owners.FieldType != typeof(Dictionary<string, string>)
                || scopeOwner.FieldType != typeof(string))
            {
                MwLog.WarnOnce("creatures.definitions.registry.fields",
                    "Creature registry preflight unavailable: Core ownership fields changed");
                return null;
            }

            // The Ownership field is static, so it is read with a null target.
            object runtimePrefabOwnership = ownership.GetValue(null);
            Dictionary<string, string> currentOwners
                = (Dictionary<string, string>)owners.GetValue(runtimePrefabOwnership);
            string currentScope = (string)scopeOwner.GetValue(_scope);
            return CreatureDefinitionRegistryRules.Check(definitions,
                currentOwners, currentScope);
        }

        /// <summary>
        /// Throws only on the authority when the named prefab is absent from the registry. Other
        /// peers accept an unbuilt prefab without complaint.
        /// </summary>
        private static void BuildRequired(string name)
        {
            if (RuntimePrefabs.Get(name) == null && _channel.IsAuthority)
                throw new InvalidOperationException("Creature definition could not build "
                    + name);
        }

        // Each attack item and the creature itself are registered as prefabs that
        // fall back to the backup definitions and then to a placeholder.
        private static void Register(CreatureDef definition)
        {
            // Each attack gets its own chain: its own definition, then the backup definition's
            // attack of the same name (authority only), then a placeholder. Every warning is keyed
            // by the attack's name.
            foreach (AttackItemDef item in definition.Attacks)
            {
                _scope.Define(item.Name, parent => CreatureBuildRules.Build(
                    () => BuildAttack(item, definition.DamageRatio, parent,
                        definition.Name),
                    () => _channel.IsAuthority
                        ? BuildBackupAttack(item.Name, definition, parent) : null,
                    () => Placeholder(item.Name, parent),
                    message => BuildWarning(item.Name, message)));
            }
            // The creature builder gives nothing while any of its attack prefabs is unavailable
            // from the registry.
            _scope.Define(definition.Name, parent => {
                foreach (AttackItemDef attack in definition.Attacks)
                {
                    if (RuntimePrefabs.Get(attack.Name) == null) return null;
                }
                // The current definition is built only when none of its attacks became
                // placeholders. The backup is tried only on the authority, only when
                // SameDefinition pairs it with the current one, and only when each of its attacks
                // both resolves and is not a placeholder.
                return CreatureBuildRules.Build(
                    () => !Array.Exists(definition.Attacks,
                        a => Placeholders.Contains(a.Name))
                        ? Build(definition, parent) : null,
                    () => {
                        CreatureDef backup = _channel.IsAuthority
                            ? Array.Find(_backupDefinitions, d => d.Name == definition.Name) : null;
                        return CreatureBuildRules.SameDefinition(definition, backup)
                            && !Array.Exists(backup.Attacks, a => Placeholders.Contains(a.Name)
                                || Find(a.Name) == null) ? Build(backup, parent) : null;
                    },
                    () => Placeholder(definition.Name, parent),
                    message => BuildWarning(definition.Name, message));
            });
            // Appended after both builders are defined. This order is the one RefreshSpawns uses
            // to match definitions to spawn entries.
            _definitions.Add(definition);
        }

        /// <summary>
        /// The key includes both the name and the message, so each distinct problem with each
        /// definition is warned once.
        /// </summary>
        private static void BuildWarning(string name, string message)
        {
            MwLog.WarnOnce("creatures.build." + name + "." + message,
                "Creature definition " + name + ": " + message);
        }

        /// <summary>
        /// Builds an empty object carrying a persistent ZNetView under the parent, so the name
        /// still resolves to a network prefab. The name is recorded so later checks can tell it
        /// apart from a real build.
        /// </summary>
        private static UnityEngine.GameObject Placeholder(string name, Transform parent)
        {
            Placeholders.Add(name);
            UnityEngine.GameObject placeholder = new UnityEngine.GameObject(name);
            placeholder.transform.SetParent(parent, false);
            placeholder.AddComponent<ZNetView>().m_persistent = true;
            return placeholder;
        }

        /// <summary>
        /// Finds the first backup definition that SameDefinition pairs with the current one, and
        /// builds that definition's attack of the same name using the backup's own damage ratio and
        /// name. Returns null when nothing matches.
        /// </summary>
        private static UnityEngine.GameObject BuildBackupAttack(string name,
            CreatureDef current, Transform parent)
        {
            foreach (CreatureDef definition in _backupDefinitions)
            {
                if (!CreatureBuildRules.SameDefinition(current, definition)) continue;
                foreach (AttackItemDef item in definition.Attacks)
                {
                    if (item.Name == name)
                        return BuildAttack(item, definition.DamageRatio,
                            parent, definition.Name);
                }
            }
            return null;
        }

        private static bool Server => ZNet.instance != null && ZNet.instance.IsServer();
        private static bool WorldLoaded => ZNetScene.instance != null;
        /// <summary>
        /// Cache of built prefabs, looked up by name for spawn refreshes. Its validity check keeps
        /// only non-null prefabs, and ClearResources empties it.
        /// </summary>
        private static readonly CreatureSpawnCacheRules<UnityEngine.GameObject> SpawnPrefabs
            = new CreatureSpawnCacheRules<UnityEngine.GameObject>(p => p != null);
        /// <summary>
        /// Every material copy made for tints, eyes and tendril holograms. Each one is destroyed in
        /// ClearResources, because these copies are not shared with any donor.
        /// </summary>
        private static readonly List<UnityEngine.Material> Materials = new List<UnityEngine.Material>();
        /// <summary>
        /// The spawn list this class added to each SpawnSystem, so it can later be removed from
        /// that system and destroyed.
        /// </summary>
        private static readonly Dictionary<SpawnSystem, SpawnSystemList> SpawnLists
            = new Dictionary<SpawnSystem, SpawnSystemList>();
        /// <summary>
        /// Detaches and destroys every added spawn list, empties the prefab cache, the placeholder
        /// names and the cold environment cache, and destroys every tracked material and prop mesh.
        /// Destroyed Unity objects compare equal to null, so entries that are already gone are
        /// skipped.
        /// </summary>
        private static void ClearResources()
        {
            foreach (KeyValuePair<SpawnSystem, SpawnSystemList> owned
                in SpawnLists)
            {
                if (owned.Key != null) owned.Key.m_spawnLists.Remove(owned.Value);
                if (owned.Value != null) UnityEngine.Object.Destroy(owned.Value);
            }
            SpawnLists.Clear();
            SpawnPrefabs.Clear();
            Placeholders.Clear();
            _coldOwner = null;
            _coldEnvironments.Clear();
            foreach (UnityEngine.Material material in Materials)
            {
                if (material != null) UnityEngine.Object.Destroy(material);
            }
            Materials.Clear();

            foreach (UnityEngine.Mesh mesh in PropMeshes)
            {
                if (mesh != null) UnityEngine.Object.Destroy(mesh);
            }
            PropMeshes.Clear();
        }

        private static string DefinitionFile => Path.Combine(CreatureLoot.Folder, "definitions.json");

        /// <summary>
        /// Decodes the backup payload into _backupDefinitions, which stays empty when the backup is
        /// missing or fails to decode. It then returns whichever of the local and backup payloads
        /// the donor rules select, given which donors exist now. If that check throws, the local
        /// payload is returned unchanged.
        /// </summary>
        private static string ReadLocal()
        {
            string backupPayload = _files.Backup(DefinitionFile);
            _backupDefinitions = backupPayload != null
                && CreatureDefinitionDecodeRules.TryDecode(backupPayload,
                    out CreatureDef[] backup, out string backupError)
                    ? CreatureDefinitionDecodeRules.Combine(backup)
                    : Array.Empty<CreatureDef>();
            string localPayload = _files.Read(DefinitionFile, MwLog.Warn);
            // Preserve the complete last-good payload whenever a donor is absent.
            try
            {
                string selected = CreatureDefinitionDonorRules.SelectPayload(
                    localPayload, backupPayload, Available);
                // A different string means the rules chose the backup over the local payload.
                if (selected != localPayload) MwLog.Warn("Creature definitions"
                    + " retaining complete last-good payload after donor check");
                return selected;
            }
            catch (Exception e)
            {
                MwLog.Warn("Creature donor check failed; individual builds will"
                    + " use placeholders if needed: " + e.Message);
            }
            return localPayload;
        }

        /// <summary>
        /// Ignores blobs while the lifecycle is not listening or ModuleSetParity.ServerLacksCyriBex
        /// is set. Otherwise it confirms the session from the sender and the authority flag, and
        /// passes the blob on only if the session is allowed after that confirmation.
        /// </summary>
        private static void Received(string blob)
        {
            if (!Life.Listening || ModuleSetParity.ServerLacksCyriBex)
                return;
            CreatureSession.ConfirmDefinitions(
                _channel.FromServer, _channel.IsAuthority);
            if (!CreatureSession.Allowed) return;
            Elites.AnnounceGiftReceiver();
            Life.Receive(blob, _channel.FromServer, _channel.IsAuthority);
        }

        /// <summary>
        /// Only gaining authority reloads the local payload; losing it changes nothing here.
        /// </summary>
        private static void SourceChanged(bool authority)
        {
            if (authority) Life.ReloadLocal();
        }

        /// <summary>
        /// Resolves a prefab by name. "MW_" names come only from the runtime registry, so
        /// "MW_OssuaryKnifer" never falls back to scene or item prefabs. Other names try the scene,
        /// then the item database, and then Resolve, which may also search the items carried by
        /// humanoid prefabs. A null name gives null.
        /// </summary>
        private static UnityEngine.GameObject Find(string name)
        {
            if (name == null) return null;
            if (name.StartsWith("MW_", StringComparison.Ordinal))
                return RuntimePrefabs.Get(name);

            UnityEngine.GameObject prefab = null;
            if (ZNetScene.instance != null) prefab = ZNetScene.instance.GetPrefab(name);
            if (prefab == null && ObjectDB.instance != null)
                prefab = ObjectDB.instance.GetItemPrefab(name);
            return CreatureDonorLookupRules.Resolve(name,
                _ => prefab, EmbeddedItems(), p => p.name);
        }

        /// <summary>
        /// Yields, one by one, every item listed on humanoid prefabs: default items, random
        /// weapons, random shields and the items of random sets. Null arrays and null sets count as
        /// empty. An item shared by several prefabs is yielded more than once.
        /// </summary>
        private static IEnumerable<UnityEngine.GameObject> EmbeddedItems()
        {
            ZNetScene scene = ZNetScene.instance;
            if (scene == null) yield break;
            foreach (UnityEngine.GameObject root in scene.m_prefabs)
            {
                if (root == null) continue;
                Humanoid humanoid = root.GetComponent<Humanoid>();
                if (humanoid == null) continue;
                foreach (UnityEngine.GameObject item
                    in humanoid.m_defaultItems ?? Array.Empty<UnityEngine.GameObject>())
                    yield return item;
                foreach (UnityEngine.GameObject item
                    in humanoid.m_randomWeapon ?? Array.Empty<UnityEngine.GameObject>())
                    yield return item;
                foreach (UnityEngine.GameObject item
                    in humanoid.m_randomShield ?? Array.Empty<UnityEngine.GameObject>())
                    yield return item;
                foreach (Humanoid.ItemSet set
                    in humanoid.m_randomSets ?? Array.Empty<Humanoid.ItemSet>())
                {
                    foreach (UnityEngine.GameObject item
                        in set?.m_items ?? Array.Empty<UnityEngine.GameObject>())
                        yield return item;
                }
            }
        }

        /// <summary>
        /// Warns once for each pair of definition and item, and returns null so it can serve as the
        /// missing-item result in remaps.
        /// </summary>
        private static UnityEngine.GameObject MissingAttack(string definitionName, string name)
        {
            MwLog.WarnOnce("creatures.attack." + definitionName + "." + name,
                "Creature definition " + definitionName + " missing attack item " + name);
            return null;
        }

        /// <summary>
        /// Null names give null. Otherwise each name that resolves to an ItemDrop prefab is kept,
        /// and the others go through MissingAttack. The remapped names are then turned back into
        /// prefabs by Find. Build treats a null result for non-null names as a failed build.
        /// </summary>
        private static UnityEngine.GameObject[] Items(string[] names, string definitionName)
        {
            if (names == null) return null;
            return Array.ConvertAll(CreatureBuildRules.Remap(names,
                name => {
                    UnityEngine.GameObject item = Find(name);
                    return item != null && item.GetComponent<ItemDrop>() != null
                        ? name : null;
                },
                name => MissingAttack(definitionName, name)), Find);
        }

        /// <summary>
        /// Whether the equipment plugin is among the chainloader's loaded plugins. It gates "MW_"
        /// drops and the extra shield and weapon loot.
        /// </summary>
        private static bool EquipmentLoaded =>
            Chainloader.PluginInfos.ContainsKey("miteren.cyribex.equipment");

        /// <summary>
        /// Clones the base creature and applies the definition in a fixed order: scale and health,
        /// loadout, AI ranges, drops, coffer props, then visuals where the build rules allow them,
        /// then behaviour components. Any failed step returns null, destroying the clone if it
        /// already exists, so the builder chain moves on to the backup or the placeholder.
        /// </summary>
        private static UnityEngine.GameObject Build(CreatureDef definition, Transform parent)
        {
            UnityEngine.GameObject original = Find(definition.BasePrefab);
            if (original == null || original.GetComponent<Character>() == null) return null;
            UnityEngine.GameObject[] defaultItems = Items(definition.DefaultItems, definition.Name);
            UnityEngine.GameObject[] randomItems = Items(definition.RandomItems, definition.Name);
            // Items gives null when names are present but cannot be mapped, and that fails the
            // whole build before anything is cloned.
            if ((definition.DefaultItems != null && defaultItems == null) ||
                (definition.RandomItems != null && randomItems == null)) return null;

            List<CharacterDrop.Drop> drops = null;
            if (definition.Drops != null)
            {
                drops = new List<CharacterDrop.Drop>();
                foreach (CreatureDropDef dropDefinition in definition.Drops)
                {
                    // "MW_" drops are skipped when the equipment plugin is absent. A missing
                    // non-"MW_" drop fails the build, while a missing "MW_" drop with the plugin
                    // loaded is only left out.
                    if (dropDefinition.Item.StartsWith("MW_", StringComparison.Ordinal)
                        && !EquipmentLoaded) continue;
                    UnityEngine.GameObject itemPrefab = Find(dropDefinition.Item);
                    if (itemPrefab == null)
                    {
                        if (!dropDefinition.Item.StartsWith("MW_", StringComparison.Ordinal))
                            return null;
                        continue;
                    }
                    drops.Add(new CharacterDrop.Drop { m_prefab = itemPrefab,
                        m_amountMin = dropDefinition.Min, m_amountMax = dropDefinition.Max,
                        m_chance = dropDefinition.Chance,
                        m_levelMultiplier = dropDefinition.PerStar });
                }
            }

            UnityEngine.GameObject clone = RuntimePrefabs.Clone(original, parent);
            // Scale and HealthRatio are multipliers. Scale 1.2 on a donor localScale of 1 gives
            // 1.2, and HealthRatio 2 on 100 health gives 200.
            clone.transform.localScale *= definition.Scale;
            clone.GetComponent<Character>().m_health *= definition.HealthRatio;
            string displayName = NewCreatureRules.DisplayName(definition.Name);
            if (displayName != null) clone.GetComponent<Character>().m_name = displayName;
            Humanoid humanoid = clone.GetComponent<Humanoid>();
            if (humanoid != null)
            {
                Humanoid.ItemSet[] originalSets = humanoid.m_randomSets;
                // Group [0] holds the default items, [1] the random weapons and [2+i] the items of
                // random set i. The originals are captured first so they can be put back.
                UnityEngine.GameObject[][] currentGroups = AttackLoadout(humanoid);
                UnityEngine.GameObject[] originalDefault = humanoid.m_defaultItems;
                UnityEngine.GameObject[] originalWeapon = humanoid.m_randomWeapon;
                Func<UnityEngine.GameObject[][], UnityEngine.GameObject[][]> remapHumanoidLoadout = null;
                if (definition.RemapAttackSets) {
                    remapHumanoidLoadout = loadout => {
                        // Replaces a donor item with the attack whose BaseItem names it, but only
                        // when that attack prefab exists and has an ItemDrop. Otherwise it gives
                        // null, so Remap reports the item as missing.
                        UnityEngine.GameObject selectedAttackItem(UnityEngine.GameObject donorItem) {
                            AttackItemDef mapped = Array.Find(definition.Attacks,
                                a => donorItem != null && a.BaseItem == donorItem.name);
                            UnityEngine.GameObject replacement = mapped == null
                                ? null : Find(mapped.Name);
                            return replacement != null
                                && replacement.GetComponent<ItemDrop>() != null
                                ? replacement : null;
                        }
                        UnityEngine.GameObject[] remapAttackGroup(UnityEngine.GameObject[] group) => CreatureBuildRules.Remap(group ?? Array.Empty<UnityEngine.GameObject>(), selectedAttackItem, missing => MissingAttack(definition.Name, missing == null ? "null" : missing.name));
                        // The default items and the random sets are remapped;
                        // the random weapons stay as they are.
                        UnityEngine.GameObject[][] result = (UnityEngine.GameObject[][])loadout.Clone();
                        result[0] = remapAttackGroup(loadout[0]);
                        // Starting at 2 leaves group 1, the random weapons, untouched. Null set
                        // groups stay null.
                        for (int i = 2; i < result.Length; i++)
                            if (loadout[i] != null) result[i] = remapAttackGroup(loadout[i]);
                        return result;
                    };
                }
                // ComposeLoadout can return null to fail the build, the currentGroups instance
                // itself to keep the donor loadout, or new groups to apply. UsableAttack judges
                // whether an item is a usable attack, and the warning fires when a native item is
                // kept.
                UnityEngine.GameObject[][] groups = CreatureBuildRules.ComposeLoadout(
                    currentGroups,
                    defaultItems,
                    randomItems,
                    remapHumanoidLoadout,
                    UsableAttack,
                    item => BuildWarning(definition.Name,
                        "retaining native attack item " + item.name
                        + " because remapping would leave no usable attack"));
                if (groups == null)
                {
                    UnityEngine.Object.Destroy(clone);
                    return null;
                }
                if (groups == currentGroups)
                {
                    // Reference equality means the donor loadout stands, so the original arrays
                    // are put back.
                    humanoid.m_defaultItems = originalDefault;
                    humanoid.m_randomWeapon = originalWeapon;
                    humanoid.m_randomSets = originalSets;
                }
                else
                {
                    humanoid.m_defaultItems = groups[0];
                    humanoid.m_randomWeapon = groups[1];
                    // Random sets are rebuilt only when remapping ran. Set i takes group 2+i and
                    // keeps its name, and a set whose group is null or empty is dropped. Without
                    // remapping, the donor's sets stay as they are.
                    if (remapHumanoidLoadout != null)
                    {
                        List<Humanoid.ItemSet> sets = new List<Humanoid.ItemSet>();
                        for (int i = 0; originalSets != null && i < originalSets.Length; i++)
                        {
                            UnityEngine.GameObject[] group = groups[2 + i];
                            if (originalSets[i] != null && group != null && group.Length > 0)
                                sets.Add(new Humanoid.ItemSet { m_name = originalSets[i].m_name,
                                    m_items = group });
                        }
                        humanoid.m_randomSets = sets.ToArray();
                    }
                }
                if (definition.ClearShields)
                    humanoid.m_randomShield = Array.Empty<UnityEngine.GameObject>();
            }

            BaseAI ai = clone.GetComponent<BaseAI>();
            if (ai != null)
            {
                // Each AI value overrides the donor's only when the definition sets it.
                if (definition.Ai.ViewRange.HasValue) ai.m_viewRange = definition.Ai.ViewRange.Value;
                if (definition.Ai.HearRange.HasValue) ai.m_hearRange = definition.Ai.HearRange.Value;
            }
            MonsterAI monster = clone.GetComponent<MonsterAI>();
            if (monster != null)
            {
                if (definition.Ai.AlertRange.HasValue) monster.m_alertRange = definition.Ai.AlertRange.Value;
                if (definition.Ai.CircleInterval.HasValue) monster.m_circleTargetInterval = definition.Ai.CircleInterval.Value;
                if (definition.Ai.CircleDistance.HasValue) monster.m_circleTargetDistance = definition.Ai.CircleDistance.Value;
                if (definition.Ai.AttackPlayerObjects.HasValue) monster.m_attackPlayerObjects = definition.Ai.AttackPlayerObjects.Value;
            }
            CharacterDrop characterDrops = clone.GetComponent<CharacterDrop>();
            // A null Drops keeps the donor's drops. A non-null Drops, even an empty one, replaces
            // them, and a CharacterDrop is added when the donor has none.
            if (drops != null)
            {
                if (characterDrops == null) characterDrops = clone.AddComponent<CharacterDrop>();
                characterDrops.m_drops = drops;
            }

            // Coffer props run before the visual checks, so a missing wood chest fails the build
            // even on a headless peer.
            if (definition.CofferVisuals && !CofferProps(clone))
            {
                UnityEngine.Object.Destroy(clone);
                return null;
            }

            if (definition.Name == "MW_RimehideJotun") clone.AddComponent<RimehideMoves>();

            // Tint, tendril props and look are applied only if BuildsVisuals allows it, and it is
            // told whether the graphics device is Null, as on a headless server.
            if (CreatureBuildRules.BuildsVisuals(
                SystemInfo.graphicsDeviceType == GraphicsDeviceType.Null))
            {
                ApplyTint(clone, definition.Tint);
                if (definition.TendrilerVisuals
                    && !TendrilerProps(clone, definition.Name)) {
                    UnityEngine.Object.Destroy(clone);
                    return null;
                }
                DressLook(clone, definition.Name);
            }

            // Signature and sweep attachment are called for every built creature and get its name;
            // the headsman component is added by name.
            CreatureSignatureState.Attach(clone, definition.Name);

            if (definition.Name == "MW_CryptHeadsman")
                clone.AddComponent<HeadsmanMoves>();

            TendrilerSweep.Attach(clone, definition.Name);

            return clone;
        }
        /// <summary>
        /// A null tint leaves the materials alone. Otherwise every renderer, inactive ones
        /// included, gets tracked copies of its non-null materials with _Color multiplied component
        /// by component: (1, 0.5, 0.5, 1) times a tint of (0.5, 1, 1, 1) gives (0.5, 0.5, 0.5, 1).
        /// The donor's shared materials are left unchanged.
        /// </summary>
        private static void ApplyTint(UnityEngine.GameObject clone, float[] values)
        {
            if (values == null) return;
            // The first four values are read as red, green, blue and alpha.
            UnityEngine.Color color = new UnityEngine.Color(values[0], values[1], values[2], values[3]);
            foreach (UnityEngine.Renderer renderer in clone.GetComponentsInChildren<UnityEngine.Renderer>(true))
            {
                UnityEngine.Material[] materials = renderer.sharedMaterials;
                for (int index = 0; index < materials.Length; index++)
                {
                    if (materials[index] == null) continue;
                    UnityEngine.Material material = new UnityEngine.Material(materials[index]);
                    Materials.Add(material);
                    materials[index] = material;
                    if (material.HasProperty("_Color")) material.SetColor("_Color", material.GetColor("_Color") * color);
                }
                // sharedMaterials hands back a copy of the array, so the edited array has to be
                // assigned back to take effect.
                renderer.sharedMaterials = materials;
            }
        }
        /// <summary>
        /// A null set adds a null group, so group 2+i still lines up with set i.
        /// </summary>
        private static UnityEngine.GameObject[][] AttackLoadout(Humanoid humanoid)
        {
            List<UnityEngine.GameObject[]> groups = new List<UnityEngine.GameObject[]> {
                humanoid.m_defaultItems, humanoid.m_randomWeapon };
            foreach (Humanoid.ItemSet set in humanoid.m_randomSets
                ?? Array.Empty<Humanoid.ItemSet>()) groups.Add(set?.m_items);
            return groups.ToArray();
        }

        /// <summary>
        /// An item counts as a usable attack when it is a weapon with a primary or a secondary
        /// attack.
        /// </summary>
        private static bool UsableAttack(UnityEngine.GameObject item)
        {
            ItemDrop drop = item.GetComponent<ItemDrop>();
            return drop != null && drop.m_itemData.IsWeapon()
                && (drop.m_itemData.HavePrimaryAttack()
                    || drop.m_itemData.HaveSecondaryAttack());
        }
        /// <summary>
        /// Clones the base item and scales its damage, ranges, stagger and interval. It returns
        /// null when the base item is missing (with a warning), when a named visual item has no
        /// "attach" child, or when a named projectile is missing or the base item has no attack.
        /// </summary>
        private static UnityEngine.GameObject BuildAttack(AttackItemDef definition,
            float creatureRatio, Transform parent, string definitionName)
        {
            UnityEngine.GameObject original = Find(definition.BaseItem);
            if (original == null || original.GetComponent<ItemDrop>() == null)
                return MissingAttack(definitionName, definition.BaseItem);
            UnityEngine.GameObject model = definition.VisualItem == null ? null : Find(definition.VisualItem);
            Transform modelAttach = model == null ? null : model.transform.Find("attach");
            if (definition.VisualItem != null && modelAttach == null) return null;
            UnityEngine.GameObject projectile = definition.Projectile == null ? null : Find(definition.Projectile);
            if (definition.Projectile != null
                && (projectile == null
                    || original.GetComponent<ItemDrop>().m_itemData.m_shared.m_attack == null)) {
                return null;
            }

            UnityEngine.GameObject clone = RuntimePrefabs.Clone(original, parent);
            ItemDrop.ItemData.SharedData shared = clone.GetComponent<ItemDrop>().m_itemData.m_shared;

            // AttackRatio works from the donor's total damage and the attack's target and ratio.
            // Its result is multiplied by the creature's ratio, so a raw 1.5 with a creature ratio
            // of 2 scales every damage type by 3.
            float rawRatio = NewCreatureRules.AttackRatio(
                shared.m_damages.GetTotalDamage(),
                definition.TargetDamage, definition.DamageRatio);
            shared.m_damages.Modify(rawRatio * creatureRatio);
            shared.m_aiAttackRange *= definition.RangeRatio;
            shared.m_attack.m_attackRange *= definition.RangeRatio;
            shared.m_attack.m_staggerMultiplier *= definition.StaggerRatio;
            // Runs after the range multiply, so an area attack ends with m_attackRange 0 whatever
            // RangeRatio was.
            if (definition.AreaAttack) {
                shared.m_attack.m_attackType = Attack.AttackType.Area;
                shared.m_attack.m_attackRayWidth = 5f;
                shared.m_attack.m_attackRange = 0f;
            }
            if (definition.AttackAngle.HasValue) {
                shared.m_attack.m_attackAngle = definition.AttackAngle.Value;
            }
            shared.m_aiAttackInterval *= definition.IntervalRatio;
            if (definitionName == "MW_RimehideJotun"
                && RimehideMoveRules.SlamDonor(definition.Name))
                shared.m_name = "Rimehide Slam";
            if (definitionName == "MW_AbyssalTendriler"){
                if (definition.Name == "MW_AtkTendrilerBite"){
                    shared.m_aiPrioritized = true;
                }
                if (definition.Name == "MW_AtkTendrilerSweep")
                {
                    // The sweep hides the held model, uses the "attack" animation, limits its
                    // reach and angle and hits neither walls nor terrain. Its chop and pickaxe
                    // damage is zeroed after the ratio scaling.
                    shared.m_name = "Tendriler Sweep";
                    Transform held = clone.transform.Find("attach");
                    if (held != null) held.gameObject.SetActive(false);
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
            if (definitionName == "MW_CofferLurker"
                && definition.Name == "MW_AtkCoffer")
            {
                CofferLid.ConfigureBite(shared, creatureRatio);
            }
            // Assigned only after the checks above confirmed that both the projectile and the
            // shared attack exist.
            if (projectile != null) shared.m_attack.m_attackProjectile = projectile;

            Transform attach = clone.transform.Find("attach");
            // A visual item replaces the held model. The old attach is first deactivated and then
            // destroyed. The copy from the visual donor is renamed "attach", because Instantiate
            // appends a clone suffix.
            if (modelAttach != null)
            {
                if (attach != null)
                {
                    attach.gameObject.SetActive(false);
                    UnityEngine.Object.Destroy(attach.gameObject);
                }
                attach = UnityEngine.Object.Instantiate(
                        modelAttach.gameObject, clone.transform).transform;
                attach.name = "attach";
                // Marks the item to attach as a bow and shows the donor's unloaded pose instead of
                // its loaded one.
                if (definition.BowAttach)
                {
                    shared.m_attachOverride = ItemDrop.ItemData.ItemType.Bow;
                    Transform loaded = attach.Find("Loaded");
                    if (loaded != null) loaded.gameObject.SetActive(false);
                    Transform unloaded = attach.Find("Unloaded");
                    if (unloaded != null) unloaded.gameObject.SetActive(true);
                }
            }

            if (CreatureBuildRules.BuildsVisuals(
                SystemInfo.graphicsDeviceType == GraphicsDeviceType.Null))
            {
                // DressAttack receives the current attach, so a look weapon replaces whichever
                // model is held at this point.
                DressAttack(clone, attach, definition.Name, definitionName);
            }
            return clone;
        }

        // Copies the wood chest's meshes onto the clone and hides its own renderers.
        private static bool CofferProps(UnityEngine.GameObject clone)
        {
            UnityEngine.GameObject chest = Find("piece_chest_wood");
            if (chest == null) return false;
            // Every mesh path is checked before the clone is touched, so a missing part fails
            // without hiding anything.
            foreach (string path in NewCreatureRules.CofferMeshPaths)
            {
                Transform part = chest.transform.Find(path);
                if (part == null
                    || part.GetComponent<UnityEngine.MeshFilter>()?.sharedMesh == null
                    || part.GetComponent<UnityEngine.MeshRenderer>() == null) return false;
            }
            foreach (UnityEngine.Renderer renderer in clone.GetComponentsInChildren<UnityEngine.Renderer>(true))
                renderer.enabled = false;
            Transform particles = clone.transform.Find("Visual/particles");
            if (particles != null) particles.gameObject.SetActive(false);

            Transform lid = null;
            foreach (string path in NewCreatureRules.CofferMeshPaths)
            {
                Transform source = chest.transform.Find(path);
                UnityEngine.GameObject copy = new UnityEngine.GameObject(source.name);
                copy.transform.SetParent(clone.transform, false);
                // Each copy keeps its pose relative to the chest root. Scale is the ratio of lossy
                // scales, so a part at 0.5 under a chest at 1 gives 0.5. Mesh and materials are
                // assigned as shared references, not copied.
                copy.transform.localPosition = chest.transform.InverseTransformPoint(source.position);
                copy.transform.localRotation = UnityEngine.Quaternion.Inverse(chest.transform.rotation) * source.rotation;
                copy.transform.localScale = new UnityEngine.Vector3(
                    source.lossyScale.x / chest.transform.lossyScale.x,
                    source.lossyScale.y / chest.transform.lossyScale.y,
                    source.lossyScale.z / chest.transform.lossyScale.z);
                copy.AddComponent<UnityEngine.MeshFilter>().sharedMesh
                    = source.GetComponent<UnityEngine.MeshFilter>().sharedMesh;
                copy.AddComponent<UnityEngine.MeshRenderer>().sharedMaterials
                    = source.GetComponent<UnityEngine.MeshRenderer>().sharedMaterials;
                // The copy at this path becomes the lid that CofferLid drives. If no path matches
                // it, Attach receives null.
                if (path == "New/woodchesttop_closed") lid = copy.transform;
            }
            clone.AddComponent<CofferAmbush>();
            CofferLid.Attach(clone, lid);
            return true;
        }

        /// <summary>
        /// Meshes baked or instantiated for tendril props. They are destroyed in ClearResources, or
        /// removed here at once when a part is rejected.
        /// </summary>
        private static readonly List<UnityEngine.Mesh> PropMeshes = new List<UnityEngine.Mesh>();

        /// <summary>
        /// One prop piece: which side it is on, its object, its mesh, and the skinned renderer it
        /// came from, whose materials it reuses.
        /// </summary>
        private sealed class TendrilPart
        {
            public int Side;
            public UnityEngine.GameObject Object;
            public UnityEngine.Mesh Mesh;
            public UnityEngine.SkinnedMeshRenderer Skin;
        }

        /// <summary>
        /// Tracked copy of a donor material with a fixed tint. It also gets a fixed emission
        /// colour, and the emission keyword is enabled only when the shader declares it.
        /// </summary>
        private static UnityEngine.Material TendrilMaterial(UnityEngine.Material donor)
        {
            UnityEngine.Material material = new UnityEngine.Material(donor);
            Materials.Add(material);
            if (material.HasProperty("_Color"))
                material.SetColor("_Color", new UnityEngine.Color(0.55f, 1f, 0.9f, 1f));
            if (material.HasProperty("_EmissionColor"))
            {
                material.SetColor("_EmissionColor", new UnityEngine.Color(0.08f, 0.3f, 0.24f, 1f));
                UnityEngine.Rendering.LocalKeyword keyword = material.shader.keywordSpace.FindKeyword("_EMISSION");
                if (keyword.isValid) material.EnableKeyword(ref keyword);
            }
            return material;
        }

        /// <summary>
        /// Passes the mesh bounds size and the object's localToWorld matrix flattened row by row,
        /// so flat[row * 4 + column] holds each entry and the translation sits at flat[3], flat[7]
        /// and flat[11].
        /// </summary>
        private static CyriBex.Creatures.Content.CreatureBuildRules.PartShape PartShape(TendrilPart part)
        {
            UnityEngine.Vector3 size = part.Mesh.bounds.size;
            UnityEngine.Matrix4x4 matrix = part.Object.transform.localToWorldMatrix;
            float[] flat = new float[16];
            for (int row = 0; row < 4; row++) {
                for (int column = 0; column < 4; column++)
                    flat[row * 4 + column] = matrix[row, column];
            }
            return CreatureBuildRules.Shape(size.x, size.y, size.z, flat);
        }

        // Baked copies of the tentacle staff's meshes, one set on each side of
        // the serpent's head.
        private static bool TendrilerProps(UnityEngine.GameObject clone, string definitionName)
        {
            // Returns false only when the staff, the head or the staff's skinned renderers are
            // missing. Every other problem drops props with a warning and returns true, so the
            // creature still builds.
            UnityEngine.GameObject original = Find("staff_greenroots_tentaroot");
            UnityEngine.Transform head = clone.transform.Find(
                "Visual/Armature/Root/Main/Tail2/Tail1/Head");
            if (original == null || head == null) {
                MwLog.WarnOnce("creatures.tendriler.visual." + definitionName,
                    "Creature definition " + definitionName
                    + " missing staff_greenroots_tentaroot or Serpent head visual");
                return false;
            }
            UnityEngine.SkinnedMeshRenderer[] source = original
                .GetComponentsInChildren<UnityEngine.SkinnedMeshRenderer>(true);
            if (source.Length == 0) return false;

            Dictionary<int, UnityEngine.GameObject> roots
                = new Dictionary<int, UnityEngine.GameObject>();
            List<TendrilPart> parts = new List<TendrilPart>();
            // side takes -1 and then 1, and each source renderer is baked again for each side.
            for (int side = -1; side <= 1; side += 2) {
                int meshIndex = 0;
                foreach (UnityEngine.SkinnedMeshRenderer renderer in source) {
                    UnityEngine.Mesh mesh = new UnityEngine.Mesh();
                    renderer.BakeMesh(mesh);
                    mesh.RecalculateBounds();
                    int vertices = mesh.vertexCount;
                    UnityEngine.Vector3 size = mesh.bounds.size;
                    // A baked mesh is tested for a valid vertex count and size; a failing one is
                    // destroyed before the authored mesh is tried.
                    if (!CreatureBuildRules.ValidProp(vertices, size.magnitude)) {
                        UnityEngine.Object.Destroy(mesh);
                        // Fall back to the authored mesh when the baked one is degenerate.
                        mesh = renderer.sharedMesh == null ? null
                            : UnityEngine.Object.Instantiate(renderer.sharedMesh);
                        if (mesh != null) mesh.RecalculateBounds();
                        if (mesh == null || !CreatureBuildRules.ValidProp(
                            mesh.vertexCount, mesh.bounds.size.magnitude)) {
                            if (mesh != null) UnityEngine.Object.Destroy(mesh);
                            BuildWarning(definitionName, "collapsed tendril prop"
                                + " omitted; retaining visible Serpent body");
                            // meshIndex still advances so mesh names keep following the source
                            // order.
                            meshIndex++;
                            continue;
                        }
                        BuildWarning(definitionName, "collapsed baked tendril"
                            + " replaced by authored mesh");
                    }
                    mesh.name = CreatureBuildRules.PropMeshName(
                        definitionName, side, renderer.name, meshIndex++);
                    PropMeshes.Add(mesh);
                    UnityEngine.GameObject root;
                    // A side's root is created only when its first mesh survives, and the root's
                    // offset and roll mirror with the sign of side.
                    if (!roots.TryGetValue(side, out root)) {
                        root = new UnityEngine.GameObject("Tendril");
                        root.transform.SetParent(head, false);
                        root.transform.localPosition = new UnityEngine.Vector3(
                            side * CreatureBuildRules.LocalOffset(0.8f, head.lossyScale.x), 0f, 0f);
                        root.transform.localRotation = UnityEngine.Quaternion.Euler(
                            65f, 0f, side * -45f);
                        roots[side] = root;
                    }
                    UnityEngine.GameObject part = new UnityEngine.GameObject(
                        renderer.name);
                    part.transform.SetParent(root.transform, false);
                    part.transform.localPosition = original.transform.InverseTransformPoint(
                        renderer.transform.position);
                    part.transform.localRotation = UnityEngine.Quaternion.Inverse(
                        original.transform.rotation) * renderer.transform.rotation;
                    part.transform.localScale = UnityEngine.Vector3.one;
                    parts.Add(new TendrilPart { Side = side, Object = part,
                        Mesh = mesh, Skin = renderer });
                }
            }

            // GroupScale receives every part's shape. A result of zero or less removes all roots
            // and meshes but still returns true.
            float scale = CreatureBuildRules.GroupScale(parts.ConvertAll(PartShape),
                5f, 0.4f, 1.5f, 4f);
            if (scale <= 0f) {
                foreach (UnityEngine.GameObject root in roots.Values)
                    UnityEngine.Object.Destroy(root);
                foreach (TendrilPart part in parts) {
                    PropMeshes.Remove(part.Mesh);
                    UnityEngine.Object.Destroy(part.Mesh);
                }
                BuildWarning(definitionName, "tendril prop scale could not be"
                    + " computed; retaining visible Serpent body");
                return true;
            }
            // The roots are scaled before the per-part world check below, so that check sees each
            // part's final size.
            foreach (UnityEngine.GameObject root in roots.Values)
                root.transform.localScale = UnityEngine.Vector3.one * scale;

            HashSet<int> sides = new HashSet<int>();
            // Makes one hologram for each donor material and shares it across parts and both
            // sides.
            Dictionary<UnityEngine.Material, UnityEngine.Material> materials
                = new Dictionary<UnityEngine.Material, UnityEngine.Material>();
            foreach (TendrilPart part in parts) {
                int vertices = part.Mesh.vertexCount;
                if (!CreatureBuildRules.ValidWorldProp(
                    vertices,
                    PartShape(part).Diagonal))
                {
                    BuildWarning(definitionName, "tendril prop part " + part.Mesh.name
                        + " has an absurd world size; omitted");
                    UnityEngine.Object.Destroy(part.Object);
                    PropMeshes.Remove(part.Mesh);
                    UnityEngine.Object.Destroy(part.Mesh);
                    continue;
                }
                part.Object.AddComponent<UnityEngine.MeshFilter>().sharedMesh = part.Mesh;
                UnityEngine.Material[] materialsForPart = part.Skin.sharedMaterials;
                for (int index = 0; index < materialsForPart.Length; index++) {
                    if (materialsForPart[index] == null) continue;
                    UnityEngine.Material hologram;
                    if (!materials.TryGetValue(materialsForPart[index], out hologram)) {
                        hologram = TendrilMaterial(materialsForPart[index]);
                        materials.Add(materialsForPart[index], hologram);
                    }
                    materialsForPart[index] = hologram;
                }
                part.Object.AddComponent<UnityEngine.MeshRenderer>().sharedMaterials
                    = materialsForPart;
                sides.Add(part.Side);
            }

            // A root whose parts were all rejected is removed, so no empty tendril object is left
            // on the head.
            foreach (KeyValuePair<int, UnityEngine.GameObject> root in roots) {
                if (!sides.Contains(root.Key)) UnityEngine.Object.Destroy(root.Value);
            }
            return true;
        }

        /// <summary>
        /// Always false while the session is not allowed; otherwise the toggle wins, and the
        /// definition's own flag applies only without one.
        /// </summary>
        private static bool SpawnEnabled(CreatureDef definition)
        {
            if (!CreatureSession.Allowed) return false;
            Setting<bool> toggle;
            if (!Switches.TryGetValue(definition.SettingsKey, out toggle))
                return definition.Enabled;
            return toggle.Value;
        }

        // One spawn entry per definition spawn, kept per spawn system.
        private static void RefreshSpawns(SpawnSystem system)
        {
            // Runs on every UpdateSpawning. The first call for a system builds the list, and later
            // calls only refresh the prefab and enabled state of its entries.
            if (!CreatureSession.Allowed || _definitions == null) return;
            SpawnSystemList list;
            if (!SpawnLists.TryGetValue(system, out list))
            {
                list = system.gameObject.AddComponent<SpawnSystemList>();
                foreach (CreatureDef definition in _definitions)
                {
                    foreach (CreatureSpawnDef spawn in definition.Spawns)
                    {
                        // Entries start disabled and without a prefab. Biome and biome area are
                        // parsed by name with Enum.Parse, which throws on an unknown name.
                        list.m_spawners.Add(new SpawnSystem.SpawnData
                        {
                            m_name = definition.Name,
                            m_enabled = false,
                            m_biome = (Heightmap.Biome)Enum.Parse(typeof(Heightmap.Biome), spawn.Biome),
                            m_spawnChance = spawn.Chance,
                            m_spawnInterval = spawn.Interval,
                            m_maxSpawned = spawn.MaxSpawned,
                            m_groupSizeMin = spawn.GroupMin,
                            m_groupSizeMax = spawn.GroupMax,
                            m_minAltitude = spawn.MinAltitude,
                            m_maxAltitude = spawn.MaxAltitude,
                            m_spawnAtDay = spawn.Day,
                            m_spawnAtNight = spawn.Night,
                            m_inForest = spawn.InForest,
                            m_outsideForest = spawn.OutsideForest,
                            m_minOceanDepth = spawn.MinOceanDepth,
                            m_maxOceanDepth = spawn.MaxOceanDepth,
                            m_biomeArea = (Heightmap.BiomeArea)
                                Enum.Parse(typeof(Heightmap.BiomeArea), spawn.BiomeArea),
                            m_spawnDistance = spawn.SpawnDistance
                        });
                    }
                }
                system.m_spawnLists.Add(list);
                SpawnLists.Add(system, list);
            }

            // index walks the entries in the order they were added. For definitions with 2, 0 and
            // 1 spawns, the first uses entries 0 and 1, the second is skipped, and the third uses
            // entry 2.
            int index = 0;
            foreach (CreatureDef definition in _definitions)
            {
                if (definition.Spawns.Length == 0) continue;
                UnityEngine.GameObject prefab = SpawnPrefabs.Get(definition.Name, Find);
                bool enabled = CreatureBuildRules.Spawnable(prefab != null,
                    Placeholders, definition.Name) && SpawnEnabled(definition);
                // Cold-only spawns are disabled when no cold environment exists. Every such entry
                // receives the same cached list instance.
                List<string> environments = definition.ColdOnly ? ColdEnvironments() : null;
                if (definition.ColdOnly && environments.Count == 0) enabled = false;
                foreach (CreatureSpawnDef _ in definition.Spawns)
                {
                    SpawnSystem.SpawnData data = list.m_spawners[index++];
                    data.m_prefab = prefab;
                    data.m_enabled = enabled;
                    if (definition.ColdOnly)
                    {
                        data.m_requiredEnvironments = environments;
                    }
                }
            }
        }

        /// <summary>
        /// The EnvMan instance the cold list was built from; when it differs from the current one,
        /// the list is rebuilt.
        /// </summary>
        private static EnvMan _coldOwner;
        private static readonly List<string> _coldEnvironments = new List<string>();
        /// <summary>
        /// Rebuilds only when EnvMan.instance differs from the cached owner, and a null instance
        /// gives an empty list. Names of environments marked cold or freezing are collected.
        /// </summary>
        private static List<string> ColdEnvironments()
        {
            if (_coldOwner == EnvMan.instance) return _coldEnvironments;
            _coldOwner = EnvMan.instance;
            _coldEnvironments.Clear();
            if (_coldOwner != null)
            {
                foreach (EnvSetup env in _coldOwner.m_environments)
                {
                    if (env.m_isCold || env.m_isFreezing) _coldEnvironments.Add(env.m_name);
                }
            }
            return _coldEnvironments;
        }

        /// <summary>
        /// Does nothing for names without a look. Otherwise it swaps eye materials on mesh and
        /// skinned renderers, then adds each prop. A prop that fails or throws is warned about, and
        /// the remaining props continue.
        /// </summary>
        private static void DressLook(UnityEngine.GameObject clone, string name)
        {
            CreatureLook look = CreatureLookRules.For(name);
            if (look == null) return;
            UnityEngine.Color color = new UnityEngine.Color(look.R, look.G, look.B, 1f);
            foreach (UnityEngine.Renderer renderer in clone.GetComponentsInChildren<UnityEngine.Renderer>(true))
            {
                if (!(renderer is UnityEngine.MeshRenderer || renderer is UnityEngine.SkinnedMeshRenderer)) continue;
                UnityEngine.Material[] materials = renderer.sharedMaterials;
                bool changed = false;
                for (int index = 0; index < materials.Length; index++)
                {
                    // Only material slot that looks like an eye.
                    if (materials[index] == null || !CreatureLookRules.IsEye(materials[index].name)) continue;
                    materials[index] = EyeMaterial(materials[index], color);
                    changed = true;
                }
                if (changed) renderer.sharedMaterials = materials;
            }
            foreach (LookProp prop in look.Props)
            {
                try
                {
                    string skipped = AddProp(clone, prop);
                    if (skipped != null) BuildWarning(name,
                        "look prop " + prop.Item + " left out: " + skipped);
                }
                catch (Exception e)
                {
                    BuildWarning(name, "look prop " + prop.Item + " left out: " + e.Message);
                }
            }
        }

        /// <summary>
        /// "RightHand", "LeftHand" and "Helmet" map to the equipment joints, giving null without
        /// VisEquipment. Any other name matches the first transform with exactly that name, the
        /// clone root included.
        /// </summary>
        private static UnityEngine.Transform LookJoint(UnityEngine.GameObject clone, string joint)
        {
            VisEquipment vis = clone.GetComponent<VisEquipment>();
            if (joint == "RightHand") return vis == null ? null : vis.m_rightHand;
            if (joint == "LeftHand") return vis == null ? null : vis.m_leftHand;
            if (joint == "Helmet") return vis == null ? null : vis.m_helmet;
            // Otherwise a bone matched by its exact name.
            foreach (UnityEngine.Transform transform
                in clone.GetComponentsInChildren<UnityEngine.Transform>(true))
            {
                if (string.Equals(transform.name, joint, StringComparison.Ordinal)) return transform;
            }
            return null;
        }

        // Returns why the prop was left out, or null when it was added.
        private static string AddProp(UnityEngine.GameObject clone, LookProp prop)
        {
            // Checks run in order: donor, mesh at the path, joint. The mesh and materials are
            // shared with the donor, and the new object takes the joint's layer. Once it exists,
            // it is destroyed before any reason is returned.
            UnityEngine.GameObject donor = Find(prop.Item);
            if (donor == null) return "missing " + prop.Item;
            UnityEngine.Transform source = donor.transform.Find(prop.Path);
            UnityEngine.MeshFilter filter = source == null ? null : source.GetComponent<UnityEngine.MeshFilter>();
            UnityEngine.MeshRenderer renderer = source == null ? null : source.GetComponent<UnityEngine.MeshRenderer>();
            if (filter == null || filter.sharedMesh == null || renderer == null)
                return "no mesh at " + prop.Path;
            UnityEngine.Transform joint = LookJoint(clone, prop.Joint);
            if (joint == null) return "no joint " + prop.Joint;
            UnityEngine.Material[] materials = renderer.sharedMaterials;
            UnityEngine.GameObject look = new UnityEngine.GameObject("MW_Look_" + prop.Item)
                { layer = joint.gameObject.layer };
            look.AddComponent<UnityEngine.MeshFilter>().sharedMesh = filter.sharedMesh;
            look.AddComponent<UnityEngine.MeshRenderer>().sharedMaterials = materials;
            // Native props sit under a scaled hold on the joint and keep their pose relative to
            // the donor's attach root, so they land as they do on the donor item.
            if (prop.Native)
            {
                UnityEngine.Transform attachRoot = donor.transform.Find(CreatureLookRules.AttachRoot(prop.Path));
                float jointScale = CreatureLookRules.JointScale(prop.Scale,
                    joint.lossyScale.x, clone.transform.lossyScale.x);
                if (attachRoot == null || !CreatureLookRules.ValidScale(prop.Scale) || !(jointScale > 0f))
                {
                    UnityEngine.Object.Destroy(look);
                    return "unusable joint scale";
                }
                UnityEngine.GameObject hold = new UnityEngine.GameObject("MW_LookHold") { layer = look.layer };
                hold.transform.SetParent(joint, false);
                hold.transform.localScale = UnityEngine.Vector3.one * jointScale;
                look.transform.SetParent(hold.transform, false);
                look.transform.localPosition = attachRoot.InverseTransformPoint(source.position);
                look.transform.localRotation = UnityEngine.Quaternion.Inverse(attachRoot.rotation) * source.rotation;
                look.transform.localScale = new UnityEngine.Vector3(
                    source.lossyScale.x / attachRoot.lossyScale.x,
                    source.lossyScale.y / attachRoot.lossyScale.y,
                    source.lossyScale.z / attachRoot.lossyScale.z);
                return null;
            }
            // Offset props go to the joint's position in clone space plus the offset, with the
            // given Euler angles and scale. They are then parented to the joint keeping that world
            // pose, so the offset is measured in the clone's frame.
            if (!CreatureLookRules.ValidScale(prop.ScaleX) || !CreatureLookRules.ValidScale(prop.ScaleY)
                || !CreatureLookRules.ValidScale(prop.ScaleZ))
            {
                UnityEngine.Object.Destroy(look);
                return "unusable scale";
            }
            look.transform.SetParent(clone.transform, false);
            look.transform.localPosition = clone.transform.InverseTransformPoint(joint.position)
                + new UnityEngine.Vector3(prop.X, prop.Y, prop.Z);
            look.transform.localRotation = UnityEngine.Quaternion.Euler(prop.Pitch, prop.Yaw, prop.Roll);
            look.transform.localScale = new UnityEngine.Vector3(prop.ScaleX, prop.ScaleY, prop.ScaleZ);
            look.transform.SetParent(joint, true);
            return null;
        }

        /// <summary>
        /// Needs both a weapon look for the attack and a look for the creature. A model copy
        /// replaces the held attach when it can be built, and the look's scale then multiplies
        /// whatever attach remains.
        /// </summary>
        private static void DressAttack(UnityEngine.GameObject item, UnityEngine.Transform held,
            string attackName, string definitionName)
        {
            WeaponLook weapon = CreatureLookRules.Weapon(attackName);
            CreatureLook look = CreatureLookRules.For(definitionName);
            if (weapon == null || look == null) return;
            if (weapon.Model != null)
            {
                UnityEngine.GameObject model = Find(weapon.Model);
                UnityEngine.Transform modelAttach = model == null ? null : model.transform.Find("attach");
                UnityEngine.GameObject copy = modelAttach == null ? null
                    : GeometryCopy(modelAttach, item.transform, "attach");
                if (copy == null)
                {
                    BuildWarning(definitionName, "look weapon " + weapon.Model
                        + " missing; keeping the donor weapon");
                }
                else
                {
                    if (held != null)
                    {
                        // Renamed before the deferred Destroy, so later lookups of "attach" find
                        // the new copy instead.
                        held.name = "attach_replaced";
                        held.gameObject.SetActive(false);
                        UnityEngine.Object.Destroy(held.gameObject);
                    }
                    held = copy.transform;
                }
            }
            if (held == null) return;
            if (CreatureLookRules.ValidScale(weapon.Scale)) held.localScale *= weapon.Scale;
        }

        /// <summary>
        /// Collects the type name of every component, with null for missing scripts, and lets the
        /// rule decide what is not plain geometry.
        /// </summary>
        internal static string NotGeometry(UnityEngine.GameObject root) {
            List<string> names = new List<string>();
            foreach (UnityEngine.Component component
                in root.GetComponentsInChildren<UnityEngine.Component>(true))
                names.Add(component == null ? null : component.GetType().Name);
            return CreatureLookRules.NotGeometry(names);
        }

        /// <summary>
        /// Builds a renderer-only copy of source under parent, named name and using source's local
        /// pose. Only enabled mesh renderers with a mesh whose path up to source is active are
        /// copied, each with its pose relative to source. The copy is returned only when it has
        /// parts and passes NotGeometry; otherwise it is deactivated, destroyed and null is
        /// returned.
        /// </summary>
        internal static UnityEngine.GameObject GeometryCopy(UnityEngine.Transform source,
            UnityEngine.Transform parent, string name)
        {
            UnityEngine.GameObject built = new UnityEngine.GameObject(name);
            if (parent != null) built.layer = parent.gameObject.layer;
            built.transform.SetParent(parent, false);
            built.transform.localPosition = source.localPosition;
            built.transform.localRotation = source.localRotation;
            built.transform.localScale = source.localScale;
            UnityEngine.Vector3 sourceScale = source.lossyScale;
            foreach (UnityEngine.MeshFilter filter in source.GetComponentsInChildren<UnityEngine.MeshFilter>(true))
            {
                UnityEngine.MeshRenderer renderer = filter.GetComponent<UnityEngine.MeshRenderer>();
                if (filter.sharedMesh == null || renderer == null || !renderer.enabled) continue;
                if (!ShownUnder(filter.transform, source)) continue;
                UnityEngine.GameObject part = new UnityEngine.GameObject(filter.name);
                part.layer = built.layer;
                part.transform.SetParent(built.transform, false);
                part.transform.localPosition = source.InverseTransformPoint(filter.transform.position);
                part.transform.localRotation = UnityEngine.Quaternion.Inverse(source.rotation) * filter.transform.rotation;
                UnityEngine.Vector3 partScale = filter.transform.lossyScale;
                part.transform.localScale = new UnityEngine.Vector3(
                    Ratio(partScale.x, sourceScale.x),
                    Ratio(partScale.y, sourceScale.y),
                    Ratio(partScale.z, sourceScale.z));
                part.AddComponent<UnityEngine.MeshFilter>().sharedMesh = filter.sharedMesh;
                UnityEngine.MeshRenderer copy = part.AddComponent<UnityEngine.MeshRenderer>();
                copy.sharedMaterials = renderer.sharedMaterials;
                copy.shadowCastingMode = renderer.shadowCastingMode;
            }
            if (built.transform.childCount > 0 && NotGeometry(built) == null)
                return built;
            built.SetActive(false);
            UnityEngine.Object.Destroy(built);
            return null;
        }

        // A zero source scale gives a ratio of one rather than infinity.
        private static float Ratio(float value, float by)
        {
            // A value of 0.5 over 2 gives 0.25.
            return Mathf.Approximately(by, 0f) ? 1f : value / by;
        }

        /// <summary>
        /// Walks up from node, returning false at the first inactive object. Source itself is not
        /// checked, and when source is not an ancestor the walk runs to the root.
        /// </summary>
        private static bool ShownUnder(Transform node, Transform source)
        {
            while (node != null && node != source)
            {
                if (!node.gameObject.activeSelf) return false;
                node = node.parent;
            }
            return true;
        }

        // A copy of the donor material tinted with the look's colour.
        private static UnityEngine.Material EyeMaterial(UnityEngine.Material donor, UnityEngine.Color color)
        {
            UnityEngine.Material material = new UnityEngine.Material(donor);
            Materials.Add(material);
            if (material.HasProperty("_Color"))
            {
                UnityEngine.Color existing = material.GetColor("_Color");
                // Keeps the donor's alpha and takes only red, green and blue from the look colour.
                material.SetColor("_Color", new UnityEngine.Color(color.r, color.g, color.b, existing.a));
            }
            if (material.HasProperty("_TintColor")) material.SetColor("_TintColor", color);
            if (material.HasProperty("_EmissionColor"))
            {
                // Emission is 1.5 times the colour, so (0.4, 0.2, 0.1) gives (0.6, 0.3, 0.15).
                material.SetColor("_EmissionColor", new UnityEngine.Color(color.r * 1.5f, color.g * 1.5f, color.b * 1.5f, 1f));
                UnityEngine.Rendering.LocalKeyword keyword = material.shader.keywordSpace.FindKeyword("_EMISSION");
                if (keyword.isValid) material.EnableKeyword(ref keyword);
            }
            return material;
        }

        /// <summary>
        /// Returns the blademan prefab only when it was really built, and only when it is a
        /// non-boss character with a MonsterAI and a ZNetView; otherwise null.
        /// </summary>
        internal static UnityEngine.GameObject HeadsmanSummonPrefab()
        {
            UnityEngine.GameObject prefab = Find("MW_OssuaryBlademan");
            if (!CreatureBuildRules.Spawnable(prefab != null, Placeholders, "MW_OssuaryBlademan"))
                return null;
            Character character = prefab.GetComponent<Character>();
            return character != null && !character.IsBoss()
                && prefab.GetComponent<MonsterAI>() != null
                && prefab.GetComponent<ZNetView>() != null ? prefab : null;
        }

        /// <summary>
        /// Shared result buffer for the coffer overlap test. When the count reaches its length of
        /// 32, the spot is treated as blocked.
        /// </summary>
        private static readonly UnityEngine.Collider[] _cofferOverlaps
            = new UnityEngine.Collider[32];

        /// <summary>
        /// Harmony patches. A prefix returning false skips the original, and prefixes that take
        /// __runOriginal return false when an earlier prefix has already skipped it.
        /// </summary>
        private static class Patches
        {
            [HarmonyPatch(typeof(Humanoid), "StartAttack")]
            [HarmonyPostfix]
            private static void CofferBite(Humanoid __instance, bool __result)
            {
                CofferLid lid;
                if (__result && CofferLid.Bodies.Count > 0
                    && CofferLid.Bodies.TryGetValue(__instance, out lid))
                    lid.OnAttackStarted();
            }

            [HarmonyPatch(typeof(Humanoid), "OnAttackTrigger")]
            [HarmonyPrefix]
            private static void CofferBiteReach(Humanoid __instance, Attack ___m_currentAttack, out bool __state)
            {
                // Computes in the prefix whether this trigger would reach the strike, so the
                // postfix can decide after the original has or has not run.
                __state = CofferLid.Bodies.Count > 0
                    && CofferLid.Bodies.ContainsKey(__instance)
                    && CofferMoveRules.TriggerReachesStrike(
                        ___m_currentAttack != null,
                        __instance.GetCurrentWeapon() != null,
                        __instance.IsStaggering(), __instance.IsDead());
            }

            [HarmonyPatch(typeof(Humanoid), "OnAttackTrigger")]
            [HarmonyPostfix]
            private static void CofferBiteHit(Humanoid __instance, bool __state, bool __runOriginal)
            {
                CofferLid lid;
                // PublishesHit weighs the prefix's verdict against whether the original ran before
                // the lid hears of a hit.
                if (CofferMoveRules.PublishesHit(__state, __runOriginal)
                    && CofferLid.Bodies.TryGetValue(__instance, out lid)) lid.OnAttackHit();
            }

            [HarmonyPatch(typeof(DungeonGenerator), "Generate",
                new Type[] { typeof(int), typeof(ZoneSystem.SpawnMode) })]
            [HarmonyPrefix]
            private static void CofferGenerationStart(DungeonGenerator __instance, int seed,
                ZoneSystem.SpawnMode mode, out CofferGeneration __state)
            {
                __state = _cofferGeneration;
                _cofferGeneration = null;
                try
                {
                    if (!CreatureSession.Allowed || _definitions == null
                        || mode == ZoneSystem.SpawnMode.Client) return;
                    CreatureDef definition = _definitions.Find(d => d.Name == "MW_CofferLurker");
                    if (definition == null || !SpawnEnabled(definition)) return;
                    if (__instance.m_themes != Room.Theme.ForestCrypt
                        && __instance.m_themes != Room.Theme.SunkenCrypt) return;
                    ZNetView view = __instance.GetComponent<ZNetView>();
                    ZDO zone = view != null && view.IsOwner() ? view.GetZDO() : null;
                    if (zone == null || zone.GetBool("MW_CofferPlacementRolled", false)) return;
                    if (!CreatureBuildRules.Spawnable(Find(definition.Name) != null,
                        Placeholders, definition.Name)) return;
                    // Rolled once per dungeon.
                    zone.Set("MW_CofferPlacementRolled", true);
                    // The flag is set before the outcome is known, so a later Generate of the same
                    // dungeon ZDO never rolls again, even if this roll places nothing.
                    _cofferGeneration = new CofferGeneration { Dungeon = __instance,
                        Mode = mode, Random = new System.Random(seed) };
                }
                catch (Exception e)
                {
                    _cofferGeneration = null;
                    MwLog.WarnOnce("coffer.CofferGenerationStart", "Crypt Mimic placement skipped: "
                        + e.Message);
                }
            }

            [HarmonyPatch(typeof(DungeonGenerator), "Generate",
                new Type[] { typeof(int), typeof(ZoneSystem.SpawnMode) })]
            [HarmonyFinalizer]
            private static void CofferGenerationEnd(CofferGeneration __state)
            {
                _cofferGeneration = __state;
            }

            [HarmonyPatch(typeof(DungeonGenerator), "PlaceRoom",
                new Type[] { typeof(DungeonDB.RoomData), typeof(Vector3), typeof(Quaternion),
                    typeof(RoomConnection), typeof(ZoneSystem.SpawnMode) })]
            [HarmonyPrefix]
            private static void CofferRoom(DungeonGenerator __instance, DungeonDB.RoomData roomData,
                Vector3 pos, Quaternion rot)
            {
                try
                {
                    if (_cofferGeneration == null
                        || _cofferGeneration.Dungeon != __instance) return;
                    // Cleared for every room, so chests of a non-crypt room never carry over from
                    // the room before.
                    _cofferGeneration.RoomChests.Clear();
                    Room room = roomData.m_prefab.Asset.GetComponent<Room>();
                    if (CryptRoom(room))
                    {
                        foreach (Container chest in room.GetComponentsInChildren<Container>())
                        {
                            if (CryptChest(chest)) _cofferGeneration.RoomChests.Add(chest);
                        }
                    }
                    _cofferGeneration.RoomPosition = pos;
                    _cofferGeneration.RoomRotation = rot;
                }
                catch (Exception e)
                {
                    _cofferGeneration = null;
                    MwLog.WarnOnce("coffer.CofferRoom", "Crypt Mimic placement skipped: "
                        + e.Message);
                }
            }

            [HarmonyPatch(typeof(RandomSpawn), "Randomize")]
            [HarmonyPostfix]
            private static void CofferUnusedSlot(RandomSpawn __instance, DungeonGenerator dg)
            {
                try
                {
                    CofferGeneration generation = _cofferGeneration;
                    if (generation == null || dg != generation.Dungeon
                        || __instance.gameObject.activeSelf
                        || __instance.m_OffObject != null) return;
                    Room room = __instance.GetComponentInParent<Room>();
                    if (!CryptRoom(room)) return;
                    // Loot owns RandomObject; its slot is never a free socket.
                    if (__instance.GetComponentInParent<RandomObject>() != null) return;
                    // The chest's offset from its room is turned into room-local space and then
                    // re-expressed with the recorded room pose, giving its world position and
                    // rotation at the placement.
                    Quaternion localFromWorld = Quaternion.Inverse(room.transform.rotation);
                    foreach (Container chest in __instance.GetComponentsInChildren<Container>(true))
                    {
                        if (!generation.RoomChests.Contains(chest)
                            || !generation.UnusedChests.Add(chest)) continue;
                        generation.Unused.Add(new CofferSlot {
                            Position = generation.RoomPosition + generation.RoomRotation
                                * (localFromWorld * (chest.transform.position - room.transform.position)),
                            Rotation = generation.RoomRotation * localFromWorld * chest.transform.rotation
                        });
                    }
                }
                catch (Exception e)
                {
                    _cofferGeneration = null;
                    MwLog.WarnOnce("coffer.CofferUnusedSlot", "Crypt Mimic placement skipped: "
                        + e.Message);
                }
            }

            [HarmonyPatch(typeof(Container), "Awake")]
            [HarmonyPostfix]
            private static void CofferGeneratedChest(Container __instance)
            {
                try
                {
                    CofferGeneration generation = _cofferGeneration;
                    if (generation == null || !CryptChest(__instance)) return;
                    // Owner-only, like every other dungeon object.
                    ZNetView view = __instance.GetComponent<ZNetView>();
                    if (view == null || !view.IsOwner() || view.GetZDO() == null) return;
                    generation.Generated.Add(__instance);
                }
                catch (Exception e)
                {
                    _cofferGeneration = null;
                    MwLog.WarnOnce("coffer.CofferGeneratedChest", "Crypt Mimic placement skipped: "
                        + e.Message);
                }
            }

            private static bool CofferOnDungeonRoot(CofferGeneration generation, Collider collider)
            {
                // The dungeon's own root collider surrounds everything, so raycasts and overlaps
                // ignore it.
                return collider.gameObject == generation.Dungeon.gameObject;
            }

            private static Room CofferRoomAt(CofferGeneration generation, Vector3 point)
            {
                // Returns the first room whose oriented box holds the point. A room with m_size
                // (10, 6, 10) accepts local offsets of up to 5, 3 and 5.
                foreach (Room room in generation.Dungeon.GetComponentsInChildren<Room>())
                {
                    Vector3 local = Quaternion.Inverse(room.transform.rotation)
                        * (point - room.transform.position);
                    if (Mathf.Abs(local.x) <= room.m_size.x * 0.5f
                        && Mathf.Abs(local.y) <= room.m_size.y * 0.5f
                        && Mathf.Abs(local.z) <= room.m_size.z * 0.5f) return room;
                }
                return null;
            }

            private static bool CofferSpotFree(CofferGeneration generation, Room room,
                float chestY, Vector3 spot, out Vector3 floor)
            {
                // Casts a ray down from one unit above the spot for two units, and the nearest hit
                // that is not the dungeon root becomes the floor. The floor must match the chest's
                // height, lie inside the room and leave the body's space clear.
                floor = spot;
                // Default is the room's own walls/floor; "Default_small" models
                // a chest sat on a table or shelf, "piece" player-built ground.
                int hitMask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece");
                int overlapMask = LayerMask.GetMask("Default", "static_solid",
                    "Default_small", "piece", "piece_nonsolid");
                float best = float.MaxValue;
                bool found = false;
                foreach (RaycastHit hit in Physics.RaycastAll(spot + Vector3.up, Vector3.down,
                    2f, hitMask, QueryTriggerInteraction.Ignore))
                {
                    // The generator's own root collider is not a floor.
                    if (CofferOnDungeonRoot(generation, hit.collider)) continue;
                    if (hit.distance < best)
                    {
                        best = hit.distance;
                        floor = hit.point;
                        found = true;
                    }
                }
                if (!found || !NewCreatureRules.CofferSameFloor(floor.y, chestY))
                    return false;
                // The footprint must lie inside this room.
                Vector3 local = Quaternion.Inverse(room.transform.rotation)
                    * (floor - room.transform.position);
                if (!NewCreatureRules.CofferInsideRoom(local.x, local.z,
                    room.m_size.x, room.m_size.z)) return false;

                // The space the body and its lid take up must be clear.
                float radius = 0.5f;
                // With radius 0.5, the capsule's sphere centres sit 0.8 and 0.7 above the floor.
                Vector3 lower = floor + Vector3.up * (0.3f + radius);
                Vector3 upper = floor + Vector3.up * (1.2f - radius);
                int count = Physics.OverlapCapsuleNonAlloc(lower, upper, radius,
                    _cofferOverlaps, overlapMask, QueryTriggerInteraction.Ignore);
                // A full buffer could hide more colliders, so it counts as blocked, and any
                // collider other than the dungeon root blocks the spot.
                if (count >= _cofferOverlaps.Length) return false;
                for (int i = 0; i < count; i++)
                {
                    if (!CofferOnDungeonRoot(generation, _cofferOverlaps[i])) return false;
                }
                return true;
            }

            private static bool CofferBesideChest(CofferGeneration generation,
                int start, out CofferSlot slot)
            {
                // Tries the generated chests starting at start and wrapping around, so a count of
                // 3 with start 2 visits 2, 0 and 1. Each chest gets up to six offsets, and side is
                // drawn once for them all. A seated spot keeps the chest's rotation.
                slot = null;
                int count = generation.Generated.Count;
                float side = (float)generation.Random.NextDouble();
                // Chests placed earlier in this same pass have colliders only
                // once their next physics step publishes. Sync first so a
                // candidate spot beside another chest is checked against it.
                Physics.SyncTransforms();
                for (int i = 0; i < count; i++)
                {
                    Container chest = generation.Generated[(start + i) % count];
                    if (chest == null || !chest.isActiveAndEnabled) continue;
                    Transform anchor = chest.transform;
                    Room room = CofferRoomAt(generation, anchor.position);
                    if (room == null) continue;
                    for (int attempt = 0; attempt < 6; attempt++)
                    {
                        NewCreatureRules.CofferBesideOffset(attempt, side,
                            (float)generation.Random.NextDouble(),
                            (float)generation.Random.NextDouble(),
                            out float x, out float z);
                        Vector3 guess = anchor.position + anchor.rotation * new Vector3(x, 0f, z);
                        Vector3 seated;
                        if (!CofferSpotFree(generation, room, anchor.position.y, guess, out seated))
                            continue;
                        slot = new CofferSlot { Position = seated, Rotation = anchor.rotation };
                        return true;
                    }
                }
                return false;
            }

            [HarmonyPatch(typeof(DungeonGenerator), "GenerateRooms")]
            [HarmonyPostfix]
            private static void CofferPlace(DungeonGenerator __instance)
            {
                try
                {
                    CofferGeneration attempt = _cofferGeneration;
                    if (attempt == null || attempt.Dungeon != __instance) return;
                    ZNetView view = __instance.GetComponent<ZNetView>();
                    if (view == null || !view.IsOwner() || !CreatureSession.Allowed) return;
                    float roll = (float)attempt.Random.NextDouble();
                    float pick = (float)attempt.Random.NextDouble();
                    NewCreatureRules.CofferSlotKind kind = NewCreatureRules.CofferSlotKindFor(
                        attempt.Unused.Count, attempt.Generated.Count, roll);
                    int index = NewCreatureRules.PickCofferSlot(attempt.Unused.Count,
                        attempt.Generated.Count, roll, pick);
                    if (kind == NewCreatureRules.CofferSlotKind.None || index < 0) return;
                    UnityEngine.GameObject prefab = Find("MW_CofferLurker");
                    if (!CreatureBuildRules.Spawnable(prefab != null, Placeholders,
                        "MW_CofferLurker")) return;
                    CofferSlot slot;
                    if (kind == NewCreatureRules.CofferSlotKind.Unused)
                        slot = attempt.Unused[index];
                    else if (!CofferBesideChest(attempt, index, out slot))
                        return;
                    UnityEngine.GameObject placed = UnityEngine.Object.Instantiate(prefab,
                        slot.Position, slot.Rotation);
                    ZNetView placedView = placed.GetComponent<ZNetView>();
                    // An instance without a network object is destroyed, so nothing is left
                    // behind.
                    if (placedView == null || placedView.GetZDO() == null)
                    {
                        UnityEngine.Object.Destroy(placed);
                        return;
                    }
                    // The yaw is handed to the ambush and the object is made persistent before a
                    // Ghost-mode instance is destroyed.
                    placed.GetComponent<CofferAmbush>()?.SetPlacedYaw(slot.Rotation.eulerAngles.y);
                    placedView.GetZDO().Persistent = true;
                    if (attempt.Mode == ZoneSystem.SpawnMode.Ghost)
                        UnityEngine.Object.Destroy(placed);
                }
                catch (Exception e)
                {
                    _cofferGeneration = null;
                    MwLog.WarnOnce("coffer.CofferPlace", "Crypt Mimic placement skipped: "
                        + e.Message);
                }
            }

            // A waiting ambusher keeps its facing.
            [HarmonyPatch(typeof(Character), "UpdateRotation")]
            [HarmonyPrefix]
            private static bool CofferRotation(Character __instance, ref float __result,
                bool __runOriginal = true)
            {
                // While the ambush holds its facing, the original rotation is skipped and the turn
                // reported is 0.
                if (!__runOriginal) return false;
                CofferAmbush ambush;
                if (!CofferAmbush.Bodies.TryGetValue(__instance, out ambush)
                    || !ambush.HoldFacing()) return true;
                __result = 0f;
                return false;
            }

            // Keeps a dormant mimic still until a visible player comes near or
            // it takes damage.
            [HarmonyPatch(typeof(MonsterAI), "UpdateAI")]
            [HarmonyPrefix]
            private static bool CofferIdle(MonsterAI __instance, ref bool __result,
                bool __runOriginal = true)
            {
                // Handles only live ambush bodies whose ZDO this peer owns; everything else runs
                // vanilla AI. Sleep state is read from the ZDO's awake flag, and damage is judged
                // by health below its maximum, counted only before waking.
                if (!__runOriginal) return false;
                if (!CreatureSession.Allowed || CofferAmbush.Live.Count == 0
                    || !CofferAmbush.Live.Contains(__instance)) return true;
                ZNetView view = __instance.GetComponent<ZNetView>();
                if (view == null || !view.IsOwner() || view.GetZDO() == null) return true;
                ZDO zdo = view.GetZDO();
                bool awake = zdo.GetBool("MW_CofferAwake", false);
                Player woken = awake ? null : CofferWaker(__instance);
                bool damaged;

                if (!awake)
                {
                    Character character = __instance.GetComponent<Character>();
                    damaged = character != null && character.GetHealth() < character.GetMaxHealth();
                }
                else damaged = false;
                // When the body is already awake no waker is sought, so the distance passed is
                // infinity.
                NewCreatureRules.CofferStepResult result = NewCreatureRules.CofferStep(true,
                    awake, woken == null ? float.PositiveInfinity
                        : Vector3.Distance(woken.transform.position,
                            __instance.transform.position), damaged);
                if (result == NewCreatureRules.CofferStepResult.Wake)
                {
                    zdo.Set("MW_CofferAwake", true);
                    // Damage wakes without naming the attacker: the normal
                    // target scan takes over from here.
                    if (NewCreatureRules.CofferTargetsOnWake(damaged, woken != null))
                    {
                        __instance.Alert();
                        CofferSetTarget?.Invoke(__instance, woken);
                    }
                }
                // Any result other than Idle, Wake included, lets the vanilla AI run this frame.
                // Idle stops movement, holds facing, ticks the lid and reports that the AI ran.
                if (result != NewCreatureRules.CofferStepResult.Idle) return true;
                __instance.StopMoving();
                __instance.GetComponent<CofferAmbush>()?.HoldFacing();
                __instance.GetComponent<CofferLid>()?.OwnerTick();
                __result = true;
                return false;
            }

            /// <summary>
            /// Null when MonsterAI has no SetTarget(Character); the null-conditional invoke then
            /// skips targeting.
            /// </summary>
            private static readonly Action<MonsterAI, Character> CofferSetTarget
                = CofferTargetSetter();

            private static Action<MonsterAI, Character> CofferTargetSetter()
            {
                MethodInfo method = AccessTools.Method(typeof(MonsterAI), "SetTarget",
                    new[] { typeof(Character) });
                return method == null ? null
                    : AccessTools.MethodDelegate<Action<MonsterAI, Character>>(method);
            }

            // The nearest player within 6 m that the body can see.
            private static Player CofferWaker(MonsterAI ai)
            {
                // Dead, ghost and fly-mode players are ignored. The comparison is strictly less
                // than, so a player at exactly 6 does not wake the body.
                Player best = null;
                float bestDistance = 6f;
                foreach (Player player in Player.GetAllPlayers())
                {
                    if (player == null || player.IsDead() || player.InGhostMode()
                        || player.InDebugFlyMode()) continue;
                    if (!ai.CanSeeTarget(player)) continue;
                    float distance = Vector3.Distance(player.transform.position,
                        ai.transform.position);
                    if (distance < bestDistance)
                    {
                        best = player;
                        bestDistance = distance;
                    }
                }
                return best;
            }

            [HarmonyPatch(typeof(ZNet), "Awake")]
            [HarmonyPostfix]
            private static void WorldStart(ZNet __instance)
            {
                // File warnings are reset before the lifecycle learns that a world started.
                _files.ResetWarnings();
                Life.WorldStart(__instance.IsServer());
            }

            [HarmonyPatch(typeof(ZNet), "StopAll")]
            [HarmonyPostfix]
            private static void WorldStop()
            {
                Life.WorldStop();
            }

            [HarmonyPatch(typeof(ZNetScene), "Awake")]
            [HarmonyPrefix]
            private static void SceneStarting()
            {
                Life.SceneStarting();
            }

            [HarmonyPatch(typeof(ZNetScene), "CreateDestroyObjects")]
            [HarmonyPrefix]
            [HarmonyPriority(Priority.First)]
            private static bool MayCreateObjects(bool __runOriginal = true)
            {
                // Runs first. Object creation is skipped when an earlier prefix already skipped it
                // or the lifecycle forbids it.
                return __runOriginal && Life.MayCreateObjects();
            }

            [HarmonyPatch(typeof(ZNet), "Save")]
            [HarmonyPrefix]
            [HarmonyPriority(Priority.First)]
            private static bool MaySaveWorld(bool __runOriginal = true)
            {
                // Saving is allowed only while the lifecycle permits it; SaveWorld below is gated
                // the same way.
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
                // The backup is cleared first, so the next world's ReadLocal decodes its own.
                _backupDefinitions = Array.Empty<CreatureDef>();
                Life.SceneDestroyed();
            }

            [HarmonyPatch(typeof(SpawnSystem), "UpdateSpawning")]
            [HarmonyPrefix]
            private static void Spawning(SpawnSystem __instance)
            {
                // Refreshes this system's spawn list before each spawning pass, so toggles and
                // built prefabs take effect there.
                RefreshSpawns(__instance);
            }

            [HarmonyPatch(typeof(SpawnSystem), "OnDestroy")]
            [HarmonyPrefix]
            private static void Destroyed(SpawnSystem __instance)
            {
                SpawnSystemList list;
                // Removes this class's list from a dying system and forgets it, so ClearResources
                // won't touch it again.
                if (!SpawnLists.TryGetValue(__instance, out list)) return;
                __instance.m_spawnLists.Remove(list);
                SpawnLists.Remove(__instance);
                if (list != null) UnityEngine.Object.Destroy(list);
            }

            [HarmonyPatch(typeof(SpawnSystem), "IsSpawnPointGood")]
            [HarmonyPostfix]
            private static void Offshore(SpawnSystem.SpawnData spawn,
                Vector3 spawnPoint, ref bool __result)
            {
                // Applies only to the tendriler and only when the other checks passed. Without a
                // world generator the point is rejected.
                if (!__result || spawn.m_name != "MW_AbyssalTendriler") return;
                WorldGenerator world = WorldGenerator.instance;
                if (world == null)
                {
                    __result = false;
                    return;
                }
                // Offshore samples terrain height at whole-unit offsets around the spawn point.
                __result = NewCreatureRules.Offshore(delegate(int x, int z)
                {
                    return world.GetHeight(spawnPoint + new Vector3(x, 0f, z));
                });
            }

            // Adds the abyssal shield drop when the equipment module is loaded.
            [HarmonyPatch(typeof(CharacterDrop), "GenerateDropList")]
            [HarmonyPostfix]
            [HarmonyPriority(201)]
            private static void TendrilerLoot(CharacterDrop __instance,
                List<KeyValuePair<UnityEngine.GameObject, int>> __result)
            {
                // Skipped when the session is off or the loot rules exclude this roll; the level
                // and a random value decide the shield.
                if (!CreatureSession.Allowed
                    || !LootRules.ShouldApply(Elites.InExtraDropRoll, Elites.DropsSuppressed(__instance))) return;
                if (!EquipmentLoaded
                    || Utils.GetPrefabName(__instance.gameObject) != "MW_AbyssalTendriler")
                    return;
                Character character = __instance.GetComponent<Character>();
                UnityEngine.GameObject shield = Find("MW_ShieldAbyssal");
                if (shield != null && character != null
                    && NewCreatureRules.TendrilerShield(character.GetLevel(), UnityEngine.Random.value))
                    __result.Add(new KeyValuePair<UnityEngine.GameObject, int>(shield, 1));
            }

            // Swaps the spawner's prefab for an enabled crypt creature; the
            // finalizer restores it.
            [HarmonyPatch(typeof(CreatureSpawner), "Spawn")]
            [HarmonyPrefix]
            private static void Crypt(CreatureSpawner __instance,
                out SpawnerPrefab? __state)
            {
                // The original prefab is saved first, so the finalizer restores it in every case,
                // including the early returns below.
                __state = new SpawnerPrefab { Prefab = __instance.m_creaturePrefab };
                if (!CreatureSession.Allowed) return;
                if (_definitions == null || __instance.m_nview == null
                    || !__instance.m_nview.IsOwner()) return;
                string spawner = Utils.GetPrefabName(__instance.gameObject);
                List<CreatureDef> candidates = _definitions.FindAll(d =>
                    SpawnEnabled(d) && Array.IndexOf(d.CryptSpawners, spawner) >= 0);
                if (candidates.Count == 0) return;

                // A spawner counts as interior only inside a location that has an interior. Its
                // dungeon ZDO comes from that location's generator, when the generator carries a
                // ZNetView.
                Location location = Location.GetLocation(
                    __instance.transform.position, true);
                bool interior = Character.InInterior(
                    __instance.transform.position)
                    && location != null
                    && location.m_hasInterior;
                ZNetView dungeonView = interior && location.m_generator != null
                    ? location.m_generator.GetComponent<ZNetView>() : null;
                ZDO dungeon = dungeonView != null
                    ? dungeonView.GetZDO() : null;
                // CryptCandidates receives whether this peer owns the dungeon, a check for each
                // definition's receipt key, and SpawnEnabled.
                candidates = NewCreatureRules.CryptCandidates(candidates,
                    spawner, interior, dungeon != null && dungeonView.IsOwner(),
                    d => dungeon != null
                        && dungeon.GetBool(NewCreatureRules.ReceiptKey(d.Name)),
                    SpawnEnabled);

                // Parallel lists: the chosen index selects the prefab, weight and receipt key
                // together. Candidates that are missing or placeholders are absent from all three.
                List<UnityEngine.GameObject> prefabs = new List<UnityEngine.GameObject>();
                List<float> weights = new List<float>();
                List<string> oncePerDungeon = new List<string>();
                float configured = 0f;
                foreach (CreatureDef definition in candidates)
                {
                    UnityEngine.GameObject prefab = Find(definition.Name);
                    // Unbuilt candidates are simply absent.
                    if (CreatureBuildRules.Spawnable(prefab != null, Placeholders,
                        definition.Name))
                    {
                        prefabs.Add(prefab);
                        weights.Add(definition.CryptWeight);
                        oncePerDungeon.Add(definition.OncePerDungeon
                            ? NewCreatureRules.ReceiptKey(definition.Name) : null);
                        configured += definition.CryptWeight;
                    }
                }
                // The vanilla weight comes from the configured total. A negative pick keeps the
                // spawner's own prefab.
                int chosen = CreatureDefRules.PickCrypt(weights.ToArray(),
                    NewCreatureRules.CryptVanillaWeight(configured), UnityEngine.Random.value);
                if (chosen >= 0)
                {
                    // A once-per-dungeon pick writes its receipt key to the dungeon ZDO.
                    if (oncePerDungeon[chosen] != null)
                        dungeon.Set(oncePerDungeon[chosen], true);
                    __instance.m_creaturePrefab = prefabs[chosen];
                }
            }

            [HarmonyPatch(typeof(CharacterDrop), "GenerateDropList")]
            [HarmonyPostfix]
            [HarmonyPriority(201)]
            private static void HeadsmanLoot(CharacterDrop __instance,
                List<KeyValuePair<UnityEngine.GameObject, int>> __result)
            {
                // Skipped when the session is off or the loot rules exclude this roll. The tier
                // comes from whether the location is on the swamp line and how many bosses the
                // global keys record.
                if (!CreatureSession.Allowed
                    || !LootRules.ShouldApply(Elites.InExtraDropRoll, Elites.DropsSuppressed(__instance))) return;
                if (Utils.GetPrefabName(__instance.gameObject)
                    != "MW_CryptHeadsman") return;

                Vector3 position = __instance.transform.position;
                Location location = Location.GetLocation(position, true);
                string locationName = location != null
                    ? Utils.GetPrefabName(location.gameObject) : null;
                Heightmap.Biome? biome = WorldGenerator.instance?.GetBiome(
                    location != null ? location.transform.position : position);
                bool swampLine = NewCreatureRules.HeadsmanInSwamp(locationName,
                    biome == Heightmap.Biome.Swamp);
                int bosses = LootProgression.Bosses(key =>
                    ZoneSystem.instance != null && ZoneSystem.instance.GetGlobalKey(key));
                int tier = NewCreatureRules.HeadsmanLootTier(swampLine, bosses);
                string metal = NewCreatureRules.HeadsmanMetal(tier);

                // Iron drops follow the tier's metal.
                if (metal != "Iron")
                {
                    UnityEngine.GameObject bronze = Find(metal);
                    // Walks backwards so RemoveAt cannot shift entries not yet visited. When the
                    // tier's metal prefab is missing, Iron entries are removed instead of
                    // replaced.
                    for (int index = __result.Count - 1; index >= 0; index--)
                    {
                        KeyValuePair<UnityEngine.GameObject, int> entry = __result[index];
                        if (entry.Key == null || entry.Key.name != "Iron") continue;
                        if (bronze == null) __result.RemoveAt(index);
                        else __result[index] = new KeyValuePair<UnityEngine.GameObject, int>(
                            bronze, entry.Value);
                    }
                }

                // One further weapon roll only when the equipment module is present.
                if (!EquipmentLoaded) return;
                List<UnityEngine.GameObject> available = new List<UnityEngine.GameObject>();
                foreach (string weapon in NewCreatureRules.HeadsmanWeapons(tier))
                {
                    UnityEngine.GameObject prefab = Find(weapon);
                    if (prefab != null) available.Add(prefab);
                }
                // The weapon pick draws two random values over the weapons of this tier that
                // resolve; a negative pick adds nothing.
                int choice = NewCreatureRules.PickHeadsmanWeapon(available.Count,
                    UnityEngine.Random.value, UnityEngine.Random.value);
                if (choice >= 0) __result.Add(new KeyValuePair<UnityEngine.GameObject, int>(
                    available[choice], 1));
            }

            [HarmonyPatch(typeof(CreatureSpawner), "Spawn")]
            [HarmonyFinalizer]
            private static void CryptDone(CreatureSpawner __instance,
                SpawnerPrefab? __state)
            {
                // As a finalizer it restores the saved prefab even when Spawn throws, so a swap
                // never sticks on the spawner.
                if (__state != null)
                    __instance.m_creaturePrefab = __state.Value.Prefab;
            }

            [HarmonyPatch(typeof(Humanoid), "StartAttack")]
            [HarmonyPrefix]
            private static bool HeadsmanHoldAttack(Humanoid __instance, ref bool __result,
                bool __runOriginal = true)
            {
                // While the headsman's move is busy, StartAttack is skipped and reports that no
                // attack began.
                if (!__runOriginal) return false;
                HeadsmanMoves moves;
                if (HeadsmanMoves.Bodies.Count == 0
                    || !HeadsmanMoves.Bodies.TryGetValue(__instance, out moves) || !moves.Busy)
                    return true;
                __result = false;
                return false;
            }

            [HarmonyPatch(typeof(Humanoid), "StartAttack")]
            [HarmonyPostfix]
            private static void HeadsmanAttackStarted(Humanoid __instance,
                bool __result)
            {
                HeadsmanMoves moves;
                if (HeadsmanMoves.Bodies.Count > 0
                    && HeadsmanMoves.Bodies.TryGetValue(__instance, out moves))
                    moves.OnStarted(__result);
            }

            [HarmonyPatch(typeof(Humanoid), "OnAttackTrigger")]
            [HarmonyPrefix]
            private static bool HeadsmanPoseHit(Humanoid __instance,
                bool __runOriginal = true)
            {
                HeadsmanMoves moves;
                // OnTrigger decides whether the original trigger runs for a headsman body; other
                // bodies run it unchanged.
                return __runOriginal
                    && (HeadsmanMoves.Bodies.Count == 0
                        || !HeadsmanMoves.Bodies.TryGetValue(__instance, out moves)
                        || moves.OnTrigger());
            }

            [HarmonyPatch(typeof(MonsterAI), "UpdateAI")]
            [HarmonyPrefix]
            private static bool HeadsmanMoveTick(MonsterAI __instance, float dt,
                ref bool __result, bool __runOriginal = true)
            {
                // Only the valid owner runs the move. When OwnerTick handles the frame, vanilla
                // UpdateAI is skipped and reported as having run.
                if (!__runOriginal) return false;
                Humanoid humanoid;
                HeadsmanMoves moves;
                if (!CreatureSession.Allowed || HeadsmanMoves.Bodies.Count == 0
                    || (humanoid = __instance.m_character as Humanoid) == null
                    || !HeadsmanMoves.Bodies.TryGetValue(humanoid, out moves)) return true;
                ZNetView instanceOwner = __instance.GetComponent<ZNetView>();
                // Only the owner runs the move; others take the vanilla path.
                if (instanceOwner == null || !instanceOwner.IsValid()
                    || !instanceOwner.IsOwner()) return true;
                if (!moves.OwnerTick(dt)) return true;
                __result = true;
                return false;
            }

            // Thrown axes deal no damage to anything destructible that is not
            // a character; the damage is restored after the hit.
            [HarmonyPatch(typeof(Projectile), "OnHit")]
            [HarmonyPrefix]
            private static void HeadsmanAxeNoEnvironment(Projectile __instance,
                Collider collider, out HitData.DamageTypes? __state)
            {
                // __state stays null unless the damage was zeroed, and the postfix restores only a
                // saved value.
                __state = null;
                if (collider == null) return;
                if (__instance.GetComponent<HeadsmanAxeFlight>() == null) return;
                GameObject hit = Projectile.FindHitObject(collider);
                IDestructible destructible = hit != null ? hit.GetComponent<IDestructible>() : null;
                if (destructible == null || destructible is Character) return;
                __state = __instance.m_damage; __instance.m_damage = default(HitData.DamageTypes);
            }

            [HarmonyPatch(typeof(Projectile), "OnHit")]
            [HarmonyPostfix]
            private static void HeadsmanAxeRestore(Projectile __instance,
                HitData.DamageTypes? __state)
            {
                if (__state != null && __instance != null) __instance.m_damage = __state.Value;
            }

            // Runs for every character, so saved summons are bound again on load.
            [HarmonyPatch(typeof(Character), "Awake")]
            [HarmonyPostfix]
            private static void HeadsmanSummonBind(Character __instance)
            {
                // Bodies whose ZDO carries the summon mark get their summon component again.
                if (!CreatureSession.Allowed
                    || __instance == null || __instance.m_nview == null
                    || !__instance.m_nview.IsValid()) return;
                if (HeadsmanSummons.Marked(__instance.m_nview.GetZDO()))
                    HeadsmanSummon.Ensure(__instance.gameObject);
            }

            [HarmonyPatch(typeof(Humanoid), "StartAttack")]
            [HarmonyPrefix]
            private static bool TendrilerSweepStart(Humanoid __instance,
                ref bool __result,
                bool __runOriginal = true)
            {
                // OnStart may set the result and decides whether the original StartAttack runs;
                // bodies without a sweep pass through.
                return __runOriginal
                    && (TendrilerSweep.Bodies.Count == 0
                        || !TendrilerSweep.Bodies.TryGetValue(__instance, out var sweep)
                        || sweep.OnStart(ref __result));
            }

            [HarmonyPatch(typeof(Humanoid), "StartAttack")]
            [HarmonyPostfix]
            private static void TendrilerSweepStarted(Humanoid __instance,
                bool __result)
            {
                if (TendrilerSweep.Bodies.Count > 0
                    && TendrilerSweep.Bodies.TryGetValue(__instance, out var sweep))
                    sweep.OnStarted(__result);
            }

            [HarmonyPatch(typeof(Humanoid), "OnAttackTrigger")]
            [HarmonyPrefix]
            private static bool TendrilerSweepHit(Humanoid __instance, bool __runOriginal = true)
            {
                return __runOriginal && (TendrilerSweep.Bodies.Count == 0
                    || !TendrilerSweep.Bodies.TryGetValue(__instance, out var sweep)
                    || sweep.OnTrigger());
            }

            [HarmonyPatch(typeof(Humanoid), "EquipBestWeapon")]
            [HarmonyPrefix]
            private static bool TendrilerSweepWeapon(Humanoid __instance,
                bool __runOriginal = true)
            {
                // KeepWeapon decides whether the best-weapon choice runs, so the sweep can keep
                // its equipped item.
                return __runOriginal && (TendrilerSweep.Bodies.Count == 0
                    || !TendrilerSweep.Bodies.TryGetValue(__instance, out var sweep)
                    || sweep.KeepWeapon());
            }

            /// <summary>
            /// Boxed so the prefix can hand the spawner's original prefab to the finalizer through
            /// a nullable __state.
            /// </summary>
            private struct SpawnerPrefab
            {
                public UnityEngine.GameObject Prefab;
            }
        }
    }
}
