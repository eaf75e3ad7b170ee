/*
 * Holds arrays of IP addresses and ports and converts them to and from JSON. The static ToJson and
 * FromJson pass this class's own protected hooks to JsonSerializer.
 */
using System;
using System.Collections.Generic;

namespace VALMEBEX.BelneLio {

	public class NetworkInfo {

		public string[] IPAddresses { get; set; }
		public int[] Ports { get; set; }

		public String ToJson() {
			return ToJson(this);
		}

		public static String ToJson(NetworkInfo networkInfo) {
			return JsonSerializer.SerializeObject(networkInfo, (info, dict) => info.SerializeProperties(dict));
		}

		public static NetworkInfo FromJson(string networkInfoJson) {
			return JsonSerializer.DeserializeObject(networkInfoJson, () => new NetworkInfo(), (info, key, value) => info.DeserializeProperties(key, value));
		}

		protected virtual void SerializeProperties(Dictionary<string, string> jsonObject) {
			if (IPAddresses != null) {
				// The key is spelled "iPAddresses", with a lower-case i and an upper-case P.
				// DeserializeProperties matches the same text, so both sides must change together.
				jsonObject["iPAddresses"] = JsonSerializer.SerializeStringArray(IPAddresses);
			}
			if (Ports != null) {
				jsonObject["ports"] = JsonSerializer.SerializeIntegerArray(Ports);
			}
		}

		protected virtual void DeserializeProperties(string key, string valueJson) {
			switch (key) {
				case "iPAddresses":
					IPAddresses = JsonSerializer.DeserializeStringArray(valueJson);
					break;
				case "ports":
					Ports = JsonSerializer.DeserializeIntegerArray(valueJson);
					break;
			}
		}
	}
}
