/*
 * Announces world tier changes around global-key updates and removes harvest nodes whose stored
 * deadline has passed. The tier prefix reads the defeated-boss count before the key RPC runs and
 * hands it through Harmony's __state to the postfix, which passes it to AnnounceTier. HarvestNode
 * markers register in a shared list, poll their ZDO every five seconds and, when the rules allow,
 * clear persistence and destroy the node.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using CyriBex.Core;
using UnityEngine;

namespace CyriBex.Creatures
{
    public static partial class Elites
    {
        private static class TierPatches
        {
            [HarmonyPatch(typeof(ZoneSystem), "RPC_SetGlobalKey"), HarmonyPrefix]
            private static void BeforeKey(out int __state)
            {
                // Outside server authority or when disabled, 0 is passed on instead of counting.
                __state = ServerAuthority && Enabled ? DefeatedBosses() : 0;
            }

            [HarmonyPatch(typeof(ZoneSystem), "RPC_SetGlobalKey"), HarmonyPostfix]
            private static void AfterKey(int __state)
            {
                // Failures are logged once under a fixed key so a repeating error neither floods
                // the log nor escapes into the key RPC.
                try { AnnounceTier(__state); }
                catch (Exception ex) { MwLog.WarnOnce("elites.tier", "World tier message failed: " + ex.Message); }
            }
        }

        private enum DotKind { Bleed, Poison, Fire }
        private struct ItemTime { public ItemDrop.ItemData Item; public float Time; }
        private struct SightState { public float View, Hear; }
    }

    /// <summary>
    /// Marker on a harvest node; once its stored deadline has passed, the ZDO owner stops persisting it
    /// and destroys the node.
    /// </summary>
    internal sealed class HarvestNode : MonoBehaviour
    {
        private const float Interval = 5f;

        internal static readonly List<HarvestNode> All = new List<HarvestNode>();
        internal static readonly int UntilKey = "cyribex.harvest_until".GetStableHashCode();

        private ZNetView _view;
        private float _next;

        internal static void Ensure(GameObject node)
        {
            if (node.GetComponent<HarvestNode>() == null)
            {
                node.AddComponent<HarvestNode>();
            }
        }

        internal static void Unbind()
        {
            // Iterates a copy because OnDestroy removes entries from All; All is then cleared
            // since Unity's Destroy runs OnDestroy later, not during this loop.
            foreach (var marker in new List<HarvestNode>(All))
            {
                if (marker != null)
                {
                    Destroy(marker);
                }
            }
            All.Clear();
        }

        private void Awake()
        {
            _view = GetComponent<ZNetView>();
            All.Add(this);
        }

        private void OnDestroy()
        {
            All.Remove(this);
        }

        private void Update()
        {
            // _next starts at 0, so the first Update checks at once; later checks run at most once
            // per Interval.
            if (Time.time < _next)
            {
                return;
            }
            _next = Time.time + Interval;

            if (!CreatureSession.Allowed || _view == null || !_view.IsValid() || ZNet.instance == null ||
                ZNetScene.instance == null)
            {
                return;
            }

            var zdo = _view.GetZDO();
            if (zdo == null || !HarvestNodeRules.Remove(_view.IsOwner(), zdo.Persistent,
                    HarvestNodeRules.Millis(ZNet.instance.GetTimeSeconds()), zdo.GetLong(UntilKey, 0L)))
            {
                return;
            }

            zdo.Persistent = false;
            ZNetScene.instance.Destroy(gameObject);
        }
    }
}
