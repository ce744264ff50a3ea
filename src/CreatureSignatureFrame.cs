/*
 * A signature move's warning as CreatureSignatureState keeps it on the creature's ZDO and
 * CreatureSignatureRules judges it: the move, its phase, its sequence and owner, the start and due
 * times in seconds, and the aim point and flat direction. The ring limits say how a warning ring
 * follows the ground, and a floor is one ground probe under a ring point.
 */
namespace CyriBex.Creatures
{
    public enum CreatureSignatureMove
    {
        None,
        HeadsmanAxe,
        JotunSlam,
        TendrilerSweep
    }

    public enum CreatureSignaturePhase
    {
        None,
        Tracking,
        Committed,
        Locked,
        Consumed,
        Cancelled
    }

    public struct CreatureSignatureFrame
    {
        public long Sequence;
        public long Owner;
        public CreatureSignatureMove Move;
        public CreatureSignaturePhase Phase;
        public double Start;
        public double Due;
        public float X, Y, Z;
        public float DirectionX, DirectionZ;
    }

    public struct CreatureRingLimits
    {
        public bool Follow;
        public bool Clip;
        public int Steps;
        public float Slope;
        public float Slack;
        public float Lift;
    }

    public struct CreatureSignatureFloor
    {
        public bool Hit;
        public float Y;
        public float NormalY;
    }
}
