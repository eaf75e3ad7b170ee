/*
 * Static time-unit conversion factors based on a 100-nanosecond tick, plus a default audio frame
 * length of 20 ms. The base factors are literals, and the derived ones are multiplied out in
 * static initializers that read the public properties. C# runs static initializers in declaration
 * order, and a field read before its initializer runs is still 0. So every derived field must stay
 * below the fields it depends on.
 */
namespace VALMEBEX.BelneLio {
	public class Constants {
		public static int NanosecondsPerTick {
			get { return _NanosecondsPerTick; }
		}

		public static int TicksPerMicrosecond {
			get { return _TicksPerMicrosecond; }
		}

		public static int TicksPerMillisecond {
			get { return _TicksPerMillisecond; }
		}

		public static int MillisecondsPerSecond {
			get { return _MillisecondsPerSecond; }
		}

		public static int SecondsPerMinute {
			get { return _SecondsPerMinute; }
		}

		public static int MinutesPerHour {
			get { return _MinutesPerHour; }
		}

		public static int HoursPerDay {
			get { return _HoursPerDay; }
		}

		public static int TicksPerSecond {
			get { return _TicksPerSecond; }
		}

		public static int TicksPerMinute {
			get { return _TicksPerMinute; }
		}

		public static long TicksPerHour {
			get { return _TicksPerHour; }
		}

		public static long TicksPerDay {
			get { return _TicksPerDay; }
		}

		public static int MillisecondsPerMinute {
			get { return _MillisecondsPerMinute; }
		}

		public static int MillisecondsPerHour {
			get { return _MillisecondsPerHour; }
		}

		public static int MillisecondsPerDay {
			get { return _MillisecondsPerDay; }
		}

		public static int SecondsPerHour {
			get { return _SecondsPerHour; }
		}

		public static int SecondsPerDay {
			get { return _SecondsPerDay; }
		}

		public static int MinutesPerDay {
			get { return _MinutesPerDay; }
		}

		public static int DefaultMillisecondsPerAudioFrame {
			get { return _DefaultMillisecondsPerAudioFrame; }
		}

		private static readonly int _NanosecondsPerTick = 100;
		/// <summary>
		/// A tick is 100 ns, so there are 10 ticks per microsecond and 10,000 per millisecond.
		/// </summary>
		private static int _TicksPerMicrosecond = 10;
		private static readonly int _TicksPerMillisecond = 10000;
		private static readonly int _MillisecondsPerSecond = 1000;
		private static readonly int _SecondsPerMinute = 60;
		private static readonly int _MinutesPerHour = 60;
		private static readonly int _HoursPerDay = 24;
		/// <summary>
		/// 10,000 × 1,000 gives 10,000,000 ticks per second.
		/// </summary>
		private static readonly int _TicksPerSecond = Constants.TicksPerMillisecond * Constants.MillisecondsPerSecond;
		/// <summary>
		/// 10,000,000 × 60 gives 600,000,000, which still fits in an int.
		/// </summary>
		private static readonly int _TicksPerMinute = Constants.TicksPerSecond * Constants.SecondsPerMinute;
		/// <summary>
		/// The product is computed in int and then widened. That is exact only because 600,000,000
		/// fits, and it gives the hour a long starting value.
		/// </summary>
		private static readonly long _TicksPerMinuteLong = Constants.TicksPerSecond * Constants.SecondsPerMinute;
		/// <summary>
		/// 600,000,000 × 60 gives 36,000,000,000 ticks per hour, beyond int range, so this and
		/// TicksPerDay are long.
		/// </summary>
		private static readonly long _TicksPerHour = Constants._TicksPerMinuteLong * Constants.MinutesPerHour;
		/// <summary>
		/// 36,000,000,000 × 24 gives 864,000,000,000 ticks per day.
		/// </summary>
		private static readonly long _TicksPerDay = Constants.TicksPerHour * Constants.HoursPerDay;
		private static readonly int _MillisecondsPerMinute = Constants.MillisecondsPerSecond * Constants.SecondsPerMinute;
		private static readonly int _MillisecondsPerHour = Constants.MillisecondsPerMinute * Constants.MinutesPerHour;
		/// <summary>
		/// 3,600,000 × 24 gives 86,400,000 ms per day, well inside int range.
		/// </summary>
		private static readonly int _MillisecondsPerDay = Constants.MillisecondsPerHour * Constants.HoursPerDay;
		private static readonly int _SecondsPerHour = Constants.SecondsPerMinute * Constants.MinutesPerHour;
		private static readonly int _SecondsPerDay = Constants.SecondsPerHour * Constants.HoursPerDay;
		private static readonly int _MinutesPerDay = Constants.MinutesPerHour * Constants.HoursPerDay;
		private static readonly int _DefaultMillisecondsPerAudioFrame = 20;
	}
}
