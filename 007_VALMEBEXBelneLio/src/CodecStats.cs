/*
 * Records a codec seen in stats: its direction, payload type, name, clock rate, channel count and
 * parameters. ToJson and FromJson route through JsonSerializer into the protected hooks, which run
 * the BaseStats hooks before their own keys. The setters are internal, so code outside this
 * assembly gets values only by reading them, for example after FromJson. IsEquivalent compares all
 * six codec fields.
 */
using System.Collections.Generic;

namespace VALMEBEX.BelneLio
{
	/// <summary>Provides information about a codec used by your app, implementation, or the browser API underneath.</summary>
	public class CodecStats : BaseStats, IEquivalent<CodecStats>
	{
		/// <summary>Gets the type of codec, encode or decode.</summary>
		public global::VALMEBEX.BelneLio.CodecType CodecType { get; internal set; }
		/// <summary>Gets the payload type.</summary>
		public int PayloadType { get; internal set; }
		/// <summary>Gets the codec name.</summary>
		public string Name { get; internal set; }
		/// <summary>Gets the clock rate, in Hz.</summary>
		public int ClockRate { get; internal set; }
		/// <summary>Gets the channel count.</summary>
		public int ChannelCount { get; internal set; }
		/// <summary>Gets the parameters.</summary>
		public string Parameters { get; internal set; }

		public string ToJson()
		{
			return ToJson(this);
		}
		public static string ToJson(CodecStats codec)
		{
			return JsonSerializer.SerializeObject(codec, (obj, jsonObject) =>
			{
				obj.SerializeProperties(jsonObject);
			});
		}
		public static CodecStats FromJson(string codecJson)
		{
			return JsonSerializer.DeserializeObject(codecJson, () =>
			{
				return new CodecStats();
			}, (obj, key, valueJson) =>
			{
				obj.DeserializeProperties(key, valueJson);
			});
		}

		protected override void SerializeProperties(Dictionary<string, string> jsonObject)
		{
			base.SerializeProperties(jsonObject);
			// Any CodecType other than Encode is written as "decode". Payload type is written even
			// when it is 0.
			jsonObject["codecType"] = JsonSerializer.SerializeString(CodecType == global::VALMEBEX.BelneLio.CodecType.Encode ? "encode" : "decode");
			jsonObject["payloadType"] = JsonSerializer.SerializeInteger(PayloadType);
			if (Name != null)
			{
				jsonObject["name"] = JsonSerializer.SerializeString(Name);
			}
			// Clock rate is always written, while a ChannelCount of 0 is left out. With no key,
			// FromJson keeps the default 0, so 0 still survives a round trip.
			jsonObject["clockRate"] = JsonSerializer.SerializeInteger(ClockRate);
			if (ChannelCount != 0)
			{
				jsonObject["channelCount"] = JsonSerializer.SerializeInteger(ChannelCount);
			}
			if (Parameters != null)
			{
				jsonObject["parameters"] = JsonSerializer.SerializeString(Parameters);
			}
		}
		protected override void DeserializeProperties(string key, string valueJson)
		{
			base.DeserializeProperties(key, valueJson);
			switch (key)
			{
				case "codecType":
					var codecType = JsonSerializer.DeserializeString(valueJson);
					// Only the exact text "encode" maps to Encode; "decode", any other text or
					// null becomes Decode.
					CodecType = codecType == "encode" ? global::VALMEBEX.BelneLio.CodecType.Encode : global::VALMEBEX.BelneLio.CodecType.Decode;
					break;
				case "payloadType":
					// These integer keys must hold a number: .Value on a null result throws
					// InvalidOperationException.
					PayloadType = JsonSerializer.DeserializeInteger(valueJson).Value;
					break;
				case "name":
					Name = JsonSerializer.DeserializeString(valueJson);
					break;
				case "clockRate":
					ClockRate = JsonSerializer.DeserializeInteger(valueJson).Value;
					break;
				case "channelCount":
					ChannelCount = JsonSerializer.DeserializeInteger(valueJson).Value;
					break;
				case "parameters":
					Parameters = JsonSerializer.DeserializeString(valueJson);
					break;
			}
		}

		/// <summary>Determines whether this instance is equivalent to the specified other instance.</summary>
		/// <param name="instance">The other instance.</param>
		/// <returns><c>true</c> if the instances are equivalent; otherwise <c>false</c>.</returns>
		public bool IsEquivalent(CodecStats instance)
		{
			// Names and parameters are compared by string contents and the other fields by value.
			// Inherited stats are not compared here.
			if (instance == null)
			{
				return false;
			}
			else if (instance.CodecType != CodecType)
			{
				return false;
			}
			else if (instance.PayloadType != PayloadType)
			{
				return false;
			}
			else if (instance.Name != Name)
			{
				return false;
			}
			else if (instance.ClockRate != ClockRate)
			{
				return false;
			}
			else if (instance.ChannelCount != ChannelCount)
			{
				return false;
			}
			else if (instance.Parameters != Parameters)
			{
				return false;
			}
			return true;
		}
	}
}
