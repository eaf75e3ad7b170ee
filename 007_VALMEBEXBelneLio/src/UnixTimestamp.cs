using System;

namespace VALMEBEX.BelneLio {

	/// <summary>
	/// Conversions between dates and Unix timestamps (time since 1970-01-01T00:00:00Z).
	/// </summary>
	public static class UnixTimestamp {

		/// <summary>
		/// Every conversion in this class measures from this instant, and it is marked UTC so that
		/// Ticks hold no local offset.
		/// </summary>
		private static readonly DateTime _Epoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);

		/// <summary>
		/// Gets the current Unix time in seconds.
		/// </summary>
		public static long UtcNow {
			get { return DateTimeToUnix(DateTime.UtcNow); }
		}

		/// <summary>
		/// Gets the current Unix time in milliseconds.
		/// </summary>
		public static long UtcNowMillis {
			get { return DateTimeToUnixMillis(DateTime.UtcNow); }
		}

		/// <summary>
		/// Converts a date to Unix time in seconds.
		/// </summary>
		public static long DateTimeToUnix(DateTime dateTime) {
			// Integer division truncates toward zero, so 1.5 s before the epoch gives -1, not -2.
			return (ToUtc(dateTime).Ticks - _Epoch.Ticks) / TimeSpan.TicksPerSecond;
		}

		private static long DateTimeToUnixMillis(DateTime dateTime) {
			return (ToUtc(dateTime).Ticks - _Epoch.Ticks) / TimeSpan.TicksPerMillisecond;
		}

		/// <summary>
		/// Converts Unix time in seconds to a UTC date.
		/// </summary>
		public static DateTime UnixToDateTime(long unixTimestamp) {
			return _Epoch.AddSeconds(unixTimestamp);
		}

		private static DateTime ToUtc(DateTime dateTime) {
			// Only Local values are shifted. Unspecified values are taken as UTC already, so their
			// clock reading is never moved.
			return dateTime.Kind == DateTimeKind.Local ? dateTime.ToUniversalTime() : dateTime;
		}

	}
}
