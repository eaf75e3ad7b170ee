using System;
using System.Collections.Generic;

namespace VALMEBEX.BelneLio
{
	/// <summary>
	/// What a stream intends to send or receive, told to the gateway before the offer (the "mediaIntent" message),
	/// which may answer with restrictions in the same form. Serialized as a JSON object with the media type and direction.
	/// </summary>
	public class MediaIntent
	{
		/// <summary>
		/// Gets the media type ("audio" or "video").
		/// </summary>
		public string MediaType { get; private set; }

		/// <summary>
		/// Gets or sets the local direction of the stream.
		/// </summary>
		public StreamDirection LocalDirection { get; set; }

		/// <summary>
		/// Gets whether this is an audio intent.
		/// </summary>
		public bool IsAudio
		{
			get { return MediaType == CommonConstants.ObtainAudioString(); }
		}

		/// <summary>
		/// Gets whether this is a video intent.
		/// </summary>
		public bool IsVideo
		{
			get { return MediaType == CommonConstants.ObtainVideoString(); }
		}

		/// <summary>
		/// Only Parse and subclasses create intents. The direction starts Unset, so Serialize
		/// leaves out "direction" until a caller sets it.
		/// </summary>
		protected MediaIntent(string mediaType)
		{
			MediaType = mediaType;
			LocalDirection = StreamDirection.Unset;
		}

		/// <summary>
		/// Gets the string form sent to the gateway.
		/// </summary>
		public string Serialize()
		{
			return JsonSerializer.SerializeObject(this, delegate (MediaIntent intent, Dictionary<string, string> jsonObject)
			{
				intent.SerializeProperties(jsonObject);
			});
		}

		/// <summary>
		/// Reads an intent from the string form the gateway sends; a video intent comes back as a <see cref="VideoIntent"/>.
		/// </summary>
		public static MediaIntent Parse(string intentString)
		{
			var properties = JsonSerializer.DeserializeObject(intentString, delegate ()
			{
				return new List<KeyValuePair<string, string>>();
			}, delegate (List<KeyValuePair<string, string>> list, string key, string valueJson)
			{
				list.Add(new KeyValuePair<string, string>(key, valueJson));
			});
			if (properties == null)
			{
				throw new Exception(string.Format("Could not parse media intent '{0}'.", intentString));
			}

			// First pass reads only "type", because the type decides which class gets built. If
			// "type" is missing, mediaType stays null and a plain MediaIntent with a null
			// MediaType comes back.
			string mediaType = null;
			foreach (var property in properties)
			{
				if (property.Key == "type")
				{
					mediaType = JsonSerializer.DeserializeString(property.Value);
				}
			}

			MediaIntent intent;
			// Only video maps to a subclass. Audio and any unknown type both become a base
			// MediaIntent.
			if (mediaType == CommonConstants.ObtainVideoString())
			{
				intent = new VideoIntent();
			}
			else
			{
				intent = new MediaIntent(mediaType);
			}
			// Second pass hands every key, "type" included, to the virtual DeserializeProperties.
			// This lets a VideoIntent pick up its own keys through its override.
			foreach (var property in properties)
			{
				intent.DeserializeProperties(property.Key, property.Value);
			}
			return intent;
		}

		protected virtual void SerializeProperties(Dictionary<string, string> jsonObject)
		{
			if (MediaType != null)
			{
				jsonObject["type"] = JsonSerializer.SerializeString(MediaType);
			}
			// Unset is never written. On parse, a missing or null "direction" gives Unset, so the
			// value survives a round trip.
			if (LocalDirection != StreamDirection.Unset)
			{
				jsonObject["direction"] = JsonSerializer.SerializeString(StreamDirectionHelper.DirectionToString(LocalDirection));
			}
		}

		protected virtual void DeserializeProperties(string key, string valueJson)
		{
			switch (key)
			{
				case "type":
					MediaType = JsonSerializer.DeserializeString(valueJson);
					break;
				case "direction":
					var direction = JsonSerializer.DeserializeString(valueJson);
					LocalDirection = direction == null ? StreamDirection.Unset : StreamDirectionHelper.DirectionFromString(direction);
					break;
			}
		}
	}
}
