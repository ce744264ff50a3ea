/*
 * Polls a networked object every five seconds. When HarvestNodeRules.Remove allows it, judged from
 * ownership, persistence, network time in milliseconds and the stored deadline, the poll clears
 * the object's persistence and destroys it through ZNetScene. Every live instance registers itself
 * in All, so Unbind can remove them all at once.
 */
using System.Collections.Generic;
using UnityEngine;

namespace CyriBex.Creatures;

/// <summary>ZNetView owner-only poll that removes an elite carcass once its
/// stored deadline has passed.</summary>
internal sealed class HarvestNode : MonoBehaviour
{
    internal static readonly List<HarvestNode> All = new();
    /// <summary>
    /// Key for the deadline stored on the ZDO; a missing value reads as 0.
    /// </summary>
    internal static readonly int UntilKey = StringExtensionMethods.GetStableHashCode("cyribex.harvest_until");

    private const float Interval = 5f;

    private ZNetView? _view;
    /// <summary>
    /// Starts at 0, so the first Update checks immediately.
    /// </summary>
    private float _next;

    internal static void Ensure(GameObject node)
    {
        if (node.GetComponent<HarvestNode>() == null)
            node.AddComponent<HarvestNode>();
    }

    /// <summary>Destroys every living poll.</summary>
    internal static void Unbind()
    {
        // Iterates a copy and then clears All, so the registry is empty even before Unity's
        // deferred OnDestroy calls run.
        foreach (HarvestNode node in new List<HarvestNode>(All))
            if (node != null) Destroy(node);
        All.Clear();
    }

    private void Awake()
    {
        _view = GetComponent<ZNetView>();
        All.Add(this);
    }

    private void OnDestroy() => All.Remove(this);

    private void Update()
    {
        if (Time.time < _next) return;
        _next = Time.time + Interval;
        if (!CreatureSession.Allowed || _view == null || !_view.IsValid()
            || ZNet.instance == null || ZNetScene.instance == null) return;
        ZDO? zdo = _view.GetZDO();
        if (zdo == null) return;
        if (!HarvestNodeRules.Remove(_view.IsOwner(), zdo.Persistent,
                HarvestNodeRules.Millis(ZNet.instance.GetTimeSeconds()),
                zdo.GetLong(UntilKey, 0L))) return;
        // Clear persistence, then destroy the carcass.
        zdo.Persistent = false;
        ZNetScene.instance.Destroy(gameObject);
    }
}
