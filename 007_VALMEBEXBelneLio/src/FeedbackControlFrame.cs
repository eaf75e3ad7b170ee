/*
 * Base for RTCP feedback packets in the RFC 4585 layout. After the control header comes an 8-byte
 * fixed payload header with the packet sender SSRC and the media source SSRC, then the feedback
 * control information. The feedback message type is stored through Byte1Last5Bits. Every
 * constructor ends in the buffer-based one, which checks the minimum size and writes the message
 * and payload types. The other constructors allocate exactly the header plus 8 bytes plus any FCI,
 * and set the payload length to match.
 */
using System;

namespace VALMEBEX.BelneLio
{
    /// <summary>
    /// Implements Transport Layer Feedback (RTPFB) or Payload-Specific Feedback (PSFB) as defined in RFC 4585. Those feedback formats are commonly used in multimedia communication
    /// to convey information about the client status back to the server. We implement both Generic Negative Acknowledgement (RFC 5104) and Temporary Maximum Media Stream Bit Rate
    /// (RFC 5104) status updates as documented in the specs.
    /// </summary>
    public abstract class FeedbackControlFrame : MediaControlFrame
    {
        public static int FixedPayloadHeaderLength => 8;

        public int FeedbackMessageType
        {
            get
            {
                return Byte1Last5Bits;
            }
            set
            {
                Byte1Last5Bits = value;
            }
        }

        public Int64 PacketSenderSynchronizationSource
        {
            get
            {
                // Sender SSRC sits first in the payload header, right after the fixed header, and
                // the media SSRC follows 4 bytes later.
                return DataBuffer.Read32(FixedHeaderLength);
            }
            set
            {
                DataBuffer.Write32(value, FixedHeaderLength);
            }
        }
        public Int64 MediaSourceSynchronizationSource
        {
            get
            {
                return DataBuffer.Read32(FixedHeaderLength + 4);
            }
            set
            {
                DataBuffer.Write32(value, FixedHeaderLength + 4);
            }
        }

        public int FeedbackControlInformationOffset => FixedHeaderLength + FixedPayloadHeaderLength;

        public DataBuffer FeedbackControlInformation
        {
            get
            {
                // Length is the payload minus the 8-byte payload header. For a 20-byte payload the
                // FCI is 12 bytes starting at FixedHeaderLength plus 8.
                return DataBuffer.Subset(FeedbackControlInformationOffset, Payload.Length - FixedPayloadHeaderLength);
            }
            private set
            {
                DataBuffer.Write(value, FeedbackControlInformationOffset);
            }
        }

        public FeedbackControlFrame(int feedbackMessageType, int payloadType)
            : this(feedbackMessageType, payloadType, DataBuffer.Allocate(FixedHeaderLength + FixedPayloadHeaderLength))
        {
            // The payload holds only the two SSRC fields, left as allocated.
            PayloadLengthWithPadding = FixedPayloadHeaderLength; 
        }


        public FeedbackControlFrame(int feedbackMessageType, int payloadType, long senderSynchronizationSource, long mediaSynchronizationSource)
            : this(feedbackMessageType, payloadType, DataBuffer.Allocate(FixedHeaderLength + FixedPayloadHeaderLength))
        {
            PacketSenderSynchronizationSource = senderSynchronizationSource;
            MediaSourceSynchronizationSource = mediaSynchronizationSource;

            PayloadLengthWithPadding = FixedPayloadHeaderLength;
        }

        public FeedbackControlFrame(int feedbackMessageType, int payloadType, long senderSynchronizationSource, long mediaSynchronizationSource, DataBuffer feedbackControlInformation)
            : this(feedbackMessageType, payloadType, DataBuffer.Allocate(FixedHeaderLength + FixedPayloadHeaderLength + feedbackControlInformation.Length))
        {
            PacketSenderSynchronizationSource = senderSynchronizationSource;
            MediaSourceSynchronizationSource = mediaSynchronizationSource;

            // The FCI is copied into the buffer, which was allocated with room for it, before the
            // payload length is set to cover it.
            FeedbackControlInformation = feedbackControlInformation;

            PayloadLengthWithPadding = FixedPayloadHeaderLength + feedbackControlInformation.Length;
        }

        public FeedbackControlFrame(int feedbackMessageType, int payloadType, DataBuffer buffer)
            :
        base(buffer)
        {
            // Buffers too short to hold both SSRC fields are rejected before the message type is
            // written.
            if (buffer.Length < FixedHeaderLength + FixedPayloadHeaderLength)
            {
                throw new Exception("DataBuffer must be at least " + (FixedHeaderLength + FixedPayloadHeaderLength).ToString() + " bytes.");
            }

            FeedbackMessageType = feedbackMessageType;
            PayloadType = payloadType;
        }
    }
}
