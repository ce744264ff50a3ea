/*
 * Gates creature features per session: Allowed passes whether a ZNet exists, whether it is the
 * server, and whether the server lacks CyriBex to one shared rules object. Reset and
 * ConfirmDefinitions forward to it.
 */
using HarmonyLib;
using CyriBex.Core;
using CyriBex.Creatures.Content;
using UnityEngine;

namespace CyriBex.Creatures
{
    internal static class CreatureSession
    {
        private static readonly CreatureSessionRules State = new();
        internal static bool Allowed => State.Allows(ZNet.instance != null, ZNet.instance != null && ZNet.instance.IsServer(), ModuleSetParity.ServerLacksCyriBex);
        internal static void Reset() => State.Reset();
        internal static void ConfirmDefinitions(bool fromServer, bool authority) => State.ConfirmDefinitions(fromServer, authority);
    }
}
