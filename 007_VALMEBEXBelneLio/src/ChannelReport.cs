/*
 * Carries per-channel message statistics on top of Report: an id plus sent and received counts of
 * messages and message bytes, each nullable so an unset value is left out of the JSON. Writing and
 * reading go through the overridden SerializeProperties and DeserializeProperties, which run the
 * base first. ToJsonArray and FromJsonArray apply the single-object methods to each element, and
 * IsEquivalent compares two reports field by field.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace VALMEBEX.BelneLio
{
	/// <summary>
	/// A channel report.
	/// 
	/// </summary>
	public class ChannelReport : Report
	{

		
		/// <summary>
		/// The id.
		/// 
		/// </summary>
		public string Id { get; set; }

		/// <summary>
		/// The messages sent.
		/// 
		/// </summary>
		public System.Nullable<long> MessagesSent { get; set; }

		/// <summary>
		/// The message bytes sent.
		/// 
		/// </summary>
		public System.Nullable<long> MessageBytesSent { get; set; }

		/// <summary>
		/// Gets or sets the messagesReceived.
		/// </summary>
		public System.Nullable<long> MessagesReceived { get; set; }

		/// <summary>
		/// Gets or sets the messageBytesReceived.
		/// </summary>
		public System.Nullable<long> MessageBytesReceived { get; set; }

		protected override void SerializeProperties(Dictionary<string, string> jsonObject)
        {
            base.SerializeProperties(jsonObject);
			// Only non-null values are written; a report with MessagesSent = 12 and the other four
			// null adds just the messagesSent key to what the base wrote.
			if (this.Id != null) {
				jsonObject["id"] = JsonSerializer.SerializeString(this.Id);
			}
			if (this.MessagesSent != null) {
				jsonObject["messagesSent"] = JsonSerializer.SerializeLong(this.MessagesSent);
			}
			if (this.MessageBytesSent != null) {
				jsonObject["messageBytesSent"] = JsonSerializer.SerializeLong(this.MessageBytesSent);
			}
			if (this.MessagesReceived != null) {
				jsonObject["messagesReceived"] = JsonSerializer.SerializeLong(this.MessagesReceived);
			}
			if (this.MessageBytesReceived != null) {
				jsonObject["messageBytesReceived"] = JsonSerializer.SerializeLong(this.MessageBytesReceived);
			}
        }
        internal bool IsEquivalent(ChannelReport otherReport) {
			// A null other report gives false. Id uses string equality, so two null ids match, and
			// only the five properties declared here are compared; values kept by the Report base
			// take no part.
			return otherReport != null
				&& this.Id == otherReport.Id
				&& Utility.NullableLongEquals(this.MessagesSent, otherReport.MessagesSent)
				&& Utility.NullableLongEquals(this.MessageBytesSent, otherReport.MessageBytesSent)
				&& Utility.NullableLongEquals(this.MessagesReceived, otherReport.MessagesReceived)
				&& Utility.NullableLongEquals(this.MessageBytesReceived, otherReport.MessageBytesReceived)
				;
		}

		protected override void DeserializeProperties(string key, string valueJson)
        {
            // The base reads its own keys first, then the switch picks out the five report keys;
            // any other key is ignored here.
            base.DeserializeProperties(key, valueJson);
			switch (key)
			{
				case "id":
					this.Id = JsonSerializer.DeserializeString(valueJson);
					break;
				case "messagesSent":
					this.MessagesSent = JsonSerializer.DeserializeLong(valueJson);
					break;
				case "messageBytesSent":
					this.MessageBytesSent = JsonSerializer.DeserializeLong(valueJson);
					break;
				case "messagesReceived":
					this.MessagesReceived = JsonSerializer.DeserializeLong(valueJson);
					break;
				case "messageBytesReceived":
					this.MessageBytesReceived = JsonSerializer.DeserializeLong(valueJson);
					break;
			}
		}

		/// <summary>
		/// Serializes a ChannelReport instance to a JSON string.
		/// </summary>
		public string ToJson()
		{
			return ToJson(this);
		}

		public static string ToJson(ChannelReport instance) {
			return JsonSerializer.SerializeObject(instance, delegate (ChannelReport info, Dictionary<string, string> dict) {
				info.SerializeProperties(dict);
			});
		}

		public static ChannelReport FromJson(string instanceJson)
		{
			return JsonSerializer.DeserializeObject(instanceJson, delegate {
				return new ChannelReport();
			}, delegate (ChannelReport info, string key, string value) {
				info.DeserializeProperties(key, value);
			});
		}

		public static string ToJsonArray(ChannelReport[] array) {
			// Each element goes through ChannelReport.ToJson, so array entries have the same shape
			// as single-object output.
			return JsonSerializer.SerializeObjectArray(array, delegate (ChannelReport p) {
				return ChannelReport.ToJson(p);
			});
		}

		public static ChannelReport[] FromJsonArray(string arrayJson) {
			var __list = JsonSerializer.DeserializeObjectArray(arrayJson, delegate (string json) {
				return ChannelReport.FromJson(json);
			});
			// A null list from the deserializer is passed on as null rather than an empty array,
			// so callers see null, not zero elements.
			if (__list == null) {
				return null;
			}
			return __list.ToArray();
		}
    }
}
