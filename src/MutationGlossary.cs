/*
 * Builds the compendium's mutations tab. Register adds the tab, a detail handler for mutation
 * entries and a ledger entry for clearing the mutation tooltip. The host then gets Entries for the
 * list, Build for the page and BuildGuide for the guide. Each entry stores the mutation id in
 * Prefab, which the detail handler and both filters use to find the MutationDef again. GroupName
 * and Biomes feed both the entry text and the detail view, so both show the same localized group
 * and biome list.
 */
using System.Globalization;

namespace CyriBex.Creatures
{
    /// <summary>Compendium pages for elites and their mutations.</summary>
    public static class MutationGlossary
    {
        /// <summary>
        /// The same key is given to AddTab and to BuildReference.
        /// </summary>
        private const string Tab = "mutations";

        /// <summary>The biomes a mutation may roll in, as shown on its page.</summary>
        public static string Biomes(MutationDef mutation)
        {
            // A negative mask stands for every biome, so no per-biome mask test is made.
            if (mutation.Biomes < 0)
            {
                return Core.Lang.T("creatures.all_biomes", "All biomes");
            }

            // Keeps the order of CompendiumRules.Biomes and joins only the allowed names, e.g. two
            // matches give "A, B". With no match the join gives an empty string.
            return string.Join(", ", System.Linq.Enumerable.Select(
                System.Linq.Enumerable.Where(CompendiumRules.Biomes, (b) => mutation.AllowsBiome(b.Mask)),
                (b) => b.Name));
        }

        /// <summary>
        /// The list is rebuilt on each call, and the host receives this method as a delegate from
        /// both Register and Build.
        /// </summary>
        public static System.Collections.Generic.List<Core.BookEntry> Entries()
        {
            // Only implemented mutations are listed. Detail is formed by the localized format from
            // ShownText, LowestLevel and the joined biome names, e.g. "<text> Level 3. <biomes>".
            return System.Linq.Enumerable.ToList(System.Linq.Enumerable.Select(
                System.Linq.Enumerable.Where(MutationCatalog.All, (m) => m.Implemented),
                (m) => new Core.BookEntry
                {
                    Id = Core.CompendiumBookRules.IdFor(Core.BookKind.Mutation, m.Id),
                    Kind = Core.BookKind.Mutation,
                    Name = m.ShownName,
                    Prefab = m.Id,
                    Group = GroupName(m.DisplayCategory),
                    Detail = Core.Lang.T("creatures.mutation_detail", "{0} Level {1}. {2}", m.ShownText, m.LowestLevel, Biomes(m)),
                    Known = true,
                    ReferenceOnly = true,
                }));
        }

        /// <summary>
        /// Known display categories get a localized group name.
        /// </summary>
        internal static string GroupName(string category)
        {
            switch (category)
            {
                case "Aura": return Core.Lang.T("creatures.mutation_group.aura", "Aura");
                case "Beneficial": return Core.Lang.T("creatures.mutation_group.beneficial", "Beneficial");
                case "Combat": return Core.Lang.T("creatures.mutation_group.combat", "Combat");
                case "Defensive": return Core.Lang.T("creatures.mutation_group.defensive", "Defensive");
                case "Elemental": return Core.Lang.T("creatures.mutation_group.elemental", "Elemental");
                case "Movement": return Core.Lang.T("creatures.mutation_group.movement", "Movement");
                case "OnDeath": return Core.Lang.T("creatures.mutation_group.ondeath", "On death");
                case "Tricks": return Core.Lang.T("creatures.mutation_group.tricks", "Tricks");
            }

            // Any other category, null included, is returned unchanged as its own label.
            return category;
        }

        /// <summary>
        /// Follows the same pattern as GroupName for the preset names shown in the guide, and
        /// unknown presets fall through unchanged.
        /// </summary>
        private static string PresetName(string preset)
        {
            switch (preset)
            {
                case "Brutal": return Core.Lang.T("creatures.elite_preset.brutal", "Brutal");
                case "Custom": return Core.Lang.T("creatures.elite_preset.custom", "Custom");
                case "Hard": return Core.Lang.T("creatures.elite_preset.hard", "Hard");
                case "Mild": return Core.Lang.T("creatures.elite_preset.mild", "Mild");
                case "Normal": return Core.Lang.T("creatures.elite_preset.normal", "Normal");
                case "Off": return Core.Lang.T("creatures.elite_preset.off", "Off");
            }

            return preset;
        }

        internal static void Register(System.Func<bool> enabled)
        {
            Core.CompendiumHost.AddTab(
                Tab,
                Core.Lang.T("creatures.mutations", "Mutations"),
                Build,
                null,
                Entries,
                enabled);

            // Runs for mutation entries. Prefab holds the mutation id set in Entries, and an id
            // that TryGet cannot find shows no detail.
            Core.CompendiumHost.AddEntryDetail(Core.BookKind.Mutation, (parent, entry) =>
            {
                if (MutationCatalog.TryGet(entry.Prefab, out MutationDef mutation))
                {
                    Detail(parent, mutation);
                }
            });

            // Registers MutationTooltip.Clear in the ledger under this name.
            Core.Ledger.Add("mutation tooltip", MutationTooltip.Clear);
        }

        private static void Build(UnityEngine.RectTransform parent)
        {
            // Levels run from 1 to MaxLevel, so filter option index i means level i + 1. For
            // example, index 0 is level 1.
            int[] levels = System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Range(1, EliteRules.MaxLevel));
            var groups = System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Select(CompendiumRules.CategoryOrder,
                (string group) => (GroupName(group), EliteVisualRules.CategoryHex(group))));
            // Built from the same CompendiumRules.Biomes sequence that the biome filter indexes,
            // so each option index matches its mask.
            string[] biomes = System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Select(CompendiumRules.Biomes, (BiomeInfo biome) => biome.Name));
            // Each filter passes null for the criterion it does not test, so a single
            // MatchesMutation call checks level alone or biome alone. Here MutationCatalog.Get is
            // used, where the detail handler uses TryGet.
            var filters = new Core.CompendiumFilter[]
            {
                new Core.CompendiumFilter(
                    Core.Lang.T("creatures.any_elite_level", "Any elite level"),
                    System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Select(levels,
                        (int level) => Core.Lang.T("creatures.eligible_elite_level", "Eligible at level {0}", level))),
                    (entry, index) => CompendiumRules.MatchesMutation(MutationCatalog.Get(entry.Prefab), levels[index], null)),
                new Core.CompendiumFilter(
                    Core.Lang.T("creatures.all_biomes", "All biomes"),
                    biomes,
                    (entry, index) => CompendiumRules.MatchesMutation(MutationCatalog.Get(entry.Prefab), null, CompendiumRules.Biomes[index].Mask)),
            };

            // Hands the host the entry source, the group headers with their category colours, the
            // filters and the guide builder.
            Core.CompendiumHost.BuildReference(
                parent,
                Tab,
                Entries,
                groups,
                filters,
                Core.Lang.T("creatures.how_elites_work", "How elites work"),
                BuildGuide);
        }

        private static void BuildGuide(UnityEngine.Transform parent)
        {
            // The current plan supplies the per-level mutation counts below, while each preset's
            // chance is read from that preset's own plan.
            ElitePresetRules.Plan plan = Elites.CurrentPlan();
            UI.Kit.Section(parent, Core.Lang.T("creatures.elite_base_chance", "Base elite chance"));
            string[] presetNames = ElitePresetRules.Names;
            for (int i = 0; i < presetNames.Length; i++)
            {
                string preset = presetNames[i];
                float chance = Elites.PlanFor(preset).Chance;
                // "0.#%" multiplies by 100 and keeps at most one decimal: 0.125 shows as 12.5% and
                // 0.05 as 5%, using the current culture's separators.
                UI.Kit.Stat(parent, PresetName(preset), chance.ToString("0.#%", CultureInfo.CurrentCulture));
            }

            Paragraph(
                parent,
                "Elite chance",
                Core.Lang.T("creatures.elite_chance_limits", "Creature and biome settings can change the base chance. Raid limits can prevent an elite spawn."));

            UI.Kit.Section(parent, Core.Lang.T("creatures.mutations_by_level", "Mutations by elite level"));
            for (int level = 1; level <= EliteRules.MaxLevel; level++)
            {
                int count = plan.MutationCount(level);
                string value = count.ToString(CultureInfo.CurrentCulture);
                // A level without weight keeps its count but is marked, e.g. "2 (level inactive)".
                if (!plan.HasLevelWeight(level))
                {
                    value = Core.Lang.T("creatures.elite_count_unavailable", "{0} (level inactive)", value);
                }

                UI.Kit.Stat(parent, Core.Lang.T("creatures.elite_level_label", "Level {0}", level), value);
            }

            Paragraph(
                parent,
                "Eligibility",
                Core.Lang.T("creatures.elite_mutation_limits", "A mutation can roll from its lowest elite level onward and only in its listed biomes. Rolls skip disabled mutations and stop when there are no eligible mutations left."));

            Paragraph(
                parent,
                "Tint",
                Core.Lang.T("creatures.elite_tint", "The first mutation’s group sets the body tint. Tough, Fast, and Regen keep their original tint."));
        }

        /// <summary>
        /// Called by the entry detail handler. It shows name, text, group, lowest level and biomes
        /// with the same helpers as the entry list.
        /// </summary>
        internal static void Detail(UnityEngine.Transform parent, MutationDef mutation)
        {
            TMPro.TextMeshProUGUI name = UI.Kit.Label(parent, "Mutation", mutation.ShownName);
            Core.Theme.StyleText(name, Core.TextRole.Label);
            UI.Kit.WrapText(name);

            Paragraph(parent, "Description", mutation.ShownText);
            UI.Kit.Stat(parent, Core.Lang.T("creatures.group", "Group"), GroupName(mutation.DisplayCategory));
            UI.Kit.Stat(parent, Core.Lang.T("creatures.lowest_level", "Lowest level"), mutation.LowestLevel.ToString(CultureInfo.CurrentCulture));
            UI.Kit.Stat(parent, Core.Lang.T("creatures.biomes", "Biomes"), Biomes(mutation));
        }

        /// <summary>
        /// Adds a wrapping label, used for the guide paragraphs and the mutation description.
        /// </summary>
        private static void Paragraph(UnityEngine.Transform parent, string name, string text)
        {
            TMPro.TextMeshProUGUI label = UI.Kit.Label(parent, name, text);
            UI.Kit.WrapText(label);
        }
    }
}
