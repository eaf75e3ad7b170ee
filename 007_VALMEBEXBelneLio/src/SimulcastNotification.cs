using System.Collections.Generic;

namespace VALMEBEX.BelneLio
{
	/// <summary>
	/// A notice from the media server on how well a simulcast stream uses the bandwidth it has (for instance, that it
	/// is over-utilized and should drop video). Carried as a JSON array in the payload of a "simulcastNotification" message.
	/// </summary>
	public class SimulcastNotification
	{
		/// <summary>
		/// Gets or sets the ID of the media description (m-section) the notification is about.
		/// </summary>
		public string MediaDescriptionId { get; set; }

		/// <summary>
		/// Gets or sets the state of the stream.
		/// </summary>
		public SimulcastStreamState StreamState { get; set; }

		public SimulcastNotification()
		{
			StreamState = SimulcastStreamState.Normal;
		}

		public string ToJson()
		{
			return ToJson(this);
		}

		public static string ToJson(SimulcastNotification simulcastNotification)
		{
			return JsonSerializer.SerializeObject(simulcastNotification, delegate (SimulcastNotification obj, Dictionary<string, string> jsonObject)
			{
				if (obj.MediaDescriptionId != null)
				{
					jsonObject["mediaDescriptionId"] = JsonSerializer.SerializeString(obj.MediaDescriptionId);
				}
				// streamState is always written, so a default notification serializes as
				// {"streamState":"normal"}. A null ID is left out rather than written as null.
				jsonObject["streamState"] = JsonSerializer.SerializeString(StreamStateToString(obj.StreamState));
			});
		}

		public static SimulcastNotification FromJson(string simulcastNotificationJson)
		{
			return JsonSerializer.DeserializeObject(simulcastNotificationJson, delegate ()
			{
				return new SimulcastNotification();
			}, delegate (SimulcastNotification obj, string key, string valueJson)
			{
				// Keys other than these two are ignored.
				switch (key)
				{
					case "mediaDescriptionId":
						obj.MediaDescriptionId = JsonSerializer.DeserializeString(valueJson);
						break;
					case "streamState":
						// A state string that is not recognized reads as Normal rather than
						// failing.
						obj.StreamState = StreamStateFromString(JsonSerializer.DeserializeString(valueJson));
						break;
				}
			});
		}

		public static string ToJsonArray(SimulcastNotification[] simulcastNotifications)
		{
			return JsonSerializer.SerializeObjectArray(simulcastNotifications, ToJson);
		}

		public static SimulcastNotification[] FromJsonArray(string simulcastNotificationsJson)
		{
			var list = JsonSerializer.DeserializeObjectArray(simulcastNotificationsJson, FromJson);
			// A null list from the array parser is passed on as null, not as an empty array.
			return list == null ? null : list.ToArray();
		}

		private static string StreamStateToString(SimulcastStreamState state)
		{
			switch (state)
			{
				case SimulcastStreamState.Underutilized:
					return "underutilized";
				case SimulcastStreamState.Overutilized:
					return "overutilized";
				// Normal and any value not listed above serialize as "normal".
				default:
					return "normal";
			}
		}

		private static SimulcastStreamState StreamStateFromString(string state)
		{
			switch (state)
			{
				case "underutilized":
					return SimulcastStreamState.Underutilized;
				case "overutilized":
					return SimulcastStreamState.Overutilized;
				default:
					return SimulcastStreamState.Normal;
			}
		}
	}
}
