/*
 * Keeps one signature move per creature in the creature's networked object, so every peer sees the
 * same attack warning. The peer that owns the object starts a frame with TryBegin, steers it with
 * TryAim and ends it with TryConsume or Cancel. Update runs on every peer: on the owner it
 * advances the phase, and on any peer it draws or clears the warning marker. Each frame carries a
 * sequence number, and a local copy of that number ties aim and consume calls to the frame this
 * instance began. A change of object owner drops the local copy, and a static set of enabled
 * instances lets teardown cancel and remove them all.
 */
namespace CyriBex.Creatures
{
    using Content;
    using Core;
    using System.Collections.Generic;
    using UnityEngine;

    public sealed class CreatureSignatureState : MonoBehaviour
    {
        /// <summary>
        /// Null until Init runs and again after teardown, which keeps WarningsVisible false at
        /// those times.
        /// </summary>
        static Setting<bool>? warnings;
        CreatureWarningVisuals visuals = new CreatureWarningVisuals();
        CreatureSignatureObserver observer = new CreatureSignatureObserver();
        /// <summary>
        /// Filled in OnEnable and emptied in OnDisable and OnDestroy, so it holds exactly the
        /// instances teardown has to reach.
        /// </summary>
        static readonly HashSet<CreatureSignatureState> Live = new HashSet<CreatureSignatureState>();
        [SerializeField] string prefab = null!;
        ZNetView? view; Character? character; MonsterAI? ai;
        /// <summary>
        /// owner is the object owner last seen by CheckOwner; localSequence is the sequence of the
        /// frame this instance began, or 0 when it holds none.
        /// </summary>
        bool retired; long owner, localSequence;
        static readonly int SequenceKey = Key("sequence");
        static readonly int OwnerKey = Key("owner");
        static readonly int MoveKey = Key("move");
        static readonly int PhaseKey = Key("phase");
        static readonly int StartKey = Key("start");
        static readonly int DueKey = Key("due");
        static readonly int PointKey = Key("point");
        static readonly int DirectionKey = Key("direction");
        /// <summary>
        /// Keys are hashed with GetStableHashCode so every peer reads and writes the same slots.
        /// </summary>
        static int Key(string suffix) => ("cyribex.signature.v1." + suffix).GetStableHashCode();
        /// <summary>
        /// Network time in seconds, from ticks of 100 ns, or 0 with no network; frames store it
        /// back as ticks, so 12.5 s is kept as 125000000.
        /// </summary>
        internal static double Now => ZNet.instance == null ? 0 : ZNet.instance.GetTime().Ticks / 10000000d;
        public static bool Enabled => CreatureSession.Allowed;
        public static bool WarningsVisible => warnings is not null && warnings.Value && Enabled;
        public bool Anticipating => Present && TryRead(out CreatureSignatureFrame frame) && CreatureSignatureRules.Pending(frame);
        internal static void Init(SettingsPage page)
        {
            warnings = page.Toggle("attack_warnings", "Attack warnings", true);
            // Creatures spawned before Init get their component here; prefabs are matched by the
            // hash of each listed name, and Attach still needs a signature rule for the name.
            foreach (Character candidate in Character.GetAllCharacters())
            {
                ZDO? zdo = candidate != null && candidate.m_nview != null && candidate.m_nview.IsValid() ? candidate.m_nview.GetZDO() : null;
                if (zdo is null) continue;
                foreach (string name in new[]{"MW_CryptHeadsman", "MW_RimehideJotun", "MW_AbyssalTendriler"})
                {
                    if (zdo.GetPrefab() == name.GetStableHashCode()) Attach(candidate.gameObject, name);
                }
            }
            Ledger.Add("creature signature state", () =>
            {
                // The list copy is needed because disabling an instance runs OnDisable, which
                // removes it from Live during the loop; each state cancels its frame while it can
                // still write, then is marked retired so Attach and Present skip it.
                foreach (CreatureSignatureState state in new List<CreatureSignatureState>(Live))
                {
                    if (state != null)
                    {
                        state.Cancel();
                        state.retired = true;
                        state.enabled = false;
                        Destroy(state);
                    }
                }
                Live.Clear();
                warnings = null;
            });
        }
        internal static void Attach(GameObject clone, string name)
        {
            // A live component is reused instead of stacking a second one; a retired one is left
            // to its pending destroy and a fresh component is added.
            if (!CreatureSignatureRules.HasSignature(name)) return;
            foreach (CreatureSignatureState existing in clone.GetComponents<CreatureSignatureState>())
            {
                if (existing.retired) continue;
                existing.prefab = name;
                return;
            }
            CreatureSignatureState state = clone.AddComponent<CreatureSignatureState>();
            state.prefab = name;
        }
        void Awake() { view = GetComponent<ZNetView>(); character = GetComponent<Character>(); ai = GetComponent<MonsterAI>(); }
        void OnEnable() => Live.Add(this);
        /// <summary>
        /// Disabling drops any frame this instance owns and its marker, and re-enabling starts with
        /// no local sequence.
        /// </summary>
        void OnDisable() { Cancel(); localSequence = 0; visuals.Clear(); Live.Remove(this); }
        void OnDestroy() { visuals.Clear(); Live.Remove(this); }

        bool TryZdo(out ZDO zdo)
        {
            zdo = view != null && view.IsValid() ? view.GetZDO() : null!;
            // Also fails when the object's prefab hash differs from the stored name, so a
            // component on another prefab reads and writes nothing.
            return zdo is not null && CreatureSignatureRules.HasSignature(prefab) && zdo.GetPrefab() == prefab.GetStableHashCode();
        }
        /// <summary>
        /// Bosses, dead and tamed creatures neither show nor start a move; Eligible further needs
        /// the component active and a living target.
        /// </summary>
        bool Present => !retired && Enabled && character != null && !character.IsBoss() && !character.IsDead() && !character.IsTamed();
        bool Eligible => Present && isActiveAndEnabled && ai != null && ai.GetTargetCreature() != null && !ai.GetTargetCreature().IsDead();

        /// <summary>
        /// owner starts at 0, so the first nonzero owner seen counts as a change; on any change the
        /// local sequence is dropped so aims and consumes for an inherited frame fail, and a peer
        /// that now owns the object cancels that frame.
        /// </summary>
        void CheckOwner(ZDO zdo)
        {
            if (owner == zdo.GetOwner()) return;
            owner = zdo.GetOwner(); localSequence = 0;
            if (view!.IsOwner()) Cancel();
        }
        /// <summary>
        /// Rebuilds a frame from the object's slots, turning ticks back into seconds; it fails
        /// unless the prefab's rules accept the frame and its point lies within 32 units of the
        /// creature (1024 is 32 squared).
        /// </summary>
        public bool TryRead(out CreatureSignatureFrame frame)
        {
            frame = default;
            if (!TryZdo(out ZDO zdo)) return false;
            Vector3 point = zdo.GetVec3(PointKey, Vector3.zero), direction = zdo.GetVec3(DirectionKey, Vector3.zero);
            frame = new CreatureSignatureFrame
            {
                Sequence = zdo.GetLong(SequenceKey), Owner = zdo.GetLong(OwnerKey), Move = (CreatureSignatureMove)zdo.GetInt(MoveKey),
                Phase = (CreatureSignaturePhase)zdo.GetInt(PhaseKey), Start = zdo.GetLong(StartKey) / 10000000d, Due = zdo.GetLong(DueKey) / 10000000d,
                X = point.x, Y = point.y, Z = point.z, DirectionX = direction.x, DirectionZ = direction.z
            };
            return CreatureSignatureRules.Valid(prefab, frame) && (point - transform.position).sqrMagnitude <= 1024f;
        }
        public bool TryBegin(CreatureSignatureMove move, Vector3 point, Vector3 direction, out CreatureSignatureFrame frame)
        {
            frame = default;
            if (!TryZdo(out ZDO zdo) || !view!.IsOwner()) return false;
            CheckOwner(zdo);
            // Only one pending frame at a time; a disallowed move or a creature without a live
            // target gets nothing.
            if (!Eligible || !CreatureSignatureRules.Allows(prefab, move) || TryRead(out CreatureSignatureFrame old) && CreatureSignatureRules.Pending(old)) return false;
            long sequence = zdo.GetLong(SequenceKey);
            // A negative sequence or long.MaxValue is refused so the +1 below cannot wrap.
            if (sequence < 0 || sequence == long.MaxValue) return false;
            double now = Now;
            // The frame opens in Tracking, due Lead(move) seconds ahead; e.g. a lead of 1.5 at now
            // 20 gives due 21.5.
            frame = new CreatureSignatureFrame { Sequence = sequence + 1, Owner = owner, Move = move, Phase = CreatureSignaturePhase.Tracking, Start = now, Due = now + CreatureSignatureRules.Lead(move) };
            // The aim is grounded before validation, so the 32-unit check uses the projected
            // point.
            if (!GroundAim(move, ref point)) return false;
            SetAim(ref frame, point, direction);
            if (!CreatureSignatureRules.Valid(prefab, frame) || (point - transform.position).sqrMagnitude > 1024f) return false;
            Write(zdo, frame); localSequence = frame.Sequence; return true;
        }
        public bool TryAim(long sequence, Vector3 point, Vector3 direction)
        {
            if (!TryZdo(out ZDO zdo) || !view!.IsOwner()) return false;
            CheckOwner(zdo);
            // The caller's sequence must match both the stored frame and the one begun here, and
            // the rules must still allow tracking at the current time.
            if (!Eligible || !TryRead(out CreatureSignatureFrame frame) || frame.Sequence != sequence || frame.Sequence != localSequence || !CreatureSignatureRules.CanTrack(frame, Now)) return false;
            if (!GroundAim(frame.Move, ref point)) return false;
            SetAim(ref frame, point, direction);
            if (!CreatureSignatureRules.ValidAim(frame) || (point - transform.position).sqrMagnitude > 1024f) return false;
            Write(zdo, frame); return true;
        }
        public bool TryConsume(long sequence, out CreatureSignatureFrame frame)
        {
            frame = default;
            if (!TryZdo(out ZDO zdo) || !view!.IsOwner()) return false;
            // TickOwner runs first so the phase read next reflects time elapsed up to now before
            // CanConsume judges it.
            CheckOwner(zdo); TickOwner(zdo);
            if (!TryRead(out frame) || frame.Sequence != sequence || !CreatureSignatureRules.CanConsume(frame, localSequence, owner, Now, Eligible)) return false;
            // Only the phase slot changes, and the local sequence is cleared so the same frame
            // cannot be consumed twice.
            zdo.Set(PhaseKey, (int)CreatureSignaturePhase.Consumed);
            localSequence = 0; return true;
        }
        public void Cancel()
        {
            localSequence = 0;
            // Only the owner writes, and only a phase from Tracking through Locked becomes
            // Cancelled; other peers just clear local state and the marker.
            if (TryZdo(out ZDO zdo) && view!.IsOwner() && zdo.GetInt(PhaseKey) is >= (int)CreatureSignaturePhase.Tracking and <= (int)CreatureSignaturePhase.Locked)
                zdo.Set(PhaseKey, (int)CreatureSignaturePhase.Cancelled);
            visuals.Clear();
        }
        static void SetAim(ref CreatureSignatureFrame frame, Vector3 point, Vector3 direction)
        {
            direction.y = 0; direction = direction.normalized;
            frame.X = point.x; frame.Y = point.y; frame.Z = point.z; frame.DirectionX = direction.x; frame.DirectionZ = direction.z;
        }
        static bool GroundAim(CreatureSignatureMove move, ref Vector3 point)
        {
            // Non-finite coordinates are refused; a move with a radius is projected onto the
            // ground and its point becomes the projection's center lowered 0.06 units, while a
            // move without one keeps the point as given.
            if (!CreatureSignatureRules.Finite(point.x) || !CreatureSignatureRules.Finite(point.y) || !CreatureSignatureRules.Finite(point.z)) return false;
            float radius = CreatureSignatureRules.Radius(move);
            if (radius <= 0) return true;
            Vector3 center; Vector3[] source;
            if (!CreatureWarningVisuals.TryProject(point, radius, CreatureSignatureRules.Limits(move), out center, out source)) return false;
            point = center - Vector3.up * CreatureSignatureRules.FloorLift; return true;
        }
        static void Write(ZDO zdo, CreatureSignatureFrame frame)
        {
            zdo.Set(OwnerKey, frame.Owner); zdo.Set(MoveKey, (int)frame.Move); zdo.Set(StartKey, (long)(frame.Start * 10000000)); zdo.Set(DueKey, (long)(frame.Due * 10000000));
            zdo.Set(PointKey, new Vector3(frame.X, frame.Y, frame.Z)); zdo.Set(DirectionKey, new Vector3(frame.DirectionX, 0, frame.DirectionZ)); zdo.Set(PhaseKey, (int)frame.Phase); zdo.Set(SequenceKey, frame.Sequence);
        }
        void TickOwner(ZDO zdo)
        {
            // A frame that no longer reads as valid is cancelled; Advance is told whether this
            // peer still controls the frame, and the phase is written only when it changes.
            if (!TryRead(out CreatureSignatureFrame frame)) { Cancel(); return; }
            CreatureSignaturePhase next = CreatureSignatureRules.Advance(frame, Now, Eligible && frame.Owner == owner && frame.Sequence == localSequence);
            if (next != frame.Phase) zdo.Set(PhaseKey, (int)next);
            if (next == CreatureSignaturePhase.Cancelled) localSequence = 0;
        }
        void Update()
        {
            if (!TryZdo(out ZDO zdo)) { visuals.Clear(); return; }
            CheckOwner(zdo);
            if (view!.IsOwner()) TickOwner(zdo);
            // The marker needs warnings on, a present creature, a valid frame, the rules calling
            // it visible for the current owner and time, and the observer's acceptance; any
            // failure clears it.
            if (!WarningsVisible || !Present || !TryRead(out CreatureSignatureFrame frame) || !CreatureSignatureRules.Visible(frame, zdo.GetOwner(), Now) || !observer.Accept(frame, out _)) { visuals.Clear(); return; }
            visuals.Show(frame);
        }
    }
}
