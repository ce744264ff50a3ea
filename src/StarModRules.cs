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

        /// <summary>
        /// The baseline times the mutation factor, divided by a horde multiplier above 1: baseline
        /// 300, factor 1.5 and horde 2 give 225.
        /// </summary>
        public static float MutationMaximum(float baseline,float factor,float horde)=>HordeRules.HealthScale(baseline*factor,horde);

        /// <summary>
        /// The other add-on's baseline read from the current maximum: the stored baseline (or the
        /// maximum without the mutation factor) while the maximum is still the one applied here,
        /// otherwise the maximum itself.
        /// </summary>
        public static float CurrentBaseline(float current,float applied,float baseline,float mutation)
        {
            if(!(current>0f)) return baseline>0f?baseline:0f;
            if(applied>0f && current.Equals(applied)) return baseline>0f?baseline:mutation>0f?current/mutation:current;
            return current;
        }

        /// <summary>
        /// Without a stored baseline, a current maximum that is neither the stored full elite
        /// maximum nor the horde-weakened level-1 elite maximum was set by the other add-on and is
        /// its baseline; otherwise the native product of base health and level is used.
        /// </summary>
        public static float UntrackedSetupBaseline(float current,float selectedNative,float full,float hordes,int level)
        {
            if(current>0f && !current.Equals(full) && !current.Equals(hordes)) return current;
            return level>0?selectedNative:current>0f?current:selectedNative;
        }

        /// <summary>
        /// A baseline taken at the same star level is kept with its confirmed flag; after a level
        /// change, or without a baseline, the native product is used unconfirmed.
        /// </summary>
        public static (float Baseline,bool Confirmed) SetupBaseline(float baseline,float selectedNative,int storedLevel,int level,bool confirmed)
            => baseline>0f && storedLevel==level ? (baseline,confirmed) : (selectedNative,false);

        /// <summary>The stored baseline when it is confirmed for this star level, otherwise 0.</summary>
        public static float ConfirmedBaseline(float baseline,int storedLevel,int level,bool confirmed)
            => confirmed && storedLevel==level && baseline>0f ? baseline : 0f;

        /// <summary>
        /// The base health the other add-on checks: the confirmed baseline per level for the same
        /// star level, otherwise the raw base.
        /// </summary>
        public static float GuardBase(float raw,float baseline,bool confirmed,int storedLevel,int level)
            => confirmed && storedLevel==level && level>0 && baseline>0f ? baseline/level : raw;

        /// <summary>Health moved from one maximum onto another, keeping its fraction.</summary>
        public static float ScaleCurrentHealth(float health,float fromMaximum,float toMaximum)
            => fromMaximum>0f ? health*toMaximum/fromMaximum : health;

        public static readonly string[] KnownParts=
        {
            "starlevelsystem","creaturelevelcontrol","elitecreaturesreborn"
        };
    }
}
