namespace CyriBex.Creatures.Content
{
    /// <summary>
    /// Keeps the last accepted frame and accepts only a newer sequence or the same frame advancing.
    /// </summary>
    public sealed class CreatureSignatureObserver
    {
        private CreatureSignatureFrame last;

        public bool Accept(CreatureSignatureFrame frame, out bool onset)
        {
            onset = false;
            if (frame.Sequence < last.Sequence) return false;
            // Event integers are transport names, not identities. A changed move, time or bit cannot supplement
            // the packet that won; only an exact duplicate or the same frame's future phase may refresh it.
            if (frame.Sequence == last.Sequence && (frame.Owner != last.Owner ||
                frame.Move != last.Move || frame.Start != last.Start || frame.Due != last.Due ||
                frame.Phase < last.Phase)) return false;
            // A committed release is a frozen completion: no later packet may rotate, rename or delay it.
            if (frame.Sequence == last.Sequence && last.Phase >= CreatureSignaturePhase.Committed &&
                (frame.X != last.X || frame.Y != last.Y || frame.Z != last.Z ||
                frame.DirectionX != last.DirectionX || frame.DirectionZ != last.DirectionZ)) return false;
            // Onset marks a new sequence only. A refresh of the same frame replaces the stored
            // phase without onset.
            onset = frame.Sequence > last.Sequence;
            last = frame;
            return true;
        }
    }
}
