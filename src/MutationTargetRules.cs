/*
 * Static rules that decide whether mutation effects apply between creatures, and which mutations
 * stay active once a creature is tamed. A fixed table, matched ordinally and case-sensitively,
 * maps each known mutation id to a TamedMode. Mode and WorksTamed read that table, and Active
 * filters a live id list through it. The other methods are pure boolean predicates over flags the
 * caller has already resolved.
 */
namespace CyriBex.Creatures {
    public static class MutationTargetRules {
        static readonly System.Collections.Generic.Dictionary<string, TamedMode> Modes = Build();

        /// <summary>
        /// When enabled, a hit from a resolved tamed attacker is rejected if liveMayHit is false.
        /// Otherwise non-mutation hits pass untouched. A mutation hit needs the feature enabled, a
        /// resolved attacker if there is one, and tameMayHit when tamedMarker is set. Only an
        /// accepted mutation hit sets clearAttacker.
        /// </summary>
        public static bool AcceptHit (bool enabled, bool mutationHit, bool tamedMarker,
            bool hasAttacker, bool attackerResolved, bool attackerTamed, bool liveMayHit,
            bool tameMayHit, out bool clearAttacker) {
            clearAttacker = false;
            if (enabled && attackerResolved && attackerTamed && !liveMayHit) return false;
            if (!mutationHit) return true;
            if (!enabled || hasAttacker && !attackerResolved || tamedMarker && !tameMayHit) return false;
            clearAttacker = true;
            return true;
        }

        /// <summary>
        /// An untamed source may affect anything. A tamed source may affect only a hostile target
        /// that is neither a player nor tamed.
        /// </summary>
        public static bool MayAffect (bool sourceTamed, bool targetIsPlayer, bool targetTamed,
            bool targetHostile) {
            return !sourceTamed || (!targetIsPlayer && !targetTamed && targetHostile);
        }

        public static bool TameHostile (bool targetPlayerFaction, bool targetTamed, bool targetCalmDverger) {
            return !targetPlayerFaction && !targetTamed && !targetCalmDverger;
        }

        /// <summary>
        /// Players are never allies. A tamed source counts only tamed targets as allies, and an
        /// untamed source goes by faction.
        /// </summary>
        public static bool IsAlly (bool sourceTamed, bool sameFaction, bool targetIsPlayer, bool targetTamed) {
            return !targetIsPlayer && (sourceTamed ? targetTamed : sameFaction);
        }

        /// <summary>
        /// Each loop assigns with the indexer, so an id listed in two groups takes the mode of the
        /// later group.
        /// </summary>
        static System.Collections.Generic.Dictionary<string, TamedMode> Build () {
            System.Collections.Generic.Dictionary<string, TamedMode> map =
                new System.Collections.Generic.Dictionary<string, TamedMode>(System.StringComparer.Ordinal);
            foreach (string id in new[] { "Tough", "Fast", "Regen", "M33", "M38", "M39", "M49", "M5", "M6", "M7",
                "M31", "M32", "M34", "M35", "M36", "M37", "M40", "M41", "M42", "M8", "M10", "M43", "M44", "M45",
                "M46", "M47", "M48", "M50", "M51", "M52", "M53", "M54", "M56", "M124", "M77", "M84", "M85",
                "M86", "M87", "M88", "M97", "M98", "M99", "M104", "M105", "M126" })
                map[id] = TamedMode.Self;
            foreach (string id in new[] { "M16", "M1", "M2", "M3", "M4", "M17", "M18", "M19", "M20", "M21",
                "M22", "M23", "M24", "M25", "M26", "M27", "M28", "M29", "M30", "M79", "M80", "M92", "M100",
                "M121", "M122", "M123" })
                map[id] = TamedMode.OnHit;
            foreach (string id in new[] { "M57", "M61", "M63", "M64", "M12", "M78", "M81", "M82", "M83", "M91",
                "M93", "M96", "M9", "M89", "M90", "M15", "M113", "M13", "M69", "M70", "M71", "M72", "M73",
                "M74", "M75", "M76", "M125", "M11", "M55", "M58", "M59", "M60", "M62", "M65", "M66", "M67", "M68" })
                map[id] = TamedMode.Guarded;
            foreach (string id in new[] { "M94", "M95", "M14", "M129" }) map[id] = TamedMode.Dormant;
            return map;
        }

        /// <summary>
        /// Null and unlisted ids fall back to Dormant, so an unknown mutation is dropped on tamed
        /// creatures.
        /// </summary>
        public static TamedMode Mode (string id) {
            TamedMode mode;
            return id != null && Modes.TryGetValue(id, out mode) ? mode : TamedMode.Dormant;
        }

        public static bool WorksTamed (string id) {
            return Mode(id) != TamedMode.Dormant;
        }

        /// <summary>
        /// Untamed creatures and null lists pass through unchanged. The first pass counts survivors
        /// so that the same array comes back without allocation when nothing is dropped. For
        /// example, three ids with one Dormant give a new two-element array.
        /// </summary>
        public static string[] Active (bool tamed, string[] live) {
            if (!tamed || live == null) return live;
            int keep = 0;
            foreach (string id in live) if (WorksTamed(id)) keep++;
            if (keep == live.Length) return live;
            string[] active = new string[keep];
            keep = 0;
            foreach (string id in live) if (WorksTamed(id)) active[keep++] = id;
            return active;
        }
    }
}
