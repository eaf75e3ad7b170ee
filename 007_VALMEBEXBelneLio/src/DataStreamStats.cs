using System.Collections.Generic;

namespace VALMEBEX.BelneLio
{
	/// <summary>
	/// Stats of a data stream: its channels and the messages and bytes sent and received across them.
	/// </summary>
	public class DataStreamStats : StreamStats
	{
		/// <summary>
		/// Gets the stats of the stream's data channels.
		/// </summary>
		public DataChannelStats[] Channels { get; internal set; }

		/// <summary>
		/// Gets the number of messages sent.
		/// </summary>
		public long MessagesSent { get; internal set; }

		/// <summary>
		/// Gets the number of bytes sent.
		/// </summary>
		public long BytesSent { get; internal set; }

		/// <summary>
		/// Gets the number of messages received.
		/// </summary>
		public long MessagesReceived { get; internal set; }

		/// <summary>
		/// Gets the number of bytes received.
		/// </summary>
		public long BytesReceived { get; internal set; }

		/// <summary>
		/// Every data stream stats object reports itself as an application stream.
		/// </summary>
		public DataStreamStats()
		{
			Type = StreamType.Application;
		}

		public string ToJson()
		{
			return ToJson(this);
		}

		/// <summary>
		/// Goes through SerializeProperties, so the base stream fields are written next to the
		/// counters.
		/// </summary>
		public static string ToJson(DataStreamStats dataStream)
		{
			return JsonSerializer.SerializeObject(dataStream, (obj, jsonObject) =>
			{
				obj.SerializeProperties(jsonObject);
			});
		}

		public static DataStreamStats FromJson(string dataStreamJson)
		{
			return JsonSerializer.DeserializeObject(dataStreamJson, () =>
			{
				return new DataStreamStats();
			}, (obj, key, valueJson) =>
			{
				obj.DeserializeProperties(key, valueJson);
			});
		}

		protected override void SerializeProperties(Dictionary<string, string> jsonObject)
		{
			base.SerializeProperties(jsonObject);
			// The channels key is left out when Channels is null, so a round trip keeps it null
			// instead of making an empty array.
			if (Channels != null)
			{
				jsonObject["channels"] = DataChannelStats.ToJsonArray(Channels);
			}
			jsonObject["messagesSent"] = JsonSerializer.SerializeLong(MessagesSent);
			jsonObject["bytesSent"] = JsonSerializer.SerializeLong(BytesSent);
			jsonObject["messagesReceived"] = JsonSerializer.SerializeLong(MessagesReceived);
			jsonObject["bytesReceived"] = JsonSerializer.SerializeLong(BytesReceived);
		}

		protected override void DeserializeProperties(string key, string valueJson)
		{
			// The base class sees every key first. Keys not matched below are ignored here.
			base.DeserializeProperties(key, valueJson);
			switch (key)
			{
				case "channels":
					Channels = DataChannelStats.FromJsonArray(valueJson);
					break;
				case "messagesSent":
					// A null or missing number reads as 0 instead of failing.
					MessagesSent = JsonSerializer.DeserializeLong(valueJson).GetValueOrDefault();
					break;
				case "bytesSent":
					BytesSent = JsonSerializer.DeserializeLong(valueJson).GetValueOrDefault();
					break;
				case "messagesReceived":
					MessagesReceived = JsonSerializer.DeserializeLong(valueJson).GetValueOrDefault();
					break;
				case "bytesReceived":
					BytesReceived = JsonSerializer.DeserializeLong(valueJson).GetValueOrDefault();
					break;
			}
		}
	}
}
