using System.Collections.Generic;

namespace VALMEBEX.BelneLio {
	/// <summary>
	/// Information about an active candidate pair.
	/// </summary>
	public class CandidatePairReport : Report {
		/// <summary>
		/// Gets the total number of bytes sent over the relevant candidate pair since this report was created.
		/// </summary>
		/// <returns>Number of bytes sent.</returns>
		public long? BytesSent { get; set; }
		/// <summary>
		/// Gets the total number of bytes received over the relevant candidate pair since this report was created.
		/// </summary>
		/// <returns>Number of bytes received</returns>
		public long? BytesReceived { get; set; }
		/// <summary>
		/// <para>Gets the total number of STUN requests sent by the Agent over the relevant candidate pair since this report was created.</para>
		/// An Agent can also send Indications but they are not tracked by this metric.
		/// </summary>
		/// <returns>Number of STUN requests sent.</returns>
		public long? RequestsSent { get; set; }
		/// <summary>
		/// <para>Gets the total number of STUN requests received by the Agent over the relevant candidate pair since this report was created.</para>
		/// An Agent can also receive Indications but they are not tracked by this metric.
		/// </summary>
		/// <returns>Number of STUN requests received.</returns>
		public long? RequestsReceived { get; set; }
		/// <summary>
		/// Gets the total number of successful STUN responses sent by the Agent over the relevant candidate pair since this report was created.
		/// </summary>
		/// <returns>Number of successful STUN responses sent.</returns>
		public long? ResponsesSent { get; set; }
		/// <summary>
		/// Gets the total number of successful STUN responses received by the Agent over the relevant candidate pair since this report was created.
		/// </summary>
		/// <returns>Number of successful STUN responses received.</returns>
		public long? ResponsesReceived { get; set; }
		/// <summary>
		/// Gets the total number of STUN consent requests sent by the Agent over the relevant candidate pair since this report was created.
		/// </summary>
		/// <returns>Number of consent requests sent.</returns>
		public long? ConsentRequestsSent { get; set; }
		/// <summary>
		/// Gets the total number of STUN consent requests received by the Agent over the relevant candidate pair since this report was created.
		/// </summary>
		/// <returns>Number of consent requests received.</returns>
		public long? ConsentRequestsReceived { get; set; }
		/// <summary>
		/// Gets the total number of successful STUN consent responses sent by the Agent over the relevant candidate pair since this report was created.
		/// </summary>
		/// <returns>Number of successful consent responses sent.</returns>
		public long? ConsentResponsesSent { get; set; }
		/// <summary>
		/// Gets the total number of successful STUN consent responses received by the Agent over the relevant candidate pair since this report was created.
		/// </summary>
		/// <returns>Number of successful consent responses received.</returns>
		public long? ConsentResponsesReceived { get; set; }
		/// <summary>
		/// Gets the sum of all round trip time measurements in seconds over the lifetime of the relevant candidate pair (responsesReceived).
		/// </summary>
		/// <returns>Round trip time.</returns>
		public int? TotalRoundTripTime { get; set; }
		/// <summary>
		/// Gets the latest round trip time in seconds computed over the relevant candidate pair. Will be <see langword="null"/> there have been no responses yet.
		/// </summary>
		/// <returns>Round trip time.</returns>
		public int? CurrentRoundTripTime { get; set; }

		/// <summary>
		/// Serialize the current instance to JSON.
		/// </summary>
		/// <returns>JSON.</returns>
		public string ToJson() {
			// Delegates to the static overload so both forms share one serialization path.
			return CandidatePairReport.ToJson(this);
		}

		/// <summary>
		/// Default constructor exposed for deserialization.
		/// </summary>
		public CandidatePairReport() {}

		/// <summary>
		/// A null lastStats marks the first report for a pair. Zero is then passed as every
		/// previous value, so the first report's baseline is zero. Later reports take their
		/// baseline from the matching field of lastStats.
		/// </summary>
		internal CandidatePairReport(CandidatePairStats stats, CandidatePairStats lastStats) {
			// stats is never null-checked and must be non-null; lastStats may be null.
			bool isInitialReport = (lastStats == null);
			BytesSent = ProcessLong(stats.BytesSent, isInitialReport ? 0 : lastStats.BytesSent);
			BytesReceived = ProcessLong(stats.BytesReceived, isInitialReport ? 0 : lastStats.BytesReceived);
			RequestsSent = ProcessLong(stats.RequestsSent, isInitialReport ? 0 : lastStats.RequestsSent);
			RequestsReceived = ProcessLong(stats.RequestsReceived, isInitialReport ? 0 : lastStats.RequestsReceived);
			ResponsesSent = ProcessLong(stats.ResponsesSent, isInitialReport ? 0 : lastStats.ResponsesSent);
			ResponsesReceived = ProcessLong(stats.ResponsesReceived, isInitialReport ? 0 : lastStats.ResponsesReceived);
			ConsentRequestsSent = ProcessLong(stats.ConsentRequestsSent, isInitialReport ? 0 : lastStats.ConsentRequestsSent);
			ConsentRequestsReceived = ProcessLong(stats.ConsentRequestsReceived, isInitialReport ? 0 : lastStats.ConsentRequestsReceived);
			ConsentResponsesSent = ProcessLong(stats.ConsentResponsesSent, isInitialReport ? 0 : lastStats.ConsentResponsesSent);
			ConsentResponsesReceived = ProcessLong(stats.ConsentResponsesReceived, isInitialReport ? 0 : lastStats.ConsentResponsesReceived);
			// The round trip times are ints and go through ProcessInteger, unlike the long
			// counters above.
			TotalRoundTripTime = ProcessInteger(stats.TotalRoundTripTime, isInitialReport ? 0 : lastStats.TotalRoundTripTime);
			// This uses the same baseline rule as the counters, so a first report also gets 0 as
			// its previous value.
			CurrentRoundTripTime = ProcessInteger(stats.CurrentRoundTripTime, isInitialReport ? 0 : lastStats.CurrentRoundTripTime);
		}

		/// <summary>
		/// Serialize the specified instance to JSON.
		/// </summary>
		/// <param name="instance">Instance.</param>
		/// <returns>Serialized instance.</returns>
		public static string ToJson(CandidatePairReport instance) {
			// Only the properties that have a value are written, so a default-constructed report
			// serializes with no counter keys.
			return JsonSerializer.SerializeObject<CandidatePairReport>(instance, (obj, jsonObject) => { obj.SerializeProperties(jsonObject); });
		}

		/// <summary>
		/// Deserialize the specified JSON to an instance.
		/// </summary>
		/// <param name="instanceJson">Serialized instance.</param>
		/// <returns>Instance.</returns>
		public static CandidatePairReport FromJson(string instanceJson) {
			// The public parameterless constructor is the factory here. Only keys present in the
			// JSON are set, and missing counters stay null.
			return JsonSerializer.DeserializeObject<CandidatePairReport>(instanceJson, () => new CandidatePairReport(), (obj, key, valueJson) => { obj.DeserializeProperties(key, valueJson); });
		}

		/// <summary>
		/// Serialize the specified array to JSON.
		/// </summary>
		/// <param name="array">Array.</param>
		/// <returns>Serialized array.</returns>
		public static string ToJsonArray(CandidatePairReport[] array) {
			// Each element goes through the same static ToJson as a single report.
			return JsonSerializer.SerializeObjectArray<CandidatePairReport>(array, CandidatePairReport.ToJson);
		}

		/// <summary>
		/// Deserialize the specified JSON to an array.
		/// </summary>
		/// <param name="arrayJson">Serialized array.</param>
		/// <returns>Array.</returns>
		public static CandidatePairReport[] FromJsonArray(string arrayJson) {
			// A null list from the deserializer passes through as a null array rather than an
			// empty one.
			List<CandidatePairReport> list = JsonSerializer.DeserializeObjectArray<CandidatePairReport>(arrayJson, CandidatePairReport.FromJson);
			return list == null ? null : list.ToArray();
		}

		protected override void SerializeProperties(Dictionary<string, string> jsonObject) {
			// Base properties are written first, and this type then adds its own keys to the same
			// dictionary.
			base.SerializeProperties(jsonObject);

			// Null counters are left out instead of being written as JSON null, which keeps "not
			// measured" apart from zero.
			if (BytesSent.HasValue) {
				jsonObject["bytesSent"] = JsonSerializer.SerializeLong(BytesSent);
			}

			if (BytesReceived.HasValue) {
				jsonObject["bytesReceived"] = JsonSerializer.SerializeLong(BytesReceived);
			}

			if (RequestsSent.HasValue) {
				jsonObject["requestsSent"] = JsonSerializer.SerializeLong(RequestsSent);
			}

			if (RequestsReceived.HasValue) {
				jsonObject["requestsReceived"] = JsonSerializer.SerializeLong(RequestsReceived);
			}

			if (ResponsesSent.HasValue) {
				jsonObject["responsesSent"] = JsonSerializer.SerializeLong(ResponsesSent);
			}

			if (ResponsesReceived.HasValue) {
				jsonObject["responsesReceived"] = JsonSerializer.SerializeLong(ResponsesReceived);
			}

			if (ConsentRequestsSent.HasValue) {
				jsonObject["consentRequestsSent"] = JsonSerializer.SerializeLong(ConsentRequestsSent);
			}

			if (ConsentRequestsReceived.HasValue) {
				jsonObject["consentRequestsReceived"] = JsonSerializer.SerializeLong(ConsentRequestsReceived);
			}

			if (ConsentResponsesSent.HasValue) {
				jsonObject["consentResponsesSent"] = JsonSerializer.SerializeLong(ConsentResponsesSent);
			}

			if (ConsentResponsesReceived.HasValue) {
				jsonObject["consentResponsesReceived"] = JsonSerializer.SerializeLong(ConsentResponsesReceived);
			}

			// Round trip times use the integer serializer to match their int? type.
			if (TotalRoundTripTime.HasValue) {
				jsonObject["totalRoundTripTime"] = JsonSerializer.SerializeInteger(TotalRoundTripTime);
			}

			if (CurrentRoundTripTime.HasValue) {
				jsonObject["currentRoundTripTime"] = JsonSerializer.SerializeInteger(CurrentRoundTripTime);
			}
		}

		protected override void DeserializeProperties(string key, string valueJson) {
			// Every key goes to the base first, so shared keys are handled there and this switch
			// only picks up the counter keys.
			base.DeserializeProperties(key, valueJson);

			// Keys that match no case are ignored, and a repeated key overwrites the earlier
			// value.
			switch (key) {
				case "bytesSent":
					BytesSent = JsonSerializer.DeserializeLong(valueJson);
					break;
				case "bytesReceived":
					BytesReceived = JsonSerializer.DeserializeLong(valueJson);
					break;
				case "requestsSent":
					RequestsSent = JsonSerializer.DeserializeLong(valueJson);
					break;
				case "requestsReceived":
					RequestsReceived = JsonSerializer.DeserializeLong(valueJson);
					break;
				case "responsesSent":
					ResponsesSent = JsonSerializer.DeserializeLong(valueJson);
					break;
				case "responsesReceived":
					ResponsesReceived = JsonSerializer.DeserializeLong(valueJson);
					break;
				case "consentRequestsSent":
					ConsentRequestsSent = JsonSerializer.DeserializeLong(valueJson);
					break;
				case "consentRequestsReceived":
					ConsentRequestsReceived = JsonSerializer.DeserializeLong(valueJson);
					break;
				case "consentResponsesSent":
					ConsentResponsesSent = JsonSerializer.DeserializeLong(valueJson);
					break;
				case "consentResponsesReceived":
					ConsentResponsesReceived = JsonSerializer.DeserializeLong(valueJson);
					break;
				case "totalRoundTripTime":
					TotalRoundTripTime = JsonSerializer.DeserializeInteger(valueJson);
					break;
				case "currentRoundTripTime":
					CurrentRoundTripTime = JsonSerializer.DeserializeInteger(valueJson);
					break;
			}
		}
	}
}
