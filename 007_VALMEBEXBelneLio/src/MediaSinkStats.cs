using System;
using System.Collections.Generic;
using System.Linq;

namespace VALMEBEX.BelneLio
{
	/// <summary>
	/// Provides statistics for a media sink.
	/// </summary>
	public class MediaSinkStats : BaseStats, IEquivalent<MediaSinkStats>
	{
		/// <summary>
		/// Gets or sets the tag.
		/// </summary>
		public string Tag { get; set; }

		/// <summary>
		/// Gets or sets the label.
		/// </summary>
		public string Label { get; set; }

		/// <summary>
		/// Gets or sets a value indicating whether or not the sink is muted.
		/// </summary>
		public bool Muted { get; set; }

		/// <summary>
		/// Gets or sets the output id.
		/// </summary>
		public string OutputId { get; set; }

		/// <summary>
		/// Gets or sets the output name.
		/// </summary>
		public string OutputName { get; set; }

		/// <summary>
		/// Gets or sets the input format.
		/// </summary>
		public FormatInfo InputFormat { get; set; }

		/// <summary>
		/// Creates a JSON string from an instance of the object containing all serialized properties.
		/// </summary>
		/// <returns>The JSON string.</returns>
		public string ToJson()
		{
			return ToJson(this);
		}

		/// <summary>
		/// Creates a JSON string from an instance of the object containing all serialized properties.
		/// </summary>
		/// <param name="instance">The instance.</param>
		/// <returns>The JSON string.</returns>
		public static string ToJson(MediaSinkStats instance)
		{
			return JsonSerializer.SerializeObject(instance, delegate (MediaSinkStats info, Dictionary<string, string> dict) { info.SerializeProperties(dict); });
		}

		/// <summary>
		/// Creates an instance of the object from a JSON string of serialized properties.
		/// </summary>
		/// <param name="instanceJson">The JSON string.</param>
		/// <returns>The instance.</returns>
		public static MediaSinkStats FromJson(string instanceJson)
		{
			return JsonSerializer.DeserializeObject(instanceJson, () => new MediaSinkStats(), delegate (MediaSinkStats info, string key, string value) { info.DeserializeProperties(key, value); });
		}

		/// <summary>
		/// Creates a JSON string from an array of the object containing all serialized properties.
		/// </summary>
		/// <param name="array">The array.</param>
		/// <returns>The JSON string.</returns>
		public static string ToJsonArray(MediaSinkStats[] array)
		{
			return JsonSerializer.SerializeObjectArray(array, ToJson);
		}

		/// <summary>
		/// Creates an array of the object from a JSON string of serialized properties.
		/// </summary>
		/// <param name="arrayJson">The JSON string.</param>
		/// <returns>The array.</returns>
		public static MediaSinkStats[] FromJsonArray(string arrayJson)
		{
			var array = JsonSerializer.DeserializeObjectArray(arrayJson, FromJson);
			// A null result passes through as null rather than as an empty array.
			return array == null ? null : array.ToArray();
		}

		/// <summary>
		/// Serializes all properties to a JSON dictionary from an instance of the object.
		/// </summary>
		/// <param name="jsonObject">The JSON dictionary.</param>
		protected override void SerializeProperties(Dictionary<string, string> jsonObject)
		{
			// Base keys are written first; a key set below with the same name replaces the base
			// value.
			base.SerializeProperties(jsonObject);
			// Only null strings are omitted, so an empty string round-trips as empty, unlike in
			// MediaSinkInfo.
			if (Tag != null)
			{
				jsonObject["tag"] = JsonSerializer.SerializeString(Tag);
			}
			if (Label != null)
			{
				jsonObject["label"] = JsonSerializer.SerializeString(Label);
			}
			// Muted is always written, so a round trip restores false explicitly instead of
			// relying on the default.
			jsonObject["muted"] = JsonSerializer.SerializeBoolean(Muted);
			if (OutputId != null)
			{
				jsonObject["outputId"] = JsonSerializer.SerializeString(OutputId);
			}
			if (OutputName != null)
			{
				jsonObject["outputName"] = JsonSerializer.SerializeString(OutputName);
			}
			if (InputFormat != null)
			{
				jsonObject["inputFormat"] = FormatInfo.ToJson(InputFormat);
			}
		}

		/// <summary>
		/// Deserializes a single property on an instance of the object.
		/// </summary>
		/// <param name="key">The key.</param>
		/// <param name="valueJson">The JSON value.</param>
		protected override void DeserializeProperties(string key, string valueJson)
		{
			base.DeserializeProperties(key, valueJson);

			// Keys not listed are ignored here after the base class has seen them.
			switch (key)
			{
				case "tag":
					Tag = JsonSerializer.DeserializeString(valueJson);
					break;
				case "label":
					Label = JsonSerializer.DeserializeString(valueJson);
					break;
				case "muted":
					// The result is unwrapped with .Value, so a muted value that deserializes to
					// no value throws instead of becoming false.
					Muted = JsonSerializer.DeserializeBoolean(valueJson).Value;
					break;
				case "outputId":
					OutputId = JsonSerializer.DeserializeString(valueJson);
					break;
				case "outputName":
					OutputName = JsonSerializer.DeserializeString(valueJson);
					break;
				case "inputFormat":
					InputFormat = FormatInfo.FromJson(valueJson);
					break;
			}
		}

		/// <summary>
		/// Determines whether the instance is equivalent to the instance.
		/// </summary>
		/// <param name="instance">The instance.</param>
		/// <returns>A Boolean indicating if the instance is equivalent to the instance.</returns>
		public bool IsEquivalent(MediaSinkStats instance)
		{
			// Nothing is equivalent to null.
			if (instance == null)
			{
				return false;
			}
			// This check is one-sided: a format only on this side fails here, while a format only
			// on the other side is passed to that side's IsEquivalent below.
			if (instance.InputFormat == null && InputFormat != null)
			{
				return false;
			}

			// Only the fields declared in this class are compared, not those from BaseStats.
			// String == is ordinal, and null is not equal to empty. When neither side has a
			// format, the last term holds.
			return instance.Tag == Tag &&
				instance.Label == Label &&
				instance.Muted == Muted &&
				instance.OutputId == OutputId &&
				instance.OutputName == OutputName &&
				(instance.InputFormat == null || instance.InputFormat.IsEquivalent(InputFormat));
		}
	}
}
