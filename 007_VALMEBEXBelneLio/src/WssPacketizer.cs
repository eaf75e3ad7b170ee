/*
 * Wraps an encoded frame with its stream id and timestamp in a WssMediaPacket; video packets also
 * carry width and height.
 */
namespace VALMEBEX.BelneLio {
	internal class WssPacketizer  {

		public WssMediaPacket ProcessVideoFrame(int videoStreamId, byte[] frame, long timestampTicks, int width, int height) {
			return new WssMediaPacket(frame, videoStreamId, timestampTicks, width, height);
		}

		public WssMediaPacket ProcessAudioFrame(int audioStreamId, byte[] frame, long timestampTicks) {
			return new WssMediaPacket(frame, audioStreamId, timestampTicks);
		}
	}
}
