/*
 * Defines two small option types that map their properties to named JSON keys. LayoutConfig
 * carries a zone and a priority through protected virtual SerializeProperties and
 * DeserializeProperties hooks. MutedConfig describes audio and video mute states, whether unmuting
 * is disabled, and arrays of excluded user, device, client and connection ids. It builds and
 * parses JSON through JsonSerializer with inline lambdas instead of hooks. In both types a
 * property is written only when it is not null.
 */
using System;
using System.Collections.Generic;

namespace VALMEBEX.BelneLio {

	public class LayoutConfig {
		public string Zone { get; set; }
		public int? Priority { get; set; }

		/// <summary>
		/// Zone and Priority are each omitted when null, so a missing key on read leaves the
		/// property null.
		/// </summary>
		protected virtual void SerializeProperties(Dictionary<string, string> jsonObject) {
			if (Zone != null) {
				jsonObject["zone"] = JsonSerializer.SerializeString(Zone);
			}
			if (Priority != null) {
				jsonObject["priority"] = JsonSerializer.SerializeInteger(Priority);
			}
		}
		protected virtual void DeserializeProperties(string key, string valueJson) {
			switch (key) {
				case "zone":
					Zone = JsonSerializer.DeserializeString(valueJson);
					break;
				case "priority":
					Priority = JsonSerializer.DeserializeInteger(valueJson);
					break;
			}
		}
	}

	public class MutedConfig {
		
		public bool? AudioMuted { get; set; }
		public bool? VideoMuted { get; set; }
		public bool? AudioUnmuteDisabled { get; set; }
		public bool? VideoUnmuteDisabled { get; set; }
		/// <summary>
		/// The Excluded arrays are written whenever they are non-null, so an empty array is kept as
		/// an empty JSON array and stays distinct from an absent key.
		/// </summary>
		public string[] ExcludedUserIds { get; set; }
		public string[] ExcludedDeviceIds { get; set; }
		public string[] ExcludedClientIds { get; set; }
		public string[] ExcludedConnectionIds { get; set; }

		public String ToJson() {
			return ToJson(this);
		}

		public static String ToJson(MutedConfig mutedConfig) {
			return JsonSerializer.SerializeObject(mutedConfig, (obj, jsonObject) => {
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
				if (obj.ExcludedUserIds != null) {
					jsonObject["excludedUserIds"] = JsonSerializer.SerializeStringArray(obj.ExcludedUserIds);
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

		public static MutedConfig FromJson(string mutedConfigJson) {
			// A new MutedConfig is built first, then the lambda runs once per key. Unknown keys
			// are ignored, and missing keys leave their property null.
			return JsonSerializer.DeserializeObject(mutedConfigJson, () => new MutedConfig(), (MutedConfig obj, string key, string valueJson) => {
				switch (key) {
					case "audioMuted":
						// .Value unwraps the nullable result of DeserializeBoolean. If that result
						// is null, .Value throws InvalidOperationException instead of leaving the
						// property null, unlike MixerReport, which assigns the nullable directly.
						obj.AudioMuted = JsonSerializer.DeserializeBoolean(valueJson).Value;
						break;
					case "videoMuted":
						obj.VideoMuted = JsonSerializer.DeserializeBoolean(valueJson).Value;
						break;
					case "audioUnmuteDisabled":
						obj.AudioUnmuteDisabled = JsonSerializer.DeserializeBoolean(valueJson).Value;
						break;
					case "videoUnmuteDisabled":
						obj.VideoUnmuteDisabled = JsonSerializer.DeserializeBoolean(valueJson).Value;
						break;
					case "excludedUserIds":
						obj.ExcludedUserIds = JsonSerializer.DeserializeStringArray(valueJson);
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
