using System.Collections.Generic;
using System.Linq;

namespace VALMEBEX.BelneLio
{
	/// <summary>
	/// Provides statistics for media tracks.
	/// </summary>
	public class MediaStats : BaseStats
	{
		/// <summary>
		/// Gets the first track recorded.
		/// </summary>
		public MediaTrackStats Track
		{
			get
			{
				// Tracks may be null until it is set or deserialized.
				return Utility.FirstOrDefault(Tracks);
			}
		}

		/// <summary>
		/// Gets the tracks recorded.
		/// </summary>
		public MediaTrackStats[] Tracks { get; internal set; }

		/// <summary>
		/// Gets the track associated with the track id.
		/// </summary>
		/// <param name="trackId">The track id.</param>
		/// <returns>The track, or null if no track has the id.</returns>
		public MediaTrackStats GetTrack(string trackId)
		{
			if (Tracks == null)
			{
				return null;
			}
			foreach (var t in Tracks)
			{
				// Ids are compared with ordinal ==. If two tracks share an id, the first one wins.
				if (t.Id == trackId)
				{
					return t;
				}
			}
			return null;
		}

		/// <summary>
		/// Creates a JSON string from the object containing all serialized properties.
		/// </summary>
		/// <returns>The JSON string.</returns>
		public string ToJson()
		{
			return ToJson(this);
		}

		/// <summary>
		/// Creates a JSON string from an instance of the object containing all serialized properties.
		/// </summary>
		/// <param name="media">The object.</param>
		/// <returns>The JSON string.</returns>
		public static string ToJson(MediaStats media)
		{
			return JsonSerializer.SerializeObject(media, delegate (MediaStats obj, Dictionary<string, string> jsonObject) { obj.SerializeProperties(jsonObject); });
		}

		/// <summary>
		/// Creates an instance of the object from a JSON string of serialized properties.
		/// </summary>
		/// <param name="mediaJson">The JSON string.</param>
		/// <returns>The instance.</returns>
		public static MediaStats FromJson(string mediaJson)
		{
			return JsonSerializer.DeserializeObject(mediaJson, () => new MediaStats(), delegate (MediaStats obj, string key, string valueJson) { obj.DeserializeProperties(key, valueJson); });
		}

		/// <summary>
		/// Serializes all properties to a JSON dictionary from an object of the object.
		/// </summary>
		/// <param name="jsonObject">The JSON dictionary.</param>
		protected override void SerializeProperties(Dictionary<string, string> jsonObject)
		{
			base.SerializeProperties(jsonObject);
			// Null Tracks is left out of the JSON, so a round trip keeps it null instead of empty.
			if (Tracks != null)
			{
				jsonObject["tracks"] = MediaTrackStats.ToJsonArray(Tracks);
			}
		}

		/// <summary>
		/// Deserializes a single property on an object of the object.
		/// </summary>
		/// <param name="key">The key.</param>
		/// <param name="valueJson">The JSON value.</param>
		protected override void DeserializeProperties(string key, string valueJson)
		{
			base.DeserializeProperties(key, valueJson);

			// Each "tracks" key replaces the whole array. Other keys go only to the base class.
			if (key == "tracks")
			{
				Tracks = MediaTrackStats.FromJsonArray(valueJson);
			}
		}
	}
}
