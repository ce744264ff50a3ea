// Stand-in for the maker's shared log of the CyriBex.Core module: lines go to standard output.
using System;
using System.Collections.Generic;

namespace CyriBex.Core
{
    public static class MwLog
    {
        private static readonly HashSet<string> Warned = new HashSet<string>();

        public static void Debug(string message) => Write("Debug", message);
        public static void Info(string message) => Write("Info", message);
        public static void Warn(string message) => Write("Warning", message);

        // Warns once per key; later warnings under the same key are dropped.
        public static void WarnOnce(string key, string message)
        {
            lock (Warned)
                if (!Warned.Add(key)) return;
            Write("Warning", message);
        }

        private static void Write(string level, string message) => Console.WriteLine("[" + level + "] " + message);
    }
}
