namespace VALMEBEX.BelneLio
{
    /// <summary>
    /// Represents a PLI control frame.
    /// </summary>
    public class PliControlFrame :
        PayloadSpecificControlFrame
    {
        /// <summary>
        /// The registered feedback message type.
        /// </summary>
        public static int RegisteredFeedbackMessageType { get { return 1; } }

        /// <summary>
        /// Initializes a new instance of the PliControlFrame class.
        /// </summary>
        public PliControlFrame() : base(RegisteredFeedbackMessageType)
        { }

        /// <summary>
        /// Initializes a new instance of the PliControlFrame class.
        /// </summary>
        /// <param name="buffer">The data buffer.</param>
        public PliControlFrame(DataBuffer buffer) : base(RegisteredFeedbackMessageType, buffer)
        { }
    }
}
