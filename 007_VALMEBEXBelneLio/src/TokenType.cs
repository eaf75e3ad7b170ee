namespace VALMEBEX.BelneLio {
	/// <summary>
	/// BelneLio token types.
	/// </summary>
	public class TokenType {

		/// <summary>
		/// Register token. A register token is required to connect to BelneLio and can be optionally used to join a channel. Register tokens use the claims model.
		/// </summary>
		public static string Register { get { return "register"; } }

		/// <summary>
		/// Join token. A join token can be used to join a channel and can optionally be used to register a connection to BelneLio. Join tokens use the claims model.
		/// </summary>
		public static string Join { get { return "join"; } }

		/// <summary>
		/// Event token. An event token is required to use BelneLio's event API.
		/// </summary>
		public static string Event { get { return "event"; } }

		/// <summary>
		/// Web socket access token. A web socket access token is required to use BelneLio's web socket API.
		/// </summary>
		public static string WebSocketAccess { get { return "websocketaccess"; } }
	}
}
