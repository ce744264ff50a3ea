/*
 * Plain data classes that TryDecode fills by reflection: each public field name is a JSON key, and
 * field initializers are the values used when a key is omitted.
 */
namespace CyriBex.Creatures.Content
{
    public sealed class CreatureDef
    {
        public string Name, BasePrefab, SettingsKey;
        public bool Enabled, ClearShields, InteriorOnly, OncePerDungeon, RemapAttackSets, ColdOnly;
        public bool TendrilerVisuals, CofferVisuals;
        /// <summary>
        /// The decoder accepts at most 4 entries.
        /// </summary>
        public float[] Tint;
        public float Scale = 1, HealthRatio = 1, DamageRatio = 1, CryptWeight;
        public string[] DefaultItems, RandomItems;
        public CreatureDropDef[] Drops;
        /// <summary>
        /// Non-null empty defaults let a definition omit these lists.
        /// </summary>
        public CreatureSpawnDef[] Spawns = new CreatureSpawnDef[0];
        public CreatureAiDef Ai = new CreatureAiDef();
        public AttackItemDef[] Attacks = new AttackItemDef[0];
        public string[] CryptSpawners = new string[0];
    }

    public sealed class CreatureAiDef
    {
        /// <summary>
        /// Nullable, so an omitted or null key leaves the value null rather than zero.
        /// </summary>
        public float? ViewRange, HearRange, AlertRange, CircleDistance, CircleInterval;
        public bool? AttackPlayerObjects;
    }

    public sealed class CreatureSpawnDef
    {
        public float MinAltitude, MinOceanDepth, MaxOceanDepth;
        public string Biome = "Meadows", BiomeArea = "Everything";
        public float SpawnDistance = 10f, Chance = 1f, Interval = 120f, MaxAltitude = 1000f;
        public int MaxSpawned = 1, GroupMin = 1, GroupMax = 1;
        public bool Day = true, Night = true, InForest = true, OutsideForest = true;
    }

    public sealed class CreatureDropDef
    {
        public string Item;
        /// <summary>
        /// One to one of the item per drop unless the JSON overrides it.
        /// </summary>
        public int Min = 1, Max = 1;
        public float Chance = 1f;
        public bool PerStar = true;
    }

    public sealed class AttackItemDef
    {
        public string Name, BaseItem, VisualItem, Projectile;
        public float? AttackAngle, TargetDamage;
        public bool BowAttach, AreaAttack;
        public float DamageRatio = 1, RangeRatio = 1, IntervalRatio = 1, StaggerRatio = 1;
    }
}
