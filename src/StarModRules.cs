using System;
using System.Collections.Generic;
using HarmonyLib;

namespace CyriBex.Creatures
{
    public static class StarModRules
    {
        public static bool Detected(IEnumerable<string> pluginGuids)
        {
            if(pluginGuids==null)return false;
            foreach(string guid in pluginGuids)
            {
                // This add-on's own plugins are skipped, so it never stands aside for itself.
                if(string.IsNullOrEmpty(guid) || guid.StartsWith("miteren.cyribex",StringComparison.OrdinalIgnoreCase))continue;
                foreach(string part in KnownParts)
                    if(guid.IndexOf(part,StringComparison.OrdinalIgnoreCase)>=0)return true;
            }
            return false;
        }

        /// <summary>
        /// Standing aside needs both the setting and a detected add-on.
        /// </summary>
        public static bool StandsDown(bool setting,bool detected){return setting && detected;}

        /// <summary>
        /// While standing aside, steps and shown levels read as zero.
        /// </summary>
        public static float Step(float step,bool standsDown){return standsDown?0f:step;}
        public static int ShownLevel(int level,bool standsDown){return standsDown?0:level;}

        public static readonly string[] KnownParts=
        {
            "starlevelsystem","creaturelevelcontrol","elitecreaturesreborn"
        };
    }
}
