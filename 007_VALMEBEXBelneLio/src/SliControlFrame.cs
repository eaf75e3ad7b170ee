namespace VALMEBEX.BelneLio
{
    /// <summary>
    /// An RTCP SLI (slice loss indication) frame (RFC 4585).
    /// </summary>
    public class SliControlFrame : PayloadSpecificControlFrame
    {
        /// <summary>
        /// The feedback message type of an SLI frame.
        /// </summary>
        public static int RegisteredFedbackMessageType { get { return 2; } }

        /// <summary>
        /// Initializes a new instance of the <see cref="T:VALMEBEX.BelneLio.SliControlFrame"/> class.
        /// </summary>
        /// <param name="buffer">The buffer.</param>
        public SliControlFrame(DataBuffer buffer)
            : base(RegisteredFedbackMessageType, buffer)
        {
        }
    }
}
