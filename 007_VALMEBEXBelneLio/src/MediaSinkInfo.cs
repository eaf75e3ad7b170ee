using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;

namespace VALMEBEX.BelneLio
{
	/// <summary>
	/// Provides diagnostics details for a media sink.
	/// </summary>
	public class MediaSinkInfo : Info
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
		/// Creates an instance of the object.
		/// </summary>
		public MediaSinkInfo() {}

		/// <summary>
		/// Builds a snapshot from current stats. lastStats is the previous stats, or null for the
		/// first snapshot; with null, every field is copied as is.
		/// </summary>
		internal MediaSinkInfo(MediaSinkStats stats, MediaSinkStats lastStats)
		{
			Id = stats.Id;
			var init = lastStats == null;

			// After the first snapshot, each string goes through ProcessString together with its
			// previous value. The init test also keeps lastStats from being dereferenced when it
			// is null.
			Tag = init ? stats.Tag : ProcessString(stats.Tag, lastStats.Tag);
			Label = init ? stats.Label : ProcessString(stats.Label, lastStats.Label);
			OutputId = init ? stats.OutputId : ProcessString(stats.OutputId, lastStats.OutputId);
			OutputName = init ? stats.OutputName : ProcessString(stats.OutputName, lastStats.OutputName);

			// InputFormat stays null when the sink reports no format and also when the format is
			// equivalent to the last one, so an unchanged format is left out of the JSON.
			if (stats.InputFormat != null)
			{
				if (init || !(stats.InputFormat.IsEquivalent(lastStats.InputFormat)))
				{
					// A new FormatInfo is built from name, clock rate and channel count, so the
					// snapshot does not share the stats object's FormatInfo.
					InputFormat = new FormatInfo(stats.InputFormat.Name, stats.InputFormat.ClockRate, stats.InputFormat.ChannelCount);
				}
			}
		}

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
		/// <param name="mediaSinkInfo">The instance.</param>
		/// <returns>The JSON string.</returns>
		public static string ToJson(MediaSinkInfo mediaSinkInfo)
		{
			return JsonSerializer.SerializeObject(mediaSinkInfo, delegate (MediaSinkInfo info, Dictionary<string, string> dict) { info.SerializeProperties(dict); });
		}

		/// <summary>
		/// Creates an instance of the object from a JSON string of serialized properties.
		/// </summary>
		/// <param name="mediaSinkInfoJson">The JSON string.</param>
		/// <returns>The instance.</returns>
		public static MediaSinkInfo FromJson(string mediaSinkInfoJson)
		{
			return JsonSerializer.DeserializeObject(mediaSinkInfoJson, () => new MediaSinkInfo(), delegate (MediaSinkInfo info, string key, string value) { info.DeserializeProperties(key, value); });
		}

		/// <summary>
		/// Creates a JSON string from an instance array of the object containing all serialized properties.
		/// </summary>
		/// <param name="mediaSinkInfos">The instance array.</param>
		/// <returns>The JSON string.</returns>
		public static string ToJsonArray(MediaSinkInfo[] mediaSinkInfos)
		{
			return JsonSerializer.SerializeObjectArray(mediaSinkInfos, ToJson);
		}

		/// <summary>
		/// Creates an instance array of the object from a JSON string of serialized properties.
		/// </summary>
		/// <param name="mediaSinkInfosJson">The JSON string.</param>
		/// <returns>The instance array.</returns>
		public static MediaSinkInfo[] FromJsonArray(string mediaSinkInfosJson)
		{
			var mediaSinkInfos = JsonSerializer.DeserializeObjectArray(mediaSinkInfosJson, FromJson);
			// A null result passes through as null rather than as an empty array.
			return mediaSinkInfos == null ? null : mediaSinkInfos.ToArray();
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

			// Null and empty strings are both omitted, so an empty value reads back as null. The
			// stats classes omit only null.
			if (!string.IsNullOrEmpty(Tag))
			{
				jsonObject["tag"] = JsonSerializer.SerializeString(Tag);
			}
			if (!string.IsNullOrEmpty(Label))
			{
				jsonObject["label"] = JsonSerializer.SerializeString(Label);
			}
			if (!string.IsNullOrEmpty(OutputId))
			{
				jsonObject["outputId"] = JsonSerializer.SerializeString(OutputId);
			}
			if (!string.IsNullOrEmpty(OutputName))
			{
				jsonObject["outputName"] = JsonSerializer.SerializeString(OutputName);
			}
			// Because an unchanged format is kept as null, leaving it out here carries that
			// through to the JSON.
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
	}
}
