/*
 * Describes a codec by name, clock rate, channel count, parameters and payload type, and converts
 * it to and from JSON, alone or as an array. The static ToJson and FromJson pass JsonSerializer
 * lambdas that call the protected hooks, which chain to Info's hooks before handling their own
 * keys. Unlike the stats classes, the numbers are nullable and the setters are public.
 */
using System.Collections.Generic;

namespace VALMEBEX.BelneLio
{
	public class CodecInfo : Info
	{
		/// <summary>Get the name.</summary>
		public string Name { get; set; }
		/// <summary>Gets the clock rate, in Hz.</summary>
		public int? ClockRate { get; set; }
		/// <summary>Get the channel count.</summary>
		public int? ChannelCount { get; set; }
		/// <summary>Gets the parameters.</summary>
		public string Parameters { get; set; }
		/// <summary>Gets the payload type.</summary>
		public int? PayloadType { get; set; }

		public string ToJson()
		{
			return ToJson(this);
		}
		public static string ToJson(CodecInfo codecInfo)
		{
			return JsonSerializer.SerializeObject(codecInfo, (info, dict) =>
			{
				info.SerializeProperties(dict);
			});
		}
		public static CodecInfo FromJson(string codecInfoJson)
		{
			return JsonSerializer.DeserializeObject(codecInfoJson, () =>
			{
				return new CodecInfo();
			}, (info, key, value) =>
			{
				info.DeserializeProperties(key, value);
			});
		}
		public static string ToJsonArray(CodecInfo[] codecInfos)
		{
			return JsonSerializer.SerializeObjectArray(codecInfos, ToJson);
		}
		public static CodecInfo[] FromJsonArray(string codecInfosJson)
		{
			var list = JsonSerializer.DeserializeObjectArray(codecInfosJson, FromJson);
			// A null list from the serializer stays null instead of becoming an empty array.
			return list == null ? null : list.ToArray();
		}

		protected override void SerializeProperties(Dictionary<string, string> jsonObject)
		{
			base.SerializeProperties(jsonObject);
			// IsNullOrEmpty drops empty strings as well: a Name of "" writes no key, so after
			// FromJson it reads back as null, not "".
			if (!string.IsNullOrEmpty(Name))
			{
				jsonObject["name"] = JsonSerializer.SerializeString(Name);
			}
			// Only null integers are left out; a clock rate of 0 is not null and is still written.
			if (ClockRate != null)
			{
				jsonObject["clockRate"] = JsonSerializer.SerializeInteger(ClockRate);
			}
			if (ChannelCount != null)
			{
				jsonObject["channelCount"] = JsonSerializer.SerializeInteger(ChannelCount);
			}
			if (!string.IsNullOrEmpty(Parameters))
			{
				jsonObject["parameters"] = JsonSerializer.SerializeString(Parameters);
			}
			if (PayloadType != null)
			{
				jsonObject["payloadType"] = JsonSerializer.SerializeInteger(PayloadType);
			}
		}
		protected override void DeserializeProperties(string key, string valueJson)
		{
			base.DeserializeProperties(key, valueJson);
			switch (key)
			{
				case "name":
					Name = JsonSerializer.DeserializeString(valueJson);
					break;
				case "clockRate":
					// The nullable result is stored as is, without .Value, so these keys do not
					// have to hold a number.
					ClockRate = JsonSerializer.DeserializeInteger(valueJson);
					break;
				case "channelCount":
					ChannelCount = JsonSerializer.DeserializeInteger(valueJson);
					break;
				case "parameters":
					Parameters = JsonSerializer.DeserializeString(valueJson);
					break;
				case "payloadType":
					PayloadType = JsonSerializer.DeserializeInteger(valueJson);
					break;
			}
		}
	}
}
