namespace VALMEBEX.BelneLio {
    /// <summary>
    /// Feedback frame whose two shorter constructors fix the payload type to RegisteredPayloadType.
    /// The longer ones pass the caller's payload type through unchanged and do not check it.
    /// </summary>
    public abstract class RtpControlFrame : FeedbackControlFrame {
        /// <summary>
        /// Gets the registered RTP payload type for the <see cref="RtpControlFrame"/> class.
        /// </summary>
        public static new int RegisteredPayloadType {
            // Declared with new, so it hides the base member rather than overriding it. The value
            // returned depends on the static type named, so RtpControlFrame.RegisteredPayloadType
            // is 205 whatever FeedbackControlFrame returns.
            get { return 205; }
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="RtpControlFrame"/> class.
        /// </summary>
        /// <param name="feedbackMessageType">
        /// The feedback message type.
        /// </param>
        public RtpControlFrame(int feedbackMessageType) :
			base(feedbackMessageType, RegisteredPayloadType) { }

        /// <summary>
        /// Initializes a new instance of the <see cref="RtpControlFrame"/> class.
        /// </summary>
        /// <param name="feedbackMessageType">
        /// The feedback message type.
        /// </param>
        /// <param name="buffer">
        /// The feedback control information.
        /// </param>
        public RtpControlFrame(int feedbackMessageType, DataBuffer buffer) :
            base(feedbackMessageType, RegisteredPayloadType, buffer) { }

		/// <summary>
		/// Initializes a new instance of the <see cref="RtpControlFrame"/> class.
		/// </summary>
		/// <param name="feedbackMessageType">
		/// The feedback message type.
		/// </param>
		/// <param name="payloadType">
		/// The payload type.
		/// </param>
		/// <param name="senderSynchronizationSource">
		/// The sender synchronization source.
		/// </param>
		/// <param name="mediaSynchronizationSource">
		/// The media synchronization source.
		/// </param>
		public RtpControlFrame(
            int feedbackMessageType,
            int payloadType,
            long senderSynchronizationSource,
            long mediaSynchronizationSource
        ) : base(
            feedbackMessageType,
            payloadType,
            senderSynchronizationSource,
            mediaSynchronizationSource
        ) { }

		/// <summary>
		/// Initializes a new instance of the <see cref="RtpControlFrame"/> class.
		/// </summary>
		/// <param name="feedbackMessageType">
		/// The feedback message type.
		/// </param>
		/// <param name="payloadType">
		/// The payload type.
		/// </param>
		/// <param name="senderSynchronizationSource">
		/// The sender synchronization source.
		/// </param>
		/// <param name="mediaSynchronizationSource">
		/// The media synchronization source.
		/// </param>
		/// <param name="feedbackControlInformation">
		/// The fci.
		/// </param>
		public RtpControlFrame(
            int feedbackMessageType,
            int payloadType,
            long senderSynchronizationSource,
            long mediaSynchronizationSource,
            DataBuffer feedbackControlInformation
        ) : base(
            feedbackMessageType,
            payloadType,
            senderSynchronizationSource,
            mediaSynchronizationSource,
            feedbackControlInformation
        ) { }
    }
}
