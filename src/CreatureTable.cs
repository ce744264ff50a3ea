/*
 * Applies a table of creature rules to elite chance, health and damage. Init registers the table,
 * builds a CreatureRuleIndex from its rows and rebuilds it whenever the table changes, while
 * Harmony patches read that index on each health lookup and damage RPC. Read validates each row,
 * and CreatureRuleIndex files it under a creature, a biome or a creature-and-biome pair. For
 * merges those layers into the elite chance, but health and damage factors come only from creature
 * rows. Teardown unhooks the table and resets the index to Empty.
 */
namespace CyriBex.Creatures
{
    using Core;
    using HarmonyLib;
    using System.Collections.Generic;
    using System;
    using UnityEngine;

    public static class CreatureTable
    {
        static BulkTable<CreatureRow>? _table;
        static Harmony? _harmony;
        /// <summary>
        /// Replaced whole on rebuild and never edited, so readers see either the old index or the
        /// new one.
        /// </summary>
        static CreatureRuleIndex _index = CreatureRuleIndex.Empty;

        public static void Init()
        {
            // If registration throws, _index stays Empty and a warning is logged once; the patches
            // below are installed anyway. The size cap 256 << 10 is 262144.
            try { _table = BulkTables.Register<CreatureRow>(CreatureTableRules.Module, CreatureTableRules.Name, CreatureTableRules.Read, new BulkTableBounds(256 << 10, CreatureTableRules.MaxRows, 65536, 6)); _index = Build(); _table.Changed += Changed; }
            catch (Exception error) { MwLog.WarnOnce("creatures rule table", $"The creature rules table is not in use: {error.Message}"); }
            _harmony = new Harmony("miteren.cyribex.creatures.rules");
            _harmony.PatchAll(typeof(Patches));
            LedgerTrack.Patch(_harmony, "creatures rule table");
            // Unsubscribing before disposing keeps change events from reaching a disposed table,
            // and every lookup falls back to Empty.
            Ledger.Add("creatures rule table state", () => { if (_table != null) { _table.Changed -= Changed; _table.Dispose(); _table = null; } _index = CreatureRuleIndex.Empty; _harmony = null; });
        }

        /// <summary>Effective chance. The row's number replaces the preset roll; the preset's
        /// off switch still wins, and the day bonus scales either.</summary>
        internal static float EliteChance(float preset, bool presetOff, int prefab, int biome)
            => CreatureTableRules.EliteChance(preset, presetOff, _index.Count == 0 ? CreatureRule.None : _index.For(prefab, biome), DayScale.Bonus);

        /// <summary>
        /// Row names become prefab hashes with GetStableHashCode, matching the prefab hash read
        /// from creatures' ZDOs.
        /// </summary>
        static CreatureRuleIndex Build()
            => _table is null ? CreatureRuleIndex.Empty : CreatureRuleIndex.Build(_table.Rows, x => x.GetStableHashCode());

        /// <summary>
        /// Rebuilds the index and refits each non-player creature this peer owns whose health
        /// factor differs between the old and new index; e.g. a row moving from 150 to 200 changes
        /// the factor from 1.5 to 2. When neither index has health rules, no creature is visited.
        /// </summary>
        static void Changed()
        {
            CreatureRuleIndex before = _index;
            _index = Build();
            if (!before.AnyHealth && !_index.AnyHealth) return;
            foreach (Character creature in Character.GetAllCharacters())
            {
                if (creature == null || creature.IsPlayer() || creature.m_nview == null || !creature.m_nview.IsValid() || !creature.m_nview.IsOwner()) continue;
                int prefab = creature.m_nview.GetZDO().GetPrefab();
                if (before.Health(prefab) != _index.Health(prefab)) Elites.Refit(creature, 0f, false);
            }
        }

        static float HealthFactor(Character? character)
        {
            // Factor 1 means untouched: no health rules, no creature, a player, a disallowed
            // session or no ZDO; otherwise a row health of 150 gives 1.5, so a base of 200 becomes
            // 300.
            if (!_index.AnyHealth || character == null || character.IsPlayer() || !CreatureSession.Allowed) return 1f;
            ZDO? zdo = character.m_nview != null && character.m_nview.IsValid() ? character.m_nview.GetZDO() : null;
            return zdo == null ? 1f : _index.Health(zdo.GetPrefab());
        }

        static void ScaleDamage(HitData? hit, ZNetView? target)
        {
            // Hits with no attacker object are left as they are.
            if (hit == null || hit.m_attacker == ZDOID.None || ZDOMan.instance == null) return;
            int dayBonus = DayScale.Bonus;
            // The day bonus counts only on the peer that owns a valid target.
            if (dayBonus > 0 && (target == null || !target.IsValid() || !target.IsOwner())) dayBonus = 0;
            // With no day bonus, only rule damage could apply, so the lookup is skipped when there
            // are no damage rules or the session disallows them.
            if (dayBonus == 0 && (!_index.AnyDamage || !CreatureSession.Allowed)) return;
            ZDO? zdo = ZDOMan.instance.GetZDO(hit.m_attacker);
            if (zdo == null) return;
            int prefab = zdo.GetPrefab();
            // Starts at the attacker prefab's rule factor, 1 without a row or when the session
            // disallows rules; e.g. a damage of 50 halves the hit.
            float factor = CreatureSession.Allowed ? _index.Damage(prefab) : 1f;
            if (dayBonus > 0)
            {
                Character? attacker = hit.GetAttacker();
                // An attacker not loaded here is judged by its prefab's Character, so hits from
                // players are not day-scaled.
                if (attacker == null && ZNetScene.instance != null) attacker = ZNetScene.instance.GetPrefab(prefab)?.GetComponent<Character>();
                if (attacker != null && !attacker.IsPlayer()) factor *= DayScaleRules.Factor(dayBonus);
            }
            if (factor != 1f) hit.m_damage.Modify(factor);
        }

        static class Patches
        {
            [HarmonyPatch(typeof(Character), nameof(Character.GetMaxHealthBase)), HarmonyPostfix]
            static void BaseHealth(Character __instance, ref float __result)
            {
                float factor = HealthFactor(__instance);
                if (factor != 1f) __result *= factor;
            }

            /// <summary>Before vanilla sets the bar, so a body that has only ever stood whole
            /// still arrives whole under a new number.</summary>
            [HarmonyPatch(typeof(Character), nameof(Character.SetupMaxHealth)), HarmonyPrefix, HarmonyPriority(Priority.First)]
            static void BeforeMaxHealth(Character __instance, out bool __state)
                => __state = HealthFactor(__instance) != 1f && __instance.m_nview.IsOwner() && __instance.GetHealth() >= __instance.GetMaxHealth();

            [HarmonyPatch(typeof(Character), nameof(Character.SetupMaxHealth)), HarmonyPostfix, HarmonyPriority(Priority.Last)]
            static void AfterMaxHealth(Character __instance, bool __state)
            {
                // Only a creature that was owned and at full health before setup is raised to the
                // new max; a wounded one keeps its health.
                if (!__state) return;
                float max = __instance.GetMaxHealth();
                if (__instance.GetHealth() >= max) return;
                DayScale.WriteHealth(__instance, __instance.m_nview.GetZDO(), max);
            }

            [HarmonyPatch(typeof(Character), nameof(Character.GetHealth)), HarmonyPostfix]
            static void CurrentHealth(Character __instance, ref float __result)
            {
                float factor = DayScale.HealthFactor(__instance);
                // The day factor changes the reported health only when the ZDO holds a stored
                // health value.
                if (factor != 1f && __instance.m_nview.GetZDO().GetFloat(ZDOVars.s_health, out _)) __result = DayScaleRules.DisplayHealth(__result, factor);
            }

            [HarmonyPatch(typeof(Character), nameof(Character.SetMaxHealth)), HarmonyTranspiler]
            static IEnumerable<CodeInstruction> ClampHealth(IEnumerable<CodeInstruction> instructions) => DayScale.ClampBaselineHealth(instructions);

            [HarmonyPatch(typeof(Character), "RPC_Damage"), HarmonyPrefix]
            static void CharacterDamage(Character __instance, HitData hit) => ScaleDamage(hit, __instance.m_nview);

            [HarmonyPatch(typeof(WearNTear), "RPC_Damage"), HarmonyPrefix]
            static void PieceDamage(WearNTear __instance, HitData hit)
            {
                // Exceptions from piece damage are caught and logged once, so they do not
                // propagate out of the prefix.
                try { ScaleDamage(hit, __instance.m_nview); }
                catch (Exception error) { MwLog.WarnOnce("creatures-piece-damage", $"Creatures: creature damage scaling failed: {error.GetType().Name}"); }
            }

            [HarmonyPatch(typeof(Destructible), "RPC_Damage"), HarmonyPrefix]
            static void DestructibleDamage(Destructible __instance, HitData hit) => ScaleDamage(hit, __instance.m_nview);
        }
    }

    /// <summary>
    /// Each field is a percentage or -1 for unset, so merges can tell a set 0 chance from an absent
    /// one.
    /// </summary>
    public struct CreatureRule
    {
        /// <summary>Where the preset roll is replaced; <c>-1</c> leaves it be.</summary>
        public float Chance;
        /// <summary>A percentage of baseline health; <c>-1</c> leaves it be.</summary>
        public float Health;
        /// <summary>A percentage of damage dealt; <c>-1</c> leaves it be.</summary>
        public float Damage;
        /// <summary>The same rule over this one; the later layer wins.</summary>
        internal CreatureRule Over(CreatureRule closer)
        {
            // Each field of closer at 0 or above replaces this one's; e.g. {Chance 20, Health -1}
            // with closer {Chance -1, Health 150} gives {Chance 20, Health 150}.
            CreatureRule merged = this;
            if (closer.Chance >= 0) merged.Chance = closer.Chance;
            if (closer.Health >= 0) merged.Health = closer.Health;
            if (closer.Damage >= 0) merged.Damage = closer.Damage;
            return merged;
        }

        /// <summary>
        /// All fields unset; merges start from here.
        /// </summary>
        public static readonly CreatureRule None = new CreatureRule { Chance = -1f, Health = -1f, Damage = -1f };
    }

    public static class CreatureTableRules
    {
        public const string Module = "creatures", Name = "rules";
        /// <summary>
        /// Names up to 64 characters, at most 512 rows, and health or damage between 10 and 1000
        /// percent.
        /// </summary>
        public const int MaxName = 64, MaxRows = 512;
        public const float Unset = -1f;
        public const int MinStat = 10, MaxStat = 1_000;

        /// <summary>
        /// Spaces are removed and case lowered before lookup, so "Black Forest" gives 8; a null or
        /// unknown name gives false and 0.
        /// </summary>
        public static bool TryBiome(string? name, out int biome)
        {
            biome = 0;
            return name != null && Biomes.TryGetValue(name.Replace(" ", "").ToLowerInvariant(), out biome);
        }

        /// <summary>
        /// Checks run in order (unknown fields, creature, biome, chance, health, damage, then the
        /// combination) and the first failure returns its message; numbers must arrive as double.
        /// </summary>
        public static bool Read(Dictionary<string, object> fields, out CreatureRow row, out string? error)
        {
            row = new CreatureRow { Chance = Unset, Health = Unset, Damage = Unset };
            foreach (string field in fields.Keys)
                if (Array.IndexOf(Fields, field) < 0) { error = "unknown field " + field; return false; }
            if (fields.TryGetValue("creature", out object? creature))
            {
                string? name = (creature as string)?.Trim();
                // The name is trimmed first, so one made only of spaces counts as empty.
                if (string.IsNullOrEmpty(name) || name!.Length > MaxName) { error = "creature must be a prefab name"; return false; }
                if (name == "Player") { error = "players take no row"; return false; }
                row.Creature = name;
            }
            if (fields.TryGetValue("biome", out object? biome) && !TryBiome(biome as string, out row.Biome)) { error = "biome is not known"; return false; }
            // A row must name a creature, a biome or both.
            if (row.Creature == null && row.Biome == 0) { error = "creature or biome is missing"; return false; }
            // A chance that is present but not a double from 0 to 100 fails; when the field is
            // absent, chance is null and the row keeps Unset.
            if (fields.TryGetValue("chance", out object? chance) &&
                (chance is not double percent || percent < 0 || percent > 100)) { error = "chance must be 0 to 100"; return false; }
            else if (chance is double set) row.Chance = (float)set;
            if (!Stat(fields, "health", out row.Health)) { error = "health must be " + MinStat + " to " + MaxStat; return false; }
            if (!Stat(fields, "damage", out row.Damage)) { error = "damage must be " + MinStat + " to " + MaxStat; return false; }
            if (row.Health >= 0 || row.Damage >= 0)
            {
                // The index reads health and damage only from creature rows, so any row with a
                // biome may not set them.
                if (row.Creature == null || row.Biome != 0) { error = "health and damage need a creature and no biome"; return false; }
            }
            // A row with every field unset would add nothing to a merge, so it is rejected.
            if (row.Chance < 0 && row.Health < 0 && row.Damage < 0) { error = "the row sets nothing"; return false; }
            error = null;
            return true;
        }

        /// <summary>
        /// An absent field passes and stays Unset; a present one must be a double from 10 to 1000.
        /// </summary>
        static bool Stat(Dictionary<string, object> fields, string name, out float percent)
        {
            percent = Unset;
            if (!fields.TryGetValue(name, out object? read)) return true;
            if (read is not double set || set < MinStat || set > MaxStat) return false;
            percent = (float)set;
            return true;
        }

        /// <summary>The ordinary rate for an unset row, the clamped percentage for a set one.</summary>
        public static float Factor(float percent)
            => percent < 0 ? 1f : Math.Max(MinStat, Math.Min(MaxStat, percent)) / 100f;

        /// <summary>Effective chance. The row's own number replaces the preset roll; the
        /// preset's off switch still wins, and the day bonus scales either.</summary>
        public static float EliteChance(float preset, bool presetOff, CreatureRule rule, int dayBonus = 0)
            => presetOff ? 0f : Math.Max(0f, Math.Min(1f, (rule.Chance >= 0f ? rule.Chance / 100f : preset) * DayScaleRules.Factor(dayBonus)));

        /// <summary>
        /// Only these keys may appear in a row.
        /// </summary>
        static readonly string[] Fields = { "creature", "biome", "chance", "health", "damage" };

        /// <summary>Biome names, lower-cased without spaces.</summary>
        static readonly Dictionary<string, int> Biomes = new Dictionary<string, int>(StringComparer.Ordinal)
        {
            { "meadows", 1 }, { "swamp", 2 }, { "mountain", 4 }, { "blackforest", 8 },
            { "plains", 16 }, { "ashlands", 32 }, { "deepnorth", 64 }, { "ocean", 256 }, { "mistlands", 512 }
        };
    }

    /// <summary>Built once on refresh. A creature's, a biome's and a pair's rules lie side by
    /// side and the later layer wins each field.</summary>
    public sealed class CreatureRuleIndex
    {
        /// <summary>
        /// Shared result for no rows: all layers empty and both flags false, so lookups give unset
        /// rules and factor 1.
        /// </summary>
        public static readonly CreatureRuleIndex Empty = new CreatureRuleIndex();
        readonly Dictionary<int, CreatureRule> creatures = new Dictionary<int, CreatureRule>();
        readonly Dictionary<int, CreatureRule> biomes = new Dictionary<int, CreatureRule>();
        /// <summary>
        /// Creature-and-biome rules, keyed by Pair.
        /// </summary>
        readonly Dictionary<long, CreatureRule> both = new Dictionary<long, CreatureRule>();

        CreatureRuleIndex() { }
        public int Count => creatures.Count + biomes.Count + both.Count;
        /// <summary>
        /// The flags are set only by creature rows whose factor differs from 1, matching Health and
        /// Damage, which read only that layer; a health of 100 leaves AnyHealth false.
        /// </summary>
        public bool AnyHealth { get; private set; }
        public bool AnyDamage { get; private set; }

        /// <summary>
        /// Each row goes to one layer by what it names (biome only, creature only, or both), and
        /// rows sharing a key merge through Put; key turns names into hashes and must not be null.
        /// </summary>
        public static CreatureRuleIndex Build(IReadOnlyList<CreatureRow> rows, Func<string, int> key)
        {
            if (key == null) throw new ArgumentNullException(nameof(key));
            // A null or empty list returns the shared Empty rather than a new index.
            if (rows == null || rows.Count == 0) return Empty;
            CreatureRuleIndex index = new CreatureRuleIndex();
            for (int i = 0; i < rows.Count; i++)
            {
                CreatureRow row = rows[i];
                CreatureRule rule = new CreatureRule { Chance = row.Chance, Health = row.Health, Damage = row.Damage };
                if (row.Creature == null) Put(index.biomes, row.Biome, rule);
                else if (row.Biome == 0) Put(index.creatures, key(row.Creature), rule);
                else Put(index.both, Pair(key(row.Creature), row.Biome), rule);
            }
            // The flags scan the creature layer after merging, so each key's final merged value
            // decides.
            foreach (CreatureRule rule in index.creatures.Values)
            {
                if (CreatureTableRules.Factor(rule.Health) != 1f) index.AnyHealth = true;
                if (CreatureTableRules.Factor(rule.Damage) != 1f) index.AnyDamage = true;
            }
            return index;
        }

        /// <summary>Baseline fraction; only a row naming the creature and no biome reaches here.</summary>
        public float Health(int creature) => AnyHealth && creatures.TryGetValue(creature, out CreatureRule rule) ? CreatureTableRules.Factor(rule.Health) : 1f;
        public float Damage(int creature) => AnyDamage && creatures.TryGetValue(creature, out CreatureRule rule) ? CreatureTableRules.Factor(rule.Damage) : 1f;

        /// <summary>Every set field across the three possible layers, the closest at the end.</summary>
        public CreatureRule For(int creature, int biome)
        {
            // Layers apply biome, then creature, then pair, so field by field a pair row beats a
            // creature row, which beats a biome row; e.g. a biome chance of 10 and a creature
            // chance of 30 give 30, and an unset creature chance leaves 10.
            CreatureRule rule = CreatureRule.None;
            if (biomes.Count > 0 && biomes.TryGetValue(biome, out CreatureRule atBiome)) rule = rule.Over(atBiome);
            if (creatures.Count > 0 && creatures.TryGetValue(creature, out CreatureRule atCreature)) rule = rule.Over(atCreature);
            if (both.Count > 0 && both.TryGetValue(Pair(creature, biome), out CreatureRule atBoth)) rule = rule.Over(atBoth);
            return rule;
        }

        /// <summary>
        /// The creature hash fills the high 32 bits and the biome the low 32; the uint cast stops a
        /// negative value from sign-extending over the high half, e.g. creature 0x12345678 and
        /// biome 16 give 0x1234567800000010.
        /// </summary>
        static long Pair(int creature, int biome) => ((long)creature << 32) | (uint)biome;

        /// <summary>
        /// E.g. rows for one creature setting chance 20, then health 150, then chance 40 end as one
        /// rule with chance 40 and health 150.
        /// </summary>
        static void Put<TKey>(Dictionary<TKey, CreatureRule> rules, TKey key, CreatureRule rule)
        {
            // Rows over a shared key merge, earlier lines first, so no line silently drops.
            rules[key] = rules.TryGetValue(key, out CreatureRule at) ? at.Over(rule) : CreatureRule.None.Over(rule);
        }
    }
}
