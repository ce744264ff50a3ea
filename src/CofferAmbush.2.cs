/*
 * Pins a creature's facing to a stored yaw until a networked awake flag is set, and keeps static
 * registries of the live instances. Awake registers the MonsterAI and Character, takes the current
 * yaw and tries to hold it at once. SetPlacedYaw replaces the yaw, saves it to the ZDO when this
 * peer owns the object, then applies it again. HoldFacing acts only for the owner while the
 * creature session is allowed and the awake flag is false.
 */
using System.Collections.Generic;
using CyriBex.Creatures.Content;
using UnityEngine;

namespace CyriBex.Creatures
{
    /// <summary>
    /// Keeps a dormant coffer creature facing its placed direction until it wakes.
    /// </summary>
    internal sealed class CofferAmbush : MonoBehaviour
    {
        /// <summary>
        /// Filled in Awake and emptied in OnDestroy, so other code can look up which MonsterAI and
        /// Character objects carry this component.
        /// </summary>
        internal static readonly HashSet<MonsterAI> Live = new HashSet<MonsterAI>();
        internal static readonly Dictionary<Character, CofferAmbush> Bodies =
            new Dictionary<Character, CofferAmbush>();
        private MonsterAI ai;
        private Character character;
        private ZNetView view;
        private Rigidbody body;
        private float yaw;

        private void Awake()
        {
            ai = GetComponent<MonsterAI>();
            if (ai != null) Live.Add(ai);
            character = GetComponent<Character>();
            view = GetComponent<ZNetView>();
            body = GetComponent<Rigidbody>();
            if (character != null) Bodies[character] = this;
            yaw = transform.eulerAngles.y;
            HoldFacing();
        }

        private void OnDestroy()
        {
            Live.Remove(ai);
            if (character != null) Bodies.Remove(character);
        }

        internal void SetPlacedYaw(float placedYaw)
        {
            yaw = placedYaw;
            if (view != null && view.IsValid() && view.IsOwner())
                view.GetZDO().Set("MW_CofferYaw", yaw);
            HoldFacing();
        }

        internal bool HoldFacing()
        {
            if (!CreatureSession.Allowed || character == null
                || view == null || !view.IsValid() || !view.IsOwner()) return false;
            var zdo = view.GetZDO();
            if (zdo.GetBool("MW_CofferAwake", false)) return false;
            // The yaw stored in the ZDO wins over the local field, so a value saved by an earlier
            // owner survives an ownership change. The local field is only the default.
            yaw = zdo.GetFloat("MW_CofferYaw", yaw);
            zdo.Set("MW_CofferYaw", yaw);
            NewCreatureRules.CofferHoldLook(yaw, out float x, out float z);
            character.SetLookDir(new Vector3(x, 0f, z), 0f);
            // The rotation is set on both the transform and the rigidbody, so the physics body
            // agrees with the transform.
            Quaternion out1 = Quaternion.Euler(0f, yaw, 0f);
            transform.rotation = out1;
            if (body != null) body.rotation = out1;
            return true;
        }
    }
}
