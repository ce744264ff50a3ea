/*
 * Plugin entry point that hands the module's lifecycle to ModuleLife. Awake starts the "creatures"
 * module with Init as its setup, OnDisable reports that it is leaving, and OnDestroy ends it. Init
 * creates the settings page, initialises each creature feature, and registers each page-based
 * feature against that page.
 */
using BepInEx;
using CyriBex.Core;

namespace CyriBex.Creatures
{
    /// <summary>
    /// Creature module entry point: registers every creature feature on its settings page.
    /// </summary>
    [BepInPlugin(Guid, DisplayName, "1.0.1")]
    [BepInDependency("miteren.cyribex.core")]
    public class CreaturesPlugin : BaseUnityPlugin
    {
        public const string Guid = "miteren.cyribex.creatures";
        public const string DisplayName = "Cyribex: Creatures";

        private void Awake()
        {
            ModuleLife.Start("creatures", Init);
        }

        private void OnDisable()
        {
            ModuleLife.Leaving("creatures");
        }

        private void OnDestroy()
        {
            ModuleLife.End("creatures");
        }

        private void Init()
        {
            SettingsPage page = Settings.Page(Config, "creatures", "Creatures");
            // The features without a page come first in this order, ahead of those that register
            // settings on the page.
            RoutedGuard.Init();
            CreatureTable.Init();
            Elites.Init(page);
            BossOrder.Init(page);
            BossAspects.Init(page);
            BossDamageBoard.Init(page);
            BossHints.Init(page);
            Nameplates.Init(page);
            EliteVisuals.Init();
            MutationVisuals.Init(page);
            DamageNumbers.Init(page);
            BossLoot.Init(page);
            CreatureLoot.Init(page);
            CreatureDefs.Init(page);
            RimehideMoves.Init(page);
            Hordes.Init(page);
            Compendium.Init();
            CompendiumWindow.Register(page);

            // Retired keys are dropped only after every feature has registered its own settings on
            // the page.
            Settings.DropRetired(Config,
                "mutation_*",
                "compendium");

            MwLog.Debug("creatures ready");
        }
    }
}
