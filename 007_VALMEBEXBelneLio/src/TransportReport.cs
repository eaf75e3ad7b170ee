using System.Collections.Generic;
using System.Linq;

namespace VALMEBEX.BelneLio {
	/// <summary>
	/// A report that describes WebRTC statistics for the data that is transferred from a local device.
	/// </summary>
	public class TransportReport : Report {
		/// <summary>
		/// Bytes sent by the transport.
		/// </summary>
		public long? BytesSent {
			get;
			set;
		}

		/// <summary>
		/// Bytes received by the transport.
		/// </summary>
		public long? BytesReceived {
			get;
			set;
		}

		/// <summary>
		/// Returns a json representation of type TransportReport.
		/// </summary>
		public string ToJson() {
			return TransportReport.ToJson(this);
		}

		/// <summary>
		/// Initializes a new empty instance of type TransportReport.
		/// </summary>
		public TransportReport() : base() {
		}

		/// <summary>
		/// stats must not be null; only lastStats may be null.
		/// </summary>
		internal TransportReport(TransportStats stats, TransportStats lastStats) {
			// A null lastStats marks the first sample, so 0 is passed as the previous value for
			// both counters.
			var firstStats = lastStats == null;
			BytesReceived = Report.ProcessLong(stats.BytesReceived, firstStats ? 0 : lastStats.BytesReceived);
			BytesSent = Report.ProcessLong(stats.BytesSent, firstStats ? 0 : lastStats.BytesSent);
		}

		/// <summary>
		/// Returns a json representation of the TransportReport instance.
		/// </summary>
		/// <param name="transportReport">TransportReport to be converted to json.</param>
		/// <returns></returns>
		public static string ToJson(TransportReport transportReport) {
			return JsonSerializer.SerializeObject<TransportReport>(transportReport, (info, dict) => {
				info.SerializeProperties(dict);
			});
		}

		/// <summary>
		/// Returns an TransportReport instance based on the json represented model.
		/// </summary>
		/// <param name="transportReportJson">json representation of the TransportReport to be instantiated.</param>
		/// <returns></returns>
		public static TransportReport FromJson(string transportReportJson) {
			return JsonSerializer.DeserializeObject<TransportReport>(transportReportJson,
				() => {
					// Start from an empty instance so any key missing from the JSON leaves its
					// property null.
					return new TransportReport();
				},
				(info, key, value) => {
					info.DeserializeProperties(key, value);
				}
			);
		}

		/// <summary>
		/// Serializes the desired properties of the implementing class into the given dictionary of key value pairs.
		/// </summary>
		/// <param name="jsonObject"></param>
		protected override void SerializeProperties(Dictionary<string, string> jsonObject) {
			// Base keys are written first, so a matching key set below would overwrite the base
			// value.
			base.SerializeProperties(jsonObject);

			// Null counters are left out of the JSON, and FromJson then restores them as null.
			if (BytesReceived != null)
				jsonObject["bytesReceived"] = JsonSerializer.SerializeLong(this.BytesReceived);
			if (BytesSent != null)
				jsonObject["bytesSent"] = JsonSerializer.SerializeLong(this.BytesSent);
		}

		/// <summary>
		/// Deserializes a given key/value pair, into the correct implementing property.
		/// </summary>
		/// <param name="key"></param>
		/// <param name="valueJson"></param>
		protected override void DeserializeProperties(string key, string valueJson) {
			// Every key goes to the base first, and keys neither class knows are ignored.
			base.DeserializeProperties(key, valueJson);
			switch (key) {
				case "bytesSent":
					BytesSent = JsonSerializer.DeserializeLong(valueJson);
					break;
				case "bytesReceived":
					BytesReceived = JsonSerializer.DeserializeLong(valueJson);
					break;
			}
		}
	}
}
