/*
 * Carries a mixer's disabled flag, its input and output formats, and its output size and frame
 * rate, and adds them to or reads them from the JSON key map used by Info. Nullable fields mean
 * "not reported": only non-null ones are written, and a field whose key is missing stays null.
 */
using System.Collections.Generic;

namespace VALMEBEX.BelneLio {
	public class MixerReport : Info {

		public bool? Disabled { get; set; }
		public FormatInfo InputFormat { get; set; }
		public FormatInfo OutputFormat { get; set; }
		public int? OutputWidth { get; set; }
		public int? OutputHeight { get; set; }
		public int? OutputFrameRate { get; set; }

		protected override void SerializeProperties(Dictionary<string, string> jsonObject) {
			base.SerializeProperties(jsonObject);
			if (Disabled != null) {
				jsonObject["disabled"] = JsonSerializer.SerializeBoolean(Disabled);
			}
			if (InputFormat != null) {
				// The nested FormatInfo is first turned into its own JSON text and stored in the
				// map as that text. This matches the other values in the map, which are also
				// already-serialized JSON fragments.
				jsonObject["inputFormat"] = FormatInfo.ToJson(InputFormat);
			}
			if (OutputFormat != null) {
				jsonObject["outputFormat"] = FormatInfo.ToJson(OutputFormat);
			}
			if (OutputWidth != null) {
				jsonObject["outputWidth"] = JsonSerializer.SerializeInteger(OutputWidth);
			}
			if (OutputHeight != null) {
				jsonObject["outputHeight"] = JsonSerializer.SerializeInteger(OutputHeight);
			}
			if (OutputFrameRate != null) {
				jsonObject["outputFrameRate"] = JsonSerializer.SerializeInteger(OutputFrameRate);
			}
		}

		protected override void DeserializeProperties(string key, string valueJson) {
			base.DeserializeProperties(key, valueJson);
			switch (key) {
				case "disabled":
					Disabled = JsonSerializer.DeserializeBoolean(valueJson);
					break;
				case "inputFormat":
					// Parsed back through FormatInfo.FromJson, mirroring the write side.
					InputFormat = FormatInfo.FromJson(valueJson);
					break;
				case "outputFormat":
					OutputFormat = FormatInfo.FromJson(valueJson);
					break;
				case "outputWidth":
					OutputWidth = JsonSerializer.DeserializeInteger(valueJson);
					break;
				case "outputHeight":
					OutputHeight = JsonSerializer.DeserializeInteger(valueJson);
					break;
				case "outputFrameRate":
					OutputFrameRate = JsonSerializer.DeserializeInteger(valueJson);
					break;
			}
		}
	}
}
