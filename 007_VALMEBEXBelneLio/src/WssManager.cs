/*
 * Connects local and remote media to a WebSocket streaming service. Local and remote streamers are
 * built from the current connection's audio and video streams, and the local streamer is started
 * with two frame callbacks. Each callback turns an encoded audio or video frame into a packet and
 * dispatches it through the base class. Two frame-stats trackers count the local frames and back
 * the local frame-rate properties. The receiver-stats methods copy jitter, byte and message
 * counts, round-trip time and remote frame rate into a caller's object.
 */
using System;
using System.IO;
using System.Linq;

namespace VALMEBEX.BelneLio {
	/// <summary>
	/// Holds the id of a requesting connection together with a promise of a service connection.
	/// </summary>
	internal class WssConnectionOpenAwaitArgs {
		public string RequestingConnectionId { get; set; }
		public Promise<WssServiceConnection> Promise { get; set; }

		public WssConnectionOpenAwaitArgs(string requestingConnectionId, Promise<WssServiceConnection> promise) {
			this.RequestingConnectionId = requestingConnectionId;
			this.Promise = promise;
		}
	}

	internal class WssManager : WssManagerBase<WssWebSocketConnection, Stream, AudioStream, VideoStream, DataStream, DataChannel> {

		private static readonly ILog _log = Log.GetLogger(typeof(WssManager));

		private readonly WssFrameStats _audioFrameStats;
		private readonly WssFrameStats _videoFrameStats;

		public WssManager(WssServiceOpenArgs openArgs, WssWebSocketConnectionBase<WssWebSocketConnection, Stream, AudioStream, VideoStream, DataStream, DataChannel> connection, Function1<string, IWebSocket> webSocketFactory) : base(openArgs, connection, webSocketFactory) {
			_audioFrameStats = new WssFrameStats(120);
			_videoFrameStats = new WssFrameStats(120);
		}

		protected internal override WssLocalMediaStreamer CreateWssLocalMediaStreamer(LocalMedia localMediaForAudio, LocalMedia localMediaForVideo) {
			// Reads _connection once into a local, so the null check and the stream accesses use
			// the same reference; with no connection the result is null.
			WssWebSocketConnectionBase<WssWebSocketConnection, Stream, AudioStream, VideoStream, DataStream, DataChannel> connection = _connection;

			return connection != null ? new WssLocalMediaStreamer(connection.AudioStream, connection.VideoStream) : null;
		}

		protected internal override WssRemoteMediaStreamer CreateWssRemoteMediaStreamer(RemoteMedia remoteMedia, WssDemuxer demuxer, int audioStreamId, int videoStreamId, MediaStreamInfo videoStreamInfo) {
			// Same single read of _connection as above; returns null when there is no connection.
			WssWebSocketConnectionBase<WssWebSocketConnection, Stream, AudioStream, VideoStream, DataStream, DataChannel> connection = _connection;

			return  connection != null ? new WssRemoteMediaStreamer(connection.AudioStream, connection.VideoStream, demuxer, this, audioStreamId, videoStreamId) : null;
		}

		protected internal override void RequestKeyFrame() {
			// Asks for a key frame only when a local streamer exists and a positive video stream
			// id is set; otherwise nothing happens.
			if (_localMediaStreamer != null && _videoStreamId > 0) {
				_log.Debug($"Requesting key frame from video stream with streamId {_videoStreamId}.");
				_localMediaStreamer.RequestKeyFrame();
			}
		}

		public override void StreamLocalMedia(LocalMedia localMediaForAudio, LocalMedia localMediaForVideo, int audioStreamId, int videoStreamId, int audioBitrate, int videoBitrate) {
			base.StreamLocalMedia(localMediaForAudio, localMediaForVideo, audioStreamId, videoStreamId, audioBitrate, videoBitrate);

			// The callbacks read _packetizer and the stream ids, so Start is called only after the
			// base method has received those ids.
			_localMediaStreamer.Start(OnVideoFrame, OnAudioFrame);
		}

		private long _lastVideoTs = 0;

		private void OnVideoFrame(VideoFrame videoFrame) {
			// Modulo 2^32 keeps the timestamp below 4294967296; for example, 4294967300 becomes 4.
			// A value lower than the previous one is only logged as a reset, and the frame is
			// still sent.
			long timestampTicks = videoFrame.SystemTimestamp % 4294967296;

			if (timestampTicks < _lastVideoTs) {
				_log.Debug($"Video timestamp has reset. Last value was {_lastVideoTs}, next value will be {timestampTicks}");
			}

			_lastVideoTs = timestampTicks;
			// The packet bytes come from LastBuffer, while width and height come from Buffer; the
			// frame is counted in the video stats only after the packet is dispatched.
			WssMediaPacket videoPacket = _packetizer.ProcessVideoFrame(_videoStreamId, videoFrame.LastBuffer.DataBuffer.ToBytes(), timestampTicks, videoFrame.Buffer.Width, videoFrame.Buffer.Height);
			DispatchEncodedPacket(videoPacket);
			_videoFrameStats.FrameReceived(UnixTimestamp.UtcNowMillis);
		}

		private long _lastAudioTs = 0;

		private void OnAudioFrame(AudioFrame audioFrame) {
			// Uses the same 32-bit wrap and reset logging as video, with its own last value kept
			// in _lastAudioTs.
			long timestampTicks = audioFrame.SystemTimestamp % 4294967296;

			if (timestampTicks < _lastAudioTs) {
				_log.Debug($"Audio timestamp has reset. Last value was {_lastAudioTs}, next value will be {timestampTicks}");
			}

			_lastAudioTs = timestampTicks;
			WssMediaPacket audioPacket = _packetizer.ProcessAudioFrame(_audioStreamId, audioFrame.LastBuffer.DataBuffer.ToBytes(), timestampTicks);
			DispatchEncodedPacket(audioPacket);
			_audioFrameStats.FrameReceived(UnixTimestamp.UtcNowMillis);
		}

		/// <summary>
		/// Falls back to 0 when no stats object exists; the rate is computed at the current
		/// millisecond time.
		/// </summary>
		public long LocalAudioFrameRate => _audioFrameStats?.FrameRate(UnixTimestamp.UtcNowMillis) ?? 0;

		public long LocalVideoFrameRate => _videoFrameStats?.FrameRate(UnixTimestamp.UtcNowMillis) ?? 0;

		public MediaTrackStats GetVideoTrackStats() {
			return _localMediaStreamer == null ? null : _localMediaStreamer.GetVideoTrackStats();
		}

		public MediaTrackStats GetAudioTrackStats() {
			return _localMediaStreamer == null ? null : _localMediaStreamer.GetAudioTrackStats();
		}

		public Future<object> ProcessReceiverAudioStats(MediaReceiverStats receiverStats) {
			Promise<object> promise = new Promise<object>();

			// Fills the caller's object in place from the audio stream's counters, truncating
			// jitter with an int cast; the returned promise is already resolved with null.
			receiverStats.Jitter = (int)AudioJitter;
			receiverStats.BytesReceived = BytesReceivedForStream(AudioStreamId);
			receiverStats.PacketsReceived = MessagesReceivedForStream(AudioStreamId);
			receiverStats.RoundTripTime = RoundTripTime;
			receiverStats.Track.FrameRate = RemoteAudioFrameRate;

			promise.Resolve(null);

			return promise;
		}

		public Future<object> ProcessReceiverVideoStats(MediaReceiverStats receiverStats) {
			Promise<object> promise = new Promise<object>();

			// Mirrors the audio version, reading from the video stream's counters instead.
			receiverStats.Jitter = (int)VideoJitter;
			receiverStats.BytesReceived = BytesReceivedForStream(VideoStreamId);
			receiverStats.PacketsReceived = MessagesReceivedForStream(VideoStreamId);
			receiverStats.RoundTripTime = RoundTripTime;
			receiverStats.Track.FrameRate = RemoteVideoFrameRate;

			promise.Resolve(null);

			return promise;
		}
	}
}
