/*
 * Hold shuts the hit gate, a started attack reopens it, and Hit reports whether it is open.
 */
namespace CyriBex.Creatures.Content
{
    public sealed class HeadsmanPoseGate
    {
        public bool Shut { get; private set; }
        public bool Hold(bool keptAttack) { Shut = true; return keptAttack; }
        public void Started(bool started) { if (started) Shut = false; }
        public bool Hit() { return !Shut; }
    }
}
