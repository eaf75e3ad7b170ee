namespace VALMEBEX.BelneLio {
	using System.Collections.Generic;
	
	/// <summary>
	/// List of possible Webhook Event Types, returned as exactly as below.
	/// </summary>
	public static class EventType {
		/// <summary>
		/// Recording Ready
		/// </summary>
		public static string ChannelRecordingReady { get { return "channel.recording.ready"; } }

		/// <summary>
		/// Channel Audio Recording Ready
		/// </summary>
		public static string ChannelRecordingAudioReady { get { return "channel.recording.audio.ready"; } }

		/// <summary>
		/// Channel Video Recording Ready
		/// </summary>
		public static string ChannelRecordingVideoReady { get { return "channel.recording.video.ready"; } }

		/// <summary>
		/// Channel Recording Expired
		/// </summary>
		public static string ChannelRecordingExpired { get { return "channel.recording.expired"; } }

		/// <summary>
		/// Move Recording Failed
		/// </summary>
		public static string ChannelRecordingMoveFailed { get { return "channel.recording.move.failed"; } }

		/// <summary>
		/// Move Audio Recording Failed
		/// </summary>
		public static string ChannelRecordingAudioMoveFailed { get { return "channel.recording.audio.move.failed"; } }

		/// <summary>
		/// Move Video Recording Failed
		/// </summary>
		public static string ChannelRecordingVideoMoveFailed { get { return "channel.recording.video.move.failed"; } }

		/// <summary>
		/// Channel Recording Muxing Failed
		/// </summary>
		public static string ChannelRecordingMuxFailed { get { return "channel.recording.mux.failed"; } }

		/// <summary>
		/// One connection's audio recording is ready for processing
		/// </summary>
		public static string ConnectionRecordingAudioReady { get { return "connection.recording.audio.ready"; } }

		/// <summary>
		/// One connection's video recording is ready for processing
		/// </summary>
		public static string ConnectionRecordingVideoReady { get { return "connection.recording.video.ready"; } }

		/// <summary>
		/// One connection's audio recording has failed to move
		/// </summary>
		public static string ConnectionRecordingAudioMoveFailed { get { return "connection.recording.audio.move.failed"; } }

		/// <summary>
		/// One connection's video recording has failed to move
		/// </summary>
		public static string ConnectionRecordingVideoMoveFailed { get { return "connection.recording.video.move.failed"; } }

		/// <summary>
		/// Both recordings for a connection are ready for processing
		/// </summary>
		public static string ConnectionRecordingsReady { get { return "connection.recordings.ready"; } }

		/// <summary>
		/// Client Registers with Gateway
		/// </summary>
		public static string ClientRegistered { get { return "client.registered"; } }

		/// <summary>
		/// Client Unregisters with Gateway
		/// </summary>
		public static string ClientUnregistered { get { return "client.unregistered"; } }

		/// <summary>
		/// Client Stats
		/// </summary>
		public static string ClientStats { get { return "client.stats"; } }

		/// <summary>
		/// Client Updated
		/// </summary>
		public static string ClientUpdated { get { return "client.updated"; } }

		/// <summary>
		/// Client Message
		/// </summary>
		public static string ClientMessage { get { return "client.message"; } }

		/// <summary>
		/// Server Message
		/// </summary>
		public static string ServerMessage { get { return "server.message"; } }

		/// <summary>
		/// Locally created Channel Activated
		/// </summary>
		public static string ChannelActivated { get { return "channel.activated"; } }

		/// <summary>
		/// Locally created Channel Deactivated
		/// </summary>
		public static string ChannelDeactivated { get { return "channel.deactivated"; } }

		/// <summary>
		/// Channel Client Joined
		/// </summary>
		public static string ChannelClientJoined { get { return "channel.client.joined"; } }

		/// <summary>
		/// Channel Client Left
		/// </summary>
		public static string ChannelClientLeft { get { return "channel.client.left"; } }

		/// <summary>
		/// Channel Client Message
		/// </summary>
		public static string ChannelClientMessage { get { return "channel.client.message"; } }

		/// <summary>
		/// Channel Server Message
		/// </summary>
		public static string ChannelServerMessage { get { return "channel.server.message"; } }

		public static string ChannelRtmpStarted { get { return "channel.rtmp.started"; } }

		public static string ChannelRtmpStopped { get { return "channel.rtmp.stopped"; } }

		/// <summary>
		/// Connection Initializing
		/// </summary>
		public static string ConnectionInitializing { get { return "connection.initializing"; } }

		/// <summary>
		/// Connection Connecting
		/// </summary>
		public static string ConnectionConnecting { get { return "connection.connecting"; } }

		/// <summary>
		/// Connection Connected
		/// </summary>
		public static string ConnectionConnected { get { return "connection.connected"; } }

		/// <summary>
		/// Connection Closing
		/// </summary>
		public static string ConnectionClosing { get { return "connection.closing"; } }

		/// <summary>
		/// Connection Closed
		/// </summary>
		public static string ConnectionClosed { get { return "connection.closed"; } }

		/// <summary>
		/// Connection Failing
		/// </summary>
		public static string ConnectionFailing { get { return "connection.failing"; } }

		/// <summary>
		/// Connection Failed
		/// </summary>
		public static string ConnectionFailed { get { return "connection.failed"; } }

		/// <summary>
		/// Connection Stats
		/// </summary>
		public static string ConnectionStats { get { return "connection.stats"; } }

		/// <summary>
		/// Connection Updated
		/// </summary>
		public static string ConnectionUpdated { get { return "connection.updated"; } }

		/// <summary>
		/// Translate a numeric value in ConnectionState enum into a string representation of Connection types above and return the string value.
		/// </summary>
		/// <param name="connectionState">Connection state. </param>
		/// <returns>A string representation of the enumerator.</returns>
		public static string FromConnectionState(ConnectionState connectionState) {
			switch (connectionState) {
				case ConnectionState.Initializing:
					return EventType.ConnectionInitializing;
				case ConnectionState.Connecting:
					return EventType.ConnectionConnecting;
				case ConnectionState.Connected:
					return EventType.ConnectionConnected;
				case ConnectionState.Closing:
					return EventType.ConnectionClosing;
				case ConnectionState.Closed:
					return EventType.ConnectionClosed;
				case ConnectionState.Failing:
					return EventType.ConnectionFailing;
				case ConnectionState.Failed:
					return EventType.ConnectionFailed;
			}
			return null;
		}
	}
}
