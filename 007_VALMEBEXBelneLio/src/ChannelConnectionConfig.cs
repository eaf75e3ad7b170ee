using System;
using System.Collections.Generic;

namespace VALMEBEX.BelneLio
{
	/// <summary>
	/// Represents the configuration options for a channel connection.
	/// </summary>
	public class ChannelConnectionConfig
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
		/// Serializes this instance.
		/// </summary>
		public string ToJson()
		{
			// Goes through the static overload so both forms produce the same JSON.
			return ToJson(this);
		}

		/// <summary>
		/// This class has no exclusion lists, only the recording settings and the mute flags. A
		/// null property leaves its key out, so "unset" stays apart from false.
		/// </summary>
		public static string ToJson(ChannelConnectionConfig channelConnectionConfig) {
			return JsonSerializer.SerializeObject(channelConnectionConfig, delegate (ChannelConnectionConfig config, Dictionary<string,string> dict) {
				if (config.Recording != null) {
					dict["recording"] = JsonSerializer.SerializeBoolean(config.Recording);
				}
				if (config.RecordingMode != null) {
					dict["recordingMode"] = JsonSerializer.SerializeString(config.RecordingMode);
				}
				if (config.RecordingTag != null) {
					dict["recordingTag"] = JsonSerializer.SerializeString(config.RecordingTag);
				}
				if (config.AudioMuted != null) {
					dict["audioMuted"] = JsonSerializer.SerializeBoolean(config.AudioMuted);
				}
				if (config.VideoMuted != null) {
					dict["videoMuted"] = JsonSerializer.SerializeBoolean(config.VideoMuted);
				}
				if (config.AudioUnmuteDisabled != null) {
					dict["audioUnmuteDisabled"] = JsonSerializer.SerializeBoolean(config.AudioUnmuteDisabled);
				}
				if (config.VideoUnmuteDisabled != null) {
					dict["videoUnmuteDisabled"] = JsonSerializer.SerializeBoolean(config.VideoUnmuteDisabled);
				}
			});

		}

		/// <summary>
		/// Deserializes a string containing JSON values into an instance of ChannelConnectionConfig.
		/// </summary>
		/// <param name="channelConnectionConfigJson">The JSON object as a string.</param>
		/// <returns>The newly created or existing ChannelConnectionConfig instance.</returns>
		public static ChannelConnectionConfig FromJson(string channelConnectionConfigJson)
		{
			// The DeserializeObject result is returned directly. The instance always starts from a
			// new ChannelConnectionConfig, so keys missing from the JSON leave their properties
			// null.
			return JsonSerializer.DeserializeObject(channelConnectionConfigJson, delegate {
				return new ChannelConnectionConfig();
			}, delegate (ChannelConnectionConfig config, string key, string value) {
				// This if/return chain works like a switch. Each match sets one property and
				// returns. A key that matches nothing sets nothing. The == comparison is ordinal
				// and case-sensitive.
				if (key == "recording") {
					config.Recording = JsonSerializer.DeserializeBoolean(value);
					return;
				}
				if (key == "recordingMode") {
					config.RecordingMode = JsonSerializer.DeserializeString(value);
					return;
				}
				if (key == "recordingTag") {
					config.RecordingTag = JsonSerializer.DeserializeString(value);
					return;
				}
				if (key == "audioMuted") {
					config.AudioMuted = JsonSerializer.DeserializeBoolean(value);
					return;
				}
				if (key == "videoMuted") {
					config.VideoMuted = JsonSerializer.DeserializeBoolean(value);
					return;
				}
				if (key == "audioUnmuteDisabled") {
					config.AudioUnmuteDisabled = JsonSerializer.DeserializeBoolean(value);
					return;
				}
				if (key == "videoUnmuteDisabled") {
					config.VideoUnmuteDisabled = JsonSerializer.DeserializeBoolean(value);
					return;
				}
			});


		}
	}
}
