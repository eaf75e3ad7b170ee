using System;

namespace VALMEBEX.BelneLio {
	/// <summary>
	/// Represents a STUN or TURN server.
	/// </summary>
	public class IceServer {
		private string[] _IPAddresses;
		private string _IPAddress;

		/// <summary>
		/// The list and the single address fill each other lazily on first read. Once both fields
		/// are set, assigning one no longer changes what the other returns.
		/// </summary>
		internal string[] IPAddresses {
			get {
				if (_IPAddresses == null && _IPAddress != null) {
					_IPAddresses = new string[] { _IPAddress };
				}
				return _IPAddresses;
			}
			set { _IPAddresses = value; }
		}

		internal string IPAddress {
			get {
				if (_IPAddress == null && _IPAddresses != null && _IPAddresses.Length > 0) {
					_IPAddress = _IPAddresses[0];
				}
				return _IPAddress;
			}
			set { _IPAddress = value; }
		}

		/// <summary>
		///  The server URL.
		/// </summary>
		/// <remarks>
		/// The URL format is `[stun|stuns|turn|turns]:[<ip|hostname>][:<port>]`.
		/// </remarks>
		public string Url { get; private set; }

		/// <summary>
		///  The username.
		/// </summary>
		public string Username { get; private set; }

		/// <summary>
		///  The password.
		/// </summary>
		public string Password { get; private set; }

		/// <summary>
		/// Used by FromJson, so deserialized servers skip the scheme checks and prefixing that the
		/// public constructors apply.
		/// </summary>
		private IceServer() {
		}

		/// <summary>
		/// Initializes a new instance of the IceServer class given a server URL.
		/// </summary>
		/// <param name="url">A STUN server URL.</param>
		public IceServer(string url) {
			if (string.IsNullOrEmpty(url)) {
				throw new Exception("URL cannot be null or empty.");
			}
			if (url.StartsWith("turn:") || url.StartsWith("turns:")) {
				throw new Exception("TURN servers require a username and password.");
			}
			// A URL with no scheme is taken as STUN, so "example.com:3478" becomes
			// "stun:example.com:3478".
			if (!url.StartsWith("stun:") && !url.StartsWith("stuns:")) {
				url = string.Format("stun:{0}", url);
			}
			Url = url;
		}

		/// <summary>
		/// Initializes a new instance of the IceServer class given a server URL, a username, and a password.
		/// </summary>
		/// <param name="url">A TURN server URL.</param>
		/// <param name="username">A username.</param>
		/// <param name="password">A password.</param>
		public IceServer(string url, string username, string password) {
			if (string.IsNullOrEmpty(url)) {
				throw new Exception("URL cannot be null or empty.");
			}
			// Only null is rejected; an empty username or password passes.
			if (username == null) {
				throw new Exception("Username cannot be null.");
			}
			if (password == null) {
				throw new Exception("Password cannot be null.");
			}
			if (url.StartsWith("stun:") || url.StartsWith("stuns:")) {
				throw new Exception("STUN servers do not have a username or password.");
			}
			// A URL with no scheme is taken as TURN here.
			if (!url.StartsWith("turn:") && !url.StartsWith("turns:")) {
				url = string.Format("turn:{0}", url);
			}
			Url = url;
			Username = username;
			Password = password;
		}

		/// <summary>
		/// Gets a value indicating whether this IceServer is a STUN server.
		/// </summary>
		public bool IsStun {
			get {
				return Url.StartsWith("stun:") || Url.StartsWith("stuns:");
			}
		}

		/// <summary>
		/// Gets a value indicating whether this IceServer is a TURN server.
		/// </summary>
		public bool IsTurn {
			get {
				return Url.StartsWith("turn:") || Url.StartsWith("turns:");
			}
		}

		/// <summary>
		/// Gets a value indicating whether this IceServer is secure or not.
		/// </summary>
		public bool IsSecure {
			get {
				return Url.StartsWith("stuns:") || Url.StartsWith("turns:");
			}
		}

		/// <summary>
		/// Gets a value indicating whether this IceServer uses UDP.
		/// </summary>
		public bool IsUdp {
			get {
				// Only an exact trailing "?transport=tcp" turns UDP off, so a TURN URL without a
				// transport query counts as both UDP and TCP.
				return !Url.EndsWith("?transport=tcp");
			}
		}

		/// <summary>
		/// Gets a value indicating whether this IceServer uses TCP.
		/// </summary>
		public bool IsTcp {
			get {
				// A STUN URL never counts as TCP.
				return !Url.EndsWith("?transport=udp") && !IsStun;
			}
		}

		/// <summary>
		/// Gets the host.
		/// </summary>
		public string Host {
			get {
				string host = null;
				int port = -1;
				// Host and Port parse Url again on every read, and both throw if the port part is
				// not an integer.
				ParseAddress(Url, out host, out port);
				return host;
			}
		}

		/// <summary>
		/// Gets the port.
		/// </summary>
		public int Port {
			get {
				string host = null;
				int port = -1;
				ParseAddress(Url, out host, out port);
				// Without a port in the URL, the default follows the scheme: 3478 for stun and
				// turn, 5349 for turns and stuns. The last branch also covers a URL with no known
				// scheme.
				if (port == -1) {
					if (!IsSecure && IsTurn) {
						return DefaultTurnPort;
					}
					else if (!IsSecure && IsStun) {
						return DefaultStunPort;
					}
					else if (IsSecure && IsTurn) {
						return DefaultTurnsPort;
					}
					else {
						return DefaultStunsPort;
					}
				}
				return port;
			}
		}

		private static bool ParseAddress(string address, out string host, out int port) {
			host = null;
			port = -1;
			string[] parts;
			if (address == null) {
				return false;
			}

			// strip off query string
			address = address.Split('?')[0];

			// parse protocol
			if (address.StartsWith("stun:") || address.StartsWith("stuns:") || address.StartsWith("turn:") || address.StartsWith("turns:")) {
				// The first colon is the scheme separator, which leaves "host:3478".
				address = address.Substring(address.IndexOf(":") + 1);
			}

			// handle IPv6
			if (address.StartsWith("[")) {
				// For bracketed IPv6, "[::1]:3478" gives host "::1" and port 3478. Without ":port"
				// after the bracket, the port stays -1.
				address = address.Substring(1, address.Length - 1);
				parts = address.Split(']');
				host = parts[0];
				if (parts.Length > 1 && parts[1].StartsWith(":")) {
					port = ParsePort(parts[1].Substring(1));
				}
			}
			// handle IPv4
			else {

				// More than one colon without brackets is read as a bare IPv6 host with no port,
				// so "::1" is kept whole as the host.
				parts = address.Split(':');
				if (parts.Length == 1) {
					host = address;
				}
				else if (parts.Length == 2) {
					host = parts[0];
					port = ParsePort(parts[1]);
				}
				else if (parts.Length > 2) {
					// IPv6 without []
					host = address;
				}
			}

			return true;
		}

		private static int ParsePort(string portString) {
			int port = -1;
			// Any integer string is accepted as the port value.
			if (ParseAssistant.TryParseIntegerValue(portString, out port)) {
				return port;
			}
			else {	
				throw new Exception(string.Format("Could not parse port when trying to interpret uri in the IceServer constructor. Please verify that the port was given as an integer. Tried parsing value {0}.", portString));
			}
		}

		/// <summary>
		///  The default port (port 3478) for STUN.
		/// </summary>
		[Obsolete("Use DefaultStunPort, DefaultTurnPort, DefaultStunsPort, or DefaultTurnsPort instead.")]
		public static int DefaultPort {
			get { return DefaultStunPort; }
		}

		/// <summary>
		///  The default secure STUN port (port 5349).
		/// </summary>
		public static int DefaultStunsPort {
			get { return 5349; }
		}

		/// <summary>
		///  The default secure TURN port (port 5349).
		/// </summary>
		public static int DefaultTurnsPort {
			get { return 5349; }
		}

		/// <summary>
		///  The default STUN port (port 3478).
		/// </summary>
		public static int DefaultStunPort {
			get { return 3478; }
		}

		/// <summary>
		///  The default TURN port (port 3478).
		/// </summary>
		public static int DefaultTurnPort {
			get { return 3478; }
		}

		/// <summary>
		/// @copydoc JsonSerializable::ToJson
		/// </summary>
		public string ToJson() {
			return IceServer.ToJson(this);
		}

		/// <summary>
		/// Serializes an IceServer object to a JSON string.
		/// </summary>
		/// <param name="iceServer">An IceServer object.</param>
		/// <returns>A JSON string.</returns>
		public static string ToJson(IceServer iceServer) {
			return JsonSerializer.SerializeObject(iceServer, (i, jsonObject) => {
				// Null fields are left out of the JSON, and the IP address fields are never
				// written.
				if (iceServer.Url != null) {
					jsonObject["url"] = JsonSerializer.SerializeString(iceServer.Url);
				}
				if (iceServer.Username != null) {
					jsonObject["username"] = JsonSerializer.SerializeString(iceServer.Username);
				}
				if (iceServer.Password != null) {
					jsonObject["password"] = JsonSerializer.SerializeString(iceServer.Password);
				}
			});
		}

		/// <summary>
		/// Deserializes an IceServer object from a DataContract JSON string.
		/// </summary>
		/// <param name="iceServerJson">A JSON string.</param>
		/// <returns>An IceServer object.</returns>
		public static IceServer FromJson(string iceServerJson) {
			return JsonSerializer.DeserializeObject(iceServerJson, () => new IceServer(), (iceServer, name, valueJson) => {
				// Unknown names are ignored, and values are stored without validation.
				switch (name) {
					case "url":
						iceServer.Url = JsonSerializer.DeserializeString(valueJson);
						break;
					case "username":
						iceServer.Username = JsonSerializer.DeserializeString(valueJson);
						break;
					case "password":
						iceServer.Password = JsonSerializer.DeserializeString(valueJson);
						break;
				}
			});
		}

		/// <summary>
		/// Serializes an IceServer array to a JSON string.
		/// </summary>
		/// <param name="iceServers">A IceServer array.</param>
		/// <returns>A JSON string.</returns>
		public static string ToJsonArray(IceServer[] iceServers) {
			return JsonSerializer.SerializeObjectArray(iceServers, IceServer.ToJson);
		}

		/// <summary>
		/// Deserializes an IceServer array from a DataContract JSON string.
		/// </summary>
		/// <param name="iceServersJson">A JSON string.</param>
		/// <returns>A IceServer array.</returns>
		public static IceServer[] FromJsonArray(string iceServersJson) {
			var iceServers = JsonSerializer.DeserializeObjectArray(iceServersJson, IceServer.FromJson);
			// A null deserialization result is passed through as null rather than as an empty
			// array.
			return iceServers == null ? null : iceServers.ToArray();
		}
	}
}
