namespace VALMEBEX.BelneLio
{
    /// <summary>
    /// Represents a payload specific control frame.
    /// </summary>
    public abstract class PayloadSpecificControlFrame :
        FeedbackControlFrame
    {
        /// <summary>
        /// The registered payload type.
        /// </summary>
        public static int RegisteredPayloadType { get { return 206; } }

        /// <summary>
        /// Initializes a new instance of the PayloadSpecificControlFrame class.
        /// </summary>
        /// <param name="feedbackMessageType">The feedback message type.</param>
        public PayloadSpecificControlFrame(int feedbackMessageType) : base(feedbackMessageType, RegisteredPayloadType)
        {}

        /// <summary>
        /// Initializes a new instance of the PayloadSpecificControlFrame class.
        /// </summary>
        /// <param name="feedbackMessageType">The feedback message type.</param>
        /// <param name="buffer">The data buffer.</param>
        public PayloadSpecificControlFrame(int feedbackMessageType, DataBuffer buffer) : base(feedbackMessageType, RegisteredPayloadType, buffer)
        { }

        /// <summary>
        /// Initializes a new instance of the PayloadSpecificControlFrame class.
        /// </summary>
        /// <param name="feedbackMessageType">The feedback message type.</param>
        /// <param name="senderSynchronizationSource">The sender synchronization source.</param>
        /// <param name="mediaSynchronizationSource">The media synchronization source.</param>
        public PayloadSpecificControlFrame(int feedbackMessageType, long senderSynchronizationSource, long mediaSynchronizationSource) :
            base(feedbackMessageType, RegisteredPayloadType, senderSynchronizationSource, mediaSynchronizationSource)
        {}

        /// <summary>
        /// Initializes a new instance of the PayloadSpecificControlFrame class.
        /// </summary>
        /// <param name="feedbackMessageType">The feedback message type.</param>
        /// <param name="senderSynchronizationSource">The sender synchronization source.</param>
        /// <param name="mediaSynchronizationSource">The media synchronization source.</param>
        /// <param name="feedbackControlInformation">The feedback control information.</param>
        public PayloadSpecificControlFrame(int feedbackMessageType, long senderSynchronizationSource, long mediaSynchronizationSource, DataBuffer feedbackControlInformation) :
            base(feedbackMessageType, RegisteredPayloadType, senderSynchronizationSource, mediaSynchronizationSource, feedbackControlInformation)
        { }
    }
}
