namespace VALMEBEX.BelneLio {

	/// <summary>
	/// Represents a StatsReport entry for a media component, such as a MediaTrack.
	/// </summary>
	public abstract class MediaComponentReport : Report {

		/// <summary>
		/// Gets or sets the NackCount.
		/// </summary>
		public long? NackCount { get; set; }

		/// <summary>
		/// Gets or sets the PliCount.
		/// </summary>
		public long? PliCount { get; set; }

		/// <summary>
		/// Gets or sets the FirCount.
		/// </summary>
		public long? FirCount { get; set; }

		/// <summary>
		/// Gets or sets the LrrCount.
		/// </summary>
		public long? LrrCount { get; set; }

		/// <summary>
		/// Gets or sets the SliCount.
		/// </summary>
		public long? SliCount { get; set; }

		/// <summary>
		/// Creates an empty instance.
		/// </summary>
		public MediaComponentReport() {
		}

		/// <summary>
		/// stats must not be null. A null lastStats marks the first report, and then 0 is passed as
		/// the previous value for every counter. Each field is computed from stats and lastStats
		/// only, so the order of these lines does not matter.
		/// </summary>
		internal MediaComponentReport(MediaComponentStats stats, MediaComponentStats lastStats) {
			var first = (lastStats == null);
			NackCount = ProcessLong(stats.NackCount, first ? 0 : lastStats.NackCount);
			PliCount = ProcessLong(stats.PliCount, first ? 0 : lastStats.PliCount);
			FirCount = ProcessLong(stats.FirCount, first ? 0 : lastStats.FirCount);
			SliCount = ProcessLong(stats.SliCount, first ? 0 : lastStats.SliCount);
			LrrCount = ProcessLong(stats.LrrCount, first ? 0 : lastStats.LrrCount);
		}

		/// <summary>
		/// Null counters are omitted, while 0 is written. Base properties come first.
		/// </summary>
		protected override void SerializeProperties(System.Collections.Generic.Dictionary<string, string> jsonObject) {
			base.SerializeProperties(jsonObject);
			if (NackCount != null) {
				jsonObject["nackCount"] = JsonSerializer.SerializeLong(NackCount);
			}
			if (PliCount != null) {
				jsonObject["pliCount"] = JsonSerializer.SerializeLong(PliCount);
			}
			if (FirCount != null) {
				jsonObject["firCount"] = JsonSerializer.SerializeLong(FirCount);
			}
			if (LrrCount != null) {
				jsonObject["lrrCount"] = JsonSerializer.SerializeLong(LrrCount);
			}
			if (SliCount != null) {
				jsonObject["sliCount"] = JsonSerializer.SerializeLong(SliCount);
			}
		}

		/// <summary>
		/// The base class sees each key first. Values are assigned as deserialized, so a null stays
		/// null with no cast.
		/// </summary>
		protected override void DeserializeProperties(string key, string valueJson) {
			base.DeserializeProperties(key, valueJson);
			switch (key) {
				case "nackCount":
					NackCount = JsonSerializer.DeserializeLong(valueJson);
					return;
				case "pliCount":
					PliCount = JsonSerializer.DeserializeLong(valueJson);
					return;
				case "firCount":
					FirCount = JsonSerializer.DeserializeLong(valueJson);
					return;
				case "lrrCount":
					LrrCount = JsonSerializer.DeserializeLong(valueJson);
					return;
				case "sliCount":
					SliCount = JsonSerializer.DeserializeLong(valueJson);
					return;
			}
		}
	}
}
