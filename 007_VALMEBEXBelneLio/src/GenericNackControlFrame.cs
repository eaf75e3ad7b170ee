using System;

namespace VALMEBEX.BelneLio {
	/// <summary>
	/// Represents a Generic NACK control frame.
	/// </summary>
	public class GenericNackControlFrame : RtpControlFrame {
		/// <summary>
		/// The feedback message type value registered for Generic NACK.
		/// </summary>
		/// <remarks>
		/// Applies to packetization modes \ref packetization_mode_0 and \ref packetization_mode_1.
		/// </remarks>
		/// @rtp_hide_start
		/// See `draft-ietf-avtext-rtcp-feedback-19` section 6.2.1.
		/// @rtp_hide_end
		public static int RegisteredFeedbackMessageType {
			get { return 1; }
		}

		private GenericNack[] _GenericNacks;

		/// <summary>
		/// @copydoc GenericNackControlFrame::GenericNacks
		/// </summary>
		/// <remarks>
		/// This value either comes from the initialization buffer, if available, otherwise it is interpreting value set in <see cref="GenericNacks"/> as the first entry.
		/// </remarks>
		public GenericNack GenericNack {
			get { return Utility.FirstOrDefault<GenericNack>(GenericNacks); }
			private set { GenericNacks = value == null ? null : new GenericNack[] { value }; }
		}

		/// <summary>
		/// Gets and sets the Generic NACK.
		/// </summary>
		public GenericNack[] GenericNacks {
			// Can be null, unlike FirControlFrame.Entries. A frame built with the parameterless
			// constructor returns null until nacks are assigned.
			get { return _GenericNacks; }
			private set {
				if (value == null) {
					_GenericNacks = null;
					return;
				}
				// hook into dataBuffer
				_GenericNacks = new GenericNack[value.Length];
				var index = MediaControlFrame.FixedHeaderLength + FeedbackControlFrame.FixedPayloadHeaderLength;
				var fixedPayloadLength = GenericNack.FixedPayloadLength;
				for (var i = 0; i < value.Length; i++) {
					// Each value is copied into a 4-byte slice of this frame's buffer right after
					// the fixed headers, so the buffer must already hold 4 bytes per nack. The
					// stored wrappers are new objects, so handled flags on the passed-in nacks are
					// not carried over.
					var slice = DataBuffer.Subset(index, fixedPayloadLength);
					_GenericNacks[i] = new GenericNack(slice);
					slice.Write(value[i].DataBuffer, 0);
					index += fixedPayloadLength;
				}
			}
		}

		/// <summary>
		/// Initializes a new instance of the GenericNackControlFrame class.
		/// </summary>
		public GenericNackControlFrame()
			: base(GenericNackControlFrame.RegisteredFeedbackMessageType) {
		}

		/// <summary>
		/// Initializes a new instance of the GenericNackControlFrame class given a DataBuffer of the required size.
		/// </summary>
		/// <param name="buffer">A DataBuffer.</param>
		/// <exception cref="System.Exception">If DataBuffer passed in is too small.</exception>
		public GenericNackControlFrame(DataBuffer buffer)
			: base(GenericNackControlFrame.RegisteredFeedbackMessageType, buffer) {
			// This check runs after the base constructor has already taken the buffer.
			if (buffer.Length < MediaControlFrame.FixedHeaderLength + FeedbackControlFrame.FixedPayloadHeaderLength) {
				throw new Exception(string.Format("DataBuffer must be at least {0} bytes for a GenericNackControlFrame.", MediaControlFrame.FixedHeaderLength + FeedbackControlFrame.FixedPayloadHeaderLength));
			}

			// hook into dataBuffer
			var feedbackControlInformation = FeedbackControlInformation;
			if (feedbackControlInformation != null) {
				var index = FeedbackControlInformationOffset;
				// The count floors the section length by 4, so a 10-byte section yields 2 nacks.
				var count = feedbackControlInformation.Length / GenericNack.FixedPayloadLength;
				var nacks = new GenericNack[count];
				for (var i = 0; i < count; i++) {
					nacks[i] = new GenericNack(DataBuffer.Subset(index, GenericNack.FixedPayloadLength));
					index += GenericNack.FixedPayloadLength;
				}
				// Going through the setter rebuilds the wrappers at the fixed header offset and
				// copies each parsed nack's bytes there.
				GenericNacks = nacks;
			}
		}

		/// <summary>
		/// Initializes a new instance of the GenericNackControlFrame class given an GenericNack.
		/// </summary>
		/// <param name="nack">A GenericNack.</param>
		public GenericNackControlFrame(GenericNack nack)
			: this(DataBuffer.Allocate(MediaControlFrame.FixedHeaderLength + FeedbackControlFrame.FixedPayloadHeaderLength + GenericNack.FixedPayloadLength)) {
				this.GenericNack = nack;
				// Payload length is the feedback header plus 4 bytes per nack, so 3 nacks give
				// FixedPayloadHeaderLength + 12.
				PayloadLengthWithPadding = FeedbackControlFrame.FixedPayloadHeaderLength + GenericNack.FixedPayloadLength;
		}

		/// <summary>
		/// Initializes a new instance of the GenericNackControlFrame class given an array of GenericNack objects.
		/// </summary>
		/// <param name="nacks">A GenericNack array.</param>
		public GenericNackControlFrame(GenericNack[] nacks)
		 : this(DataBuffer.Allocate(MediaControlFrame.FixedHeaderLength + FeedbackControlFrame.FixedPayloadHeaderLength + (nacks.Length * GenericNack.FixedPayloadLength))) {
			// nacks must not be null, because its Length sizes the buffer before this body runs.
			this.GenericNacks = nacks;
			PayloadLengthWithPadding = FeedbackControlFrame.FixedPayloadHeaderLength + 
				(nacks.Length * GenericNack.FixedPayloadLength);
		}
	}
}
