using CyriBex.Core;
using UnityEngine;

namespace CyriBex.Creatures
{
    internal static class CreatureSession
    {
        private static readonly CyriBex.Creatures.Content.CreatureSessionRules State =
            new CyriBex.Creatures.Content.CreatureSessionRules();

        internal static bool Allowed
        {
            get
            {
                // Decided from three facts: a world exists, this peer is the server, and whether
                // the server lacks CyriBex.
                return State.Allows(ZNet.instance != null,
                    ZNet.instance != null && ZNet.instance.IsServer(),
                    ModuleSetParity.ServerLacksCyriBex);
            }
        }

        /// <summary>
        /// Forwards to the shared rules object, so all callers see the reset.
        /// </summary>
        internal static void Reset()
        {
            State.Reset();
        }

        internal static void ConfirmDefinitions(bool fromServer, bool authority)
        {
            State.ConfirmDefinitions(fromServer, authority);
        }
    }
}
