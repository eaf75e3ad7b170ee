using System.Collections.Generic;

namespace VALMEBEX.BelneLio {

	/// <summary>
	/// A layout configuration that adds a list of connection ids to exclude, on top of the base
	/// layout settings.
	/// </summary>
	public class ChannelClientLayoutConfig : LayoutConfig {

		/// <summary>
		/// The ids of the connections to exclude from the layout.
		/// </summary>
		public string[] ExcludedConnectionIds { get; set; }

		/// <summary>
		/// Serialize the current instance to JSON.
		/// </summary>
		/// <returns>JSON.</returns>
		public string ToJson() {
			return ChannelClientLayoutConfig.ToJson(this);
		}

		protected override void SerializeProperties(Dictionary<string, string> jsonObject) {
			base.SerializeProperties(jsonObject);

			// A null array writes no key, while an empty array is still written.
			if (ExcludedConnectionIds != null) {
				jsonObject["excludedConnectionIds"] = JsonSerializer.SerializeStringArray(ExcludedConnectionIds);
			}
		}

		protected override void DeserializeProperties(string key, string valueJson) {
			base.DeserializeProperties(key, valueJson);

			// Other keys are left to the base. A repeated key replaces the array rather than
			// merging into it.
			if (key == "excludedConnectionIds") {
				ExcludedConnectionIds = JsonSerializer.DeserializeStringArray(valueJson);
			}
		}

		/// <summary>
		/// Serializes a channel client layout configuration object to a JSON.
		/// </summary>
		/// <param name="channelClientLayoutConfig">Channel client layout configuration object.</param>
		/// <returns>The serialized channel client layout configuration object JSON.</returns>
		public static string ToJson(ChannelClientLayoutConfig channelClientLayoutConfig) {
			// The generic type is inferred from the argument, so this matches the explicit form
			// used by the other types.
			return JsonSerializer.SerializeObject(channelClientLayoutConfig, (obj, jsonObject) => {
				obj.SerializeProperties(jsonObject);
			});
		}

		/// <summary>
		/// Deserializes a channel client layout configuration object from a JSON.
		/// </summary>
		/// <param name="channelClientLayoutConfigJson">The serialized channel client layout configuration object JSON.</param>
		/// <returns>A channel client layout configuration object.</returns>
		public static ChannelClientLayoutConfig FromJson(string channelClientLayoutConfigJson) {
			return JsonSerializer.DeserializeObject(channelClientLayoutConfigJson, () => new ChannelClientLayoutConfig(), (obj, key, valueJson) => {
				obj.DeserializeProperties(key, valueJson);
			});
		}
	}
}
