/*
 * Describes a data stream by its channel infos and report, converts it to and from JSON, and
 * refreshes itself from stats samples. PopulateInfos builds a new DataStreamReport, copies the
 * transport id and walks the existing Channels alongside stats.Channels by index. It writes each
 * channel's state only when the state differs from the previous sample, and it rebuilds each
 * channel's report.
 */
using System.Collections.Generic;

namespace VALMEBEX.BelneLio
{
	public class DataStreamInfo : StreamInfo
	{
		/// <summary>The data channel information.</summary>
		public DataChannelInfo[] Channels { get; set; }
		/// <summary>The report.</summary>
		public DataStreamReport Report { get; set; }

		public string ToJson()
		{
			return ToJson(this);
		}

		protected override void SerializeProperties(Dictionary<string, string> jsonObject)
		{
			base.SerializeProperties(jsonObject);
			if (Channels != null)
			{
				jsonObject["channels"] = DataChannelInfo.ToJsonArray(Channels);
			}
			if (Report != null)
			{
				// Uses the report's own ToJson instance method; DeserializeProperties reads it
				// back with DataStreamReport.FromJson.
				jsonObject["report"] = Report.ToJson();
			}
		}
		protected override void DeserializeProperties(string key, string valueJson)
		{
			base.DeserializeProperties(key, valueJson);
			switch (key)
			{
				case "channels":
					Channels = DataChannelInfo.FromJsonArray(valueJson);
					break;
				case "report":
					Report = DataStreamReport.FromJson(valueJson);
					break;
			}
		}

		public static string ToJson(DataStreamInfo dataStreamInfo)
		{
			return JsonSerializer.SerializeObject(dataStreamInfo, (info, dict) =>
			{
				info.SerializeProperties(dict);
			});
		}
		public static DataStreamInfo FromJson(string dataStreamInfoJson)
		{
			return JsonSerializer.DeserializeObject(dataStreamInfoJson, () =>
			{
				return new DataStreamInfo();
			}, (info, key, value) =>
			{
				info.DeserializeProperties(key, value);
			});
		}
		public static string ToJsonArray(DataStreamInfo[] dataStreamInfos)
		{
			return JsonSerializer.SerializeObjectArray(dataStreamInfos, ToJson);
		}
		public static DataStreamInfo[] FromJsonArray(string dataStreamInfosJson)
		{
			var list = JsonSerializer.DeserializeObjectArray(dataStreamInfosJson, FromJson);
			return list == null ? null : list.ToArray();
		}

		internal void PopulateInfos(DataStreamStats stats, DataStreamStats lastStats, string eventType)
		{
			// stats must not be null, since its Transport and Channels are read; lastStats is null
			// on the first sample.
			bool isFirst = lastStats == null;
			Report = new DataStreamReport(stats, lastStats, eventType);
			var transport = stats.Transport;
			if (transport != null)
			{
				TransportId = transport.Id;
			}
			// PopulateInfos does not create Channels. If Channels is null, no channel state or
			// report is set.
			if (Channels != null)
			{
				var dataChannels = stats.Channels;
				if (dataChannels != null)
				{
					var lastDataChannels = isFirst ? null : lastStats.Channels;
					// Pairs entries by index up to the shorter array. With 3 stats channels and 2
					// infos, only infos 0 and 1 are updated.
					for (int ii = 0; ii < MathAssistant.Min(dataChannels.Length, Channels.Length); ++ii)
					{
						var lastDataChannel = lastDataChannels != null && lastDataChannels.Length > ii ? lastDataChannels[ii] : null;
						// An unchanged state is set to null so the serialized channel omits it. A
						// changed state, or one with no previous channel, writes the lower-case
						// enum name, for example "connected" for Connected.
						if (lastDataChannel != null && dataChannels[ii].State == lastDataChannel.State)
						{
							Channels[ii].State = null;
						}
						else
						{
							Channels[ii].State = dataChannels[ii].State.ToString().ToLower();
						}
						Channels[ii].PopulateReports(dataChannels[ii], isFirst ? null : lastDataChannel, eventType);
					}
				}
			}
		}
	}
}
