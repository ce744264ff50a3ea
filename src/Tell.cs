/*
 * The mutation tells as MutationVisualRules, MutationTellRules and MutationVisuals pass them: the
 * theme a mutation draws with (its value indexes the pulse and burst prefab tables, None drawing
 * nothing), the kind of cue, one cue as read back from a creature's ZDO slots, and what a full
 * budget gives up to admit a new cue.
 */
namespace CyriBex.Creatures
{
    public enum TellTheme
    {
        None,
        Poison,
        Frost,
        Fire,
        Shock,
        Smoke,
        Spirit,
        Vigor,
        Spawn,
        Mud,
        Unknown
    }

    public enum TellKind
    {
        Trail,
        Blink,
        Fuse,
        Burst,
        Aura
    }

    public struct TellRecord
    {
        public long Sequence;
        public TellKind Kind;
        public string Id;
        public float X, Y, Z;
        public float FromX, FromY, FromZ;
        public double Start;
        public float Seconds;
    }

    public enum TellEvict
    {
        None,
        Aura,
        Source
    }
}
