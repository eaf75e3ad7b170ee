using System.Collections.Generic;

namespace VALMEBEX.BelneLio {

	/// <summary>
	/// Gets or sets application information.
	/// </summary>
	public class ApplicationInfo : Info {

		/// <summary>
		/// Serialize the current instance to JSON.
		/// </summary>
		/// <returns>JSON.</returns>
		public string ToJson() {
			// Delegates to the static overload so the instance and static forms produce the same
			// JSON.
			return ApplicationInfo.ToJson(this);
		}

		/// <summary>
		/// Adds no keys of its own; everything serialized comes from the base type.
		/// </summary>
		protected override void SerializeProperties(Dictionary<string, string> jsonObject) {
			base.SerializeProperties(jsonObject);
		}

		/// <summary>
		/// Adds no keys of its own; every key goes to the base type.
		/// </summary>
		protected override void DeserializeProperties(string key, string valueJson) {
			base.DeserializeProperties(key, valueJson);
		}

		public static string ToJson(ApplicationInfo application) {
			return JsonSerializer.SerializeObject<ApplicationInfo>(application, (info, dict) => { info.SerializeProperties(dict); });
		}

		/// <summary>
		/// Converts from JSON to the specified type.
		/// </summary>
		/// <param name="applicationInfoJson">The application information JSON.</param>
		public static ApplicationInfo FromJson(string applicationInfoJson) {
			return JsonSerializer.DeserializeObject<ApplicationInfo>(applicationInfoJson, () => new ApplicationInfo(), (info, key, value) => { info.DeserializeProperties(key, value); });
		}

	}

}
