/*
 * The creatures this plug-in adds and the rules their hooks ask: the built-in definitions (the
 * crypt fighters with the headsman, the stonecaster, the rimehide jotun, the coffer lurker and the
 * abyssal tendriler), their display names, the coffer's waking and its chest meshes, crypt spawner
 * candidates and receipts, the headsman's loot by crypt and progress, the tendriler's offshore
 * spawn and shield drop, and the scaling of attack damage. Donor prefabs and items are the game's
 * own; a donor the game lacks leaves that creature a placeholder.
 */
using System;
using System.Collections.Generic;

namespace CyriBex.Creatures.Content
{
    public static class NewCreatureRules
    {
        /// <summary>Whether coffers are placed while a dungeon first generates or when it is reset.</summary>
        public enum CofferPass { First, Reset }

        /// <summary>A sleeping coffer stays idle, wakes, or is already awake and fights.</summary>
        public enum CofferStepResult { Idle, Wake, Awake }

        /// <summary>The chest parts copied onto a coffer: the body first, then the closed lid.</summary>
        public static readonly string[] CofferMeshPaths = { "New/woodchest", "New/woodchesttop_closed" };

        public const float WaterLevel = 30f, OffshoreDepth = 10f;
        public const int OffshoreReach = 16;
        public const float ShieldChancePerLevel = 0.1f, HeadsmanWeaponChance = 0.25f;
        public const int HighestLootTier = 4;

        static readonly Dictionary<string, string> Names = new Dictionary<string, string>(StringComparer.Ordinal)
        {
            { "MW_OssuaryKnifer", "Ossuary Knifer" }, { "MW_OssuaryBlademan", "Ossuary Blademan" },
            { "MW_OssuaryHewer", "Ossuary Hewer" }, { "MW_OssuaryCrusher", "Ossuary Crusher" },
            { "MW_OssuaryLancer", "Ossuary Lancer" }, { "MW_OssuaryReaper", "Ossuary Reaper" },
            { "MW_OssuaryArcher", "Ossuary Archer" }, { "MW_OssuaryBolter", "Ossuary Bolter" },
            { "MW_CryptHeadsman", "Crypt Headsman" }, { "MW_GreydwarfStonecaster", "Greydwarf Stonecaster" },
            { "MW_RimehideJotun", "Rimehide Jotun" }, { "MW_CofferLurker", "Coffer Lurker" },
            { "MW_AbyssalTendriler", "Abyssal Tendriler" }
        };

        static readonly string[] Metals = { "Copper", "Bronze", "Iron", "Silver", "BlackMetal" };
        static readonly string[][] MetalWeapons =
        {
            new[] { "KnifeCopper" },
            new[] { "AxeBronze", "MaceBronze", "SwordBronze", "AtgeirBronze" },
            new[] { "AxeIron", "MaceIron", "SwordIron", "AtgeirIron" },
            new[] { "SwordSilver", "MaceSilver" },
            new[] { "SwordBlackmetal", "AxeBlackMetal", "AtgeirBlackmetal" }
        };

        /// <summary>The display name of a creature defined here; null for any other prefab.</summary>
        public static string DisplayName(string name)
        {
            string display;
            return name != null && Names.TryGetValue(name, out display) ? display : null;
        }

        /// <summary>No creatures are defined beyond the named ones below.</summary>
        public static CreatureDef[] Arsenal() => new CreatureDef[0];

        public static CreatureDef[] CryptFighters()
        {
            var fighters = new List<CreatureDef>
            {
                Ossuary("Knifer", "skeleton_sword", false),
                Ossuary("Blademan", "skeleton_sword", false),
                Ossuary("Hewer", "draugr_axe", false),
                Ossuary("Crusher", "skeleton_mace", false),
                Ossuary("Lancer", "draugr_sword", false),
                Ossuary("Reaper", "draugr_axe", false),
                Ossuary("Archer", "skeleton_bow", true),
                Ossuary("Bolter", "skeleton_bow", true, "Spawner_Draugr_Ranged")
            };
            fighters.Add(new CreatureDef
            {
                Name = "MW_CryptHeadsman", BasePrefab = "Draugr_Elite", SettingsKey = "crypt_headsman", Enabled = true,
                InteriorOnly = true, OncePerDungeon = true, CryptWeight = 2f, DefaultItems = new[] { "MW_AtkCryptHeadsman" },
                Attacks = new[] { new AttackItemDef { Name = "MW_AtkCryptHeadsman", BaseItem = "draugr_axe" } },
                Drops = new[] { new CreatureDropDef { Item = "Iron", Min = 1, Max = 2 } },
                CryptSpawners = new[] { "Spawner_Skeleton", "Spawner_Draugr_Elite" }
            });
            return fighters.ToArray();
        }

        static CreatureDef Ossuary(string suffix, string donor, bool bow, string spawner = null)
        {
            string attack = "MW_AtkOssuary" + suffix;
            return new CreatureDef
            {
                Name = "MW_Ossuary" + suffix, BasePrefab = "Skeleton", SettingsKey = "ossuary_" + suffix.ToLowerInvariant(),
                Enabled = true, InteriorOnly = true, CryptWeight = 5f, DefaultItems = new[] { attack },
                Attacks = new[] { new AttackItemDef { Name = attack, BaseItem = donor, BowAttach = bow } },
                CryptSpawners = spawner == null ? new[] { "Spawner_Skeleton" } : new[] { "Spawner_Skeleton", spawner }
            };
        }

        public static CreatureDef Coffer() => new CreatureDef
        {
            Name = "MW_CofferLurker", BasePrefab = "Draugr", SettingsKey = "coffer_lurker", Enabled = true,
            InteriorOnly = true, CofferVisuals = true, DefaultItems = new[] { "MW_AtkCoffer" },
            Attacks = new[] { new AttackItemDef { Name = "MW_AtkCoffer", BaseItem = "draugr_sword" } }
        };

        public static CreatureDef Stonecaster() => new CreatureDef
        {
            Name = "MW_GreydwarfStonecaster", BasePrefab = "Greydwarf_Shaman", SettingsKey = "greydwarf_stonecaster", Enabled = true,
            DefaultItems = new[] { "MW_AtkGreydwarfStonecaster" },
            Attacks = new[] { new AttackItemDef { Name = "MW_AtkGreydwarfStonecaster", BaseItem = "Greydwarf_throw" } },
            Spawns = new[] { new CreatureSpawnDef { Biome = "BlackForest", Interval = 300f, Chance = 10f } }
        };

        public static CreatureDef Rimehide() => new CreatureDef
        {
            Name = "MW_RimehideJotun", BasePrefab = "GoblinBrute", SettingsKey = "rimehide_jotun", Enabled = true,
            ColdOnly = true, Scale = 1.2f, DefaultItems = new[] { "MW_AtkRimehideSword_cleave", "MW_AtkRimehideAxe_cleave" },
            Attacks = new[]
            {
                new AttackItemDef { Name = "MW_AtkRimehideSword_cleave", BaseItem = "GoblinBrute_Attack" },
                new AttackItemDef { Name = "MW_AtkRimehideAxe_cleave", BaseItem = "GoblinBrute_Attack" }
            },
            Spawns = new[] { new CreatureSpawnDef { Biome = "Mountain", Interval = 600f, Chance = 5f, MinAltitude = 50f } }
        };

        public static CreatureDef Tendriler() => new CreatureDef
        {
            Name = "MW_AbyssalTendriler", BasePrefab = "Serpent", SettingsKey = "abyssal_tendriler", Enabled = true,
            TendrilerVisuals = true, DefaultItems = new[] { "MW_AtkTendrilerBite", "MW_AtkTendrilerSweep" },
            Attacks = new[]
            {
                new AttackItemDef { Name = "MW_AtkTendrilerBite", BaseItem = "serpent_bite" },
                new AttackItemDef { Name = "MW_AtkTendrilerSweep", BaseItem = "serpent_bite" }
            },
            Spawns = new[] { new CreatureSpawnDef { Biome = "Ocean", Interval = 600f, Chance = 5f, MinAltitude = -1000f, MaxAltitude = 0f, MinOceanDepth = 20f, MaxOceanDepth = 1000f } }
        };

        /// <summary>
        /// Off, the coffer runs as a plain creature. Asleep, a use or a wound wakes it and anything
        /// else keeps it idle; awake, it fights.
        /// </summary>
        public static CofferStepResult CofferStep(bool enabled, bool awake, bool spent, bool wounded)
        {
            if (!enabled || awake) return CofferStepResult.Awake;
            return spent || wounded ? CofferStepResult.Wake : CofferStepResult.Idle;
        }

        /// <summary>A coffer woken by a player opening it goes for that player.</summary>
        public static bool CofferTargetsOnWake(bool spent, bool hasOpener) => spent && hasOpener;

        /// <summary>The flat facing of a yaw in degrees: 0 looks along +z, 90 along +x.</summary>
        public static void CofferHoldLook(float yaw, out float x, out float z)
        {
            double radians = yaw * Math.PI / 180.0;
            x = (float)Math.Sin(radians);
            z = (float)Math.Cos(radians);
        }

        /// <summary>
        /// A sunken crypt location is in the swamp; without a location the biome under the creature
        /// decides.
        /// </summary>
        public static bool HeadsmanInSwamp(string location, bool swampBiome)
            => location != null ? location.StartsWith("SunkenCrypt", StringComparison.Ordinal) : swampBiome;

        /// <summary>
        /// One tier a defeated boss, up to 4; a swamp headsman drops at least iron (tier 2).
        /// </summary>
        public static int HeadsmanLootTier(bool swamp, int bosses)
        {
            int tier = Math.Max(0, Math.Min(HighestLootTier, bosses));
            return swamp ? Math.Max(2, tier) : tier;
        }

        public static string HeadsmanMetal(int tier) => Metals[Math.Max(0, Math.Min(HighestLootTier, tier))];

        public static IEnumerable<string> HeadsmanWeapons(int tier) => MetalWeapons[Math.Max(0, Math.Min(HighestLootTier, tier))];

        /// <summary>With one roll under the weapon chance, the other picks one of the weapons; -1 is none.</summary>
        public static int PickHeadsmanWeapon(int count, float chanceRoll, float pickRoll)
        {
            if (count <= 0 || !(chanceRoll < HeadsmanWeaponChance)) return -1;
            return Math.Max(0, Math.Min(count - 1, (int)(pickRoll * count)));
        }

        /// <summary>
        /// The damage factor of an attack: its target total over the donor's total, when a target is
        /// set, times its own ratio. A donor of 40 with target 60 and ratio 1 gives 1.5.
        /// </summary>
        public static float AttackRatio(float donorTotal, float? targetDamage, float ratio)
            => (targetDamage.HasValue && donorTotal > 0f ? targetDamage.Value / donorTotal : 1f) * ratio;

        /// <summary>
        /// Offshore when the ground at the point and at 16 m out on each side lies at least 10 m below
        /// the water.
        /// </summary>
        public static bool Offshore(Func<int, int, float> height)
        {
            for (int x = -OffshoreReach; x <= OffshoreReach; x += OffshoreReach)
                for (int z = -OffshoreReach; z <= OffshoreReach; z += OffshoreReach)
                    if (!(height(x, z) <= WaterLevel - OffshoreDepth)) return false;
            return true;
        }

        /// <summary>The shield drops with a chance of 10% a level: level 3 gives 30%.</summary>
        public static bool TendrilerShield(int level, float roll) => roll < ShieldChancePerLevel * Math.Max(1, level);

        /// <summary>The dungeon key that marks a once-per-dungeon creature as spawned there.</summary>
        public static string ReceiptKey(string name) => "MW_CryptReceipt_" + name;

        /// <summary>
        /// The definitions this spawner may spawn: enabled, listing the spawner, inside a crypt when
        /// interior-only, and once per dungeon only where the dungeon's owner has no receipt yet.
        /// </summary>
        public static List<CreatureDef> CryptCandidates(List<CreatureDef> eligible, string spawner, bool inCrypt,
            bool dungeonOwner, Func<CreatureDef, bool> received, Func<CreatureDef, bool> enabled)
        {
            return eligible.FindAll(d => enabled(d) && Array.IndexOf(d.CryptSpawners, spawner) >= 0
                && (!d.InteriorOnly || inCrypt) && (!d.OncePerDungeon || dungeonOwner && !received(d)));
        }

        /// <summary>Creature weights are percentages; the native spawn keeps what they leave of 100.</summary>
        public static float CryptVanillaWeight(float customWeight) => Math.Max(0f, 100f - customWeight);
    }
}
