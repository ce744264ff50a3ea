// Stand-in for the CyriBex.Core module parity and progression helpers (ModuleSetParity, LootProgression): one player who is also the server.
using System;
using System.Collections.Generic;

namespace CyriBex.Core
{
    public static class ModuleSetParity
    {
        public static readonly HashSet<string> Declared = new HashSet<string>(StringComparer.Ordinal);
        public static readonly HashSet<string> Ready = new HashSet<string>(StringComparer.Ordinal);
        public static readonly Dictionary<string, string> Tables = new Dictionary<string, string>(StringComparer.Ordinal);

        // The local player is the server, so the server always has the modules.
        public static bool ServerLacksCyriBex => false;

        public static void DeclareReadiness(string module) { Declared.Add(module); Ready.Remove(module); }
        public static void MarkReady(string module) => Ready.Add(module);
        public static void RegisterTable(string module, string table, string fingerprint) => Tables[module + "/" + table] = fingerprint;
        public static void UnregisterTable(string module, string table) => Tables.Remove(module + "/" + table);
    }

    public static class LootProgression
    {
        static readonly string[] BossKeys = { "defeated_eikthyr", "defeated_gdking", "defeated_bonemass", "defeated_dragon", "defeated_goblinking", "defeated_queen", "defeated_fader" };

        public static int Bosses(Func<string, bool> hasKey)
        {
            int count = 0;
            foreach (string key in BossKeys) if (hasKey(key)) count++;
            return count;
        }
    }
}
