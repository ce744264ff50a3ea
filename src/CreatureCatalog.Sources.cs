/*
 * Holds raw facts about one creature prefab, which CreatureCatalog reads from the scene before
 * building the catalog.
 */
namespace CyriBex.Creatures
{
    public sealed class CreatureSource
    {
        public string Prefab = "";
        public string Name = "";
        public string Faction = "";
        public string TrophyPrefab = "";
        public int BiomeMask;
        public bool IsBoss;
        public bool HasDrops;
        public bool IsPlayer;
    }
}
