namespace VALMEBEX.BelneLio
{
	/// <summary>
	/// Implements a packetized audio buffer.
	/// </summary>
	public class PacketizedAudioBuffer : AudioBuffer
	{
		/// <summary>
		/// Whether or not the buffer is packetized.
		/// </summary>
		internal override bool IsPacketized
		{
			get
			{
				// Always true here, so code that checks IsPacketized treats this buffer as
				// packetized.
				return true;
			}
		}

		/// <summary>
		/// Initializes the audio buffer.
		/// </summary>
		public PacketizedAudioBuffer(DataBuffer[] dataBuffers, AudioFormat format, RtpPacketHeader[] rtpHeaders)
			: base(dataBuffers, format)
		{
			// Headers may be null; data buffers and format go through the base setters, which
			// reject null.
			RtpHeaders = rtpHeaders;
		}

		/// <summary>
		/// Initializes the audio buffer.
		/// </summary>
		public PacketizedAudioBuffer(DataBuffer dataBuffer, AudioFormat format, RtpPacketHeader rtpHeader)
			: base(dataBuffer, format)
		{
			// A null header leaves RtpHeaders null rather than holding a null entry.
			RtpHeader = rtpHeader;
		}

		/// <summary>
		/// Prevent instantiation.
		/// </summary>
		private PacketizedAudioBuffer()
		{
		}

		/// <summary>
		/// Create a new audio buffer.
		/// </summary>
		/// <returns>The new audio buffer.</returns>
		protected override AudioBuffer CreateInstance()
		{
			// This empty instance serves Clone, which fills in data buffers, headers and format
			// afterwards.
			return new PacketizedAudioBuffer();
		}
	}
}
