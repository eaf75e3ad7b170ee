using System.Collections.Generic;

namespace VALMEBEX.BelneLio {

	/// <summary>
	/// Provides information about a channel.
	/// </summary>
	public class ChannelInfo : Info {

		/// <summary>
		/// Gets or sets the application ID.
		/// </summary>
		public string ApplicationId { get; set; }

		/// <summary>
		/// Gets or sets a value indicating whether this channel is being recorded.
		/// </summary>
		public bool Recording { get; set; }

		/// <summary>
		/// Gets or sets the report.
		/// </summary>
		public ChannelReport Report { get; set; }

		/// <summary>
		/// Serializes this channel to a JSON object.
		/// </summary>
		/// <returns>The string.</returns>
		public string ToJson() {
			return ToJson(this);
		}

		/// <summary>
		/// Base properties are written first. A key written here with the same name as a base key
		/// replaces the base value. Recording is written only when true.
		/// </summary>
		protected override void SerializeProperties(Dictionary<string, string> jsonObject) {
			base.SerializeProperties(jsonObject);
			if (ApplicationId != null) {
				jsonObject["applicationId"] = JsonSerializer.SerializeString(ApplicationId);
			}
			if (Recording) {
				jsonObject["recording"] = JsonSerializer.SerializeBoolean(true);
			}
			if (Report != null) {
				jsonObject["report"] = ChannelReport.ToJson(Report);
			}
		}

		/// <summary>
		/// Every key goes to the base class first, then to this switch. A key handled in both
		/// places is assigned in both.
		/// </summary>
		protected override void DeserializeProperties(string key, string valueJson) {
			base.DeserializeProperties(key, valueJson);
			switch (key) {
				case "applicationId":
					ApplicationId = JsonSerializer.DeserializeString(valueJson);
					break;
				case "recording":
					Recording = (bool)JsonSerializer.DeserializeBoolean(valueJson);
					break;
				case "report":
					Report = ChannelReport.FromJson(valueJson);
					break;
			}
		}

		/// <summary>
		/// Serializes the specified channel into a JSON representation.
		/// </summary>
		/// <param name="channel">The channel to serialize.</param>
		public static string ToJson(ChannelInfo channel) {
			// Serialization is delegated to SerializeProperties, so the base fields and the fields
			// above all go into one object.
			return JsonSerializer.SerializeObject(channel, (info, dict) => info.SerializeProperties(dict));
		}

		/// <summary>
		/// Deserializes the specified channel JSON and returns a new channel.
		/// </summary>
		/// <param name="channelInfoJson">The channel JSON to deserialize.</param>
		public static ChannelInfo FromJson(string channelInfoJson) {
			// Always builds a ChannelInfo. Keys that neither this class nor its base handle are
			// dropped.
			return JsonSerializer.DeserializeObject(channelInfoJson, () => new ChannelInfo(), (info, key, value) => info.DeserializeProperties(key, value));
		}

		/// <summary>
		/// Creates an empty instance.
		/// </summary>
		public ChannelInfo() {
		}
	}
}
