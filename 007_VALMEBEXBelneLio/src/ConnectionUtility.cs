/*
 * Collects whichever of the audio, video and data streams are non-null, in that order, into an
 * array and builds a Connection from them with the shared lock, connection id and WebSocket media
 * flag.
 */
using System.Collections.Generic;

namespace VALMEBEX.BelneLio {
	class ConnectionUtility {
		public static Connection CreateConnection(object sharedLock, string connectionId, string type, AudioStream audioStream, VideoStream videoStream, DataStream dataStream, bool useWebSocketsForMedia) {
			var streams = new List<Stream>();
			if (audioStream != null) {
				streams.Add(audioStream);
			}
			if (videoStream != null) {
				streams.Add(videoStream);
			}
			if (dataStream != null) {
				streams.Add(dataStream);
			}
			return new Connection(sharedLock, connectionId, streams.ToArray(), useWebSocketsForMedia);
		}
	}
}
