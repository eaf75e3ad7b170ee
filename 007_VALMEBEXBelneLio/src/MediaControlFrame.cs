/*
 * Wraps one RTCP control packet held in a DataBuffer and turns raw packet buffers into typed
 * control frames. Header fields (version, the five low bits of the first byte, payload type,
 * payload and padded length) are read and written through an Rtcp.Packet view that is rebuilt
 * whenever the buffer is replaced. Parsing runs buffer to Rtcp packets to one frame per packet.
 * Each frame's type is picked from the payload type and, for the two feedback payload types, from
 * the five-bit feedback message type. The static Add/Remove helpers build new frame arrays through
 * Utility.Splice.
 */
using System;

namespace VALMEBEX.BelneLio
{
	public class MediaControlFrame : Dynamic
	{
		private DataBuffer _DataBuffer;
		/// <summary>
		/// View over _DataBuffer that every header property reads and writes through; the
		/// DataBuffer setter keeps it pointed at the current buffer.
		/// </summary>
		private VALMEBEX.BelneLio.Rtcp.Packet Packet;
		public string StreamId { get; internal set; }
		/// <summary>
		/// Minimum buffer size accepted by Initialize and the size allocated when no buffer is
		/// given.
		/// </summary>
		public static System.Int32 FixedHeaderLength
		{
			get { return 4; }
		}
		public DataBuffer DataBuffer 
		{
			get
			{
				return _DataBuffer;
			}
			// Replacing the buffer also rebuilds Packet, so the header properties never read a
			// buffer other than the current one.
			protected set
			{
				_DataBuffer = value;
				Packet = new VALMEBEX.BelneLio.Rtcp.Packet(_DataBuffer);
			}
		}
		public System.Int32 Version 
		{
			get
			{
				return Packet.Version;
			}
			set
			{
				Packet.Version = value;
			}
		}
		public System.Int32 Byte1Last5Bits 
		{
			get
			{
				return Packet.Byte1Last5Bits;
			}
			set
			{
				Packet.Byte1Last5Bits = value;
			}
		}
		public System.Int32 PayloadType
		{
			get
			{
				return Packet.PayloadType;
			}
			set
			{
				Packet.PayloadType = value;
			}
		}
		public DataBuffer Payload
		{
			get
			{
				return Packet.Payload;
			}
			private set
			{
				Packet.Payload = value;
			}
		}
		public System.Int32 PayloadLengthWithPadding
		{
			get
			{
				return Packet.PayloadLengthWithPadding;
			}
			protected set
			{
				Packet.PayloadLengthWithPadding = value;
			}
		}

		public MediaControlFrame()
		{
			Initialize(null);
		}
		public MediaControlFrame(DataBuffer buffer)
		{
			Initialize(buffer);
		}
		/// <summary>
		/// A null buffer becomes a fresh FixedHeaderLength (4-byte) buffer; a supplied buffer
		/// shorter than that, say 3 bytes, throws before the frame holds any buffer.
		/// </summary>
		private void Initialize(DataBuffer buffer)
		{
			if (buffer == null)
			{
				buffer = DataBuffer.Allocate(FixedHeaderLength);
			}

			if (buffer.Length < FixedHeaderLength)
			{
				throw new System.Exception("DataBuffer must be at least " + FixedHeaderLength.ToString() + " bytes long.");
			}

			DataBuffer = buffer;
		}

		/// <summary>
		/// Rtcp.Packet.Parse splits the buffer into packets, and the array overload maps each
		/// packet to a frame; a null buffer yields null rather than an empty array.
		/// </summary>
		public static MediaControlFrame[] Parse(DataBuffer dataBuffer)
		{
			if (dataBuffer == null)
			{
				return null;
			}

			return Parse(VALMEBEX.BelneLio.Rtcp.Packet.Parse(dataBuffer));
		}
		/// <summary>
		/// Frames come out in packet order, one per packet; a null entry in packets gives a null
		/// entry in the result.
		/// </summary>
		internal static MediaControlFrame[] Parse(VALMEBEX.BelneLio.Rtcp.Packet[] packets)
		{
			if (packets == null)
			{
				return null;
			}
			
			var result = new System.Collections.Generic.List<MediaControlFrame>();

			foreach (var packet in packets)
			{
				result.Add(Parse(packet));
			}

			return result.ToArray();
		}
		/// <summary>
		/// Frames are matched on payload type first; when the payload type is a feedback type, the
		/// five low bits of byte 1 choose the subclass. Each subclass is built over the same
		/// packet.Buffer.
		/// </summary>
		internal static MediaControlFrame Parse(VALMEBEX.BelneLio.Rtcp.Packet packet)
		{
			if (packet == null)
			{
				return null;
			}

			var payloadType = packet.PayloadType;

			if (payloadType == SRControlFrame.RegisteredPayloadType)
			{
				return new SRControlFrame(packet.Buffer);
			}
			if (payloadType == RRControlFrame.RegisteredPayloadType)
			{
				return new RRControlFrame(packet.Buffer);
			}
			if (payloadType == SdesControlFrame.RegisteredPayloadType)
			{
				return new SdesControlFrame(packet.Buffer);
			}
			if (payloadType == ByeControlFrame.RegisteredPayloadType)
			{
				return new ByeControlFrame(packet.Buffer);
			}
			if (payloadType == AppControlFrame.RegisteredPayloadType)
			{
				return new AppControlFrame(packet.Buffer);
			}
			if (payloadType == RtpControlFrame.RegisteredPayloadType)
			{
				var feedbackMessageType = packet.Byte1Last5Bits;

				if (feedbackMessageType == GenericNackControlFrame.RegisteredFeedbackMessageType)
				{
					return new GenericNackControlFrame(packet.Buffer);
				}
				if (feedbackMessageType == TmmbrControlFrame.RegisteredFeedbackMessageType)
				{
					return new TmmbrControlFrame(packet.Buffer);
				}
				if (feedbackMessageType == TmmbnControlFrame.RegisteredFeedbackMessageType)
				{
					return new TmmbnControlFrame(packet.Buffer);
				}
				if (feedbackMessageType == TransportCCControlFrame.RegisteredFeedbackMessageType)
				{
					return new TransportCCControlFrame(packet.Buffer);
				}

				// A transport feedback packet whose message type matches no known subclass still
				// parses, as a plain MediaControlFrame.
				return new MediaControlFrame(packet.Buffer);
			}
			if (payloadType == PayloadSpecificControlFrame.RegisteredPayloadType)
			{
				var feedbackMessageType = packet.Byte1Last5Bits;

				if (feedbackMessageType == PliControlFrame.RegisteredFeedbackMessageType)
				{
					return new PliControlFrame(packet.Buffer);
				}
				if (feedbackMessageType == FirControlFrame.RegisteredFeedbackMessageType)
				{
					return new FirControlFrame(packet.Buffer);
				}
				if (feedbackMessageType == LrrControlFrame.RegisteredFeedbackMessageType)
				{
					return new LrrControlFrame(packet.Buffer);
				}
				if (feedbackMessageType == SliControlFrame.RegisteredFedbackMessageType)
				{
					return new SliControlFrame(packet.Buffer);
				}
				if (feedbackMessageType == RembControlFrame.RegisteredFeedbackMessageType)
				{
					return new RembControlFrame(packet.Buffer);
				}

				return new MediaControlFrame(packet.Buffer);
			}

			// Any payload type not listed above also becomes a plain MediaControlFrame, so parsing
			// never drops a packet for having an unknown type.
			return new MediaControlFrame(packet.Buffer);
		}

		/// <summary>
		/// The new frame is wrapped in a one-element array and spliced in at index;
		/// CreateControlFrameArray lets Utility.Splice allocate a MediaControlFrame array of
		/// whatever size it needs.
		/// </summary>
		public static MediaControlFrame[] AddControlFrame(MediaControlFrame[] controlFrames, MediaControlFrame addControlFrame, System.Int32 index)
		{
			return Utility.Splice(controlFrames, index, new MediaControlFrame[] { addControlFrame }, CreateControlFrameArray);
		}

		public static MediaControlFrame[] AddControlFrames(MediaControlFrame[] controlFrames, MediaControlFrame[] addControlFrames, System.Int32 index)
		{
			return Utility.Splice(controlFrames, index, addControlFrames, CreateControlFrameArray);
		}

		public static MediaControlFrame[] RemoveControlFrame(MediaControlFrame[] controlFrames, System.Int32 index)
		{
			// The count argument of 1 removes the single frame at index.
			return Utility.Splice(controlFrames, index, 1, CreateControlFrameArray);
		}

		private static MediaControlFrame[] CreateControlFrameArray(System.Int32 size)
		{
			return new MediaControlFrame[size];
		}
	}
}
