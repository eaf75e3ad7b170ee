/*
 * Holds the argument and result types for bind, publish, connect and other client calls. It also
 * holds JSON-serialisable records (Binding, PresenceNotification, Publication) and Publisher,
 * which posts publications or service messages over HTTP and returns the server's replies. A
 * publish goes Publish overload → PublishMany → PerformPublish, which raises a static request
 * event that can cancel the call. PerformPublish then converts the publications to Message objects
 * and calls Send. Send builds the request URL through ProcessRequestUrl, posts the messages and
 * turns the outcome into a PublisherResponse. PerformPublish raises the response event and throws
 * any exception only afterwards. The static URL cache and the static events are shared by every
 * Publisher instance.
 */
namespace VALMEBEX.BelneLio.Signalling
{
	/// <summary>
	/// Input for a bind call: one or more records, a privacy flag and success/failure callbacks.
	/// Record and Records share one backing array through the Extensible helpers, so setting either
	/// replaces what the other returns.
	/// </summary>
	internal class BindArgs : InputArgs
	{
		/// <summary>
		/// Backing array behind both Record and Records. It is internal, so code in the same
		/// assembly can read or set it without the Extensible helpers.
		/// </summary>
		internal Record[] _Records;

		public Action1<BindFailureArgs> OnFailure
		{
			get;
			set;
		}

		public Action1<BindSuccessArgs> OnSuccess
		{
			get;
			set;
		}

		public BindArgs() : base()
		{
		}

		/// <summary>
		/// Goes through the Record setter so SharedSetRecord turns the single record into the array
		/// kept in _Records.
		/// </summary>
		public BindArgs(Record record)
		{
			this.Record = record;
		}

		/// <summary>
		/// Goes through the Records setter, which stores the array returned by SharedSetRecords
		/// rather than assigning the argument directly.
		/// </summary>
		public BindArgs(Record[] records)
		{
			this.Records = records;
		}

		public Record Record
		{
			get
			{
				return Extensible.SharedGetRecord(this._Records);
			}

			set
			{
				this._Records = Extensible.SharedSetRecord(value);
			}
		}

		public Record[] Records
		{
			get
			{
				return Extensible.SharedGetRecords(this._Records);
			}

			set
			{
				this._Records = Extensible.SharedSetRecords(value);
			}
		}

		public bool IsPrivate
		{
			get;
			set;
		}
	}

	/// <summary>
	/// Read-only result handed to a failed bind: the records and privacy flag are fixed once
	/// constructed and have no setters.
	/// </summary>
	internal class BindFailureArgs : FailureArgs
	{
		private Record[] _Records;

		private bool _IsPrivate;

		public Record Record
		{
			get
			{
				return Extensible.SharedGetRecord(this._Records);
			}
		}

		public Record[] Records
		{
			get
			{
				return Extensible.SharedGetRecords(this._Records);
			}
		}

		public bool IsPrivate
		{
			get
			{
				return this._IsPrivate;
			}
		}

		/// <summary>
		/// Stores the array reference as given, with no null check; both getters then read it
		/// through the same Extensible helpers that BindArgs uses.
		/// </summary>
		public BindFailureArgs(Record[] records, bool isPrivate)
		{
			this._Records = records;
			this._IsPrivate = isPrivate;
		}
	}

	/// <summary>
	/// One record plus a privacy flag, with JSON round-tripping. Each setter marks the object dirty
	/// through IsDirty.
	/// </summary>
	[System.Serializable]
	internal class Binding : Dynamic
	{
		private Record _Record;

		private bool _IsPrivate;

		public Record Record
		{
			get
			{
				return this._Record;
			}

			set
			{
				// A null record is rejected here, and both constructors assign through this
				// setter, so new Binding(null) throws as well.
				if (value == null)
				{
					throw new System.Exception("record cannot be null.");
				}
				this._Record = value;
				this.IsDirty = true;
			}
		}

		public bool IsPrivate
		{
			get
			{
				return this._IsPrivate;
			}

			set
			{
				this._IsPrivate = value;
				this.IsDirty = true;
			}
		}

		/// <summary>
		/// Defaults the binding to public (isPrivate false).
		/// </summary>
		public Binding(Record record) : this(record, false)
		{
		}

		public Binding(Record record, bool isPrivate)
		{
			this.Record = record;
			this.IsPrivate = isPrivate;
		}

		/// <summary>
		/// Builds a new Binding from the same Record reference; the Record object itself is not
		/// cloned, so both bindings point to one record.
		/// </summary>
		public Binding Duplicate()
		{
			return new Binding(this.Record, this.IsPrivate);
		}

		public string ToJson()
		{
			return Binding.ToJson(this);
		}

		public static string ToJson(Binding binding)
		{
			// Always writes both keys; the record goes through Record.ToJson, the flag through
			// SerializeBoolean.
			return JsonSerializer.SerializeObjectFast<Binding>(binding, delegate(Binding obj, System.Collections.Generic.Dictionary<string, string> jsonObject)
			{
				jsonObject["record"] = VALMEBEX.BelneLio.Signalling.Record.ToJson(obj.Record);
				jsonObject["isPrivate"] = JsonSerializer.SerializeBoolean(obj.IsPrivate);
			}
			);
		}

		public static Binding FromJson(string bindingJson)
		{
			return JsonSerializer.DeserializeObjectFast<Binding>(bindingJson, delegate()
			{
				// The constructor refuses a null record, so the factory needs a placeholder record
				// keyed "key". A "record" key in the JSON then replaces it; without that key the
				// placeholder stays in the result.
				return new Binding(new Record("key"));
			}
			, delegate(Binding obj, string name, string valueJson)
			{
				switch (name)
				{
					case "record":
					{
						// If Record.FromJson yields null, the Record setter throws and the whole
						// deserialisation fails.
						obj.Record = VALMEBEX.BelneLio.Signalling.Record.FromJson(valueJson);
						break;
					}

					case "isPrivate":
					{
						// A value that does not deserialise to a boolean yields null and is
						// skipped, leaving IsPrivate at false from the factory.
						System.Nullable<bool> isPrivate = JsonSerializer.DeserializeBoolean(valueJson);
						if (isPrivate != null)
						{
							obj.IsPrivate = isPrivate.Value;
						}

						break;
					}
				}
			}
			);
		}

		public static string ToJsonArray(Binding[] bindings)
		{
			return JsonSerializer.SerializeObjectArray<Binding>(bindings, Binding.ToJson);
		}

		public static Binding[] FromJsonArray(string bindingsJson)
		{
			// The list from the array helper is copied into an array; a null list, rather than an
			// empty one, is passed through as null.
			System.Collections.Generic.List<Binding> result = JsonSerializer.DeserializeObjectArray<Binding>(bindingsJson, Binding.FromJson);
			return result == null ? null : result.ToArray();
		}
	}

	/// <summary>
	/// Read-only result handed to a successful bind, mirroring BindFailureArgs field for field.
	/// </summary>
	internal class BindSuccessArgs : SuccessArgs
	{
		private Record[] _Records;

		private bool _IsPrivate;

		public Record Record
		{
			get
			{
				return Extensible.SharedGetRecord(this._Records);
			}
		}

		public Record[] Records
		{
			get
			{
				return Extensible.SharedGetRecords(this._Records);
			}
		}

		public bool IsPrivate
		{
			get
			{
				return this._IsPrivate;
			}
		}

		public BindSuccessArgs(Record[] records, bool isPrivate)
		{
			this._Records = records;
			this._IsPrivate = isPrivate;
		}
	}

	/// <summary>
	/// This class and the Client* argument classes after it only pass the operation's input object
	/// to a generic base. The base exposes that object as MethodArgs to request, response and end
	/// handlers.
	/// </summary>
	internal class ClientBindEndArgs : ClientEndArgsGeneric<BindArgs>
	{
		public ClientBindEndArgs(BindArgs methodArgs) : base(methodArgs)
		{
		}
	}

	internal class ClientBindRequestArgs : ClientRequestArgsGeneric<BindArgs>
	{
		public ClientBindRequestArgs(BindArgs methodArgs) : base(methodArgs)
		{
		}
	}

	internal class ClientBindResponseArgs : ClientResponseArgsGeneric<BindArgs>
	{
		public ClientBindResponseArgs(BindArgs methodArgs) : base(methodArgs)
		{
		}
	}

	internal class ClientConnectEndArgs : ClientEndArgsGeneric<ConnectArgs>
	{
		public ClientConnectEndArgs(ConnectArgs methodArgs) : base(methodArgs)
		{
		}
	}

	internal class ClientConnectRequestArgs : ClientRequestArgsGeneric<ConnectArgs>
	{
		public ClientConnectRequestArgs(ConnectArgs methodArgs) : base(methodArgs)
		{
		}
	}

	internal class ClientConnectResponseArgs : ClientResponseArgsGeneric<ConnectArgs>
	{
		public ClientConnectResponseArgs(ConnectArgs methodArgs) : base(methodArgs)
		{
		}
	}

	internal class ClientDisconnectEndArgs : ClientEndArgsGeneric<DisconnectArgs>
	{
		public ClientDisconnectEndArgs(DisconnectArgs methodArgs) : base(methodArgs)
		{
		}
	}

	internal class ClientDisconnectRequestArgs : ClientRequestArgsGeneric<DisconnectArgs>
	{
		public ClientDisconnectRequestArgs(DisconnectArgs methodArgs) : base(methodArgs)
		{
		}
	}

	internal class ClientDisconnectResponseArgs : ClientResponseArgsGeneric<DisconnectArgs>
	{
		public ClientDisconnectResponseArgs(DisconnectArgs methodArgs) : base(methodArgs)
		{
		}
	}

	/// <summary>
	/// Base for the arguments given once a client operation ends; it carries the final message and
	/// any exception, both settable by whoever raises it.
	/// </summary>
	internal abstract class ClientEndArgs : ClientArgs
	{
		protected ClientEndArgs() : base()
		{
		}

		public Message Message
		{
			get;
			set;
		}

		public System.Exception Exception
		{
			get;
			set;
		}
	}

	/// <summary>
	/// Adds the typed input of the operation as MethodArgs, set once in the constructor and
	/// settable later.
	/// </summary>
	internal abstract class ClientEndArgsGeneric<T> : ClientEndArgs
	{
		public T MethodArgs
		{
			get;
			set;
		}

		public ClientEndArgsGeneric(T methodArgs) : base()
		{
			this.MethodArgs = methodArgs;
		}
	}

	internal class ClientPublishEndArgs : ClientEndArgsGeneric<PublishArgs>
	{
		public ClientPublishEndArgs(PublishArgs methodArgs) : base(methodArgs)
		{
		}
	}

	internal class ClientPublishRequestArgs : ClientRequestArgsGeneric<PublishArgs>
	{
		public ClientPublishRequestArgs(PublishArgs methodArgs) : base(methodArgs)
		{
		}
	}

	internal class ClientPublishResponseArgs : ClientResponseArgsGeneric<PublishArgs>
	{
		public ClientPublishResponseArgs(PublishArgs methodArgs) : base(methodArgs)
		{
		}
	}

	/// <summary>
	/// Base for arguments raised before a client request; handlers can set Cancel, which this class
	/// only stores.
	/// </summary>
	internal abstract class ClientRequestArgs : ClientArgs
	{
		protected ClientRequestArgs() : base()
		{
		}

		public bool Cancel
		{
			get;
			set;
		}
	}

	internal abstract class ClientRequestArgsGeneric<T> : ClientRequestArgs
	{
		public T MethodArgs
		{
			get;
			set;
		}

		public ClientRequestArgsGeneric(T methodArgs) : base()
		{
			this.MethodArgs = methodArgs;
		}
	}

	internal abstract class ClientResponseArgs : ClientArgs
	{
		protected ClientResponseArgs() : base()
		{
		}

		public Message Message
		{
			get;
			set;
		}

		public System.Exception Exception
		{
			get;
			set;
		}
	}

	internal abstract class ClientResponseArgsGeneric<T> : ClientResponseArgs
	{
		public T MethodArgs
		{
			get;
			set;
		}

		/// <summary>
		/// Private, so every instance must come through the public constructor below, which chains
		/// here and then sets MethodArgs.
		/// </summary>
		private ClientResponseArgsGeneric() : base()
		{
		}

		public ClientResponseArgsGeneric(T methodArgs) : this()
		{
			this.MethodArgs = methodArgs;
		}
	}

	internal class ClientServiceEndArgs : ClientEndArgsGeneric<ServiceArgs>
	{
		public ClientServiceEndArgs(ServiceArgs methodArgs) : base(methodArgs)
		{
		}
	}

	internal class ClientServiceRequestArgs : ClientRequestArgsGeneric<ServiceArgs>
	{
		public ClientServiceRequestArgs(ServiceArgs methodArgs) : base(methodArgs)
		{
		}
	}

	internal class ClientServiceResponseArgs : ClientResponseArgsGeneric<ServiceArgs>
	{
		public ClientServiceResponseArgs(ServiceArgs methodArgs) : base(methodArgs)
		{
		}
	}

	internal class ClientSubscribeEndArgs : ClientEndArgsGeneric<SubscribeArgs>
	{
		public ClientSubscribeEndArgs(SubscribeArgs methodArgs) : base(methodArgs)
		{
		}
	}

	internal class ClientSubscribeRequestArgs : ClientRequestArgsGeneric<SubscribeArgs>
	{
		public ClientSubscribeRequestArgs(SubscribeArgs methodArgs) : base(methodArgs)
		{
		}
	}

	internal class ClientSubscribeResponseArgs : ClientResponseArgsGeneric<SubscribeArgs>
	{
		public ClientSubscribeResponseArgs(SubscribeArgs methodArgs) : base(methodArgs)
		{
		}
	}

	internal class ClientUnbindEndArgs : ClientEndArgsGeneric<UnbindArgs>
	{
		public ClientUnbindEndArgs(UnbindArgs methodArgs) : base(methodArgs)
		{
		}
	}

	internal class ClientUnbindRequestArgs : ClientRequestArgsGeneric<UnbindArgs>
	{
		public ClientUnbindRequestArgs(UnbindArgs methodArgs) : base(methodArgs)
		{
		}
	}

	internal class ClientUnbindResponseArgs : ClientResponseArgsGeneric<UnbindArgs>
	{
		public ClientUnbindResponseArgs(UnbindArgs methodArgs) : base(methodArgs)
		{
		}
	}

	internal class ClientUnsubscribeEndArgs : ClientEndArgsGeneric<UnsubscribeArgs>
	{
		public ClientUnsubscribeEndArgs(UnsubscribeArgs methodArgs) : base(methodArgs)
		{
		}
	}

	internal class ClientUnsubscribeRequestArgs : ClientRequestArgsGeneric<UnsubscribeArgs>
	{
		public ClientUnsubscribeRequestArgs(UnsubscribeArgs methodArgs) : base(methodArgs)
		{
		}
	}

	internal class ClientUnsubscribeResponseArgs : ClientResponseArgsGeneric<UnsubscribeArgs>
	{
		public ClientUnsubscribeResponseArgs(UnsubscribeArgs methodArgs) : base(methodArgs)
		{
		}
	}

	/// <summary>
	/// Tells which channel a remote client subscribed to or unsubscribed from, with a JSON form
	/// whose "type" is the lowercase word.
	/// </summary>
	[System.Serializable]
	internal class PresenceNotification : Serializable
	{
		private string _Channel;

		private RemoteClient _RemoteClient;

		private PresenceType _Type;

		public string Channel
		{
			get
			{
				return this._Channel;
			}

			set
			{
				// Null is refused, so FromJson throws when the "channel" value deserialises to
				// null.
				if (value == null)
				{
					throw new System.Exception("Channel cannot be null.");
				}
				this._Channel = value;
				this.IsDirty = true;
			}
		}

		public RemoteClient RemoteClient
		{
			get
			{
				return this._RemoteClient;
			}

			// Same null rule as Channel; a null result from RemoteClient.FromJson makes
			// deserialisation throw.
			set
			{
				if (value == null)
				{
					throw new System.Exception("Remote client cannot be null.");
				}
				this._RemoteClient = value;
				this.IsDirty = true;
			}
		}

		public VALMEBEX.BelneLio.Signalling.PresenceType Type
		{
			get
			{
				return this._Type;
			}

			set
			{
				this._Type = value;
				this.IsDirty = true;
			}
		}

		public string ToJson()
		{
			return PresenceNotification.ToJson(this);
		}

		public static string ToJson(PresenceNotification presenceNotification)
		{
			return JsonSerializer.SerializeObjectFast<PresenceNotification>(presenceNotification, delegate(PresenceNotification obj, System.Collections.Generic.Dictionary<string, string> jsonObject)
			{
				// A fresh instance from the parameterless constructor has null Channel and
				// RemoteClient until set, so these keys are skipped then. The object cast forces a
				// reference comparison.
				if ((object)obj.Channel != null)
				{
					jsonObject["channel"] = JsonSerializer.SerializeString(obj.Channel);
				}

				if ((object)obj.RemoteClient != null)
				{
					jsonObject["remoteClient"] = VALMEBEX.BelneLio.Signalling.RemoteClient.ToJson(obj.RemoteClient);
				}

				// Type is written every time, so serialising an instance whose type is neither
				// Subscribe nor Unsubscribe throws from SerializePresenceType.
				jsonObject["type"] = PresenceNotification.SerializePresenceType(obj.Type);
			}
			);
		}

		public static PresenceNotification FromJson(string presenceNotificationJson)
		{
			return JsonSerializer.DeserializeObjectFast<PresenceNotification>(presenceNotificationJson, delegate()
			{
				return new PresenceNotification();
			}
			, delegate(PresenceNotification obj, string name, string valueJson)
			{
				switch (name)
				{
					case "channel":
					{
						obj.Channel = JsonSerializer.DeserializeString(valueJson);
						break;
					}

					case "remoteClient":
					{
						obj.RemoteClient = VALMEBEX.BelneLio.Signalling.RemoteClient.FromJson(valueJson);
						break;
					}

					case "type":
					{
						obj.Type = PresenceNotification.DeserializePresenceType(valueJson);
						break;
					}
				}
			}
			);
		}

		/// <summary>
		/// Maps Subscribe to "subscribe" and Unsubscribe to "unsubscribe", then quotes the word as
		/// a JSON string; any other enum value throws.
		/// </summary>
		private static string SerializePresenceType(VALMEBEX.BelneLio.Signalling.PresenceType presenceType)
		{
			string presenceTypeStr = null;
			switch (presenceType)
			{
				case PresenceType.Subscribe:
				{
					presenceTypeStr = "subscribe";
					break;
				}

				case PresenceType.Unsubscribe:
				{
					presenceTypeStr = "unsubscribe";
					break;
				}

				default:
				{
					throw new System.Exception("Unknown presence type.");
				}
			}

			return JsonSerializer.SerializeString(presenceTypeStr);
		}

		/// <summary>
		/// Inverse of SerializePresenceType. A null string or any word other than the two known
		/// ones throws, so one bad "type" value fails the whole FromJson.
		/// </summary>
		private static VALMEBEX.BelneLio.Signalling.PresenceType DeserializePresenceType(string presenceTypeJson)
		{
			string presenceTypeStr = JsonSerializer.DeserializeString(presenceTypeJson);

			if (presenceTypeStr != null)
			{
				switch (presenceTypeStr)
				{
					case "subscribe":
					{
						return PresenceType.Subscribe;
					}

					case "unsubscribe":
					{
						return PresenceType.Unsubscribe;
					}
				}
			}

			throw new System.Exception("Unknown presence type.");
		}
	}

	/// <summary>
	/// Message on a channel, with tag, return-data and presence flags kept as extensions. It
	/// converts to and from the transport Message type used by Publisher.
	/// </summary>
	internal class Publication : MessageBase
	{
		private string _Channel;

		public Publication() : base()
		{
		}

		public Publication(string channel)
		{
			this.Channel = channel;
		}

		public Publication(string channel, string dataJson) : this(channel, dataJson, null)
		{
		}

		public Publication(string channel, byte[] dataBytes) : this(channel, dataBytes, null)
		{
		}

		public Publication(string channel, string dataJson, string tag)
		{
			this.Channel = channel;
			this.DataJson = dataJson;
			this.Tag = tag;
		}

		public Publication(string channel, byte[] dataBytes, string tag)
		{
			this.Channel = channel;
			this.DataBytes = dataBytes;
			this.Tag = tag;
		}

		public string Channel
		{
			get
			{
				return this._Channel;
			}

			set
			{
				// A null channel is stored without validation. A non-null one is checked by
				// ValidateChannel only while Validate is true, which FromJson switches off while
				// reading.
				if (value == null)
				{
					this._Channel = value;
					this.IsDirty = true;
				}
				else
				{
					string reason = null;
					if (this.Validate && !Extensible.ValidateChannel(value, out reason))
					{
						throw new System.Exception(string.Format("Invalid channel. {0}", reason));
					}
					this._Channel = value;
					this.IsDirty = true;
				}
			}
		}

		public string Tag
		{
			get
			{
				// The tag is kept as a JSON string inside the extensions under TagExtensionName
				// and decoded on every read.
				return JsonSerializer.DeserializeString(this.GetExtensionValueJson(Extensible.TagExtensionName));
			}

			set
			{
				this.SetExtensionValueJson(Extensible.TagExtensionName, JsonSerializer.SerializeString(value), false);
				this.IsDirty = true;
			}
		}

		public bool? ReturnData
		{
			get
			{
				// Kept as a JSON boolean extension, so a missing extension reads back as null
				// rather than false.
				return JsonSerializer.DeserializeBoolean(this.GetExtensionValueJson(Extensible.ReturnDataExtensionName));
			}

			set
			{
				this.SetExtensionValueJson(Extensible.ReturnDataExtensionName, JsonSerializer.SerializeBoolean(value), false);
				this.IsDirty = true;
			}
		}

		public bool? Presence
		{
			get
			{
				return JsonSerializer.DeserializeBoolean(this.GetExtensionValueJson(Extensible.PresenceExtensionName));
			}

			set
			{
				this.SetExtensionValueJson(Extensible.PresenceExtensionName, JsonSerializer.SerializeBoolean(value), false);
				this.IsDirty = true;
			}
		}

		public string ToJson()
		{
			return Publication.ToJson(this);
		}

		public static string ToJson(Publication publication)
		{
			return JsonSerializer.SerializeObjectFast<Publication>(publication, delegate(Publication obj, System.Collections.Generic.Dictionary<string, string> jsonObject)
			{
				// Keys are written only when present; Channel uses a reference comparison through
				// the object cast.
				if ((object)obj.Channel != null)
				{
					jsonObject["channel"] = JsonSerializer.SerializeString(obj.Channel);
				}

				if ((object)obj.Error != null)
				{
					jsonObject["error"] = JsonSerializer.SerializeString(obj.Error);
				}

				// Only a true value is written, so an unsuccessful publication has no "successful"
				// key at all.
				if (obj.Successful)
				{
					jsonObject["successful"] = JsonSerializer.SerializeBoolean(obj.Successful);
				}

				if (obj.Timestamp != null)
				{
					jsonObject["timestamp"] = Publication.SerializeTimestamp(obj.Timestamp);
				}

				// Extensions, including tag, return-data and presence, go out under "ext" only
				// when at least one is set.
				if ((obj.Extensions.Count > 0))
				{
					jsonObject["ext"] = VALMEBEX.BelneLio.Signalling.Extensions.ToJson(obj.Extensions);
				}

				if ((object)obj.DataJson != null)
				{
					// SerializeRaw inserts DataJson as-is, so it must already be valid JSON text,
					// such as "{\"a\":1}" or a quoted string.
					jsonObject["data"] = JsonSerializer.SerializeRaw(obj.DataJson);
				}
			}
			);
		}

		public static Publication FromJson(string publicationJson)
		{
			return JsonSerializer.DeserializeObjectFast<Publication>(publicationJson, delegate()
			{
				return new Publication();
			}
			, delegate(Publication obj, string name, string valueJson)
			{
				// Validation is off while each property is assigned from the server's JSON, so a
				// channel is stored without the ValidateChannel check, then switched back on.
				obj.Validate = false;
				switch (name)
				{
					case "channel":
					{
						obj.Channel = JsonSerializer.DeserializeString(valueJson);
						break;
					}

					case "data":
					{
						obj.DataJson = JsonSerializer.DeserializeRaw(valueJson);
						break;
					}

					case "ext":
					{
						obj.Extensions = VALMEBEX.BelneLio.Signalling.Extensions.FromJson(valueJson);
						break;
					}

					case "successful":
					{
						bool? successful = JsonSerializer.DeserializeBoolean(valueJson);
						// Gives true only for a JSON true. A null from DeserializeBoolean gives
						// GetValueOrDefault() false, so Successful becomes false.
						obj.Successful = ((successful.GetValueOrDefault() == true) & successful.HasValue);
						break;
					}

					case "error":
					{
						obj.Error = JsonSerializer.DeserializeString(valueJson);
						break;
					}

					case "timestamp":
					{
						obj.Timestamp = Publication.DeserializeTimestamp(valueJson);
						break;
					}
				}
				obj.Validate = true;
			}
			);
		}

		public static string ToJsonArray(Publication[] publications)
		{
			return JsonSerializer.SerializeObjectArray<Publication>(publications, Publication.ToJson);
		}

		public static Publication[] FromJsonArray(string publicationsJson)
		{
			System.Collections.Generic.List<Publication> result = JsonSerializer.DeserializeObjectArray<Publication>(publicationsJson, Publication.FromJson);
			return result == null ? null : result.ToArray();
		}

		public static Message ToMessage(Publication publication)
		{
			// Copies the fields one to one, putting Channel into BayeuxChannel. Tag and the other
			// flags travel inside Extensions; a null publication gives a null message.
			return publication == null ? null : new Message()
			{
				BayeuxChannel = publication.Channel, Successful = publication.Successful, Error = publication.Error, Timestamp = publication.Timestamp, DataJson = publication.DataJson, Extensions = publication.Extensions
			};
		}

		/// <summary>
		/// Hides the base FromMessage with a Publication-typed result; BayeuxChannel maps back to
		/// Channel.
		/// </summary>
		public new static Publication FromMessage(Message message)
		{
			return message == null ? null : new Publication()
			{
				Channel = message.BayeuxChannel, Successful = message.Successful, Error = message.Error, Timestamp = message.Timestamp, DataJson = message.DataJson, Extensions = message.Extensions
			};
		}

		/// <summary>
		/// Keeps length and order, so response i lines up with request i. A null entry maps to a
		/// null entry; a null array gives null.
		/// </summary>
		public static Message[] ToMessages(Publication[] publications)
		{
			if (publications == null)
			{
				return null;
			}

			Message[] result = new Message[publications.Length];

			for (int i = 0; (i < publications.Length); ++i)
			{
				result[i] = VALMEBEX.BelneLio.Signalling.Publication.ToMessage(publications[i]);
			}

			return result;
		}

		/// <summary>
		/// Like ToMessages in reverse. Publisher relies on the null-array case when a failed send
		/// leaves response.Messages null.
		/// </summary>
		public new static Publication[] FromMessages(Message[] messages)
		{
			if (messages == null)
			{
				return null;
			}

			Publication[] result = new Publication[messages.Length];

			for (int i = 0; (i < messages.Length); ++i)
			{
				result[i] = VALMEBEX.BelneLio.Signalling.Publication.FromMessage(messages[i]);
			}

			return result;
		}
	}

	/// <summary>
	/// Input for a publish call: a channel, data as JSON text or raw bytes, tag and return-data
	/// extensions, and success/failure callbacks.
	/// </summary>
	internal class PublishArgs : InputArgs
	{
		internal string _Channel;

		internal string _DataJson;

		internal byte[] _DataBytes;

		public Action1<PublishFailureArgs> OnFailure
		{
			get;
			set;
		}

		public Action1<PublishSuccessArgs> OnSuccess
		{
			get;
			set;
		}

		public PublishArgs() : base()
		{
		}

		public PublishArgs(string channel, string dataJson) : this(channel, dataJson, null)
		{
		}

		public PublishArgs(string channel, byte[] dataBytes) : this(channel, dataBytes, null)
		{
		}

		public PublishArgs(string channel, string dataJson, string tag)
		{
			this.Channel = channel;
			this.DataJson = dataJson;
			this.Tag = tag;
		}

		public PublishArgs(string channel, byte[] dataBytes, string tag)
		{
			this.Channel = channel;
			this.DataBytes = dataBytes;
			this.Tag = tag;
		}

		public string Channel
		{
			get
			{
				return this._Channel;
			}

			set
			{
				// Unlike Publication.Channel there is no Validate switch or null shortcut: every
				// value, null included, goes through ValidateChannel.
				string reason = null;
				if (!Extensible.ValidateChannel(value, out reason))
				{
					throw new System.Exception(string.Format("Invalid channel. {0}", reason));
				}
				this._Channel = value;
			}
		}

		public string DataJson
		{
			get
			{
				// Both fields are read into locals first, so one read decides the branch and the
				// value returned.
				string dataJson = this._DataJson;
				byte[] dataBytes = this._DataBytes;

				if (dataJson != null)
				{
					return dataJson;
				}
				else if (dataBytes != null)
				{
					// Bytes are exposed as a quoted base64 string and cached. Bytes {1,2,3} give
					// "\"AQID\"", and later reads return that cached text while DataBytes still
					// returns the original array.
					dataJson = JsonSerializer.SerializeString(Base64.Encode(dataBytes));
					this._DataJson = dataJson;
					return dataJson;
				}
				else
				{
					return null;
				}
			}

			set
			{
				// A non-null value is checked for JSON validity before storing. Clearing
				// _DataBytes keeps the two fields from describing different data.
				if ((value != null && JsonSerializer.IsValidJson(value) == false))
				{
					throw new System.Exception("The value is not valid JSON.");
				}
				this._DataJson = value;
				this._DataBytes = null;
			}
		}

		public byte[] DataBytes
		{
			get
			{
				byte[] dataBytes = this._DataBytes;
				string dataJson = this._DataJson;

				if (dataBytes != null)
				{
					return dataBytes;
				}
				else if (dataJson != null)
				{
					byte[] b;
					// Reverse of the DataJson getter: the JSON string is unquoted and
					// base64-decoded, so "\"AQID\"" gives {1,2,3}. A value that does not decode
					// caches null, and the decode is attempted again on the next read.
					if (Base64.TryDecode(JsonSerializer.DeserializeString(dataJson), out b))
					{
						dataBytes = b;
					}
					else
					{
						dataBytes = null;
					}
					this._DataBytes = dataBytes;
					return dataBytes;
				}
				else
				{
					return null;
				}
			}

			set
			{
				// Clears the JSON form so the next DataJson read re-encodes these bytes instead of
				// returning stale text.
				this._DataJson = null;
				this._DataBytes = value;
			}
		}

		public bool IsBinary
		{
			get
			{
				// Goes through the DataBytes getter, so data set as a JSON string that decodes as
				// base64 also counts as binary, and the check may fill the bytes cache.
				return (this.DataBytes != null);
			}
		}

		public string Tag
		{
			get
			{
				return JsonSerializer.DeserializeString(this.GetExtensionValueJson(Extensible.TagExtensionName));
			}

			set
			{
				// Same extension storage as Publication.Tag, but without marking anything dirty.
				this.SetExtensionValueJson(Extensible.TagExtensionName, JsonSerializer.SerializeString(value), false);
			}
		}

		public bool? ReturnData
		{
			get
			{
				return JsonSerializer.DeserializeBoolean(this.GetExtensionValueJson(Extensible.ReturnDataExtensionName));
			}

			set
			{
				this.SetExtensionValueJson(Extensible.ReturnDataExtensionName, JsonSerializer.SerializeBoolean(value), false);
			}
		}
	}

	/// <summary>
	/// Sends publications or service messages to one request URL with one HTTP transfer per call,
	/// and returns the server's reply messages.
	/// </summary>
	internal class Publisher : ClientBase
	{
		/// <summary>
		/// The URL given here is also the fallback in ProcessRequestUrl when a null or empty URL is
		/// passed.
		/// </summary>
		public Publisher(string requestUrl) : base()
		{
			this.RequestUrl = requestUrl;
		}

		/// <summary>
		/// The events are static, so a handler added once sees the calls of every Publisher
		/// instance; each handler receives the sending instance as its first argument.
		/// </summary>
		public static event Action2<Publisher, PublisherPublishRequestArgs> OnPublishRequest;

		public static event Action2<Publisher, PublisherPublishResponseArgs> OnPublishResponse;

		public static event Action2<Publisher, PublisherServiceRequestArgs> OnServiceRequest;

		public static event Action2<Publisher, PublisherServiceResponseArgs> OnServiceResponse;

		/// <summary>
		/// Maps a raw request URL to the same URL with the extra query parameters added. Static and
		/// shared by all instances, it is read and written only in High concurrency mode, under
		/// RequestUrlCacheLock.
		/// </summary>
		private static System.Collections.Generic.Dictionary<string, string> RequestUrlCache = new System.Collections.Generic.Dictionary<string, string>();

		private static object RequestUrlCacheLock = new object();

		public Publication Publish(string channel, string dataJson)
		{
			return this.Publish(new Publication(channel, dataJson));
		}

		public Publication Publish(string channel, byte[] dataBytes)
		{
			return this.Publish(new Publication(channel, dataBytes));
		}

		public Publication Publish(string channel, string dataJson, string tag)
		{
			return this.Publish(new Publication(channel, dataJson, tag));
		}

		public Publication Publish(string channel, byte[] dataBytes, string tag)
		{
			return this.Publish(new Publication(channel, dataBytes, tag));
		}

		/// <summary>
		/// Sends a one-element batch and returns the first reply. It returns null when a request
		/// handler cancels or the server sends back no messages.
		/// </summary>
		public Publication Publish(Publication publication)
		{
			Publication[] responsePublications = this.PublishMany(new Publication[]
			{
				publication
			});

			return (responsePublications == null || responsePublications.Length == 0) ? null : responsePublications[0];
		}

		public Publication[] PublishMany(Publication[] publications)
		{
			// Null or empty input is refused before any event is raised or request sent.
			if (publications == null || publications.Length == 0)
			{
				throw new System.Exception("publications cannot be null/empty.");
			}

			return this.PerformPublish(publications);
		}

		private Publication[] PerformPublish(Publication[] requestPublications)
		{
			// A request handler that sets Cancel stops the call here: nothing is sent and null is
			// returned.
			if (this.RaiseRequestEvent(VALMEBEX.BelneLio.Signalling.Publisher.OnPublishRequest, new PublisherPublishRequestArgs(requestPublications)))
			{
				// convert to messages.
				Message[] requestMessages = Publication.ToMessages(requestPublications);

				PublisherResponse response = this.Send(requestMessages, this.RequestUrl);

				// create responses.
				Publication[] responsePublications = Publication.FromMessages(response.Messages);

				// The response event fires before any exception is thrown, so handlers see
				// failures through args.Exception too.
				this.RaiseResponseEvent(VALMEBEX.BelneLio.Signalling.Publisher.OnPublishResponse, new PublisherPublishResponseArgs(requestPublications, responsePublications), response);

				if (response.Exception != null)
				{
					throw response.Exception;
				}

				return responsePublications;
			}
			else
			{
				return null;
			}
		}

		public Message Service(string channel, string dataJson)
		{
			// The channel is turned into its service form before the message is built.
			return this.Service(new Message(MetaChannels.ConvertChannelToServiced(channel))
			{
				DataJson = dataJson
			});
		}

		public Message Service(string channel, byte[] dataBytes)
		{
			return this.Service(new Message(MetaChannels.ConvertChannelToServiced(channel))
			{
				DataBytes = dataBytes
			});
		}

		public Message Service(string channel, string dataJson, string tag)
		{
			return this.Service(new Message(MetaChannels.ConvertChannelToServiced(channel))
			{
				DataJson = dataJson, Tag = tag
			});
		}

		public Message Service(string channel, byte[] dataBytes, string tag)
		{
			return this.Service(new Message(MetaChannels.ConvertChannelToServiced(channel))
			{
				DataBytes = dataBytes, Tag = tag
			});
		}

		public Message Service(Message message)
		{
			Message[] responseMessages = this.ServiceMany(new Message[]
			{
				message
			});

			return (responseMessages == null || responseMessages.Length == 0) ? null : responseMessages[0];
		}

		public Message[] ServiceMany(Message[] messages)
		{
			if (messages == null || messages.Length == 0)
			{
				throw new System.Exception("messages cannot be null/empty.");
			}

			return this.PerformService(messages);
		}

		private Message[] PerformService(Message[] requestMessages)
		{
			// ensure requests are serviced.
			foreach (Message message in requestMessages)
			{
				if (!MetaChannels.IsServiceChannel(message.BayeuxChannel))
				{
					message.BayeuxChannel = MetaChannels.ConvertChannelToServiced(message.BayeuxChannel);
				}
			}

			if (this.RaiseRequestEvent(VALMEBEX.BelneLio.Signalling.Publisher.OnServiceRequest, new PublisherServiceRequestArgs(requestMessages)))
			{
				PublisherResponse response = this.Send(requestMessages, this.RequestUrl);

				Message[] responseMessages = response.Messages;

				this.RaiseResponseEvent(VALMEBEX.BelneLio.Signalling.Publisher.OnServiceResponse, new PublisherServiceResponseArgs(requestMessages, responseMessages), response);

				if (response.Exception != null)
				{
					throw response.Exception;
				}

				return responseMessages;
			}
			else
			{
				return null;
			}
		}

		private PublisherResponse Send(Message[] requestMessages, string url)
		{
			// Both URLs come from ProcessRequestUrl. frameUrl travels as a dynamic value on the
			// request args, finalUrl as the request's Url.
			string frameUrl = this.ProcessRequestUrl(url);

			string finalUrl = this.ProcessRequestUrl(url);

			foreach (Message requestMessage in requestMessages)
			{
				// The flag is copied only when set on the publisher, so a message that disables
				// binary on its own keeps that setting.
				if (this.DisableBinary)
				{
					requestMessage.DisableBinary = this.DisableBinary;
				}
			}

			MessageRequestArgs messageRequestArgs = new MessageRequestArgs(this.CreateHeaders())
			{
				Messages = requestMessages, OnRequestCreated = this.InternalOnRequestCreated, OnResponseReceived = this.InternalOnResponseReceived, OnHttpRequestCreated = this.InternalOnHttpRequestCreated, OnHttpResponseReceived = this.InternalOnHttpResponseReceived, Sender = this, Timeout = this.RequestTimeout, Url = finalUrl
			};
			messageRequestArgs.SetDynamicValue("frameUrl", frameUrl);
			// A new HTTP transfer is taken for each send and shut down right after. Errors from
			// the shutdown are swallowed so they cannot replace the send's outcome.
			MessageTransfer bayeuxTransfer = MessageTransferFactory.GetHttpMessageTransfer();
			MessageResponseArgs messageResponseArgs = bayeuxTransfer.Send(messageRequestArgs);

			try
			{
				bayeuxTransfer.Shutdown();
			}
			catch (System.Exception)
			{
			}

			// The outcome maps to exactly one case: the transfer's exception, a null message list
			// (invalid response), an empty list (empty response), or the messages themselves.
			if (messageResponseArgs.Exception != null)
			{
				return new PublisherResponse()
				{
					Exception = messageResponseArgs.Exception
				};
			}
			else if (messageResponseArgs.Messages == null)
			{
				return new PublisherResponse()
				{
					Exception = new System.Exception(this.GetInvalidResponseMessage(messageResponseArgs))
				};
			}
			else if (messageResponseArgs.Messages.Length == 0)
			{
				return new PublisherResponse()
				{
					Exception = new System.Exception(this.GetEmptyResponseMessage(messageResponseArgs))
				};
			}
			else
			{
				return new PublisherResponse()
				{
					Messages = messageResponseArgs.Messages
				};
			}
		}

		/// <summary>
		/// Appends the platform source code and the cookie-detection flag to the URL. In High
		/// concurrency mode the result is cached per raw URL.
		/// </summary>
		private string ProcessRequestUrl(string requestUrl)
		{
			// A null or empty argument falls back to the instance RequestUrl; the cache key is
			// this resolved URL.
			if (string.IsNullOrEmpty(requestUrl))
			{
				requestUrl = this.RequestUrl;
			}

			bool foundRequestUrl = false;
			string finalRequestUrl = null;

			if (this.ConcurrencyMode == VALMEBEX.BelneLio.Signalling.ConcurrencyMode.High)
			{
				lock (VALMEBEX.BelneLio.Signalling.Publisher.RequestUrlCacheLock)
				{
					foundRequestUrl = VALMEBEX.BelneLio.Signalling.Publisher.RequestUrlCache.TryGetValue(requestUrl, out finalRequestUrl);
				}
			}

			// The lookup and the store hold the lock separately, so two threads may build the same
			// URL at once; the later write replaces the earlier one.
			if (!foundRequestUrl)
			{
				finalRequestUrl = requestUrl;
				finalRequestUrl = VALMEBEX.BelneLio.HttpTransfer.AddQueryToUrl(finalRequestUrl, "src", HttpWebRequestTransfer.GetPlatformCode());
				finalRequestUrl = VALMEBEX.BelneLio.HttpTransfer.AddQueryToUrl(finalRequestUrl, "AspxAutoDetectCookieSupport", "1");

				if (this.ConcurrencyMode == VALMEBEX.BelneLio.Signalling.ConcurrencyMode.High)
				{
					lock (VALMEBEX.BelneLio.Signalling.Publisher.RequestUrlCacheLock)
					{
						VALMEBEX.BelneLio.Signalling.Publisher.RequestUrlCache[requestUrl] = finalRequestUrl;
					}
				}
			}

			return finalRequestUrl;
		}

		private void RaiseEvent<T>(Action2<Publisher, T> eventMethod, T args) where T : PublisherArgs
		{
			// Publisher is set before the handler check, so the args carry their sender even when
			// no handler is attached.
			args.Publisher = this;

			if (eventMethod != null)
			{
				eventMethod(this, args);
			}
		}

		/// <summary>
		/// Returns false when any handler set Cancel, and true when there are no handlers.
		/// </summary>
		private bool RaiseRequestEvent<T>(Action2<Publisher, T> eventMethod, T args) where T : PublisherRequestArgs
		{
			this.RaiseEvent(eventMethod, args);
			return (!args.Cancel);
		}

		private void RaiseResponseEvent<T>(Action2<Publisher, T> eventMethod, T args, PublisherResponse response) where T : PublisherResponseArgs
		{
			// The exception is copied onto the args before raising, so handlers can tell failure
			// from success without the PublisherResponse.
			args.Exception = response.Exception;
			this.RaiseEvent(eventMethod, args);
		}
	}

	/// <summary>
	/// Base for every Publisher event argument; RaiseEvent fills in the sending Publisher.
	/// </summary>
	internal abstract class PublisherArgs
	{
		protected PublisherArgs() : base()
		{
		}

		public Publisher Publisher
		{
			get;
			set;
		}
	}

	/// <summary>
	/// Given to OnPublishRequest with the publications about to be sent.
	/// </summary>
	internal class PublisherPublishRequestArgs : PublisherRequestArgsGeneric<VALMEBEX.BelneLio.Signalling.Publication>
	{
		public PublisherPublishRequestArgs(Publication[] requests) : base(requests)
		{
		}
	}

	/// <summary>
	/// Given to OnPublishResponse, pairing the sent publications with the replies, which are null
	/// after a failed send.
	/// </summary>
	internal class PublisherPublishResponseArgs : PublisherResponseArgsGeneric<VALMEBEX.BelneLio.Signalling.Publication>
	{
		public PublisherPublishResponseArgs(Publication[] requests, Publication[] responses) : base(requests, responses)
		{
		}
	}
}
