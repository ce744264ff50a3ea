/*
 * Runs the chest-like monster on the owning peer. While the ZDO flag MW_CofferAwake is false,
 * HoldFacing pins the body to a yaw stored in the ZDO. A use goes from Interact by RPC to the
 * owner, and TakeUse hands it on once. Ambush then arms either a blow to apply or a prey to pounce
 * on. AwakeTick applies that pending state each tick, and calls Pounce and Leap, before letting
 * hops close the distance. Two static maps, shared by every instance, look up the component from
 * its MonsterAI or its Character.
 */
using System.Collections.Generic;
using HarmonyLib;
using CyriBex.Creatures.Content;
using UnityEngine;

namespace CyriBex.Creatures
{
    // Sleeping decoy: while asleep the owner keeps it facing its stored direction; a use wakes it,
    // after which it lands the pending blow or pounces on its prey, then closes in with bounded hops.
    internal sealed class CofferAmbush : MonoBehaviour, Interactable
    {
        internal const string UseRpc = "MW_CofferUse";
        /// <summary>
        /// Entries are added in Awake and removed in OnDestroy. Because the indexer is used, a
        /// second component on the same AI replaces the first.
        /// </summary>
        internal static readonly Dictionary<MonsterAI, CofferAmbush> Live = new Dictionary<MonsterAI, CofferAmbush>();
        internal ZNetView View { get { return view; } }
        internal static readonly Dictionary<Character, CofferAmbush> Bodies
            = new Dictionary<Character, CofferAmbush>();
        private MonsterAI ai;
        private Character character;
        private ZNetView view;
        private Rigidbody body;
        private CofferLid lid;
        private float yaw;
        private bool used;
        private Character waker;
        private Character prey;
        private HitData blow;
        private float pounceUntil;
        private float sinceHop;
        private bool lunge;
        // Vanilla jump interval: suspended while the lid's own moves run, restored otherwise.
        private float donorHop;

        private void Awake()
        {
            ai = GetComponent<MonsterAI>();
            if (ai != null)
            {
                Live[ai] = this;
                // The original jump interval is kept so AwakeTick can restore it whenever lid
                // moves are off.
                donorHop = ai.m_jumpInterval;
            }
            character = GetComponent<Character>();
            view = GetComponent<ZNetView>();
            body = GetComponent<Rigidbody>();
            lid = GetComponent<CofferLid>();
            if (character != null)
            {
                Bodies[character] = this;
                character.m_onDeath += OnDeath;
            }
            // The use RPC is registered only when the view is already valid during Awake.
            if (view != null && view.IsValid())
                view.Register<ZDOID>(UseRpc, RPC_Use);
            // The spawn rotation seeds the yaw. HoldFacing prefers a yaw already stored in the
            // ZDO.
            yaw = base.transform.eulerAngles.y;
            HoldFacing();
        }

        private void OnDestroy()
        {
            if (ai != null) Live.Remove(ai);
            if (character != null) Bodies.Remove(character);
        }

        private void OnDeath()
        {
            CreatureDefs.DropCofferLoot(character, view);
            lid?.ShowDeath(true, 0f);
        }

        // Owner-side sleep pin: while asleep the body is rotated back to its stored yaw and
        // looks along it.
        internal bool HoldFacing()
        {
            // Only the owner in an allowed session writes the ZDO and the rotation. Every other
            // peer gets false.
            if (!CreatureSession.Allowed || character == null || view == null || !view.IsValid() || !view.IsOwner()) return false;
            var zdo = view.GetZDO();
            if (zdo.GetBool("MW_CofferAwake", false)) return false;
            yaw = zdo.GetFloat("MW_CofferYaw", yaw);
            // Writing the yaw back seeds the ZDO on the first call, so a later owner keeps the
            // same direction.
            zdo.Set("MW_CofferYaw", yaw);
            NewCreatureRules.CofferHoldLook(yaw, out float x, out float z);
            character.SetLookDir(new Vector3(x, 0f, z), 0f);
            var rotation = Quaternion.Euler(0f, yaw, 0f);
            base.transform.rotation = rotation;
            // Setting the rigidbody rotation as well keeps the physics body aligned with the
            // transform.
            if (body != null) body.rotation = rotation;
            return true;
        }

        // Interactable: the use is sent to the owner by RPC while the decoy is asleep.
        public bool Interact(Humanoid user, bool hold, bool alt)
        {
            // Held uses, and uses after waking, are refused without sending an RPC.
            if (hold || user == null || view == null || !view.IsValid() || view.GetZDO().GetBool("MW_CofferAwake", false)) return false;
            view.InvokeRPC(UseRpc, user.GetZDOID());
            return true;
        }

        public bool UseItem(Humanoid user, ItemDrop.ItemData item) { return false; }

        private void RPC_Use(long sender, ZDOID user)
        {
            // Only the owner records a use, so the pending state lives on one peer.
            if (view == null || !view.IsValid() || !view.IsOwner()) return;
            var waking = ZNetScene.instance == null ? null : ZNetScene.instance.FindInstance(user);
            used = true;
            // If the user's instance can't be found, the use still counts, but no waker is
            // recorded.
            waker = waking == null ? null : waking.GetComponent<Character>();
        }

        // Consumes a pending use and the character that made it.
        internal bool TakeUse(out Character by) { by = waker; bool wasUsed = used; used = false; waker = null; return wasUsed; }

        /// <summary>
        /// The blow and the prey never both stay set. With a hit the prey is cleared and the blow
        /// lands on the next AwakeTick. Without a hit the prey gets a 1.5 s pounce window.
        /// </summary>
        internal void Ambush(Character target, HitData hit) { blow = hit; prey = hit == null ? target : null;
            pounceUntil = Time.time + CofferMoveRules.PounceWindow; }

        // Owner-side tick while awake: lands the pending blow, pounces on the prey, then closes in
        // with hops; vanilla AI otherwise.
        internal bool AwakeTick(MonsterAI monster, float dt)
        {
            if (character == null) return false;
            // With lid moves on, an interval of 0 suspends vanilla jumps. Otherwise the captured
            // interval is restored.
            monster.m_jumpInterval = CofferLid.MovesOn ? 0f : donorHop;
            if (blow != null)
            {
                var pending = blow;
                // The blow is cleared before Damage, so it is applied only once.
                blow = null;
                character.Damage(pending);
            }
            if (character.IsDead() || character.IsTamed()) { prey = null; lid?.TickCombat(monster); return false; }
            // With lid moves off, the prey is only handed to targeting. There are no pounces or
            // hops.
            if (!CofferLid.MovesOn)
            {
                if (prey != null)
                {
                    monster.Alert();
                    CreatureDefs.CofferTarget(monster, prey);
                    prey = null;
                }
                lid?.TickCombat(monster);
                return false;
            }
            if (prey != null) { Pounce(monster); return false; }
            // A true result from the lid is passed on, and the hop timer does not advance that
            // tick.
            if (lid != null && lid.TickCombat(monster)) return true;
            sinceHop += dt;
            // Hop attempts come at least 0.9 s apart. Leap and a successful Pounce both reset the
            // timer.
            if (sinceHop < CofferMoveRules.HopInterval) return false;
            var target = monster.GetTargetCreature();
            if (target == null) return false;
            var flat = target.transform.position - base.transform.position;
            flat.y = 0f;
            // The last argument is the gap to the target's edge. For example, a flat distance of 5
            // with radius 0.5 passes 4.5.
            if (!CofferMoveRules.Hops(true, monster.IsAlerted(), monster.CanSeeTarget(target), character.IsOnGround(), character.InAttack() || character.IsStaggering(), sinceHop, flat.magnitude - target.GetRadius())) return false;
            // The first hop after a pounce reaches 4 instead of 2.5.
            Leap(target, lunge ? CofferMoveRules.LungeReach : CofferMoveRules.HopReach);
            lunge = false;
            return false;
        }

        // Targets the prey within the surprise window, equips a weapon if needed and starts the
        // melee attack, leaping in when the prey is out of reach.
        private void Pounce(MonsterAI monster)
        {
            // The pounce ends when the prey is gone or dead, when the window passes, or when the
            // body is not a Humanoid.
            if (prey == null || prey.IsDead() || Time.time > pounceUntil || !(character is Humanoid human))
            {
                prey = null;
                return;
            }
            monster.Alert();
            CreatureDefs.CofferTarget(monster, prey);
            if (human.GetCurrentWeapon() == null)
            {
                human.EquipBestWeapon(prey, null, null, null);
                // After equipping, the attack is tried on a later tick while the window lasts.
                return;
            }
            var direction = prey.transform.position - base.transform.position;
            direction.y = 0f;
            Face(direction);
            // If the attack won't start, the prey is kept and retried on the next tick until
            // pounceUntil.
            if (!character.StartAttack(prey, false)) return;
            var striking = prey;
            prey = null;
            lunge = true;
            sinceHop = 0f;
            // The body leaps only beyond a gap of 1.4. For example, 3 m away with radius 0.5 gives
            // 2.5, so it leaps with reach 4.
            if (direction.magnitude - striking.GetRadius() > CofferMoveRules.BiteAiRange) Leap(striking, CofferMoveRules.LungeReach);
        }

        private void Leap(Character target, float reach)
        {
            Vector3 to = target.transform.position - base.transform.position;
            to.y = 0f;
            float distance = to.magnitude;
            // Very small distances are skipped so the direction is never divided by about zero.
            if (distance < 0.01f) return;
            float horizontal, vertical;
            // Gravity is passed as a positive magnitude.
            CofferMoveRules.LeapVelocity(distance, target.GetRadius(), reach, -Physics.gravity.y, out horizontal, out vertical);
            var direction = to / distance;
            Face(direction);
            character.ForceJump(direction * horizontal + Vector3.up * vertical, !character.InAttack());
            sinceHop = 0f;
            if (lid != null) lid.OnHop();
        }

        private void Face(Vector3 direction)
        {
            direction.y = 0f;
            // Almost-zero directions are ignored, so a zero vector is never normalized.
            if (direction.sqrMagnitude < 0.0001f) return;
            direction.Normalize();
            character.SetLookDir(direction, 0f);
            var rotation = Quaternion.LookRotation(direction);
            base.transform.rotation = rotation;
            if (body != null) body.rotation = rotation;
        }
    }
}
