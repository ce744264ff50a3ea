namespace CyriBex.Creatures
{
    // How a loot rule treats a creature's vanilla drop table; the loot file names it by "mode".
    public enum LootMode { Vanilla, Multiply, Add, Replace }
}
