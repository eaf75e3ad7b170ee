using System.Collections.Generic;

namespace VALMEBEX.BelneLio
{
	/// <summary>
	/// A request from the remote side (the media server) that a stream send at most a given bitrate (the signalling form of an RTCP TMMBR).
	/// Carried as a JSON array in the payload of a "bitrateRequest" message.
	/// </summary>
	public class BitrateRequest
	{
		/// <summary>
		/// Gets or sets the synchronization source (SSRC) the request is about, or -1.
		/// </summary>
		public long SynchronizationSource { get; set; }

		/// <summary>
		/// Gets or sets the ID of the media description (m-section) the request is about, or null for video.
		/// </summary>
		public string MediaDescriptionId { get; set; }

		/// <summary>
		/// Gets or sets the bitrate requested in kbps; 0 asks to deactivate.
		/// </summary>
		public int Bitrate { get; set; }

		/// <summary>
		/// -1 marks both values as unset. A requested bitrate of 0 is a real value.
		/// </summary>
		public BitrateRequest()
		{
			SynchronizationSource = -1;
			Bitrate = -1;
		}

		public string ToJson()
		{
			return ToJson(this);
		}

		public static string ToJson(BitrateRequest bitrateRequest)
		{
			return JsonSerializer.SerializeObject(bitrateRequest, delegate (BitrateRequest obj, Dictionary<string, string> jsonObject)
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

		public static BitrateRequest FromJson(string bitrateRequestJson)
		{
			return JsonSerializer.DeserializeObject(bitrateRequestJson, delegate ()
			{
				return new BitrateRequest();
			}, delegate (BitrateRequest obj, string key, string valueJson)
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

		public static string ToJsonArray(BitrateRequest[] bitrateRequests)
		{
			return JsonSerializer.SerializeObjectArray(bitrateRequests, ToJson);
		}

		public static BitrateRequest[] FromJsonArray(string bitrateRequestsJson)
		{
			var list = JsonSerializer.DeserializeObjectArray(bitrateRequestsJson, FromJson);
			// Null from the serializer is passed through rather than becoming an empty array.
			return list == null ? null : list.ToArray();
		}
	}
}
