/*
 * Runs three boss aspects on top of the game's networked objects: a periodic ground stomp, delayed
 * repeats of a boss's projectile and area attacks, and a trail of elemental ground hazards. Each
 * aspect keeps its schedule in the boss's ZDO as ticks (seconds times 1e7), mostly written by the
 * boss's owner, while every client reads those values to draw effects and to apply hits to the
 * local player. Echoes pass through the server, which rate-limits and grants each queued attack
 * before the owner replays it from a stored copy or from a weapon rebuilt out of inventory. Static
 * context fields mark which boss, and whether an echo, is behind objects spawned during a replay
 * or a wrapped spawn coroutine, and they are saved and restored around each such scope.
 */
using BepInEx;
using BepInEx.Bootstrap;
using HarmonyLib;
using CyriBex.Core;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace CyriBex.Creatures
{
    public static partial class BossAspects
    {
        /// <summary>
        /// Drives the stomp cycle. The owner keeps EarthshakerNextKey as the next stomp time and,
        /// once the windup begins, copies it into EarthshakerDueKey. Every client then reacts to
        /// that published stamp once for the warning and once for the impact, tracked per boss in
        /// Stomps.
        /// </summary>
        static void TickEarthshaker(Character boss, string selection)
        {
            var zdo = boss.m_nview.GetZDO();
            if (boss.IsDead() || !BossAspectRules.Has(selection, "Earthshaker"))
            {
                // When the aspect ends or the boss dies, the owner zeroes both times, writing only
                // non-zero values so an idle boss makes no ZDO changes, and every client drops its
                // local warning and impact record.
                if (Owned(boss))
                {
                    if (zdo.GetLong(EarthshakerNextKey) != 0) zdo.Set(EarthshakerNextKey, 0L);
                    if (zdo.GetLong(EarthshakerDueKey) != 0) zdo.Set(EarthshakerDueKey, 0L);
                }
                Stomps.Remove(boss);
                return;
            }
            double now = Now;
            if (Owned(boss))
            {
                // Zero means nothing is scheduled yet.
                double due = zdo.GetLong(EarthshakerNextKey) / 1e7;
                // The first tick schedules a full interval away. The second test catches a
                // schedule left far in the past and restarts it one windup from now, so a stomp
                // follows only after a fresh warning. For instance, with Interval 10 and Windup 2,
                // a due time more than 8 seconds behind now counts as stale.
                if (due == 0d) zdo.Set(EarthshakerNextKey, (long)((now + BossEarthshakerRules.Interval) * 1e7));
                else if (due < now + BossEarthshakerRules.Windup - BossEarthshakerRules.Interval) zdo.Set(EarthshakerNextKey, (long)((now + BossEarthshakerRules.Windup) * 1e7));
                else if (now >= due - BossEarthshakerRules.Windup)
                {
                    // Inside the windup window, this due time is published and the next one is
                    // pushed a full interval later, so this branch fires once per cycle.
                    zdo.Set(EarthshakerDueKey, (long)(due * 1e7));
                    zdo.Set(EarthshakerNextKey, (long)((due + BossEarthshakerRules.Interval) * 1e7));
                }
            }
            // Every client, owner or not, works from the published stamp, so all of them see the
            // same warning and impact time.
            long stamp = zdo.GetLong(EarthshakerDueKey);
            if (stamp == 0) return;
            double dueSeconds = stamp / 1e7;
            // Comparing the stored stamps with the current one makes each effect play once per
            // stomp, even though this runs every tick.
            var seen = Stomps.GetOrCreateValue(boss);
            if (seen.Warning != stamp)
            {
                seen.Warning = stamp;
                // The warning effect lasts exactly until the impact time. A warning first seen
                // after the due time is skipped.
                if (now < dueSeconds) AspectEffect("vfx_HealthUpgrade", boss.transform.position, (float)(dueSeconds - now));
            }
            if (now < dueSeconds || seen.Impact == stamp) return;
            seen.Impact = stamp;
            // Impact is marked handled before the lateness check, so a client that sees the stamp
            // more than ImpactGrace seconds late skips it for good instead of stomping out of
            // time.
            if (now - dueSeconds > BossEarthshakerRules.ImpactGrace) return;
            AspectEffect("vfx_ghost_death", boss.transform.position, 2);
            var player = Player.m_localPlayer;
            // Only the local player is tested, and only if this client owns it.
            // BossEarthshakerRules.Hit decides from squared distance, grounded and recent-jump
            // state, being alive, and being in a teleport, cutscene or attached state.
            if (!Owned(player) || !BossEarthshakerRules.Hit((player.transform.position - boss.transform.position).sqrMagnitude, player.IsOnGround(), player.m_jumpTimer < BossEarthshakerRules.JumpGrace, !player.IsDead(), player.IsTeleporting() || player.InCutscene() || player.IsAttached())) return;
            // The stagger runs along the line from boss to player, and _knockedUntil records when
            // the knockdown ends.
            player.Stagger(player.transform.position - boss.transform.position);
            _knockedUntil = now + BossEarthshakerRules.Knockdown;
        }
        /// <summary>
        /// Builds one stable hashed ZDO key per echo slot for the given kind. The same names give
        /// the same keys on every peer, which lets peers share the slots.
        /// </summary>
        static int[] EchoKeys(string kind)
        {
            var keys = new int[EchoSlots];
            for (int i = 0; i < keys.Length; i++) keys[i] = ("cyribex.boss.echo." + kind + "." + i).GetStableHashCode();
            return keys;
        }
        static void InitEcho()
        {
            // Besides the attribute patches, each listed Attack and Aoe method gets a prefix and,
            // in the finalizer position, an End handler. That handler runs after the method
            // whether it returns or throws.
            var harmony = new Harmony("miteren.cyribex.creatures.bossaspectecho");
            harmony.PatchAll(typeof(EchoPatches));
            foreach (var name in new[] { "FireProjectileBurst", "DoAreaAttack", "DoNonAttack", "DoMeleeAttack" })
                harmony.Patch(AccessTools.Method(typeof(Attack), name), new HarmonyMethod(typeof(EchoPatches), "ChildAttack"), null, null, new HarmonyMethod(typeof(EchoPatches), "ChildAttackEnd"));
            foreach (var name in new[] { "OnHit", "CustomFixedUpdate" })
                harmony.Patch(AccessTools.Method(typeof(Aoe), name), new HarmonyMethod(typeof(EchoPatches), "AreaChildren"), null, null, new HarmonyMethod(typeof(EchoPatches), "AreaChildrenEnd"));
            LedgerTrack.Patch(harmony, "creatures boss aspect echoes");
        }
        /// <summary>
        /// A spawned object counts as an echo spawn if its id is recorded locally in EchoSpawns or
        /// its ZDO carries the echo flag. A null ZDO never counts.
        /// </summary>
        static bool EchoSpawn(ZDO zdo)
        {
            return zdo != null && (EchoSpawns.Contains(zdo.m_uid) || zdo.GetBool(EchoSpawnKey));
        }
        /// <summary>
        /// With a boss id, only that boss's locally queued echo copies are dropped. With none, all
        /// echo bookkeeping and both replay flags are reset.
        /// </summary>
        static void ClearEcho(ZDOID? boss = null)
        {
            if (boss.HasValue) { Echoes.Remove(boss.Value); return; }
            Echoes.Clear();
            EchoGrants.Clear();
            EchoReceipts.Clear();
            EchoBudgets.Clear();
            EchoSpawns.Clear();
            _echoReplaying = false;
            _echoSpawning = false;
        }
        /// <summary>
        /// Clones both the attack and its weapon so the echo can change fields without touching the
        /// original. The last-projectile link, the destroy-previous flag and per-burst resource use
        /// are cleared, and damage is scaled once by BossEchoRules.Scale.
        /// </summary>
        static Attack CopyEcho(Attack original)
        {
            var copy = original.Clone();
            copy.m_weapon = original.m_weapon.Clone();
            copy.m_weapon.m_lastProjectile = null;
            copy.m_destroyPreviousProjectile = false;
            copy.m_perBurstResourceUsage = false;
            copy.m_damageMultiplier = BossEchoRules.Scale(copy.m_damageMultiplier);
            return copy;
        }
        /// <summary>
        /// Accepts only an owned, living boss with the Echoing aspect. The weapon needs a drop
        /// prefab, because its name is how a peer without the queued copy rebuilds the attack.
        /// </summary>
        static void QueueEcho(Attack original, bool projectile)
        {
            var boss = original.m_character;
            if (!BossEchoRules.Eligible(projectile, !projectile, _echoReplaying) || !Owned(boss) || boss.IsDead() || !BossAspectRules.Has(Of(boss), "Echoing") || original.m_weapon?.m_dropPrefab == null) return;
            var zdo = boss.m_nview.GetZDO();
            // Takes the first pending slot whose byte array is null or empty. If every slot is in
            // use, the echo is dropped.
            int slot = -1;
            for (int i = 0; i < EchoPendingKeys.Length; i++)
            {
                if (zdo.GetByteArray(EchoPendingKeys[i]) == null || zdo.GetByteArray(EchoPendingKeys[i]).Length == 0)
                {
                    slot = i;
                    break;
                }
            }
            if (slot < 0) return;
            // Stamps are ticks and strictly increase per slot: at least now, and at least one past
            // the last granted stamp. For example, a last grant of 500 with now at 480 gives 501,
            // so two echoes in the same tick, or after the clock steps back, still differ.
            long stamp = System.Math.Max((long)(Now * 1e7), zdo.GetLong(EchoGrantKeys[slot]) + 1);
            // ReceiveEcho reads the packet back in this order, and TickEcho reads part of it: boss
            // id, slot, stamp, due time in seconds, weapon drop prefab name, attack animation,
            // projectile flag, damage multiplier.
            var packet = new ZPackage();
            packet.Write(boss.GetZDOID());
            packet.Write(slot);
            packet.Write(stamp);
            packet.Write(Now + BossEchoRules.Delay);
            packet.Write(original.m_weapon.m_dropPrefab.name);
            packet.Write(original.m_attackAnimation);
            packet.Write(projectile);
            packet.Write(original.m_damageMultiplier);
            // The packet waits in the boss's ZDO until TickEcho sends it once due.
            zdo.Set(EchoPendingKeys[slot], packet.GetArray());
            // A scaled local copy is kept under its slot and stamp so the owner can replay the
            // exact attack. Any older copy for the same slot is replaced.
            if (!Echoes.TryGetValue(boss.GetZDOID(), out var echoes)) Echoes.Add(boss.GetZDOID(), echoes = new List<EchoAttack>());
            echoes.RemoveAll(e => e.Slot == slot);
            echoes.Add(new EchoAttack { Attack = CopyEcho(original), Projectile = projectile, Due = Now + BossEchoRules.Delay, Stamp = stamp, Slot = slot });
        }
        /// <summary>
        /// Handles the echo RPC in two roles. The server checks the sender, stamp order and a rate
        /// budget, records the grant and routes the packet back to the sender. The owner replays
        /// the attack when the packet comes from the server peer. A host sending to itself does
        /// both in one call.
        /// </summary>
        static void ReceiveEcho(long sender, ZPackage packet)
        {
            try
            {
                // Packets over 2048 bytes are ignored before any read.
                if (_rpc == null || ZDOMan.instance == null || packet == null || packet.Size() > 2048) return;
                var boss = packet.ReadZDOID();
                int slot = packet.ReadInt();
                long stamp = packet.ReadLong();
                double due = packet.ReadDouble();
                string drop = packet.ReadString();
                string animation = packet.ReadString();
                bool projectile = packet.ReadBool();
                float damage = packet.ReadSingle();
                var zdo = ZDOMan.instance.GetZDO(boss);
                // Each read value is checked: slot in range, a living boss (missing health counts
                // as 1) with the aspect, a finite due time no more than one second ahead or Delay
                // plus one second behind, strings up to 128 characters, and finite damage.
                if (slot < 0 || slot >= EchoPendingKeys.Length || zdo == null || zdo.GetFloat(ZDOVars.s_health, 1) <= 0
                    || !BossAspectRules.Has(Selection(zdo), "Echoing") || double.IsNaN(due) || double.IsInfinity(due)
                    || due < Now - BossEchoRules.Delay - 1 || due > Now + 1 || drop.Length > 128 || animation.Length > 128
                    || float.IsNaN(damage) || float.IsInfinity(damage)) return;
                if (Server)
                {
                    // Grant stamps are cached in memory as well as in the ZDO. Taking the larger
                    // of the two as previous means a ZDO value that lags behind can't let an older
                    // stamp through.
                    if (!EchoGrants.TryGetValue(boss, out var grants)) EchoGrants[boss] = grants = new long[EchoPendingKeys.Length];
                    long previous = System.Math.Max(grants[slot], zdo.GetLong(EchoGrantKeys[slot]));
                    // The last two arguments are 5000 and 1000 milliseconds expressed in ticks
                    // (10,000 per millisecond).
                    if (!BossEventRules.Accept(sender, zdo.GetOwner(), stamp, previous, (long)(Now * 1e7), 5000 * 10000L, 1000 * 10000L)) return;
                    // The budget window start and count come from the ZDO the first time a boss is
                    // seen, then live in EchoBudgets. Grant updates both in place and refuses once
                    // the budget is spent.
                    if (!EchoBudgets.TryGetValue(boss, out var used)) EchoBudgets[boss] = used = new EchoBudget { Start = zdo.GetLong(EchoWindowKey) / 1e7, Count = zdo.GetInt(EchoCountKey) };
                    if (!BossEchoRules.Grant(ref used.Start, ref used.Count, Now)) return;
                    ZDOExtraData.Set(boss, EchoWindowKey, (long)(used.Start * 1e7));
                    ZDOExtraData.Set(boss, EchoCountKey, used.Count);
                    grants[slot] = stamp;
                    ZDOExtraData.Set(boss, EchoGrantKeys[slot], stamp);
                    // Any sender other than the server itself gets the packet back, rewound so it
                    // reads as sent, and the server stops there.
                    if (sender != _rpc.GetServerPeerID())
                    {
                        packet.SetPos(0);
                        _rpc.InvokeRoutedRPC(sender, EchoRpc, packet);
                        return;
                    }
                }
                // From here on only packets from the server peer are replayed, so a replay always
                // follows a server grant.
                if (sender != _rpc.GetServerPeerID()) return;
                var instance = ZNetScene.instance == null ? null : ZNetScene.instance.FindInstance(boss);
                var humanoid = instance == null ? null : instance.GetComponent<Humanoid>();
                // Only the current owner of a living humanoid boss replays.
                if (!Owned(humanoid) || humanoid.IsDead()) return;
                if (!EchoReceipts.TryGetValue(boss, out var receipts)) EchoReceipts[boss] = receipts = new long[EchoPendingKeys.Length];
                // A stamp at or below the last one replayed for this slot is dropped, so a
                // repeated packet fires once.
                if (stamp <= receipts[slot]) return;
                receipts[slot] = stamp;
                // Stores the granted stamp, which QueueEcho uses as the floor for this slot's next
                // stamp.
                zdo.Set(EchoGrantKeys[slot], stamp);
                Attack attack = null;
                // The copy queued by QueueEcho is preferred. It is matched by both stamp and slot
                // and removed once used.
                if (Echoes.TryGetValue(boss, out var echoes))
                {
                    int match = echoes.FindIndex(e => e.Stamp == stamp && e.Slot == slot);
                    if (match >= 0) { attack = echoes[match].Attack; echoes.RemoveAt(match); }
                }
                // Otherwise the attack is rebuilt. Find an inventory item whose drop prefab name
                // matches, and take its primary or else secondary attack with the same animation.
                // Its attack type must fit the projectile flag: Projectile, or else Area.
                if (attack == null)
                {
                    ItemDrop.ItemData weapon = null;
                    foreach (var item in humanoid.GetInventory().GetAllItems())
                        if (item.m_dropPrefab != null && item.m_dropPrefab.name == drop) { weapon = item; break; }
                    if (weapon == null) return;
                    var source = weapon.m_shared.m_attack;
                    if (source == null || source.m_attackAnimation != animation) source = weapon.m_shared.m_secondaryAttack;
                    if (source == null || source.m_attackAnimation != animation || (projectile ? source.m_attackType != Attack.AttackType.Projectile : source.m_attackType != Attack.AttackType.Area)) return;
                    // The clone is bound to this humanoid's components and given the sent
                    // multiplier before CopyEcho scales it, the same way the queued copy was made.
                    attack = source.Clone();
                    attack.m_character = humanoid;
                    attack.m_baseAI = humanoid.GetComponent<BaseAI>();
                    attack.m_body = humanoid.m_body;
                    attack.m_zanim = humanoid.m_zanim;
                    attack.m_animEvent = humanoid.m_animEvent;
                    attack.m_visEquipment = humanoid.m_visEquipment;
                    attack.m_weapon = weapon;
                    attack.m_damageMultiplier = damage;
                    attack = CopyEcho(attack);
                }
                // Attack's static layer masks are filled in here while they are still zero, since
                // the replay calls attack methods directly.
                if (Attack.m_attackMask == 0)
                {
                    Attack.m_attackMask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "piece_nonsolid", "character", "character_net", "character_ghost", "hitbox", "character_noenv", "vehicle");
                    Attack.m_attackMaskTerrain = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "piece_nonsolid", "terrain", "character", "character_net", "character_ghost", "hitbox", "character_noenv", "vehicle");
                    Attack.m_attackMaskCharacters = LayerMask.GetMask("character", "character_net", "character_ghost", "hitbox", "character_noenv", "vehicle");
                    Attack.m_harvestRayMask = LayerMask.GetMask("piece", "piece_nonsolid", "item");
                    Attack.m_snowShovelRayMask = LayerMask.GetMask("piece", "piece_nonsolid", "item", "terrain");
                }
                // Context is set during the replay so spawns from the attack carry this boss and
                // the echo flag. The previous boss and spawn flag are restored afterwards, while
                // the replay flag is always cleared.
                var previousBoss = _spawningBoss;
                var previousEcho = _echoSpawning;
                _spawningBoss = boss;
                _echoSpawning = true;
                _echoReplaying = true;
                try { if (projectile) attack.FireProjectileBurst(); else attack.DoAreaAttack(); }
                finally { _echoReplaying = false; _echoSpawning = previousEcho; _spawningBoss = previousBoss; }
            }
            catch (System.Exception exception) { Warn("echo-receive", exception); }
        }
        /// <summary>
        /// Runs every tick. Non-owners keep no queued copies. For the owner, each pending slot is
        /// parsed only far enough to read its due time; once due, the slot is emptied and the
        /// unchanged packet goes to the server peer.
        /// </summary>
        static void TickEcho(Character boss, string selection)
        {
            if (!Owned(boss)) { Echoes.Remove(boss.GetZDOID()); return; }
            var zdo = boss.m_nview.GetZDO();
            if (boss.IsDead() || !BossAspectRules.Has(selection, "Echoing"))
            {
                Echoes.Remove(boss.GetZDOID());
                // Only non-empty slots are written, so nothing changes in the ZDO when nothing was
                // queued.
                foreach (var key in EchoPendingKeys) if (zdo.GetByteArray(key) != null && zdo.GetByteArray(key).Length != 0) zdo.Set(key, System.Array.Empty<byte>());
                return;
            }
            for (int i = 0; i < EchoPendingKeys.Length; i++)
            {
                var bytes = zdo.GetByteArray(EchoPendingKeys[i]);
                if (bytes == null || bytes.Length == 0) continue;
                var packet = new ZPackage(bytes);
                // Skips boss id, slot and stamp to reach the due time.
                packet.ReadZDOID();
                packet.ReadInt();
                packet.ReadLong();
                if (!BossEchoRules.Due(Now, packet.ReadDouble())) continue;
                // The slot is freed before sending, so QueueEcho can reuse it while the grant is
                // in flight. The local copy is still matched by stamp, and the rewound packet
                // reads from the boss id again.
                zdo.Set(EchoPendingKeys[i], System.Array.Empty<byte>());
                packet.SetPos(0);
                Register();
                _rpc?.InvokeRoutedRPC(_rpc.GetServerPeerID(), EchoRpc, packet);
            }
        }
        /// <summary>
        /// Saves the current spawn context into state. If the view's ZDO names a spawn parent, that
        /// parent and its echo flag become current. Pair each call with ExitSpawn(state).
        /// </summary>
        static void EnterSpawn(ZNetView view, out SpawnScope state)
        {
            state = new SpawnScope { Parent = _spawningBoss, Echo = _echoSpawning };
            // An invalid view, or one without a parent, leaves the context unchanged, so ExitSpawn
            // restores the same values.
            if (view == null || !view.IsValid()) return;
            var parent = view.GetZDO().GetZDOID(SpawnParentKey);
            if (parent.IsNone()) return;
            _spawningBoss = parent;
            _echoSpawning = EchoSpawn(view.GetZDO());
        }
        static void ExitSpawn(SpawnScope state)
        {
            _spawningBoss = state.Parent;
            _echoSpawning = state.Echo;
        }
        /// <summary>
        /// Removes abilities whose key compares equal to null from both maps, and drops a parent's
        /// set once it is empty. It walks a copy because the dictionary can't change while it is
        /// enumerated.
        /// </summary>
        static void PruneAbilities()
        {
            if (SpawnAbilities.Count == 0) return;
            foreach (var pair in new List<KeyValuePair<SpawnAbility, ZDOID>>(SpawnAbilities))
                if (pair.Key == null)
                {
                    SpawnAbilities.Remove(pair.Key);
                    if (ParentAbilities.TryGetValue(pair.Value, out var abilities))
                    {
                        abilities.Remove(pair.Key);
                        if (abilities.Count == 0) ParentAbilities.Remove(pair.Value);
                    }
                }
        }
        /// <summary>
        /// Wraps a spawn ability's coroutine. The ability stays registered under its parent while
        /// the wrapper runs. Each step advances only while the parent ZDO exists with health above
        /// zero, and the parent context is set only around MoveNext, so it never stays set across
        /// frames.
        /// </summary>
        static IEnumerator SpawnAbilitySteps(SpawnAbility ability, IEnumerator original, ZDOID parent, bool echo)
        {
            PruneAbilities();
            SpawnAbilities[ability] = parent;
            if (!ParentAbilities.TryGetValue(parent, out var abilities)) ParentAbilities[parent] = abilities = new HashSet<SpawnAbility>();
            abilities.Add(ability);
            // The finally below runs on completion, on yield break, or when the wrapper is
            // disposed. In every case the wrapped coroutine is disposed and the ability leaves
            // both maps.
            try
            {
                while (ability != null && ZDOMan.instance != null)
                {
                    var zdo = ZDOMan.instance.GetZDO(parent);
                    // Health defaults to 1, so a parent ZDO without a health value counts as
                    // alive.
                    if (zdo == null || zdo.GetFloat(ZDOVars.s_health, 1) <= 0) yield break;
                    var state = new SpawnScope { Parent = _spawningBoss, Echo = _echoSpawning };
                    _spawningBoss = parent;
                    _echoSpawning = echo;
                    bool advanced;
                    // Restoring in finally leaves the context as it was even if the wrapped
                    // coroutine throws.
                    try { advanced = original.MoveNext(); }
                    finally { ExitSpawn(state); }
                    if (!advanced) yield break;
                    yield return original.Current;
                }
            }
            finally
            {
                (original as System.IDisposable)?.Dispose();
                SpawnAbilities.Remove(ability);
                if (ParentAbilities.TryGetValue(parent, out var completed))
                {
                    completed.Remove(ability);
                    if (completed.Count == 0) ParentAbilities.Remove(parent);
                }
            }
        }
        /// <summary>
        /// Spawns a local visual from a prefab and destroys it after the given seconds. Returns
        /// null when there is no graphics device or no scene, or when the prefab name is unknown.
        /// </summary>
        static GameObject AspectEffect(string prefabName, Vector3 position, float seconds)
        {
            if (ZNetScene.instance == null || SystemInfo.graphicsDeviceType == UnityEngine.Rendering.GraphicsDeviceType.Null) return null;
            var prefab = ZNetScene.instance.GetPrefab(prefabName);
            if (prefab == null) return null;
            bool old = ZNetView.m_forceDisableInit;
            // Instantiation runs with ZNetView.m_forceDisableInit set, and the previous value is
            // restored in finally even if Instantiate throws.
            ZNetView.m_forceDisableInit = true;
            GameObject instance;
            try { instance = Object.Instantiate(prefab, position, Quaternion.identity); }
            finally { ZNetView.m_forceDisableInit = old; }
            if (instance != null) Object.Destroy(instance, seconds);
            return instance;
        }
        /// <summary>
        /// One stable hashed key per hazard slot, BossEmberRules.HazardLimit in all.
        /// </summary>
        static int[] EmberKeys(string kind)
        {
            var keys = new int[BossEmberRules.HazardLimit];
            for (int index = 0; index < keys.Length; index++) keys[index] = ("cyribex.boss.ember." + kind + "." + index).GetStableHashCode();
            return keys;
        }
        /// <summary>
        /// Returns null for an index outside EmberDonors, when no scene exists, or when the named
        /// prefab has no particle systems, counting inactive ones.
        /// </summary>
        static GameObject EmberDonor(int element)
        {
            if (element < 0 || element >= EmberDonors.Length || ZNetScene.instance == null) return null;
            var donor = ZNetScene.instance.GetPrefab(EmberDonors[element]);
            if (donor == null || donor.GetComponentsInChildren<ParticleSystem>(true).Length == 0) return null;
            return donor;
        }
        /// <summary>
        /// Builds, once per element, an inactive copy of the donor that keeps only transforms,
        /// renderers, mesh filters and particle systems, and caches it as the source for each
        /// visible hazard.
        /// </summary>
        static GameObject EmberTemplate(int element)
        {
            if (element < 0 || element >= EmberTemplates.Length) return null;
            if (EmberTemplates[element] != null) return EmberTemplates[element];
            var donor = EmberDonor(element);
            if (donor == null) return null;
            var holder = new GameObject("CyriBex ember particles");
            // Instantiating under an inactive holder keeps the copy inactive in the hierarchy, so
            // its scripts' Awake and OnEnable don't run before they are stripped.
            holder.SetActive(false);
            var copy = Object.Instantiate(donor, holder.transform, false);
            // DestroyImmediate removes components at once, so they are gone before the next query
            // and before the copy is ever activated.
            foreach (var behaviour in copy.GetComponentsInChildren<MonoBehaviour>(true))
                if (behaviour != null) Object.DestroyImmediate(behaviour);
            foreach (var component in copy.GetComponentsInChildren<Component>(true))
                if (component != null && !(component is Transform) && !(component is Renderer) && !(component is MeshFilter) && !(component is ParticleSystem))
                    Object.DestroyImmediate(component);
            // Particles loop, wait for an explicit Play, take no action on stop, and have
            // collision and trigger modules off.
            foreach (var system in copy.GetComponentsInChildren<ParticleSystem>(true))
            {
                var main = system.main;
                main.loop = true;
                main.playOnAwake = false;
                main.stopAction = ParticleSystemStopAction.None;
                var collision = system.collision;
                collision.enabled = false;
                var trigger = system.trigger;
                trigger.enabled = false;
            }
            // The copy is deactivated itself before leaving the holder, so unparenting it doesn't
            // make it active. The holder is then destroyed.
            copy.SetActive(false);
            copy.transform.SetParent(null, false);
            Object.Destroy(holder);
            EmberTemplates[element] = copy;
            return copy;
        }
        /// <summary>
        /// The owner lays hazards and applies damage, while every client draws them. When the
        /// EmberTrail aspect isn't active or the boss is dead, visuals are removed and the owner's
        /// timers are zeroed.
        /// </summary>
        static void TickEmber(Character boss)
        {
            if (!HasActive(boss, "EmberTrail") || boss.IsDead())
            {
                ClearEmber(boss);
                return;
            }
            var zdo = boss.m_nview.GetZDO();
            double now = Now;
            if (Owned(boss))
            {
                // Every Interval seconds, the owner measures the horizontal distance moved since
                // EmberLastKey. The first tick, with next still zero, only records a start
                // position.
                double next = zdo.GetLong(EmberNextKey) / 1e7;
                if (next == 0 || now >= next)
                {
                    zdo.Set(EmberNextKey, (long)((now + BossEmberRules.Interval) * 1e7));
                    var position = boss.transform.position;
                    var last = zdo.GetVec3(EmberLastKey, position);
                    var horizontal = position - last;
                    horizontal.y = 0;
                    // A hazard is left only if the boss moved enough, and the last position
                    // changes only then. Slow movement therefore adds up across checks until it
                    // passes the Moving threshold.
                    if (next != 0 && BossEmberRules.Moving(horizontal.sqrMagnitude)) LeaveEmber(boss, position, now);
                    if (next == 0 || BossEmberRules.Moving(horizontal.sqrMagnitude)) zdo.Set(EmberLastKey, position);
                }
                // Damage checks run at most once per second of network time.
                var damageNext = zdo.GetLong(EmberHitKey) / 1e7;
                if (now >= damageNext)
                {
                    zdo.Set(EmberHitKey, (long)((now + 1) * 1e7));
                    DamageEmber(boss, now);
                }
            }
            ShowEmber(boss, now);
        }
        /// <summary>
        /// Places one hazard on the ground below the boss, or none if no solid height is found from
        /// two units above. The biome's Mountain, DeepNorth and Swamp flags pick the element. A
        /// missing donor prefab is logged and skips the hazard.
        /// </summary>
        static void LeaveEmber(Character boss, Vector3 position, double now)
        {
            if (ZoneSystem.instance == null || !ZoneSystem.instance.GetSolidHeight(position + Vector3.up * 2, out var height, 0)) return;
            var biome = Heightmap.FindBiome(position);
            int element = (int)BossEmberRules.Biome((biome & Heightmap.Biome.Mountain) != 0, (biome & Heightmap.Biome.DeepNorth) != 0, (biome & Heightmap.Biome.Swamp) != 0);
            if (EmberDonor(element) == null)
            {
                Warn("ember-visual", new System.InvalidOperationException("Native ember particles unavailable: " + EmberDonors[element]));
                return;
            }
            position.y = height + .05f;
            var zdo = boss.m_nview.GetZDO();
            // Slots advance through Slot and NextSlot, and a new hazard overwrites whatever that
            // slot held.
            int slot = BossEmberRules.Slot(zdo.GetInt(EmberSlotKey));
            zdo.Set(EmberPoints[slot], position);
            zdo.Set(EmberElements[slot], element);
            // Expiry is stored in ticks. ShowEmber also uses the raw value to tell a reused slot
            // from the same hazard.
            zdo.Set(EmberUntils[slot], (long)((now + BossEmberRules.Duration) * 1e7));
            zdo.Set(EmberSlotKey, BossEmberRules.NextSlot(slot));
        }
        /// <summary>
        /// Each player ZDO in the arena with health above zero takes damage from the first active
        /// hazard that BossEmberRules.Hit accepts, judged by squared horizontal distance and
        /// vertical gap. The break keeps overlapping hazards from stacking within one check.
        /// </summary>
        static void DamageEmber(Character boss, double now)
        {
            var zdo = boss.m_nview.GetZDO();
            foreach (var player in ArenaPlayers())
            {
                if (player.GetFloat(ZDOVars.s_health, 1) <= 0) continue;
                for (int slot = 0; slot < EmberPoints.Length; slot++)
                {
                    double until = zdo.GetLong(EmberUntils[slot]) / 1e7;
                    if (!BossEmberRules.Active(now, until)) continue;
                    var delta = player.GetPosition() - zdo.GetVec3(EmberPoints[slot], Vector3.zero);
                    if (!BossEmberRules.Hit(delta.x * delta.x + delta.z * delta.z, Mathf.Abs(delta.y))) continue;
                    // A self-type ranged hit. The element stored with the hazard picks frost or
                    // poison damage, and any other value gives fire.
                    var hit = new HitData { m_point = player.GetPosition(), m_hitType = HitData.HitType.Self, m_ranged = true, m_toolTier = -32768 };
                    switch ((BossEmberRules.Element)zdo.GetInt(EmberElements[slot]))
                    {
                        case BossEmberRules.Element.Frost: hit.m_damage.m_frost = BossEmberRules.Damage; break;
                        case BossEmberRules.Element.Poison: hit.m_damage.m_poison = BossEmberRules.Damage; break;
                        default: hit.m_damage.m_fire = BossEmberRules.Damage; break;
                    }
                    hit.SetAttacker(boss);
                    var rpc = ZRoutedRpc.instance;
                    // Sent as RPC_Damage to the peer that owns the player's ZDO.
                    if (rpc != null) rpc.InvokeRoutedRPC(player.GetOwner(), player.m_uid, "RPC_Damage", hit);
                    break;
                }
            }
        }
        /// <summary>
        /// Keeps one particle object per slot in step with the boss ZDO on each client with
        /// graphics. An object stays while its hazard is active and its stored expiry stamp
        /// matches. A changed stamp means the slot was reused, so the old object is destroyed and a
        /// new one is made from the template, scaled by two, played and destroyed at expiry.
        /// </summary>
        static void ShowEmber(Character boss, double now)
        {
            if (SystemInfo.graphicsDeviceType == UnityEngine.Rendering.GraphicsDeviceType.Null) return;
            if (!EmberObjects.TryGetValue(boss, out var visual)) EmberObjects[boss] = visual = new EmberVisuals();
            var zdo = boss.m_nview.GetZDO();
            for (int slot = 0; slot < EmberPoints.Length; slot++)
            {
                long stamp = zdo.GetLong(EmberUntils[slot]);
                double until = stamp / 1e7;
                if (BossEmberRules.Active(now, until) && visual.Objects[slot] != null && visual.Stamps[slot] == stamp) continue;
                if (visual.Objects[slot] != null) Object.Destroy(visual.Objects[slot]);
                visual.Objects[slot] = null;
                if (!BossEmberRules.Active(now, until)) continue;
                var template = EmberTemplate(zdo.GetInt(EmberElements[slot]));
                if (template == null) continue;
                var point = Object.Instantiate(template, zdo.GetVec3(EmberPoints[slot], Vector3.zero), Quaternion.identity);
                point.transform.localScale *= 2;
                point.SetActive(true);
                foreach (var system in point.GetComponentsInChildren<ParticleSystem>(true)) system.Play(false);
                visual.Objects[slot] = point;
                visual.Stamps[slot] = stamp;
                Object.Destroy(point, (float)(until - now));
            }
        }
        /// <summary>
        /// With a boss, removes its visuals and, as owner, zeroes hazard expiries and both timers,
        /// writing only non-zero values; positions, elements and the slot index stay. With no boss,
        /// destroys all visuals and cached templates, which are rebuilt on next use.
        /// </summary>
        static void ClearEmber(Character boss = null)
        {
            if (boss != null)
            {
                if (EmberObjects.TryGetValue(boss, out var visual))
                {
                    foreach (var effect in visual.Objects) if (effect != null) Object.Destroy(effect);
                    EmberObjects.Remove(boss);
                }
                if (Owned(boss))
                {
                    var zdo = boss.m_nview.GetZDO();
                    foreach (var key in EmberUntils) if (zdo.GetLong(key) != 0) zdo.Set(key, 0L);
                    if (zdo.GetLong(EmberNextKey) != 0) zdo.Set(EmberNextKey, 0L);
                    if (zdo.GetLong(EmberHitKey) != 0) zdo.Set(EmberHitKey, 0L);
                }
                return;
            }
            foreach (var visual in EmberObjects.Values)
                foreach (var effect in visual.Objects) if (effect != null) Object.Destroy(effect);
            EmberObjects.Clear();
            for (int index = 0; index < EmberTemplates.Length; index++)
            {
                if (EmberTemplates[index] != null) Object.Destroy(EmberTemplates[index]);
                EmberTemplates[index] = null;
            }
        }
        /// <summary>
        /// Network time in seconds, or 0 before ZNet exists. Every schedule here compares against
        /// it.
        /// </summary>
        static double Now => ZNet.instance == null ? 0 : ZNet.instance.GetTime().Ticks / 1e7;
        static void InitEncounter()
        {
            var harmony = new Harmony("miteren.cyribex.creatures.bossaspectencounter");
            harmony.PatchAll(typeof(EncounterPatches));
            LedgerTrack.Patch(harmony, "creatures boss aspect encounters");
        }
        /// <summary>
        /// Returns the hit's damage values in a fixed order: blunt, slash, pierce, chop, pickaxe,
        /// fire, frost, lightning, poison, spirit, generic damage, non-player.
        /// </summary>
        static float[] DamageTypes(HitData hit)
        {
            return new[]
            {
                hit.m_damage.m_blunt, hit.m_damage.m_slash, hit.m_damage.m_pierce, hit.m_damage.m_chop,
                hit.m_damage.m_pickaxe, hit.m_damage.m_fire, hit.m_damage.m_frost, hit.m_damage.m_lightning,
                hit.m_damage.m_poison, hit.m_damage.m_spirit, hit.m_damage.m_damage, hit.m_damage.m_nonPlayer
            };
        }
	}
}
