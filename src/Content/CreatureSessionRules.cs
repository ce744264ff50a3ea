namespace CyriBex.Creatures.Content
{
        using System;

        public sealed class CreatureSessionRules
        {
            bool serverDefinitions;
            public void Reset() { serverDefinitions=false; }
            /// <summary>
            /// Only definitions that came from a server, seen by a non-authority peer, unlock use.
            /// Reset clears this.
            /// </summary>
            public void ConfirmDefinitions(bool fromServer,bool authority) { if(fromServer&&!authority)serverDefinitions=true; }
            /// <summary>
            /// Without a network, use is never allowed. The server always may; a client needs the
            /// server to run CyriBex and to have confirmed definitions.
            /// </summary>
            public bool Allows(bool hasNet,bool isServer,bool serverLacksCyriBex) { return hasNet&&(isServer||(!serverLacksCyriBex&&serverDefinitions)); }
            /// <summary>
            /// Blocks only methods starting with "MW_Creatures" when not allowed. A null method
            /// passes.
            /// </summary>
            public static bool MaySend(bool allowed,string method)
                => allowed||method==null||!method.StartsWith("MW_Creatures",StringComparison.Ordinal);
        }
}
