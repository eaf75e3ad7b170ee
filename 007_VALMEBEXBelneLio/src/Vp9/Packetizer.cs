/*
 * Splits each encoded VP9 frame into RTP-sized packets. DoProcessFrame passes the frame's data and
 * dimensions to Packetize, which cuts the data into near-equal fragments. Each fragment is
 * prefixed with a one-byte descriptor through Packet.Buffer and paired with an RTP header whose
 * marker is set only on the last packet. The result is added to the frame as a
 * PacketizedVideoBuffer, and the frame is raised downstream.
 */
using System;
using System.Collections.Generic;

namespace VALMEBEX.BelneLio.Vp9
{
	public class Packetizer : VideoPacketizer
	{
		public Packetizer()
			: base(new Format())
		{}

		public Packetizer(IVideoOutput input)
			: this()
		{
			AddInput(input);
		}

		protected override void DoProcessFrame(VideoFrame frame, VideoBuffer inputBuffer)
		{
			var outputBuffer = Packetize(inputBuffer.DataBuffer, inputBuffer.Width, inputBuffer.Height);

			if (outputBuffer != null)
			{
				frame.AddBuffer(outputBuffer);
				RaiseFrame(frame);
			}
		}

		/// <summary>
		/// Cap for descriptor plus payload. Packetize reserves one byte for the descriptor, leaving
		/// at most 1049 payload bytes per fragment.
		/// </summary>
		public static int MaxPacketSize
		{
			get
			{
				return 1050;
			}
		}

		public static int HeaderPadding
		{
			get
			{
				return 20;
			}
		}

		private VideoBuffer Packetize(DataBuffer encodedBuffer, int width, int height)
		{
			var packets = new System.Collections.Generic.List<Packet>();
			int maxFragmentationPayloadSize = MaxPacketSize - 1;
			// For example, 2500 bytes give ceil(2500 / 1049) = 3 fragments.
			int fragmentCount = (int)MathAssistant.Ceil(encodedBuffer.Length / (double)maxFragmentationPayloadSize);
			// An empty frame gives 0 fragments; raising that to 1 means an empty frame still
			// yields one packet.
			if (fragmentCount == 0)
			{
				fragmentCount = 1;
			}

			// A single fragment uses the encoded buffer itself as the payload, without the padded
			// copy made below.
			if (fragmentCount == 1)
			{
				packets.Add(new Packet(encodedBuffer, true));
			}
			else
			{
				// Bytes are spread evenly instead of filling packets to the cap. With 2500 bytes
				// and 3 fragments, the base length is 833 and the 1 leftover byte goes to the
				// first fragment, giving 834, 833 and 833.
				var baseFragmentLength = encodedBuffer.Length / fragmentCount;
				var modFragments = encodedBuffer.Length - fragmentCount * baseFragmentLength;
				var encodedBufferIndex = 0;
				for (var fragIx = 0; fragIx < fragmentCount; fragIx++)
				{
					var fragmentLength = baseFragmentLength;
					if (fragIx < modFragments)
					{
						fragmentLength++;
					}

					// Each fragment is copied into its own buffer, allocated HeaderPadding bytes
					// larger than the fragment, with that padding passed to Resize.
					var dataBuffer = DataBuffer.Allocate(fragmentLength + HeaderPadding);
					dataBuffer.Resize(fragmentLength, headerPadding: HeaderPadding);
					dataBuffer.Write(encodedBuffer.Subset(encodedBufferIndex, fragmentLength));
					// Only the first fragment is flagged as the start of the layer frame.
					packets.Add(new Packet(dataBuffer, fragIx == 0));
					encodedBufferIndex += fragmentLength;
				}
			}

			var packetBuffers = new DataBuffer[packets.Count];
			var headers = new RtpPacketHeader[packets.Count];
			for (int i = 0; i < packets.Count; i++)
			{
				// Reading Buffer generates each packet's descriptor and joins it to the payload.
				// The marker on the final header is what Fragment on the receiving side reads as
				// Last.
				packetBuffers[i] = packets[i].Buffer;
				headers[i] = new RtpPacketHeader {
					Marker = i == packets.Count - 1
				};
			}
			return new PacketizedVideoBuffer(width, height, packetBuffers, OutputFormat, headers);
		}

		public override string Label
		{
			get
			{
				return "VP9 Packetizer";
			}
		}

		protected override void DoDestroy()
		{
		}
	}
}
