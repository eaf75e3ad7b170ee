namespace VALMEBEX.BelneLio {

	/// <summary>
	/// An event recorded while a connection was in a state (for diagnostics).
	/// </summary>
	internal class StateTransitionEvent {

		/// <summary>Gets or sets the event type.</summary>
		public string Type { get; set; }

		/// <summary>Gets or sets when the event occurred (ISO 8601).</summary>
		public string Timestamp { get; set; }

		/// <summary>Gets or sets the milliseconds since the previous record.</summary>
		public long IncrementalTime { get; set; }

		/// <summary>Gets or sets the milliseconds since the first record.</summary>
		public long TotalElapsedTime { get; set; }

	}
}
