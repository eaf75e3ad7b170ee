using System;
using System.Collections.Generic;

namespace VALMEBEX.BelneLio
{
	/// <summary>
	/// Represents the configuration options for a channel device.
	/// </summary>
	public class ChannelDeviceConfig
	{
		
		/// <summary>
		/// Gets or sets a flag to control if the connection or device should be recording.
		/// </summary>
		public System.Nullable<bool> Recording { get; set; }

		/// <summary>
		/// Gets or sets a mode to record the connection or device using, either "downstream" or "standalone".
		/// </summary>
		public string RecordingMode { get; set; }

		/// <summary>
		/// Gets or sets the recording tag.
		/// </summary>
		public string RecordingTag { get; set; }

		/// <summary>
		/// Gets or sets a flag to control if the connection or device's audio should be muted.
		/// </summary>
		public System.Nullable<bool> AudioMuted { get; set; }

		/// <summary>
		/// Gets or sets a flag to control if the connection or device's video should be muted.
		/// </summary>
		public System.Nullable<bool> VideoMuted { get; set; }

		/// <summary>
		/// Gets or sets a flag to control if the client can unmute its audio.
		/// </summary>
		public System.Nullable<bool> AudioUnmuteDisabled { get; set; }

		/// <summary>
		/// Gets or sets a flag to control if the client can unmute its video.
		/// </summary>
		public System.Nullable<bool> VideoUnmuteDisabled { get; set; }

		/// <summary>
		/// Gets or sets the excludedClientIds.
		/// </summary>
		public string[] ExcludedClientIds { get; set; }

		/// <summary>
		/// Gets or sets the excludedConnectionIds.
		/// </summary>
		public string[] ExcludedConnectionIds { get; set; }

		/// <summary>
		/// Serializes this instance.
		/// </summary>
		public string ToJson()
		{
			// Goes through the static overload so both forms produce the same JSON.
			return ToJson(this);
		}

		/// <summary>
		/// Device configs carry only the client and connection exclusion lists, not the user or
		/// device lists. Only non-null properties are written. A key renamed here must also be
		/// renamed in FromJson, or the value is lost on a round trip.
		/// </summary>
		public static string ToJson(ChannelDeviceConfig channelDeviceConfig) {
			return JsonSerializer.SerializeObject(channelDeviceConfig, delegate (ChannelDeviceConfig obj, Dictionary<string,string> jsonObject) {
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
				// An empty array is still written. Only null leaves the key out.
				if (obj.ExcludedClientIds != null) {
					jsonObject["excludedClientIds"] = JsonSerializer.SerializeStringArray(obj.ExcludedClientIds);
				}
				if (obj.ExcludedConnectionIds != null) {
					jsonObject["excludedConnectionIds"] = JsonSerializer.SerializeStringArray(obj.ExcludedConnectionIds);
				}
			});

		}

		/// <summary>
		/// Starts from a new ChannelDeviceConfig. Any key missing from the JSON leaves its property
		/// null.
		/// </summary>
		public static ChannelDeviceConfig FromJson(string channelDeviceConfigJson)
		{
			var channelDeviceConfig = JsonSerializer.DeserializeObject(channelDeviceConfigJson, delegate {
				return new ChannelDeviceConfig();
			}, delegate (ChannelDeviceConfig obj, string key, string valueJson) {
				// Keys that match no case are skipped, so a user or device exclusion list in the
				// JSON is dropped here.
				switch (key)
				{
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
					case "excludedClientIds":
						obj.ExcludedClientIds = JsonSerializer.DeserializeStringArray(valueJson);
						break;
					case "excludedConnectionIds":
						obj.ExcludedConnectionIds = JsonSerializer.DeserializeStringArray(valueJson);
						break;
				}
			});
			return channelDeviceConfig;
		}
    }
}
