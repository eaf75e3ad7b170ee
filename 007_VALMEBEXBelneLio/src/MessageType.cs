/*
 * Gives fixed names to the message-type strings as static read-only properties, each getter
 * returning one camel-case literal. The values are plain strings, so any comparison against them
 * is ordinal text equality. The compiler cannot catch a mistyped literal written elsewhere in
 * place of one of these properties.
 */
namespace VALMEBEX.BelneLio {
	/// <summary>
	/// Because these are properties, not const fields, they cannot serve as case labels in a switch
	/// statement; compare them with == or string.Equals. Both are case-sensitive, so "Offer" does
	/// not match "offer".
	/// </summary>
	public class MessageType {

		public static string Register { get { return "register"; } }
		public static string Unregister { get { return "unregister"; } }
		public static string Join { get { return "join"; } }
		public static string Leave { get { return "leave"; } }
		public static string Offer { get { return "offer"; } }
		public static string Answer { get { return "answer"; } }
		public static string MediaIntentResponse { get { return "mediaIntentResponse"; } }
		public static string Reject { get { return "reject"; } }
		public static string Candidate { get { return "candidate"; } }
		public static string Close { get { return "close"; } }
		public static string IceServers { get { return "iceServers"; } }
		public static string MediaIntent { get { return "mediaIntent"; } }
		public static string Fail { get { return "fail"; } }
		public static string Error { get { return "error"; } }
		public static string NotifyJoin { get { return "notifyJoin"; } }
		public static string NotifyLeave { get { return "notifyLeave"; } }
		public static string NotifyUpstreamOpen { get { return "notifyUpstreamOpen"; } }
		public static string NotifyUpstreamUpdate { get { return "notifyUpstreamUpdate"; } }
		public static string NotifyUpstreamClose { get { return "notifyUpstreamClose"; } }
		public static string Event { get { return "event"; } }
		public static string Message { get { return "message"; } }
		public static string Kick { get { return "kick"; } }
		public static string Update { get { return "update"; } }
		public static string Invite { get { return "invite"; } }
		public static string CancelInvite { get { return "cancelInvite"; } }
		public static string InviteFeedback { get { return "inviteFeedback"; } }
		public static string McuVideoLayout { get { return "mcuVideoLayout"; } }
		public static string KeyFrameRequest { get { return "keyFrameRequest"; } }
		public static string BitrateRequest { get { return "bitrateRequest"; } }
		public static string BitrateNotification { get { return "bitrateNotification"; } }
		public static string SimulcastNotification { get { return "simulcastNotification"; } }
		public static string DtmfTones { get { return "dtmfTones"; } }
		/// <summary>
		/// The returned text puts the verb first, "activateRtcpDataChannelSignalling", unlike the
		/// property name, so a search by the property's wording will not find the text.
		/// </summary>
		public static string RtcpDataChannelSignallingActivation { get { return "activateRtcpDataChannelSignalling"; } }
		public static string Mute { get { return "mute"; } }
		public static string Layout { get { return "layout"; } }
		public static string UseWebSocketsForSfuUpstream { get { return "useWebSocketsForSfuUpstream"; } }
		public static string UseWebSocketsForSfuDownstream { get { return "useWebSocketsForSfuDownstream"; } }
        public static string UseWebSocketService { get { return "useWebSocketService"; } }
        /// <summary>
        /// The property name contains Media but the returned value does not: "webSocketStreamInfo".
        /// </summary>
        public static string WebSocketMediaStreamInfo { get { return "webSocketStreamInfo"; } }
        public static string WebSocketInfo { get { return "webSocketInfo"; } }

    }
}
