/*
 * Turns encoded H.264 video into RTP-ready packet buffers. Each incoming buffer first goes through
 * Utility.TrimAud and is then split by Packet.Packetize according to PacketizationMode. The
 * resulting pieces are wrapped in one PacketizedVideoBuffer, added to the frame and raised
 * downstream. Every constructor passes an output format to the base class and then calls
 * Initialize, which reads the mode from that format.
 */
using System;

namespace VALMEBEX.BelneLio.H264
{
	public class Packetizer : VideoPacketizer
	{
		public override string Label
		{
			get
			{
				return "H.264 Packetizer";
			}
		}

		/// <summary>
		/// Gets the packetization mode.
		/// </summary>
		public int PacketizationMode { get; private set; }

		public Packetizer() : base (new Format(ProfileLevelId.Default, VALMEBEX.BelneLio.H264.PacketizationMode.Default)) { Initialize(); }
		public Packetizer(int packetizationMode) : base(new Format(ProfileLevelId.Default, packetizationMode)) { Initialize(); }
		public Packetizer(string profile, string level, int packetizationMode) : base(new Format(profile, level, packetizationMode)) { Initialize(); }
		public Packetizer(ProfileLevelId profileLevelId, int packetizationMode) : base(new Format(profileLevelId, packetizationMode)) { Initialize(); }
		public Packetizer(IVideoOutput input) : base(input) { Initialize(); }

		void Initialize()
		{
			// This runs after the base constructor, so OutputFormat is already set. Any value that
			// does not parse as an integer falls back to SingleNal.
			var packetizationMode = 0;
			if (!ParseAssistant.TryParseIntegerValue(OutputFormat.PacketizationMode, out packetizationMode))
			{
				packetizationMode = VALMEBEX.BelneLio.H264.PacketizationMode.SingleNal;
			}
			PacketizationMode = packetizationMode;
		}

		protected override void DoProcessFrame(VALMEBEX.BelneLio.VideoFrame frame, VideoBuffer inputBuffer)
		{
			// When Packetize returns null, nothing is added and the frame is not raised, so the
			// frame is dropped.
			var packetBuffer = Packetize(Utility.TrimAud(inputBuffer.DataBuffer), inputBuffer.Width, inputBuffer.Height);
			if (packetBuffer != null)
			{
				frame.AddBuffer(packetBuffer);
				RaiseFrame(frame);
			}
		}

		/// <summary>
		/// Gets the maximum packet size.
		/// </summary>
		public static int MaxPacketSize
		{
			get { return 1050; }
		}

		/// <summary>
		/// Packetizes.
		/// </summary>
		/// <param name="encodedBuffer">The encoded buffer.</param>
		/// <param name="width">The width.</param>
		/// <param name="height">The height.</param>
		VideoBuffer Packetize(DataBuffer encodedBuffer, int width, int height)
		{
			// Packet.Packetize returning null makes this method return null.
			var packets = Packet.Packetize(encodedBuffer, PacketizationMode);
			if (packets != null)
			{
				var packetBuffers = new DataBuffer[packets.Length];
				var packetHeaders = new RtpPacketHeader[packets.Length];
				for (int i = 0; i < packets.Length; i++)
				{
					packetBuffers[i] = packets[i].Buffer;
					// Only the final packet carries the marker. For example, three packets get
					// markers false, false, true.
					packetHeaders[i] = new RtpPacketHeader() { Marker = (i == packets.Length - 1) };
				}
				return new PacketizedVideoBuffer(width, height, packetBuffers, OutputFormat, packetHeaders);
			}
			return null;
		}

		protected override void DoDestroy()
		{
		}
	}
}
