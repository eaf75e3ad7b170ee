/*
 * Defines two layout configurations built on LayoutConfig: one for a whole channel, which adds
 * four lists of excluded user, device, client and connection ids, and one for a channel
 * connection, which adds nothing of its own. In both, the static ToJson passes JsonSerializer a
 * callback that calls SerializeProperties on the instance, and FromJson passes a factory plus a
 * per-key callback that calls DeserializeProperties, so the overrides decide which keys are
 * written and read.
 */
using System.Collections.Generic;

namespace VALMEBEX.BelneLio
{
	/// <summary>
	/// A configuration object for Channel layouts.
	/// </summary>
	public class ChannelLayoutConfig : LayoutConfig
	{


		/// <summary>
		/// Gets or sets the excludedUserIds.
		/// </summary>
		public string[] ExcludedUserIds { get; set; }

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
            // Base keys go into the dictionary first; because indexer assignment overwrites, a key
            // written below would replace a base value of the same name. Each null list is skipped
            // rather than written.
            base.SerializeProperties(jsonObject);
			if (this.ExcludedUserIds != null) {
				jsonObject["excludedUserIds"] = JsonSerializer.SerializeStringArray(this.ExcludedUserIds);
			}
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
            // Every key reaches the base before the switch; a key such as excludedUserIds is
            // handled here, and anything unlisted is left to the base alone.
            base.DeserializeProperties(key, valueJson);
			switch (key)
			{
				case "excludedUserIds":
					this.ExcludedUserIds = JsonSerializer.DeserializeStringArray(valueJson);
					break;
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

		public static string ToJson(ChannelLayoutConfig channelLayoutConfig) {
			return JsonSerializer.SerializeObject(channelLayoutConfig, delegate (ChannelLayoutConfig obj, Dictionary<string, string> jsonObject) {
				// The call dispatches virtually, so a subclass of ChannelLayoutConfig passed to
				// this method would still run its own override.
				obj.SerializeProperties(jsonObject);
			});
		}

		public static ChannelLayoutConfig FromJson(string channelLayoutConfigJson)
		{
			return JsonSerializer.DeserializeObject(channelLayoutConfigJson, delegate {
				return new ChannelLayoutConfig();
			}, delegate (ChannelLayoutConfig obj, string key, string valueJson) {
				obj.DeserializeProperties(key, valueJson);
			});
		}
    }

	/// <summary>
	/// A configuration object for Channel connection layouts.
	/// </summary>
	public class ChannelConnectionLayoutConfig : LayoutConfig
	{

		/// <summary>
		/// Serializes this instance.
		/// </summary>
		public string ToJson()
		{
			return ToJson(this);
		}

		public static string ToJson(ChannelConnectionLayoutConfig channelConnectionLayoutConfig) {
			return JsonSerializer.SerializeObject(channelConnectionLayoutConfig, delegate (ChannelConnectionLayoutConfig obj, Dictionary<string, string> jsonObject) {
				// This class has no override, so this runs LayoutConfig's SerializeProperties and
				// the JSON holds only the base keys.
				obj.SerializeProperties(jsonObject);
			});
		}

		public static ChannelConnectionLayoutConfig FromJson(string channelConnectionLayoutConfigJson)
		{
			return JsonSerializer.DeserializeObject(channelConnectionLayoutConfigJson, delegate {
				return new ChannelConnectionLayoutConfig();
			}, delegate (ChannelConnectionLayoutConfig obj, string key, string valueJson) {
				obj.DeserializeProperties(key, valueJson);
			});
		}
    }
}
