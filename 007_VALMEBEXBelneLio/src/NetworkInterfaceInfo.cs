/*
 * Describes one network interface, with its type, IP address, mask and adapter speed, and converts
 * single instances or arrays of them to and from JSON. The instance hooks add these keys to the
 * base Info keys, and the static methods pass the hooks to JsonSerializer. The array forms reuse
 * the single-object ToJson and FromJson for each element.
 */
using System;
using System.Collections.Generic;

namespace VALMEBEX.BelneLio {

	public class NetworkInterfaceInfo : Info {

		public string Type { get; set; }
		public string IPAddress { get; set; }
		public string Mask { get; set; }
		public long AdapterSpeed { get; set; }

		public String ToJson() {
			return ToJson(this);
		}

		protected override void SerializeProperties(Dictionary<string, string> jsonObject) {
			base.SerializeProperties(jsonObject);
			if (Type != null) {
				jsonObject["type"] = JsonSerializer.SerializeString(Type);
			}
			if (IPAddress != null) {
				jsonObject["ipAddress"] = JsonSerializer.SerializeString(IPAddress);
			}
			if (Mask != null) {
				jsonObject["mask"] = JsonSerializer.SerializeString(Mask);
			}
			// AdapterSpeed is a plain long, so 0 is treated as unset and not written. Reading such
			// JSON back leaves the property at its default of 0 again.
			if (AdapterSpeed != 0) {
				jsonObject["adapterSpeed"] = JsonSerializer.SerializeLong(AdapterSpeed);
			}
		}

		protected override void DeserializeProperties(string key, string valueJson) {
			base.DeserializeProperties(key, valueJson);
			switch (key) {
				case "type":
					Type = JsonSerializer.DeserializeString(valueJson);
					break;
				case "ipAddress":
					IPAddress = JsonSerializer.DeserializeString(valueJson);
					break;
				case "mask":
					Mask = JsonSerializer.DeserializeString(valueJson);
					break;
				case "adapterSpeed":
					// The explicit cast converts the result of DeserializeLong into the
					// non-nullable property.
					AdapterSpeed = (long)JsonSerializer.DeserializeLong(valueJson);
					break;
			}
		}

		public static String ToJson(NetworkInterfaceInfo client) {
			return JsonSerializer.SerializeObject(client, (info, dict) => info.SerializeProperties(dict));
		}

		public static NetworkInterfaceInfo FromJson(string networkInterfaceInfoJson) {
			return JsonSerializer.DeserializeObject(networkInterfaceInfoJson, () => new NetworkInterfaceInfo(), (info, key, value) => info.DeserializeProperties(key, value));
		}

		public static String ToJsonArray(NetworkInterfaceInfo[] networkInterfaceInfos) {
			return JsonSerializer.SerializeObjectArray(networkInterfaceInfos, ToJson);
		}

		public static NetworkInterfaceInfo[] FromJsonArray(string networkInterfaceInfosJson) {
			var list = JsonSerializer.DeserializeObjectArray(networkInterfaceInfosJson, FromJson);
			// A null result from the list parse gives null rather than an empty array; otherwise
			// the list is copied into a new array.
			return list == null ? null : list.ToArray();
		}
	}
}
