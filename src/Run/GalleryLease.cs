/*
 * Keeps the host's latest gallery state for one run, taking only newer sequence numbers, and lets
 * it lapse six seconds after the last accepted packet.
 */
namespace ValhallaGauntlet.Run
{
    // A host state is either current or expired. No late packet can restore it.
    internal sealed class GalleryLease
    {
        internal const float Timeout = 6f;
        private int run;
        private long sequence;
        private bool watching;
        private float heard;

        public bool Accept(int activeRun, int incomingRun, long incomingSequence, bool watch, float now)
        {
            if (activeRun == 0 || incomingRun != activeRun) return false;
            // A different run resets ordering, so its first packet is taken whatever its sequence.
            if (run == incomingRun && incomingSequence <= sequence) return false;
            run = incomingRun;
            sequence = incomingSequence;
            watching = watch;
            heard = now;
            return true;
        }

        /// <summary>
        /// A heard time later than now is refused, as is one 6 or more seconds old.
        /// </summary>
        public bool Allows(int activeRun, float now) => watching && run != 0 && run == activeRun
            && now >= heard && now - heard < Timeout;

        public void Clear()
        {
            run = 0;
            sequence = 0L;
            watching = false;
        }
    }
}
