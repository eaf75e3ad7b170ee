using System.Collections.Generic;

namespace VALMEBEX.BelneLio {

	/// <summary>
	/// Represents a StatsReport entry for a MediaTrack.
	/// </summary>
	public class MediaTrackReport : Report {

		/// <summary>
		/// Gets or sets the MaxBitrate.
		/// </summary>
		public int? MaxBitrate { get; set; }

		/// <summary>
		/// Gets or sets the MinBitrate.
		/// </summary>
		public int? MinBitrate { get; set; }

		/// <summary>
		/// Gets or sets the Bitrate.
		/// </summary>
		public int? Bitrate { get; set; }

		/// <summary>
		/// Gets or sets the FrameWidth.
		/// </summary>
		public int? FrameWidth { get; set; }

		/// <summary>
		/// Gets or sets the FrameHeight.
		/// </summary>
		public int? FrameHeight { get; set; }

		/// <summary>
		/// Gets or sets the FrameRate.
		/// </summary>
		public double? FrameRate { get; set; }

		/// <summary>
		/// Gets or sets the FramesSent.
		/// </summary>
		public long? FramesSent { get; set; }

		/// <summary>
		/// Gets or sets the FramesReceived.
		/// </summary>
		public long? FramesReceived { get; set; }

		/// <summary>
		/// Gets or sets the FramesDropped.
		/// </summary>
		public long? FramesDropped { get; set; }

		/// <summary>
		/// Gets or sets the FramesCorrupted.
		/// </summary>
		public long? FramesCorrupted { get; set; }

		/// <summary>
		/// Gets or sets the FramesDecoded.
		/// </summary>
		public long? FramesDecoded { get; set; }

		/// <summary>
		/// Gets or sets the FramesEncoded.
		/// </summary>
		public long? FramesEncoded { get; set; }

		/// <summary>
		/// Creates an empty instance.
		/// </summary>
		public MediaTrackReport() {
		}

		/// <summary>
		/// stats must not be null. A null lastStats marks the first report, and every previous
		/// value is then 0. This includes non-counter fields such as FrameWidth, FrameHeight and
		/// FrameRate. Each field uses the Process helper matching its type, and each reads only
		/// stats and lastStats, so the order of these lines is free.
		/// </summary>
		internal MediaTrackReport(MediaTrackStats stats, MediaTrackStats lastStats) {
			var first = (lastStats == null);
			MinBitrate = ProcessInteger(stats.MinBitrate, first ? 0 : lastStats.MinBitrate);
			MaxBitrate = ProcessInteger(stats.MaxBitrate, first ? 0 : lastStats.MaxBitrate);
			Bitrate = ProcessInteger(stats.Bitrate, first ? 0 : lastStats.Bitrate);
			FramesCorrupted = ProcessLong(stats.FramesCorrupted, first ? 0 : lastStats.FramesCorrupted);
			FramesDecoded = ProcessLong(stats.FramesDecoded, first ? 0 : lastStats.FramesDecoded);
			FramesDropped = ProcessLong(stats.FramesDropped, first ? 0 : lastStats.FramesDropped);
			FramesEncoded = ProcessLong(stats.FramesEncoded, first ? 0 : lastStats.FramesEncoded);
			FrameHeight = ProcessInteger(stats.FrameHeight, first ? 0 : lastStats.FrameHeight);
			// The literal 0 is passed where a double? is expected here, unlike the integer and
			// long fields.
			FrameRate = ProcessDouble(stats.FrameRate, first ? 0 : lastStats.FrameRate);
			FramesReceived = ProcessLong(stats.FramesReceived, first ? 0 : lastStats.FramesReceived);
			FramesSent = ProcessLong(stats.FramesSent, first ? 0 : lastStats.FramesSent);
			FrameWidth = ProcessInteger(stats.FrameWidth, first ? 0 : lastStats.FrameWidth);
		}

		/// <summary>
		/// Serializes this instance to JSON. Override this method in a subclass
		/// if you want the subclass to be JSON serializable.
		/// </summary>
		public string ToJson() {
			return ToJson(this);
		}

		/// <summary>
		/// Gets the JSON representation of the specified instance.
		/// </summary>
		/// <param name="instance">The instance to get JSON for.</param>
		public static string ToJson(MediaTrackReport instance) {
			// SerializeProperties writes the base Report fields before the track fields.
			return JsonSerializer.SerializeObject(instance, (obj, jsonObject) => obj.SerializeProperties(jsonObject));
		}

		/// <summary>
		/// Deserializes this instance from JSON.
		/// </summary>
		/// <param name="instanceJson">The instance JSON.</param>
		public static MediaTrackReport FromJson(string instanceJson) {
			// Always constructs a MediaTrackReport. JSON written for a subclass reads back as this
			// type, and its extra keys are ignored.
			return JsonSerializer.DeserializeObject(instanceJson, () => new MediaTrackReport(), (obj, key, valueJson) => obj.DeserializeProperties(key, valueJson));
		}

		/// <summary>
		/// Gets the JSON array from the specified array of instances.
		/// </summary>
		/// <param name="array">An array of instances for which a JSON array of strings should be returned.</param>
		public static string ToJsonArray(MediaTrackReport[] array) {
			// Each element is written through the static ToJson(MediaTrackReport).
			return JsonSerializer.SerializeObjectArray(array, ToJson);
		}

		/// <summary>
		/// Gets the array of instances from the specified JSON.
		/// </summary>
		/// <param name="arrayJson">The JSON used to deserialize the array of instances.</param>
		public static MediaTrackReport[] FromJsonArray(string arrayJson) {
			// A null list from the serializer is returned as null, not as an empty array.
			var list = JsonSerializer.DeserializeObjectArray(arrayJson, FromJson);
			return list == null ? null : list.ToArray();
		}

		/// <summary>
		/// Only null fields are omitted. A value of 0 is still written, so a zero bitrate stays
		/// distinct from an unknown one.
		/// </summary>
		protected override void SerializeProperties(System.Collections.Generic.Dictionary<string, string> jsonObject) {
			base.SerializeProperties(jsonObject);
			if (MinBitrate != null) {
				jsonObject["minBitrate"] = JsonSerializer.SerializeInteger(MinBitrate);
			}
			if (MaxBitrate != null) {
				jsonObject["maxBitrate"] = JsonSerializer.SerializeInteger(MaxBitrate);
			}
			if (Bitrate != null) {
				jsonObject["bitrate"] = JsonSerializer.SerializeInteger(Bitrate);
			}
			if (FrameWidth != null) {
				jsonObject["frameWidth"] = JsonSerializer.SerializeInteger(FrameWidth);
			}
			if (FrameHeight != null) {
				jsonObject["frameHeight"] = JsonSerializer.SerializeInteger(FrameHeight);
			}
			if (FrameRate != null) {
				jsonObject["frameRate"] = JsonSerializer.SerializeDouble(FrameRate);
			}
			if (FramesSent != null) {
				jsonObject["framesSent"] = JsonSerializer.SerializeLong(FramesSent);
			}
			if (FramesReceived != null) {
				jsonObject["framesReceived"] = JsonSerializer.SerializeLong(FramesReceived);
			}
			if (FramesDecoded != null) {
				jsonObject["framesDecoded"] = JsonSerializer.SerializeLong(FramesDecoded);
			}
			if (FramesDropped != null) {
				jsonObject["framesDropped"] = JsonSerializer.SerializeLong(FramesDropped);
			}
			if (FramesCorrupted != null) {
				jsonObject["framesCorrupted"] = JsonSerializer.SerializeLong(FramesCorrupted);
			}
			if (FramesEncoded != null) {
				jsonObject["framesEncoded"] = JsonSerializer.SerializeLong(FramesEncoded);
			}
		}

		/// <summary>
		/// The base class sees each key first, and unknown keys are ignored. Every field is
		/// nullable, so a null value is stored as null without a cast.
		/// </summary>
		protected override void DeserializeProperties(string key, string valueJson) {
			base.DeserializeProperties(key, valueJson);
			switch (key) {
				case "minBitrate":
					MinBitrate = JsonSerializer.DeserializeInteger(valueJson);
					return;
				case "maxBitrate":
					MaxBitrate = JsonSerializer.DeserializeInteger(valueJson);
					return;
				case "bitrate":
					Bitrate = JsonSerializer.DeserializeInteger(valueJson);
					return;
				case "frameWidth":
					FrameWidth = JsonSerializer.DeserializeInteger(valueJson);
					return;
				case "frameHeight":
					FrameHeight = JsonSerializer.DeserializeInteger(valueJson);
					return;
				case "frameRate":
					FrameRate = JsonSerializer.DeserializeDouble(valueJson);
					return;
				case "framesSent":
					FramesSent = JsonSerializer.DeserializeLong(valueJson);
					return;
				case "framesReceived":
					FramesReceived = JsonSerializer.DeserializeLong(valueJson);
					return;
				case "framesDecoded":
					FramesDecoded = JsonSerializer.DeserializeLong(valueJson);
					return;
				case "framesDropped":
					FramesDropped = JsonSerializer.DeserializeLong(valueJson);
					return;
				case "framesCorrupted":
					FramesCorrupted = JsonSerializer.DeserializeLong(valueJson);
					return;
				case "framesEncoded":
					FramesEncoded = JsonSerializer.DeserializeLong(valueJson);
					return;
			}
		}
	}
}
