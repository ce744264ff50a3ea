/*
 * One row of the creature rules table as CreatureTableRules.Read accepts it: a creature name, a
 * biome mask or both, with chance, health and damage percentages, -1 where the row leaves them unset.
 */
namespace CyriBex.Creatures
{
    public struct CreatureRow
    {
        public string? Creature;
        public int Biome;
        public float Chance;
        public float Health;
        public float Damage;
    }
}
