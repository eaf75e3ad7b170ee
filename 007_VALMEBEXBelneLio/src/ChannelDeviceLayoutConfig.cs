/*
 * Holds the layout settings of a channel device: everything the LayoutConfig base carries, plus
 * lists of excluded client ids and excluded connection ids. The static ToJson and FromJson give
 * JsonSerializer callbacks that call the overridden SerializeProperties and DeserializeProperties,
 * so the base keys are handled first and the two id lists after them.
 */
using System.Collections.Generic;

namespace VALMEBEX.BelneLio
{
	/// <summary>
	/// A configuration object for Channel device layouts.
	/// </summary>
	public class ChannelDeviceLayoutConfig : LayoutConfig
	{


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
			// A null list writes no key at all, so an unset list is simply absent from the JSON;
			// for example ExcludedClientIds = {"c1"} with ExcludedConnectionIds null adds only the
			// excludedClientIds key.
			if (this.ExcludedClientIds != null) {
				jsonObject["excludedClientIds"] = JsonSerializer.SerializeStringArray(this.ExcludedClientIds);
			}
			if (this.ExcludedConnectionIds != null) {
				jsonObject["excludedConnectionIds"] = JsonSerializer.SerializeStringArray(this.ExcludedConnectionIds);
			}
        }

		protected override void DeserializeProperties(string key, string valueJson)
        {
            // The base sees every key first; keys the switch below doesn't name fall through and
            // are left to the base alone.
            base.DeserializeProperties(key, valueJson);
			switch (key)
			{
				case "excludedClientIds":
					this.ExcludedClientIds = JsonSerializer.DeserializeStringArray(valueJson);
					break;
				case "excludedConnectionIds":
					this.ExcludedConnectionIds = JsonSerializer.DeserializeStringArray(valueJson);
					break;
			}
		}

		public static string ToJson(ChannelDeviceLayoutConfig channelDeviceLayoutConfig) {
			return JsonSerializer.SerializeObject(channelDeviceLayoutConfig, delegate (ChannelDeviceLayoutConfig obj, Dictionary<string, string> jsonObject) {
				obj.SerializeProperties(jsonObject);
			});
		}

		public static ChannelDeviceLayoutConfig FromJson(string channelDeviceLayoutConfigJson)
		{
			return JsonSerializer.DeserializeObject(channelDeviceLayoutConfigJson, delegate {
				return new ChannelDeviceLayoutConfig();
			}, delegate (ChannelDeviceLayoutConfig obj, string key, string valueJson) {
				obj.DeserializeProperties(key, valueJson);
			});
		}
    }
}
