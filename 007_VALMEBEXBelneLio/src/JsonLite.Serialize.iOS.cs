/*
 * Turns a JsonValue back into JSON text through its ToString.
 */
using System.Json;

namespace VALMEBEX.BelneLio {
	public partial class JsonLite {

		public static string Serialize(JsonValue value) {
			return value.ToString();
		}
	}
}
