/*
 * Builds a VP9 fragment from one RTP packet: the descriptor's start bit sets First, the RTP marker
 * sets Last, and the bytes after the descriptor become Buffer.
 */
using System;

namespace VALMEBEX.BelneLio.Vp9
{
	public class Fragment : VideoFragment
	{
		public Fragment(RtpPacketHeader header, DataBuffer dataBuffer)
		{
			var packet = Packet.Wrap(dataBuffer);
			First = packet.StartOfLayerFrame;
			Last = header.Marker;
			Buffer = packet.Payload;
		}
	}
}
