/*
 * Loads the creatures module: Awake hands Init to ModuleLife under the name "creatures", Start
 * binds level modifiers, and disable and destroy report the module leaving and ending.
 */
namespace CyriBex.Creatures
{
    using Core;
    using BepInEx;

    [BepInPlugin(Guid, DisplayName, "1.5.1")]
    [BepInDependency("miteren.cyribex.core", BepInDependency.DependencyFlags.HardDependency)]
    public class CreaturesPlugin : BaseUnityPlugin
    {
        public const string Guid = "miteren.cyribex.creatures";
        public const string DisplayName = "Cyribex: Creatures";
        void Awake() => ModuleLife.Start("creatures", Init);

        void Start() => Elites.BindLevelMods();
        void OnDisable() => ModuleLife.Leaving("creatures");
        void OnDestroy() => ModuleLife.End("creatures");

        /// <summary>
        /// Creates the settings page, then sets up each feature in the listed order, passing the
        /// page to those with settings.
        /// </summary>
        void Init()
        {
            SettingsPage page = Settings.Page(Config, "creatures", "Creatures");
            RoutedGuard.Init();
            CreatureTable.Init();
            DayScale.Init(page);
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
            // Drops stored config entries whose keys match these retired patterns.
            Settings.DropRetired(Config, new[]{"mutation_*", "compendium"});
            MwLog.Debug("creatures ready");
        }
    }
}
