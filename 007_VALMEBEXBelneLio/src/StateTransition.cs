using System.Collections.Generic;

namespace VALMEBEX.BelneLio {

	/// <summary>
	/// A state a connection entered, with the events recorded while it was in that state (for diagnostics).
	/// </summary>
	internal class StateTransition {

		/// <summary>
		/// Events are kept in the order AddEvent was called.
		/// </summary>
		private readonly List<StateTransitionEvent> _Events = new List<StateTransitionEvent>();

		/// <summary>Gets or sets the name of the state.</summary>
		public string State { get; set; }

		/// <summary>Gets or sets when the state was entered (ISO 8601).</summary>
		public string Timestamp { get; set; }

		/// <summary>Gets or sets the milliseconds since the previous record.</summary>
		public long IncrementalTime { get; set; }

		/// <summary>Gets or sets the milliseconds since the first record.</summary>
		public long TotalElapsedTime { get; set; }

		/// <summary>Gets the events recorded in this state.</summary>
		public StateTransitionEvent[] Events {
			// Each read builds a new array, so events added later never appear in an array already
			// returned.
			get { return _Events.ToArray(); }
		}

		/// <summary>
		/// Records an event in this state.
		/// </summary>
		public void AddEvent(StateTransitionEvent transitionEvent) {
			_Events.Add(transitionEvent);
		}

	}
}
