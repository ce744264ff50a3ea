namespace CyriBex.Creatures
{
    // The kind of a floating damage number, read off the hit that made it.
    public enum DamageKind { Normal, Crit, Fire, Frost, Lightning, Poison, Spirit, Heal }

    // The colour family a damage number is drawn in.
    public enum DamageTone { Plain, Crit, Good, Taken }
}
