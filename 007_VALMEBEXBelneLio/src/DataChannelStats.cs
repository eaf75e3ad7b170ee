/*
 * Holds one data channel's stats: label, ordering, protocol, state, and running message and byte
 * totals in both directions. JSON conversion goes through JsonSerializer to the protected hooks,
 * which add the BaseStats keys first and then these. State travels as lower-case text through the
 * private StateToString and StateFromString pair. A new instance starts in the New state, and an
 * unknown state string also reads back as New.
 */
using System.Collections.Generic;

namespace VALMEBEX.BelneLio
{
	/// <summary>Provides information about a data channel used by your app, implementation, or the browser API underneath.</summary>
	public class DataChannelStats : BaseStats
	{
		/// <summary>The label.</summary>
		public string Label { get; internal set; }
		/// <summary>Determines whether the data channel ordering is reliable.</summary>
		public bool Ordered { get; internal set; }
		/// <summary>The protocol.</summary>
		public string Protocol { get; internal set; }
		/// <summary>The state.</summary>
		public DataChannelState State { get; internal set; }
		/// <summary>The total number of messages sent.</summary>
		public long MessagesSent { get; internal set; }
		/// <summary>The total number of bytes sent.</summary>
		public long BytesSent { get; internal set; }
		/// <summary>The total number of messages received.</summary>
		public long MessagesReceived { get; internal set; }
		/// <summary>The total number of bytes received.</summary>
		public long BytesReceived { get; internal set; }

		public DataChannelStats()
		{
			// Sets New explicitly, so a JSON object with no "state" key still yields New after
			// FromJson.
			State = DataChannelState.New;
		}

		public string ToJson()
		{
			return ToJson(this);
		}
		public static string ToJson(DataChannelStats dataChannel)
		{
			return JsonSerializer.SerializeObject(dataChannel, (obj, jsonObject) =>
			{
				obj.SerializeProperties(jsonObject);
			});
		}
		public static DataChannelStats FromJson(string dataChannelJson)
		{
			return JsonSerializer.DeserializeObject(dataChannelJson, () =>
			{
				return new DataChannelStats();
			}, (obj, key, valueJson) =>
			{
				obj.DeserializeProperties(key, valueJson);
			});
		}
		public static string ToJsonArray(DataChannelStats[] dataChannels)
		{
			return JsonSerializer.SerializeObjectArray(dataChannels, ToJson);
		}
		public static DataChannelStats[] FromJsonArray(string dataChannelsJson)
		{
			var list = JsonSerializer.DeserializeObjectArray(dataChannelsJson, FromJson);
			// A null list from the serializer stays null.
			return list == null ? null : list.ToArray();
		}

		protected override void SerializeProperties(Dictionary<string, string> jsonObject)
		{
			base.SerializeProperties(jsonObject);
			if (Label != null)
			{
				jsonObject["label"] = JsonSerializer.SerializeString(Label);
			}
			// Ordered, state and the four counters are written even when false or 0; only null
			// strings are dropped.
			jsonObject["ordered"] = JsonSerializer.SerializeBoolean(Ordered);
			if (Protocol != null)
			{
				jsonObject["protocol"] = JsonSerializer.SerializeString(Protocol);
			}
			// StateToString returns null for a value outside its six cases, and that null is what
			// gets passed to SerializeString.
			jsonObject["state"] = JsonSerializer.SerializeString(StateToString(State));
			jsonObject["messagesSent"] = JsonSerializer.SerializeLong(MessagesSent);
			jsonObject["bytesSent"] = JsonSerializer.SerializeLong(BytesSent);
			jsonObject["messagesReceived"] = JsonSerializer.SerializeLong(MessagesReceived);
			jsonObject["bytesReceived"] = JsonSerializer.SerializeLong(BytesReceived);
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
					Ordered = JsonSerializer.DeserializeBoolean(valueJson).Value;
					break;
				case "protocol":
					Protocol = JsonSerializer.DeserializeString(valueJson);
					break;
				case "state":
					State = StateFromString(JsonSerializer.DeserializeString(valueJson));
					break;
				case "messagesSent":
					// The counters are read with .Value, so each of these keys must hold a number;
					// a null result throws InvalidOperationException.
					MessagesSent = JsonSerializer.DeserializeLong(valueJson).Value;
					break;
				case "bytesSent":
					BytesSent = JsonSerializer.DeserializeLong(valueJson).Value;
					break;
				case "messagesReceived":
					MessagesReceived = JsonSerializer.DeserializeLong(valueJson).Value;
					break;
				case "bytesReceived":
					BytesReceived = JsonSerializer.DeserializeLong(valueJson).Value;
					break;
			}
		}

		/// <summary>
		/// Maps each of the six states to its lower-case name, for example Connected to
		/// "connected". StateFromString reverses the mapping for those six.
		/// </summary>
		private string StateToString(DataChannelState state)
		{
			switch (state)
			{
				case DataChannelState.New:
					return "new";
				case DataChannelState.Connecting:
					return "connecting";
				case DataChannelState.Connected:
					return "connected";
				case DataChannelState.Failed:
					return "failed";
				case DataChannelState.Closing:
					return "closing";
				case DataChannelState.Closed:
					return "closed";
				default:
					return null;
			}
		}
		private DataChannelState StateFromString(string stateString)
		{
			// Unknown or null text, such as "open", falls back to New instead of failing.
			switch (stateString)
			{
				case "new":
					return DataChannelState.New;
				case "connecting":
					return DataChannelState.Connecting;
				case "connected":
					return DataChannelState.Connected;
				case "failed":
					return DataChannelState.Failed;
				case "closing":
					return DataChannelState.Closing;
				case "closed":
					return DataChannelState.Closed;
				default:
					return DataChannelState.New;
			}
		}
	}
}
