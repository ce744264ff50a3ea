using System;
using System.Collections.Generic;

namespace CyriBex.Creatures
{
    /// <summary>
    /// The mutation visual language: which theme a mutation speaks, where its quiet cues
    /// sit, and how often they are allowed to appear. Pure rules, safe in a headless
    /// client.
    /// </summary>
    public static class MutationVisualRules
    {
        public const string Off = "Off";
        public const string Low = "Low";
        public const string Normal = "Normal";
        public const string High = "High";
        public static readonly string[] Densities = { Off, Low, Normal, High };

        /// <summary>Beyond this a mark is off-screen anyway and costs the sender nothing to omit.</summary>
        public const float MaxRange = 48f;
        /// <summary>Base cadence of an Aura pulse before density scaling.</summary>
        public const float AuraSeconds = 2.5f;
        /// <summary>Base cadence of a Trail dab before density scaling.</summary>
        public const float TrailSeconds = 1f;
        /// <summary>Base spark cadence of a charging Fuse before density scaling.</summary>
        public const float FuseSeconds = 0.3f;
        /// <summary>A linger promise is honoured for no longer than this.</summary>
        public const float MaxLingerSeconds = 12f;
        /// <summary>Cues visible to one client at once, across all senders.</summary>
        public const int MaxLingering = 48;
        /// <summary>Lifetime when a prefab carries none of its own.</summary>
        public const float DefaultLifetime = 3f;
        public const int PoolPerPrefab = 12;

        /// <summary>
        /// One shared empty array serves every miss without allocating.
        /// </summary>
        private static readonly string[] None = new string[0];

        // Index is the TellTheme value; slot zero belongs to TellTheme.None and draws nothing.
        private static readonly string[][] Pulses =
        {
            None,
            new[] { "vfx_blob_hit", "vfx_poisonarrow_hit" },
            new[] { "vfx_blob_frost_hit", "vfx_frostarrow_hit", "vfx_ice_hit" },
            new[] { "vfx_FireAddFuel", "vfx_bonfire_AddFuel" },
            new[] { "fx_lightningweapon_hit", "fx_chainlightning_hit" },
            new[] { "vfx_Smoked", "vfx_odin_despawn" },
            new[] { "vfx_ghost_hit", "vfx_wraith_hit" },
            new[] { "vfx_Potion_stamina_medium", "vfx_Potion_health_medium" },
            new[] { "vfx_spawn_small", "vfx_ghost_spawn" },
            new[] { "vfx_blob_hit", "vfx_poisonarrow_hit" }
        };

        private static readonly string[][] Bursts =
        {
            None,
            new[] { "vfx_blob_death", "vfx_BombBlob_explode_poison" },
            new[] { "vfx_blob_frost_death", "vfx_ice_destroyed", "vfx_ColdBall_Hit" },
            new[] { "vfx_FireballHit", "vfx_skeleton_fire_death", "vfx_FireAddFuel" },
            new[] { "fx_chainlightning_spread", "fx_lightningweapon_hit" },
            new[] { "vfx_odin_despawn", "vfx_Smoked" },
            new[] { "vfx_ghost_death", "vfx_wraith_death" },
            new[] { "vfx_HealthUpgrade", "vfx_Potion_health_medium" },
            new[] { "vfx_spawn_small", "vfx_ghost_spawn" },
            new[] { "vfx_blob_hit", "vfx_poisonarrow_hit" }
        };

        /// <summary>Every prefab a cue can ask for, so the client can warm its pools at catalogue load.</summary>
        public static IEnumerable<string> AllPrefabNames()
        {
            // Names repeat both within and across the two tables, so callers warming pools get
            // duplicates and must tolerate them.
            foreach (string[] set in Pulses)
            {
                for (int i = 0; i < set.Length; i++)
                {
                    yield return set[i];
                }
            }

            foreach (string[] set in Bursts)
            {
                for (int i = 0; i < set.Length; i++)
                {
                    yield return set[i];
                }
            }
        }

        private static readonly Dictionary<string, TellTheme> Themes = new Dictionary<string, TellTheme>(StringComparer.OrdinalIgnoreCase)
        {
            // Unlisted aura or OnDeath mutations fall back to a Spirit cue.
            { "M11", TellTheme.Vigor },
            { "M12", TellTheme.Poison },
            { "M57", TellTheme.Spirit },
            { "M58", TellTheme.Vigor },
            { "M59", TellTheme.Vigor },
            { "M60", TellTheme.Vigor },
            { "M61", TellTheme.Spirit },
            { "M62", TellTheme.Spirit },
            { "M63", TellTheme.Spirit },
            { "M64", TellTheme.Frost },
            { "M65", TellTheme.Smoke },
            { "M66", TellTheme.Vigor },
            { "M67", TellTheme.Spirit },
            { "M68", TellTheme.Spirit },
            { "M112", TellTheme.Vigor },
            { "M13", TellTheme.Fire },
            { "M14", TellTheme.Spawn },
            { "M69", TellTheme.Spirit },
            { "M70", TellTheme.Poison },
            { "M71", TellTheme.Spirit },
            { "M72", TellTheme.Vigor },
            { "M73", TellTheme.Frost },
            { "M74", TellTheme.Shock },
            { "M75", TellTheme.Spirit },
            { "M76", TellTheme.Smoke },
            { "M77", TellTheme.Spawn },
            { "M78", TellTheme.Spirit },
            { "M125", TellTheme.Poison },
            { "M127", TellTheme.Vigor },
            { "M129", TellTheme.Mud },
            { "M82", TellTheme.Fire },
            { "M83", TellTheme.Frost },
            { "M6", TellTheme.Spawn }
        };

        /// <summary>The theme a mutation speaks, <see cref="TellTheme.None"/> when it says nothing.</summary>
        public static TellTheme Theme(string id)
        {
            // This guard comes first because a null key makes the dictionary lookup throw.
            if (string.IsNullOrEmpty(id))
            {
                return TellTheme.None;
            }

            // An explicit entry wins over the category fallback below.
            if (Themes.TryGetValue(id, out TellTheme theme))
            {
                return theme;
            }

            // Spirit is the honest fallback for an aura or a death call that named no theme.
            if (MutationCatalog.TryGet(id, out MutationDef def)
                && (def.Category == "Aura" || def.Category == "OnDeath"))
            {
                return TellTheme.Spirit;
            }

            return TellTheme.None;
        }

        /// <summary>An ongoing aura: pulses for as long as its eligibility holds.</summary>
        public static bool IsAura(string id)
        {
            // M112 and M127 count as auras whatever their category, but only when the catalogue
            // knows them.
            return MutationCatalog.TryGet(id, out MutationDef def)
                && (def.Category == "Aura"
                    || string.Equals(id, "M112", StringComparison.OrdinalIgnoreCase)
                    || string.Equals(id, "M127", StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>A one-shot death call: a burst at the body.</summary>
        public static bool IsDeathBurst(string id)
        {
            return MutationCatalog.TryGet(id, out MutationDef def) && def.Category == "OnDeath";
        }

        /// <summary>A charging Fuse.</summary>
        public static bool IsFuse(string id)
        {
            return IndexOf(FuseIds, id) >= 0;
        }

        /// <summary>A movement dab that keeps the quiet promise of <see cref="TrailSeconds"/>.</summary>
        public static bool IsTrail(string id)
        {
            return IndexOf(TrailIds, id) >= 0;
        }

        /// <summary>The blink mutation.</summary>
        public static bool IsBlink(string id)
        {
            return string.Equals(id, "M6", StringComparison.OrdinalIgnoreCase);
        }

        private static readonly string[] TrailIds = { "M12", "M70", "M76", "M82", "M83" };
        private static readonly string[] FuseIds = { "M13", "M125" };

        /// <summary>The prefab set a theme draws with. Never null.</summary>
        public static string[] Prefabs(TellTheme theme, bool burst)
        {
            int index = (int)theme;
            string[][] table = burst ? Bursts : Pulses;
            // Slot zero and any out-of-range cast return the shared empty set instead of throwing.
            if (index <= 0 || index >= table.Length)
            {
                return None;
            }

            // The returned array is the table's own row, so callers must not write into it.
            return table[index];
        }

        /// <summary>
        /// Whether a drained tell of this kind may draw this mutation; the receiver checks
        /// this before it spends anything on it.
        /// </summary>
        public static bool KindFits(TellKind kind, string id)
        {
            switch (kind)
            {
                case TellKind.Trail:
                    return IsTrail(id);
                case TellKind.Burst:
                    return IsDeathBurst(id);
                case TellKind.Blink:
                    return IsBlink(id);
                case TellKind.Fuse:
                    return IsFuse(id);
                default:
                    return false;
            }
        }

        /// <summary>
        /// First gate, applied where a drained tell is decoded: what is worth allocating comes
        /// through here. The second gate - rate, density, lingering - is the client's alone.
        /// </summary>
        public static bool Accept(int kind, string id, float x, float y, float z, float seconds, float distanceSqr)
        {
            // IsDefined comes first because casting an arbitrary int to the enum never fails on
            // its own. TellKind.Aura has no case in KindFits, so it is refused here along with
            // unknown kinds.
            if (!Enum.IsDefined(typeof(TellKind), kind) || !KindFits((TellKind)kind, id))
            {
                return false;
            }

            if (Theme(id) == TellTheme.None)
            {
                return false;
            }

            // Coordinates are unused below, but a non-finite one still rejects the whole tell.
            if (!Finite(x) || !Finite(y) || !Finite(z) || !Finite(seconds) || !Finite(distanceSqr))
            {
                return false;
            }

            // Squared distances are compared, so no square root is taken: 48 * 48 = 2304.
            return seconds >= 0f && distanceSqr <= MaxRange * MaxRange;
        }

        /// <summary>A promised lifetime, clamped. NaN and infinities spend nothing; negatives clamp to zero.</summary>
        public static float ClampSeconds(float seconds)
        {
            if (!Finite(seconds))
            {
                return 0f;
            }

            // Example: 20 gives 12 and -3 gives 0.
            return Math.Max(0f, Math.Min(MaxLingerSeconds, seconds));
        }

        /// <summary>Whether a density pays any ambient cost at all.</summary>
        public static bool Shows(string density)
        {
            return IntervalScale(density) > 0f;
        }

        /// <summary>How much longer than the base cadence a density asks, zero meaning never.</summary>
        public static float IntervalScale(string density)
        {
            // Density matching is exact and case-sensitive, unlike mutation ids. A null or unknown
            // density behaves as Normal. Example: a Trail at Low gets 1 * 2 = 2 s.
            switch (density)
            {
                case Off:
                    return 0f;
                case Low:
                    return 2f;
                case High:
                    return 0.5f;
                default:
                    return 1f;
            }
        }

        /// <summary>The token rate a density refills the shared spawn budget at; zero admits nothing.</summary>
        public static float SpawnsPerSecond(string density)
        {
            // This uses the same fallthrough, so an unrecognised density refills at the Normal
            // rate.
            switch (density)
            {
                case Off:
                    return 0f;
                case Low:
                    return 4f;
                case High:
                    return 20f;
                default:
                    return 10f;
            }
        }

        /// <summary>Objects one density's cues may hold on screen before the cap leaks them.</summary>
        public static int MaxLive(string density)
        {
            switch (density)
            {
                case Off:
                    return 0;
                case Low:
                    // At Low the live cap equals one prefab's pool size.
                    return PoolPerPrefab;
                case High:
                    return 64;
                default:
                    return 32;
            }
        }

        /// <summary>
        /// The base cadence of a cue's next appearance at <paramref name="density"/>, with the
        /// density's scale applied; infinity when the density asks for nothing.
        /// </summary>
        public static float Interval(TellKind kind, string density)
        {
            float scale = IntervalScale(density);
            if (scale <= 0f)
            {
                return float.PositiveInfinity;
            }

            float baseline;
            // Any kind other than Fuse or Aura takes the Trail cadence. Example: a Fuse at High
            // gets 0.3 * 0.5 = 0.15 s.
            switch (kind)
            {
                case TellKind.Fuse:
                    baseline = FuseSeconds;
                    break;
                case TellKind.Aura:
                    baseline = AuraSeconds;
                    break;
                default:
                    baseline = TrailSeconds;
                    break;
            }

            return baseline * scale;
        }

        /// <summary>
        /// One token from a bucket that earns at <paramref name="perSecond"/> up to one second
        /// of it, so an idle client saves at most one second's worth of spawns. The clock
        /// may step backwards across a world reload; that costs one slice, never the budget.
        /// </summary>
        public static bool Take(ref float tokens, ref float last, float now, float perSecond)
        {
            if (perSecond <= 0f)
            {
                return false;
            }

            // A backwards step resets the anchor, so this call earns nothing instead of a negative
            // refill.
            if (now < last)
            {
                last = now;
            }

            // Savings are capped at perSecond, one second's worth. Example: 10 per second, 0
            // tokens, 0.25 s elapsed gives 2.5 tokens, and taking one leaves 1.5.
            tokens = Math.Min(perSecond, tokens + ((now - last) * perSecond));
            last = now;

            if (tokens < 1f)
            {
                return false;
            }

            tokens -= 1f;
            return true;
        }

        /// <summary>
        /// Whether an aura is due a pulse this wider pass: true exactly when its own shared beat
        /// falls in the half-open window <paramref name="lastScan"/>..<paramref name="now"/>.
        /// Anchoring the beat to the clock, offset by the aura's seeded phase, keeps the pulse
        /// steady while the client's pass rate drifts with frame time and lets it resume on the
        /// same beat after a reload. No time passed is never due.
        /// </summary>
        public static bool AuraPulseDue(float lastScan, float now, float phase, float interval, out int pulse)
        {
            pulse = 0;
            // The negated comparison also rejects a NaN interval, and the Off density's infinite
            // interval never pulses.
            if (!(interval > 0f) || float.IsInfinity(interval) || now <= lastScan)
            {
                return false;
            }

            // Beat index of each clock reading, shifted by the phase. Example: interval 2.5, phase
            // 0.5, lastScan 1.9, now 2.1 gives floors 0 and 1, so the pulse is due with index 1.
            // Several beats skipped in one long pass still report a single pulse.
            long last = (long)Math.Floor((lastScan + phase) / interval);
            long current = (long)Math.Floor((now + phase) / interval);
            // Masking keeps the reported index non-negative when the long beat count exceeds the
            // int range.
            pulse = (int)(current & 0x7FFFFFFF);
            return current != last;
        }

        /// <summary>
        /// An aura's place in its beat, taken from the seed it arrived with so two banners of
        /// one theme seldom flare at the same moment. Infinite and non-positive intervals give
        /// zero.
        /// </summary>
        public static float Phase(int seed, float interval)
        {
            if (!(interval > 0f) || float.IsInfinity(interval))
            {
                return 0f;
            }

            // Masking with 1023 keeps the fraction in [0, 1) even for negative seeds. Example:
            // seed 512, interval 2.5 gives a phase of 1.25.
            return ((seed & 1023) / 1024f) * interval;
        }

        /// <summary>
        /// Which of a carrier's tells the aura cadence may pulse: auras that speak a theme.
        /// </summary>
        public static void Auras(IList<string> ids, List<string> into)
        {
            // The list is cleared first, so a reused list holds only this call's result, and a
            // null input leaves it empty.
            into.Clear();
            if (ids == null)
            {
                return;
            }

            for (int i = 0; i < ids.Count; i++)
            {
                if (IsAura(ids[i]) && Theme(ids[i]) != TellTheme.None)
                {
                    into.Add(ids[i]);
                }
            }
        }

        /// <summary>
        /// The lifetime a cue actually gets: a prefab that says how long it lives wins, anything
        /// else falls back to <see cref="DefaultLifetime"/>, and nothing lives shorter than one
        /// second or longer than five, so a mark cannot outlive its welcome behind a shared pool.
        /// </summary>
        public static float Lifetime(float prefabTimeout)
        {
            // Zero and negative timeouts count as carrying no lifetime, so they get the default of
            // 3 s.
            if (!Finite(prefabTimeout) || prefabTimeout <= 0f)
            {
                return DefaultLifetime;
            }

            // Example: 0.4 gives 1 and 8 gives 5.
            return Math.Max(1f, Math.Min(5f, prefabTimeout));
        }

        private static bool Finite(float v)
        {
            return !float.IsNaN(v) && !float.IsInfinity(v);
        }

        private static int IndexOf(string[] set, string id)
        {
            for (int i = 0; i < set.Length; i++)
            {
                // The comparison ignores case, matching the theme table, and a null id matches
                // nothing.
                if (string.Equals(set[i], id, StringComparison.OrdinalIgnoreCase))
                {
                    return i;
                }
            }

            return -1;
        }
    }
}
