/*
 * Carries out a boss's combat aspects and keeps the per-boss aspect selection agreed between
 * server and peers. Timed aspects store their schedule on the boss's ZDO as longs at ten million
 * units per unit of Now, so the owner's decisions reach every peer; the owner writes them and each
 * peer reads them back. Pure rule classes decide every threshold and amount, while these methods
 * gather inputs, apply the results and write back only the values that changed. Init must run
 * first: it creates the settings the other methods read, applies the Harmony patches, starts each
 * aspect's setup and registers a cleanup that resets the shared caches.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using HarmonyLib;
using UnityEngine;
using CyriBex.Core;

namespace CyriBex.Creatures
{
    public static partial class BossAspects
    {
        // ---- person damage -----------------------------------------------------------------

        // Adaptive: the damage type the boss has taken most of so far is scaled by the rules'
        // factor, then this hit is added to the record.
        private static void Adaptive(Character boss, HitData hit)
        {
            // A hit with no damage neither counts toward the record nor gets scaled.
            if (hit.GetTotalDamage() <= 0f) return;
            ZDO source = boss.m_nview.GetZDO();
            double now = Now;
            string stored = source.GetString(AdaptiveKey, "");
            BossAdaptiveRules rules = BossAdaptiveRules.Decode(stored, now);
            // The strongest type is read before this hit is added, so a hit never raises the
            // scaling of its own damage type.
            int strongest = rules.Strongest(now);
            rules.Add(now, DamageTypes(hit));
            string encoded = rules.Encode(now);
            // The ZDO is written only when the encoded record actually differs from what was
            // stored.
            if (encoded != stored) source.Set(AdaptiveKey, encoded);
            float scale = BossAdaptiveRules.Factor(strongest, strongest);
            // Indexes 0 to 11 map to the damage fields in this order; any other index, such as a
            // record with no strongest type, leaves the hit unchanged.
            switch (strongest)
            {
                case 0: hit.m_damage.m_blunt *= scale; break;
                case 1: hit.m_damage.m_slash *= scale; break;
                case 2: hit.m_damage.m_pierce *= scale; break;
                case 3: hit.m_damage.m_chop *= scale; break;
                case 4: hit.m_damage.m_pickaxe *= scale; break;
                case 5: hit.m_damage.m_fire *= scale; break;
                case 6: hit.m_damage.m_frost *= scale; break;
                case 7: hit.m_damage.m_lightning *= scale; break;
                case 8: hit.m_damage.m_poison *= scale; break;
                case 9: hit.m_damage.m_spirit *= scale; break;
                case 10: hit.m_damage.m_damage *= scale; break;
                case 11: hit.m_damage.m_nonPlayer *= scale; break;
            }
        }

        /// <summary>
        /// Records a player as the boss's fixation target when the rules let this hit replace the
        /// current one, based on the time, the current expiry and the damage of both hits.
        /// </summary>
        private static void RememberFixation(Character boss, Character attacker, float damage)
        {
            if (!Valid(attacker) || !attacker.IsPlayer() || !BossAspectRules.Has(Of(boss), "Fixated")) return;
            ZDO zdo = boss.m_nview.GetZDO();
            // Expiry is stored as a long at ten million units per unit of Now; for example,
            // 15000000 reads back as 1.5.
            double current = zdo.GetLong(FixatedUntilKey, 0L) / 10000000.0;
            // When the rules decline, the stored target, damage and expiry are all kept unchanged.
            if (!BossAspectRules.ReplaceFixation(Now, current, zdo.GetFloat(FixatedDamageKey, 0f), damage)) return;
            zdo.Set(FixatedTargetKey, attacker.GetZDOID());
            zdo.Set(FixatedDamageKey, damage);
            zdo.Set(FixatedUntilKey, (long)(BossAspectRules.FixationUntil(Now) * 10000000.0));
        }

        /// <summary>
        /// Returns a damage multiplier for a hit from a boss on a victim; 1 means no change when
        /// the victim is invalid or the boss lacks Fixated.
        /// </summary>
        private static float FixationBonus(ZDO source, Character victim)
        {
            if (!Valid(victim) || !BossAspectRules.Has(Selection(source), "Fixated")) return 1f;
            // The rules get whether this victim is the fixated target, plus the current time and
            // the stored expiry, and work out the multiplier.
            return BossAspectRules.FixationDamage(
                source.GetZDOID(FixatedTargetKey) == victim.GetZDOID(),
                Now,
                source.GetLong(FixatedUntilKey, 0L) / 10000000.0);
        }

        // Portalbound: a portal is refused while a boss with the aspect is close enough to it,
        // judged by squared distance. A dead boss blocks nothing.
        private static bool BlockPortal(Vector3 position)
        {
            // Every loaded character is checked, and the first boss whose rules say blocked ends
            // the search with true.
            foreach (Character boss in Character.GetAllCharacters())
            {
                if (!BossAspectRules.Has(Of(boss), "Portalbound")) continue;
                ZDO zdo = boss.m_nview.GetZDO();
                if (BossAspectRules.PortalBlocked(
                    !boss.IsDead(),
                    zdo.GetBool(ZDOVars.s_alert, false),
                    (boss.transform.position - position).sqrMagnitude)) return true;
            }
            return false;
        }

        /// <summary>
        /// Builds a layer mask of every layer that physically collides with the given layer,
        /// caching the result for the last layer asked.
        /// </summary>
        private static int SweepMask(int layer)
        {
            // A repeated query for the same layer returns the cached mask without re-reading the
            // collision matrix.
            if (layer == _sweepLayer) return _sweepMask;
            int mask = 0;
            for (int index = 0; index < 32; index++)
                if (!Physics.GetIgnoreLayerCollision(layer, index)) mask |= 1 << index;
            _sweepLayer = layer;
            return _sweepMask = mask;
        }

        /// <summary>
        /// Built on first use; zero marks the mask as not built yet.
        /// </summary>
        private static int GravityMask => _gravityMask == 0
            ? _gravityMask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain", "blocker", "vehicle")
            : _gravityMask;

        /// <summary>
        /// With a boss id, forgets only that boss's pull field; with none, drops every field and
        /// the scratch list too.
        /// </summary>
        private static void ClearGravity(ZDOID? boss = null)
        {
            if (boss.HasValue) GravityFields.Remove(boss.Value);
            else
            {
                GravityFields.Clear();
                GravityScratch.Clear();
            }
        }

        /// <summary>
        /// Handler for the gravity RPC; it stores a pull field for a boss only when the message
        /// passes every check.
        /// </summary>
        private static void GravityWarning(long sender, ZDOID boss, Vector3 point, double until)
        {
            // Rejects unknown senders, a disabled feature, and an end time that is NaN, already
            // past or more than two units ahead.
            if (_rpc == null || !BossEventSender(sender, boss) || !Enabled || double.IsNaN(until) || until <= Now
                || until > Now + 1.0 + 1.0
                || float.IsNaN(point.x) || float.IsInfinity(point.x)
                || float.IsNaN(point.y) || float.IsInfinity(point.y)
                || float.IsNaN(point.z) || float.IsInfinity(point.z)) return;
            // A newer warning for the same boss replaces its existing field.
            GravityFields[boss] = new GravityField { Point = point, Until = until };
        }

        /// <summary>
        /// Owner-side scheduler that opens a gravity pull window at fixed intervals and announces
        /// it to all peers.
        /// </summary>
        private static void TickGravity(Character boss, string selection)
        {
            if (!Owned(boss)) return;
            ZDOID id = boss.GetZDOID();
            ZDO zdo = boss.m_nview.GetZDO();
            // A dead boss or one that lost the aspect drops its local field and zeroes the window
            // on its ZDO, so peers stop finding it.
            if (boss.IsDead() || !BossAspectRules.Has(selection, "Gravitic"))
            {
                ClearGravity(id);
                if (zdo.GetLong(GravityUntilKey, 0L) != 0L) zdo.Set(GravityUntilKey, 0L);
                return;
            }
            double next = zdo.GetLong(GravityNextKey, 0L) / 10000000.0;
            if (next != 0.0 && Now < next) return;
            zdo.Set(GravityNextKey, (long)((Now + BossGravityRules.Interval) * 10000000.0));
            // On the first tick the next time is zero: only the schedule is set, so the first pull
            // fires one interval later.
            if (next == 0.0) return;
            zdo.Set(GravityUntilKey, (long)((Now + BossGravityRules.Duration) * 10000000.0));
            Register();
            // Peers get the boss's centre and the window's end; the end is also on the ZDO as
            // GravityUntilKey for peers that miss this message.
            _rpc?.InvokeRoutedRPC(ZRoutedRpc.Everybody, GravityRpc, id, boss.GetCenterPoint(), Now + BossGravityRules.Duration);
        }

        /// <summary>
        /// Shortens a planned move along a direction to how far the character's capsule can go
        /// before it hits something, using its own collider.
        /// </summary>
        private static float SweepAllowed(Character character, Vector3 direction, float distance)
        {
            CapsuleCollider collider = character.GetCollider();
            // Without a capsule collider, the full distance is allowed.
            if (collider == null) return distance;
            Transform transform = collider.transform;
            Vector3 scale = transform.lossyScale;
            // The cast capsule follows the collider's world scale; for radius 0.5, height 2 and
            // unit scale, halfSegment is 2*0.5-0.5 = 0.5, so the sphere centres sit 0.5 above and
            // below the centre.
            float radius = collider.radius * Mathf.Max(Mathf.Abs(scale.x), Mathf.Abs(scale.z));
            float halfSegment = Mathf.Max(0f, collider.height * Mathf.Abs(scale.y) * 0.5f - radius);
            Vector3 center = transform.TransformPoint(collider.center);
            Vector3 upper = center + transform.up * halfSegment;
            Vector3 lower = center - transform.up * halfSegment;
            int raw = Physics.CapsuleCastNonAlloc(upper, lower, radius, direction, GravityHits, distance,
                SweepMask(collider.gameObject.layer), QueryTriggerInteraction.Ignore);
            int obstacles = 0;
            for (int index = 0; index < raw; index++)
            {
                RaycastHit hit = GravityHits[index];
                // Hits on the character's own rigidbody are ignored.
                if (hit.collider == null || hit.collider.attachedRigidbody == character.m_body) continue;
                // Unity reports shapes already overlapping at the start of a cast with distance 0
                // and point zero; these are skipped, not treated as walls.
                if (hit.distance <= 0f && hit.point == Vector3.zero) continue;
                GravityHitDistances[obstacles] = hit.distance;
                GravityHitNormals[obstacles] = hit.normal.y;
                obstacles++;
            }
            // The last argument tells the rules the hit buffer was full, so more obstacles may
            // have been missed.
            return BossGravityRules.Allowed(distance, GravityHitDistances, GravityHitNormals, obstacles, raw >= GravityHitCap);
        }

        /// <summary>
        /// Moves the local player toward every boss with an open gravity window, adding all the
        /// pulls together and limiting the move by obstacles.
        /// </summary>
        private static void TickGravityPlayer(Character character, float dt)
        {
            if (character != Player.m_localPlayer || !Owned(character) || character.IsDead() || !Enabled
                || character.m_body == null || !BossGravityRules.CanMove(character.IsAttached(), character.IsTeleporting())) return;
            // Picks up windows written on a boss's ZDO that are not yet in the local field list,
            // for example when the gravity RPC never arrived.
            foreach (Character boss in new List<Character>(Visuals.Keys))
            {
                if (!Valid(boss) || boss.IsDead()) continue;
                double until = boss.m_nview.GetZDO().GetLong(GravityUntilKey, 0L) / 10000000.0;
                if (BossGravityRules.Discover(until, Now, GravityFields.ContainsKey(boss.GetZDOID())) && HasActive(boss, "Gravitic"))
                    GravityFields[boss.GetZDOID()] = new GravityField { Point = boss.GetCenterPoint(), Until = until };
            }
            if (GravityFields.Count == 0) return;
            Vector3 pull = Vector3.zero;
            GravityScratch.Clear();
            // GravityFields is copied into the scratch list because expired entries are removed
            // from it inside the loop below.
            foreach (KeyValuePair<ZDOID, GravityField> pair in GravityFields) GravityScratch.Add(pair);
            foreach (KeyValuePair<ZDOID, GravityField> pair in GravityScratch)
            {
                GravityField field = pair.Value;
                if (Now >= field.Until)
                {
                    GravityFields.Remove(pair.Key);
                    continue;
                }
                GameObject instance = ZNetScene.instance == null ? null : ZNetScene.instance.FindInstance(pair.Key);
                Character boss = instance == null ? null : instance.GetComponent<Character>();
                // A field whose boss is not loaded, is dead or no longer has the aspect stays in
                // the list but pulls nothing this frame.
                if (!Valid(boss) || boss.IsDead() || !HasActive(boss, "Gravitic")) continue;
                Vector3 delta = boss.GetCenterPoint() - character.GetCenterPoint();
                // The rules get whether the straight line to the boss is free of solid geometry,
                // along with the squared distance and time left.
                if (!BossGravityRules.Pull(
                    !Physics.Raycast(character.GetCenterPoint(), delta.normalized, delta.magnitude, GravityMask, QueryTriggerInteraction.Ignore),
                    delta.sqrMagnitude, Now, field.Until)) continue;
                // The pull is horizontal only; height never changes through this path.
                delta.y = 0f;
                float magnitude = BossGravityRules.Step(delta.magnitude, dt, field.Until - Now);
                if (magnitude > 0f) pull += delta.normalized * magnitude;
            }
            // The combined pull from several bosses is scaled once more by the rules, based on its
            // horizontal parts and dt.
            pull *= BossGravityRules.CombinedScale(pull.x, pull.z, dt);
            if (pull.sqrMagnitude <= 0f) return;
            float wanted = pull.magnitude;
            // Only the length is clipped by the sweep; the direction of the summed pull is kept.
            pull = pull.normalized * SweepAllowed(character, pull.normalized, wanted);
            GravityScratch.Clear();
            // MovePosition on the rigidbody moves the player through physics rather than
            // teleporting the transform.
            character.m_body.MovePosition(character.m_body.position + pull);
        }

        // Players seen locally or in the server's player list, one entry per character, kept
        // only while their object has an owner.
        private static List<ZDO> ArenaPlayers()
        {
            // Keyed by ZDOID, so a player found both locally and in the server list appears once;
            // the server-list ZDO replaces the local one.
            Dictionary<ZDOID, ZDO> players = new Dictionary<ZDOID, ZDO>();
            foreach (Player player in Player.GetAllPlayers())
            {
                if (Valid(player)) players[player.GetZDOID()] = player.m_nview.GetZDO();
            }
            if (ZNet.instance != null && ZDOMan.instance != null)
            {
                foreach (ZNet.PlayerInfo info in ZNet.instance.GetPlayerList())
                {
                    ZDO zdo = ZDOMan.instance.GetZDO(info.m_characterID);
                    if (zdo != null) players[zdo.m_uid] = zdo;
                }
            }
            List<ZDO> result = new List<ZDO>();
            foreach (ZDO player in players.Values)
                if (player.GetOwner() != 0L) result.Add(player);
            return result;
        }

        // Hexing: every 20 s the boss picks one living player nearby; that player carries the
        // stamina hex status effect for 8 s.
        private static void TickHexing(Character boss)
        {
            ZDO source = boss.m_nview.GetZDO();
            // When the aspect is inactive, the owner zeroes the schedule and every peer removes
            // this boss's hex from its own player.
            if (!ArenaActive(boss, "Hexing"))
            {
                if (Owned(boss))
                {
                    if (source.GetLong(HexNextKey, 0L) != 0L) source.Set(HexNextKey, 0L);
                    if (source.GetLong(HexUntilKey, 0L) != 0L) source.Set(HexUntilKey, 0L);
                }
                ClearHexing(boss);
                return;
            }
            double now = Now;
            if (Owned(boss))
            {
                double next = source.GetLong(HexNextKey, 0L) / 10000000.0;
                // A zero next time starts the schedule; as with gravity, the first due tick only
                // schedules and picks no target.
                if (next == 0.0 || BossAspectArenaRules.Due(now, next))
                {
                    source.Set(HexNextKey, (long)((now + BossAspectArenaRules.HexInterval) * 10000000.0));
                    if (next != 0.0)
                    {
                        List<ZDO> candidates = ArenaPlayers();
                        // Candidates are kept by the rules using their stored health (1 when
                        // missing, so counted as alive) and squared distance to the boss.
                        candidates.RemoveAll(p => !BossAspectArenaRules.HexCandidate(
                            p.GetFloat(ZDOVars.s_health, 1f) > 0f,
                            (p.GetPosition() - boss.transform.position).sqrMagnitude));
                        if (candidates.Count > 0)
                        {
                            // Random.Range with integer bounds excludes the upper one, so each
                            // candidate is equally likely; with no candidates the previous target
                            // and end time stay.
                            ZDO target = candidates[UnityEngine.Random.Range(0, candidates.Count)];
                            source.Set(HexTargetKey, target.m_uid);
                            source.Set(HexUntilKey, (long)((now + BossAspectArenaRules.HexDuration) * 10000000.0));
                        }
                    }
                }
            }
            Player local = Player.m_localPlayer;
            double until = source.GetLong(HexUntilKey, 0L) / 10000000.0;
            // Every peer runs this part and applies the hex only to its own local player, and only
            // when that player is the stored target within the window.
            if (!Owned(local) || local.IsDead() || source.GetZDOID(HexTargetKey) != local.GetZDOID()
                || !BossAspectArenaRules.HexActive(now, until)) return;
            SEMan manager = local.GetSEMan();
            ArenaHex current = manager.GetStatusEffect(HexHash) as ArenaHex;
            // An existing hex that already lasts at least as long is left alone, so repeated ticks
            // don't restart it.
            if (current != null && current.Active() && current.Until >= until) return;
            // The template is made once and shared; if the icon can't be found yet, nothing is
            // applied and the next tick tries again.
            if (_hexTemplate == null)
            {
                StatusEffect displayed = ObjectDB.instance?.GetStatusEffect("GP_Bonemass".GetStableHashCode());
                if (displayed == null || displayed.m_icon == null) return;
                _hexTemplate = ScriptableObject.CreateInstance<ArenaHex>();
                _hexTemplate.name = "MW_BossHex";
                _hexTemplate.m_name = "Hex";
                _hexTemplate.m_tooltip = Lang.T("creatures.hex_stamina", "Stamina regeneration is halved.");
                _hexTemplate.m_icon = displayed.m_icon;
                _hexTemplate.m_ttl = BossAspectArenaRules.HexDuration;
            }
            if (current == null) current = manager.AddStatusEffect(_hexTemplate, false) as ArenaHex;
            if (current == null) return;
            current.Source = boss;
            current.Until = until;
            // Duration is set to the time left in the shared window, so a late arrival gets a
            // shorter effect that ends at the same moment.
            current.m_ttl = (float)(until - now);
            current.ResetTime();
        }

        /// <summary>
        /// Removes the hex from the local player when it came from the given boss, or whatever its
        /// source when no boss is given.
        /// </summary>
        private static void ClearHexing(Character boss = null)
        {
            Player local = Player.m_localPlayer;
            if (Owned(local))
            {
                ArenaHex current = local.GetSEMan().GetStatusEffect(HexHash) as ArenaHex;
                if (current != null && (boss == null || current.Source == boss))
                    local.GetSEMan().RemoveStatusEffect(current);
            }
            // Only a full clear destroys the shared template.
            if (boss != null) return;
            // The template is shared by all bosses, so only the full clear destroys it.
            if (_hexTemplate != null) UnityEngine.Object.Destroy(_hexTemplate);
            _hexTemplate = null;
        }

        // Mending: the rules decide when a step is due and how much to heal; changed state is
        // written back to the boss's ZDO.
        private static void TickMending(Character boss, string selection)
        {
            if (!BossAspectRules.Has(selection, "Mending") || boss.IsDead()) return;
            ZDO source = boss.m_nview.GetZDO();
            // The rules work on a copy of the state read from the ZDO; timestamps use the same
            // ten-million scale as other keys.
            BossMendingState state = new BossMendingState
            {
                Uses = source.GetInt(MendingUsesKey, 0),
                Spent = source.GetBool(MendingSpentKey, false),
                Until = source.GetLong(MendingUntilKey, 0L) / 10000000.0,
                Last = source.GetLong(MendingLastKey, 0L) / 10000000.0,
                QuietSince = source.GetLong(MendingQuietKey, 0L) / 10000000.0
            };
            double now = Now;
            BaseAI ai = boss.GetBaseAI();
            bool hasTarget = ai != null && ai.HuntPlayer();
            Character target = (ai as MonsterAI)?.GetTargetCreature();
            // Engagement combines the alert flag, whether the AI is hunting, and whether it can
            // sense a living target.
            bool engaged = BossMendingRules.Engaged(
                source.GetBool(ZDOVars.s_alert, false),
                hasTarget,
                hasTarget && target != null && !target.IsDead() && ai.CanSenseTarget(target));
            if (!BossMendingRules.StepDue(state, now, engaged)) return;
            // The previous values are kept so that only fields the step changed are written back.
            int uses = state.Uses;
            bool spent = state.Spent;
            double until = state.Until;
            double last = state.Last;
            double quiet = state.QuietSince;
            float heal = BossMendingRules.Step(ref state, now, boss.GetHealthPercentage(), boss.GetMaxHealth(), engaged);
            if (state.Uses != uses) source.Set(MendingUsesKey, state.Uses, false);
            if (state.Spent != spent) source.Set(MendingSpentKey, state.Spent);
            if (state.Until != until) source.Set(MendingUntilKey, (long)(state.Until * 10000000.0));
            if (state.Last != last) source.Set(MendingLastKey, (long)(state.Last * 10000000.0));
            if (state.QuietSince != quiet) source.Set(MendingQuietKey, (long)(state.QuietSince * 10000000.0));
            // Healing comes after the state is saved, and only for a positive amount.
            if (heal > 0f) boss.Heal(heal, false);
        }

        /// <summary>
        /// Built on first use like GravityMask, but without the blocker and vehicle layers.
        /// </summary>
        private static int SolidMask => _solidMask != 0
            ? _solidMask
            : _solidMask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain");

        // ---- phantom pressure ---------------------------------------------------------------

        private static void InitPhantom()
        {
            // Phantom patches get their own Harmony id, apart from the patches applied in Init.
            Harmony harmony = new Harmony("miteren.cyribex.creatures.bossaspectphantom");
            harmony.PatchAll(typeof(PhantomPatches));
            LedgerTrack.Patch(harmony, "creatures boss aspect phantom");
        }

        /// <summary>
        /// True while a boss with Phantom is inside the window started by its last teleport.
        /// </summary>
        private static bool Phased(Character character) => Valid(character) && BossAspectRules.Has(Of(character), "Phantom")
            && BossAspectRules.PhantomActive(Now, character.m_nview.GetZDO().GetLong(PhantomUntilKey, 0L) / 10000000.0);

        // Owner-side teleport: when due, up to five random points around the boss are tried;
        // the first that passes ground, water, distance, anchor and line-of-sight checks is
        // taken and the phantom window starts.
        private static void TickPhantom(Character boss, string selection)
        {
            if (!BossAspectRules.Has(selection, "Phantom") || boss.IsDead() || ZNet.instance == null) return;
            ZDO source = boss.m_nview.GetZDO();
            double now = Now;
            double next = source.GetLong(PhantomNextKey, 0L) / 10000000.0;
            // On the first tick only the next teleport time is scheduled.
            if (next == 0.0)
            {
                source.Set(PhantomNextKey, (long)(BossAspectRules.PhantomNext(now) * 10000000.0));
                return;
            }
            if (!BossAspectRules.PhantomDue(now, next)) return;
            // The next time is set before trying points, so a run with no valid point still waits
            // a full interval.
            source.Set(PhantomNextKey, (long)(BossAspectRules.PhantomNext(now) * 10000000.0));
            Vector3 origin = boss.transform.position;
            Vector3 anchor = source.GetVec3(PhantomAnchorKey, Vector3.zero);
            // The first teleport records the boss's current position as its anchor; later
            // candidates must stay near it by the rules' test.
            if (anchor == Vector3.zero)
            {
                anchor = origin;
                source.Set(PhantomAnchorKey, anchor);
            }
            for (int tries = 0; tries < 5; tries++)
            {
                float angle = UnityEngine.Random.value * Mathf.PI * 2f;
                float radius = BossAspectRules.PhantomRadius(UnityEngine.Random.value);
                Vector3 candidate = origin + new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle)) * radius;
                // Ground bosses look for solid ground from two units above their current height,
                // reject points outside the rules' height band or too deep in liquid, and land 0.1
                // above the ground.
                if (!boss.IsFlying())
                {
                    if (ZoneSystem.instance == null) continue;
                    Vector3 probe = new Vector3(candidate.x, origin.y + 2f, candidate.z);
                    if (!ZoneSystem.instance.GetSolidHeight(probe, out float ground, 0)
                        || !BossAspectRules.PhantomGroundBand(ground, origin.y)
                        || BossAspectRules.PhantomSubmerged(
                            Floating.GetLiquidLevel(new Vector3(candidate.x, ground, candidate.z), 0f, LiquidType.All),
                            ground, boss.m_swimDepth)) continue;
                    candidate.y = ground + 0.1f;
                }
                else if (ZoneSystem.instance != null)
                {
                    // Flyers take a height from the rules based on ground height and current
                    // height rather than landing.
                    candidate.y = BossAspectRules.PhantomFlyerHeight(ZoneSystem.instance.GetGroundHeight(candidate), candidate.y);
                }
                // Distance from the boss, closeness to the anchor and a clear line between points
                // 1.5 units above both must all pass.
                if (!BossAspectRules.PhantomDistance((candidate - origin).sqrMagnitude)
                    || !BossAspectRules.PhantomNearAnchor(candidate.x - anchor.x, candidate.z - anchor.z, origin.x - anchor.x, origin.z - anchor.z)
                    || !BossAspectRules.PhantomClearPath(Physics.Linecast(origin + Vector3.up * 1.5f, candidate + Vector3.up * 1.5f,
                        SolidMask, QueryTriggerInteraction.Ignore))) continue;
                source.Set(PhantomUntilKey, (long)(BossAspectRules.PhantomUntil(now) * 10000000.0));
                boss.transform.position = candidate;
                // The rigidbody is moved too and its velocity zeroed so physics doesn't carry the
                // boss back or forward.
                if (boss.m_body != null) { boss.m_body.position = candidate; boss.m_body.linearVelocity = Vector3.zero; }
                // Writing the ZDO position makes other peers see the jump.
                source.SetPosition(candidate);
                return;
            }
        }

        // ---- config and dispatch ------------------------------------------------------

        private static bool Server => ZNet.instance != null && ZNet.instance.IsServer();

        /// <summary>
        /// The aspects are off unless the session allows them and the master toggle exists and is
        /// on.
        /// </summary>
        public static bool Enabled => CreatureSession.Allowed && _on != null && _on.Value;

        public static void Init(SettingsPage page)
        {
            _altarChoice = page.Toggle("boss_altar_choice", "Rotating altar aspects", true, SettingPolicy.Local, false);
            _starsOn = page.Toggle("boss_repeat_stars", "Repeat boss stars", true, SettingPolicy.Local, false);
            _on = page.Toggle("boss_aspects", "Boss aspects", true, SettingPolicy.Local, false);
            _slots = page.Slider("boss_aspect_slots", "Aspects per boss", 1f, 0f, 2f, 1f, SettingPolicy.Local, true);
            foreach (string id in BossAspectRules.Available)
            {
                // Each aspect toggle is hidden from the page; they are edited through the picker
                // button instead.
                Setting<bool> toggle = page.Toggle("boss_aspect_" + id.ToLowerInvariant(), BossAspectRules.Names(id), true, SettingPolicy.Local, true);
                Switches.Add(id, toggle);
                page.Hide(toggle);
            }
            page.Button("boss_aspect_picker", "Boss aspects", "Choose", () => BossAspectPicker.Open(Switches), true);
            Harmony harmony = new Harmony("miteren.cyribex.creatures.bossaspects");
            harmony.PatchAll(typeof(AuthorityPatches));
            harmony.PatchAll(typeof(StarPatches));
            harmony.PatchAll(typeof(AltarPatches));
            LedgerTrack.Patch(harmony, "creatures boss aspects");
            // Cleanup unpatches, clears every server record and cache, and nulls the settings so
            // Enabled reads false until Init runs again.
            Ledger.Add("creatures boss aspect state", () => {
                Unregister();
                Authority.Clear();
                ClearStars();
                ClearAltars();
                BossPrefabs.Clear();
                ClearCombat();
                SelectionCache = new ConditionalWeakTable<ZDO, BossSelectionCacheRules>();
                BossAspectPicker.Close();
                Switches.Clear();
                _on = null; _starsOn = null; _altarChoice = null; _slots = null;
            });
            // Register runs before the aspect setups below.
            Register();
            InitCombat();
            InitEncounter();
            InitPhantom();
            InitSpawns();
            InitEcho();
            InitEarthshaker();
            InitSundering();
            InitDraining();
            InitDeathThroes();
            InitBonePlated();
            InitSteadfast();
            InitUnshakable();
            InitDevourer();
            InitArena();
        }

        private static bool AspectOn(string id)
        {
            return Switches.TryGetValue(id, out Setting<bool> toggle) && toggle.Value;
        }

        /// <summary>
        /// Returns the boss's resolved selection, or an empty string when the feature is off, the
        /// ZDO is null or it belongs to an aspect spawn.
        /// </summary>
        internal static string Selection(ZDO zdo)
        {
            if (!Enabled || zdo == null || IsAspectSpawn(zdo)) return "";
            // The server reads its own authority record; peers read the string the server stamped
            // on the ZDO.
            string selection = Server
                ? (Authority.TryRead(zdo.m_uid, zdo.GetPrefab(), out string server) ? server : "")
                : zdo.GetString(SelectionKey, "");
            ulong mask = 0UL;
            int bit = 0;
            foreach (KeyValuePair<string, Setting<bool>> switchPair in Switches)
            {
                // Each aspect switch sets one bit in enumeration order; with the first and third
                // on, the mask is 1|4 = 5.
                if (switchPair.Value.Value) mask |= 1UL << bit;
                bit++;
            }
            // Resolution is cached per ZDO in a weak table, and the mask is passed along with the
            // raw selection and the switch lookup.
            return SelectionCache.GetOrCreateValue(zdo).Resolve(selection, mask, AspectOn);
        }

        /// <summary>
        /// Reads the raw selection without the cache and requires this aspect's own switch to be on
        /// as well.
        /// </summary>
        internal static bool HasActive(Character boss, string aspect)
        {
            if (!Enabled || !Valid(boss) || !boss.IsBoss() || !AspectOn(aspect)) return false;
            ZDO zdo = boss.m_nview.GetZDO();
            if (zdo == null || IsAspectSpawn(zdo)) return false;
            string selection = Server
                ? (Authority.TryRead(zdo.m_uid, zdo.GetPrefab(), out string server) ? server : "")
                : zdo.GetString(SelectionKey, "");
            return BossAspectRules.Has(selection, aspect);
        }

        /// <summary>
        /// Builds the key the nameplate is built from, covering name, hover override, stars,
        /// selection and which switches are on.
        /// </summary>
        internal static NameplateRules.BossNameKey NameKey(Character boss)
        {
            ZDO zdo = boss.m_nview != null && boss.m_nview.IsValid() ? boss.m_nview.GetZDO() : null;
            // Without a valid network view the key carries only the character's name.
            if (zdo == null) return new NameplateRules.BossNameKey(boss.m_name, null, 0, null, 0L);
            string selection = !Enabled ? "" : Server
                ? (Authority.TryRead(zdo.m_uid, zdo.GetPrefab(), out string server) ? server : "")
                : zdo.GetString(SelectionKey, "");
            // Bit 0 is the master switch; bits 1-62 are the aspect switches in order.
            long mask = Enabled ? 1L : 0L;
            int bit = 1;
            foreach (KeyValuePair<string, Setting<bool>> switchPair in Switches)
            {
                if (bit >= 63) break;
                if (switchPair.Value != null && switchPair.Value.Value) mask |= 1L << bit;
                bit++;
            }
            return new NameplateRules.BossNameKey(boss.m_name, zdo.GetString(ZDOVars.s_overrideHoverName, ""), Stars(zdo), selection, mask);
        }

        // Aspect names for a boss; "" when it carries none.
        public static string Names(Character boss)
        {
            if (boss == null || !boss.IsBoss() || boss.m_nview == null || !boss.m_nview.IsValid()) return "";
            return BossAspectRules.Names(Selection(boss.m_nview.GetZDO()));
        }

        /// <summary>
        /// Caches per prefab hash whether the prefab is a boss and not a player; an unknown prefab
        /// returns false without being cached.
        /// </summary>
        private static bool BossPrefab(ZDO zdo)
        {
            if (ZNetScene.instance == null) return false;
            if (BossPrefabs.TryGetValue(zdo.GetPrefab(), out bool known)) return known;
            GameObject prefab = ZNetScene.instance.GetPrefab(zdo.GetPrefab());
            if (prefab == null) return false;
            Character character = prefab.GetComponent<Character>();
            bool boss = character != null && character.IsBoss() && !character.IsPlayer();
            BossPrefabs.Add(zdo.GetPrefab(), boss);
            return boss;
        }

        // Server side: settle the boss's selection and stars, then stamp them on the ZDO, or
        // ask its owner to when this peer does not own it.
        private static void Ensure(ZDO zdo)
        {
            // Works only on the server, not while a boss is being spawned, not for aspect spawns
            // and only for boss prefabs.
            if (!Server || zdo == null || !_spawningBoss.IsNone() || IsAspectSpawn(zdo) || !BossPrefab(zdo)) return;
            EnsureStars(zdo);
            if (!Authority.TryRead(zdo.m_uid, zdo.GetPrefab(), out string selection))
                selection = Authority.Observe(zdo.m_uid, zdo.GetPrefab(), false, "", () => RollBoss(zdo));
            // Nothing is sent when the ZDO already shows both the right selection and the
            // canonical stars.
            if (zdo.GetString(SelectionKey, out string stamped) && stamped == selection
                && zdo.GetInt(StarsKey, -1) == CanonicalStars(zdo)) return;
            if (zdo.IsOwner())
            {
                zdo.Set(SelectionKey, selection);
                zdo.Set(StarsKey, CanonicalStars(zdo), false);
                return;
            }
            // When another peer owns the ZDO, the server stores the values in its extra data and
            // asks the owner by RPC to set them.
            ZDOExtraData.Set(zdo.m_uid, SelectionKey, selection);
            ZDOExtraData.Set(zdo.m_uid, StarsKey, CanonicalStars(zdo));
            Register();
            if (_rpc != null && zdo.GetOwner() != 0L)
                _rpc.InvokeRoutedRPC(zdo.GetOwner(), StampRpc, zdo.m_uid, zdo.GetPrefab(), selection, CanonicalStars(zdo));
        }

        /// <summary>
        /// Server check that the stamp on a ZDO matches the record, re-sending it when the rules
        /// ask for a new stamp.
        /// </summary>
        private static void Validate(ZDO zdo)
        {
            if (!Server) return;
            Ensure(zdo);
            bool known = Authority.TryRead(zdo.m_uid, zdo.GetPrefab(), out string selection);
            if (!known)
            {
                // An unrecorded boss is left alone; any other unrecorded object is compared with
                // an empty selection so a stamp it carries can be cleared.
                if (ZNetScene.instance == null || BossPrefab(zdo)) return;
                selection = "";
            }
            bool present = zdo.GetString(SelectionKey, out string stamped);
            if (!BossAspectAuthorityRules<ZDOID>.NeedsStamp(known, present, stamped, zdo.GetInt(StarsKey, -1), selection, CanonicalStars(zdo))) return;
            ZDOExtraData.Set(zdo.m_uid, SelectionKey, selection);
            ZDOExtraData.Set(zdo.m_uid, StarsKey, CanonicalStars(zdo));
            Register();
            // No RPC is sent when the owner is the server itself or there is no owner.
            if (_rpc != null && zdo.GetOwner() != 0L && zdo.GetOwner() != _rpc.GetServerPeerID())
                _rpc.InvokeRoutedRPC(zdo.GetOwner(), StampRpc, zdo.m_uid, zdo.GetPrefab(), selection, CanonicalStars(zdo));
        }

        // Rebuilds the server's records from a freshly loaded world.
        private static void Import(ZDOMan manager)
        {
            if (!Server) return;
            // All records are cleared first so nothing from a previously loaded world remains.
            Authority.Clear();
            ClearStars();
            ClearAltars();
            foreach (ZDO zdo in manager.m_objectsByID.Values)
            {
                // A stored star count of zero or more is taken, clamped by the star rules.
                if (zdo.GetInt(StarsKey, -1) >= 0) StarCounts[zdo.m_uid] = BossStarRules.Clamp(zdo.GetInt(StarsKey, 0));
                if (zdo.GetBool(TwinUsedKey, false)) TwinUsed.Add(zdo.m_uid);
                // Stamped selections are recorded as already known, with no roll callback.
                if (zdo.GetString(SelectionKey, out string selection))
                    Authority.Observe(zdo.m_uid, zdo.GetPrefab(), true, selection, null);
            }
        }
    }
}
