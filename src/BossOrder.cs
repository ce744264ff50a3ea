/*
 * Blocks summoning a boss until the boss before it in the fight order has been defeated, and tells
 * the player which one is missing. The gated paths are local bowl interaction and item use, the
 * bowl's InitiateSpawnBoss, the owner's RPC_SpawnBoss handler, and, on the server, any routed
 * RPC_SpawnBoss aimed at a ZDO. Each path maps the bowl to its boss's defeat key and asks
 * BossOrderRules for the required earlier key against the world's global keys. It refuses whenever
 * a key comes back, and the hover text shows the same message.
 */
using HarmonyLib;
using CyriBex.Core;
using UnityEngine;

namespace CyriBex.Creatures
{
    static class BossOrder
    {
        static Setting<bool> _on;

        /// <summary>
        /// Also requires ZoneSystem, because the defeated check reads its global keys.
        /// </summary>
        static bool Enabled => CreatureSession.Allowed && _on != null && _on.Value && ZoneSystem.instance != null;
        static bool Server => ZNet.instance != null && ZNet.instance.IsServer();

        internal static void Init(SettingsPage page)
        {
            _on = page.Toggle("boss_order", "Boss order", true);
            var harmony = new Harmony("miteren.cyribex.creatures.bossorder");
            harmony.PatchAll(typeof(Patches));
            LedgerTrack.Patch(harmony, "creatures boss order");
            Ledger.Add("creatures boss order state", () => _on = null);
        }

        // A bowl's boss prefab names the global key that its defeat sets.
        static string BossKey(OfferingBowl bowl) =>
            bowl == null || bowl.m_bossPrefab == null ? null : bowl.m_bossPrefab.GetComponent<Character>()?.m_defeatSetGlobalKey;
        /// <summary>
        /// Routed RPCs carry only a method hash, so spawn requests are recognised by this stable
        /// hash of the handler name.
        /// </summary>
        static readonly int SpawnBossHash = "RPC_SpawnBoss".GetStableHashCode();

        /// <summary>
        /// RequiredBoss tests the enabled flag before calling the lambda, so the global key lookup
        /// runs only after Enabled found ZoneSystem present.
        /// </summary>
        static string Required(string key) => BossOrderRules.RequiredBoss(Enabled, key, defeated => ZoneSystem.instance.GetGlobalKey(defeated));
        /// <summary>
        /// Falls back to the raw name token when no Localization instance exists.
        /// </summary>
        static string Message(string key) => BossOrderRules.Message(Localization.instance == null ? BossOrderRules.NameToken(key) : Localization.instance.Localize(BossOrderRules.NameToken(key)));

        /// <summary>
        /// Returns true to block the action, after showing the reason to the user when there is
        /// one.
        /// </summary>
        static bool Refuse(OfferingBowl bowl, Humanoid user)
        {
            if (!Enabled) return false;
            var required = Required(BossKey(bowl));
            if (required == null) return false;
            if (user != null) user.Message(MessageHud.MessageType.Center, Message(required));
            return true;
        }

        // Tries the loaded bowl first, then the ZDO's prefab, then the authored location.
        static string BossKey(ZDO zdo)
        {
            var scene = ZNetScene.instance;
            if (zdo == null || scene == null) return null;
            var prefab = scene.GetPrefab(zdo.GetPrefab());
            // Each lookup is passed as a lambda, so it runs only if ResolveBowl invokes it.
            return BossAltarRules.ResolveBowl(
                () => BossKey(scene.FindInstance(zdo.m_uid)?.GetComponentInChildren<OfferingBowl>(true)),
                () => BossKey(prefab == null ? null : prefab.GetComponentInChildren<OfferingBowl>(true)),
                () => LocationKey(zdo, prefab));
        }

        static string LocationKey(ZDO zdo, GameObject prefab)
        {
            // Only location proxies are resolved this way. The location index stored on the ZDO
            // selects the authored location, whose prefab asset is loaded for the lookup and
            // released in finally even if the lookup throws.
            if (prefab == null || prefab.GetComponent<LocationProxy>() == null) return null;
            var location = ZoneSystem.instance.GetLocation(zdo.GetInt(ZDOVars.s_location, 0));
            if (location == null) return null;
            var reference = location.m_prefab;
            reference.Load();
            try { return BossKey(reference.Asset == null ? null : reference.Asset.GetComponentInChildren<OfferingBowl>(true)); }
            finally { reference.Release(); }
        }

        static void Notify(long sender, string previous)
        {
            var rpc = ZRoutedRpc.instance;
            // A sender of 0 gets no message, and the routed ShowMessage carries the name token
            // unlocalized inside its text.
            if (sender != 0 && rpc != null) rpc.InvokeRoutedRPC(sender, "ShowMessage", (int)MessageHud.MessageType.Center, BossOrderRules.Message(BossOrderRules.NameToken(previous)));
        }

        static bool AllowRouted(ZRoutedRpc.RoutedRPCData data)
        {
            // Everything except an enabled, server-side spawn request aimed at a ZDO passes
            // untouched; returning true lets the game continue.
            if (!Server || !Enabled || data.m_targetZDO.IsNone() || data.m_methodHash != SpawnBossHash) return true;
            var required = Required(BossKey(ZDOMan.instance?.GetZDO(data.m_targetZDO)));
            if (required == null) return true;
            Notify(data.m_senderPeerID, required);
            return false;
        }

        /// <summary>
        /// Every prefix returns false when an earlier prefix has already skipped the original,
        /// which keeps that decision rather than reviving the call.
        /// </summary>
        static class Patches
        {
            /// <summary>
            /// Hold interactions pass through; only a plain press is checked.
            /// </summary>
            [HarmonyPatch(typeof(OfferingBowl), nameof(OfferingBowl.Interact)), HarmonyPrefix, HarmonyPriority(Priority.First)]
            static bool Interact(OfferingBowl __instance, Humanoid user, bool hold, bool __runOriginal = true) => __runOriginal && (hold || !Refuse(__instance, user));

            [HarmonyPatch(typeof(OfferingBowl), nameof(OfferingBowl.UseItem)), HarmonyPrefix]
            static bool UseItem(OfferingBowl __instance, Humanoid user, ref bool __result, bool __runOriginal = true)
            {
                if (!__runOriginal) return false;
                if (!Refuse(__instance, user)) return true;
                // The refusal is reported as a handled use while the original is skipped.
                __result = true;
                return false;
            }

            /// <summary>
            /// Uses the interacting user recorded on the bowl for the refusal message.
            /// </summary>
            [HarmonyPatch(typeof(OfferingBowl), nameof(OfferingBowl.InitiateSpawnBoss)), HarmonyPrefix, HarmonyPriority(Priority.First)]
            static bool Initiate(OfferingBowl __instance, bool __runOriginal = true) => __runOriginal && !Refuse(__instance, __instance.m_interactUser);

            [HarmonyPatch(typeof(OfferingBowl), "RPC_SpawnBoss"), HarmonyPrefix, HarmonyPriority(Priority.First)]
            static bool Spawn(OfferingBowl __instance, long senderId, bool __runOriginal = true)
            {
                if (!__runOriginal) return false;
                // Only the owner of the bowl's network view decides; on other peers the call goes
                // through.
                if (!Enabled || __instance.m_nview == null || !__instance.m_nview.IsOwner()) return true;
                var required = Required(BossKey(__instance));
                if (required == null) return true;
                Notify(senderId, required);
                return false;
            }

            /// <summary>
            /// Route and Handle share AllowRouted, so a spawn request is checked on both the
            /// routing path and the handling path.
            /// </summary>
            [HarmonyPatch(typeof(ZRoutedRpc), nameof(ZRoutedRpc.RouteRPC)), HarmonyPrefix, HarmonyPriority(Priority.First)]
            static bool Route(ZRoutedRpc.RoutedRPCData __0, bool __runOriginal = true) => __runOriginal && AllowRouted(__0);
            [HarmonyPatch(typeof(ZRoutedRpc), nameof(ZRoutedRpc.HandleRoutedRPC)), HarmonyPrefix, HarmonyPriority(Priority.First)]
            static bool Handle(ZRoutedRpc.RoutedRPCData __0, bool __runOriginal = true) => __runOriginal && AllowRouted(__0);

            /// <summary>
            /// Runs after the altar inventory patch and at the lowest priority, so the order
            /// message is appended to the final text.
            /// </summary>
            [HarmonyPatch(typeof(OfferingBowl), "GetHoverText"), HarmonyPostfix, HarmonyAfter("miteren.cyribex.world.altarinventory"), HarmonyPriority(Priority.Last)]
            static void Hover(OfferingBowl __instance, ref string __result)
            {
                if (!Enabled) return;
                var required = Required(BossKey(__instance));
                if (required != null) __result += "\n" + Message(required);
            }
        }
    }
}
