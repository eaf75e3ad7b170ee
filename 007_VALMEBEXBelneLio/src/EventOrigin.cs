using System.Linq;

namespace VALMEBEX.BelneLio
{
	/// <summary>
	/// Possible origins for an event.
	/// </summary>
	public static class EventOrigin
    {
		/// <summary>
		/// The Event originated from the Gateway.
		/// </summary>
		public static string Gateway { get { return "gateway"; } }

		/// <summary>
		/// The Event originated from the MediaServer.
		/// </summary>
		public static string MediaServer { get { return "mediaserver"; } }

		/// <summary>
		/// The Event originated from the WebSocketMediaServer.
		/// </summary>
		public static string WebSocketMediaServer { get { return "websocketmediaserver"; } }

		/// <summary>
		/// The Event originated from the SipConnector.
		/// </summary>
		public static string SipConnector { get { return "sipconnector"; } }

		/// <summary>
		/// The Event originated from the RecordingMonitor.
		/// </summary>
		public static string RecordingMonitor { get { return "recordingmonitor"; } }

		/// <summary>
		/// The Event originated from the RecordingMover.
		/// </summary>
		public static string RecordingMover { get { return "recordingmover"; } }

		/// <summary>
		/// The Event originated from the RecordingMuxer.
		/// </summary>
		public static string RecordingMuxer { get { return "recordingmuxer"; } }

		/// <summary>
		/// The Event originated from the Client.
		/// </summary>
		public static string Client { get { return "client"; } }
    }
}
