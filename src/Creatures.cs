/*
 * Manages temporary fighters raised around a parent creature. HeadsmanSummons picks ground points
 * and instantiates non-persistent bodies, writing the parent, sequence, slot and expiry into each
 * body's ZDO; it can also play a purely visual rise effect. Each body carries a HeadsmanSummon,
 * which registers in a shared static list. On the owning peer, four times a second, it gathers its
 * living siblings under the same parent and asks HeadsmanMoveRules.Fate whether to keep it. A
 * Remove verdict destroys the body through ZNetScene. While Create is instantiating, IsSummon
 * reports true even though no ZDO keys are written yet.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using CyriBex.Core;
using UnityEngine;

namespace CyriBex.Creatures
{
    // HeadsmanMove; vanilla rules in Content.HeadsmanMoveRules.
    internal sealed class HeadsmanSummon : MonoBehaviour
    {
        /// <summary>
        /// Components join this list in Awake and leave it in OnDestroy; Live and Update scan it.
        /// </summary>
        internal static readonly List<HeadsmanSummon> All = new List<HeadsmanSummon>();
        /// <summary>
        /// A scratch list shared by all summons, cleared before and after each check, so it holds
        /// nothing between calls.
        /// </summary>
        private static readonly List<global::CyriBex.Creatures.Content.HeadsmanMoveRules.SummonRecord> Siblings = new List<global::CyriBex.Creatures.Content.HeadsmanMoveRules.SummonRecord>();
        /// <summary>
        /// Seconds between fate checks, so each summon is checked four times a second.
        /// </summary>
        private const float Interval = 0.25f;
        private ZNetView _view;
        private Character _character;
        private float _next;

        internal static void Ensure(GameObject body)
        {
            // Adds the tracker only if it is missing, and turns off the body's drops.
            if (body.GetComponent<HeadsmanSummon>() == null) body.AddComponent<HeadsmanSummon>();
            var drop = body.GetComponent<CharacterDrop>();
            if (drop != null) drop.SetDropsEnabled(false);
        }
        private void Awake()
        {
            _view = GetComponent<ZNetView>();
            _character = GetComponent<Character>();
            All.Add(this);
        }
        private void OnDestroy() { All.Remove(this); }

        /// <summary>
        /// Null until the view is valid, so callers must handle a missing ZDO.
        /// </summary>
        internal ZDO Zdo { get { return _view != null && _view.IsValid() ? _view.GetZDO() : null; } }
        internal bool Alive { get { return _character != null && !_character.IsDead() && Zdo != null; } }
        /// <summary>
        /// Gives ZDOID.None when there is no ZDO or no parent key was written.
        /// </summary>
        internal ZDOID Parent { get { var zdo = Zdo; return zdo != null ? zdo.GetZDOID(HeadsmanSummons.ParentHashes) : ZDOID.None; } }

        /// <summary>
        /// Builds the ordering record that SummonKept compares, from the stored sequence and slot
        /// plus the ZDO's user and id; missing keys read as 0.
        /// </summary>
        private static global::CyriBex.Creatures.Content.HeadsmanMoveRules.SummonRecord Record(ZDO zdo)
        {
            return new global::CyriBex.Creatures.Content.HeadsmanMoveRules.SummonRecord
            {
                Sequence = zdo.GetInt("MW_HeadSummonSeq", 0),
                Slot = zdo.GetInt("MW_HeadSummonSlot", 0),
                User = zdo.m_uid.UserID,
                Id = zdo.m_uid.ID
            };
        }
        private void Update()
        {
            // _next starts at 0, so the first Update runs at once.
            if (Time.time < _next) return;
            _next = Time.time + Interval;
            var zdo = Zdo;
            // Only the owner decides a summon's fate, and only once the network singletons exist.
            if (zdo == null || !_view.IsOwner() || ZNet.instance == null || ZDOMan.instance == null || ZNetScene.instance == null) return;
            var parent = zdo.GetZDOID(HeadsmanSummons.ParentHashes);
            // Null when the parent's ZDO is not loaded here. Fate then gets parent present false,
            // health 0, untamed and unowned.
            ZDO parentZdo = ZDOMan.instance.GetZDO(parent);
            Siblings.Clear();
            foreach (var other in All)
            {
                // Skips this summon, null or dead entries, and summons of another parent.
                if (other == null || other == this || !other.Alive || other.Parent != parent) continue;
                Siblings.Add(Record(other.Zdo));
            }
            var fate = global::CyriBex.Creatures.Content.HeadsmanMoveRules.Fate(
                HeadsmanMoves.RiseOn,
                zdo.Persistent,
                global::CyriBex.Creatures.Content.CofferMoveRules.ToMillis(ZNet.instance.GetTimeSeconds()),
                zdo.GetLong("MW_HeadSummonExpiry", 0),
                parentZdo != null,
                parentZdo == null ? 0f : parentZdo.GetFloat(ZDOVars.s_health, 1f),
                parentZdo != null && parentZdo.GetBool(ZDOVars.s_tamed, false),
                parentZdo != null && parentZdo.HasOwner(),
                global::CyriBex.Creatures.Content.HeadsmanMoveRules.SummonKept(Record(zdo), Siblings));
            // Cleared again so no records remain for the next summon's check.
            Siblings.Clear();
            // Any verdict other than Remove leaves the body in place.
            if (fate == global::CyriBex.Creatures.Content.HeadsmanMoveRules.SummonFate.Remove) HeadsmanSummons.Remove(this);
        }
    }

    internal static class HeadsmanSummons
    {
        internal const string ParentKey = "MW_HeadSummonParent";
        internal const string SequenceKey = "MW_HeadSummonSeq";
        internal const string SlotKey = "MW_HeadSummonSlot";
        internal const string ExpiryKey = "MW_HeadSummonExpiry";
        /// <summary>
        /// The hash pair is computed once, so reading the parent ZDOID does not hash the key string
        /// each time.
        /// </summary>
        internal static readonly KeyValuePair<int, int> ParentHashes = ZDO.GetHashZDOID(ParentKey);
        private static int _mask;
        /// <summary>
        /// True only while Create's Instantiate runs, so IsSummon recognises a body during its own
        /// Awake, before the parent key is set.
        /// </summary>
        private static bool _creating;

        internal static bool IsSummon(ZDO zdo) { return _creating || Marked(zdo); }
        internal static bool Marked(ZDO zdo) { return zdo != null && !zdo.GetZDOID(ParentHashes).IsNone(); }
        private static int Mask
        {
            get
            {
                // 0 means not yet resolved, so the mask is looked up on first use.
                if (_mask == 0) _mask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain");
                return _mask;
            }
        }

        internal static int Live(ZDOID parent)
        {
            int live = 0;
            foreach (var summon in HeadsmanSummon.All)
                if (summon != null && summon.Alive && summon.Parent == parent) live++;
            return live;
        }

        // Eight points around the axe from a random start, each verified to the ground with room
        // for a body, checked for a clear line from the axe and spaced from every point already taken.
        internal static int FindPoints(Vector3 axe, int wanted, Vector3[] points)
        {
            int found = 0;
            float angle = UnityEngine.Random.value * 360f;
            Vector3 point = axe + Vector3.up;
            // Stops after eight tries, once enough points are found, or when the array is full, so
            // fewer points than wanted can come back.
            for (int i = 0; i < 8 && found < wanted && found < points.Length; i++)
            {
                global::CyriBex.Creatures.Content.HeadsmanMoveRules.SummonOffset(i, angle, UnityEngine.Random.value, out var cos, out var sin);
                Vector3 candidate = point + new Vector3(cos, 0f, sin);
                // A blocked line does not reject the candidate here; the result is passed to
                // SummonFloor.
                bool clear = !Physics.Linecast(point, candidate, Mask, QueryTriggerInteraction.Ignore);
                // Candidates with no ground within 1.6 units below are skipped outright.
                if (!Physics.Raycast(candidate, Vector3.down, out RaycastHit hit, 1.6f, Mask, QueryTriggerInteraction.Ignore)) continue;
                float radius = 0.3f;
                // With radius 0.3 the capsule spans 0.15 to 1.8 above the hit, a body's height
                // that starts just above the floor.
                bool room = !Physics.CheckCapsule(hit.point + Vector3.up * (radius + 0.15f),
                    hit.point + Vector3.up * (1.8f - radius), radius, Mask, QueryTriggerInteraction.Ignore);
                float nearest = float.MaxValue;
                // nearest stays float.MaxValue for the first point, which has no earlier point to
                // be near.
                for (int j = 0; j < found; j++) nearest = Mathf.Min(nearest, Vector3.Distance(points[j], hit.point));
                // Height is measured against the axe and passed to SummonFloor with the slope
                // (normal.y), the line test, the room test and the spacing.
                if (global::CyriBex.Creatures.Content.HeadsmanMoveRules.SummonFloor(hit.normal.y, hit.point.y - axe.y, clear, room, nearest))
                    points[found++] = hit.point;
            }
            return found;
        }

        // on the ground and open above: nothing inside the body band
        internal static bool Stands(Vector3 point)
        {
            // The ray starts one unit above the point and reaches 1.15 down, so the ground may lie
            // at most 0.15 below the point.
            bool ground = Physics.Raycast(point + Vector3.up, Vector3.down, out RaycastHit hit,
                1.15f, Mask, QueryTriggerInteraction.Ignore);
            float radius = 0.3f;
            bool clear = !Physics.CheckCapsule(point + Vector3.up * (radius + 0.15f),
                point + Vector3.up * (1.8f - radius), radius, Mask, QueryTriggerInteraction.Ignore);
            // Slope and height are passed as 0 when no ground was hit.
            return global::CyriBex.Creatures.Content.HeadsmanMoveRules.SummonStands(ground, ground ? hit.normal.y : 0f, ground ? hit.point.y - point.y : 0f, clear);
        }

        /// <summary>
        /// Returns how many bodies were made. A point that no longer stands is skipped, and i, not
        /// created, becomes the slot, so slots can have gaps.
        /// </summary>
        internal static int Create(ZDO parent, int sequence, Vector3[] points, int count, long nowMs)
        {
            var prefab = CreatureDefs.HeadsmanSummonPrefab();
            if (prefab == null || ZNetScene.instance == null) return 0;
            int created = 0;
            for (int i = 0; i < count; i++)
            {
                if (!Stands(points[i])) continue;
                GameObject body = null;
                // The flag covers only Instantiate, and finally clears it even when Instantiate
                // throws.
                _creating = true;
                try { body = UnityEngine.Object.Instantiate(prefab, points[i], parent.GetRotation()); }
                catch (Exception e) { MwLog.Warn("Headsman rise: a fighter could not be created: " + e.Message); }
                finally { _creating = false; }
                if (body == null) continue;
                var view = body.GetComponent<ZNetView>();
                // Discards a body without a valid view or a Character. Networked bodies are made
                // non-persistent and destroyed through ZNetScene; others go through
                // Object.Destroy.
                if (view == null || !view.IsValid() || body.GetComponent<Character>() == null)
                {
                    if (view != null && view.IsValid()) { view.GetZDO().Persistent = false; ZNetScene.instance.Destroy(body); }
                    else UnityEngine.Object.Destroy(body);
                    continue;
                }
                var zdo = view.GetZDO();
                // Both the ZDO and the view are marked non-persistent.
                zdo.Persistent = false;
                view.m_persistent = false;
                zdo.Set(ParentKey, parent.m_uid);
                zdo.Set(SequenceKey, sequence);
                zdo.Set(SlotKey, i);
                // The expiry is derived from nowMs by SummonExpiry, and Fate reads it in Update.
                zdo.Set(ExpiryKey, global::CyriBex.Creatures.Content.HeadsmanMoveRules.SummonExpiry(nowMs));
                HeadsmanSummon.Ensure(body);
                created++;
            }
            return created;
        }

        internal static void Remove(HeadsmanSummon summon)
        {
            if (summon == null || ZNetScene.instance == null) return;
            var zdo = summon.Zdo;
            // Only the ZDO owner destroys a summon; on other peers Remove does nothing.
            if (zdo == null || !zdo.IsOwner()) return;
            zdo.Persistent = false;
            ZNetScene.instance.Destroy(summon.gameObject);
        }

        internal static void Clear()
        {
            // Iterates a copy so All may change while summons are removed.
            foreach (var summon in new List<HeadsmanSummon>(HeadsmanSummon.All)) Remove(summon);
            // Emptied afterwards, which also drops entries that Remove skipped because this peer
            // did not own them.
            HeadsmanSummon.All.Clear();
        }

        // the rise effect alone, only where visuals are built (CreatureBuildRules.BuildsVisuals),
        // created without network init and stripped of its timer, sync and camera shake
        internal static void Tell(Vector3 point)
        {
            if (!global::CyriBex.Creatures.Content.CreatureBuildRules.BuildsVisuals(SystemInfo.graphicsDeviceType == UnityEngine.Rendering.GraphicsDeviceType.Null)) return;
            var smoke = ZNetScene.instance == null ? null : ZNetScene.instance.GetPrefab("vfx_skeleton_death");
            // The prefab is refused if any child has an Aoe, Projectile, Character, Collider or
            // Rigidbody, so the copy can carry none of them.
            if (smoke == null || smoke.GetComponentInChildren<Aoe>(true) != null || smoke.GetComponentInChildren<Projectile>(true) != null
                || smoke.GetComponentInChildren<Character>(true) != null || smoke.GetComponentInChildren<Collider>(true) != null
                || smoke.GetComponentInChildren<Rigidbody>(true) != null)
            {
                MwLog.WarnOnce("creatures.headsman.rise.effect", "Headsman rise effect unavailable: vfx_skeleton_death");
                return;
            }
            GameObject effect;
            // The previous m_forceDisableInit is restored in finally, so a throwing Instantiate
            // cannot leave network init disabled for later objects.
            bool forceDisableInit = ZNetView.m_forceDisableInit;
            ZNetView.m_forceDisableInit = true;
            try { effect = UnityEngine.Object.Instantiate(smoke, point, Quaternion.identity); }
            finally { ZNetView.m_forceDisableInit = forceDisableInit; }
            if (effect == null) return;
            foreach (var timed in effect.GetComponentsInChildren<TimedDestruction>(true)) UnityEngine.Object.Destroy(timed);
            foreach (var sync in effect.GetComponentsInChildren<ZSyncTransform>(true)) UnityEngine.Object.Destroy(sync);
            foreach (var shake in effect.GetComponentsInChildren<CamShaker>(true)) UnityEngine.Object.Destroy(shake);
            // The copy is destroyed after three seconds, since its own timed destruction was
            // stripped.
            UnityEngine.Object.Destroy(effect, 3f);
        }
    }
}
