/*
 * Holds the address, port, priority, type and protocols of an ICE candidate and converts it to and
 * from JSON with the shared JsonSerializer helpers. ToJson and FromJson pass the serializer
 * callbacks that call the overridden SerializeProperties and DeserializeProperties. Those methods
 * let the Info base class handle its own keys first and then write or read the candidate keys. The
 * array forms apply the single-object methods to each element.
 */
using System.Collections.Generic;

namespace VALMEBEX.BelneLio
{
	/// <summary>
	/// Information about an ICE candidate.
	/// </summary>
	public class CandidateInfo : Info
	{
		public string IPAddress { get; set; }
		public int Port { get; set; }
		public string RelatedIPAddress { get; set; }
		public int RelatedPort { get; set; }
		public long Priority { get; set; }
		public string Type { get; set; }
		public string Protocol { get; set; }
		public string RelayProtocol { get; set; }

		public string ToJson()
		{
			return ToJson(this);
		}

		public static string ToJson(CandidateInfo candidateInfo)
		{
			// The static method passes a callback that calls the protected override on the given
			// object, so the base keys and the candidate keys both land in one JSON object.
			return JsonSerializer.SerializeObject(candidateInfo, (info, dict) =>
			{
				info.SerializeProperties(dict);
			});
		}

		public static CandidateInfo FromJson(string candidateInfoJson)
		{
			return JsonSerializer.DeserializeObject(candidateInfoJson, () =>
			{
				// The factory gives the deserializer a fresh object with default values, which is
				// then filled one key at a time.
				return new CandidateInfo();
			}, (info, key, value) =>
			{
				info.DeserializeProperties(key, value);
			});
		}

		public static string ToJsonArray(CandidateInfo[] candidateInfos)
		{
			return JsonSerializer.SerializeObjectArray(candidateInfos, ToJson);
		}

		public static CandidateInfo[] FromJsonArray(string candidateInfosJson)
		{
			var list = JsonSerializer.DeserializeObjectArray(candidateInfosJson, FromJson);
			// A null list from the deserializer is returned as null, not as an empty array.
			return list == null ? null : list.ToArray();
		}

		protected override void SerializeProperties(Dictionary<string, string> jsonObject)
		{
			base.SerializeProperties(jsonObject);
			// Null strings are left out of the JSON, while port and priority are always written,
			// even when they are 0.
			if (IPAddress != null)
			{
				jsonObject["ipAddress"] = JsonSerializer.SerializeString(IPAddress);
			}
			jsonObject["port"] = JsonSerializer.SerializeInteger(Port);
			// relatedPort is written only together with a related address. A candidate without one
			// writes neither key, and on reading RelatedPort then stays 0.
			if (RelatedIPAddress != null)
			{
				jsonObject["relatedIPAddress"] = JsonSerializer.SerializeString(RelatedIPAddress);
				jsonObject["relatedPort"] = JsonSerializer.SerializeInteger(RelatedPort);
			}
			jsonObject["priority"] = JsonSerializer.SerializeLong(Priority);
			if (Type != null)
			{
				jsonObject["type"] = JsonSerializer.SerializeString(Type);
			}
			if (Protocol != null)
			{
				jsonObject["protocol"] = JsonSerializer.SerializeString(Protocol);
			}
			if (RelayProtocol != null)
			{
				jsonObject["relayProtocol"] = JsonSerializer.SerializeString(RelayProtocol);
			}
		}

		protected override void DeserializeProperties(string key, string valueJson)
		{
			// The base class sees every key first. Keys that neither switch knows are ignored.
			base.DeserializeProperties(key, valueJson);
			switch (key)
			{
				case "ipAddress":
					IPAddress = JsonSerializer.DeserializeString(valueJson);
					break;
				case "port":
					// .Value throws when the JSON value deserializes to null, so a null port,
					// related port or priority fails the whole parse.
					Port = JsonSerializer.DeserializeInteger(valueJson).Value;
					break;
				case "relatedIPAddress":
					RelatedIPAddress = JsonSerializer.DeserializeString(valueJson);
					break;
				case "relatedPort":
					RelatedPort = JsonSerializer.DeserializeInteger(valueJson).Value;
					break;
				case "priority":
					Priority = JsonSerializer.DeserializeLong(valueJson).Value;
					break;
				case "type":
					Type = JsonSerializer.DeserializeString(valueJson);
					break;
				case "protocol":
					Protocol = JsonSerializer.DeserializeString(valueJson);
					break;
				case "relayProtocol":
					RelayProtocol = JsonSerializer.DeserializeString(valueJson);
					break;
			}
		}
	}
}
