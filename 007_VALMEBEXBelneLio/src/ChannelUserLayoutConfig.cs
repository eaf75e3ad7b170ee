/*
 * Holds the layout settings of a single user in a channel: the LayoutConfig base plus lists of
 * excluded device, client and connection ids. The static ToJson and FromJson give JsonSerializer
 * callbacks that call the overridden SerializeProperties and DeserializeProperties, which always
 * handle the base keys before these three lists.
 */
using System.Collections.Generic;

namespace VALMEBEX.BelneLio
{
	/// <summary>
	/// A configuration object for Channel user layouts.
	/// </summary>
	public class ChannelUserLayoutConfig : LayoutConfig
	{


		/// <summary>
		/// Gets or sets the excludedDeviceIds.
		/// </summary>
		public string[] ExcludedDeviceIds { get; set; }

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
			return ToJson(this);
		}

		protected override void SerializeProperties(Dictionary<string, string> jsonObject)
        {
            base.SerializeProperties(jsonObject);
			// Null lists are skipped, so an unset list produces no key, while an empty array is
			// still written.
			if (this.ExcludedDeviceIds != null) {
				jsonObject["excludedDeviceIds"] = JsonSerializer.SerializeStringArray(this.ExcludedDeviceIds);
			}
			if (this.ExcludedClientIds != null) {
				jsonObject["excludedClientIds"] = JsonSerializer.SerializeStringArray(this.ExcludedClientIds);
			}
			if (this.ExcludedConnectionIds != null) {
				jsonObject["excludedConnectionIds"] = JsonSerializer.SerializeStringArray(this.ExcludedConnectionIds);
			}
        }

		protected override void DeserializeProperties(string key, string valueJson)
        {
            // Passing each key to the base first lets base properties load; the switch then fills
            // only the three lists and ignores other keys.
            base.DeserializeProperties(key, valueJson);
			switch (key)
			{
				case "excludedDeviceIds":
					this.ExcludedDeviceIds = JsonSerializer.DeserializeStringArray(valueJson);
					break;
				case "excludedClientIds":
					this.ExcludedClientIds = JsonSerializer.DeserializeStringArray(valueJson);
					break;
				case "excludedConnectionIds":
					this.ExcludedConnectionIds = JsonSerializer.DeserializeStringArray(valueJson);
					break;
			}
		}

		public static string ToJson(ChannelUserLayoutConfig channelUserLayoutConfig) {
			return JsonSerializer.SerializeObject(channelUserLayoutConfig, delegate (ChannelUserLayoutConfig obj, Dictionary<string, string> jsonObject) {
				// Virtual dispatch runs this class's override, so the base keys and the three
				// lists are written together.
				obj.SerializeProperties(jsonObject);
			});
		}

		public static ChannelUserLayoutConfig FromJson(string channelUserLayoutConfigJson)
		{
			return JsonSerializer.DeserializeObject(channelUserLayoutConfigJson, delegate {
				return new ChannelUserLayoutConfig();
			}, delegate (ChannelUserLayoutConfig obj, string key, string valueJson) {
				obj.DeserializeProperties(key, valueJson);
			});
		}
    }
}
