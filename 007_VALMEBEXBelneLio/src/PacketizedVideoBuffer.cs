namespace VALMEBEX.BelneLio
{
	/// <summary>
	/// Implements a packetized video buffer.
	/// </summary>
	public class PacketizedVideoBuffer : VideoBuffer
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
		/// Initializes the video buffer.
		/// </summary>
		public PacketizedVideoBuffer(int width, int height, DataBuffer[] dataBuffers, VideoFormat format, RtpPacketHeader[] rtpHeaders) 
			: base(width, height, dataBuffers, format)
		{
			// Headers may be null; data buffers and format go through the base setters, which
			// reject null.
			RtpHeaders = rtpHeaders;
		}

		/// <summary>
		/// Initializes the video buffer.
		/// </summary>
		public PacketizedVideoBuffer(int width, int height, DataBuffer dataBuffer, VideoFormat format, RtpPacketHeader rtpHeader) 
			: base(width, height, dataBuffer, format)
		{
			// A null header leaves RtpHeaders null rather than holding a null entry.
			RtpHeader = rtpHeader;
		}

		/// <summary>
		/// Prevent instantiation.
		/// </summary>
		private PacketizedVideoBuffer()
		{
		}

		/// <summary>
		/// Create a new video buffer.
		/// </summary>
		/// <returns>The new video buffer.</returns>
		protected override VideoBuffer CreateInstance()
		{
			// This empty instance serves Clone, which fills in data buffers, headers and format
			// afterwards.
			return new PacketizedVideoBuffer();
		}
	}
}
