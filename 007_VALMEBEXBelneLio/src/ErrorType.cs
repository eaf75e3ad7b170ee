/*
 * Defines a fixed set of string codes that name error conditions, exposed as static read-only
 * properties of an internal class. The codes are grouped by area: token, session, message, access,
 * upgrade, server, SDP, SFU and client. Each getter returns a literal, so callers always get the
 * same text and cannot reassign it. Every value is its property name with the first letter
 * lowered; for example, TokenExpired gives "tokenExpired". A new code should keep that pattern so
 * it matches the rest.
 */
namespace VALMEBEX.BelneLio
{
	// This class is internal.
    class ErrorType
    {
        /// <summary>
        /// Token codes cover a token that is absent, does not match a given field, fails
        /// authentication or parsing, lacks a channel claim, or has expired.
        /// </summary>
        public static string TokenMissing { get { return "tokenMissing"; } }
        public static string TokenApplicationMismatch { get { return "tokenApplicationMismatch"; } }
        public static string TokenUserMismatch { get { return "tokenUserMismatch"; } }
        public static string TokenDeviceMismatch { get { return "tokenDeviceMismatch"; } }
        public static string TokenClientMismatch { get { return "tokenClientMismatch"; } }
        public static string TokenClientRoleMismatch { get { return "tokenClientRoleMismatch"; } }
        public static string TokenRegionMismatch { get { return "tokenRegionMismatch"; } }
        public static string TokenAuthFailure { get { return "tokenAuthFailure"; } }
        public static string TokenParseFailure { get { return "tokenParseFailure"; } }
        public static string TokenMissingChannelClaim { get { return "tokenMissingChannelClaim"; } }
		public static string TokenExpired { get { return "tokenExpired"; } }

		/// <summary>
		/// This is the only session code, raised when a session's maximum duration has been
		/// exceeded.
		/// </summary>
		public static string SessionLimitMaxDurationExceeded { get { return "sessionLimitMaxDurationExceeded"; } }

		/// <summary>
		/// Message codes cover unparsable messages and a register or unregister message arriving
		/// when it is not expected, or the lack of one when it is expected.
		/// </summary>
		public static string MessageParseFailure { get { return "messageParseFailure"; } }
        public static string MessageRegisterExpected { get { return "messageRegisterExpected"; } }
        public static string MessageRegisterUnexpected { get { return "messageRegisterUnexpected"; } }
        public static string MessageUnregisterUnexpected { get { return "messageUnregisterUnexpected"; } }

        /// <summary>
        /// Access codes separate a blocked message, a denied channel claim and a forbidden channel
        /// update.
        /// </summary>
        public static string AccessMessageBlocked { get { return "accessMessageBlocked"; } }
        public static string AccessChannelClaimDenied { get { return "accessChannelClaimDenied"; } }
        public static string AccessChannelUpdateForbidden { get { return "accessChannelUpdateForbidden"; } }

        /// <summary>
        /// Upgrade codes say which side, client or server, must be upgraded.
        /// </summary>
        public static string ClientUpgradeRequired { get { return "clientUpgradeRequired"; } }
        public static string ServerUpgradeRequired { get { return "serverUpgradeRequired"; } }

		/// <summary>
		/// Server codes cover licensing, the lack of media or WebSocket media servers, a forbidden
		/// WebSocket service, and catch-all or registration failures.
		/// </summary>
		public static string ServerLicenseInvalid { get { return "serverLicenseInvalid"; } }
		public static string ServerLicenseMissing { get { return "serverLicenseMissing"; } }
		public static string ServerNoMediaServersAvailable { get { return "serverNoMediaServersAvailable"; } }
		public static string ServerNoWebSocketMediaServersAvailable { get { return "serverNoWebSocketMediaServersAvailable"; } }
		public static string WebSocketServiceForbidden { get { return "webSocketServiceForbidden"; } }
		public static string ServerUnknownError { get { return "serverUnknownError"; } }
        public static string ServerNotRegisteredError { get { return "serverNotRegisteredError"; } }

        /// <summary>
        /// These server codes concern negotiated media: no audio or video codecs, too many
        /// upstreams, or an invalid upstream media configuration.
        /// </summary>
        public static string ServerNoAudioCodecs { get { return "serverNoAudioCodecs"; } }
        public static string ServerNoVideoCodecs { get { return "serverNoVideoCodecs"; } }
        public static string ServerUpstreamCountExceeded { get { return "serverUpstreamCountExceeded"; } }
        public static string ServerInvalidUpstreamMediaConfiguration { get { return "serverInvalidUpstreamMediaConfiguration"; } }

        /// <summary>
        /// SDP codes name which part of a session description failed to match: codec, stream or
        /// simulcast.
        /// </summary>
        public static string SdpCodecMismatch { get { return "sdpCodecMismatch"; } }
        public static string SdpStreamMismatch { get { return "sdpStreamMismatch"; } }
        public static string SdpSimulcastMismatch { get { return "sdpSimulcastMismatch"; } }

        /// <summary>
        /// This is the only SFU code.
        /// </summary>
        public static string SfuInvalidUpstream { get { return "sfuInvalidUpstream"; } }

        /// <summary>
        /// This is the only client code, for an invalid id.
        /// </summary>
        public static string ClientInvalidId { get { return "clientInvalidId"; } }
    }
}
