/*
 * Publishes a creature's current signature beat through its networked ZDO, so every peer can read
 * the same move, phase, timing, aim point and direction and draw a warning. Only the ZDO owner
 * writes. TryBegin opens a Tracking frame with the next sequence number, and TryAim moves the aim
 * of that same sequence while tracking is allowed. TryConsume marks the frame Consumed, and Cancel
 * marks an active phase Cancelled. On each Update the owner advances the phase, and any peer with
 * warnings on shows visuals for frames that pass visibility and the observer. A per-instance
 * localSequence ties writes to the frame this peer began and is reset on any owner change.
 */
using System;
using System.Collections.Generic;
using CyriBex.Core;
using CyriBex.Creatures.Content;
using UnityEngine;

namespace CyriBex.Creatures
{
    /// <summary>
    /// Exposes already chosen signature beats as replicated creature state.
    /// </summary>
    public sealed class CreatureSignatureState : MonoBehaviour
    {
        /// <summary>
        /// Holds every enabled instance, so the ledger cleanup can reach them all.
        /// </summary>
        private static readonly HashSet<CreatureSignatureState> Live = new HashSet<CreatureSignatureState>();
        private static Setting<bool> warnings;

        /// <summary>
        /// Keys are stable hashes of a versioned prefix plus a suffix, so every peer computes the
        /// same integer keys.
        /// </summary>
        private static int Key(string suffix)
        {
            return ("cyribex.signature.v1." + suffix).GetStableHashCode();
        }

        internal static double Now
        {
            // Network time in seconds. There are 10,000,000 ticks per second, so 25,000,000 ticks
            // reads as 2.5. Without a world it is 0.
            get { return ZNet.instance == null ? 0d : ZNet.instance.GetTime().Ticks / 10000000d; }
        }

        public static bool Enabled
        {
            get { return CreatureSession.Allowed; }
        }

        public static bool WarningsVisible
        {
            get { return warnings != null && warnings.Value && Enabled; }
        }

        private static readonly int SequenceKey = Key("sequence");
        private static readonly int OwnerKey = Key("owner");
        private static readonly int MoveKey = Key("move");
        private static readonly int PhaseKey = Key("phase");
        private static readonly int StartKey = Key("start");
        private static readonly int DueKey = Key("due");
        private static readonly int PointKey = Key("point");
        private static readonly int DirectionKey = Key("direction");

        internal static void Init(SettingsPage page)
        {
            warnings = page.Toggle("attack_warnings", "Attack warnings", true,
                SettingPolicy.ServerSync, true);
            // Attaches components to creatures that already exist when Init runs, matched by the
            // ZDO prefab hash of the three listed names.
            foreach (var character in Character.GetAllCharacters())
            {
                var zdo = character != null && character.m_nview != null && character.m_nview.IsValid()
                    ? character.m_nview.GetZDO() : null;
                if (zdo == null) continue;
                foreach (var name in new[] { "MW_CryptHeadsman", "MW_RimehideJotun", "MW_AbyssalTendriler" })
                    if (zdo.GetPrefab() == name.GetStableHashCode()) Attach(character.gameObject, name);
            }
            // Each live instance has its frame cancelled, is marked retired so Attach will not
            // reuse it, and is then destroyed. The loop walks a copy because disabling an instance
            // removes it from Live.
            Ledger.Add("creature signature state", () =>
            {
                foreach (var state in new List<CreatureSignatureState>(Live))
                {
                    if (state == null) continue;
                    state.Cancel();
                    state.retired = true;
                    state.enabled = false;
                    UnityEngine.Object.Destroy(state);
                }
                Live.Clear();
                warnings = null;
            });
        }

        /// <summary>
        /// Prefabs without a signature get nothing. Otherwise a non-retired component already on
        /// the object just takes the new prefab name, and only if none exists is a new one added.
        /// </summary>
        internal static void Attach(GameObject clone, string name)
        {
            if (!CreatureSignatureRules.HasSignature(name)) return;
            foreach (var existing in clone.GetComponents<CreatureSignatureState>())
                if (!existing.retired)
                {
                    existing.prefab = name;
                    return;
                }
            clone.AddComponent<CreatureSignatureState>().prefab = name;
        }

        [SerializeField]
        private string prefab;
        private ZNetView view;
        private Character character;
        private MonsterAI ai;
        private readonly CreatureSignatureObserver observer = new CreatureSignatureObserver();
        private readonly CreatureWarningVisuals visuals = new CreatureWarningVisuals();
        private bool retired;
        /// <summary>
        /// Owner id last seen on the ZDO; a change triggers the reset in CheckOwner.
        /// </summary>
        private long owner;
        /// <summary>
        /// Sequence of the frame this peer began and still controls; 0 means none.
        /// </summary>
        private long localSequence;

        /// <summary>
        /// Retired instances, a disallowed session, and bosses, dead or tamed creatures never take
        /// part.
        /// </summary>
        private bool Present
        {
            get { return !retired && Enabled && character != null
                    && !character.IsBoss() && !character.IsDead() && !character.IsTamed(); }
        }

        public bool Anticipating
        {
            get { return Present && TryRead(out var frame) && CreatureSignatureRules.Pending(frame); }
        }

        private bool Eligible
        {
            get
            {
                return Present
                    && base.isActiveAndEnabled && ai != null && ai.GetTargetCreature() != null
                    && !ai.GetTargetCreature().IsDead();
            }
        }

        private void Awake()
        {
            view = GetComponent<ZNetView>();
            character = GetComponent<Character>();
            ai = GetComponent<MonsterAI>();
        }

        private void OnEnable()
        {
            Live.Add(this);
        }

        /// <summary>
        /// Disabling cancels any active frame this peer owns and clears the visuals, so nothing
        /// stays pending in the ZDO.
        /// </summary>
        private void OnDisable()
        {
            Cancel();
            localSequence = 0L;
            visuals.Clear();
            Live.Remove(this);
        }

        private void OnDestroy()
        {
            visuals.Clear();
            Live.Remove(this);
        }

        /// <summary>
        /// Accepts the ZDO only when the prefab has a signature and its hash matches the ZDO's
        /// prefab, so a mismatched name reads nothing.
        /// </summary>
        private bool TryZdo(out ZDO zdo)
        {
            zdo = view != null && view.IsValid() ? view.GetZDO() : null;
            return zdo != null && CreatureSignatureRules.HasSignature(prefab)
                && zdo.GetPrefab() == prefab.GetStableHashCode();
        }

        /// <summary>
        /// On an owner change the local sequence is forgotten. The new owner also cancels, so a
        /// frame begun by the previous owner is not finished here.
        /// </summary>
        private void CheckOwner(ZDO zdo)
        {
            if (owner == zdo.GetOwner()) return;
            owner = zdo.GetOwner();
            localSequence = 0L;
            if (view.IsOwner()) Cancel();
        }

        public bool TryRead(out CreatureSignatureFrame frame)
        {
            frame = default(CreatureSignatureFrame);
            ZDO zdo;
            if (!TryZdo(out zdo)) return false;
            var point = zdo.GetVec3(PointKey, Vector3.zero);
            var direction = zdo.GetVec3(DirectionKey, Vector3.zero);
            // Start and Due are stored as ticks and read back as seconds.
            frame = new CreatureSignatureFrame
            {
                Sequence = zdo.GetLong(SequenceKey, 0L), Owner = zdo.GetLong(OwnerKey, 0L),
                Move = (CreatureSignatureMove)zdo.GetInt(MoveKey, 0),
                Phase = (CreatureSignaturePhase)zdo.GetInt(PhaseKey, 0),
                Start = zdo.GetLong(StartKey, 0L) / 10000000d,
                Due = zdo.GetLong(DueKey, 0L) / 10000000d,
                X = point.x, Y = point.y, Z = point.z,
                DirectionX = direction.x, DirectionZ = direction.z
            };
            if (!CreatureSignatureRules.Valid(prefab, frame)) return false;
            // The point must lie within 32 units of the creature, since 1024 is 32 squared.
            return (point - transform.position).sqrMagnitude <= 1024f;
        }

        public bool TryBegin(CreatureSignatureMove move, Vector3 point, Vector3 direction,
            out CreatureSignatureFrame frame)
        {
            frame = default(CreatureSignatureFrame);
            ZDO zdo;
            if (!TryZdo(out zdo) || !view.IsOwner()) return false;
            CheckOwner(zdo);
            CreatureSignatureFrame current;
            // A new beat needs an eligible creature with a live target and a move allowed for this
            // prefab. A frame that is still pending blocks a second one.
            if (!Eligible || !CreatureSignatureRules.Allows(prefab, move)
                || TryRead(out current) && CreatureSignatureRules.Pending(current)) return false;
            long sequence = zdo.GetLong(SequenceKey, 0L);
            // A negative or maximal counter refuses to begin, so Sequence + 1 cannot overflow. For
            // example, a stored 4 becomes 5.
            if (sequence < 0L || sequence == long.MaxValue) return false;
            double now = Now;
            frame = new CreatureSignatureFrame
            {
                Sequence = sequence + 1L, Owner = owner, Move = move,
                Phase = CreatureSignaturePhase.Tracking,
                Start = now, Due = now + CreatureSignatureRules.Lead(move)
            };
            // Grounding runs before validation; if either fails, nothing is written.
            if (!GroundAim(move, ref point)) return false;
            SetAim(ref frame, point, direction);
            if (!CreatureSignatureRules.Valid(prefab, frame)
                || (point - transform.position).sqrMagnitude > 1024f) return false;
            Write(zdo, frame);
            localSequence = frame.Sequence;
            return true;
        }

        public bool TryAim(long sequence, Vector3 point, Vector3 direction)
        {
            ZDO zdo;
            if (!TryZdo(out zdo) || !view.IsOwner()) return false;
            CheckOwner(zdo);
            CreatureSignatureFrame frame;
            // Aiming needs the stored frame to be the one this peer began, by both sequence
            // checks, and still trackable at the current time.
            if (!Eligible || !TryRead(out frame) || frame.Sequence != sequence
                || frame.Sequence != localSequence || !CreatureSignatureRules.CanTrack(frame, Now)) return false;
            if (!GroundAim(frame.Move, ref point)) return false;
            SetAim(ref frame, point, direction);
            if (!CreatureSignatureRules.ValidAim(frame)
                || (point - transform.position).sqrMagnitude > 1024f) return false;
            Write(zdo, frame);
            return true;
        }

        public bool TryConsume(long sequence, out CreatureSignatureFrame frame)
        {
            frame = default(CreatureSignatureFrame);
            ZDO zdo;
            if (!TryZdo(out zdo) || !view.IsOwner()) return false;
            CheckOwner(zdo);
            // The phase is advanced first, so the check below sees it as of now.
            TickOwner(zdo);
            if (!TryRead(out frame) || frame.Sequence != sequence
                || !CreatureSignatureRules.CanConsume(
                frame, localSequence, owner, Now, Eligible)) return false;
            // Only the phase changes; the rest of the frame stays readable for other peers.
            zdo.Set(PhaseKey, (int)CreatureSignaturePhase.Consumed);
            localSequence = 0L;
            return true;
        }

        public void Cancel()
        {
            localSequence = 0L;
            ZDO zdo;
            // Only stored phases 1 and 2 become Cancelled. A non-owner only drops its local
            // sequence and visuals.
            if (TryZdo(out zdo) && view.IsOwner() && zdo.GetInt(PhaseKey, 0) >= 1 && zdo.GetInt(PhaseKey, 0) <= 2)
                zdo.Set(PhaseKey, (int)CreatureSignaturePhase.Cancelled);
            visuals.Clear();
        }

        private static void SetAim(ref CreatureSignatureFrame frame, Vector3 point, Vector3 direction)
        {
            // The direction is flattened onto the horizontal plane before normalising, so a
            // vertical or zero direction ends up as zero and only X and Z are kept.
            direction.y = 0;
            direction = direction.normalized;
            frame.X = point.x; frame.Y = point.y; frame.Z = point.z;
            frame.DirectionX = direction.x; frame.DirectionZ = direction.z;
        }

        /// <summary>
        /// Rejects any non-finite coordinate. Moves with no radius keep the point as given. For
        /// other moves the point becomes the center projected by CreatureWarningVisuals.TryProject,
        /// lowered by 0.06 units.
        /// </summary>
        private static bool GroundAim(CreatureSignatureMove move, ref Vector3 point)
        {
            if (!CreatureSignatureRules.Finite(point.x) || !CreatureSignatureRules.Finite(point.y)
                || !CreatureSignatureRules.Finite(point.z)) return false;
            float radius = CreatureSignatureRules.Radius(move);
            if (radius <= 0f) return true;
            Vector3 center; Vector3[] outline;
            if (!CreatureWarningVisuals.TryProject(
                    point, radius, CreatureSignatureRules.Limits(move), out center, out outline))
                return false;
            point = center - Vector3.up * .06f;
            return true;
        }

        private static void Write(ZDO zdo, CreatureSignatureFrame frame)
        {
            zdo.Set(OwnerKey, frame.Owner);
            zdo.Set(MoveKey, (int)frame.Move);
            // Seconds are turned back into ticks, so 2.5 becomes 25,000,000.
            zdo.Set(StartKey, (long)(frame.Start * 10000000d));
            zdo.Set(DueKey, (long)(frame.Due * 10000000d));
            zdo.Set(PointKey, new Vector3(frame.X, frame.Y, frame.Z));
            zdo.Set(DirectionKey, new Vector3(frame.DirectionX, 0f, frame.DirectionZ));
            zdo.Set(PhaseKey, (int)frame.Phase);
            zdo.Set(SequenceKey, frame.Sequence);
        }

        /// <summary>
        /// An unreadable frame is treated as cancelled. Otherwise the phase may progress only while
        /// this peer still controls the eligible frame it began.
        /// </summary>
        private void TickOwner(ZDO zdo)
        {
            CreatureSignatureFrame frame;
            if (!TryRead(out frame))
            {
                Cancel();
                return;
            }
            CreatureSignaturePhase next = CreatureSignatureRules.Advance(frame, Now,
                Eligible && frame.Owner == owner && frame.Sequence == localSequence);
            if (next != frame.Phase) zdo.Set(PhaseKey, (int)next);
            if (next == CreatureSignaturePhase.Cancelled) localSequence = 0L;
        }

        /// <summary>
        /// Non-owners only read and display. The visuals are cleared whenever any check in the
        /// chain fails, so no warning outlives its frame.
        /// </summary>
        private void Update()
        {
            ZDO zdo;
            if (!TryZdo(out zdo))
            {
                visuals.Clear();
                return;
            }
            CheckOwner(zdo);
            if (view.IsOwner()) TickOwner(zdo);
            CreatureSignatureFrame frame;
            bool signal;
            if (!WarningsVisible || !Present || !TryRead(out frame)
                || !CreatureSignatureRules.Visible(frame, zdo.GetOwner(), Now)
                || !observer.Accept(frame, out signal))
            {
                visuals.Clear();
                return;
            }
            visuals.Show(frame);
        }
    }
}
