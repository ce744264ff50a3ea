// Stand-in for the CyriBex.Core module life cycle (ModuleLife, Ledger, LedgerTrack): init runs at start; at the end every recorded reset runs and recorded patches and objects go.
using System;
using System.Collections.Generic;
using HarmonyLib;

namespace CyriBex.Core
{
    public static class ModuleLife
    {
        public static readonly HashSet<string> Running = new HashSet<string>(StringComparer.Ordinal);

        public static void Start(string name, Action init)
        {
            try { init(); Running.Add(name); MwLog.Info(name + " started"); }
            catch (Exception e) { MwLog.Warn(name + " failed to start: " + e); }
        }

        public static void Leaving(string name) => MwLog.Info(name + " leaving");

        public static void End(string name)
        {
            Ledger.Reset();
            Running.Remove(name);
            MwLog.Info(name + " ended");
        }
    }

    public static class Ledger
    {
        private static readonly List<KeyValuePair<string, Action>> Entries = new List<KeyValuePair<string, Action>>();

        public static int Count => Entries.Count;

        public static void Add(string label, Action reset) => Entries.Add(new KeyValuePair<string, Action>(label, reset));

        // Runs the recorded resets, newest first.
        public static void Reset()
        {
            for (int i = Entries.Count - 1; i >= 0; i--)
            {
                KeyValuePair<string, Action> entry = Entries[i];
                try { entry.Value(); }
                catch (Exception e) { MwLog.Warn("reset of " + entry.Key + " failed: " + e.Message); }
            }
            Entries.Clear();
        }
    }

    public static class LedgerTrack
    {
        public static readonly List<string> Patches = new List<string>();

        public static void Patch(Harmony harmony, string label)
        {
            if (harmony == null) return;
            Patches.Add(label);
            Ledger.Add(label, () => { harmony.UnpatchAll(harmony.Id); Patches.Remove(label); });
        }

        public static void Object(UnityEngine.Object target, string label)
        {
            if (target == null) return;
            Ledger.Add(label, () => { if (target != null) UnityEngine.Object.Destroy(target); });
        }
    }
}
