/*
 * Holds a transport's byte counters, ICE candidates and pairs, and DTLS certificates. When RTCP
 * runs on its own transport, it also holds a nested TransportStats for that transport. It converts
 * all of this to and from JSON. SerializeProperties always writes the two byte counts and writes
 * every other property only when it is non-null. RtcpTransport is written with this same ToJson,
 * so the nested object uses the same layout. DeserializeProperties mirrors those keys.
 * TransportInfo compares the ActiveCandidatePair ids of two of these snapshots to detect a pair
 * change.
 */
using System.Collections.Generic;

namespace VALMEBEX.BelneLio
{
	/// <summary>
	/// Statistics of a transport (ICE candidates and pairs, DTLS certificates, byte counts).
	/// </summary>
	public class TransportStats : BaseStats
	{
		public long BytesSent { get; internal set; }
		public long BytesReceived { get; internal set; }
		public CandidateStats[] LocalCandidates { get; internal set; }
		public CandidateStats[] RemoteCandidates { get; internal set; }
		public CandidatePairStats[] CandidatePairs { get; internal set; }
		public CandidatePairStats ActiveCandidatePair { get; internal set; }
		public CertificateStats LocalCertificate { get; internal set; }
		public CertificateStats RemoteCertificate { get; internal set; }

		/// <summary>
		/// Gets the stats of the separate RTCP transport, when RTCP is not multiplexed.
		/// </summary>
		public TransportStats RtcpTransport { get; internal set; }

		public string ToJson()
		{
			return ToJson(this);
		}

		public static string ToJson(TransportStats transport)
		{
			return JsonSerializer.SerializeObject(transport, (obj, jsonObject) =>
			{
				obj.SerializeProperties(jsonObject);
			});
		}

		public static TransportStats FromJson(string transportJson)
		{
			return JsonSerializer.DeserializeObject(transportJson, () =>
			{
				// A fresh instance starts with zero byte counts and null references until matching
				// keys arrive, so missing keys keep those defaults.
				return new TransportStats();
			}, (obj, key, valueJson) =>
			{
				obj.DeserializeProperties(key, valueJson);
			});
		}

		public static string ToJsonArray(TransportStats[] transports)
		{
			return JsonSerializer.SerializeObjectArray(transports, ToJson);
		}

		public static TransportStats[] FromJsonArray(string transportsJson)
		{
			var list = JsonSerializer.DeserializeObjectArray(transportsJson, FromJson);
			// A null list stays null instead of becoming an empty array.
			return list == null ? null : list.ToArray();
		}

		protected override void SerializeProperties(Dictionary<string, string> jsonObject)
		{
			base.SerializeProperties(jsonObject);
			// Unlike the reference properties, the counts are written even when they are 0.
			jsonObject["bytesSent"] = JsonSerializer.SerializeLong(BytesSent);
			jsonObject["bytesReceived"] = JsonSerializer.SerializeLong(BytesReceived);
			if (LocalCandidates != null)
			{
				jsonObject["localCandidates"] = CandidateStats.ToJsonArray(LocalCandidates);
			}
			if (RemoteCandidates != null)
			{
				jsonObject["remoteCandidates"] = CandidateStats.ToJsonArray(RemoteCandidates);
			}
			if (CandidatePairs != null)
			{
				jsonObject["candidatePairs"] = CandidatePairStats.ToJsonArray(CandidatePairs);
			}
			if (ActiveCandidatePair != null)
			{
				jsonObject["activeCandidatePair"] = CandidatePairStats.ToJson(ActiveCandidatePair);
			}
			if (LocalCertificate != null)
			{
				jsonObject["localCertificate"] = CertificateStats.ToJson(LocalCertificate);
			}
			if (RemoteCertificate != null)
			{
				jsonObject["remoteCertificate"] = CertificateStats.ToJson(RemoteCertificate);
			}
			if (RtcpTransport != null)
			{
				// This recursion ends at the first nested object whose RtcpTransport is null.
				jsonObject["rtcpTransport"] = ToJson(RtcpTransport);
			}
		}

		protected override void DeserializeProperties(string key, string valueJson)
		{
			base.DeserializeProperties(key, valueJson);
			switch (key)
			{
				case "bytesSent":
					BytesSent = JsonSerializer.DeserializeLong(valueJson).Value;
					break;
				case "bytesReceived":
					BytesReceived = JsonSerializer.DeserializeLong(valueJson).Value;
					break;
				case "localCandidates":
					LocalCandidates = CandidateStats.FromJsonArray(valueJson);
					break;
				case "remoteCandidates":
					RemoteCandidates = CandidateStats.FromJsonArray(valueJson);
					break;
				case "candidatePairs":
					CandidatePairs = CandidatePairStats.FromJsonArray(valueJson);
					break;
				case "activeCandidatePair":
					ActiveCandidatePair = CandidatePairStats.FromJson(valueJson);
					break;
				case "localCertificate":
					LocalCertificate = CertificateStats.FromJson(valueJson);
					break;
				case "remoteCertificate":
					RemoteCertificate = CertificateStats.FromJson(valueJson);
					break;
				case "rtcpTransport":
					// This mirrors the recursive write above, so a nested "rtcpTransport" object
					// is parsed with the same key handling.
					RtcpTransport = FromJson(valueJson);
					break;
			}
		}
	}
}
