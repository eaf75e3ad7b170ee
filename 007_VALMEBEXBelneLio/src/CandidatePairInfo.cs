/*
 * Holds an ICE candidate pair and converts it to and from JSON: the IDs of its local and remote
 * candidates, its nomination flag, priority and state, and an optional nested report.
 * Serialization follows the pattern of the other Info types. The base class writes or reads its
 * keys first, then this class handles its own. The report is nested as a JSON object through
 * CandidatePairReport.
 */
using System.Collections.Generic;

namespace VALMEBEX.BelneLio
{
	/// <summary>
	/// Information about an ICE candidate pair.
	/// </summary>
	public class CandidatePairInfo : Info
	{
		public string LocalCandidateId { get; set; }
		public string RemoteCandidateId { get; set; }
		public bool Nominated { get; set; }
		public long Priority { get; set; }
		public string State { get; set; }
		public CandidatePairReport Report { get; set; }

		public string ToJson()
		{
			return ToJson(this);
		}

		public static string ToJson(CandidatePairInfo candidatePairInfo)
		{
			// The callback reaches the protected SerializeProperties override, so both base and
			// pair keys end up in one object.
			return JsonSerializer.SerializeObject(candidatePairInfo, (info, dict) =>
			{
				info.SerializeProperties(dict);
			});
		}

		public static CandidatePairInfo FromJson(string candidatePairInfoJson)
		{
			return JsonSerializer.DeserializeObject(candidatePairInfoJson, () =>
			{
				return new CandidatePairInfo();
			}, (info, key, value) =>
			{
				info.DeserializeProperties(key, value);
			});
		}

		public static string ToJsonArray(CandidatePairInfo[] candidatePairInfos)
		{
			return JsonSerializer.SerializeObjectArray(candidatePairInfos, ToJson);
		}

		public static CandidatePairInfo[] FromJsonArray(string candidatePairInfosJson)
		{
			var list = JsonSerializer.DeserializeObjectArray(candidatePairInfosJson, FromJson);
			// A null list from the deserializer is returned as null, not as an empty array.
			return list == null ? null : list.ToArray();
		}

		protected override void SerializeProperties(Dictionary<string, string> jsonObject)
		{
			base.SerializeProperties(jsonObject);
			if (LocalCandidateId != null)
			{
				jsonObject["localCandidateId"] = JsonSerializer.SerializeString(LocalCandidateId);
			}
			if (RemoteCandidateId != null)
			{
				jsonObject["remoteCandidateId"] = JsonSerializer.SerializeString(RemoteCandidateId);
			}
			// "nominated" is written only when it is true, so a false flag and a missing key read
			// back the same.
			if (Nominated)
			{
				jsonObject["nominated"] = JsonSerializer.SerializeBoolean(Nominated);
			}
			// Priority is always written, even when it is 0.
			jsonObject["priority"] = JsonSerializer.SerializeLong(Priority);
			if (State != null)
			{
				jsonObject["state"] = JsonSerializer.SerializeString(State);
			}
			if (Report != null)
			{
				// The report goes in as its own JSON object text, and the report case below parses
				// it back with CandidatePairReport.FromJson.
				jsonObject["report"] = CandidatePairReport.ToJson(Report);
			}
		}

		protected override void DeserializeProperties(string key, string valueJson)
		{
			base.DeserializeProperties(key, valueJson);
			switch (key)
			{
				case "localCandidateId":
					LocalCandidateId = JsonSerializer.DeserializeString(valueJson);
					break;
				case "remoteCandidateId":
					RemoteCandidateId = JsonSerializer.DeserializeString(valueJson);
					break;
				case "nominated":
					// .Value throws if nominated or priority is a JSON null, which fails the whole
					// parse.
					Nominated = JsonSerializer.DeserializeBoolean(valueJson).Value;
					break;
				case "priority":
					Priority = JsonSerializer.DeserializeLong(valueJson).Value;
					break;
				case "state":
					State = JsonSerializer.DeserializeString(valueJson);
					break;
				case "report":
					Report = CandidatePairReport.FromJson(valueJson);
					break;
			}
		}
	}
}
