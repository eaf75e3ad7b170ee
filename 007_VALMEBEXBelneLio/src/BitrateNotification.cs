using System.Collections.Generic;

namespace VALMEBEX.BelneLio
{
	/// <summary>
	/// A notice from the remote side (the media server) of the bitrate it will send a stream (the signalling form of an RTCP TMMBN).
	/// Carried as a JSON array in the payload of a "bitrateNotification" message.
	/// </summary>
	public class BitrateNotification
	{
		/// <summary>
		/// Gets or sets the synchronization source (SSRC) the notification is about, or -1.
		/// </summary>
		public long SynchronizationSource { get; set; }

		/// <summary>
		/// Gets or sets the ID of the media description (m-section) the notification is about, or null for video.
		/// </summary>
		public string MediaDescriptionId { get; set; }

		/// <summary>
		/// Gets or sets the notified bitrate in kbps; 0 means nothing is sent.
		/// </summary>
		public int Bitrate { get; set; }

		/// <summary>
		/// -1 marks both values as unset.
		/// </summary>
		public BitrateNotification()
		{
			SynchronizationSource = -1;
			Bitrate = -1;
		}

		public string ToJson()
		{
			return ToJson(this);
		}

		public static string ToJson(BitrateNotification bitrateNotification)
		{
			return JsonSerializer.SerializeObject(bitrateNotification, delegate (BitrateNotification obj, Dictionary<string, string> jsonObject)
			{
				// An unset SSRC is left out of the JSON.
				if (obj.SynchronizationSource != -1)
				{
					jsonObject["synchronizationSource"] = JsonSerializer.SerializeLong(obj.SynchronizationSource);
				}
				if (obj.MediaDescriptionId != null)
				{
					jsonObject["mediaDescriptionId"] = JsonSerializer.SerializeString(obj.MediaDescriptionId);
				}
				// Bitrate is always written, even when it is still -1.
				jsonObject["bitrate"] = JsonSerializer.SerializeInteger(obj.Bitrate);
			});
		}

		public static BitrateNotification FromJson(string bitrateNotificationJson)
		{
			return JsonSerializer.DeserializeObject(bitrateNotificationJson, delegate ()
			{
				return new BitrateNotification();
			}, delegate (BitrateNotification obj, string key, string valueJson)
			{
				// Unknown keys are ignored.
				switch (key)
				{
					case "synchronizationSource":
						// Missing or null values fall back to the -1 sentinel.
						obj.SynchronizationSource = JsonSerializer.DeserializeLong(valueJson) ?? -1;
						break;
					case "mediaDescriptionId":
						obj.MediaDescriptionId = JsonSerializer.DeserializeString(valueJson);
						break;
					case "bitrate":
						obj.Bitrate = JsonSerializer.DeserializeInteger(valueJson) ?? -1;
						break;
				}
			});
		}

		public static string ToJsonArray(BitrateNotification[] bitrateNotifications)
		{
			return JsonSerializer.SerializeObjectArray(bitrateNotifications, ToJson);
		}

		public static BitrateNotification[] FromJsonArray(string bitrateNotificationsJson)
		{
			var list = JsonSerializer.DeserializeObjectArray(bitrateNotificationsJson, FromJson);
			// Null from the serializer is passed through rather than becoming an empty array.
			return list == null ? null : list.ToArray();
		}
	}
}
