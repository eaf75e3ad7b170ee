namespace VALMEBEX.BelneLio {

	/// <summary>
	/// A channel claim specifies how a given channel ID should resolve.
	/// </summary>
	public class ChannelClaim {

		/// <summary>
		/// Gets or sets the ID.
		/// </summary>
		public string Id { get; set; }

		/// <summary>
		/// Gets or sets the allowed layout zones.
		/// </summary>
		public string[] AllowedLayoutZones { get; set; }

		/// <summary>
		/// Gets or sets the allowed layout priority.
		/// </summary>
		public int? AllowedLayoutPriority { get; set; }

		/// <summary>
		/// Gets or sets whether or not publishers are allowed to send messages on this channel.
		/// </summary>
		[System.Obsolete("Will be removed in a future release.")]
		public bool Broadcast { get; set; }

		/// <summary>
		/// Gets or sets whether or not sending messages on this channel is disabled.
		/// </summary>
		public bool DisableSendMessage { get; set; }

		/// <summary>
		/// Gets or sets whether or not peers on this channel are disabled.
		/// </summary>
		public bool DisablePeer { get; set; }

		/// <summary>
		/// Gets or sets whether or not SFUs on this channel are disabled.
		/// </summary>
		public bool DisableSfu { get; set; }

		/// <summary>
		/// Gets or sets whether or not MCUs on this channel are disabled.
		/// </summary>
		public bool DisableMcu { get; set; }

		/// <summary>
		/// Gets or sets whether or not sending audio on this channel is disabled.
		/// </summary>
		public bool DisableSendAudio { get; set; }

		/// <summary>
		/// Gets or sets whether or not sending video on this channel is disabled.
		/// </summary>
		public bool DisableSendVideo { get; set; }

		/// <summary>
		/// Gets or sets whether or not sending data on this channel is disabled.
		/// </summary>
		public bool DisableSendData { get; set; }

		/// <summary>
		/// Gets or sets whether or not remote client events will be fired on this channel.
		/// </summary>
		public bool DisableRemoteClientEvents { get; set; }

		/// <summary>
		/// Gets or sets whether or not remote upstream connection events will be fired on this channel.
		/// </summary>
		public bool DisableRemoteUpstreamConnectionEvents { get; set; }

		/// <summary>
		/// Gets or sets the audio receive whitelist.
		/// </summary>
		public string[] AudioReceiveWhitelist { get; set; }

		/// <summary>
		/// Gets or sets the video receive whitelist.
		/// </summary>
		public string[] VideoReceiveWhitelist { get; set; }

		/// <summary>
		/// Gets or sets the data receive whitelist.
		/// </summary>
		public string[] DataReceiveWhitelist { get; set; }

		/// <summary>
		/// Gets or sets the action to invoke on this channel.
		/// </summary>
		public string Action { get; set; }

		/// <summary>
		/// Get or sets whether or not this client can update.
		/// </summary>
		public bool CanUpdate { get; set; }

		/// <summary>
		/// Get or sets whether or not this client can update the layout of the channel.
		/// </summary>
		public bool CanUpdateLayout { get; set; }

		/// <summary>
		/// Get or sets whether or not this client can kick other clients.
		/// </summary>
		public bool CanKick { get; set; }

		/// <summary>
		/// A value indicating whether or not hidden observer mode is enabled. When enabled, this client will be treated
		/// normally by the server but other clients will not receive any information about remote clients, and this client
		/// will not be included in any client and upstream connection remote lists.
		/// </summary>
		public bool EnableHiddenObserverMode { get; set; }

		/// <summary>
		/// Both constructors run this, so every claim starts with the "join" action. FromJson
		/// relies on it too: a payload without "action" reads back as "join".
		/// </summary>
		private ChannelClaim() {
			Action = "join";
		}

		/// <summary>
		/// Creates a channel claim with the specified ID and a join action. Find out more about actions in the BelneLio/SFU
		/// dashboard.
		/// </summary>
		/// <param name="id">The channel's ID.</param>
		public ChannelClaim(string id) : this() {
			// Only null is rejected. An empty string passes and becomes the ID.
			if (id == null) {
				throw new System.Exception("Channel ID must not be null.");
			}
			Id = id;
		}

		/// <summary>
		/// Serializes this instance to a JSON object, and returns the object as a string.
		/// </summary>
		/// <returns>The string the serialized JSON object was written to.</returns>
		public string ToJson() {
			return ToJson(this);
		}

		/// <summary>
		/// Serializes the specified channel claim into a JSON representation.
		/// </summary>
		/// <param name="channelClaim">The channel claim to serialize.</param>
		public static string ToJson(ChannelClaim channelClaim) {
			// The "id" key is always written. Boolean flags are written only when true, so a
			// reader must treat a missing flag as false. Broadcast is neither written nor read
			// here, so it does not survive a round trip.
			return JsonSerializer.SerializeObject(channelClaim, (obj, jsonObject) => {
				jsonObject["id"] = JsonSerializer.SerializeString(channelClaim.Id);
				if (channelClaim.DisableSendMessage) {
					jsonObject["disableSendMessage"] = JsonSerializer.SerializeBoolean(channelClaim.DisableSendMessage);
				}
				if (channelClaim.DisablePeer) {
					jsonObject["disablePeer"] = JsonSerializer.SerializeBoolean(channelClaim.DisablePeer);
				}
				if (channelClaim.DisableSfu) {
					jsonObject["disableSfu"] = JsonSerializer.SerializeBoolean(channelClaim.DisableSfu);
				}
				if (channelClaim.DisableMcu) {
					jsonObject["disableMcu"] = JsonSerializer.SerializeBoolean(channelClaim.DisableMcu);
				}
				if (channelClaim.DisableSendAudio) {
					jsonObject["disableSendAudio"] = JsonSerializer.SerializeBoolean(channelClaim.DisableSendAudio);
				}
				if (channelClaim.DisableSendVideo) {
					jsonObject["disableSendVideo"] = JsonSerializer.SerializeBoolean(channelClaim.DisableSendVideo);
				}
				if (channelClaim.DisableSendData) {
					jsonObject["disableSendData"] = JsonSerializer.SerializeBoolean(channelClaim.DisableSendData);
				}
				if (channelClaim.DisableRemoteClientEvents) {
					jsonObject["disableRemoteClientEvents"] = JsonSerializer.SerializeBoolean(channelClaim.DisableRemoteClientEvents);
				}
				if (channelClaim.DisableRemoteUpstreamConnectionEvents) {
					jsonObject["disableRemoteUpstreamConnectionEvents"] = JsonSerializer.SerializeBoolean(channelClaim.DisableRemoteUpstreamConnectionEvents);
				}
				// A null array is omitted, while an empty array is still written. That keeps "no
				// whitelist" distinct from "empty whitelist".
				if (obj.AudioReceiveWhitelist != null) {
					jsonObject["audioReceiveWhitelist"] = JsonSerializer.SerializeStringArray(obj.AudioReceiveWhitelist);
				}
				if (obj.VideoReceiveWhitelist != null) {
					jsonObject["videoReceiveWhitelist"] = JsonSerializer.SerializeStringArray(obj.VideoReceiveWhitelist);
				}
				if (obj.DataReceiveWhitelist != null) {
					jsonObject["dataReceiveWhitelist"] = JsonSerializer.SerializeStringArray(obj.DataReceiveWhitelist);
				}
				// A null Action is omitted. FromJson starts from "join", so a claim with Action =
				// null reads back with Action = "join".
				if (obj.Action != null) {
					jsonObject["action"] = JsonSerializer.SerializeString(obj.Action);
				}
				if (obj.CanKick) {
					jsonObject["canKick"] = JsonSerializer.SerializeBoolean(obj.CanKick);
				}
				if (obj.CanUpdate) {
					jsonObject["canUpdate"] = JsonSerializer.SerializeBoolean(obj.CanUpdate);
				}
				if (obj.EnableHiddenObserverMode) {
					jsonObject["enableHiddenObserverMode"] = JsonSerializer.SerializeBoolean(obj.EnableHiddenObserverMode);
				}
				if (obj.CanUpdateLayout) {
					jsonObject["canUpdateLayout"] = JsonSerializer.SerializeBoolean(obj.CanUpdateLayout);
				}
				// Because the priority is nullable, 0 is written and only null is skipped. The
				// boolean flags behave differently: false is never written.
				if (obj.AllowedLayoutPriority != null) {
					jsonObject["allowedLayoutPriority"] = JsonSerializer.SerializeInteger(obj.AllowedLayoutPriority);
				}
				if (obj.AllowedLayoutZones != null) {
					jsonObject["allowedLayoutZones"] = JsonSerializer.SerializeStringArray(obj.AllowedLayoutZones);
				}
			});
		}

		/// <summary>
		/// Deserializes the specified channel claim JSON and returns a new channel claim.
		/// </summary>
		/// <param name="channelClaimJson">The channel claim JSON to deserialize.</param>
		public static ChannelClaim FromJson(string channelClaimJson) {
			// Each object starts from the private constructor, so Id stays null until an "id" key
			// arrives and Action is "join" until overwritten. Keys not listed below are ignored.
			return JsonSerializer.DeserializeObject(channelClaimJson, () => new ChannelClaim(), (obj, key, valueJson) => {
				switch (key) {
					case "id":
						obj.Id = JsonSerializer.DeserializeString(valueJson);
						break;
					case "disableSendMessage":
						// If DeserializeBoolean yields null, the cast to bool throws
						// InvalidOperationException. The same applies to every bool field below.
						obj.DisableSendMessage = (bool)JsonSerializer.DeserializeBoolean(valueJson);
						break;
					case "disablePeer":
						obj.DisablePeer = (bool)JsonSerializer.DeserializeBoolean(valueJson);
						break;
					case "disableMcu":
						obj.DisableMcu = (bool)JsonSerializer.DeserializeBoolean(valueJson);
						break;
					case "disableSfu":
						obj.DisableSfu = (bool)JsonSerializer.DeserializeBoolean(valueJson);
						break;
					case "disableSendAudio":
						obj.DisableSendAudio = (bool)JsonSerializer.DeserializeBoolean(valueJson);
						break;
					case "disableSendVideo":
						obj.DisableSendVideo = (bool)JsonSerializer.DeserializeBoolean(valueJson);
						break;
					case "disableSendData":
						obj.DisableSendData = (bool)JsonSerializer.DeserializeBoolean(valueJson);
						break;
					case "disableRemoteClientEvents":
						obj.DisableRemoteClientEvents = (bool)JsonSerializer.DeserializeBoolean(valueJson);
						break;
					case "disableRemoteUpstreamConnectionEvents":
						obj.DisableRemoteUpstreamConnectionEvents = (bool)JsonSerializer.DeserializeBoolean(valueJson);
						break;
					case "audioReceiveWhitelist":
						obj.AudioReceiveWhitelist = JsonSerializer.DeserializeStringArray(valueJson);
						break;
					case "videoReceiveWhitelist":
						obj.VideoReceiveWhitelist = JsonSerializer.DeserializeStringArray(valueJson);
						break;
					case "dataReceiveWhitelist":
						obj.DataReceiveWhitelist = JsonSerializer.DeserializeStringArray(valueJson);
						break;
					case "action":
						obj.Action = JsonSerializer.DeserializeString(valueJson);
						break;
					case "canKick":
						obj.CanKick = (bool)JsonSerializer.DeserializeBoolean(valueJson);
						break;
					case "canUpdate":
						obj.CanUpdate = (bool)JsonSerializer.DeserializeBoolean(valueJson);
						break;
					case "enableHiddenObserverMode":
						obj.EnableHiddenObserverMode = (bool)JsonSerializer.DeserializeBoolean(valueJson);
						break;
					case "canUpdateLayout":
						obj.CanUpdateLayout = (bool)JsonSerializer.DeserializeBoolean(valueJson);
						break;
					case "allowedLayoutPriority":
						// No cast here. A null result keeps AllowedLayoutPriority null instead of
						// throwing.
						obj.AllowedLayoutPriority = JsonSerializer.DeserializeInteger(valueJson);
						break;
					case "allowedLayoutZones":
						obj.AllowedLayoutZones = JsonSerializer.DeserializeStringArray(valueJson);
						break;
				}
			});
		}

		/// <summary>
		/// Gets the JSON array from the specified array of channel claims.
		/// </summary>
		/// <param name="channelClaims">An array of channel claims for which a JSON array of strings should be returned.</param>
		public static string ToJsonArray(ChannelClaim[] channelClaims) {
			// Each element is written with the same rules as ToJson(ChannelClaim).
			return JsonSerializer.SerializeObjectArray(channelClaims, (obj) => ToJson(obj));
		}

		/// <summary>
		/// Gets the array of channel claims from the specified JSON.
		/// </summary>
		/// <param name="channelClaimsJson">The JSON used to deserialize the array of channel claims.</param>
		public static ChannelClaim[] FromJsonArray(string channelClaimsJson) {
			// A null list from the serializer is returned as null, not as an empty array.
			var list = JsonSerializer.DeserializeObjectArray(channelClaimsJson, (str) => FromJson(str));
			return list == null ? null : list.ToArray();
		}
	}
}
