/*
 * Tracks which creatures the local player has seen and helped kill, and reads creature prefabs for
 * drop, stat and icon rows. Harmony patches observe sightings, damage and damage-over-time. The
 * creature's owner stores the ids of contributing players as an encoded string on the creature's
 * ZDO. When a creature dies, its owner sends a death RPC to the server. The server reads the
 * stored contributors and sends an award RPC to each contributor's peer, and each client checks
 * the award before recording the kill in the player's custom data. ClearDiscovery resets all of
 * this state when the network starts or stops, when the session is disallowed, and on teardown.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Runtime.CompilerServices;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace CyriBex.Creatures
{
    /// <summary>
    /// The creature compendium's lookup layer. <see cref="GetDropsFor"/> reads the
    /// live <see cref="CharacterDrop"/> of a creature prefab and <see cref="GetBody"/>
    /// reads its <see cref="Character"/>; both return ready-to-render,
    /// already-localised rows.
    /// </summary>
    public static class Compendium
    {
        /// <summary>
        /// Kept so the ledger teardown registered in Init can unpatch everything this class
        /// patched.
        /// </summary>
        private static Harmony _harmony;
        /// <summary>
        /// Both RPC names are registered on the current ZRoutedRpc and later removed by the stable
        /// hash of the name.
        /// </summary>
        private const string DeathRpc = "MW_CreaturesCompendiumDeath";
        private const string AwardRpc = "MW_CreaturesCompendiumAward";
        /// <summary>
        /// ZDO key for the encoded contributor list. The creature's owner writes it in
        /// ReportContribution, and the server reads it in Death.
        /// </summary>
        private static readonly int ContributorsKey = "cyribex.compendium.contributors".GetStableHashCode();
        /// <summary>
        /// ZDO key for the player id a tamed creature last followed. Contributor falls back to it
        /// when the creature has no current follow target.
        /// </summary>
        private static readonly int TameOwnerKey = "cyribex.compendium.tame_owner".GetStableHashCode();
        /// <summary>
        /// The ZRoutedRpc instance the handlers are registered on. It is compared by reference so
        /// that a newly created instance gets registered again.
        /// </summary>
        private static ZRoutedRpc rpc;
        /// <summary>
        /// Server-side credit table keyed by the dead creature's ZDOID. Updated prunes ids whose
        /// ZDO no longer exists.
        /// </summary>
        private static readonly CompendiumCreditRules<ZDOID> Credits = new CompendiumCreditRules<ZDOID>();
        /// <summary>
        /// Prefab names the current local player has already seen, ignoring case. It is cleared
        /// when the local player id changes.
        /// </summary>
        private static readonly HashSet<string> Seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        private static double nextPrune;
        /// <summary>
        /// Set once an update runs while the session is allowed, so a disallowed session clears
        /// state only on the first update after the change.
        /// </summary>
        private static bool active;
        private static long seenPlayer;
        /// <summary>
        /// Throttle for each creature. A weak table does not keep destroyed characters alive.
        /// </summary>
        private static ConditionalWeakTable<Character, SightCheck> SightChecks =
            new ConditionalWeakTable<Character, SightCheck>();
        /// <summary>
        /// Owner-side cache of each creature's contributors, so the ZDO string is rewritten only
        /// when a new player is added.
        /// </summary>
        private static ConditionalWeakTable<Character, HitContributors> HitSources =
            new ConditionalWeakTable<Character, HitContributors>();
        /// <summary>
        /// Award ids already applied, used to reject duplicates. AwardOrder records insertion order
        /// so the set can be capped.
        /// </summary>
        private static readonly HashSet<ZDOID> Awards = new HashSet<ZDOID>();
        private static readonly Queue<ZDOID> AwardOrder = new Queue<ZDOID>();
        /// <summary>
        /// Attributes burning and poison damage-over-time to the players who applied it.
        /// </summary>
        private static readonly BossDamageRules.StatusSources<long> StatusCredit =
            new BossDamageRules.StatusSources<long>();
        /// <summary>
        /// The burning or poison effect whose UpdateStatusEffect is running, so attacker-less
        /// damage during that tick can be credited.
        /// </summary>
        private static StatusEffect tickingStatus;
        /// <summary>
        /// Contributor of the RPC_Damage call in progress, read by the status-effect patches when
        /// damage is added during that call.
        /// </summary>
        private static long statusAttacker;

        public static void Init()
        {
            // Patches and RPCs are set up first. The ledger entry then undoes them in reverse:
            // clear state, unregister the RPCs, unpatch.
            _harmony = new Harmony("miteren.cyribex.creatures.compendium");
            _harmony.PatchAll(typeof(Patches));
            _harmony.PatchAll(typeof(DiscoveryPatches));
            _harmony.PatchAll(typeof(DiscoveryStatusPatches));
            RegisterRpc();
            Core.LedgerTrack.Patch(_harmony, "creatures compendium");
            Core.Ledger.Add("creatures compendium", delegate
            {
                ClearDiscovery();
                UnregisterRpc();
                if (_harmony != null)
                {
                    _harmony.UnpatchSelf();
                    _harmony = null;
                }
            });
        }

        /// <summary>
        /// A monster's death has been committed. On a client the dead ZDO is pushed to
        /// the server first, then the server is asked to credit the contributors.
        /// </summary>
        public static void OnCharacterDied(Character character)
        {
            // Only the owner of the creature's network view reports, so each death is sent by one
            // machine. Players, living characters and invalid views are ignored.
            if (!CreatureSession.Allowed || character == null || character.IsPlayer() || !character.IsDead() ||
                character.m_nview == null || !character.m_nview.IsValid() || !character.m_nview.IsOwner()) return;
            // Re-registers in case the routed RPC instance changed since the last update.
            RegisterRpc();
            if (rpc == null) return;
            ZDO zdo = character.m_nview.GetZDO();
            // A client first pushes its final copy of the dead ZDO to the server over the raw
            // ZDOData RPC. This lets the server read up-to-date health and contributors in Death.
            if (!Server)
            {
                ZDOMan.ZDOPeer server = ZDOMan.instance.GetPeer(rpc.GetServerPeerID());
                if (server == null) return;
                ZPackage data = new ZPackage();
                zdo.Serialize(data);
                ZPackage write = new ZPackage();
                // One entry: a leading 0, then the id, owner and data revisions, owner, position
                // and serialized data, then a closing ZDOID.None.
                write.Write(0); write.Write(zdo.m_uid); write.Write(zdo.OwnerRevision);
                write.Write(zdo.DataRevision); write.Write(zdo.GetOwner());
                write.Write(zdo.GetPosition()); write.Write(data); write.Write(ZDOID.None);
                server.m_peer.m_rpc.Invoke("ZDOData", new object[] { write });
            }
            // On the server itself this routes to its own peer id, so Death runs on both hosts and
            // clients.
            rpc.InvokeRoutedRPC(rpc.GetServerPeerID(), DeathRpc, new object[] { zdo.m_uid });
        }

        /// <summary>The drop table of a creature prefab, one row per drop item.</summary>
        public static List<DropInfo> GetDropsFor(string prefab)
        {
            // Returns an empty list when there is no scene, no prefab, no CharacterDrop, or no
            // entry with a prefab.
            if (ZNetScene.instance != null && !string.IsNullOrEmpty(prefab))
            {
                GameObject prefabObject = ZNetScene.instance.GetPrefab(prefab);
                if (prefabObject != null)
                {
                    CharacterDrop drop = prefabObject.GetComponent<CharacterDrop>();
                    if (drop != null && drop.m_drops != null && drop.m_drops.Count > 0)
                    {
                        List<DropInfo> rows = new List<DropInfo>();
                        foreach (CharacterDrop.Drop entry in drop.m_drops)
                        {
                            if (entry == null || entry.m_prefab == null) continue;
                            ItemDrop item = entry.m_prefab.GetComponent<ItemDrop>();
                            // Uses the item's localised shared name, or the raw token when
                            // Localization is missing. Entries without an ItemDrop fall back to
                            // the prefab name.
                            string name = item != null && item.m_itemData != null && item.m_itemData.m_shared != null
                                ? (Localization.instance != null
                                    ? Localization.instance.Localize(item.m_itemData.m_shared.m_name)
                                    : item.m_itemData.m_shared.m_name)
                                : entry.m_prefab.name;
                            // Chance and amount range are passed through unchanged, and the prefab
                            // name is kept alongside the display name.
                            rows.Add(new DropInfo(name, entry.m_chance, entry.m_amountMin, entry.m_amountMax,
                                entry.m_prefab.name));
                        }
                        if (rows.Count > 0) return rows;
                    }
                }
            }
            return new List<DropInfo>();
        }

        /// <summary>The body stats of a creature prefab: max health and the resistances
        /// that differ from normal. Empty when the prefab cannot be read.</summary>
        public static List<BodyRow> GetBody(string prefab)
        {
            List<BodyRow> rows = new List<BodyRow>();
            GameObject prefabObject = ZNetScene.instance != null && !string.IsNullOrEmpty(prefab)
                ? ZNetScene.instance.GetPrefab(prefab) : null;
            Character character = prefabObject != null ? prefabObject.GetComponent<Character>() : null;
            if (character == null) return rows;

            // Health is rounded with Mathf.RoundToInt, which rounds halves to even. For example,
            // 62.5 shows as "62" and 63.5 as "64".
            rows.Add(new BodyRow(Local("$se_health"),
                Mathf.RoundToInt(character.m_health).ToString(CultureInfo.InvariantCulture), 0));
            // This row's label and values are literal text, not localised.
            rows.Add(new BodyRow("Tameable", prefabObject.GetComponent<Tameable>() != null ? "Yes" : "No", 0));
            HitData.DamageModifiers modifiers = character.m_damageModifiers;
            // Resistances are tried in a fixed order. AddResistance adds a row only when
            // CompendiumRules.Resistance returns a display value.
            AddResistance(rows, "$inventory_blunt", modifiers.m_blunt);
            AddResistance(rows, "$inventory_slash", modifiers.m_slash);
            AddResistance(rows, "$inventory_pierce", modifiers.m_pierce);
            AddResistance(rows, "$inventory_fire", modifiers.m_fire);
            AddResistance(rows, "$inventory_frost", modifiers.m_frost);
            AddResistance(rows, "$inventory_lightning", modifiers.m_lightning);
            AddResistance(rows, "$inventory_poison", modifiers.m_poison);
            AddResistance(rows, "$inventory_spirit", modifiers.m_spirit);
            return rows;
        }

        private static void AddResistance(List<BodyRow> rows, string token, HitData.DamageModifier modifier)
        {
            int order;
            // The modifier is passed by its enum name, and the sort order returned by the rule is
            // stored on the row.
            string display = CompendiumRules.Resistance(modifier.ToString(), out order);
            if (display != null) rows.Add(new BodyRow(Local(token), display, order));
        }

        private static string Local(string token)
        {
            // Localises when Localization exists, then lets DisplayNameRules.Resolve choose
            // between the result and the raw token.
            return Core.DisplayNameRules.Resolve(
                Localization.instance != null ? Localization.instance.Localize(token) : token, token);
        }

        /// <summary>Display icon for a catalogue creature: a bundled sprite, else its trophy
        /// icon, else a baked portrait requested with the head glyph as placeholder.</summary>
        public static Sprite GetCreatureIcon(CreatureDef creature, Action<Sprite> ready = null)
        {
            if (creature == null) return null;
            // The bundled sprite key is "creature-" plus the prefab. The trophy icon is tried only
            // when no bundled sprite exists.
            Sprite sprite = Core.AssetSprites.Get("creature-" + creature.Prefab) ?? GetItemIcon(creature.TrophyPrefab);
            return sprite != null
                ? sprite
                : Core.IconBake.RequestCreature(creature.Prefab, 64, UI.Glyphs.Get("head"), ready);
        }

        /// <summary>Default icon for an item prefab name: tries ObjectDB first (present
        /// on clients), then ZNetScene. Null when the item is not loaded.</summary>
        public static Sprite GetItemIcon(string itemPrefabName)
        {
            if (string.IsNullOrEmpty(itemPrefabName)) return null;
            // ObjectDB is tried first. The scene's prefabs are used when ObjectDB is missing or
            // lacks the item.
            if (ObjectDB.instance != null)
            {
                GameObject itemObject = ObjectDB.instance.GetItemPrefab(itemPrefabName);
                if (itemObject != null)
                {
                    ItemDrop item = itemObject.GetComponent<ItemDrop>();
                    if (item != null && item.m_itemData != null) return Core.ItemIcons.Default(item);
                }
            }
            if (ZNetScene.instance != null)
            {
                GameObject scenePrefab = ZNetScene.instance.GetPrefab(itemPrefabName);
                if (scenePrefab != null)
                {
                    ItemDrop item = scenePrefab.GetComponent<ItemDrop>();
                    if (item != null && item.m_itemData != null) return Core.ItemIcons.Default(item);
                }
            }
            return null;
        }

        /// <summary>Whether the local player has collected the trophy of the prefab.</summary>
        public static bool HasTrophy(string trophyPrefab)
        {
            // Matches the trophy prefab name exactly, case-sensitively, against the local player's
            // trophy list.
            if (string.IsNullOrEmpty(trophyPrefab) || Player.m_localPlayer == null) return false;
            List<string> trophies = Player.m_localPlayer.GetTrophies();
            return trophies != null && trophies.Contains(trophyPrefab);
        }

        private static bool Server { get { return ZNet.instance != null && ZNet.instance.IsServer(); } }

        private static void RegisterRpc()
        {
            // Does nothing when the same instance is already registered. Otherwise the old
            // registration is removed first, so handlers are bound to one instance at a time.
            if (ZRoutedRpc.instance == null || rpc == ZRoutedRpc.instance) return;
            UnregisterRpc();
            rpc = ZRoutedRpc.instance;
            rpc.Register<ZDOID>(DeathRpc, Death);
            rpc.Register<ZPackage>(AwardRpc, Award);
        }

        private static void UnregisterRpc()
        {
            if (rpc == null) return;
            foreach (string name in new[] { DeathRpc, AwardRpc })
                rpc.m_functions.Remove(name.GetStableHashCode());
            rpc = null;
        }

        private static void ClearDiscovery()
        {
            Credits.Clear();
            Awards.Clear(); AwardOrder.Clear(); Seen.Clear(); seenPlayer = 0; nextPrune = 0; active = false;
            // Fresh weak tables drop every creature's sighting throttle and contributor cache at
            // once.
            SightChecks = new ConditionalWeakTable<Character, SightCheck>();
            HitSources = new ConditionalWeakTable<Character, HitContributors>();
            ClearStatusCredit();
        }

        private static bool Creature(ZDO zdo)
        {
            // True only when the ZDO's prefab has a Character that is not a player. Unknown
            // prefabs count as false.
            GameObject prefab = zdo != null && ZNetScene.instance != null
                ? ZNetScene.instance.GetPrefab(zdo.GetPrefab()) : null;
            Character character = prefab != null ? prefab.GetComponent<Character>() : null;
            return character != null && !character.IsPlayer();
        }

        /// <summary>
        /// Maps a player id to the owner of that player's character ZDO by scanning the player
        /// list. Returns 0 when the player is not found, and Death then skips them.
        /// </summary>
        private static long Peer(long player)
        {
            if (ZNet.instance == null || ZDOMan.instance == null) return 0;
            foreach (ZNet.PlayerInfo info in ZNet.instance.GetPlayerList())
            {
                ZDO character = ZDOMan.instance.GetZDO(info.m_characterID);
                if (character != null && character.GetLong(ZDOVars.s_playerID, 0L) == player) return character.GetOwner();
            }
            return 0;
        }

        private static void Death(long sender, ZDOID id)
        {
            try
            {
                // Server-only handler for the death report sent by OnCharacterDied.
                if (!Server || !CreatureSession.Allowed || ZDOMan.instance == null) return;
                ZDO zdo = ZDOMan.instance.GetZDO(id);
                // Accept gets the sender, the ZDO's owner and whether the ZDO is a non-player
                // creature. Health defaults to NaN when unset, and BossDamageRules.Dead decides
                // whether the stored value counts as dead.
                if (zdo == null || !CompendiumCreditRules<ZDOID>.Accept(sender, zdo.GetOwner(), Creature(zdo), true, 1f) ||
                    !BossDamageRules.Dead(zdo.GetFloat(ZDOVars.s_health, float.NaN))) return;
                // Records every stored contributor, then Finish yields the players to credit for
                // this id.
                foreach (long contributor in CompendiumCreditRules<ZDOID>.DecodeContributors(
                    zdo.GetString(ContributorsKey, "")))
                    Credits.Record(id, contributor);
                GameObject prefab = ZNetScene.instance.GetPrefab(zdo.GetPrefab());
                EliteRules.Elite elite = Elites.Read(zdo);
                // Day 0 is sent when there is no EnvMan.
                int day = EnvMan.instance != null ? EnvMan.instance.GetDay() : 0;
                foreach (long player in Credits.Finish(id))
                {
                    long peer = Peer(player);
                    if (peer == 0) continue;
                    ZPackage data = new ZPackage();
                    // The write order must match the read order in Award: id, player, prefab name,
                    // level, encoded mutations, day.
                    data.Write(id); data.Write(player); data.Write(Utils.GetPrefabName(prefab));
                    data.Write(elite.Level); data.Write(MutationRules.Encode(elite.MutationIds)); data.Write(day);
                    rpc.InvokeRoutedRPC(peer, AwardRpc, new object[] { data });
                }
            }
            catch (Exception exception) { Core.MwLog.WarnOnce("compendium.credit", "Compendium kill credit failed: " + exception.Message); }
        }

        private static void Award(long sender, ZPackage package)
        {
            try
            {
                Player local = Player.m_localPlayer;
                // Accepts packages only from the server peer, with a local player present and at
                // most 2048 bytes.
                if (!CreatureSession.Allowed || rpc == null || sender != rpc.GetServerPeerID() || local == null ||
                    package == null || package.Size() > 2048) return;
                ZDOID id = package.ReadZDOID(); long player = package.ReadLong(); string prefab = package.ReadString();
                int level = package.ReadInt(); string mutations = package.ReadString(); int day = package.ReadInt();
                // Rejects awards meant for another player, out-of-range lengths, levels or days,
                // and ids already applied.
                if (id.IsNone() || player != local.GetPlayerID() || prefab.Length == 0 || prefab.Length > 128 ||
                    level < 0 || level > EliteRules.MaxLevel || mutations.Length > 512 || day < 0 || Awards.Contains(id)) return;
                GameObject source = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(prefab) : null;
                // The named prefab must exist and be a Character that is not a Player.
                if (source == null || source.GetComponent<Character>() == null || source.GetComponent<Player>() != null) return;
                Awards.Add(id); AwardOrder.Enqueue(id);
                // The set is capped at 16384 ids. Once more ids than that are added, the oldest is
                // forgotten first.
                if (AwardOrder.Count > 16384) Awards.Remove(AwardOrder.Dequeue());
                // The kill, with its elite level, decoded mutations and day, is stored in the
                // player's custom data.
                CompendiumRules.RecordKill(local.m_customData, prefab, level, MutationRules.Decode(mutations), day);
                if (CompendiumWindow.IsOpen) Core.CompendiumHost.RefreshEntries();
            }
            catch (Exception exception) { Core.MwLog.WarnOnce("compendium.award", "Compendium award failed: " + exception.Message); }
        }

        private static long Contributor(Character attacker)
        {
            // Players credit themselves. A tamed creature credits the player it follows, or else
            // the owner stored under TameOwnerKey. Anything else gives 0, for example an untamed
            // attacker or a null one.
            Player player = attacker as Player; if (player != null) return player.GetPlayerID();
            if (attacker == null || !attacker.IsTamed()) return 0;
            MonsterAI ai = attacker.GetComponent<MonsterAI>();
            GameObject target = ai != null ? ai.GetFollowTarget() : null;
            Player owner = target != null ? target.GetComponent<Player>() : null;
            if (owner != null) return owner.GetPlayerID();
            return attacker.m_nview != null && attacker.m_nview.IsValid() ? attacker.m_nview.GetZDO().GetLong(TameOwnerKey, 0L) : 0;
        }

        private static void ObserveSighting(Character creature)
        {
            Player local = Player.m_localPlayer;
            // Sightings count only for living, non-player creatures that are not dormant, while a
            // local player exists.
            if (!CreatureSession.Allowed || local == null || creature == null || creature.IsPlayer() || creature.IsDead() || CofferLook.Dormant(creature)) return;
            // A different local player id starts a fresh seen set and fresh throttles.
            if (seenPlayer != local.GetPlayerID()) { Seen.Clear(); seenPlayer = local.GetPlayerID(); SightChecks = new ConditionalWeakTable<Character, SightCheck>(); }
            SightCheck check = SightChecks.GetOrCreateValue(creature);
            // After a failed check, the next one waits CreatureSightingRules.CheckSeconds of
            // unscaled time. A creature marked seen is never checked again.
            if (check.Seen || Time.unscaledTime < check.Next) return;
            check.Next = Time.unscaledTime + CreatureSightingRules.CheckSeconds;
            string name = Utils.GetPrefabName(creature.gameObject);
            // A prefab already seen through another instance marks this instance seen without any
            // visibility test.
            if (Seen.Contains(name)) { check.Seen = true; return; }
            Camera camera = Utils.GetMainCamera();
            if (camera == null) return;
            Vector3 target = creature.GetCenterPoint();
            Vector3 viewport = camera.WorldToViewportPoint(target);
            // Visible gets the squared distance from the player to the creature and the viewport
            // coordinates of its centre point.
            if (!CreatureSightingRules.Visible((creature.transform.position - local.transform.position).sqrMagnitude, viewport.x, viewport.y, viewport.z, true)) return;
            // If any of the listed layers blocks the line from the camera to the centre, this
            // check fails and is retried after the interval.
            if (Physics.Linecast(camera.transform.position, target,
                LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain"))) return;
            Seen.Add(name); check.Seen = true;
            // The window is refreshed only when RecordSighting reports a change.
            if (CompendiumRules.RecordSighting(local.m_customData, name, EnvMan.instance != null ? EnvMan.instance.GetDay() : 0) && CompendiumWindow.IsOpen) Core.CompendiumHost.RefreshEntries();
        }

        private static void ClearStatusCredit()
        {
            StatusCredit.Clear(); tickingStatus = null; statusAttacker = 0;
        }

        private static void ReportContribution(Character creature, long player)
        {
            // Player id 0 means nobody to credit. Only the creature's owner writes the ZDO.
            if (player == 0) return;
            ZNetView view = creature.m_nview;
            if (!CreatureSession.Allowed || view == null || !view.IsValid() || !view.IsOwner()) return;
            ZDO zdo = view.GetZDO();
            HitContributors hit = HitSources.GetOrCreateValue(creature);
            long owner = zdo.GetOwner();
            // When ownership has changed, the cache is rebuilt from the ZDO string, so
            // contributors recorded by the previous owner are kept.
            if (hit.Owner != owner)
            {
                hit.Players.Clear(); hit.Owner = owner;
                foreach (long existing in CompendiumCreditRules<ZDOID>.DecodeContributors(zdo.GetString(ContributorsKey, "")))
                    hit.Players.Add(existing);
            }
            // Stops at MaxContributors. A player already present makes Add return false, so the
            // ZDO is not rewritten.
            if (hit.Players.Count >= CompendiumCreditRules<ZDOID>.MaxContributors || !hit.Players.Add(player)) return;
            zdo.Set(ContributorsKey, CompendiumCreditRules<ZDOID>.EncodeContributors(hit.Players));
        }

        private static bool TrackStatus(StatusEffect effect)
        {
            // Status damage is tracked only for non-player characters whose network view this
            // machine owns.
            return CreatureSession.Allowed && effect != null && effect.m_character != null &&
                !effect.m_character.IsPlayer() && effect.m_character.m_nview != null &&
                effect.m_character.m_nview.IsValid() && effect.m_character.m_nview.IsOwner();
        }

        private static class Patches
        {
            /// <summary>
            /// Runs before OnDeath, while the creature is still in the scene.
            /// </summary>
            [HarmonyPatch(typeof(Character), "OnDeath")]
            [HarmonyPrefix]
            private static void OnDeath(Character __instance)
            {
                try { Compendium.OnCharacterDied(__instance); }
                catch (Exception exception) { Core.MwLog.WarnOnce("compendium.death", "Compendium OnDeath error: " + exception.Message); }
            }
        }

        private sealed class SightCheck { public float Next; public bool Seen; }

        /// <summary>
        /// Owner is the ZDO owner the cached Players set was loaded for.
        /// </summary>
        private sealed class HitContributors
        {
            public long Owner;
            public readonly HashSet<long> Players = new HashSet<long>();
        }

        /// <summary>Client sightings, tame ownership and damage contributions.</summary>
        private static class DiscoveryPatches
        {
            /// <summary>
            /// Runs after every health-bar visibility test, feeding the throttled sighting check.
            /// </summary>
            [HarmonyPatch(typeof(EnemyHud), nameof(EnemyHud.TestShow))]
            [HarmonyPostfix]
            private static void Showing(Character c)
            {
                try { Compendium.ObserveSighting(c); }
                catch (Exception exception) { Core.MwLog.WarnOnce("compendium.sighting", "Compendium sighting failed: " + exception.Message); }
            }

            /// <summary>
            /// Stores the followed player as tame owner when a tamed creature, owned here, starts
            /// following a player.
            /// </summary>
            [HarmonyPatch(typeof(MonsterAI), nameof(MonsterAI.SetFollowTarget))]
            [HarmonyPostfix]
            private static void Following(MonsterAI __instance, GameObject go)
            {
                Player followed = go != null ? go.GetComponent<Player>() : null;
                Character creature = __instance.GetComponent<Character>();
                ZNetView view = creature != null ? creature.m_nview : null;
                if (CreatureSession.Allowed && followed != null && creature.IsTamed() && view != null &&
                    view.IsValid() && view.IsOwner()) view.GetZDO().Set(TameOwnerKey, followed.GetPlayerID());
            }

            [HarmonyPatch(typeof(Character), nameof(Character.ApplyDamage))]
            [HarmonyPrefix]
            private static void BeforeDamage(Character __instance, HitData hit, out DamageObservation __state)
            {
                // A Health of -1 marks the hit as not observed, so the postfix does nothing.
                __state = new DamageObservation { Health = -1f };
                if (!CreatureSession.Allowed || __instance.IsPlayer() || __instance.m_nview == null ||
                    !__instance.m_nview.IsValid() || !__instance.m_nview.IsOwner()) return;
                __state.Health = __instance.GetHealth();
                __state.Player = hit != null ? Contributor(hit.GetAttacker()) : 0;
                // Damage with no attacker that arrives while this creature's burning or poison
                // effect is ticking is split among the players who applied it. Fire, spirit and
                // poison amounts are summed for the tick.
                if (hit != null && hit.m_attacker.IsNone() && tickingStatus != null &&
                    ReferenceEquals(tickingStatus.m_character, __instance))
                {
                    List<long> players = new List<long>();
                    StatusCredit.Tick(tickingStatus,
                        hit.m_damage.m_fire + hit.m_damage.m_spirit + hit.m_damage.m_poison,
                        Time.realtimeSinceStartupAsDouble, delegate(long attacker) { players.Add(attacker); });
                    __state.StatusPlayers = players;
                }
            }

            [HarmonyPatch(typeof(Character), nameof(Character.ApplyDamage))]
            [HarmonyPostfix]
            private static void Damaged(Character __instance, DamageObservation __state)
            {
                try
                {
                    // Credit is given only when health actually fell. For example, a hit that
                    // leaves 100 health at 100 credits nobody.
                    if (__state.Health <= 0f || __instance.GetHealth() >= __state.Health) return;
                    ReportContribution(__instance, __state.Player);
                    if (__state.StatusPlayers != null)
                        foreach (long player in __state.StatusPlayers) ReportContribution(__instance, player);
                }
                catch (Exception exception) { Core.MwLog.WarnOnce("compendium.damage", "Compendium damage observation failed: " + exception.Message); }
            }

            [HarmonyPatch(typeof(ZNet), nameof(ZNet.Awake))]
            [HarmonyPostfix]
            private static void Started() { ClearDiscovery(); RegisterRpc(); }

            [HarmonyPatch(typeof(ZNet), nameof(ZNet.StopAll))]
            [HarmonyPostfix]
            private static void Stopped() { ClearDiscovery(); }

            [HarmonyPatch(typeof(ZNet), nameof(ZNet.Update))]
            [HarmonyPostfix]
            private static void Updated()
            {
                RegisterRpc();
                if (!CreatureSession.Allowed) { if (active) ClearDiscovery(); return; }
                active = true;
                // The server prunes credit entries at most every 5 seconds of real time.
                if (!Server || ZDOMan.instance == null || Time.realtimeSinceStartupAsDouble < nextPrune) return;
                nextPrune = Time.realtimeSinceStartupAsDouble + 5;
                Credits.Prune(id => ZDOMan.instance.GetZDO(id) != null);
            }
        }

        /// <summary>
        /// Carries state from the ApplyDamage prefix to its postfix for the same call.
        /// </summary>
        private struct DamageObservation
        {
            public float Health;
            public long Player;
            public List<long> StatusPlayers;
        }

        private static class DiscoveryStatusPatches
        {
            [HarmonyPatch(typeof(Character), nameof(Character.RPC_Damage))]
            [HarmonyPrefix]
            private static void Enter(HitData hit, out long __state)
            {
                // Saves the previous value so nested RPC_Damage calls restore it correctly.
                __state = statusAttacker;
                statusAttacker = CreatureSession.Allowed && hit != null ? Contributor(hit.GetAttacker()) : 0;
            }

            [HarmonyPatch(typeof(Character), nameof(Character.RPC_Damage))]
            [HarmonyFinalizer]
            private static void Exit(long __state) { statusAttacker = __state; }

            [HarmonyPatch(typeof(SE_Burning), nameof(SE_Burning.AddFireDamage))]
            [HarmonyPostfix]
            private static void Fire(SE_Burning __instance, float damage, bool __result)
            {
                // Credits the attacker only when AddFireDamage reports that the damage was added.
                if (__result && TrackStatus(__instance)) StatusCredit.Add(__instance, statusAttacker, damage, Time.realtimeSinceStartupAsDouble);
            }

            [HarmonyPatch(typeof(SE_Burning), nameof(SE_Burning.AddSpiritDamage))]
            [HarmonyPostfix]
            private static void Spirit(SE_Burning __instance, float damage, bool __result)
            {
                if (__result && TrackStatus(__instance)) StatusCredit.Add(__instance, statusAttacker, damage, Time.realtimeSinceStartupAsDouble);
            }

            [HarmonyPatch(typeof(SE_Poison), nameof(SE_Poison.AddDamage))]
            [HarmonyPrefix]
            private static void Poison(SE_Poison __instance, float damage)
            {
                // As a prefix, this compares against the remaining damage before the method
                // changes it. Credit is replaced only when the new dose is at least what is left.
                if (TrackStatus(__instance) && damage >= __instance.m_damageLeft)
                    StatusCredit.Replace(__instance, statusAttacker, damage, __instance.m_damageLeft, Time.realtimeSinceStartupAsDouble);
            }

            [HarmonyPatch(typeof(SE_Burning), nameof(SE_Burning.UpdateStatusEffect))]
            [HarmonyPrefix]
            private static void FireTick(SE_Burning __instance, out StatusEffect __state)
            { __state = tickingStatus; tickingStatus = __instance; }

            [HarmonyPatch(typeof(SE_Burning), nameof(SE_Burning.UpdateStatusEffect))]
            [HarmonyFinalizer]
            private static void FireDone(StatusEffect __state) { tickingStatus = __state; }

            [HarmonyPatch(typeof(SE_Poison), nameof(SE_Poison.UpdateStatusEffect))]
            [HarmonyPrefix]
            private static void PoisonTick(SE_Poison __instance, out StatusEffect __state)
            { __state = tickingStatus; tickingStatus = __instance; }

            [HarmonyPatch(typeof(SE_Poison), nameof(SE_Poison.UpdateStatusEffect))]
            [HarmonyFinalizer]
            private static void PoisonDone(StatusEffect __state) { tickingStatus = __state; }
        }
    }
}
