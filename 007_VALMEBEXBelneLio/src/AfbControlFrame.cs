using System;

namespace VALMEBEX.BelneLio {
  /// <summary>
  /// An AFB (Application Layer Feedback) RTCP Feedback control frame.
  /// </summary>
  public class AfbControlFrame : PayloadSpecificControlFrame {
    /// <summary>
    /// Gets the registered feedback message type.
    /// </summary>
    public static int RegisteredFeedbackMessageType {
      get {
        // Feedback message type 15 marks application layer feedback within payload-specific
        // feedback.
        return 15;
      }
    }

    /// <summary>
    /// Creates a new AFB control frame.
    /// </summary>
    /// <param name="buffer">A data buffer containing the AFB control frame.</param>
    public AfbControlFrame(DataBuffer buffer)
      : base(RegisteredFeedbackMessageType, buffer) { }

    /// <summary>
    /// Creates an AFB control frame.
    /// </summary>
    /// <param name="senderSyncronizationSource">The synchronization source of the sender of this control frame.</param>
    /// <param name="mediaSynchronizationSource">The synchronization source of the media source.</param>
    public AfbControlFrame(long senderSyncronizationSource, long mediaSynchronizationSource)
      : base(RegisteredFeedbackMessageType, senderSyncronizationSource, mediaSynchronizationSource) {
      // With no application data, the payload is only the fixed payload header.
      this.PayloadLengthWithPadding = FixedPayloadHeaderLength;
    }

    /// <summary>
    /// Creates an AFB control frame.
    /// </summary>
    /// <param name="senderSyncronizationSource">The synchronization source of the sender of this control frame.</param>
    /// <param name="mediaSynchronizationSource">The synchronization source of the media source.</param>
    /// <param name="feedbackControlInformation">Application-dependent data.</param>
    public AfbControlFrame(long senderSyncronizationSource, long mediaSynchronizationSource, DataBuffer feedbackControlInformation)
      : base(RegisteredFeedbackMessageType, senderSyncronizationSource, mediaSynchronizationSource, feedbackControlInformation) {
      // RTCP lengths count 32-bit words, so the data must fill whole words: 8 bytes is accepted, 6
      // bytes throws.
      if (feedbackControlInformation.Length % 4 != 0) {
        throw new Exception("Application-dependent data must have a length that is a multiple of 32 bits.");
      }
      // Example: 8 bytes of data gives a payload length of FixedPayloadHeaderLength + 8.
      this.PayloadLengthWithPadding = FixedPayloadHeaderLength + feedbackControlInformation.Length;
    }
  }
}
