namespace CyriBex.Creatures
{
    // An elite's legacy affix, stored on its ZDO by ordinal: 0 None, 1 Tough, 2 Fast, 3 Regen.
    public enum Affix { None, Tough, Fast, Regen }
}
