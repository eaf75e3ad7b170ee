/*
 * Models an fmtp attribute as a payload type plus a raw parameter string. The key-level getters
 * and setters parse that string into a dictionary on each call, and the setters write the edited
 * dictionary back through SerializeFormatSpecificParameters, so FormatSpecificParameters stays the
 * only stored state.
 */
using System;

namespace VALMEBEX.BelneLio.Sdp {
	/// <summary>
	/// Represents an SDP attribute "a=fmtp".
	/// </summary>
	public class FormatParametersAttribute : Attribute {
		public int Format { get; set; }
		public string FormatSpecificParameters { get; private set; }

		private FormatParametersAttribute() {
			AttributeType = VALMEBEX.BelneLio.Sdp.AttributeType.FormatParametersAttribute;
			MultiplexingCategory = AttributeCategory.IdenticalPerPT;
		}

		/// <summary>
		/// Creates an instance of this class.
		/// </summary>
		/// <param name="format">The payload type (PT).</param>
		public FormatParametersAttribute(int format) : this(format, null) {
		}

		public FormatParametersAttribute(int format, string formatSpecificParameters)
			: this() {
			Format = format;
			FormatSpecificParameters = formatSpecificParameters;
		}

		/// <summary>
		/// Creates an instance of this class from a value.
		/// </summary>
		/// <param name="value">A value.</param>
		public static FormatParametersAttribute FromAttributeValue(string value) {
			// Splits at the first space: "111 minptime=10;useinbandfec=1" gives format 111 and the
			// rest as parameters; a value with no space makes IndexOf return -1 and Substring
			// throw.
			int i = value.IndexOf(" ");
			int format = ParseAssistant.ParseIntegerValue(value.Substring(0, i));
			string formatSpecificParameters = value.Substring(i + 1);
			return new FormatParametersAttribute() { Format = format, FormatSpecificParameters = formatSpecificParameters };
		}

		protected override string GetAttributeValue() {
			System.Text.StringBuilder b = new System.Text.StringBuilder();

			b.Append(Format.ToString());
			b.Append(" ");
			b.Append(FormatSpecificParameters);

			return b.ToString();
		}

		/// <summary>
		/// A missing key makes the dictionary indexer throw KeyNotFoundException.
		/// </summary>
		public string GetFormatSpecificParameter(string key) {
			var map = DeserializeFormatSpecificParameters();

			return map[key];
		}

		public bool TryGetFormatSpecificParameter(string key, out string value) {
			var map = DeserializeFormatSpecificParameters();

			value = null;
			return map.TryGetValue(key, out value);
		}

		public void SetFormatSpecificParameter(string key, string value) {
			var map = DeserializeFormatSpecificParameters();

			map[key] = value;

			SerializeFormatSpecificParameters(map);
		}

		/// <summary>
		/// Returns false and leaves the string untouched when the key is absent; removing the last
		/// key leaves an empty string, not null.
		/// </summary>
		public bool UnsetFormatSpecificParameter(string key) {
			var map = DeserializeFormatSpecificParameters();

			if (map.Remove(key)) {
				SerializeFormatSpecificParameters(map);
				return true;
			}

			return false;
		}

		/// <summary>
		/// Entries are trimmed and split at the first '=', so "a=b=c" maps a to "b=c" and a bare
		/// "stereo" maps to null; a repeated key keeps its last value, and an empty or trailing-';'
		/// entry adds an empty key.
		/// </summary>
		public System.Collections.Generic.Dictionary<string, string> DeserializeFormatSpecificParameters() {
			var map = new System.Collections.Generic.Dictionary<string, string>();

			var fsp = FormatSpecificParameters;
			if (fsp != null) {
				foreach (var fmtParameterStr in fsp.Split(new char[] { ';' })) {
					var fmtParameter = fmtParameterStr.Trim();

					int index = fmtParameter.IndexOf("=");
					if (index == -1) {
						map[fmtParameter] = null;
					}
					else {
						map[fmtParameter.Substring(0, index)] = fmtParameter.Substring(index + 1);
					}
				}
			}

			return map;
		}

		/// <summary>
		/// Null values are written as bare keys and entries are joined by ';' with no space, so
		/// parsing then serializing drops any spaces after semicolons.
		/// </summary>
		public void SerializeFormatSpecificParameters(System.Collections.Generic.Dictionary<string, string> map) {
			var fmtParameters = new System.Collections.Generic.List<string>();

			foreach (var key in map.Keys) {
				var value = map[key];

				if (value == null) {
					fmtParameters.Add(key);
				}
				else {
					fmtParameters.Add(string.Join("=", new string[] { key, value }));
				}
			}

			FormatSpecificParameters = string.Join(";", fmtParameters.ToArray());
		}
	}
}
