using System;
using System.Collections.Generic;
using System.Linq;

namespace VALMEBEX.BelneLio
{
	/// <summary>
	/// Represents the information about a connection for a particular <see cref="Client" />.
	/// </summary>
	public class ConnectionInfo : Info
	{
		/// <summary>
		/// Indicates whether or not the <see cref="Connection" /> uses SIP.
		/// </summary>
		public bool IsSip => ClientProtocol == ClientInfo.ProtocolSip;
		/// <summary>
		/// Gets or sets the <see cref="Channel.ApplicationId" /> of the <see cref="Channel" /> associated with the connection.
		/// </summary>
		public string ApplicationId { get; set; }

		/// <summary>
		/// Gets or sets the <see cref="Channel.Id" /> of the <see cref="Channel" /> associated with the connection.
		/// </summary>
		public string ChannelId { get; set; }

		/// <summary>
		/// Gets or sets the <see cref="Client.UserId" />.
		/// </summary>
		public string UserId { get; set; }

		/// <summary>
		/// Gets or sets the <see cref="Client.UserAlias" />.
		/// </summary>
		public string UserAlias { get; set; }

		/// <summary>
		/// Gets or sets the <see cref="Client.DeviceId" />.
		/// </summary>
		public string DeviceId { get; set; }

		/// <summary>
		/// Gets or sets the <see cref="Client.DeviceAlias" />.
		/// </summary>
		public string DeviceAlias { get; set; }

		/// <summary>
		/// Gets or sets the <see cref="Client.Id" />.
		/// </summary>
		public string ClientId { get; set; }

		/// <summary>
		/// Gets or sets the <see cref="Client.Tag" />.
		/// </summary>
		public string ClientTag { get; set; }

		/// <summary>
		/// Gets or sets the <see cref="Client.Roles" />.
		/// </summary>
		public string[] ClientRoles { get; set; }

		/// <summary>
		/// Gets or sets the <see cref="Client.Protocol" />.
		/// </summary>
		public string ClientProtocol { get; set; }

		/// <summary>
		/// Gets or sets the <see cref="Client.ExternalId" />.
		/// </summary>
		public string ExternalId { get; set; }

		/// <summary>
		/// Gets or sets the <see cref="Connection.State" />.
		/// </summary>
		public string State { get; set; }

		/// <summary>
		/// Gets or sets the <see cref="Connection.Tag" />.
		/// </summary>
		public string Tag { get; set; }

		/// <summary>
		/// Gets or sets the layout zone of the connection.
		/// </summary>
		public string LayoutZone { get; set; }

		/// <summary>
		/// Gets or sets the layout priority of the connection.
		/// </summary>
		public int? LayoutPriority { get; set; }

		/// <summary>
		/// Gets or sets the type of the connection.
		/// </summary>
		public string Type { get; set; }

		/// <summary>
		/// Gets or sets whether the connection is recording or not.
		/// </summary>
		public bool Recording { get; set; }

		/// <summary>
		/// Gets or sets the recording mode of the connection.
		/// </summary>
		public string RecordingMode { get; set; }

		/// <summary>
		/// Gets or sets the recording tag of the connection.
		/// </summary>
		public string RecordingTag { get; set; }

		/// <summary>
		/// Gets or sets the <see cref="Error" />, if any, associated with the connection.
		/// </summary>
		public Error Error { get; set; }

		/// <summary>
		/// Gets or sets the <see cref="Connection.MediaId" />.
		/// </summary>
		public string MediaId { get; set; }

		/// <summary>
		/// Gets or sets whether the connection uses web sockets for media.
		/// </summary>
		public bool UseWebSocketsForMedia { get; set; }

		/// <summary>
		/// Gets or sets the remote connection ID.
		/// </summary>
		public string RemoteConnectionId { get; set; }

		/// <summary>
		/// Gets or sets the remote media ID.
		/// </summary>
		public string RemoteMediaId { get; set; }

		/// <summary>
		/// Gets or sets whether or not the remote video is muted.
		/// </summary>
		public bool RemoteVideoMuted { get; set; }

		/// <summary>
		/// Gets or sets whether or not the remote audio is muted.
		/// </summary>
		public bool RemoteAudioMuted { get; set; }

		/// <summary>
		/// Gets or sets the first audio stream.
		/// </summary>
		public MediaStreamInfo AudioStream { get => Utility.FirstOrDefault<MediaStreamInfo>(AudioStreams); set => AudioStreams = value == null ? null : new MediaStreamInfo[] { value }; }

		/// <summary>
		/// Gets or sets the audio streams.
		/// </summary>
		public MediaStreamInfo[] AudioStreams { get; set; }

		/// <summary>
		/// Gets or sets the first video stream.
		/// </summary>
		public MediaStreamInfo VideoStream { get => Utility.FirstOrDefault<MediaStreamInfo>(VideoStreams); set => VideoStreams = value == null ? null : new MediaStreamInfo[] { value }; }

		/// <summary>
		/// Gets or sets the video streams.
		/// </summary>
		public MediaStreamInfo[] VideoStreams { get; set; }

		/// <summary>
		/// Gets or sets the data stream.
		/// </summary>
		public DataStreamInfo DataStream { get; set; }

		/// <summary>
		/// Gets or sets the transports.
		/// </summary>
		public TransportInfo[] Transports { get; set; }

		/// <summary>
		/// Indicates if the connection has audio enabled.
		/// </summary>
		public bool HasAudio { get => this.AudioStream != null; }

		/// <summary>
		/// Indicates if the connection has video enabled.
		/// </summary>
		public bool HasVideo { get => this.VideoStream != null; }

		/// <summary>
		/// Indicates if the connection has data enabled.
		/// </summary>
		public bool HasData { get => this.DataStream != null; }

		/// <summary>
		/// Gets or sets whether or not the local audio of the <see cref="Connection" /> is muted.
		/// </summary>
		public bool LocalAudioMuted { get => this.AudioStream?.SendMuted ?? false; private set { if (this.AudioStream == null) this.AudioStream = new MediaStreamInfo(); this.AudioStream.SendMuted = value; } }

		/// <summary>
		/// Gets or sets whether or not the local video of the <see cref="Connection" /> is muted.
		/// </summary>
		public bool LocalVideoMuted { get => this.VideoStream?.SendMuted ?? false; private set { if (this.VideoStream == null) this.VideoStream = new MediaStreamInfo(); this.VideoStream.SendMuted = value; } }

		/// <summary>
		/// Gets or sets whether or not the local audio of the <see cref="Connection" /> is unmute disabled.
		/// </summary>
		public bool LocalAudioUnmuteDisabled { get => this.AudioStream?.SendUnmuteDisabled ?? false; private set { if (this.AudioStream == null) this.AudioStream = new MediaStreamInfo(); this.AudioStream.SendUnmuteDisabled = value; } }

		/// <summary>
		/// Gets or sets whether or not the local video of the <see cref="Connection" /> is unmute disabled.
		/// </summary>
		public bool LocalVideoUnmuteDisabled { get => this.VideoStream?.SendUnmuteDisabled ?? false; private set { if (this.VideoStream == null) this.VideoStream = new MediaStreamInfo(); this.VideoStream.SendUnmuteDisabled = value; } }

		/// <summary>
		/// Gets or sets whether or not the local audio of the <see cref="Connection" /> is disabled.
		/// </summary>
		public bool LocalAudioDisabled { get => this.AudioStream?.SendDisabled ?? false; private set { if (this.AudioStream == null) this.AudioStream = new MediaStreamInfo(); this.AudioStream.SendDisabled = value; } }

		/// <summary>
		/// Gets or sets whether or not the local video of the <see cref="Connection" /> is disabled.
		/// </summary>
		public bool LocalVideoDisabled { get => this.VideoStream?.SendDisabled ?? false; private set { if (this.VideoStream == null) this.VideoStream = new MediaStreamInfo(); this.VideoStream.SendDisabled = value; } }

		/// <summary>
		/// Gets or sets whether or not the remote audio of the <see cref="Connection" /> is disabled.
		/// </summary>
		public bool RemoteAudioDisabled { get => this.AudioStream?.ReceiveDisabled ?? false; private set { if (this.AudioStream == null) this.AudioStream = new MediaStreamInfo(); this.AudioStream.ReceiveDisabled = value; } }

		/// <summary>
		/// Gets or sets whether or not the remote video of the <see cref="Connection" /> is disabled.
		/// </summary>
		public bool RemoteVideoDisabled { get => this.VideoStream?.ReceiveDisabled ?? false; private set { if (this.VideoStream == null) this.VideoStream = new MediaStreamInfo(); this.VideoStream.ReceiveDisabled = value; } }

		/// <summary>
		/// Gets or sets whether the connection is configured to send, receive, or send and receive audio.
		/// </summary>
		public string AudioDirection { get => this.AudioStream == null ? null : (this.AudioStream.Direction ?? "sendrecv"); private set { if (value == null) this.AudioStream = null; else { if (this.AudioStream == null) this.AudioStream = new MediaStreamInfo(); this.AudioStream.Direction = value; } } }

		/// <summary>
		/// Gets or sets whether the connection is configured to send, receive, or send and receive video.
		/// </summary>
		public string VideoDirection { get => this.VideoStream == null ? null : (this.VideoStream.Direction ?? "sendrecv"); private set { if (value == null) this.VideoStream = null; else { if (this.VideoStream == null) this.VideoStream = new MediaStreamInfo(); this.VideoStream.Direction = value; } } }

		/// <summary>
		/// Gets or sets whether the connection is configured to send, receive, or send and receive data.
		/// </summary>
		public string DataDirection { get => this.DataStream != null ? "sendrecv" : null; private set { if (value == null) this.DataStream = null; else { if (this.DataStream == null) this.DataStream = new DataStreamInfo(); } } }

		/// <summary>
		/// Gets or sets the audio formats supported by the <see cref="Connection" />.
		/// </summary>
		public FormatInfo[] AudioFormats { get { var stream = this.AudioStream; if (stream == null) return null; var formats = new List<FormatInfo>(); if (stream.SendFormats != null) foreach (var other in stream.SendFormats) { var found = false; foreach (var format in formats) { if (other.IsEquivalent(format)) { found = true; break; } } if (!found) formats.Add(other); } if (stream.ReceiveFormats != null) foreach (var other in stream.ReceiveFormats) { var found = false; foreach (var format in formats) { if (other.IsEquivalent(format)) { found = true; break; } } if (!found) formats.Add(other); } return formats.ToArray(); } private set { var stream = this.AudioStream; if (stream == null) { this.AudioStream = new MediaStreamInfo(); stream = this.AudioStream; } stream.SendFormats = value; stream.ReceiveFormats = value; } }

		/// <summary>
		/// Gets or sets the video formats supported by the <see cref="Connection" />.
		/// </summary>
		public FormatInfo[] VideoFormats { get { var stream = this.VideoStream; if (stream == null) return null; var formats = new List<FormatInfo>(); if (stream.SendFormats != null) foreach (var other in stream.SendFormats) { var found = false; foreach (var format in formats) { if (other.IsEquivalent(format)) { found = true; break; } } if (!found) formats.Add(other); } if (stream.ReceiveFormats != null) foreach (var other in stream.ReceiveFormats) { var found = false; foreach (var format in formats) { if (other.IsEquivalent(format)) { found = true; break; } } if (!found) formats.Add(other); } return formats.ToArray(); } private set { var stream = this.VideoStream; if (stream == null) { this.VideoStream = new MediaStreamInfo(); stream = this.VideoStream; } stream.SendFormats = value; stream.ReceiveFormats = value; } }

		/// <summary>
		/// Starts true, so instances built by callers write the flat legacy keys. PopulateInfo
		/// turns it off, and nothing in this class turns it back on.
		/// </summary>
		private bool _SerializeLegacyProperties = true;
		/// <summary>
		/// Default constructor.
		/// </summary>
		public ConnectionInfo()
		{ }
		/// <summary>
		/// Initializes a new instance with the given values.
		/// </summary>
		public ConnectionInfo(string userId, string userAlias, string deviceId, string deviceAlias, string clientId, string clientTag, string[] clientRoles, string clientProtocol, string id, string tag, string type, string mediaId, bool localAudioMuted, bool localVideoMuted, string audioDirection, string videoDirection, string dataDirection, FormatInfo[] audioFormats, FormatInfo[] videoFormats, string layoutZone, int? layoutPriority)
		{
			// The optional values below are assigned only when given because their private setters
			// change the streams. Assigning false would create an audio or video stream, and
			// assigning a null direction would remove one. Either would change HasAudio, HasVideo
			// and HasData.
			UserId = userId;
			UserAlias = userAlias;
			DeviceId = deviceId;
			DeviceAlias = deviceAlias;
			ClientId = clientId;
			ClientTag = clientTag;
			ClientRoles = clientRoles;
			ClientProtocol = clientProtocol;
			Id = id;
			Tag = tag;
			Type = type;
			MediaId = mediaId;
			// Directions are applied before the muted flags and formats, which then reuse the
			// stream the direction created. If only localAudioMuted is true, a stream is created
			// with no direction, and AudioDirection then reads "sendrecv".
			if (audioDirection != null)
			{
				AudioDirection = audioDirection;
			}
			if (videoDirection != null)
			{
				VideoDirection = videoDirection;
			}
			// Any non-null value only makes sure a DataStream exists. The string itself is not
			// stored, and DataDirection always reads "sendrecv" afterwards.
			if (dataDirection != null)
			{
				DataDirection = dataDirection;
			}
			if (localAudioMuted)
			{
				LocalAudioMuted = localAudioMuted;
			}
			if (localVideoMuted)
			{
				LocalVideoMuted = localVideoMuted;
			}
			// The same array becomes both SendFormats and ReceiveFormats of the first audio
			// stream.
			if (audioFormats != null)
			{
				AudioFormats = audioFormats;
			}
			if (videoFormats != null)
			{
				VideoFormats = videoFormats;
			}
			if (layoutZone != null)
			{
				LayoutZone = layoutZone;
			}
			if (layoutPriority != null)
			{
				LayoutPriority = layoutPriority.Value;
			}
		}
		/// <summary>
		/// Initializes a new instance with the given values.
		/// </summary>
		public ConnectionInfo(string userId, string deviceId, string clientId, string id, string tag, string type, string mediaId, bool localAudioMuted, bool localVideoMuted, string audioDirection, string videoDirection, string dataDirection, FormatInfo[] audioFormats, FormatInfo[] videoFormats)
		{
			// This overload leaves the aliases, roles, protocol and layout fields null.
			UserId = userId;
			DeviceId = deviceId;
			ClientId = clientId;
			Id = id;
			Tag = tag;
			Type = type;
			MediaId = mediaId;
			if (audioDirection != null)
			{
				AudioDirection = audioDirection;
			}
			if (videoDirection != null)
			{
				VideoDirection = videoDirection;
			}
			if (dataDirection != null)
			{
				DataDirection = dataDirection;
			}
			if (localAudioMuted)
			{
				LocalAudioMuted = localAudioMuted;
			}
			if (localVideoMuted)
			{
				LocalVideoMuted = localVideoMuted;
			}
			if (audioFormats != null)
			{
				AudioFormats = audioFormats;
			}
			if (videoFormats != null)
			{
				VideoFormats = videoFormats;
			}
		}
		/// <summary>
		/// Util constructor.
		/// </summary>
		internal ConnectionInfo(string id, string applicationId, string channelId, string userId, string deviceId, string clientId)
		{
			// Sets only the identity fields; Inflate can fill in the client details later.
			Id = id;
			ApplicationId = applicationId;
			ChannelId = channelId;
			UserId = userId;
			DeviceId = deviceId;
			ClientId = clientId;
		}
		/// <summary>
		/// Util method.
		/// </summary>
		internal void Inflate(string userAlias, string deviceAlias, string clientTag, string[] clientRoles, string clientProtocol)
		{
			// Each argument overwrites only when non-null. A null keeps the current value, so this
			// method cannot clear a field.
			if (userAlias != null)
			{
				UserAlias = userAlias;
			}
			if (deviceAlias != null)
			{
				DeviceAlias = deviceAlias;
			}
			if (clientTag != null)
			{
				ClientTag = clientTag;
			}
			if (clientRoles != null)
			{
				ClientRoles = clientRoles;
			}
			if (clientProtocol != null)
			{
				ClientProtocol = clientProtocol;
			}
		}
		/// <summary>
		/// When false, SerializeProperties and the ShouldSerialize methods leave out the seven
		/// properties derived from the streams.
		/// </summary>
		internal bool SerializeLegacyProperties { get => _SerializeLegacyProperties; set => _SerializeLegacyProperties = value; }
		/// <summary>
		/// Converts the ConnectionInfo instance to a JSON string.
		/// </summary>
		public string ToJson()
		{
			return ConnectionInfo.ToJson(this);
		}
		protected override void SerializeProperties(Dictionary<string, string> jsonObject)
		{
			// The base class writes its keys first. A key written below with the same name would
			// replace the base value.
			base.SerializeProperties(jsonObject);
			if (ApplicationId != null)
			{
				jsonObject["applicationId"] = JsonSerializer.SerializeString(ApplicationId);
			}
			if (ChannelId != null)
			{
				jsonObject["channelId"] = JsonSerializer.SerializeString(ChannelId);
			}
			if (UserId != null)
			{
				jsonObject["userId"] = JsonSerializer.SerializeString(UserId);
			}
			if (UserAlias != null)
			{
				jsonObject["userAlias"] = JsonSerializer.SerializeString(UserAlias);
			}
			if (DeviceId != null)
			{
				jsonObject["deviceId"] = JsonSerializer.SerializeString(DeviceId);
			}
			if (DeviceAlias != null)
			{
				jsonObject["deviceAlias"] = JsonSerializer.SerializeString(DeviceAlias);
			}
			if (ClientId != null)
			{
				jsonObject["clientId"] = JsonSerializer.SerializeString(ClientId);
			}
			if (ClientRoles != null)
			{
				jsonObject["clientRoles"] = JsonSerializer.SerializeStringArray(ClientRoles);
			}
			if (ClientTag != null)
			{
				jsonObject["clientTag"] = JsonSerializer.SerializeString(ClientTag);
			}
			if (ClientProtocol != null)
			{
				jsonObject["clientProtocol"] = JsonSerializer.SerializeString(ClientProtocol);
			}
			if (ExternalId != null)
			{
				jsonObject["externalId"] = JsonSerializer.SerializeString(ExternalId);
			}
			if (State != null)
			{
				jsonObject["state"] = JsonSerializer.SerializeString(State);
			}
			if (Tag != null)
			{
				jsonObject["tag"] = JsonSerializer.SerializeString(Tag);
			}
			if (Type != null)
			{
				jsonObject["type"] = JsonSerializer.SerializeString(Type);
			}
			// Written only when true, so an absent key leaves the default false on
			// deserialization. useWebSocketsForMedia works the same way.
			if (Recording)
			{
				jsonObject["recording"] = JsonSerializer.SerializeBoolean(Recording);
			}
			if (RecordingMode != null)
			{
				jsonObject["recordingMode"] = JsonSerializer.SerializeString(RecordingMode);
			}
			if (RecordingTag != null)
			{
				jsonObject["recordingTag"] = JsonSerializer.SerializeString(RecordingTag);
			}
			if (Error != null)
			{
				jsonObject["error"] = VALMEBEX.BelneLio.Error.ToJson(Error);
			}
			if (MediaId != null)
			{
				jsonObject["mediaId"] = JsonSerializer.SerializeString(MediaId);
			}
			if (UseWebSocketsForMedia)
			{
				jsonObject["useWebSocketsForMedia"] = JsonSerializer.SerializeBoolean(UseWebSocketsForMedia);
			}
			if (RemoteConnectionId != null)
			{
				jsonObject["remoteConnectionId"] = JsonSerializer.SerializeString(RemoteConnectionId);
			}
			if (RemoteMediaId != null)
			{
				jsonObject["remoteMediaId"] = JsonSerializer.SerializeString(RemoteMediaId);
			}
			// Only the full arrays are written. AudioStream and VideoStream get no keys of their
			// own because they are just the first element of these arrays.
			if (AudioStreams != null)
			{
				jsonObject["audioStreams"] = MediaStreamInfo.ToJsonArray(AudioStreams);
			}
			if (VideoStreams != null)
			{
				jsonObject["videoStreams"] = MediaStreamInfo.ToJsonArray(VideoStreams);
			}
			if (DataStream != null)
			{
				jsonObject["dataStream"] = DataStreamInfo.ToJson(DataStream);
			}
			if (Transports != null)
			{
				jsonObject["transports"] = TransportInfo.ToJsonArray(Transports);
			}
			if (LayoutZone != null)
			{
				jsonObject["layoutZone"] = JsonSerializer.SerializeString(LayoutZone);
			}
			if (LayoutPriority != null)
			{
				jsonObject["layoutPriority"] = JsonSerializer.SerializeInteger(LayoutPriority);
			}
			// These keys repeat data already held in audioStreams, videoStreams and dataStream, in
			// the flat shape of the single-stream properties. AudioFormats and VideoFormats are
			// the union of send and receive formats, with equivalent entries dropped.
			if (SerializeLegacyProperties)
			{
				// Only a true value is written, so a reader cannot tell an absent key from false.
				if (LocalAudioMuted)
				{
					jsonObject["localAudioMuted"] = JsonSerializer.SerializeBoolean(LocalAudioMuted);
				}
				if (LocalVideoMuted)
				{
					jsonObject["localVideoMuted"] = JsonSerializer.SerializeBoolean(LocalVideoMuted);
				}
				if (AudioDirection != null)
				{
					jsonObject["audioDirection"] = JsonSerializer.SerializeString(AudioDirection);
				}
				if (VideoDirection != null)
				{
					jsonObject["videoDirection"] = JsonSerializer.SerializeString(VideoDirection);
				}
				if (DataDirection != null)
				{
					jsonObject["dataDirection"] = JsonSerializer.SerializeString(DataDirection);
				}
				if (AudioFormats != null)
				{
					jsonObject["audioFormats"] = FormatInfo.ToJsonArray(AudioFormats);
				}
				if (VideoFormats != null)
				{
					jsonObject["videoFormats"] = FormatInfo.ToJsonArray(VideoFormats);
				}
			}
		}
		protected override void DeserializeProperties(string key, string valueJson)
		{
			// Keys this class does not match fall through the switch and are ignored here.
			base.DeserializeProperties(key, valueJson);
			switch (key)
			{
				case "applicationId":
					{
						ApplicationId = JsonSerializer.DeserializeString(valueJson);
						break;
					}
				case "channelId":
					{
						ChannelId = JsonSerializer.DeserializeString(valueJson);
						break;
					}
				case "userId":
					{
						UserId = JsonSerializer.DeserializeString(valueJson);
						break;
					}
				case "userAlias":
					{
						UserAlias = JsonSerializer.DeserializeString(valueJson);
						break;
					}
				case "deviceId":
					{
						DeviceId = JsonSerializer.DeserializeString(valueJson);
						break;
					}
				case "deviceAlias":
					{
						DeviceAlias = JsonSerializer.DeserializeString(valueJson);
						break;
					}
				case "clientId":
					{
						ClientId = JsonSerializer.DeserializeString(valueJson);
						break;
					}
				case "clientRoles":
					{
						ClientRoles = JsonSerializer.DeserializeStringArray(valueJson);
						break;
					}
				case "clientTag":
					{
						ClientTag = JsonSerializer.DeserializeString(valueJson);
						break;
					}
				case "clientProtocol":
					{
						ClientProtocol = JsonSerializer.DeserializeString(valueJson);
						break;
					}
				case "externalId":
					{
						ExternalId = JsonSerializer.DeserializeString(valueJson);
						break;
					}
				case "state":
					{
						State = JsonSerializer.DeserializeString(valueJson);
						break;
					}
				case "tag":
					{
						Tag = JsonSerializer.DeserializeString(valueJson);
						break;
					}
				case "type":
					{
						Type = JsonSerializer.DeserializeString(valueJson);
						break;
					}
				case "recording":
					{
						// DeserializeBoolean returns a nullable, and .Value throws when it is
						// null, so this key must hold a boolean.
						Recording = JsonSerializer.DeserializeBoolean(valueJson).Value;
						break;
					}
				case "recordingMode":
					{
						RecordingMode = JsonSerializer.DeserializeString(valueJson);
						break;
					}
				case "recordingTag":
					{
						RecordingTag = JsonSerializer.DeserializeString(valueJson);
						break;
					}
				case "error":
					{
						Error = VALMEBEX.BelneLio.Error.FromJson(valueJson);
						break;
					}
				case "mediaId":
					{
						MediaId = JsonSerializer.DeserializeString(valueJson);
						break;
					}
				case "useWebSocketsForMedia":
					{
						UseWebSocketsForMedia = JsonSerializer.DeserializeBoolean(valueJson).Value;
						break;
					}
				case "remoteConnectionId":
					{
						RemoteConnectionId = JsonSerializer.DeserializeString(valueJson);
						break;
					}
				case "remoteMediaId":
					{
						RemoteMediaId = JsonSerializer.DeserializeString(valueJson);
						break;
					}
				case "audioStreams":
					{
						AudioStreams = MediaStreamInfo.FromJsonArray(valueJson);
						break;
					}
				case "videoStreams":
					{
						VideoStreams = MediaStreamInfo.FromJsonArray(valueJson);
						break;
					}
				case "dataStream":
					{
						DataStream = DataStreamInfo.FromJson(valueJson);
						break;
					}
				case "transports":
					{
						Transports = TransportInfo.FromJsonArray(valueJson);
						break;
					}
				case "layoutZone":
					{
						LayoutZone = JsonSerializer.DeserializeString(valueJson);
						break;
					}
				case "layoutPriority":
					{
						LayoutPriority = JsonSerializer.DeserializeInteger(valueJson);
						break;
					}
				// Legacy keys go through the private setters, which create the first stream if it
				// is missing. If a legacy key is read after audioStreams or videoStreams, it
				// writes into the first element of that array.
				case "localAudioMuted":
					{
						LocalAudioMuted = JsonSerializer.DeserializeBoolean(valueJson).Value;
						break;
					}
				case "localVideoMuted":
					{
						LocalVideoMuted = JsonSerializer.DeserializeBoolean(valueJson).Value;
						break;
					}
				case "audioDirection":
					{
						// A null direction removes the audio stream, which sets the whole
						// AudioStreams array to null.
						AudioDirection = JsonSerializer.DeserializeString(valueJson);
						break;
					}
				case "videoDirection":
					{
						VideoDirection = JsonSerializer.DeserializeString(valueJson);
						break;
					}
				case "dataDirection":
					{
						// The value itself is discarded; only null versus non-null matters.
						DataDirection = JsonSerializer.DeserializeString(valueJson);
						break;
					}
				case "audioFormats":
					{
						// Sets both the send and receive formats of the first stream to this one
						// array. This replaces any separate send and receive lists read from
						// audioStreams.
						AudioFormats = FormatInfo.FromJsonArray(valueJson);
						break;
					}
				case "videoFormats":
					{
						VideoFormats = FormatInfo.FromJsonArray(valueJson);
						break;
					}
			}
		}
		/// <summary>
		/// These follow the ShouldSerialize{Property} naming pattern that reflection-based
		/// serializers check. Such serializers will therefore also skip the legacy properties when
		/// the flag is off.
		/// </summary>
		public bool ShouldSerializeLocalAudioMuted()
		{
			return SerializeLegacyProperties;
		}
		public bool ShouldSerializeLocalVideoMuted()
		{
			return SerializeLegacyProperties;
		}
		public bool ShouldSerializeAudioDirection()
		{
			return SerializeLegacyProperties;
		}
		public bool ShouldSerializeVideoDirection()
		{
			return SerializeLegacyProperties;
		}
		public bool ShouldSerializeDataDirection()
		{
			return SerializeLegacyProperties;
		}
		public bool ShouldSerializeAudioFormats()
		{
			return SerializeLegacyProperties;
		}
		public bool ShouldSerializeVideoFormats()
		{
			return SerializeLegacyProperties;
		}
		/// <summary>
		/// Converts a ConnectionInfo object to a JSON string.
		/// </summary>
		public static string ToJson(ConnectionInfo connectionInfo)
		{
			// The lambda can call the protected SerializeProperties because it is declared inside
			// this class.
			return JsonSerializer.SerializeObject(connectionInfo, (info, dict) =>
			{
				info.SerializeProperties(dict);
			});
		}

		/// <summary>
		/// Converts a JSON string to a ConnectionInfo object.
		/// </summary>
		public static ConnectionInfo FromJson(string connectionInfoJson)
		{
			// Each key is applied to a fresh instance in the order DeserializeObject supplies it.
			// Later keys can therefore override state set by earlier ones, as the legacy keys do.
			return JsonSerializer.DeserializeObject(connectionInfoJson, () => new ConnectionInfo(), (info, key, value) =>
			{
				info.DeserializeProperties(key, value);
			});
		}

		/// <summary>
		/// Converts an array of ConnectionInfo objects to a JSON string.
		/// </summary>
		public static string ToJsonArray(ConnectionInfo[] connectionInfos)
		{
			return JsonSerializer.SerializeObjectArray(connectionInfos, ToJson);
		}

		/// <summary>
		/// Converts a JSON string to an array of ConnectionInfo objects.
		/// </summary>
		public static ConnectionInfo[] FromJsonArray(string connectionInfosJson)
		{
			// A null result from the array parse is returned as null, not as an empty array.
			var token = JsonSerializer.DeserializeObjectArray(connectionInfosJson, FromJson);
			if (token == null) return null;
			return token.ToArray();
		}
		/// <summary>
		/// Checks if the current object is equivalent to the supplied values. Equivalence means the following properties match: UserId, DeviceId, ClientId, Id.
		/// </summary>
		public bool IsEquivalent(string userId, string deviceId, string clientId, string id)
		{
			// Compares with ordinal string equality, so null matches only null and case must
			// match. ApplicationId, ChannelId and Tag play no part.
			return userId == this.UserId && deviceId == this.DeviceId && clientId == this.ClientId && id == this.Id;
		}

		/// <summary>
		/// Checks if the current object is equivalent to the supplied object. Equivalence means the following properties match: UserId, DeviceId, ClientId, Id.
		/// </summary>
		public bool IsEquivalent(ConnectionInfo connectionInfo)
		{
			// A null argument is never equivalent.
			return connectionInfo != null && IsEquivalent(connectionInfo.UserId, connectionInfo.DeviceId, connectionInfo.ClientId, connectionInfo.Id);
		}
		/// <summary>
		/// Creates the corresponding client info.
		/// </summary>
		public ClientInfo CreateClientInfo()
		{
			return new ClientInfo(UserId, UserAlias, DeviceId, DeviceAlias, ClientId, ClientTag, ClientRoles, ClientProtocol);
		}

		/// <summary>
		/// Only these three events receive per-stream statistics. For any other event, PopulateInfo
		/// changes nothing but the legacy flag.
		/// </summary>
		private bool ShouldIncludeReport(string eventType)
		{
			return eventType == EventType.ConnectionStats || eventType == EventType.ConnectionClosed || eventType == EventType.ConnectionFailed;
		}

		/// <summary>
		/// Expects Transports to be non-null. Every entry whose Id equals the stats Id is replaced
		/// with a new TransportInfo, and a null transportStats replaces nothing.
		/// </summary>
		private void ScrubTransport(TransportStats transportStats, TransportStats lastTransportStats)
		{
			for (int ii = 0; ii < Transports.Length; ++ii)
			{
				var transport = Transports[ii];
				if (transport != null && transportStats != null && transport.Id == transportStats.Id)
				{
					Transports[ii] = new TransportInfo(transportStats, lastTransportStats);
				}
			}
		}

		internal void PopulateInfo(ConnectionStats stats, ConnectionStats lastStats, string eventType)
		{
			// Turned off before the event check, so even events that carry no report stop writing
			// legacy keys from now on.
			SerializeLegacyProperties = false;

			if (ShouldIncludeReport(eventType))
			{
				if (AudioStreams != null)
				{
					// stats must be non-null here; lastStats may be null.
					var audioStreamStats = stats.AudioStreams;
					if (audioStreamStats != null)
					{
						var lastAudioStreamStats = lastStats == null ? null : lastStats.AudioStreams;
						// Streams and stats are paired by index up to the shorter length. With 3
						// audio streams and 2 stat entries, the third stream is left as it is.
						for (int index = 0; index < MathAssistant.Min(audioStreamStats.Length, AudioStreams.Length); index++)
						{
							// A missing or shorter previous sample gives null for that index.
							var lastAudioStreamStat = lastAudioStreamStats == null || lastAudioStreamStats.Length <= index ? null : lastAudioStreamStats[index];
							AudioStreams[index].PopulateInfos(audioStreamStats[index], lastAudioStreamStat);
							ScrubTransport(audioStreamStats[index].Transport, lastAudioStreamStat == null ? null : lastAudioStreamStat.Transport);
							// For periodic stats events, each populated stream loses its id,
							// disabled flags, formats and encodings in place; closed and failed
							// events keep them. Afterwards AudioFormats returns an empty array,
							// not null.
							if (eventType == EventType.ConnectionStats)
							{
								AudioStreams[index].Id = null;
								AudioStreams[index].SendDisabled = false;
								AudioStreams[index].ReceiveDisabled = false;
								AudioStreams[index].SendFormats = null;
								AudioStreams[index].ReceiveFormats = null;
								AudioStreams[index].SendEncodings = null;
								AudioStreams[index].ReceiveEncodings = null;
							}
						}
					}
				}
				if (VideoStreams != null)
				{
					var videoStreamStats = stats.VideoStreams;
					if (videoStreamStats != null)
					{
						var lastVideoStreamStats = lastStats == null ? null : lastStats.VideoStreams;
						// Uses the same index pairing and clearing as the audio loop.
						for (int index = 0; index < MathAssistant.Min(videoStreamStats.Length, VideoStreams.Length); index++)
						{
							var lastVideoStreamStat = lastVideoStreamStats == null || lastVideoStreamStats.Length <= index ? null : lastVideoStreamStats[index];
							VideoStreams[index].PopulateInfos(videoStreamStats[index], lastVideoStreamStat);
							ScrubTransport(videoStreamStats[index].Transport, lastVideoStreamStat == null ? null : lastVideoStreamStat.Transport);
							if (eventType == EventType.ConnectionStats)
							{
								VideoStreams[index].Id = null;
								VideoStreams[index].SendDisabled = false;
								VideoStreams[index].ReceiveDisabled = false;
								VideoStreams[index].SendFormats = null;
								VideoStreams[index].ReceiveFormats = null;
								VideoStreams[index].SendEncodings = null;
								VideoStreams[index].ReceiveEncodings = null;
							}
						}
					}
				}
				if (DataStream != null)
				{
					var dataStreamStats = stats.DataStream;
					if (dataStreamStats != null)
					{
						var lastDataStreamStats = lastStats == null ? null : lastStats.DataStream;
						// Unlike the media streams, the data stream is given the event type.
						DataStream.PopulateInfos(dataStreamStats, lastDataStreamStats, eventType);
						ScrubTransport(dataStreamStats.Transport, lastDataStreamStats == null ? null : lastDataStreamStats.Transport);
						if (eventType == EventType.ConnectionStats)
						{
							// On stats events, only the id is cleared for the data stream.
							DataStream.Id = null;
						}
					}
				}
			}
		}
	}
}
