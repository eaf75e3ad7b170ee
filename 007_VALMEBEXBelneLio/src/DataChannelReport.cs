using System.Collections.Generic;

namespace VALMEBEX.BelneLio
{
	/// <summary>
	/// Describes a data channel report.
	/// </summary>
	public class DataChannelReport : Report
	{
		/// <summary>
		/// The messages sent value, if any, for the reporting interval.
		/// </summary>
		public long? MessagesSent { get; set; }

		/// <summary>
		/// The bytes sent value, if any, for the reporting interval.
		/// </summary>
		public long? BytesSent { get; set; }

		/// <summary>
		/// The messages received value, if any, for the reporting interval.
		/// </summary>
		public long? MessagesReceived { get; set; }

		/// <summary>
		/// The bytes received value, if any, for the reporting interval.
		/// </summary>
		public long? BytesReceived { get; set; }
		/// <summary>
		/// Default constructor.
		/// </summary>
		public DataChannelReport()
		{ }
		/// <summary>
		/// Util constructor.
		/// </summary>
		internal DataChannelReport(DataChannelStats stats, DataChannelStats lastStats, string eventType)
		{
			// With no previous sample, 0 is passed to ProcessLong as every previous counter. stats
			// itself must be non-null.
			var isLastStatsNull = lastStats == null;
			MessagesSent = Report.ProcessLong(stats.MessagesSent, isLastStatsNull ? 0 : lastStats.MessagesSent);
			BytesSent = Report.ProcessLong(stats.BytesSent, isLastStatsNull ? 0 : lastStats.BytesSent);
			MessagesReceived = Report.ProcessLong(stats.MessagesReceived, isLastStatsNull ? 0 : lastStats.MessagesReceived);
			BytesReceived = Report.ProcessLong(stats.BytesReceived, isLastStatsNull ? 0 : lastStats.BytesReceived);
		}
		protected override void SerializeProperties(Dictionary<string, string> jsonObject)
		{
			base.SerializeProperties(jsonObject);
			// Null counters are left out of the JSON, and an absent key deserializes back to null
			// rather than 0.
			if (MessagesSent != null)
			{
				jsonObject["messagesSent"] = JsonSerializer.SerializeLong(MessagesSent);
			}
			if (BytesSent != null)
			{
				jsonObject["bytesSent"] = JsonSerializer.SerializeLong(BytesSent);
			}
			if (MessagesReceived != null)
			{
				jsonObject["messagesReceived"] = JsonSerializer.SerializeLong(MessagesReceived);
			}
			if (BytesReceived != null)
			{
				jsonObject["bytesReceived"] = JsonSerializer.SerializeLong(BytesReceived);
			}
		}
		/// <summary>
		/// The base class handles its own keys first. Keys not matched below are ignored here.
		/// </summary>
		protected override void DeserializeProperties(string key, string valueJson)
		{
			base.DeserializeProperties(key, valueJson);
			switch (key)
			{
				case "messagesSent":
					{
						MessagesSent = JsonSerializer.DeserializeLong(valueJson);
						break;
					}
				case "bytesSent":
					{
						BytesSent = JsonSerializer.DeserializeLong(valueJson);
						break;
					}
				case "messagesReceived":
					{
						MessagesReceived = JsonSerializer.DeserializeLong(valueJson);
						break;
					}
				case "bytesReceived":
					{
						BytesReceived = JsonSerializer.DeserializeLong(valueJson);
						break;
					}
			}
		}
		/// <summary>
		/// Converts the DataChannelReport instance to a JSON string.
		/// </summary>
		public string ToJson()
		{
			return DataChannelReport.ToJson(this);
		}

		/// <summary>
		/// Converts a DataChannelReport object to a JSON string.
		/// </summary>
		public static string ToJson(DataChannelReport dataChannelReport)
		{
			// The lambda can call the protected SerializeProperties because it is declared inside
			// this class.
			return JsonSerializer.SerializeObject(dataChannelReport, (info, dict) =>
			{
				info.SerializeProperties(dict);
			});
		}

		/// <summary>
		/// Converts a JSON string to a DataChannelReport object.
		/// </summary>
		public static DataChannelReport FromJson(string dataChannelReportJson)
		{
			// Each key is applied to a new default instance, so counters missing from the JSON
			// stay null.
			return JsonSerializer.DeserializeObject(dataChannelReportJson, () => new DataChannelReport(), (info, key, value) =>
			{
				info.DeserializeProperties(key, value);
			});
		}
	}
}
