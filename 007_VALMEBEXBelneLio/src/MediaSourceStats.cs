using System;
using System.Collections.Generic;
using System.Linq;

namespace VALMEBEX.BelneLio
{
	/// <summary>
	/// Provides statistics for a media source.
	/// </summary>
	public class MediaSourceStats : BaseStats, IEquivalent<MediaSourceStats>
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
		/// Gets or sets a value indicating whether or not the source is muted.
		/// </summary>
		public bool Muted { get; set; }

		/// <summary>
		/// Gets or sets the input id.
		/// </summary>
		public string InputId { get; set; }

		/// <summary>
		/// Gets or sets the input name.
		/// </summary>
		public string InputName { get; set; }

		/// <summary>
		/// Gets or sets the output format.
		/// </summary>
		public FormatInfo OutputFormat { get; set; }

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
		public static string ToJson(MediaSourceStats instance)
		{
			return JsonSerializer.SerializeObject(instance, delegate (MediaSourceStats info, Dictionary<string, string> dict) { info.SerializeProperties(dict); });
		}

		/// <summary>
		/// Creates an instance of the object from a JSON string of serialized properties.
		/// </summary>
		/// <param name="instanceJson">The JSON string.</param>
		/// <returns>The instance.</returns>
		public static MediaSourceStats FromJson(string instanceJson)
		{
			return JsonSerializer.DeserializeObject(instanceJson, () => new MediaSourceStats(), delegate (MediaSourceStats info, string key, string value) { info.DeserializeProperties(key, value); });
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
			// Only null strings are omitted, so an empty string is written and read back as empty.
			if (Tag != null)
			{
				jsonObject["tag"] = JsonSerializer.SerializeString(Tag);
			}
			if (Label != null)
			{
				jsonObject["label"] = JsonSerializer.SerializeString(Label);
			}
			// Muted is always written, so a round trip restores false explicitly.
			jsonObject["muted"] = JsonSerializer.SerializeBoolean(Muted);
			if (InputId != null)
			{
				jsonObject["inputId"] = JsonSerializer.SerializeString(InputId);
			}
			if (InputName != null)
			{
				jsonObject["inputName"] = JsonSerializer.SerializeString(InputName);
			}
			if (OutputFormat != null)
			{
				jsonObject["outputFormat"] = FormatInfo.ToJson(OutputFormat);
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
					// .Value unwraps the result, so a muted value that deserializes to no value
					// throws instead of becoming false.
					Muted = JsonSerializer.DeserializeBoolean(valueJson).Value;
					break;
				case "inputId":
					InputId = JsonSerializer.DeserializeString(valueJson);
					break;
				case "inputName":
					InputName = JsonSerializer.DeserializeString(valueJson);
					break;
				case "outputFormat":
					OutputFormat = FormatInfo.FromJson(valueJson);
					break;
			}
		}

		/// <summary>
		/// Determines whether the instance is equivalent to the instance.
		/// </summary>
		/// <param name="instance">The instance.</param>
		/// <returns>A Boolean indicating if the instance is equivalent to the instance.</returns>
		public bool IsEquivalent(MediaSourceStats instance)
		{
			if (instance == null)
			{
				return false;
			}
			// This check is one-sided: a format only on this side fails here, while a format only
			// on the other side goes to that side's IsEquivalent below.
			if (instance.OutputFormat == null && OutputFormat != null)
			{
				return false;
			}

			// Only fields declared here are compared, not those from BaseStats. String == is
			// ordinal, and null differs from empty.
			return instance.Tag == Tag &&
				instance.Label == Label &&
				instance.Muted == Muted &&
				instance.InputId == InputId &&
				instance.InputName == InputName &&
				(instance.OutputFormat == null || instance.OutputFormat.IsEquivalent(OutputFormat));
		}
	}
}
