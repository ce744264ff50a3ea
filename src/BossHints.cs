/*
 * Appends the next boss hint to trader greetings and forge hover text while the boss_hints toggle
 * is on. Init registers the toggle and the patches. It also registers a callback that drops the
 * toggle, the per-station state and the cached hint. Hint scans global keys through the shared
 * TimedHint, and each forge keeps its own HoverCache.
 */
using System;
using System.Runtime.CompilerServices;
using HarmonyLib;
using CyriBex.Core;
using UnityEngine;

namespace CyriBex.Creatures
{
    internal static class BossHints
    {
        private static Setting<bool> _on;
        private static readonly BossHintRules.TimedHint Hints = new BossHintRules.TimedHint();
        private static readonly Func<string> Scan = () =>
            BossHintRules.Next((key) => ZoneSystem.instance.GetGlobalKey(key));
        /// <summary>
        /// Weak keys let a collected station drop its state.
        /// </summary>
        private static ConditionalWeakTable<CraftingStation, HoverState> _hovers =
            new ConditionalWeakTable<CraftingStation, HoverState>();

        private sealed class HoverState
        {
            public bool Forge;
            public readonly BossHintRules.HoverCache Cache = new BossHintRules.HoverCache();
        }

        /// <summary>
        /// Runs once per station, so the forge prefab check is not repeated on every hover.
        /// </summary>
        private static HoverState Station(CraftingStation station) => new HoverState
        {
            Forge = BossHintRules.Forge(Utils.GetPrefabName(station.gameObject))
        };

        internal static void Init(SettingsPage page)
        {
            _on = page.Toggle("boss_hints", "Boss hints", true, SettingPolicy.Unrestricted);
            var harmony = new Harmony("miteren.cyribex.creatures.bosshints");
            harmony.PatchAll(typeof(Patches));
            LedgerTrack.Patch(harmony, "creatures boss hints");
            Ledger.Add("creatures boss hints state", () =>
            {
                _on = null;
                _hovers = new ConditionalWeakTable<CraftingStation, HoverState>();
                Hints.Reset();
            });
        }

        private static string Hint()
        {
            // No toggle, toggle off, or no zone system gives an empty hint, which Append ignores.
            if (_on == null || !_on.Value || ZoneSystem.instance == null) return "";
            return Hints.Get(Time.realtimeSinceStartupAsDouble, Scan);
        }

        private static class Patches
        {
            /// <summary>
            /// As a prefix, this rewrites the text before Say uses it.
            /// </summary>
            [HarmonyPatch(typeof(Trader), "Say", typeof(string), typeof(string))]
            [HarmonyPrefix]
            private static void Talk(Trader __instance, string trigger, ref string text)
            {
                if (__instance != null && BossHintRules.Greeting(Utils.GetPrefabName(__instance.gameObject), trigger, __instance.m_didGoodbye))
                    text = BossHintRules.Append(text, Hint());
            }

            [HarmonyPatch(typeof(CraftingStation), nameof(CraftingStation.GetHoverText))]
            [HarmonyPostfix]
            private static void Hover(CraftingStation __instance, ref string __result)
            {
                if (__instance == null || _on == null || !_on.Value) return;
                var state = _hovers.GetValue(__instance, Station);
                // Only forges get the hint; other stations keep their text.
                if (state.Forge) __result = state.Cache.Text(__result, Hint());
            }
        }
    }
}
