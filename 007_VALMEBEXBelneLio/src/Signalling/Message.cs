/*
 * Models one Bayeux-style signalling message and converts it to and from JSON and a
 * length-prefixed binary form. The core Bayeux members are plain fields. Values such as the stream
 * id, auth token, tag and server actions live as JSON inside the inherited extensions, and each
 * setter in this class marks the message dirty. The message type, and for service or ordinary
 * channels the channel list, are derived from the Bayeux channel. ToJson and FromJson map members
 * to JSON keys. ToBinary takes the payload out of the JSON through ToJsonNoData and frames JSON
 * and payload bytes together, and the Multiple variants frame a count followed by length-prefixed
 * messages.
 */
using System;
using System.Collections.Generic;
using System.Linq;

#pragma warning disable 1591

namespace VALMEBEX.BelneLio.Signalling
{
    [Serializable]
    internal class Message : MessageBase
    {
        private string _Id = null;
        private string _ClientId = null;
        /// <summary>
        /// Holds whatever Extensible.SharedSetChannel or SharedSetChannels returned; Channel and
        /// Channels read it back through the matching shared getters.
        /// </summary>
        private string[] _Channels = null;
        private string _BayeuxChannel = null;
        private Advice _Advice = null;
        /// <summary>
        /// NotSet means no connection type: ToJson omits the key in that case, and
        /// DeserializeConnectionType maps any unknown name back to it.
        /// </summary>
        private ConnectionType _ConnectionType = ConnectionType.NotSet;
        private ConnectionType[] _SupportedConnectionTypes = null;
        private string _MinimumVersion = null;
        private string _Version = null;
        /// <summary>
        /// Per-instance lock that serializes ToJsonNoData calls on this message only; other reads
        /// and writes of the data do not take it.
        /// </summary>
        private readonly object ToJsonNoDataLock = new object();

        /// <summary>
        /// FromJson uses this constructor and then fills members one key at a time with Validate
        /// switched off.
        /// </summary>
        internal Message()
            : base()
        {
            _ConnectionType = ConnectionType.NotSet;
        }

        public Message(string bayeuxChannel)
            : this()
        {
            // Validation is off while the Bayeux channel is assigned, because the BayeuxChannel
            // setter also sets Channel, and Channel passes Validate on to
            // Extensible.SharedSetChannel; it is switched back on afterward.
            Validate = false;
            BayeuxChannel = bayeuxChannel;
            Validate = true;
        }

        public string Id
        {
            get { return _Id; }
            set
            {
                _Id = value;
                IsDirty = true;
            }
        }

        public string ClientId
        {
            get { return _ClientId; }
            set
            {
                _ClientId = value;
                IsDirty = true;
            }
        }

        /// <summary>
        /// Extension-backed property: the value is stored as serialized JSON under a named
        /// extension, so it travels inside the "ext" key rather than under a key of its own.
        /// </summary>
        public string StreamId
        {
            get { return JsonSerializer.DeserializeString(GetExtensionValueJson(Extensible.StreamIdExtensionName)); }
            set
            {
                SetExtensionValueJson(Extensible.StreamIdExtensionName, JsonSerializer.SerializeString(value), false);
                IsDirty = true;
            }
        }

        public string AuthToken
        {
            get { return JsonSerializer.DeserializeString(GetExtensionValueJson(Extensible.AuthTokenExtensionName)); }
            set
            {
                SetExtensionValueJson(Extensible.AuthTokenExtensionName, JsonSerializer.SerializeString(value), false);
                IsDirty = true;
            }
        }

        public string UserId
        {
            get { return JsonSerializer.DeserializeString(GetExtensionValueJson(Extensible.UserIdExtensionName)); }
            set
            {
                SetExtensionValueJson(Extensible.UserIdExtensionName, JsonSerializer.SerializeString(value), false);
                IsDirty = true;
            }
        }

        public string DeviceId
        {
            get { return JsonSerializer.DeserializeString(GetExtensionValueJson(Extensible.DeviceIdExtensionName)); }
            set
            {
                SetExtensionValueJson(Extensible.DeviceIdExtensionName, JsonSerializer.SerializeString(value), false);
                IsDirty = true;
            }
        }

        /// <summary>
        /// Channel and Channels share _Channels, so setting either one replaces the whole list;
        /// Validate decides whether the shared setter checks the names.
        /// </summary>
        public string Channel
        {
            get { return Extensible.SharedGetChannel(_Channels); }
            set
            {
                _Channels = Extensible.SharedSetChannel(value, Validate);
                IsDirty = true;
            }
        }

        public string[] Channels
        {
            get { return Extensible.SharedGetChannels(_Channels); }
            set
            {
                _Channels = Extensible.SharedSetChannels(value, Validate);
                IsDirty = true;
            }
        }

        /// <summary>
        /// Tag never yields null: a missing extension reads as an empty string, and a null
        /// assignment is stored as an empty string.
        /// </summary>
        public string Tag
        {
            get { return JsonSerializer.DeserializeString(GetExtensionValueJson(Extensible.TagExtensionName)) ?? string.Empty; }
            set
            {
                SetExtensionValueJson(Extensible.TagExtensionName, JsonSerializer.SerializeString(value ?? string.Empty), false);
                IsDirty = true;
            }
        }

        /// <summary>
        /// Null means the extension is absent; MessageRequestArgs.IsBinary treats only an explicit
        /// true as disabling binary sending.
        /// </summary>
        public bool? DisableBinary
        {
            get { return JsonSerializer.DeserializeBoolean(GetExtensionValueJson(Extensible.DisableBinaryExtensionName)); }
            set
            {
                SetExtensionValueJson(Extensible.DisableBinaryExtensionName, JsonSerializer.SerializeBoolean(value), false);
                IsDirty = true;
            }
        }

        public bool? Acknowledgement
        {
            get { return JsonSerializer.DeserializeBoolean(GetExtensionValueJson(Extensible.AcknowledgementExtensionName)); }
            set
            {
                SetExtensionValueJson(Extensible.AcknowledgementExtensionName, JsonSerializer.SerializeBoolean(value), false);
                IsDirty = true;
            }
        }

        public Message[] ServerActions
        {
            get
            {
                // Server actions are nested messages kept as a JSON array inside an extension;
                // absent or empty content, or a parse that yields null, returns null rather than
                // an empty array.
                string serverActionsJson = GetExtensionValueJson(Extensible.ServerActionsExtensionName);
                if (!string.IsNullOrEmpty(serverActionsJson))
                {
                    Message[] messages = FromJsonArray(serverActionsJson);
                    if (messages != null)
                    {
                        return messages;
                    }
                }
                return null;
            }
            set
            {
                SetExtensionValueJson(Extensible.ServerActionsExtensionName, ToJsonArray(value), false);
                IsDirty = true;
            }
        }

        #region Derived Properties

        public bool IsEndpointTypeClient
        {
            // A client id counts as a client endpoint only if it contains a slash; a null id
            // yields false.
            get { return ClientId != null && ClientId.Contains("/"); }
        }

        public bool IsConnectionStatsReport
        {
            // Plain substring test on the data JSON. On a binary message, reading DataJson
            // Base64-encodes the bytes and caches the result in _DataJson.
            get { return DataJson != null && DataJson.Contains(EventType.ConnectionStats); }
        }

        #endregion

        #region Bayeux-Provided Properties

        public MessageType Type
        {
            // Recomputed from BayeuxChannel on every read, so changing the Bayeux channel changes
            // the result of every Is check below.
            get { return MetaChannels.GetMessageType(BayeuxChannel); }
        }

        public string BayeuxChannel
        {
            get { return _BayeuxChannel; }
            set
            {
                _BayeuxChannel = value;

                // Service channels are converted before they are stored as Channel, ordinary
                // channels are copied unchanged, and meta channels leave the existing Channels
                // list untouched.
                if (MetaChannels.IsServiceChannel(value))
                {
                    Channel = MetaChannels.ConvertChannelFromServiced(value);
                }
                else if (!MetaChannels.IsMetaChannel(value))
                {
                    Channel = value;
                }

                IsDirty = true;
            }
        }

        public Advice Advice
        {
            get { return _Advice; }
            set
            {
                _Advice = value;
                IsDirty = true;
            }
        }

        #endregion

        #region Handshake-Specific Properties

        public ConnectionType ConnectionType
        {
            get { return _ConnectionType; }
            set
            {
                _ConnectionType = value;
                IsDirty = true;
            }
        }

        public ConnectionType[] SupportedConnectionTypes
        {
            get { return _SupportedConnectionTypes; }
            set
            {
                _SupportedConnectionTypes = value;
                IsDirty = true;
            }
        }

        public string MinimumVersion
        {
            get { return _MinimumVersion; }
            set
            {
                _MinimumVersion = value;
                IsDirty = true;
            }
        }

        public string Version
        {
            get { return _Version; }
            set
            {
                _Version = value;
                IsDirty = true;
            }
        }

        #endregion

        #region Connect-Specific Properties

        public int? ServerTimeout
        {
            get { return JsonSerializer.DeserializeInteger(GetExtensionValueJson(Extensible.ServerTimeoutExtensionName)); }
            set
            {
                SetExtensionValueJson(Extensible.ServerTimeoutExtensionName, JsonSerializer.SerializeInteger(value), false);
                IsDirty = true;
            }
        }

        #endregion

        #region Custom Properties

        public RemoteClient RemoteClient
        {
            // Each read parses the extension JSON again through RemoteClient.FromJson.
            get { return RemoteClient.FromJson(GetExtensionValueJson(Extensible.RemoteClientExtensionName)); }
            set
            {
                SetExtensionValueJson(Extensible.RemoteClientExtensionName, RemoteClient.ToJson(value), false);
                IsDirty = true;
            }
        }

        #endregion

        #region Methods

        public bool IsSubscribingTo(string channel)
        {
            // True only for a subscribe message whose list holds the exact string; Contains uses
            // the default string comparer, so the match is ordinal and case-sensitive.
            return Type == MessageType.Subscribe && Channels != null && Channels.Contains<string>(channel);
        }

        public bool IsUnsubscribingFrom(string channel)
        {
            return Type == MessageType.Unsubscribe && Channels != null && Channels.Contains<string>(channel);
        }

        public bool IsConnect()
        {
            return Type == MessageType.Connect;
        }

        public bool IsDisconnect()
        {
            return Type == MessageType.Disconnect;
        }

        public bool IsBind()
        {
            return Type == MessageType.Bind;
        }

        public bool IsUnbind()
        {
            return Type == MessageType.Unbind;
        }

        public bool IsSubscribe()
        {
            return Type == MessageType.Subscribe;
        }

        public bool IsUnsubscribe()
        {
            return Type == MessageType.Unsubscribe;
        }

        public bool IsService()
        {
            return Type == MessageType.Service;
        }

        public bool IsPublish()
        {
            return Type == MessageType.Publish;
        }

        public bool IsStream()
        {
            return Type == MessageType.Stream;
        }

        /// <summary>
        /// Produces the message JSON without the "data" key and returns the payload through the out
        /// parameters: as bytes when IsBinary is true, otherwise as JSON. The payload is cleared,
        /// ToJson runs and the payload is put back, so the message is briefly without data and ends
        /// up marked dirty.
        /// </summary>
        private string ToJsonNoData(out byte[] dataBytes, out string dataJson)
        {
            lock (ToJsonNoDataLock)
            {
                if (IsBinary)
                {
                    // Setting DataBytes to null also clears _DataJson, so ToJson writes no data.
                    // Restoring only the bytes drops any cached Base64 JSON, which the DataJson
                    // getter rebuilds on demand.
                    dataBytes = DataBytes;
                    dataJson = null;
                    DataBytes = null;

                    string json = ToJson();

                    DataBytes = dataBytes;

                    return json;
                }
                else
                {
                    dataBytes = null;
                    dataJson = DataJson;
                    DataJson = null;

                    string json = ToJson();

                    // Restoring through the setter runs the JSON validity check again when
                    // Validate is on.
                    DataJson = dataJson;

                    return json;
                }
            }
        }

        public string ToJson()
        {
            return Message.ToJson(this);
        }

        public static string ToJson(Message message)
        {
            // Only members that are set are written: null members are skipped, ConnectionType is
            // skipped when NotSet, "successful" appears only when true, and "ext" appears only
            // when there is at least one extension.
            return JsonSerializer.SerializeObjectFast<Message>(message, delegate(Message obj, Dictionary<string, string> jsonObject)
            {
                if (obj.ClientId != null)
                {
                    jsonObject["clientId"] = JsonSerializer.SerializeString(obj.ClientId);
                }
                if (obj.Timestamp != null)
                {
                    jsonObject["timestamp"] = SerializeTimestamp(obj.Timestamp);
                }
                if (obj.Advice != null)
                {
                    jsonObject["advice"] = Signalling.Advice.ToJson(obj.Advice);
                }
                if (obj.BayeuxChannel != null)
                {
                    jsonObject["channel"] = JsonSerializer.SerializeString(obj.BayeuxChannel);
                }
                if (obj.ConnectionType != ConnectionType.NotSet)
                {
                    jsonObject["connectionType"] = Message.SerializeConnectionType(obj.ConnectionType);
                }
                if (obj.DataJson != null)
                {
                    // DataJson is embedded raw, not quoted, so it has to be JSON already; for
                    // binary messages the getter supplies a quoted Base64 string.
                    jsonObject["data"] = JsonSerializer.SerializeRaw(obj.DataJson);
                }
                if (obj.Error != null)
                {
                    jsonObject["error"] = JsonSerializer.SerializeString(obj.Error);
                }
                if (obj.RedirectUrl != null)
                {
                    jsonObject["redirectUrl"] = JsonSerializer.SerializeString(obj.RedirectUrl);
                }
                if (obj.StreamRedirectUrl != null)
                {
                    jsonObject["streamRedirectUrl"] = JsonSerializer.SerializeString(obj.StreamRedirectUrl);
                }
                if (obj.Extensions.Count > 0)
                {
                    // Every extension-backed property above, such as StreamId, AuthToken, Tag and
                    // ServerActions, is written here.
                    jsonObject["ext"] = Signalling.Extensions.ToJson(obj.Extensions);
                }
                if (obj.Id != null)
                {
                    jsonObject["id"] = JsonSerializer.SerializeString(obj.Id);
                }
                if (obj.MinimumVersion != null)
                {
                    jsonObject["minimumVersion"] = JsonSerializer.SerializeString(obj.MinimumVersion);
                }
                if (obj.Channels != null)
                {
                    // The channel list is written as "subscription" only for subscribe and
                    // unsubscribe messages; other types rely on the "channel" key alone.
                    if (obj.Type == MessageType.Subscribe || obj.Type == MessageType.Unsubscribe)
                    {
                        jsonObject["subscription"] = JsonSerializer.SerializeStringArray(obj.Channels);
                    }
                }
                if (obj.Successful)
                {
                    jsonObject["successful"] = JsonSerializer.SerializeBoolean(obj.Successful);
                }
                if (obj.SupportedConnectionTypes != null)
                {
                    jsonObject["supportedConnectionTypes"] = Message.SerializeConnectionTypeArray(obj.SupportedConnectionTypes);
                }
                if (obj.Version != null)
                {
                    jsonObject["version"] = JsonSerializer.SerializeString(obj.Version);
                }
            });
        }

        public static Message FromJson(string messageJson)
        {
            return JsonSerializer.DeserializeObjectFast<Message>(messageJson, () =>
            {
                return new Message();
            }, delegate(Message obj, string name, string valueJson)
            {
                // Each recognized key is applied through the property setters with Validate off,
                // so channel names and data JSON are accepted unchecked; Validate is switched back
                // on after every key. Unknown keys are ignored.
                obj.Validate = false;
                switch (name)
                {
                    case "advice":
                        obj.Advice = Signalling.Advice.FromJson(valueJson);
                        break;
                    case "channel":
                        // Assigning BayeuxChannel can also replace Channels unless the channel is
                        // a meta channel, so key order matters when "subscription" is also
                        // present.
                        obj.BayeuxChannel = JsonSerializer.DeserializeString(valueJson);
                        break;
                    case "clientId":
                        obj.ClientId = JsonSerializer.DeserializeString(valueJson);
                        break;
                    case "connectionType":
                        obj.ConnectionType = Message.DeserializeConnectionType(valueJson);
                        break;
                    case "data":
                        obj.DataJson = JsonSerializer.DeserializeRaw(valueJson);
                        break;
                    case "error":
                        obj.Error = JsonSerializer.DeserializeString(valueJson);
                        break;
                    case "redirectUrl":
                        obj.RedirectUrl = JsonSerializer.DeserializeString(valueJson);
                        break;
                    case "streamRedirectUrl":
                        obj.StreamRedirectUrl = JsonSerializer.DeserializeString(valueJson);
                        break;
                    case "ext":
                        obj.Extensions = Signalling.Extensions.FromJson(valueJson);
                        break;
                    case "id":
                        obj.Id = JsonSerializer.DeserializeString(valueJson);
                        break;
                    case "minimumVersion":
                        obj.MinimumVersion = JsonSerializer.DeserializeString(valueJson);
                        break;
                    case "subscription":
                        // Accepts either an array or a single string; a null or empty single
                        // string leaves Channels unchanged.
                        if (valueJson.StartsWith("["))
                        {
                            obj.Channels = JsonSerializer.DeserializeStringArray(valueJson);
                        }
                        else
                        {
                            string channel = JsonSerializer.DeserializeString(valueJson);
                            if (!string.IsNullOrEmpty(channel))
                            {
                                obj.Channels = new string[] { channel };
                            }
                        }
                        break;
                    case "successful":
                        // A missing or null boolean reads as false.
                        obj.Successful = JsonSerializer.DeserializeBoolean(valueJson).GetValueOrDefault();
                        break;
                    case "supportedConnectionTypes":
                        obj.SupportedConnectionTypes = Message.DeserializeConnectionTypeArray(valueJson);
                        break;
                    case "timestamp":
                        // DeserializeTimestamp falls back to the current UTC time on text it
                        // cannot parse, so a present key always yields a non-null Timestamp.
                        obj.Timestamp = new DateTime?(DeserializeTimestamp(valueJson));
                        break;
                    case "version":
                        obj.Version = JsonSerializer.DeserializeString(valueJson);
                        break;
                }
                obj.Validate = true;
            });
        }

        /// <summary>
        /// Maps each listed connection type to its wire name; NotSet and any other value leave the
        /// name null before it is serialized.
        /// </summary>
        private static string SerializeConnectionType(ConnectionType connectionType)
        {
            string connectionTypeClear = null;
            switch (connectionType)
            {
                case ConnectionType.LongPolling:
                    connectionTypeClear = "long-polling";
                    break;
                case ConnectionType.CallbackPolling:
                    connectionTypeClear = "callback-polling";
                    break;
                case ConnectionType.WebSocket:
                    connectionTypeClear = "websocket";
                    break;
                case ConnectionType.IFrame:
                    connectionTypeClear = "iframe";
                    break;
                case ConnectionType.Flash:
                    connectionTypeClear = "flash";
                    break;
            }
            return JsonSerializer.SerializeString(connectionTypeClear);
        }

        private static ConnectionType DeserializeConnectionType(string connectionTypeJson)
        {
            string connectionTypeClear = JsonSerializer.DeserializeString(connectionTypeJson);

            // Any other name, including null, maps to NotSet.
            switch (connectionTypeClear)
            {
                case "long-polling":
                    {
                        return ConnectionType.LongPolling;
                    }
                case "callback-polling":
                    {
                        return ConnectionType.CallbackPolling;
                    }
                case "websocket":
                    {
                        return ConnectionType.WebSocket;
                    }
                case "iframe":
                    {
                        return ConnectionType.IFrame;
                    }
                case "flash":
                    {
                        return ConnectionType.Flash;
                    }
                default:
                    {
                        return ConnectionType.NotSet;
                    }
            }
        }

        /// <summary>
        /// Joins the individually serialized names with commas inside brackets, so LongPolling and
        /// WebSocket become ["long-polling","websocket"]. The array has to be non-null; ToJson
        /// calls this only in that case.
        /// </summary>
        private static string SerializeConnectionTypeArray(ConnectionType[] connectionTypes)
        {
            string[] connectionTypeJsons = new string[connectionTypes.Length];
            for (int i = 0; i < connectionTypes.Length; i++)
            {
                connectionTypeJsons[i] = SerializeConnectionType(connectionTypes[i]);
            }
            return "[" + string.Join(",", connectionTypeJsons) + "]";
        }

        private static ConnectionType[] DeserializeConnectionTypeArray(string connectionTypesJson)
        {
            // Anything that is not bracketed text of at least two characters, including the
            // literal null, returns null.
            if (string.IsNullOrEmpty(connectionTypesJson) || connectionTypesJson == "null" || connectionTypesJson.Length < 2
                || connectionTypesJson[0] != '[' || connectionTypesJson[connectionTypesJson.Length - 1] != ']')
            {
                return null;
            }

            // The brackets are stripped and the rest is split on commas, so each element is parsed
            // as its own JSON string; this depends on connection type names containing no commas.
            connectionTypesJson = connectionTypesJson.Substring(1, connectionTypesJson.Length - 2);
            string[] connectionTypeJsons = connectionTypesJson.Split(',');
            ConnectionType[] connectionTypes = new ConnectionType[connectionTypeJsons.Length];
            for (int i = 0; i < connectionTypeJsons.Length; i++)
            {
                connectionTypes[i] = DeserializeConnectionType(connectionTypeJsons[i]);
            }

            return connectionTypes;
        }

        public static string ToJsonArray(Message[] messages)
        {
            // Each element goes through the static ToJson, so array items follow the same key
            // rules as single messages.
            return JsonSerializer.SerializeObjectArray<Message>(messages, new Function1<Message, string>(Message.ToJson));
        }

        public static Message[] FromJsonArray(string messagesJson)
        {
            List<Message> list = JsonSerializer.DeserializeObjectArray<Message>(messagesJson, new Function1<string, Message>(Message.FromJson));
            // A null list from the array parser is passed on as null rather than as an empty
            // array.
            if (list == null)
            {
                return null;
            }
            return list.ToArray();
        }

        public byte[] ToBinary()
        {
            return Message.ToBinary(this);
        }

        public static byte[] ToBinary(Message message)
        {
            byte[] dataBytes = null;
            string dataJson = null;
            // Only byte payloads can be framed, so a message whose data is absent or JSON-only
            // throws; the exception text includes that JSON when there is some.
            string messageJson = message.ToJsonNoData(out dataBytes, out dataJson);
            if (dataBytes == null)
            {
                if (dataJson == null)
                {
                    throw new Exception("Message data bytes cannot be null.");
                }
                throw new Exception(string.Format("Message data bytes cannot be null (JSON: {0}).", dataJson));
            }
            else
            {
                if (messageJson == null)
                {
                    throw new Exception("Message JSON cannot be null.");
                }
                byte[] messageJsonUtf8Encoded = Utf8.Encode(messageJson);
                // Frame layout: a 4-byte JSON length, a 4-byte payload length, the UTF-8 JSON,
                // then the payload. For 10 JSON bytes and 3 payload bytes the frame is 8 + 10 + 3
                // = 21 bytes.
                byte[] messageBytes = new byte[8 + messageJsonUtf8Encoded.Length + dataBytes.Length];
                int messageBytesIndex = 0;
                BitAssistant.Copy(Message.IntToBytes(messageJsonUtf8Encoded.Length), 0, messageBytes, messageBytesIndex, 4);
                messageBytesIndex += 4;
                BitAssistant.Copy(Message.IntToBytes(dataBytes.Length), 0, messageBytes, messageBytesIndex, 4);
                messageBytesIndex += 4;
                BitAssistant.Copy(messageJsonUtf8Encoded, 0, messageBytes, messageBytesIndex, messageJsonUtf8Encoded.Length);
                messageBytesIndex += messageJsonUtf8Encoded.Length;
                BitAssistant.Copy(dataBytes, 0, messageBytes, messageBytesIndex, dataBytes.Length);
                messageBytesIndex += dataBytes.Length;

                return messageBytes;
            }
        }

        public static Message FromBinary(byte[] bytes)
        {
            return Message.FromBinary(bytes, 0);
        }

        /// <summary>
        /// Reads the layout ToBinary writes, starting at offset. Returns null when a length prefix
        /// is missing or negative, or when a length runs past the end of the array. Bytes after the
        /// payload are not examined.
        /// </summary>
        public static Message FromBinary(byte[] bytes, int offset)
        {
            int messageJsonUtf8EncodedLength = Message.BytesToInt(bytes, offset);
            if (messageJsonUtf8EncodedLength < 0)
            {
                return null;
            }
            offset += 4;
            int messageDataBytesLength = Message.BytesToInt(bytes, offset);
            if (messageDataBytesLength < 0)
            {
                return null;
            }
            offset += 4;
            // The length is compared with the remaining byte count instead of being added to
            // offset, so a very large length cannot overflow the check.
            if (messageJsonUtf8EncodedLength > bytes.Length - offset)
            {
                return null;
            }
            byte[] messageJsonUtf8Encoded = BitAssistant.SubArray(bytes, offset, messageJsonUtf8EncodedLength);
            offset += messageJsonUtf8EncodedLength;
            if (messageDataBytesLength > bytes.Length - offset)
            {
                return null;
            }
            byte[] dataBytes = BitAssistant.SubArray(bytes, offset, messageDataBytesLength);
            offset += messageDataBytesLength;

            string messageJsonUtf8Decoded = Utf8.Decode(messageJsonUtf8Encoded, 0, messageJsonUtf8Encoded.Length);
            Message message = Message.FromJson(messageJsonUtf8Decoded);
            // Assigning DataBytes clears _DataJson, so any "data" key that was in the JSON gives
            // way to the framed bytes.
            message.DataBytes = dataBytes;

            return message;
        }

        public static byte[] ToBinaryMultiple(Message[] messages)
        {
            // Starts at 4 for the count prefix and adds 4 plus each frame's length; two 21-byte
            // frames give 4 + 2 × 25 = 54 bytes. ToBinary throws on a non-binary message, so one
            // such message fails the whole batch.
            int multipleMessageBytesLength = 4;
            List<byte[]> messageByteArrays = new List<byte[]>();
            foreach (var message in messages)
            {
                byte[] messageByteArray = Message.ToBinary(message);
                messageByteArrays.Add(messageByteArray);
                multipleMessageBytesLength += 4 + messageByteArray.Length;
            }

            byte[] multipleMessageBytes = new byte[multipleMessageBytesLength];
            int multipleMessageBytesIndex = 0;
            BitAssistant.Copy(Message.IntToBytes(messageByteArrays.Count), 0, multipleMessageBytes, multipleMessageBytesIndex, 4);
            multipleMessageBytesIndex += 4;
            foreach (var messageByteArray in messageByteArrays)
            {
                BitAssistant.Copy(Message.IntToBytes(messageByteArray.Length), 0, multipleMessageBytes, multipleMessageBytesIndex, 4);
                multipleMessageBytesIndex += 4;
                BitAssistant.Copy(messageByteArray, 0, multipleMessageBytes, multipleMessageBytesIndex, messageByteArray.Length);
                multipleMessageBytesIndex += messageByteArray.Length;
            }

            return multipleMessageBytes;
        }

        public static Message[] FromBinaryMultiple(byte[] bytes)
        {
            int index = 0;
            // Any malformed part makes the whole result an empty array; partial results are never
            // returned.
            int messageCount = Message.BytesToInt(bytes, index);
            if (messageCount < 0)
            {
                return new Message[0];
            }
            index += 4;
            // Each message needs at least its 4-byte length prefix, so a count larger than the
            // remaining bytes divided by 4 cannot fit.
            if (messageCount > (bytes.Length - index) / 4)
            {
                return new Message[0];
            }
            Message[] messages = new Message[messageCount];
            for (int i = 0; i < messageCount; i++)
            {
                int messageLength = Message.BytesToInt(bytes, index);
                if (messageLength < 0)
                {
                    return new Message[0];
                }
                index += 4;
                if (messageLength > bytes.Length - index)
                {
                    return new Message[0];
                }
                // FromBinary reads its own length prefixes from index; the outer messageLength
                // only decides where the next message starts.
                Message message = Message.FromBinary(bytes, index);
                if (message == null)
                {
                    return new Message[0];
                }
                index += messageLength;
                messages[i] = message;
            }

            return messages;
        }

        private static byte[] IntToBytes(int i)
        {
            // BytesToInt passes the same false argument to Binary, so writing and reading use the
            // same byte order.
            return Binary.ToBytes32(i, false);
        }

        private static int BytesToInt(byte[] bytes, int index)
        {
            // Returns -1 when fewer than four bytes remain, which callers handle like any other
            // negative length; a 32-bit value with its top bit set also comes out negative after
            // the cast.
            if (bytes.Length < index + 4)
            {
                return -1;
            }
            return (int)Binary.FromBytes32(bytes, index, false);
        }

        private static string SerializeRemoteClientTable(Dictionary<string, RemoteClient[]> remoteClients)
        {
            return JsonSerializer.SerializeObject<Dictionary<string, RemoteClient[]>>(remoteClients, delegate(Dictionary<string, RemoteClient[]> rc, Dictionary<string, string> jsonObject)
            {
                foreach (string key in remoteClients.Keys)
                {
                    jsonObject[key] = RemoteClient.ToJsonArray(remoteClients[key]);
                }
            });
        }

        private static Dictionary<string, RemoteClient[]> DeserializeRemoteClientTable(string remoteClientsJson)
        {
            return JsonSerializer.DeserializeObject<Dictionary<string, RemoteClient[]>>(remoteClientsJson, delegate
            {
                return new Dictionary<string, RemoteClient[]>();
            }, delegate(Dictionary<string, RemoteClient[]> remoteClient, string name, string valueJson)
            {
                remoteClient[name] = RemoteClient.FromJsonArray(valueJson);
            });
        }

        #endregion
    }
}
