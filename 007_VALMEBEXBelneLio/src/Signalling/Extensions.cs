/*
 * Stores extension values as raw JSON strings keyed by name and converts the whole set to and from
 * a JSON object. Assigning a null value removes the name. Every set marks the object dirty, even
 * when nothing changed. FromJson rebuilds the set without validating the values.
 */
using System;
using System.Collections.Generic;

namespace VALMEBEX.BelneLio.Signalling {

	[Serializable]
	internal class Extensions : Dynamic {

		private IDictionary<string, string> ExtensionJsons {
			get;
			set;
		}

		public int Count {
			get {
				return ExtensionJsons.Count;
			}
		}

		/// <summary>
		/// Returns a new list on each call, so callers can change the extensions while iterating
		/// it.
		/// </summary>
		public List<string> Names {
			get {
				var list = new List<string>();
				list.AddRange(ExtensionJsons.Keys);
				return list;
			}
		}

		public Extensions() {
			ExtensionJsons = new Dictionary<string, string>();
		}

		public string GetValueJson(string name) {
			if (ExtensionJsons.ContainsKey(name)) {
				return ExtensionJsons[name];
			}
			return null;
		}

		public void SetValueJson(string name, string valueJson) {
			// Validation is on by default; only the three-argument overload can skip it.
			SetValueJson(name, valueJson, true);
		}

		public void SetValueJson(string name, string valueJson, bool validate) {
			if (valueJson == null) {
				if (ExtensionJsons.ContainsKey(name)) {
					ExtensionJsons.Remove(name);
				}
			} else {
				if (validate) {
					if (!JsonSerializer.IsValidJson(valueJson)) {
						throw new Exception("The value is not valid JSON.");
					}
				}
				ExtensionJsons[name] = valueJson;
			}
			IsDirty = true;
		}

		public string ToJson() {
			return ToJson(this);
		}

		public static string ToJson(Extensions extensions) {
			return JsonSerializer.SerializeObjectFast(extensions, (obj, jsonObject) => {
				foreach (var name in obj.Names) {
					// Each stored string is written as raw JSON, not quoted as a string.
					jsonObject[name] = JsonSerializer.SerializeRaw(obj.GetValueJson(name));
				}
			});
		}

		public static Extensions FromJson(string extensionsJson) {
			return JsonSerializer.DeserializeObjectFast(extensionsJson, () => {
				return new Extensions();
			}, (obj, name, valueJson) => {
				obj.SetValueJson(name, JsonSerializer.DeserializeRaw(valueJson), false);
			});
		}
	}
}
