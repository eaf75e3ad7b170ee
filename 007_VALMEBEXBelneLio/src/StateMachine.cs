using System.Collections.Generic;

namespace VALMEBEX.BelneLio {

	/// <summary>
	/// A thread-safe state machine that only allows the transitions added to it.
	/// </summary>
	public abstract class StateMachine<T> {

		private readonly object _Lock = new object();
		/// <summary>
		/// Each allowed pair is stored as one 64-bit key from Key. Adding the same pair twice keeps
		/// one entry.
		/// </summary>
		private readonly HashSet<long> _Transitions = new HashSet<long>();
		private int _State;
		private long _StateTimestamp;
		private long _LastStateMillis;

		protected StateMachine(T initialState) {
			_State = StateToValue(initialState);
			_StateTimestamp = ManagedStopwatch.GetTimestampMillis();
		}

		/// <summary>
		/// Gets the current state.
		/// </summary>
		public T State {
			get {
				lock (_Lock) {
					return ValueToState(_State);
				}
			}
		}

		/// <summary>
		/// Gets how long, in milliseconds, the machine stayed in the state it left at the last transition.
		/// </summary>
		public long LastStateMillis {
			get {
				lock (_Lock) {
					return _LastStateMillis;
				}
			}
		}

		/// <summary>
		/// Allows a transition from <paramref name="fromState"/> to <paramref name="toState"/>.
		/// </summary>
		protected void AddTransition(T fromState, T toState) {
			lock (_Lock) {
				_Transitions.Add(Key(StateToValue(fromState), StateToValue(toState)));
			}
		}

		/// <summary>
		/// Moves to <paramref name="state"/> if the transition from the current state is allowed.
		/// Returns false (and stays) otherwise.
		/// </summary>
		public bool Transition(T state) {
			var value = StateToValue(state);
			lock (_Lock) {
				// Moving to the current state fails unless that self-pair was added.
				if (!_Transitions.Contains(Key(_State, value))) {
					return false;
				}
				var now = ManagedStopwatch.GetTimestampMillis();
				// This is the time spent in the state being left. For example, entering at 1000 ms
				// and leaving at 1250 ms gives 250. It stays 0 until the first successful
				// transition.
				_LastStateMillis = now - _StateTimestamp;
				_StateTimestamp = now;
				_State = value;
				return true;
			}
		}

		/// <summary>
		/// Converts a state to its integer value.
		/// </summary>
		protected abstract int StateToValue(T state);

		/// <summary>
		/// Converts an integer value back to its state.
		/// </summary>
		protected abstract T ValueToState(int value);

		private static long Key(int fromValue, int toValue) {
			// The from value goes in the high 32 bits and the to value in the low 32 bits. The
			// uint cast stops a negative toValue from sign-extending over the high half. For
			// example, 1→2 gives 0x0000000100000002, and 0→-1 gives 0x00000000FFFFFFFF.
			return ((long)fromValue << 32) | (uint)toValue;
		}

	}
}
