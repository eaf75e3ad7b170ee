/*
 * Builds a JSON-serializable snapshot of one transport by comparing its current stats with the
 * previous stats. The stats constructor fills Id, a TransportReport built from both stats, and the
 * active candidate pair id only when that pair is new or has changed since the previous snapshot.
 * A null ActiveCandidatePairId therefore means either no active pair or the same pair as before.
 * ToJson and FromJson go through SerializeProperties and DeserializeProperties. Those methods
 * first let the base Info handle its own keys, then write or read this class's keys, and leave out
 * any property that is null.
 */
using System.Collections.Generic;

namespace VALMEBEX.BelneLio
{
	/// <summary>
	/// Information about a transport (ICE candidates and pairs, DTLS certificates, byte counts).
	/// </summary>
	public class TransportInfo : Info
	{
		public CandidateInfo[] LocalCandidates { get; set; }
		public CandidateInfo[] RemoteCandidates { get; set; }
		public CandidatePairInfo[] CandidatePairs { get; set; }
		public string ActiveCandidatePairId { get; set; }
		public CertificateInfo LocalCertificate { get; set; }
		public CertificateInfo RemoteCertificate { get; set; }
		public TransportReport Report { get; set; }

		/// <summary>
		/// FromJson's factory uses this empty instance, which DeserializeProperties then fills key
		/// by key.
		/// </summary>
		public TransportInfo()
		{ }

		/// <summary>
		/// Creates the info of a transport from its current and previous stats.
		/// </summary>
		public TransportInfo(TransportStats stats, TransportStats lastStats)
		{
			// Only Id, Report and possibly ActiveCandidatePairId come from the stats; the
			// candidate, pair and certificate properties stay null here, so they are absent from
			// ToJson output.
			Id = stats.Id;
			Report = new TransportReport(stats, lastStats);
			var activePair = stats.ActiveCandidatePair;
			// On the first snapshot lastStats is null, so any active pair counts as new.
			var lastActivePair = lastStats == null ? null : lastStats.ActiveCandidatePair;
			// Example: previous pair "p1" and current pair "p1" leave the id null; current pair
			// "p2" sets it to "p2"; no current pair leaves it null whatever the previous one was.
			if (activePair != null && (lastActivePair == null || lastActivePair.Id != activePair.Id))
			{
				ActiveCandidatePairId = activePair.Id;
			}
		}

		public string ToJson()
		{
			return ToJson(this);
		}

		public static string ToJson(TransportInfo transportInfo)
		{
			return JsonSerializer.SerializeObject(transportInfo, (info, dict) =>
			{
				info.SerializeProperties(dict);
			});
		}

		public static TransportInfo FromJson(string transportInfoJson)
		{
			return JsonSerializer.DeserializeObject(transportInfoJson, () =>
			{
				return new TransportInfo();
			}, (info, key, value) =>
			{
				info.DeserializeProperties(key, value);
			});
		}

		public static string ToJsonArray(TransportInfo[] transportInfos)
		{
			return JsonSerializer.SerializeObjectArray(transportInfos, ToJson);
		}

		public static TransportInfo[] FromJsonArray(string transportInfosJson)
		{
			// A null list from the deserializer is passed on as null rather than turned into an
			// empty array.
			var list = JsonSerializer.DeserializeObjectArray(transportInfosJson, FromJson);
			return list == null ? null : list.ToArray();
		}

		protected override void SerializeProperties(Dictionary<string, string> jsonObject)
		{
			// Base keys are written first, so a key of the same name set below would overwrite the
			// base value.
			base.SerializeProperties(jsonObject);
			if (LocalCandidates != null)
			{
				jsonObject["localCandidates"] = CandidateInfo.ToJsonArray(LocalCandidates);
			}
			if (RemoteCandidates != null)
			{
				jsonObject["remoteCandidates"] = CandidateInfo.ToJsonArray(RemoteCandidates);
			}
			if (CandidatePairs != null)
			{
				jsonObject["candidatePairs"] = CandidatePairInfo.ToJsonArray(CandidatePairs);
			}
			if (ActiveCandidatePairId != null)
			{
				jsonObject["activeCandidatePairId"] = JsonSerializer.SerializeString(ActiveCandidatePairId);
			}
			if (LocalCertificate != null)
			{
				jsonObject["localCertificate"] = CertificateInfo.ToJson(LocalCertificate);
			}
			if (RemoteCertificate != null)
			{
				jsonObject["remoteCertificate"] = CertificateInfo.ToJson(RemoteCertificate);
			}
			if (Report != null)
			{
				jsonObject["report"] = TransportReport.ToJson(Report);
			}
		}

		protected override void DeserializeProperties(string key, string valueJson)
		{
			base.DeserializeProperties(key, valueJson);
			// Keys not listed here are ignored at this level after the base has had its chance to
			// read them.
			switch (key)
			{
				case "localCandidates":
					LocalCandidates = CandidateInfo.FromJsonArray(valueJson);
					break;
				case "remoteCandidates":
					RemoteCandidates = CandidateInfo.FromJsonArray(valueJson);
					break;
				case "candidatePairs":
					CandidatePairs = CandidatePairInfo.FromJsonArray(valueJson);
					break;
				case "activeCandidatePairId":
					ActiveCandidatePairId = JsonSerializer.DeserializeString(valueJson);
					break;
				case "localCertificate":
					LocalCertificate = CertificateInfo.FromJson(valueJson);
					break;
				case "remoteCertificate":
					RemoteCertificate = CertificateInfo.FromJson(valueJson);
					break;
				case "report":
					Report = TransportReport.FromJson(valueJson);
					break;
			}
		}
	}
}
