/*
 * Data stream message and byte counters, extending Report. The internal constructor builds each
 * counter with Report.ProcessLong from the current DataStreamStats and the previous one, passing 0
 * as the previous value when there is no earlier stats object. The public constructor gives an
 * empty report for FromJson to fill. Serialization follows the base-then-own pattern, so only
 * non-null counters are written next to the Report keys in one JSON object.
 */
namespace VALMEBEX.BelneLio {
	using System.Collections.Generic;

	/// <summary>
	/// Input from Data Streams from Client Interop Input/Output channel
	/// </summary>
	public class DataStreamReport : Report {		
		/// <summary>
		/// Messages sent on input channel (session)
		/// </summary>
		public long? MessagesSent { get; set; }

		/// <summary>
		/// Bytes sent by Data
		/// </summary>
		public long? BytesSent { get; set; }

		/// <summary>
		/// Messages Recieved by Data (Total)
		/// </summary>
		public long? MessagesReceived { get; set; }

		/// <summary>
		/// Bytes Recieved by Data (total)
		/// </summary>
		public long? BytesReceived { get; set; }

		/// <summary>
		/// Parameterless constructor used by FromJson; every counter stays null until its key is
		/// read.
		/// </summary>
		public DataStreamReport() {
		}
	 
		internal DataStreamReport(DataStreamStats stats, DataStreamStats lastStats, string eventType) {
			// A null lastStats marks the first report, so each counter passes 0L instead of
			// reading lastStats. The stats argument itself is always read and must not be null.
			var firstReport = lastStats == null;
			MessagesSent = Report.ProcessLong(stats.MessagesSent, firstReport ? 0L : lastStats.MessagesSent);
			BytesSent = Report.ProcessLong(stats.BytesSent, firstReport ? 0L : lastStats.BytesSent);
			MessagesReceived = Report.ProcessLong(stats.MessagesReceived, firstReport ? 0L : lastStats.MessagesReceived);
			BytesReceived = Report.ProcessLong(stats.BytesReceived, firstReport ? 0L : lastStats.BytesReceived);
		}

		/// <summary>
		/// A counter that is zero is still written; only null counters are left out.
		/// </summary>
		protected override void SerializeProperties(System.Collections.Generic.Dictionary<string, string> jsonObject) {
			base.SerializeProperties(jsonObject);			
			if (MessagesSent != null) {
				jsonObject["messagesSent"] = JsonSerializer.SerializeLong(MessagesSent);
			}
			if (BytesSent != null) {
				jsonObject["bytesSent"] = JsonSerializer.SerializeLong(BytesSent);
			}
			if (MessagesReceived != null) {
				jsonObject["messagesReceived"] = JsonSerializer.SerializeLong(MessagesReceived);
			}
			if (BytesReceived != null) {
				jsonObject["bytesReceived"] = JsonSerializer.SerializeLong(BytesReceived);
			}
		}
        protected override void DeserializeProperties(string key, string valueJson) {
			base.DeserializeProperties(key, valueJson);
			// These keys differ from ClientReport's, for example bytesSent here against
			// messageBytesSent there.
			switch (key) {
				case "messagesSent":
					MessagesSent = JsonSerializer.DeserializeLong(valueJson);
					break;
				case "bytesSent":
					BytesSent = JsonSerializer.DeserializeLong(valueJson);
					break;
				case "messagesReceived":
					MessagesReceived = JsonSerializer.DeserializeLong(valueJson);
					break;
				case "bytesReceived":
					BytesReceived = JsonSerializer.DeserializeLong(valueJson);
					break;
			}
		}

		public string ToJson()
		{
			return ToJson(this);
		}

		public static string ToJson(DataStreamReport dataStreamReport)
		{
			return JsonSerializer.SerializeObject(dataStreamReport, delegate(DataStreamReport info, Dictionary<string, string> dict)
			{
				info.SerializeProperties(dict);
			});
		}

		public static DataStreamReport FromJson(string dataStreamReportJson)
		{
			return JsonSerializer.DeserializeObject(dataStreamReportJson, delegate
			{
				return new DataStreamReport();
			}, delegate(DataStreamReport info, string key, string value)
			{
				info.DeserializeProperties(key, value);
			});
		}
	}
}
