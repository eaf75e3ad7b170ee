namespace VALMEBEX.BelneLio
{
    /// <summary>
    /// An RTCP transport-wide congestion control feedback frame.
    /// </summary>
    public class TransportCCControlFrame : RtpControlFrame
    {
        /// <summary>
        /// The feedback message type of a transport-wide congestion control frame.
        /// </summary>
        public static int RegisteredFeedbackMessageType { get { return 15; } }

        /// <summary>
        /// Initializes a new instance of the <see cref="T:VALMEBEX.BelneLio.TransportCCControlFrame"/> class.
        /// </summary>
        /// <param name="buffer">The buffer.</param>
        public TransportCCControlFrame(DataBuffer buffer)
            : base(RegisteredFeedbackMessageType, buffer)
        {
        }
    }
}
