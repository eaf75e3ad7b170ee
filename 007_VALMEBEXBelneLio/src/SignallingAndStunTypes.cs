/*
 * Defines the signalling transport layer and its argument types, plus one STUN attribute.
 * MessageTransfer.Send and SendAsync wrap a subclass's SendMessages or SendMessagesAsync with
 * request and response hooks. Subclasses turn message requests into HTTP-shaped requests and turn
 * the replies back into messages. The original request args ride inside the HTTP args as a dynamic
 * value, so the reply can be matched to them. MetaChannels and Reserved build and classify channel
 * strings, and the args classes carry channel, tag and payload data. AlternateServerAttribute
 * reads and writes an address-and-port value at fixed offsets in a DataBuffer.
 */
namespace VALMEBEX.BelneLio.Signalling {
	using System;
	using System.Collections.Generic;
	using System.Collections.Specialized;
	using System.IO;
	using System.Linq;
	using System.Net;
	using System.Net.Sockets;
	using System.Security.Cryptography;
	using System.Threading;

	/// <summary>
	/// Base for message transports. Send and SendAsync hold the shared hook and error handling;
	/// subclasses supply only the raw send and Shutdown.
	/// </summary>
	internal abstract class MessageTransfer {

		/// <summary>
		/// Key under which the MessageRequestArgs is kept in the HTTP args' dynamic values, so
		/// HttpResponseArgsToMessageResponseArgs can recover it from the reply.
		/// </summary>
		private string RequestArgsKey = "fm.belnelio.signalling.messageTransfer.requestArgs";

		/// <summary>
		/// Synchronous send. A failure inside SendMessages, or inside the response hook, never
		/// escapes; it comes back as a MessageResponseArgs whose Exception is set.
		/// </summary>
		public MessageResponseArgs Send(MessageRequestArgs requestArgs) {
			// This call is outside the try, so an exception thrown by the OnRequestCreated handler
			// reaches the caller rather than being wrapped.
			RaiseRequestCreated(requestArgs);
			MessageResponseArgs responseArgs;
			try {
	  			responseArgs = SendMessages(requestArgs);
	  			// This runs inside the try, so if the OnResponseReceived handler throws, the real
	  			// response is replaced by an error response built at the catch.
	  			RaiseResponseReceived(responseArgs);
			} catch (Exception ex) {
				responseArgs = new MessageResponseArgs(requestArgs) { Exception = ex };
			}
			return responseArgs;
		}

		/// <summary>
		/// Asynchronous send. The caller's callback runs after the response hook, with whatever
		/// response the subclass produced.
		/// </summary>
		public void SendAsync(MessageRequestArgs requestArgs, Action1<MessageResponseArgs> callback) {
			RaiseRequestCreated(requestArgs);
			try {
				SendMessagesAsync(requestArgs, (responseArgs) => {
					RaiseResponseReceived(responseArgs);
					callback(responseArgs);
				});
			} catch (Exception ex) {
				// Only catches exceptions thrown synchronously by SendMessagesAsync before it
				// returns. In that case the callback is still called, with a response that carries
				// the exception and no messages.
				callback(new MessageResponseArgs(requestArgs) { Exception = ex });
			}
		}

		public abstract MessageResponseArgs SendMessages(MessageRequestArgs requestArgs);

		public abstract void SendMessagesAsync(MessageRequestArgs requestArgs, Action1<MessageResponseArgs> callback);

		public abstract void Shutdown();

		/// <summary>
		/// Calls the request's OnRequestCreated handler, if one is set, with the outgoing messages
		/// and the sender.
		/// </summary>
		private static void RaiseRequestCreated(MessageRequestArgs requestArgs) {
			if (requestArgs.OnRequestCreated != null) {
				requestArgs.OnRequestCreated(new MessageRequestCreatedArgs() {
					Requests = requestArgs.Messages,
					Sender = requestArgs.Sender
				});
			}
		}

		private static void RaiseResponseReceived(MessageResponseArgs responseArgs) {
			// Responses that carry an Exception skip the handler, so OnResponseReceived sees only
			// exchanges that did not fail.
			if (responseArgs.Exception == null && responseArgs.RequestArgs.OnResponseReceived != null) {
				responseArgs.RequestArgs.OnResponseReceived(new MessageResponseReceivedArgs() {
					Responses = responseArgs.Messages,
					Sender = responseArgs.RequestArgs.Sender
				});
			}
		}

		/// <summary>
		/// Builds a POST request that carries the messages. Timeout, retries, URL, dynamic
		/// properties and the HTTP-level hooks are copied from the message request.
		/// </summary>
		public HttpRequestArgs MessageRequestArgsToHttpRequestArgs(MessageRequestArgs requestArgs) {
			var httpRequestArgs = new HttpRequestArgs() {
				Method = HttpMethod.Post,
				OnRequestCreated = requestArgs.OnHttpRequestCreated,
				OnResponseReceived = requestArgs.OnHttpResponseReceived,
				Sender = requestArgs.Sender,
				Timeout = requestArgs.Timeout,
				MaxRetries = requestArgs.MaxRetries,
				Url = requestArgs.Url,
				DynamicProperties = requestArgs.DynamicProperties
			};
			// Must come after DynamicProperties is assigned above. Otherwise that assignment could
			// replace the dictionary holding this entry.
			httpRequestArgs.SetDynamicValue(RequestArgsKey, requestArgs);
			// Caller headers are copied first, so the Content-Type set below overrides any
			// Content-Type the caller supplied.
			foreach (var key in requestArgs.Headers.AllKeys) {
				httpRequestArgs.Headers[key] = requestArgs.Headers[key];
			}
			// The JSON text is always filled in, even for binary requests. Content-Type starts as
			// application/json.
			httpRequestArgs.TextContent = Message.ToJsonArray(requestArgs.Messages);
			httpRequestArgs.Headers["Content-Type"] = "application/json";
			// For a binary request, BinaryContent is added and Content-Type becomes
			// application/octet-stream. TextContent stays set as well.
			if (requestArgs.IsBinary) {
				httpRequestArgs.BinaryContent = Message.ToBinaryMultiple(requestArgs.Messages);
				httpRequestArgs.Headers["Content-Type"] = "application/octet-stream";
			}
			return httpRequestArgs;
		}

		/// <summary>
		/// Turns an HTTP reply back into message form. The status, content, exception, retries and
		/// headers are copied unchanged.
		/// </summary>
		public MessageResponseArgs HttpResponseArgsToMessageResponseArgs(HttpResponseArgs httpResponseArgs) {
			// The cast recovers the request stored under RequestArgsKey. This works only for HTTP
			// args built by MessageRequestArgsToHttpRequestArgs.
			var messageResponseArgs = new MessageResponseArgs((MessageRequestArgs)httpResponseArgs.RequestArgs.GetDynamicValue(RequestArgsKey)) {
				StatusCode = httpResponseArgs.StatusCode,
				TextContent = httpResponseArgs.TextContent,
				BinaryContent = httpResponseArgs.BinaryContent,
				Exception = httpResponseArgs.Exception,
				Retries = httpResponseArgs.Retries,
				Headers = httpResponseArgs.Headers
			};
			// Non-empty text wins over binary content. If there is neither, Messages is left
			// unset, for example after a failed request.
			if (!string.IsNullOrEmpty(httpResponseArgs.TextContent)) {
				messageResponseArgs.Messages = Message.FromJsonArray(httpResponseArgs.TextContent);
			} else if (httpResponseArgs.BinaryContent != null) {
				messageResponseArgs.Messages = Message.FromBinaryMultiple(httpResponseArgs.BinaryContent);
			}
			return messageResponseArgs;
		}

	}
}
namespace VALMEBEX.BelneLio.Signalling {
	using System;
	using System.Collections.Generic;
	using System.Collections.Specialized;
	using System.IO;
	using System.Linq;
	using System.Net;
	using System.Net.Sockets;
	using System.Security.Cryptography;
	using System.Threading;

	/// <summary>
	/// Creates transports through replaceable static delegates. Setting CreateHttpMessageTransfer
	/// or CreateWebSocketMessageTransfer changes what every later Get call returns.
	/// </summary>
	internal class MessageTransferFactory {

		public static Function0<MessageTransfer> CreateHttpMessageTransfer { get; set; }

		/// <summary>
		/// If no factory delegate is set, the default is installed permanently. The delegate is
		/// read once into a local, and the call is made through that copy.
		/// </summary>
		public static MessageTransfer GetHttpMessageTransfer() {
			if (CreateHttpMessageTransfer == null) {
				CreateHttpMessageTransfer = DefaultCreateHttpMessageTransfer;
			}
			var createHttpMessageTransfer = CreateHttpMessageTransfer;
			var values = createHttpMessageTransfer();
			// A custom factory that returns null falls back to a new HttpMessageTransfer, so
			// callers never receive null from here.
			if (values == null) {
	 			values = DefaultCreateHttpMessageTransfer();
			}
			return values;
		}

		internal static MessageTransfer DefaultCreateHttpMessageTransfer() {
			return new HttpMessageTransfer();
		}

		public static Function1<string, WebSocketMessageTransfer> CreateWebSocketMessageTransfer { get; set; }

		/// <summary>
		/// Same pattern as GetHttpMessageTransfer, with the request URL passed to the factory. A
		/// null result falls back to a WebSocketMessageTransfer for that URL.
		/// </summary>
		public static WebSocketMessageTransfer GetWebSocketMessageTransfer(string requestUrl) {
			if (CreateWebSocketMessageTransfer == null) {
				CreateWebSocketMessageTransfer = DefaultCreateWebSocketMessageTransfer;
			}
			var createWebSocketMessageTransfer = CreateWebSocketMessageTransfer;
			var values = createWebSocketMessageTransfer(requestUrl);
			if (values == null) {
	 			values = DefaultCreateWebSocketMessageTransfer(requestUrl);
			}
			return values;
		}

		internal static WebSocketMessageTransfer DefaultCreateWebSocketMessageTransfer(string requestUrl) {
			return new WebSocketMessageTransfer(requestUrl);
		}

	}
}
namespace VALMEBEX.BelneLio.Signalling {
	using System;
	using System.Collections.Generic;
	using System.Collections.Specialized;
	using System.IO;
	using System.Linq;
	using System.Net;
	using System.Net.Sockets;
	using System.Security.Cryptography;
	using System.Threading;

	/// <summary>
	/// Common base for callback args. It holds the client the event belongs to and an optional
	/// timestamp, on top of the extension data from Extensible.
	/// </summary>
	internal abstract class OutputArgs : Extensible {

		private DateTime? _Timestamp = null;

		public DateTime? Timestamp {
			get { return _Timestamp; }
			// Stores the given time, or clears it when null is assigned.
			set {
				if (value != null) {
					_Timestamp = value.Value;
				} else {
					_Timestamp = null;
				}
			}
		}

		public Client Client { get; set; }

	}
}
namespace VALMEBEX.BelneLio.Signalling {
	using System;
	using System.Collections.Generic;
	using System.Collections.Specialized;
	using System.IO;
	using System.Linq;
	using System.Net;
	using System.Net.Sockets;
	using System.Security.Cryptography;
	using System.Threading;

	/// <summary>
	/// Fixed channel names for protocol control messages, and helpers that classify channels or
	/// move them into and out of the service namespace.
	/// </summary>
	internal static class MetaChannels {

		public static string MetaPrefix {
			get {
				return "/meta/";
			}
		}

		public static string ServicePrefix {
			get {
				return "/service/";
			}
		}

		public static string Handshake {
			get {
				return "/meta/handshake";
			}
		}

		public static string Connect {
			get {
				return "/meta/connect";
			}
		}

		public static string Disconnect {
			get {
				return "/meta/disconnect";
			}
		}

		public static string Bind {
			get {
				return "/meta/bind";
			}
		}

		public static string Unbind {
			get {
				return "/meta/unbind";
			}
		}

		public static string Subscribe {
			get {
				return "/meta/subscribe";
			}
		}

		public static string Unsubscribe {
			get {
				return "/meta/unsubscribe";
			}
		}

		/// <summary>
		/// A channel is reserved when it starts with either "/meta/" or "/service/".
		/// </summary>
		public static bool IsReservedChannel(string channel) {
			return IsMetaChannel(channel) || IsServiceChannel(channel);
		}

		public static bool IsMetaChannel(string channel) {
			// Uses an ordinal, case-sensitive prefix test, so "/META/x" is not a meta channel.
			// Null gives false.
			return channel != null && channel.StartsWith(MetaPrefix, StringComparison.Ordinal);
		}

		public static bool IsServiceChannel(string channel) {
			return channel != null && channel.StartsWith(ServicePrefix, StringComparison.Ordinal);
		}

		/// <summary>
		/// Drops the first character and puts the service prefix in front: "/chat" becomes
		/// "/service/chat". Null or empty input gives just "/service/".
		/// </summary>
		public static string ConvertChannelToServiced(string channel) {
			if (channel == null || channel.Length < 1) {
				return ServicePrefix;
			}
			return ServicePrefix + channel.Substring(1);
		}

		/// <summary>
		/// Keeps the prefix's trailing slash by cutting at Length - 1. So "/service/chat" becomes
		/// "/chat", which undoes ConvertChannelToServiced. Channels without the prefix, null
		/// included, come back unchanged.
		/// </summary>
		public static string ConvertChannelFromServiced(string channel) {
			if (!IsServiceChannel(channel)) {
				return channel;
			}
			return channel.Substring(ServicePrefix.Length - 1);
		}

		/// <summary>
		/// Exact meta channel names are checked first, then the service prefix. After that, any
		/// channel outside "/meta/" counts as a publish.
		/// </summary>
		internal static MessageType GetMessageType(string bayeuxChannel) {
			// The names do not line up one-to-one: the handshake channel maps to
			// MessageType.Connect, and the connect channel maps to MessageType.Stream.
			if (bayeuxChannel == Handshake) {
				return MessageType.Connect;
			}
			if (bayeuxChannel == Connect) {
				return MessageType.Stream;
			}
			if (bayeuxChannel == Disconnect) {
				return MessageType.Disconnect;
			}
			if (bayeuxChannel == Bind) {
				return MessageType.Bind;
			}
			if (bayeuxChannel == Unbind) {
				return MessageType.Unbind;
			}
			if (bayeuxChannel == Subscribe) {
				return MessageType.Subscribe;
			}
			if (bayeuxChannel == Unsubscribe) {
				return MessageType.Unsubscribe;
			}
			if (IsServiceChannel(bayeuxChannel)) {
				return MessageType.Service;
			}
			// For example, "/chat" gives Publish, while "/meta/other" falls through to Unknown. A
			// null channel matches neither prefix test, so it gives Publish.
			if (!IsMetaChannel(bayeuxChannel)) {
				return MessageType.Publish;
			}
			return MessageType.Unknown;
		}

	}
}
namespace VALMEBEX.BelneLio.Signalling {
	using System;
	using System.Collections.Generic;
	using System.Collections.Specialized;
	using System.IO;
	using System.Linq;
	using System.Net;
	using System.Net.Sockets;
	using System.Security.Cryptography;
	using System.Threading;

	/// <summary>
	/// Identifies a remote client by client id and stream id, with hand-written JSON conversion
	/// through JsonSerializer callbacks.
	/// </summary>
	[Serializable]
	internal class RemoteClient : Serializable {

		/// <summary>
		/// The fields are internal rather than having property setters, so the deserialize callback
		/// below can fill them in.
		/// </summary>
		internal string _ClientId = null;

		internal string _StreamId = null;

		public RemoteClient() : this(null, null) {}

		public RemoteClient(string clientId, string streamId) {
			this._ClientId = clientId;
			this._StreamId = streamId;
		}

		public string ClientId {
			get { return _ClientId; }
		}

		public string StreamId {
			get { return _StreamId; }
		}

		public string ToJson() {
			return ToJson(this);
		}

		public static string ToJson(RemoteClient remoteClient) {
			return SerializeRemoteClient(remoteClient);
		}

		public static RemoteClient FromJson(string remoteClientJson) {
			return DeserializeRemoteClient(remoteClientJson);
		}

		public static string ToJsonArray(RemoteClient[] remoteClients) {
			return SerializeRemoteClientArray(remoteClients);
		}

		public static RemoteClient[] FromJsonArray(string remoteClientsJson) {
			return DeserializeRemoteClientArray(remoteClientsJson);
		}

		private static string SerializeRemoteClient(RemoteClient remoteClient) {
			return JsonSerializer.SerializeObjectFast<RemoteClient>(remoteClient, SerializeRemoteClientCallback);
		}

		/// <summary>
		/// A null id is left out of the JSON object entirely, not written as a JSON null.
		/// </summary>
		private static void SerializeRemoteClientCallback(RemoteClient remoteClient, Dictionary<string, string> jsonObject) {
			if (remoteClient.ClientId != null) {
				jsonObject["clientId"] = JsonSerializer.SerializeString(remoteClient.ClientId);
			}
			if (remoteClient.StreamId != null) {
				jsonObject["streamId"] = JsonSerializer.SerializeString(remoteClient.StreamId);
			}
		}
		private static RemoteClient DeserializeRemoteClient(string remoteClientJson) {
			return JsonSerializer.DeserializeObjectFast<RemoteClient>(remoteClientJson, CreateRemoteClient, DeserializeRemoteClientCallback);
		}

		/// <summary>
		/// Only "clientId" and "streamId" are read. Any other property names in the JSON are
		/// ignored.
		/// </summary>
		private static void DeserializeRemoteClientCallback(RemoteClient remoteClient, string name, string valueJson) {
			switch (name) {
				case "clientId": remoteClient._ClientId = JsonSerializer.DeserializeString(valueJson); break;
				case "streamId": remoteClient._StreamId = JsonSerializer.DeserializeString(valueJson); break;
			}
		}

	 	private static RemoteClient CreateRemoteClient() {
			return new RemoteClient();
		}

		private static string SerializeRemoteClientArray(RemoteClient[] remoteClients) {
			return JsonSerializer.SerializeObjectArray<RemoteClient>(remoteClients, ToJson);
		}

		/// <summary>
		/// A null list from the array deserializer is passed through as null, not turned into an
		/// empty array.
		/// </summary>
		private static RemoteClient[] DeserializeRemoteClientArray(string remoteClientsJson) {
			var remoteClientList = JsonSerializer.DeserializeObjectArray<RemoteClient>(remoteClientsJson, FromJson);
			if (remoteClientList == null) {
				return null;
			}
			return remoteClientList.ToArray();
		}

	}
}
namespace VALMEBEX.BelneLio.Signalling {
	using System;
	using System.Collections.Generic;
	using System.Collections.Specialized;
	using System.IO;
	using System.Linq;
	using System.Net;
	using System.Net.Sockets;
	using System.Security.Cryptography;
	using System.Threading;

	/// <summary>
	/// Builds the reserved per-client channel names under "/fm/client".
	/// </summary>
	internal class Reserved {
	 	private static readonly string _ClientChannelPrefix = "/fm/client";

		/// <summary>
		/// For example, client id "abc" gives "/fm/client/abc". A null id formats as empty, giving
		/// "/fm/client/".
		/// </summary>
		public static string GetClientChannel(string clientId) {
			return string.Format("{0}/{1}", ClientChannelPrefix, clientId);
		}

		public static string ClientChannelPrefix {
			get { return _ClientChannelPrefix; }
		}

	}
}
namespace VALMEBEX.BelneLio.Signalling {
	using System;
	using System.Collections.Generic;
	using System.Collections.Specialized;
	using System.IO;
	using System.Linq;
	using System.Net;
	using System.Net.Sockets;
	using System.Security.Cryptography;
	using System.Threading;

	internal abstract class ServerArgs : OutputArgs {

	}
}
namespace VALMEBEX.BelneLio.Signalling {
	using System;
	using System.Collections.Generic;
	using System.Collections.Specialized;
	using System.IO;
	using System.Linq;
	using System.Net;
	using System.Net.Sockets;
	using System.Security.Cryptography;
	using System.Threading;

	/// <summary>
	/// Result of a server-side subscribe. Channel and Channels are read from _Channels through
	/// shared helpers in the base hierarchy, and OnReceive holds the handler for data arriving on
	/// those channels.
	/// </summary>
	internal class ServerSubscribeArgs : SuccessArgs {

		internal string[] _Channels = null;

		public string Channel {
			get { return SharedGetChannel(_Channels); }
		}

		public string[] Channels {
			get { return SharedGetChannels(_Channels); }
		}

		public string Tag {
			// The tag comes from the extension data. When it is missing, or deserializes to null,
			// the result is an empty string.
			get { return JsonSerializer.DeserializeString(GetExtensionValueJson(TagExtensionName)) ?? string.Empty; }
		}

		public Action1<SubscribeReceiveArgs> OnReceive { get; set; }

	}
}
namespace VALMEBEX.BelneLio.Signalling {
	using System;
	using System.Collections.Generic;
	using System.Collections.Specialized;
	using System.IO;
	using System.Linq;
	using System.Net;
	using System.Net.Sockets;
	using System.Security.Cryptography;
	using System.Threading;

	internal class ServerUnsubscribeArgs : SuccessArgs {

		internal string[] _Channels = null;

		public string Channel {
			get { return SharedGetChannel(_Channels); }
		}

		public string[] Channels {
			get { return SharedGetChannels(_Channels); }
		}

		public string Tag {
			get { return JsonSerializer.DeserializeString(GetExtensionValueJson(TagExtensionName)) ?? string.Empty; }
		}

	}
}
namespace VALMEBEX.BelneLio.Signalling {
	using System;
	using System.Collections.Generic;
	using System.Collections.Specialized;
	using System.IO;
	using System.Linq;
	using System.Net;
	using System.Net.Sockets;
	using System.Security.Cryptography;
	using System.Threading;

	/// <summary>
	/// Input for a service call: one validated channel, a payload held as either JSON or bytes, a
	/// tag, and success and failure callbacks.
	/// </summary>
	internal class ServiceArgs : InputArgs {

		internal string _Channel = null;

		internal string _DataJson = null;

		internal byte[] _DataBytes = null;

		public Action1<ServiceFailureArgs> OnFailure { get; set; }

		public Action1<ServiceSuccessArgs> OnSuccess { get; set; }

		public ServiceArgs() {}

		public ServiceArgs(string channel, string dataJson) : this(channel, dataJson, null) {}

		public ServiceArgs(string channel, byte[] dataBytes) : this(channel, dataBytes, null) {}

		public ServiceArgs(string channel, string dataJson, string tag) {
			Channel = channel;
			DataJson = dataJson;
			Tag = tag;
		}

		public ServiceArgs(string channel, byte[] dataBytes, string tag) {
			Channel = channel;
			DataBytes = dataBytes;
			Tag = tag;
		}

		public string Channel {
			get { return _Channel; }
			set {
				string message = null;
				// The channel is checked by ValidateChannel, and an invalid one throws with that
				// method's message appended. The checks in the constructors run through this
				// setter too.
				if (!ValidateChannel(value, out message)) {
					throw new Exception(string.Format("Invalid channel. {0}", message));
				}
				_Channel = value;
			}
		}

		/// <summary>
		/// Returns the JSON form of the payload. Byte data is converted on first read and cached in
		/// _DataJson.
		/// </summary>
		public string DataJson {
			get {
				var dataJson = _DataJson;
				var dataBytes = _DataBytes;
				if (dataJson != null) {
					return dataJson;
				}
				if (dataBytes != null) {
					// The bytes become a JSON string of their Base64 text. For example, bytes 1,
					// 2, 3 become "\"AQID\"".
					dataJson = JsonSerializer.SerializeString(Base64.Encode(dataBytes));
					_DataJson = dataJson;
					return dataJson;
				}
				return null;
			}
			set {
				// A non-null value must be valid JSON. Setting JSON drops any byte payload, so
				// only one form is ever the source.
				if (value != null && !JsonSerializer.IsValidJson(value)) {
					throw new Exception("The value is not valid JSON.");
				}
				this._DataJson = value;
				this._DataBytes = null;
			}
		}

		public byte[] DataBytes {
			get {
				var dataBytes = _DataBytes;
				var dataJson = _DataJson;
				if (dataBytes != null) {
					return dataBytes;
				}
				if (dataJson != null) {
					// Converting JSON back to bytes works only when the JSON holds a Base64
					// string. If decoding fails, _DataBytes stays null, and each later read tries
					// again.
					if (!Base64.TryDecode(JsonSerializer.DeserializeString(dataJson), out dataBytes)) {
						dataBytes = null;
					}
					_DataBytes = dataBytes;
					return dataBytes;
				}
				return null;
			}
			// Setting bytes clears the JSON form, so the next DataJson read rebuilds it from these
			// bytes.
			set {
				this._DataJson = null;
				this._DataBytes = value;
			}
		}

		/// <summary>
		/// True whenever DataBytes can produce bytes. This also covers JSON data that is a string
		/// which happens to decode as Base64.
		/// </summary>
		public bool IsBinary {
			get { return DataBytes != null; }
		}

		/// <summary>
		/// The tag is not a field; it is stored as serialized JSON in the extension data under
		/// TagExtensionName.
		/// </summary>
		public string Tag {
			get { return JsonSerializer.DeserializeString(GetExtensionValueJson(TagExtensionName)); }
			set { SetExtensionValueJson(TagExtensionName, JsonSerializer.SerializeString(value), false); }
		}

	}
}
namespace VALMEBEX.BelneLio.Signalling {
	using System;
	using System.Collections.Generic;
	using System.Collections.Specialized;
	using System.IO;
	using System.Linq;
	using System.Net;
	using System.Net.Sockets;
	using System.Security.Cryptography;
	using System.Threading;

	/// <summary>
	/// Failure result of a service call. It has read-only channel and payload with the same lazy
	/// JSON and byte conversion as ServiceArgs, plus the failure Source.
	/// </summary>
	internal class ServiceFailureArgs : FailureArgs {

		private string _Channel = null;

		private string _DataJson = null;

		private byte[] _DataBytes = null;

		public ServiceFailureArgs(string channel, string dataJson, byte[] dataBytes) {
			this._Channel = channel;
			this._DataJson = dataJson;
			this._DataBytes = dataBytes;
		}

		public string Channel {
			get { return _Channel; }
		}

		/// <summary>
		/// Byte data is turned into a Base64 JSON string on first read, and the result is cached.
		/// </summary>
		public string DataJson {
			get {
				var dataJson = _DataJson;
				var dataBytes = _DataBytes;
				if (dataJson != null) {
					return dataJson;
				}
				if (dataBytes != null) {
					dataJson = JsonSerializer.SerializeString(Base64.Encode(dataBytes));
					_DataJson = dataJson;
					return dataJson;
				}
				return null;
			}
		}

		public byte[] DataBytes {
			get {
				var dataBytes = _DataBytes;
				var dataJson = _DataJson;
				if (dataBytes != null) {
					return dataBytes;
				}
				if (dataJson != null) {
					if (!Base64.TryDecode(JsonSerializer.DeserializeString(dataJson), out dataBytes)) {
						dataBytes = null;
					}
					_DataBytes = dataBytes;
					return dataBytes;
				}
				return null;
			}
		}

		public bool IsBinary {
			get { return DataBytes != null; }
		}

		public string Tag {
			get { return JsonSerializer.DeserializeString(GetExtensionValueJson(TagExtensionName)); }
		}

		public FailureSource Source { get; set; }

	}
}
namespace VALMEBEX.BelneLio.Signalling {
	using System;
	using System.Collections.Generic;
	using System.Collections.Specialized;
	using System.IO;
	using System.Linq;
	using System.Net;
	using System.Net.Sockets;
	using System.Security.Cryptography;
	using System.Threading;

	/// <summary>
	/// Success result of a service call. The channel and payload are read-only and converted
	/// between JSON and bytes on demand, as in ServiceArgs.
	/// </summary>
	internal class ServiceSuccessArgs : SuccessArgs {

		private string _Channel = null;

		private string _DataJson = null;

		private byte[] _DataBytes = null;

		public ServiceSuccessArgs(string channel, string dataJson, byte[] dataBytes) {
			this._Channel = channel;
			this._DataJson = dataJson;
			this._DataBytes = dataBytes;
		}

		public string Channel {
			get { return _Channel; }
		}

		public string DataJson {
			get {
				var dataJson = _DataJson;
				var dataBytes = _DataBytes;
				if (dataJson != null) {
					return dataJson;
				}
				if (dataBytes != null) {
					dataJson = JsonSerializer.SerializeString(Base64.Encode(dataBytes));
					_DataJson = dataJson;
					return dataJson;
				}
				return null;
			}
		}

		public byte[] DataBytes {
			get {
				var dataBytes = _DataBytes;
				var dataJson = _DataJson;
				if (dataBytes != null) {
					return dataBytes;
				}
				if (dataJson != null) {
					if (!Base64.TryDecode(JsonSerializer.DeserializeString(dataJson), out dataBytes)) {
						dataBytes = null;
					}
					_DataBytes = dataBytes;
					return dataBytes;
				}
				return null;
			}
		}

		public bool IsBinary {
			get { return DataBytes != null; }
		}

		public string Tag {
			get { return JsonSerializer.DeserializeString(GetExtensionValueJson(TagExtensionName)); }
		}

	}
}
namespace VALMEBEX.BelneLio.Signalling {
	using System;
	using System.Collections.Generic;
	using System.Collections.Specialized;
	using System.IO;
	using System.Linq;
	using System.Net;
	using System.Net.Sockets;
	using System.Security.Cryptography;
	using System.Threading;

	/// <summary>
	/// Data delivered on a subscribed channel, with payload conversion as in ServiceArgs. It also
	/// carries the connection type and a ReconnectAfter value the handler may change.
	/// </summary>
	internal class SubscribeReceiveArgs : SuccessArgs {

		internal string _DataJson = null;

		internal byte[] _DataBytes = null;

		internal ConnectionType _ConnectionType;

		internal string _Channel;

		public SubscribeReceiveArgs(string channel, string dataJson, byte[] dataBytes, ConnectionType connectionType, int reconnectAfter) {
			this._Channel = channel;
			this._DataJson = dataJson;
			this._DataBytes = dataBytes;
			this._ConnectionType = connectionType;
			this.ReconnectAfter = reconnectAfter;
		}

		public string DataJson {
			get {
				var dataJson = _DataJson;
				var dataBytes = _DataBytes;
				if (dataJson != null) {
					return dataJson;
				}
				if (dataBytes != null) {
					dataJson = JsonSerializer.SerializeString(Base64.Encode(dataBytes));
					_DataJson = dataJson;
					return dataJson;
				}
				return null;
			}
		}

		public byte[] DataBytes {
			get {
				var dataBytes = _DataBytes;
				var dataJson = _DataJson;
				if (dataBytes != null) {
					return dataBytes;
				}
				if (dataJson != null) {
					if (!Base64.TryDecode(JsonSerializer.DeserializeString(dataJson), out dataBytes)) {
						dataBytes = null;
					}
					_DataBytes = dataBytes;
					return dataBytes;
				}
				return null;
			}
		}

		public bool IsBinary {
			get { return DataBytes != null; }
		}

		public string Tag {
			get { return JsonSerializer.DeserializeString(GetExtensionValueJson(TagExtensionName)); }
		}

		public ConnectionType ConnectionType {
			get { return _ConnectionType; }
		}

		public int ReconnectAfter { get; set; }

		public string Channel {
			get { return _Channel; }
		}

		/// <summary>
		/// True only when both the sending remote client and the local Client are known and their
		/// client ids are equal. If either one is missing, the result is false.
		/// </summary>
		public bool WasSentByMe {
			get {
				return RemoteClient != null && Client != null && RemoteClient.ClientId == Client.ClientId;
			}
		}

		/// <summary>
		/// Parses the extension JSON again on every access, so each read returns a new object. Code
		/// that reads it several times should keep a local copy.
		/// </summary>
		public RemoteClient RemoteClient {
			get {
				return RemoteClient.FromJson(GetExtensionValueJson(RemoteClientExtensionName));
			}
		}

	}
}
namespace VALMEBEX.BelneLio.Signalling {
	using System;
	using System.Collections.Generic;
	using System.Collections.Specialized;
	using System.IO;
	using System.Linq;
	using System.Net;
	using System.Net.Sockets;
	using System.Security.Cryptography;
	using System.Threading;

	/// <summary>
	/// A channel and tag pair. Each change sets IsDirty, a flag that comes from the Dynamic base.
	/// </summary>
	[Serializable]
	internal class Subscription : Dynamic {

		private string _Channel;

		private string _Tag;

		public Subscription(string channel) {
			this.Channel = channel;
		}

		public Subscription(string channel, string tag) {
			this.Channel = channel;
			this.Tag = tag;
		}

		/// <summary>
		/// The channel may never be null; both the constructors and FromJson go through this check.
		/// </summary>
		public string Channel {
			get { return _Channel; }
			set {
				if (value == null) {
					throw new Exception("channel cannot be null.");
				}
				_Channel = value;
				IsDirty = true;
			}
		}

		/// <summary>
		/// Null is stored as empty, so Tag never returns null.
		/// </summary>
		public string Tag {
			get { return _Tag ?? string.Empty; }
			set {
				_Tag = value ?? string.Empty;
				IsDirty = true;
			}
		}

		/// <summary>
		/// Builds a new Subscription with the same channel and tag, through the validating
		/// constructor.
		/// </summary>
		public Subscription Duplicate() {
			return new Subscription(Channel, Tag);
		}

		public string ToJson() {
			return Subscription.ToJson(this);
		}

		/// <summary>
		/// Because the Tag getter never returns null, the "tag" key is always written, and may hold
		/// an empty string.
		/// </summary>
		public static string ToJson(Subscription subscription) {
			return JsonSerializer.SerializeObjectFast<Subscription>(subscription, delegate (Subscription obj, Dictionary<string, string> jsonObject) {
				jsonObject["channel"] = JsonSerializer.SerializeString(obj.Channel);
				if (subscription.Tag != null) {
					jsonObject["tag"] = JsonSerializer.SerializeString(obj.Tag);
				}
			});
		}

		public static Subscription FromJson(string subscriptionJson) {
			// The object is first built with "/" because the constructor rejects a null channel.
			// It is replaced when a "channel" property is present, and a null channel value in the
			// JSON throws in the setter.
			return JsonSerializer.DeserializeObjectFast<Subscription>(subscriptionJson, () => new Subscription("/"), delegate (Subscription obj, string name, string valueJson) {
				switch (name) {
					case "channel": obj.Channel = JsonSerializer.DeserializeString(valueJson); break;
					case "tag": obj.Tag = JsonSerializer.DeserializeString(valueJson); break;
				}
			});
		}

		public static string ToJsonArray(Subscription[] subscriptions) {
			return JsonSerializer.SerializeObjectArray<Subscription>(subscriptions, ToJson);
		}

		/// <summary>
		/// A null list is passed through as null, not turned into an empty array.
		/// </summary>
		public static Subscription[] FromJsonArray(string subscriptionsJson) {
			var subscriptionsList = JsonSerializer.DeserializeObjectArray<Subscription>(subscriptionsJson, FromJson);
			if (subscriptionsList == null) {
				return null;
			}
			return subscriptionsList.ToArray();
		}

	}
}
namespace VALMEBEX.BelneLio.Signalling {
	using System;
	using System.Collections.Generic;
	using System.Collections.Specialized;
	using System.IO;
	using System.Linq;
	using System.Net;
	using System.Net.Sockets;
	using System.Security.Cryptography;
	using System.Threading;

	/// <summary>
	/// Marker base for args from successful operations. It adds nothing to OutputArgs.
	/// </summary>
	internal abstract class SuccessArgs : OutputArgs {

	}
}
namespace VALMEBEX.BelneLio.Signalling {
	using System;
	using System.Collections.Generic;
	using System.Collections.Specialized;
	using System.IO;
	using System.Linq;
	using System.Net;
	using System.Net.Sockets;
	using System.Security.Cryptography;
	using System.Threading;

	/// <summary>
	/// Transport that sends message batches over a WebSocketTransfer for one URL, using the same
	/// HTTP-shaped request and response conversion as the base class.
	/// </summary>
	internal class WebSocketMessageTransfer : MessageTransfer {

		public string Url { get; set; }

		private WebSocketMessageTransfer() {

		}

		/// <summary>
		/// The underlying transfer is obtained from WebSocketTransferFactory for this URL when the
		/// object is built. The private constructor leaves it unset.
		/// </summary>
		public WebSocketMessageTransfer(string url) : this() {
			Url = url;
			WebSocketTransfer = WebSocketTransferFactory.GetWebSocketTransfer(Url);
		}

		private WebSocketTransfer WebSocketTransfer;

		/// <summary>
		/// This and the following properties are pass-throughs. They read and write the underlying
		/// WebSocketTransfer directly and keep no state of their own.
		/// </summary>
		public int HandshakeTimeout {
			get { return this.WebSocketTransfer.HandshakeTimeout; }
			set { this.WebSocketTransfer.HandshakeTimeout = value; }
		}

		public int StreamTimeout {
			get { return this.WebSocketTransfer.StreamTimeout; }
			set { this.WebSocketTransfer.StreamTimeout = value; }
		}

		public Object Sender {
			get { return this.WebSocketTransfer.Sender; }
			set { this.WebSocketTransfer.Sender = value; }
		}

		public Action1<HttpRequestCreatedArgs> OnRequestCreated {
			get { return this.WebSocketTransfer.OnRequestCreated; }
			set { this.WebSocketTransfer.OnRequestCreated = value; }
		}

		public Action1<HttpResponseReceivedArgs> OnResponseReceived {
			get { return this.WebSocketTransfer.OnResponseReceived; }
			set { this.WebSocketTransfer.OnResponseReceived = value; }
		}

		public Action1<WebSocketOpenSuccessArgs> OnOpenSuccess {
			get { return this.WebSocketTransfer.OnOpenSuccess; }
			set { this.WebSocketTransfer.OnOpenSuccess = value; }
		}

		public Action1<WebSocketOpenFailureArgs> OnOpenFailure {
			get { return this.WebSocketTransfer.OnOpenFailure; }
			set { this.WebSocketTransfer.OnOpenFailure = value; }
		}

		public Action1<WebSocketStreamFailureArgs> OnStreamFailure {
			get { return this.WebSocketTransfer.OnStreamFailure; }
			set { this.WebSocketTransfer.OnStreamFailure = value; }
		}

		/// <summary>
		/// Opens the socket on the underlying transfer with the given headers. What the connection
		/// does is decided by WebSocketTransfer.
		/// </summary>
		public void Open(NameValueCollection headers) {
			this.WebSocketTransfer.Open(headers);
		}

		/// <summary>
		/// Converts the messages into HTTP args, sends them through the socket transfer, and
		/// converts the reply back. The request args come back through the dynamic-value key.
		/// </summary>
		public override MessageResponseArgs SendMessages(MessageRequestArgs requestArgs) {

			var httpRequestArgs = MessageRequestArgsToHttpRequestArgs(requestArgs);
			var httpResponseArgs = this.WebSocketTransfer.Send(httpRequestArgs);
			return HttpResponseArgsToMessageResponseArgs(httpResponseArgs);

		}

		public override void SendMessagesAsync(MessageRequestArgs requestArgs, Action1<MessageResponseArgs> callback) {

			var httpRequestArgs = MessageRequestArgsToHttpRequestArgs(requestArgs);
			// The reply is converted inside the transfer's callback, then handed to the callback
			// supplied by MessageTransfer.SendAsync.
			this.WebSocketTransfer.SendAsync(httpRequestArgs, (httpResponseArgs) => {

				var responseArgs = HttpResponseArgsToMessageResponseArgs(httpResponseArgs);
				callback(responseArgs);
			});
		}

		/// <summary>
		/// Any exception from the underlying shutdown is swallowed, so calling this never throws.
		/// </summary>
		public override void Shutdown() {
			try {
				this.WebSocketTransfer.Shutdown();
			} catch (Exception) {
			}
		}

	}
}
namespace VALMEBEX.BelneLio.Stun {
	using System;
	using System.Collections.Generic;
	using System.Collections.Specialized;
	using System.IO;
	using System.Linq;
	using System.Net;
	using System.Net.Sockets;
	using System.Security.Cryptography;
	using System.Threading;

	/// <summary>
	/// Address family codes as written in the family byte of a STUN address attribute: 1 for IPv4
	/// and 2 for IPv6.
	/// </summary>
	public class AddressFamily {
		public static byte IPv4 { get { return 0x01; } }
		public static byte IPv6 { get { return 0x02; } }
	}
}
namespace VALMEBEX.BelneLio.Stun {
	using System;
	using System.Collections.Generic;
	using System.Collections.Specialized;
	using System.IO;
	using System.Linq;
	using System.Net;
	using System.Net.Sockets;
	using System.Security.Cryptography;
	using System.Threading;

	/// <summary>
	/// STUN ALTERNATE-SERVER attribute holding an address and port. It is read from and written to
	/// a DataBuffer using the address helpers of the Attribute base.
	/// </summary>
	public class AlternateServerAttribute : Attribute {

		public override int TypeValue {
			get { return AlternateServerType; }
		}

		private AlternateServerAttribute() { }

		public AlternateServerAttribute(string ipAddress, int port) {
			IPAddress = TransportAddress.SanitizeIPAddress(ipAddress);
			Port = port;
		}

		public string IPAddress { get; set; }

		public int Port { get; set; }

		/// <summary>
		/// The value layout is a reserved byte at offset, the family at offset + 1, the port at
		/// offset + 2 and the address from offset + 4. An unknown family gives null, not an
		/// attribute.
		/// </summary>
		public static AlternateServerAttribute ReadValueFrom(DataBuffer buffer, int offset) {
			var addressType = ReadAddressType(buffer, offset + 1);
			if (addressType == AddressType.Unknown) {
				return null;
			}
			return new AlternateServerAttribute() {
				Port = ReadPort(buffer, offset + 2),
				IPAddress = ReadIPAddress(buffer, offset + 4, addressType)
			};
		}

		/// <summary>
		/// Four header bytes plus the address: 4 + 4 = 8 for IPv4, and 4 + 16 = 20 otherwise. Any
		/// address that is not IPv4 is sized as IPv6.
		/// </summary>
		protected override int GetValueLength() {
			if (LocalNetwork.GetAddressType(IPAddress) == AddressType.IPv4) {
				return 8;
			} else {
				return 20;
			}
		}

		/// <summary>
		/// Writes a zero reserved byte, then the family, port and address at the same offsets that
		/// ReadValueFrom reads.
		/// </summary>
		protected override void WriteValueTo(DataBuffer buffer, int offset) {
			var addressType = LocalNetwork.GetAddressType(IPAddress);
			buffer.Write8(0, offset);
			WriteAddressType(buffer, offset + 1, addressType);
			WritePort(buffer, offset + 2, Port);
			WriteIPAddress(buffer, offset + 4, addressType, IPAddress);
		}

		/// <summary>
		/// Produces "ALTERNATE-SERVER " followed by the address, a colon and the port in decimal.
		/// </summary>
		public override string ToString() {
			return string.Format("ALTERNATE-SERVER {0}:{1}", IPAddress, Port.ToString());
		}

	}
}
