/*
 * Parses JSON text into System.Json values by loading the string's bytes from a memory stream; the
 * typed variants cast the root value.
 */
using System;
using System.IO;
using System.Json;

namespace VALMEBEX.BelneLio {
	public partial class JsonLite {

		public static JsonValue Deserialize(String json) {
			using (var ms = new MemoryStream(Utf8.Encode(json)))
				return JsonValue.Load(ms);
		}

		public static JsonObject DeserializeObject(String json) {
			// The cast throws InvalidCastException when the root isn't an object, for example for
			// the text [1].
			return (JsonObject)Deserialize(json);
		}

		public static JsonArray DeserializeArray(String json) {
			return (JsonArray)Deserialize(json);
		}

		public static JsonPrimitive DeserializePrimitive(String json) {
			return (JsonPrimitive)Deserialize(json);
		}
	}
}
