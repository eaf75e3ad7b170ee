using System.Collections.Generic;

namespace VALMEBEX.BelneLio {
	/// <summary>
	/// Represents a scheduled item within a <see cref="Scheduler"/>.
	/// </summary>
	internal class ScheduledItem {
		/// <summary>
		/// Keyed by attempt number; entries come only from SetInvocationTime and are cleared by
		/// Reset.
		/// </summary>
		private Dictionary<int, long> _InvocationTimes = new Dictionary<int, long>();
		private long _LastInvocationTime = Unset;
		private bool _Suspended = false;

		/// <summary>
		/// Returns Unset (-1) for an attempt that was never recorded.
		/// </summary>
		public long GetInvocationTime(int attempt) {
			if (_InvocationTimes.ContainsKey(attempt)) {
				return _InvocationTimes[attempt];
			}
			return Unset;
		}

		public void SetInvocationTime(int attempt, long time) {
			_InvocationTimes[attempt] = time;
		}

        public bool RecordDetailedInvocationTimes { get; set; }

		/// <summary>
		/// Called after the invocation count or invocation lifetime has been exceeded.
		/// </summary>
		public Action1<ScheduledItem> TimeoutCallback { get; set; }

		/// <summary>
		/// Indicates whether the last default invocation occurred.
		/// </summary>
		public bool LastDefaultInvocationOccurred { get; internal set; }

		/// <summary>
		/// The scheduled item delay and the first invocation of the default callback.
		/// </summary>
		public int Delay { get; set; }

		/// <summary>
		/// The scheduled item unique ID.
		/// </summary>
		public string Id { get; private set; }

		/// <summary>
		/// Called when a scheduled invocation is being processed and the scheduled item is not suspended.
		/// </summary>
		public Action1<ScheduledItem> DefaultCallback { get; set; }

		/// <summary>
		/// The scheduled item state is a user mutable object useful for correlation.
		/// </summary>
		public object State { get; set; }

		/// <summary>
		/// The number of milliseconds between scheduled invocations of the default callback.
		/// </summary>
		public int Interval { get; set; }

		/// <summary>
    	/// Gets or sets a multiplier to be applied to the interval after each successful invocation.
    	/// </summary>
    	public float IntervalBackoffMultiplier { get; set; }

		internal long NextInvocationTime { get; set; }

		internal long LastInvocationTime {
			get { return _LastInvocationTime; }
			set { _LastInvocationTime = value; }
		}

		internal long OriginalInvocationTime { get; set; }

		/// <summary>
		/// The limit for the number of times the default callback can be invoked.
		/// </summary>
		public int InvocationCountLimit { get; set; }

		/// <summary>
		/// The limit to how long the scheduled item can be active for.
		/// </summary>
		public int InvocationLifetimeLimit { get; set; }

		/// <summary>
		/// The number of times the default callback has been invoked.
		/// </summary>
		public int InvocationCount { get; internal set; }

		/// <summary>
		/// Indicates whether the scheduled item is suspended and will not make invocations until resumed.
		/// </summary>
		public bool Suspended {
			get { return _Suspended; }
			// Handlers fire only on an actual change, after the field is updated, so they see the
			// new value. Reset does not clear OnSuspendStatusChanged, so resetting a suspended
			// item notifies the handler still attached.
			set {
				if (_Suspended != value) {
					_Suspended = value;
					// A local copy means the handler cannot become null between the check and the
					// call.
					var onSuspendStatusChanged = OnSuspendStatusChanged;
					if (onSuspendStatusChanged != null) {
						onSuspendStatusChanged(this);
					}
				}
			}
		}

		public long LastSuspendedTime { get; set; }

		public long LastResumedTime { get; set; }

		public long TotalSuspendedDuration { get; set; }

		internal string SchedulerId { get; set; }

		public Action1<ScheduledItem> OnSuspendStatusChanged { get; set; }

		/// <summary>
		/// Initializes a new instance of the <see cref="ScheduledItem"/> class.
		/// </summary>
		/// <param name="defaultCallback">Called when a scheduled invocation is being processed and the scheduled item is not suspended.</param>
		/// <param name="delay">The scheduled item delay and the first invocation of the default callback.</param>
		/// <param name="interval">The number of milliseconds between scheduled invocations of the default callback.</param>
		/// <param name="lifetimeLimit">The limit to how long the scheduled item can be active for.</param>
		/// <param name="invocationCountLimit">The limit for the number of times the default callback can be invoked.</param>
		public ScheduledItem(Action1<ScheduledItem> defaultCallback, int delay, int interval, int lifetimeLimit, int invocationCountLimit) {
			// The Id is assigned once; Reset keeps it, so a reused item keeps its identity.
			Id = Utility.GenerateId();
			RecordDetailedInvocationTimes = false;
			DefaultCallback = defaultCallback;
			Interval = interval;
			Delay = delay;
			InvocationLifetimeLimit = lifetimeLimit;
			InvocationCountLimit = invocationCountLimit;
			InvocationCount = 0;
			// A value of 1 leaves the interval unchanged after each invocation.
			IntervalBackoffMultiplier = 1.0f;
			OriginalInvocationTime = Unset;
			LastDefaultInvocationOccurred = false;
			Suspended = false;
			LastResumedTime = Unset;
			LastSuspendedTime = Unset;
			TotalSuspendedDuration = 0;
		}

        /// <summary>
        /// A shared -1 sentinel for times and limits that have no value.
        /// </summary>
        public static int Unset {
            get { return -1; }
        }

		/// <summary>
		/// Resets the scheduled item for reuse.
		/// </summary>
		public void Reset() {
			// Interval, Id, SchedulerId, RecordDetailedInvocationTimes, LastInvocationTime and
			// OnSuspendStatusChanged survive a reset. Both limits become Unset rather than any
			// value given to the constructor.
			DefaultCallback = null;
			TimeoutCallback = null;
			State = null;
			OriginalInvocationTime = Unset;
			InvocationCount = 0;
			Delay = 0;
			InvocationCountLimit = Unset;
			InvocationLifetimeLimit = Unset;
            NextInvocationTime = Unset;
			IntervalBackoffMultiplier = 1;
			LastDefaultInvocationOccurred = false;
			Suspended = false;
			LastResumedTime = Unset;
			LastSuspendedTime = Unset;
			TotalSuspendedDuration = 0;
			_InvocationTimes.Clear();
		}
	}
}
