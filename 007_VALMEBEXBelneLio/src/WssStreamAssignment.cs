/*
 * Negative stream-assignment codes for the unassigned and rejected states; they fall outside the
 * 0–255 range that a packet's StreamId can hold.
 */
namespace VALMEBEX.BelneLio
{
    static class WssStreamAssignment
    {
        public static int Unassigned { get => -1; }
        public static int TerminallyRejected { get => -2; }
        public static int RejectedChannelVideoStreamsAtCapacity { get => -3; }
    }
}
