/*
 * Holds optional per-user channel settings (recording, mute state, unmute locks and excluded
 * device, client and connection ids) and converts them to and from JSON. ToJson writes a key only
 * for a property that is non-null, so an unset property is left out of the output instead of being
 * written as null or false. FromJson starts from a new instance with every property null and sets
 * only the properties whose keys appear. A round trip therefore keeps which properties were set.
 */
namespace VALMEBEX.BelneLio {
	using System.Collections.Generic;

	/// <summary>
	/// ChannelUserConfig contains the configuration of the user object of a channel.
	/// Only attributes that are not null are valid.
	/// </summary>
	public class ChannelUserConfig {
		/// <summary>
		/// Nullable so that null can mean "not specified"; ToJson leaves out the recording key when
		/// this is null, rather than writing false.
		/// </summary>
		public bool? Recording { get; set; }

		public string RecordingMode { get; set; }

		public string RecordingTag { get; set; }

		public bool? AudioMuted { get; set; }

		public bool? VideoMuted { get; set; }

		public bool? AudioUnmuteDisabled { get; set; }

		public bool? VideoUnmuteDisabled { get; set; }

		/// <summary>
		/// A null array is left out of the JSON, but an empty array is still written, so null and
		/// empty stay distinct after a round trip.
		/// </summary>
		public string[] ExcludedDeviceIds { get; set; }

		public string[] ExcludedClientIds { get; set; }

		public string[] ExcludedConnectionIds { get; set; }

		public string ToJson() {
			return ToJson(this);
		}

		public static string ToJson(ChannelUserConfig channelUserConfig) {
			// The delegate fills a dictionary of key to JSON text, and each value comes from the
			// matching Serialize helper. Example: with Recording = true and every other property
			// null, the output holds only the recording key.
			return JsonSerializer.SerializeObject(channelUserConfig, delegate(ChannelUserConfig obj, Dictionary<string, string> jsonObject) {
				if (obj.Recording != null) {
					jsonObject["recording"] = JsonSerializer.SerializeBoolean(obj.Recording);
				}
				if (obj.RecordingMode != null) {
					jsonObject["recordingMode"] = JsonSerializer.SerializeString(obj.RecordingMode);
				}
				if (obj.RecordingTag != null) {
					jsonObject["recordingTag"] = JsonSerializer.SerializeString(obj.RecordingTag);
				}
				if (obj.AudioMuted != null) {
					jsonObject["audioMuted"] = JsonSerializer.SerializeBoolean(obj.AudioMuted);
				}
				if (obj.VideoMuted != null) {
					jsonObject["videoMuted"] = JsonSerializer.SerializeBoolean(obj.VideoMuted);
				}
				if (obj.AudioUnmuteDisabled != null) {
					jsonObject["audioUnmuteDisabled"] = JsonSerializer.SerializeBoolean(obj.AudioUnmuteDisabled);
				}
				if (obj.VideoUnmuteDisabled != null) {
					jsonObject["videoUnmuteDisabled"] = JsonSerializer.SerializeBoolean(obj.VideoUnmuteDisabled);
				}
				if (obj.ExcludedDeviceIds != null) {
					jsonObject["excludedDeviceIds"] = JsonSerializer.SerializeStringArray(obj.ExcludedDeviceIds);
				}
				if (obj.ExcludedClientIds != null) {
					jsonObject["excludedClientIds"] = JsonSerializer.SerializeStringArray(obj.ExcludedClientIds);
				}
				if (obj.ExcludedConnectionIds != null) {
					jsonObject["excludedConnectionIds"] = JsonSerializer.SerializeStringArray(obj.ExcludedConnectionIds);
				}
			});
		}

		public static ChannelUserConfig FromJson(string channelUserConfigJson) {
			// The first delegate supplies the empty instance, and the second delegate fills it
			// from each key and its raw JSON value.
			return JsonSerializer.DeserializeObject(channelUserConfigJson, delegate {
				return new ChannelUserConfig();
			}, delegate (ChannelUserConfig obj, string key, string valueJson) {
				// Keys not listed here fall through the switch and are ignored, so unknown fields
				// leave the object unchanged and missing keys leave their properties null.
				switch (key) {
					case "recording":
						obj.Recording = JsonSerializer.DeserializeBoolean(valueJson);
						break;
					case "recordingMode":
						obj.RecordingMode = JsonSerializer.DeserializeString(valueJson);
						break;
					case "recordingTag":
						obj.RecordingTag = JsonSerializer.DeserializeString(valueJson);
						break;
					case "audioMuted":
						obj.AudioMuted = JsonSerializer.DeserializeBoolean(valueJson);
						break;
					case "videoMuted":
						obj.VideoMuted = JsonSerializer.DeserializeBoolean(valueJson);
						break;
					case "audioUnmuteDisabled":
						obj.AudioUnmuteDisabled = JsonSerializer.DeserializeBoolean(valueJson);
						break;
					case "videoUnmuteDisabled":
						obj.VideoUnmuteDisabled = JsonSerializer.DeserializeBoolean(valueJson);
						break;
					case "excludedDeviceIds":
						obj.ExcludedDeviceIds = JsonSerializer.DeserializeStringArray(valueJson);
						break;
					case "excludedClientIds":
						obj.ExcludedClientIds = JsonSerializer.DeserializeStringArray(valueJson);
						break;
					case "excludedConnectionIds":
						obj.ExcludedConnectionIds = JsonSerializer.DeserializeStringArray(valueJson);
						break;
				}
			});
		}
	}
}
