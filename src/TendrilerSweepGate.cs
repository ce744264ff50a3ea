using System;

namespace CyriBex.Creatures
{
    /// <summary>The committed signature sequence of one sweep, and whether its release started it.</summary>
    internal sealed class TendrilerSweepGate
    {
        /// <summary>0 means nothing is committed.</summary>
        public long Sequence { get; private set; }
        public bool Started { get; private set; }

        public void Begin(long sequence)
        {
            Sequence = sequence;
            Started = false;
        }

        public void Start() => Started = Sequence > 0;

        public void Reset()
        {
            Sequence = 0;
            Started = false;
        }
    }

    /// <summary>The sweep attack that was started, and whether its hits pass natively or use up the frame.</summary>
    internal sealed class TendrilerSweepAttack
    {
        private Attack armed;
        private bool native;

        public void Start(Attack attack, bool nativeStart)
        {
            armed = attack;
            native = nativeStart;
        }

        /// <summary>True lets the hit land. A natively started sweep passes; a released one lands only if consume does.</summary>
        public bool Hit(Attack current, Func<bool> consume)
        {
            if (current == null || current != armed)
            {
                return false;
            }
            return native || consume();
        }
    }
}
