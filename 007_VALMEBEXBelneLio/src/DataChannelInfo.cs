/*
 * Carries a data channel's label, ordering flag, subprotocol, state text and report, and converts
 * it to and from JSON, alone or as an array. The protected hooks chain to Info's hooks before
 * handling their own keys, and the static ToJson and FromJson wrap them for JsonSerializer.
 * PopulateReports replaces Report with a new DataChannelReport built from the current and previous
 * stats.
 */
using System.Collections.Generic;

namespace VALMEBEX.BelneLio
{
	public class DataChannelInfo : Info
	{
		/// <summary>Gets the label.</summary>
		public string Label { get; set; }
		/// <summary>Determines whether the data channel ordering is reliable.</summary>
		public bool Ordered { get; set; }
		/// <summary>Gets the subprotocol.</summary>
		public string Subprotocol { get; set; }
		/// <summary>
		/// State is plain text so it can be null. DataStreamInfo.PopulateInfos sets it to null when
		/// the state has not changed, which keeps it out of the JSON.
		/// </summary>
		public string State { get; set; }
		/// <summary>Gets the report for this data channel info object.</summary>
		public DataChannelReport Report { get; set; }

		protected override void SerializeProperties(Dictionary<string, string> jsonObject)
		{
			base.SerializeProperties(jsonObject);
			if (Label != null)
			{
				jsonObject["label"] = JsonSerializer.SerializeString(Label);
			}
			// Only true is written. False writes no key, and FromJson then keeps the default
			// false.
			if (Ordered)
			{
				jsonObject["ordered"] = JsonSerializer.SerializeBoolean(Ordered);
			}
			if (Subprotocol != null)
			{
				jsonObject["subprotocol"] = JsonSerializer.SerializeString(Subprotocol);
			}
			if (State != null)
			{
				jsonObject["state"] = JsonSerializer.SerializeString(State);
			}
			if (Report != null)
			{
				jsonObject["report"] = DataChannelReport.ToJson(Report);
			}
		}
		protected override void DeserializeProperties(string key, string valueJson)
		{
			base.DeserializeProperties(key, valueJson);
			switch (key)
			{
				case "label":
					Label = JsonSerializer.DeserializeString(valueJson);
					break;
				case "ordered":
					// An "ordered" key must hold a boolean, because .Value throws
					// InvalidOperationException on a null result.
					Ordered = JsonSerializer.DeserializeBoolean(valueJson).Value;
					break;
				case "subprotocol":
					Subprotocol = JsonSerializer.DeserializeString(valueJson);
					break;
				case "state":
					State = JsonSerializer.DeserializeString(valueJson);
					break;
				case "report":
					Report = DataChannelReport.FromJson(valueJson);
					break;
			}
		}

		public string ToJson()
		{
			return ToJson(this);
		}
		public static string ToJson(DataChannelInfo dataChannelInfo)
		{
			return JsonSerializer.SerializeObject(dataChannelInfo, (info, dict) =>
			{
				info.SerializeProperties(dict);
			});
		}
		public static DataChannelInfo FromJson(string dataChannelInfoJson)
		{
			return JsonSerializer.DeserializeObject(dataChannelInfoJson, () =>
			{
				return new DataChannelInfo();
			}, (info, key, value) =>
			{
				info.DeserializeProperties(key, value);
			});
		}
		public static string ToJsonArray(DataChannelInfo[] dataChannelInfos)
		{
			return JsonSerializer.SerializeObjectArray(dataChannelInfos, ToJson);
		}
		public static DataChannelInfo[] FromJsonArray(string dataChannelInfosJson)
		{
			var list = JsonSerializer.DeserializeObjectArray(dataChannelInfosJson, FromJson);
			return list == null ? null : list.ToArray();
		}

		internal void PopulateReports(DataChannelStats stats, DataChannelStats lastStats, string eventType)
		{
			// Each call builds a new Report instead of merging with the old one; lastStats is null
			// on the first sample.
			Report = new DataChannelReport(stats, lastStats, eventType);
		}
	}
}
