/*
 * Carries a client's optional user alias, device alias, tag and roles, and converts them to and
 * from JSON. Only non-null properties are written, and only the four known keys are read back.
 */
namespace VALMEBEX.BelneLio {
	using System.Collections.Generic;

	/// <summary>
	/// ClientConfig contains the configuration of the client object.
	/// Only attributes that are not null are valid.
	/// </summary>
	public class ClientConfig {
		public string UserAlias { get; set; }

		public string DeviceAlias { get; set; }

		public string Tag { get; set; }

		public string[] Roles { get; set; }

		/// <summary>
		/// Internal, so code outside the assembly cannot construct instances directly; FromJson
		/// can, because it runs inside the class.
		/// </summary>
		internal ClientConfig() {
		}

		public string ToJson() {
			return ToJson(this);
		}

		public static string ToJson(ClientConfig clientConfig) {
			return JsonSerializer.SerializeObject(clientConfig, delegate (ClientConfig config, Dictionary<string, string> dict) {
				if (config.UserAlias != null) {
					dict["userAlias"] = JsonSerializer.SerializeString(config.UserAlias);
				}
				if (config.DeviceAlias != null) {
					dict["deviceAlias"] = JsonSerializer.SerializeString(config.DeviceAlias);
				}
				if (config.Tag != null) {
					dict["tag"] = JsonSerializer.SerializeString(config.Tag);
				}
				// Roles is written whenever it is non-null, including when it is an empty array.
				if (config.Roles != null) {
					dict["roles"] = JsonSerializer.SerializeStringArray(config.Roles);
				}
			});
		}

		public static ClientConfig FromJson(string clientConfigJson) {
			return JsonSerializer.DeserializeObject(clientConfigJson, delegate {
				return new ClientConfig();
			}, delegate (ClientConfig config, string key, string value) {
				// Other keys are ignored, and a key that is absent leaves its property null.
				switch (key) {
					case "userAlias":
						config.UserAlias = JsonSerializer.DeserializeString(value);
						break;
					case "deviceAlias":
						config.DeviceAlias = JsonSerializer.DeserializeString(value);
						break;
					case "tag":
						config.Tag = JsonSerializer.DeserializeString(value);
						break;
					case "roles":
						config.Roles = JsonSerializer.DeserializeStringArray(value);
						break;
				}
			});
		}
	}
}
