/*
 * Handles elite-kill effects through a request-and-recheck path. A client asks the server through
 * RelayGift, RelayHarvest or RequestMud. The server rereads the creature's ZDO, its Authority
 * elite record and the sender's right to speak for the owner, and only then routes an RPC back to
 * the player's owner, spawns a node or records a patch. Gift handlers keep timed entries in the
 * shared Gifts and TrainerBuffs lists. Hostile slows are status-effect templates that are built
 * once, registered into ObjectDB and refreshed around tamed aura carriers found by a scan run
 * about once a second. MoveBody moves a character by a capsule-checked teleport that keeps a
 * per-kind retry stamp, and the mud code keeps a server patch set, sends revision-gated snapshots
 * to peers and turns either set into a slow for the local player.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Text;
using BepInEx.Configuration;
using HarmonyLib;
using CyriBex.Core;
using UnityEngine;

namespace CyriBex.Creatures
{
    public static partial class Elites
    {
        /// <summary>
        /// Server handler for a gift request: it reloads the creature and target ZDOs and rereads
        /// the elite record and its live form. It then passes every condition in one call to
        /// GiftDeliveryRules.MayRelay: sender rights, a non-player Character prefab, tame flag,
        /// health, elite flag, mutations, requested id, a living Player target and squared
        /// distance. Missing health values default to positive infinity rather than zero.
        /// </summary>
        private static void RelayGift(long sender, ZDOID creature, ZDOID target, string id)
        {
            try
            {
                // Only the server with an RPC channel and live ZDO and scene managers relays;
                // elsewhere the request is silently dropped.
                if (!Enabled || !ServerAuthority || _rpc == null || ZDOMan.instance == null || ZNetScene.instance == null) return;
                ZDO source = ZDOMan.instance.GetZDO(creature);
                ZDO player = ZDOMan.instance.GetZDO(target);
                // An owner of 0 means no peer holds the player object, so there is nowhere to
                // route the gift.
                if (source == null || player == null || player.GetOwner() == 0L) return;
                GameObject sourcePrefab = ZNetScene.instance.GetPrefab(source.GetPrefab());
                Character character = sourcePrefab == null ? null : sourcePrefab.GetComponent<Character>();
                GameObject playerPrefab = ZNetScene.instance.GetPrefab(player.GetPrefab());
                EliteRules.Elite elite;
                // The elite flag and mutation list come from Authority's record for this creature
                // id and prefab, not from anything the client sent; no record means no gift.
                if (!Authority.TryRead(creature, source.GetPrefab(), out elite)) return;
                elite = Live(elite);
                if (!GiftDeliveryRules.MayRelay(
                    EliteAuthorityRules<ZDOID>.CanRequest(sender, _rpc.GetServerPeerID(), source.GetOwner()),
                    character != null && !character.IsPlayer(),
                    source.GetBool(ZDOVars.s_tamed, false),
                    source.GetFloat(ZDOVars.s_health, float.PositiveInfinity),
                    elite.Is,
                    elite.MutationIds,
                    id,
                    playerPrefab != null && playerPrefab.GetComponent<Player>() != null && EliteTameRules.Alive(player.GetFloat(ZDOVars.s_health, float.PositiveInfinity)),
                    (source.GetPosition() - player.GetPosition()).sqrMagnitude)) return;
                // The send step is handed to GiftReceipts as a callback together with creature,
                // target, id, time, GiftReceiver for the player's owner and DestroyedKillSource;
                // whether it runs is decided there.
                GiftReceipts.TryDeliver(creature, target, id, Time.timeAsDouble, GiftReceiver(player.GetOwner()), DestroyedKillSource, () =>
                {
                    // The owner is read again inside the callback, so the RPC goes to whoever owns
                    // the player at the moment the callback runs.
                    long owner = player.GetOwner();
                    _rpc.InvokeRoutedRPC(owner, GiftRpc, target, id);
                    // M108 also sends the creature's current position in a second RPC, because
                    // OnGift ignores the plain M108 message and OnCartographerGift needs the death
                    // point.
                    if (id == "M108")
                    {
                        _rpc.InvokeRoutedRPC(owner, CartographerGiftRpc, target, source.GetPosition());
                    }
                });
            }
            catch (Exception e)
            {
                MwLog.WarnOnce("elites.gift.relay", "Elite gift relay failed: " + e.Message);
            }
        }

        /// <summary>
        /// Client-side gate shared by both gift handlers: it resolves the target to a local Player
        /// and lets GiftDeliveryRules.Accept weigh the sender against the server peer id,
        /// Owned(player) and the effect switch; null means drop the message.
        /// </summary>
        private static Player GiftRecipient(long sender, ZDOID target, string id)
        {
            if (_rpc == null || ZNetScene.instance == null) return null;
            Player player = ZNetScene.instance.FindInstance(target)?.GetComponent<Player>();
            // A null id makes the switch argument false without calling EffectOn.
            if (!GiftDeliveryRules.Accept(sender, _rpc.GetServerPeerID(), Owned(player), id != null && EffectOn(id), id)) return null;
            return player;
        }

        /// <summary>
        /// Runs the same recipient checks for M108, then passes the death position and the
        /// catalog's A value for M108 to ExploreAround.
        /// </summary>
        private static void OnCartographerGift(long sender, ZDOID target, Vector3 deathPosition)
        {
            try
            {
                if (GiftRecipient(sender, target, "M108") != null)
                {
                    ExploreAround(deathPosition, MutationCatalog.Get("M108").A);
                }
            }
            catch (Exception e)
            {
                MwLog.WarnOnce("elites.gift.map", "Cartographer gift failed: " + e.Message);
            }
        }

        private static void OnGift(long sender, ZDOID target, string id)
        {
            try
            {
                // M108 takes effect only through OnCartographerGift, so its plain gift message
                // does nothing here.
                if (id == "M108") return;
                Player receiver = GiftRecipient(sender, target, id);
                if (receiver == null) return;
                MutationDef def = MutationCatalog.Get(id);
                // M78 and M103 act at once and return before the Gifts list is touched; every
                // other id becomes a timed Gift entry.
                switch (id)
                {
                    case "M78":
                        // Uses a fraction of current stamina: with 80 stamina and A = 0.25,
                        // UseStamina is called with 20.
                        receiver.UseStamina(receiver.GetStamina() * def.A);
                        return;
                    case "M103":
                        // Entries for destroyed players, expired entries and any earlier buff for
                        // this receiver are dropped first, so this path keeps one trainer buff per
                        // receiver; with B = 30 at Time.time 100 the new buff ends at 130.
                        TrainerBuffs.RemoveAll(t => t.Target == null || t.Until <= Time.time || t.Target == receiver);
                        TrainerBuffs.Add(new TrainerState { Target = receiver, Bonus = def.A, Until = Time.time + def.B });
                        return;
                }
                // The same cleanup keyed on receiver and id: different ids stack on one player,
                // while a repeat of the same id restarts its timer from now.
                Gifts.RemoveAll(g => g.Target == null || g.Until <= Time.time || (g.Target == receiver && g.Id == id));
                Gifts.Add(new Gift { Target = receiver, Id = id, Until = Time.time + def.B });
                // Only M120 also removes the status effects named in GiftCleared, looked up by the
                // stable hash of each name.
                if (id != "M120" || receiver.GetSEMan() == null) return;
                foreach (string effect in GiftCleared)
                {
                    receiver.GetSEMan().RemoveStatusEffect(effect.GetStableHashCode(), true);
                }
            }
            catch (Exception e)
            {
                MwLog.WarnOnce("elites.gift.receive", "Elite gift receive failed: " + e.Message);
            }
        }

        /// <summary>
        /// True only while simulation is allowed, for an untamed non-player character whose view
        /// this instance owns and whose elite record lists M127.
        /// </summary>
        private static bool GildedLootCarrier(Character character)
        {
            if (!Enabled || !CreatureSession.Allowed || character == null || character.IsPlayer()) return false;
            if (character.m_nview == null || !character.m_nview.IsValid() || !character.m_nview.IsOwner() || character.IsTamed()) return false;
            return MutationRules.Has(Of(character).MutationIds, "M127");
        }

        /// <summary>
        /// Runs for a dying character. It snaps the death point to the ground height found, lets
        /// HarvestNodeRules.MaySpawn reject non-owners, bases and failed ground probes, then either
        /// relays directly when this instance is the server or hands the dying ZDO to
        /// PushDyingSource and asks the server by RPC.
        /// </summary>
        private static void SpawnHarvestNode(Character dying)
        {
            if (!CreatureSession.Allowed || dying == null || dying.m_nview == null || !dying.m_nview.IsValid()) return;
            if (ZNetScene.instance == null || ZNet.instance == null || ZoneSystem.instance == null) return;
            Vector3 pos = dying.transform.position;
            float height;
            bool solid = ZoneSystem.instance.GetSolidHeight(pos, out height, 1000);
            // A player base area counts if the death point lies within it or within 20 units of
            // it.
            bool inBase = EffectArea.IsPointInsideArea(pos, EffectArea.Type.PlayerBase, 20f) != null;
            if (!HarvestNodeRules.MaySpawn(dying.m_nview.IsOwner(), inBase, solid, height, 0)) return;
            pos.y = height;
            ZDO zdo = dying.m_nview.GetZDO();
            // RPC registration is attempted before _rpc is tested, so the null check below sees
            // its result.
            RegisterRpc();
            if (_rpc == null || ZDOMan.instance == null || zdo == null) return;
            if (ServerAuthority)
            {
                RelayHarvest(_rpc.GetServerPeerID(), zdo.m_uid, pos);
                return;
            }
            PushDyingSource(zdo);
            _rpc.InvokeRoutedRPC(_rpc.GetServerPeerID(), HarvestRequestRpc, zdo.m_uid, pos);
        }

        /// <summary>
        /// Counts harvest nodes near pos: it collects ZDOs from pos's zone and the surrounding area
        /// given by SimulationDistance, then lets CountNear read each node's UntilKey expiry and
        /// x/z. The shared HarvestNearby buffer is cleared before and after, so it holds nothing
        /// between calls.
        /// </summary>
        private static int CountHarvestNodes(Vector3 pos)
        {
            HarvestNearby.Clear();
            ZDOMan.instance.FindSectorObjects(ZoneSystem.GetZone(pos), new SimulationDistance(1, 0, true), HarvestNearby, null);
            int count = HarvestNodeRules.CountNear<ZDO>(HarvestNearby, pos.x, pos.z,
                zdo => zdo.GetLong(HarvestNode.UntilKey, 0L),
                zdo => zdo.GetPosition().x,
                zdo => zdo.GetPosition().z);
            HarvestNearby.Clear();
            return count;
        }

        /// <summary>
        /// Server side of a harvest request. The creature must have an owner the sender may speak
        /// for, must read as dead and must have an Authority elite record listing M107. The
        /// requested point must pass RequestPosition relative to where the server sees the body,
        /// and must not lie below y 0.1.
        /// </summary>
        private static void RelayHarvest(long sender, ZDOID creature, Vector3 pos)
        {
            try
            {
                if (!Enabled || !ServerAuthority || _rpc == null || ZDOMan.instance == null || ZNetScene.instance == null) return;
                ZDO source = ZDOMan.instance.GetZDO(creature);
                EliteRules.Elite elite;
                if (source == null || source.GetOwner() == 0L) return;
                if (!EliteAuthorityRules<ZDOID>.CanRequest(sender, _rpc.GetServerPeerID(), source.GetOwner())) return;
                if (!GiftDeliveryRules.Dead(source.GetFloat(ZDOVars.s_health, float.PositiveInfinity))) return;
                if (!Authority.TryRead(creature, source.GetPrefab(), out elite)) return;
                elite = Live(elite);
                Vector3 offset = pos - source.GetPosition();
                // The offset from the server-side body position is what RequestPosition judges,
                // not the absolute point the client sent.
                if (!elite.Is || !MutationRules.Has(elite.MutationIds, "M107") || !HarvestNodeRules.RequestPosition(offset.x, offset.y, offset.z) || pos.y < 0.1f) return;
                GameObject prefab = ZNetScene.instance.GetPrefab(source.GetPrefab());
                Character character = prefab == null ? null : prefab.GetComponent<Character>();
                if (character == null || character.IsPlayer()) return;
                // The node counter and creator are lambdas, so the zone scan and the spawn happen
                // only if TrySpawn calls them; receipts and refusals are kept per creature, and
                // the node goes to the creature's owner.
                HarvestNodeRules.TrySpawn<ZDOID>(HarvestReceipts, HarvestRefusals, creature, Time.timeAsDouble, true,
                    () => CountHarvestNodes(pos),
                    DestroyedKillSource,
                    () => CreateHarvestNode(pos, source.GetOwner()));
            }
            catch (Exception e)
            {
                MwLog.WarnOnce("elites.harvest.relay", "Harvest node request failed: " + e.Message);
            }
        }

        private static void CreateHarvestNode(Vector3 pos, long owner)
        {
            // Random.Range with int bounds excludes the upper bound, so the index stays inside the
            // array.
            GameObject prefab = ZNetScene.instance.GetPrefab(HarvestPrefabs[UnityEngine.Random.Range(0, HarvestPrefabs.Length)]);
            if (prefab == null)
            {
                // If the random pick does not resolve, the first name that does is used instead;
                // if none resolve, nothing spawns.
                foreach (string name in HarvestPrefabs)
                {
                    prefab = ZNetScene.instance.GetPrefab(name);
                    if (prefab != null) break;
                }
            }
            if (prefab == null) return;
            GameObject node = UnityEngine.Object.Instantiate(prefab, pos, Quaternion.identity);
            ZNetView view = node == null ? null : node.GetComponent<ZNetView>();
            if (view == null || !view.IsValid()) return;
            ZDO zdo = view.GetZDO();
            // Persistence is turned off on both the ZDO and the view.
            zdo.Persistent = false;
            view.m_persistent = false;
            // Expiry is fed the network time in milliseconds, and the result is stored under
            // UntilKey, which CountHarvestNodes reads back with GetLong.
            zdo.Set(HarvestNode.UntilKey, HarvestNodeRules.Expiry(HarvestNodeRules.Millis(ZNet.instance.GetTimeSeconds())));
            zdo.SetOwner(owner);
            HarvestNode.Ensure(node);
        }

        private static List<AuraCarrier> AuraCarriers
        {
            get { return Late.AuraCarriers; }
        }

        private static string HostileSlowName(string id)
        {
            return "MW_TameSlow_" + id;
        }

        /// <summary>
        /// Maps each hostile id to the stable hash of its MW_TameSlow_ name, the key SEMan uses for
        /// add, get and remove.
        /// </summary>
        private static Dictionary<string, int> BuildHostileHashes()
        {
            Dictionary<string, int> hashes = new Dictionary<string, int>();
            foreach (string id in HostileEffectIds)
            {
                hashes.Add(id, HostileSlowName(id).GetStableHashCode());
            }
            return hashes;
        }

        private static int HostileHash(string id)
        {
            int hash;
            // Unknown ids yield 0 instead of throwing.
            return HostileHashes.TryGetValue(id, out hash) ? hash : 0;
        }

        private static void EnsureHostileSlows()
        {
            // A non-empty template list means the templates already exist, so they are built only
            // once until ClearHostileSlowTemplates empties it.
            if (HostileSlowTemplates.Count != 0) return;
            foreach (string id in HostileEffectIds)
            {
                HostileSlow slow = ScriptableObject.CreateInstance<HostileSlow>();
                slow.name = HostileSlowName(id);
                slow.Id = id;
                // M78 and M83 last 3 seconds and the other ids 2; RefreshHostileAuras re-adds aura
                // effects while a target stays in range.
                slow.m_ttl = id == "M78" || id == "M83" ? 3f : 2f;
                HostileSlowTemplates.Add(slow);
            }
        }

        /// <summary>
        /// Templates are created first and then registered into ObjectDB's status-effect list
        /// through HostileSlowLists, so AddStatusEffect by hash can find them.
        /// </summary>
        private static void RegisterHostileSlows(ObjectDB db)
        {
            if (db == null || db.m_StatusEffects == null) return;
            EnsureHostileSlows();
            HostileSlowLists.Register(db.m_StatusEffects, HostileSlowTemplates);
        }

        /// <summary>
        /// Active hostile slows are removed from every character and the templates unregistered
        /// before they are destroyed. Resetting _auraScan to negative infinity forces a fresh
        /// carrier scan on the next refresh.
        /// </summary>
        private static void ClearHostileSlowTemplates()
        {
            foreach (Character character in Character.GetAllCharacters())
            {
                if (character == null || character.GetSEMan() == null) continue;
                foreach (string id in HostileEffectIds)
                {
                    character.GetSEMan().RemoveStatusEffect(HostileHash(id), false);
                }
            }
            HostileSlowLists.Clear(HostileSlowTemplates);
            foreach (StatusEffect template in HostileSlowTemplates)
            {
                UnityEngine.Object.Destroy(template);
            }
            HostileSlowTemplates.Clear();
            AuraCarriers.Clear();
            _auraScan = float.NegativeInfinity;
        }

        private static void AddWindedEnd(Character source, Character killer)
        {
            // The killer must be alive and MayAffect must allow the source to affect it.
            if (killer != null && !killer.IsDead() && MayAffect(source, killer))
            {
                AddHostileSlow(killer, "M78");
            }
        }

        private static void AddHostileSlow(Character target, string id)
        {
            // The target must pass TameMayHit, have a SEMan and the effect must be switched on;
            // the effect is added by its hash.
            if (target == null || !TameMayHit(target) || target.GetSEMan() == null || !EffectOn(id)) return;
            target.GetSEMan().AddStatusEffect(HostileHash(id), true, 0, 0f, -1);
        }

        /// <summary>
        /// Called per target, but the list of carriers is rebuilt only when a second of game time
        /// has passed since the last scan. It keeps living tamed characters with any HostileAuraIds
        /// mutation, with their ids and raw mutation string. Each carrier within an aura's radius
        /// (mutation value 1) then adds or refreshes the slow, and writes source, radius and
        /// strength (value 0) onto the live effect.
        /// </summary>
        private static void RefreshHostileAuras(Character target)
        {
            if (Time.time >= _auraScan)
            {
                _auraScan = Time.time + 1f;
                AuraCarriers.Clear();
                foreach (Character character in Character.GetAllCharacters())
                {
                    if (character == null || character.IsDead() || !character.IsTamed()) continue;
                    EliteRules.Elite elite = Of(character);
                    foreach (string id in HostileAuraIds)
                    {
                        if (!MutationRules.Has(elite.MutationIds, id)) continue;
                        AuraCarriers.Add(new AuraCarrier
                        {
                            Source = character,
                            Raw = SourceData(character)?.GetString(MutationsKey, ""),
                            Ids = elite.MutationIds
                        });
                        // One carrier entry per character even when several aura ids match; the
                        // loop below handles every id.
                        break;
                    }
                }
            }
            if (!TameMayHit(target) || target.GetSEMan() == null) return;
            foreach (AuraCarrier carrier in AuraCarriers)
            {
                Character source = carrier.Source;
                if (source == null || source.IsDead() || !source.IsTamed() || !MayAffect(source, target)) continue;
                // Squared distances avoid a square root: a carrier 4 units away gives 16, inside a
                // 5-unit radius whose square is 25.
                float distance = (source.transform.position - target.transform.position).sqrMagnitude;
                foreach (string id in HostileAuraIds)
                {
                    if (!EffectOn(id) || !MutationRules.Has(carrier.Ids, id)) continue;
                    float radius = MutationRules.Value(carrier.Ids, id, 1);
                    if (distance > radius * radius) continue;
                    SEMan seman = target.GetSEMan();
                    int hash = HostileHash(id);
                    seman.AddStatusEffect(hash, true, 0, 0f, -1);
                    // The instance fetched after adding is the one on this SEMan, so the
                    // per-carrier values land on it; a result that is not a HostileSlow skips this
                    // id.
                    HostileSlow slow = seman.GetStatusEffect(hash) as HostileSlow;
                    if (slow == null) continue;
                    slow.Source = source;
                    slow.SourceId = SourceIdentity(source);
                    slow.Raw = carrier.Raw;
                    slow.Radius = radius;
                    slow.Strength = MutationRules.Value(carrier.Ids, id, 0);
                }
            }
        }

        private static float HostileCut(Character target, string id)
        {
            // Returns 0 when the target, its SEMan, the effect or its Active check is missing,
            // otherwise the strength the last aura refresh wrote.
            HostileSlow slow = target?.GetSEMan()?.GetStatusEffect(HostileHash(id)) as HostileSlow;
            if (slow == null || !slow.Active(target)) return 0f;
            return slow.Strength;
        }

        private static float HostileAttackDelay(Character target)
        {
            // Converts the M64 strength into an attack delay through HostileSlowRules.
            return HostileSlowRules.AttackDelay(HostileCut(target, "M64"));
        }

        private static MoveSpace MoveQueries
        {
            // Created on first use and reused for every move.
            get { return _moveQueries ?? (_moveQueries = new MoveSpace()); }
        }

        private static int MoveMask
        {
            get
            {
                // Zero doubles as the not-yet-computed marker, so GetMask runs once unless it
                // returns zero.
                if (_moveMask != 0) return _moveMask;
                return _moveMask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain", "blocker", "vehicle");
            }
        }

        private static int GroundMask
        {
            get { return _groundMask != 0 ? _groundMask : _groundMask = LayerMask.GetMask("terrain"); }
        }

        // One owner-authoritative rigid-body move for any carrier; false means
        // try again later.
        private static bool MoveBody(Character character, Vector3 to, int kind, out Vector3 landed)
        {
            // The out value is preset so every early false still assigns it; on success it becomes
            // the adjusted point.
            landed = to;
            // No simulation means no authority, body, or ZDO write.
            if (!CreatureSession.Allowed) return false;
            if (character == null || character.m_nview == null || !character.m_nview.IsValid()) return false;
            ZDO zdo = character.m_nview.GetZDO();
            if (zdo == null) return false;
            // Each kind has its own slot in the character's MoveRefused array. The slot is stamped
            // with the attempt time before trying and reset to negative infinity after success, so
            // only failed attempts delay the next try of that kind.
            float[] refused = Combats.GetOrCreateValue(character).MoveRefused;
            if (!MutationMoveRules.MayRetry(Time.time, refused[kind])) return false;
            refused[kind] = Time.time;

            Vector3 start = character.transform.position;
            Vector3 point = to;
            if (!character.IsFlying())
            {
                if (ZoneSystem.instance == null) return false;
                float ground;
                // The probe point is lifted 2 units above the planned y; water is sampled only
                // when solid ground was found.
                bool dry = ZoneSystem.instance.GetSolidHeight(new Vector3(to.x, to.y + 2f, to.z), out ground, 0);
                // The dry ground probe cannot see lake and river
                // water, so a swimmer whose plan would stand at the surface
                // is refused before the body and its ZDO are written.
                float water = dry ? Floating.GetLiquidLevel(new Vector3(to.x, ground, to.z), 0f, LiquidType.All) : 0f;
                if (!MutationMoveRules.MayLand(dry, ground, to.y, water, character.m_swimDepth)) return false;
                // Walkers stand 0.1 above the ground height found; flyers get a height FlyerHeight
                // picks from ground height and the planned y.
                point.y = ground + 0.1f;
            }
            else if (ZoneSystem.instance != null) point.y = MutationMoveRules.FlyerHeight(ZoneSystem.instance.GetGroundHeight(point), point.y);

            // Refuse the move outright when the carrier's own capsule at the
            // destination overlaps a solid collider.
            CapsuleCollider capsule = character.GetCollider();
            if (capsule == null || !capsule.enabled) return false;
            Transform provider = capsule.transform;
            Vector3 scale = provider.lossyScale;
            Vector3 axis = capsule.direction == 0 ? provider.right : capsule.direction == 2 ? provider.forward : provider.up;
            // The capsule direction (0 x, 1 y, 2 z) chooses which lossy-scale component stretches
            // its length. The other two components go to CapsuleSize as width and depth, which
            // returns the world radius and the span from the centre to each end point.
            float size = capsule.direction == 0 ? scale.x : capsule.direction == 2 ? scale.z : scale.y;
            float width = capsule.direction == 0 ? scale.y : scale.x;
            float depth = capsule.direction == 2 ? scale.y : scale.z;
            float radius;
            float span;
            MutationMoveRules.CapsuleSize(capsule.height, capsule.radius, size, width, depth, out radius, out span);
            // Written as !(radius > 0f) so a NaN radius is refused as well.
            if (!(radius > 0f)) return false;
            Vector3 center = provider.TransformPoint(capsule.center);
            Vector3 bottom = center - axis * span, top = center + axis * span;
            Vector3 delta = point - start;
            MoveVec step = new MoveVec(delta.x, delta.y, delta.z);
            // MoveQueries is bound to this character's transform, body and capsule for the checks
            // and released in finally even if a check throws.
            MoveQueries.Bind(character.transform, character.m_body, capsule, bottom, top, radius);
            bool moved;
            try
            {
                // TryMoveBody receives ownership, liveness and squared move length, plus three
                // callbacks: a swept path check from the current capsule along step, a landing
                // check at its end, and the write that sets transform, body and ZDO position
                // together.
                moved = MutationMoveRules.TryMoveBody(character.m_nview.IsOwner(), !character.IsDead(), delta.sqrMagnitude,
                    () => MoveClearanceRules.PathClear(MoveQueries, new MoveVec(bottom.x, bottom.y, bottom.z), new MoveVec(top.x, top.y, top.z), radius, step),
                    () => MoveClearanceRules.LandingClear(MoveQueries, step),
                    () =>
                {
                    character.transform.position = point;
                    if (character.m_body != null)
                    {
                        character.m_body.position = point;
                        // Velocity is zeroed so the body keeps no momentum from before the move.
                        character.m_body.linearVelocity = Vector3.zero;
                    }
                    zdo.SetPosition(point);
                });
            }
            finally { MoveQueries.Release(); }
            if (!moved) return false;
            // Success clears this kind's retry stamp, so the next request of the same kind is not
            // delayed.
            refused[kind] = float.NegativeInfinity;
            landed = point;
            BaseAI ai = character.GetBaseAI();
            if (ai != null)
            {
                // MoveTowards and MoveTo keep a live path above and below the
                // caller's block, so one probe would resurrect the ignored
                // target on the next frame.
                ai.m_lastFindPathTime = float.NegativeInfinity;
            }
            return true;
        }

        private static ConditionalWeakTable<Character, MudboundWalk> MudOwners
        {
            get { return Late.MudOwners; }
            set { Late.MudOwners = value; }
        }

        private static double MudNow
        {
            get
            {
                if (ZNet.instance == null) return 0d;
                // Network time in seconds: a tick is 100 ns, so 1e7 ticks make one second; it is 0
                // when no ZNet exists.
                return ZNet.instance.GetTime().Ticks / 1e7;
            }
        }

        private static void InitMudbound()
        {
            // The host survives scene loads and carries MudDriver; the Ledger entry clears all mud
            // state and destroys the host when it runs.
            GameObject host = new GameObject("CyriBex.Mudbound");
            UnityEngine.Object.DontDestroyOnLoad(host);
            host.AddComponent<MudDriver>();
            LedgerTrack.Object(host, "creatures mudbound");
            Ledger.Add("creatures mudbound state", () =>
            {
                ClearMudbound();
                UnityEngine.Object.Destroy(host);
            });
        }

        private static void ClearMudbound()
        {
            MudPatches.Clear();
            MudReceived.Clear();
            // The weak tables are replaced rather than emptied, and the host state restarts, so
            // per-peer throttles and revisions start over.
            MudOwners = new ConditionalWeakTable<Character, MudboundWalk>();
            MudPeers = new ConditionalWeakTable<ZRpc, MudPeer>();
            MudHost = new MudPeer();
            _mudScene = null;
            _mudNext = _mudSync = 0f;
        }

        private static bool MudSource(ZDOID id, out ZDO zdo)
        {
            zdo = ZDOMan.instance?.GetZDO(id);
            return MudSource(zdo);
        }

        private static bool MudSource(ZDO zdo)
        {
            EliteRules.Elite elite;
            // Mud comes only from an untamed, living creature with an Authority elite record that
            // lists M129.
            return zdo != null
                && !zdo.GetBool(ZDOVars.s_tamed, false)
                && EliteTameRules.Alive(zdo.GetFloat(ZDOVars.s_health, float.PositiveInfinity))
                && Authority.TryRead(zdo.m_uid, zdo.GetPrefab(), out elite)
                && elite.Is
                && MutationRules.Has(elite.MutationIds, "M129");
        }

        private static void PruneMud(double now)
        {
            // Besides the time check Prune makes, a patch stays only while its source qualifies
            // and is still owned by the peer that made it.
            MudPatches.Prune(now, patch =>
            {
                ZDO zdo;
                return MudSource(patch.Source, out zdo) && zdo.GetOwner() == patch.Owner;
            });
        }

        /// <summary>
        /// One RPC with two uses: ZDOID.None asks for a snapshot, and any other id asks to add a
        /// patch for that creature at the sender's floor height. A peer's state lives in a weak
        /// table keyed by its ZRpc, and the server's own requests use MudHost; any other unknown
        /// sender is ignored.
        /// </summary>
        private static void RequestMud(long sender, ZDOID id, float floorY)
        {
            if (!Enabled || !MutationOn("M129") || !ServerAuthority || _rpc == null) return;
            try
            {
                double now = MudNow;
                if (sender == 0L) return;
                ZNetPeer peer = ZNet.instance.GetPeer(sender);
                if (peer == null && sender != _rpc.GetServerPeerID()) return;
                MudPeer state = peer != null ? MudPeers.GetOrCreateValue(peer.m_rpc) : MudHost;
                if (id == ZDOID.None)
                {
                    // Snapshot requests are limited to one per 0.5 s per peer; SendSnapshot then
                    // decides from revisions, count, time and ResendAt whether anything is sent.
                    if (Time.time < state.Next) return;
                    state.Next = Time.time + 0.5f;
                    PruneMud(now);
                    if (!MudboundRules.SendSnapshot(state.Revision, MudPatches.Revision, MudPatches.Active.Count, Time.time, state.ResendAt)) return;
                    // Layout is count, then per patch source, owner, sequence, position and until,
                    // the order ReceiveMud reads.
                    ZPackage package = new ZPackage();
                    package.Write(MudPatches.Active.Count);
                    foreach (MudboundPatches<ZDOID>.Patch patch in MudPatches.Active)
                    {
                        package.Write(patch.Source);
                        package.Write(patch.Owner);
                        package.Write(patch.Sequence);
                        package.Write(new Vector3(patch.X, patch.Y, patch.Z));
                        package.Write(patch.Until);
                    }
                    _rpc.InvokeRoutedRPC(sender, MudSnapshotRpc, package);
                    state.Revision = MudPatches.Revision;
                    state.ResendAt = Time.time + 3f;
                    return;
                }
                // The per-peer admission limit and the per-source attempt check run before the ZDO
                // is even looked up.
                if (!state.Admission.Try(Time.timeAsDouble, MudPatches.Active.Count)) return;
                if (!MudPatches.CanAttempt(id, now)) return;
                ZDO zdo = ZDOMan.instance?.GetZDO(id);
                if (zdo == null) return;
                Vector3 position = zdo.GetPosition();
                if (!MudPatches.CanAdd(id, sender, now, position.x, floorY, position.z)) return;
                bool source = MudSource(zdo);
                // Only the creature's current owner may place its mud, and only while the creature
                // is untamed, alive and a mud source.
                if (sender != zdo.GetOwner()) return;
                if (zdo.GetBool(ZDOVars.s_tamed, false)) return;
                if (!EliteTameRules.Alive(zdo.GetFloat(ZDOVars.s_health, float.PositiveInfinity))) return;
                if (!source) return;
                if (!MudboundRules.CanRequest(Enabled && MutationOn("M129"), ServerAuthority, sender, zdo.GetOwner(), source, zdo.GetBool(ZDOVars.s_tamed, false), source, floorY, position.y)) return;
                // Pruning right before TryAdd means the add sees only patches whose sources still
                // qualify.
                PruneMud(now);
                MudPatches.TryAdd(id, sender, now, position.x, floorY, position.z);
            }
            catch (Exception e)
            {
                MwLog.WarnOnce("creatures.mud.request", "Mud patch request failed: " + e.Message);
            }
        }

        /// <summary>
        /// Client side of the snapshot: only packets CanReceive accepts are read, and at most 64
        /// entries. One malformed entry discards the whole packet, while expired entries are
        /// skipped, and MudReceived is replaced only after a full parse, so a rejected packet
        /// leaves the previous list in place.
        /// </summary>
        private static void ReceiveMud(long sender, ZPackage packet)
        {
            if (_rpc == null || packet == null) return;
            if (!MudboundRules.CanReceive(Enabled && MutationOn("M129"), ServerAuthority, sender, _rpc.GetServerPeerID(), packet.Size())) return;
            try
            {
                int count = packet.ReadInt();
                if (count < 0 || count > 64) return;
                double now = MudNow;
                List<MudboundPatches<ZDOID>.Patch> received = new List<MudboundPatches<ZDOID>.Patch>(count);
                for (int i = 0; i < count; i++)
                {
                    ZDOID source = packet.ReadZDOID();
                    long owner = packet.ReadLong();
                    long sequence = packet.ReadLong();
                    Vector3 position = packet.ReadVector3();
                    double until = packet.ReadDouble();
                    if (source == ZDOID.None || owner == 0L || sequence <= 0L) return;
                    // Expiry may run at most one second past Lifetime from now: with Lifetime 10
                    // and now 100, until 111.5 is rejected, 110.5 is kept and 99 is skipped.
                    if (!MudboundRules.Finite(until) || until > now + MudboundRules.Lifetime + 1d) return;
                    if (!MudboundRules.Finite(position.x) || !MudboundRules.Finite(position.y) || !MudboundRules.Finite(position.z)) return;
                    if (until <= now) continue;
                    received.Add(new MudboundPatches<ZDOID>.Patch
                    {
                        Source = source,
                        Owner = owner,
                        Sequence = sequence,
                        X = position.x,
                        Y = position.y,
                        Z = position.z,
                        Until = until
                    });
                }
                MudReceived.Clear();
                MudReceived.AddRange(received);
            }
            catch (Exception e)
            {
                MwLog.WarnOnce("creatures.mud.snapshot", "Mud patch snapshot rejected: " + e.Message);
            }
        }

        private static float MudSlow(Character target)
        {
            // Only the local, living player is slowed.
            if (!Enabled || !MutationOn("M129") || target == null || target != Player.m_localPlayer || target.IsDead()) return 0f;
            double now = MudNow;
            Vector3 position = target.transform.position;
            IReadOnlyList<MudboundPatches<ZDOID>.Patch> patches;
            // The server reads its own patch set, and other instances read the last snapshot
            // received.
            if (ServerAuthority) patches = MudPatches.Active;
            else patches = MudReceived;
            foreach (MudboundPatches<ZDOID>.Patch patch in patches)
            {
                if (!MudboundRules.Valid(patch.X, patch.Y, patch.Z, patch.Until, now)) continue;
                if (!MudboundRules.Contains(position.x - patch.X, position.y - patch.Y, position.z - patch.Z)) continue;
                ZDO zdo = ZDOMan.instance?.GetZDO(patch.Source);
                // A patch slows only while its source ZDO is loaded here, untamed and still owned
                // by the patch's owner; the first match returns the fixed Slow value.
                if (zdo != null && !zdo.GetBool(ZDOVars.s_tamed, false) && zdo.GetOwner() == patch.Owner)
                {
                    return MudboundRules.Slow;
                }
            }
            return 0f;
        }
    }
}
