/*
 * Converts values to and from JSON text without any outside library. Each Serialize method turns
 * one value, array, dictionary or object into JSON text, and objects are built from a property
 * dictionary filled by a callback. Each Deserialize method first runs Trim, which maps null, blank
 * text and the null literal to null, and the scalar readers also run Unquote, so quoted numbers
 * and booleans are read too. ParseObject and ParseArray split text into the raw JSON of each
 * member, using TrySkipValue to find where each value ends, and hand every piece to a callback.
 * The Fast variants also store the JSON on the Serializable and clear IsDirty.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace VALMEBEX.BelneLio
{
	/// <summary>
	/// A small JSON writer and reader. Objects are written from, and read into, callbacks that deal with one
	/// property at a time as raw JSON text, so each class decides its own JSON form.
	/// </summary>
	public static class JsonSerializer
	{
		/// <summary>
		/// Absent values are written as this literal, and Trim treats it as no value, so a JSON
		/// null read through any Deserialize method gives null.
		/// </summary>
		private const string Null = "null";

		#region Values

		public static string SerializeString(string value)
		{
			if (value == null)
			{
				return Null;
			}
			// Two extra characters cover the quotes when nothing needs escaping; escapes only grow
			// the builder.
			var sb = new StringBuilder(value.Length + 2);
			sb.Append('"');
			foreach (var c in value)
			{
				switch (c)
				{
					case '"':
						sb.Append("\\\"");
						break;
					case '\\':
						sb.Append("\\\\");
						break;
					case '\b':
						sb.Append("\\b");
						break;
					case '\f':
						sb.Append("\\f");
						break;
					case '\n':
						sb.Append("\\n");
						break;
					case '\r':
						sb.Append("\\r");
						break;
					case '\t':
						sb.Append("\\t");
						break;
					default:
						if (c < 0x20 || c == '\u2028' || c == '\u2029')
						{
							sb.Append("\\u").Append(((int)c).ToString("x4", CultureInfo.InvariantCulture));
						}
						else
						{
							sb.Append(c);
						}
						break;
				}
			}
			sb.Append('"');
			return sb.ToString();
		}

		public static string DeserializeString(string valueJson)
		{
			// The length and quote checks reject anything that is not a JSON string, so the number
			// 5 gives null here rather than "5".
			var json = Trim(valueJson);
			if (json == null || json.Length < 2 || json[0] != '"')
			{
				return null;
			}
			int index = 0;
			string value;
			// Only whitespace may follow the closing quote, so text such as "a"x gives null
			// instead of a.
			if (!TryReadString(json, ref index, out value) || SkipWhitespace(json, index) != json.Length)
			{
				return null;
			}
			return value;
		}

		public static string SerializeBoolean(bool? value)
		{
			return value.HasValue ? (value.Value ? "true" : "false") : Null;
		}

		public static bool? DeserializeBoolean(string valueJson)
		{
			// Besides true and false, 1 and 0 are accepted, and Unquote lets their quoted forms
			// count too: "\"1\"" gives true, while anything else gives null.
			var json = Unquote(Trim(valueJson));
			if (json == null)
			{
				return null;
			}
			if (json == "true" || json == "1")
			{
				return true;
			}
			if (json == "false" || json == "0")
			{
				return false;
			}
			return null;
		}

		public static string SerializeInteger(int? value)
		{
			return value.HasValue ? value.Value.ToString(CultureInfo.InvariantCulture) : Null;
		}

		public static int? DeserializeInteger(string valueJson)
		{
			// Reading goes through DeserializeLong so the same quoted and decimal forms apply;
			// values outside the int range give null rather than wrapping, e.g. 3000000000 gives
			// null.
			var value = DeserializeLong(valueJson);
			if (!value.HasValue || value.Value < int.MinValue || value.Value > int.MaxValue)
			{
				return null;
			}
			return (int)value.Value;
		}

		public static string SerializeLong(long? value)
		{
			return value.HasValue ? value.Value.ToString(CultureInfo.InvariantCulture) : Null;
		}

		public static long? DeserializeLong(string valueJson)
		{
			var json = Unquote(Trim(valueJson));
			if (json == null)
			{
				return null;
			}
			long value;
			// Only a leading sign is allowed here, so decimals and exponents fail and fall through
			// to the double path.
			if (long.TryParse(json, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out value))
			{
				return value;
			}
			double d;
			// Fallback for forms such as 1e3 or 2.9: the double is range-checked and then cast,
			// which truncates toward zero, so 1e3 gives 1000, 2.9 gives 2 and -2.9 gives -2.
			if (double.TryParse(json, NumberStyles.Float, CultureInfo.InvariantCulture, out d) && d >= long.MinValue && d <= long.MaxValue)
			{
				return (long)d;
			}
			return null;
		}

		public static string SerializeDouble(double? value)
		{
			// NaN and infinities have no JSON form, so they are written as null, and reading that
			// back gives null rather than NaN.
			if (!value.HasValue || double.IsNaN(value.Value) || double.IsInfinity(value.Value))
			{
				return Null;
			}
			// The "R" format writes text that parses back to the same double, e.g. 0.1 is written
			// as 0.1.
			return value.Value.ToString("R", CultureInfo.InvariantCulture);
		}

		public static double? DeserializeDouble(string valueJson)
		{
			var json = Unquote(Trim(valueJson));
			if (json == null)
			{
				return null;
			}
			double value;
			if (double.TryParse(json, NumberStyles.Float, CultureInfo.InvariantCulture, out value))
			{
				return value;
			}
			return null;
		}

		/// <summary>
		/// Writes JSON text as it is (null becomes the JSON null).
		/// </summary>
		public static string SerializeRaw(string valueJson)
		{
			// The text is pasted into the output unchecked by WriteObject and SerializeArray, so
			// the caller must supply well-formed JSON.
			var json = Trim(valueJson);
			return json == null ? Null : json;
		}

		/// <summary>
		/// Returns a value's JSON text as it is (the JSON null becomes null).
		/// </summary>
		public static string DeserializeRaw(string valueJson)
		{
			// Because Trim maps the null literal to null, a raw null value cannot be told apart
			// from a missing one.
			return Trim(valueJson);
		}

		#endregion

		#region Arrays

		public static string SerializeRawArray(string[] valueJsons)
		{
			return SerializeArray(valueJsons, SerializeRaw);
		}

		public static string SerializeStringArray(string[] values)
		{
			return SerializeArray(values, SerializeString);
		}

		public static string[] DeserializeStringArray(string arrayJson)
		{
			return DeserializeArray(arrayJson, DeserializeString);
		}

		public static string SerializeIntegerArray(int[] values)
		{
			return SerializeArray(values, v => SerializeInteger(v));
		}

		public static int[] DeserializeIntegerArray(string arrayJson)
		{
			// GetValueOrDefault turns null or unreadable elements into 0 and keeps the array
			// length, so [1,"x",null] reads as {1,0,0}.
			return DeserializeArray(arrayJson, json => DeserializeInteger(json).GetValueOrDefault());
		}

		public static string SerializeLongArray(long[] values)
		{
			return SerializeArray(values, v => SerializeLong(v));
		}

		public static long[] DeserializeLongArray(string arrayJson)
		{
			return DeserializeArray(arrayJson, json => DeserializeLong(json).GetValueOrDefault());
		}

		public static string SerializeObjectArray<T>(T[] objects, Function1<T, string> serializer)
		{
			return SerializeArray(objects, serializer);
		}

		public static List<T> DeserializeObjectArray<T>(string arrayJson, Function1<string, T> deserializer)
		{
			// Anything other than a well-formed array, including null, blank text and the null
			// literal, gives null; only [] gives an empty list.
			var elements = ParseArray(arrayJson);
			if (elements == null)
			{
				return null;
			}
			var list = new List<T>(elements.Count);
			foreach (var element in elements)
			{
				// Each element arrives as raw JSON without surrounding whitespace, e.g. [ "a" , 2
				// ] passes "\"a\"" and then 2.
				list.Add(deserializer(element));
			}
			return list;
		}

		private static string SerializeArray<T>(T[] values, Function1<T, string> serializer)
		{
			if (values == null)
			{
				return Null;
			}
			var sb = new StringBuilder();
			sb.Append('[');
			for (var i = 0; i < values.Length; i++)
			{
				if (i > 0)
				{
					sb.Append(',');
				}
				// A serializer that returns null still gives a well-formed element, the null
				// literal.
				sb.Append(serializer(values[i]) ?? Null);
			}
			sb.Append(']');
			return sb.ToString();
		}

		private static T[] DeserializeArray<T>(string arrayJson, Function1<string, T> deserializer)
		{
			var list = DeserializeObjectArray(arrayJson, deserializer);
			return list == null ? null : list.ToArray();
		}

		#endregion

		#region Objects and dictionaries

		/// <summary>
		/// Writes an object: the callback fills a dictionary of property names to JSON values.
		/// </summary>
		public static string SerializeObject<T>(T obj, Action2<T, Dictionary<string, string>> serializeProperties)
		{
			// For a value-type T this test is false, so such values are always serialized.
			if (obj == null)
			{
				return Null;
			}
			var jsonObject = new Dictionary<string, string>();
			// The callback decides which keys appear; since it fills a dictionary, a key set twice
			// keeps only its last value.
			serializeProperties(obj, jsonObject);
			return WriteObject(jsonObject);
		}

		/// <summary>
		/// Reads an object: the creator makes the instance, the callback takes each property name with its JSON value.
		/// </summary>
		public static T DeserializeObject<T>(string objectJson, Function0<T> creator, Action3<T, string, string> deserializeProperty)
		{
			var properties = ParseObject(objectJson);
			if (properties == null)
			{
				// Text that is not a well-formed object gives default(T), and the creator is not
				// called.
				return default(T);
			}
			var obj = creator();
			foreach (var property in properties)
			{
				// Properties arrive in document order and a duplicated key is passed each time it
				// appears, so whatever the callback does with the later one prevails; unknown keys
				// are passed too.
				deserializeProperty(obj, property.Key, property.Value);
			}
			return obj;
		}

		/// <summary>
		/// As <see cref="SerializeObject{T}"/>, and keeps the written JSON on the object, marking it clean.
		/// </summary>
		public static string SerializeObjectFast<T>(T obj, Action2<T, Dictionary<string, string>> serializeProperties)
			where T : Serializable
		{
			var json = SerializeObject(obj, serializeProperties);
			if (obj != null)
			{
				obj.Serialized = json;
				obj.IsDirty = false;
			}
			return json;
		}

		/// <summary>
		/// As <see cref="DeserializeObject{T}"/>, and keeps the read JSON on the object, marking it clean.
		/// </summary>
		public static T DeserializeObjectFast<T>(string objectJson, Function0<T> creator, Action3<T, string, string> deserializeProperty)
			where T : Serializable
		{
			var obj = DeserializeObject(objectJson, creator, deserializeProperty);
			if (obj != null)
			{
				// The trimmed input is stored rather than a rewrite, so its inner spacing and key
				// order are kept as read.
				obj.Serialized = Trim(objectJson);
				obj.IsDirty = false;
			}
			return obj;
		}

		public static string SerializeDictionary<T>(Dictionary<string, T> dictionary, Function1<T, string> serializer)
		{
			if (dictionary == null)
			{
				return Null;
			}
			var jsonObject = new Dictionary<string, string>();
			foreach (var pair in dictionary)
			{
				// A serializer that returns null is written as the null literal by WriteObject.
				jsonObject[pair.Key] = serializer(pair.Value);
			}
			return WriteObject(jsonObject);
		}

		public static Dictionary<string, T> DeserializeDictionary<T>(string dictionaryJson, Function0<Dictionary<string, T>> creator, Function1<string, T> deserializer)
		{
			var properties = ParseObject(dictionaryJson);
			if (properties == null)
			{
				return null;
			}
			var dictionary = creator();
			foreach (var property in properties)
			{
				// The indexer makes a later duplicate key overwrite an earlier one.
				dictionary[property.Key] = deserializer(property.Value);
			}
			return dictionary;
		}

		private static string WriteObject(Dictionary<string, string> jsonObject)
		{
			var sb = new StringBuilder();
			sb.Append('{');
			var first = true;
			foreach (var pair in jsonObject)
			{
				if (!first)
				{
					sb.Append(',');
				}
				first = false;
				// Keys are escaped through SerializeString, while values are written verbatim.
				sb.Append(SerializeString(pair.Key));
				sb.Append(':');
				sb.Append(pair.Value ?? Null);
			}
			sb.Append('}');
			return sb.ToString();
		}

		#endregion

		#region Validation

		/// <summary>
		/// Checks that the text is exactly one well-formed JSON value (RFC 8259).
		/// </summary>
		public static bool IsValidJson(string json)
		{
			if (json == null)
			{
				return false;
			}
			// Whitespace is allowed around the value; " [1, 2] " is valid, "[1,]" is not, and "01"
			// is not because the number ends after 0 and the 1 is left over.
			var index = SkipWhitespace(json, 0);
			if (!TrySkipValue(json, ref index))
			{
				return false;
			}
			return SkipWhitespace(json, index) == json.Length;
		}

		#endregion

		#region Reading

		/// <summary>
		/// Splits a JSON object into its property names and their raw JSON values; null if it is not an object.
		/// </summary>
		private static List<KeyValuePair<string, string>> ParseObject(string objectJson)
		{
			var json = Trim(objectJson);
			// Trim has already ruled out empty text, so json[0] is in range.
			if (json == null || json[0] != '{')
			{
				return null;
			}
			var properties = new List<KeyValuePair<string, string>>();
			var index = SkipWhitespace(json, 1);
			if (index < json.Length && json[index] == '}')
			{
				// Even an empty object must be followed only by whitespace, so {}x gives null.
				return SkipWhitespace(json, index + 1) == json.Length ? properties : null;
			}
			while (index < json.Length)
			{
				string key;
				// This also rejects unquoted keys, e.g. {a:1}.
				if (!TryReadString(json, ref index, out key))
				{
					return null;
				}
				index = SkipWhitespace(json, index);
				if (index >= json.Length || json[index] != ':')
				{
					return null;
				}
				index = SkipWhitespace(json, index + 1);
				var start = index;
				if (!TrySkipValue(json, ref index))
				{
					return null;
				}
				// The value is sliced from the source, so a nested object or array stays raw JSON
				// for the callback to parse in turn.
				properties.Add(new KeyValuePair<string, string>(key, json.Substring(start, index - start)));
				index = SkipWhitespace(json, index);
				if (index >= json.Length)
				{
					return null;
				}
				if (json[index] == '}')
				{
					return SkipWhitespace(json, index + 1) == json.Length ? properties : null;
				}
				if (json[index] != ',')
				{
					return null;
				}
				index = SkipWhitespace(json, index + 1);
			}
			// Reached when the text ends right after a comma, e.g. {"a":1, gives null.
			return null;
		}

		/// <summary>
		/// Splits a JSON array into the raw JSON of its elements; null if it is not an array.
		/// </summary>
		private static List<string> ParseArray(string arrayJson)
		{
			var json = Trim(arrayJson);
			if (json == null || json[0] != '[')
			{
				return null;
			}
			var elements = new List<string>();
			var index = SkipWhitespace(json, 1);
			if (index < json.Length && json[index] == ']')
			{
				return SkipWhitespace(json, index + 1) == json.Length ? elements : null;
			}
			while (index < json.Length)
			{
				var start = index;
				if (!TrySkipValue(json, ref index))
				{
					return null;
				}
				elements.Add(json.Substring(start, index - start));
				index = SkipWhitespace(json, index);
				if (index >= json.Length)
				{
					return null;
				}
				if (json[index] == ']')
				{
					return SkipWhitespace(json, index + 1) == json.Length ? elements : null;
				}
				if (json[index] != ',')
				{
					return null;
				}
				index = SkipWhitespace(json, index + 1);
			}
			return null;
		}

		/// <summary>
		/// Moves past one JSON value starting at index (no leading whitespace); false if it is malformed.
		/// </summary>
		private static bool TrySkipValue(string json, ref int index)
		{
			// Values are checked in full, recursing into nested objects and arrays, so a malformed
			// inner value makes the whole enclosing value fail.
			if (index >= json.Length)
			{
				return false;
			}
			var c = json[index];
			if (c == '"')
			{
				string ignored;
				return TryReadString(json, ref index, out ignored);
			}
			if (c == '{')
			{
				index = SkipWhitespace(json, index + 1);
				if (index < json.Length && json[index] == '}')
				{
					index++;
					return true;
				}
				while (true)
				{
					string key;
					if (index >= json.Length || json[index] != '"' || !TryReadString(json, ref index, out key))
					{
						return false;
					}
					index = SkipWhitespace(json, index);
					if (index >= json.Length || json[index] != ':')
					{
						return false;
					}
					index = SkipWhitespace(json, index + 1);
					if (!TrySkipValue(json, ref index))
					{
						return false;
					}
					index = SkipWhitespace(json, index);
					if (index >= json.Length)
					{
						return false;
					}
					if (json[index] == '}')
					{
						index++;
						return true;
					}
					if (json[index] != ',')
					{
						return false;
					}
					index = SkipWhitespace(json, index + 1);
				}
			}
			if (c == '[')
			{
				index = SkipWhitespace(json, index + 1);
				if (index < json.Length && json[index] == ']')
				{
					index++;
					return true;
				}
				while (true)
				{
					if (!TrySkipValue(json, ref index))
					{
						return false;
					}
					index = SkipWhitespace(json, index);
					if (index >= json.Length)
					{
						return false;
					}
					if (json[index] == ']')
					{
						index++;
						return true;
					}
					if (json[index] != ',')
					{
						return false;
					}
					index = SkipWhitespace(json, index + 1);
				}
			}
			if (c == 't')
			{
				return TrySkipLiteral(json, ref index, "true");
			}
			if (c == 'f')
			{
				return TrySkipLiteral(json, ref index, "false");
			}
			if (c == 'n')
			{
				return TrySkipLiteral(json, ref index, "null");
			}
			// Any other first character goes to number parsing, which fails unless it is a digit
			// or a minus sign.
			return TrySkipNumber(json, ref index);
		}

		private static bool TrySkipLiteral(string json, ref int index, string literal)
		{
			// If fewer characters remain than the literal has, the comparison fails, so "tru" at
			// the end is rejected; text after a full literal, as in truex, is left for the caller
			// to reject.
			if (string.CompareOrdinal(json, index, literal, 0, literal.Length) != 0)
			{
				return false;
			}
			index += literal.Length;
			return true;
		}

		private static bool TrySkipNumber(string json, ref int index)
		{
			var i = index;
			if (i < json.Length && json[i] == '-')
			{
				i++;
			}
			if (i >= json.Length || !IsDigit(json[i]))
			{
				return false;
			}
			// A leading zero takes no more digits, so for 012 the number ends after 0.
			if (json[i] == '0')
			{
				i++;
			}
			else
			{
				while (i < json.Length && IsDigit(json[i]))
				{
					i++;
				}
			}
			// A decimal point needs at least one digit after it, so 1. fails.
			if (i < json.Length && json[i] == '.')
			{
				i++;
				if (i >= json.Length || !IsDigit(json[i]))
				{
					return false;
				}
				while (i < json.Length && IsDigit(json[i]))
				{
					i++;
				}
			}
			// The exponent may carry a sign but needs a digit: 1e+5 passes and 1e fails.
			if (i < json.Length && (json[i] == 'e' || json[i] == 'E'))
			{
				i++;
				if (i < json.Length && (json[i] == '+' || json[i] == '-'))
				{
					i++;
				}
				if (i >= json.Length || !IsDigit(json[i]))
				{
					return false;
				}
				while (i < json.Length && IsDigit(json[i]))
				{
					i++;
				}
			}
			index = i;
			return true;
		}

		/// <summary>
		/// Reads a JSON string starting at the opening quote at index and unescapes it.
		/// </summary>
		private static bool TryReadString(string json, ref int index, out string value)
		{
			value = null;
			if (index >= json.Length || json[index] != '"')
			{
				return false;
			}
			var sb = new StringBuilder();
			var i = index + 1;
			while (i < json.Length)
			{
				var c = json[i++];
				if (c == '"')
				{
					value = sb.ToString();
					index = i;
					return true;
				}
				// Raw control characters must be escaped inside a string, so a literal newline
				// fails.
				if (c < 0x20)
				{
					return false;
				}
				if (c != '\\')
				{
					sb.Append(c);
					continue;
				}
				if (i >= json.Length)
				{
					return false;
				}
				c = json[i++];
				switch (c)
				{
					case '"':
					case '\\':
					case '/':
						sb.Append(c);
						break;
					case 'b':
						sb.Append('\b');
						break;
					case 'f':
						sb.Append('\f');
						break;
					case 'n':
						sb.Append('\n');
						break;
					case 'r':
						sb.Append('\r');
						break;
					case 't':
						sb.Append('\t');
						break;
					case 'u':
						int code;
						if (i + 4 > json.Length || !int.TryParse(json.Substring(i, 4), NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out code))
						{
							return false;
						}
						sb.Append((char)code);
						i += 4;
						break;
					default:
						return false;
				}
			}
			// Text that ends before a closing quote fails.
			return false;
		}

		private static bool IsDigit(char c)
		{
			return c >= '0' && c <= '9';
		}

		private static bool IsWhitespace(char c)
		{
			// Only the four JSON whitespace characters count; other spaces such as a non-breaking
			// space are not skipped.
			return c == ' ' || c == '\t' || c == '\n' || c == '\r';
		}

		private static int SkipWhitespace(string json, int index)
		{
			while (index < json.Length && IsWhitespace(json[index]))
			{
				index++;
			}
			return index;
		}

		/// <summary>
		/// Trims whitespace; returns null for null, empty text and the JSON null.
		/// </summary>
		private static string Trim(string json)
		{
			if (json == null)
			{
				return null;
			}
			json = json.Trim(' ', '\t', '\n', '\r');
			// A quoted "null" keeps its quotes here and so is still read as a string.
			if (json.Length == 0 || json == Null)
			{
				return null;
			}
			return json;
		}

		/// <summary>
		/// Accepts numbers and booleans also when written as JSON strings.
		/// </summary>
		private static string Unquote(string json)
		{
			// If the quoted text is malformed, DeserializeString returns null and the whole value
			// becomes null.
			if (json != null && json.Length >= 2 && json[0] == '"')
			{
				return DeserializeString(json);
			}
			return json;
		}

		#endregion
	}
}
