using System;

namespace VALMEBEX.BelneLio {

	/// <summary>
	/// Converts between system timestamps (monotonic 100-nanosecond ticks, see <see cref="ManagedStopwatch"/>)
	/// and NTP timestamps (64 bits: seconds since 1900-01-01 in the high 32 bits, fraction in the low 32 bits).
	/// Compact NTP is the middle 32 bits (16.16 fixed point, wraps every 65536 seconds).
	/// </summary>
	public class NetworkTimeProtocol {

		private const long TicksPerSecond = 10000000L;

		/// <summary>
		/// The offset is computed once, at type initialisation: NTP-epoch wall-clock ticks minus
		/// the stopwatch reading at that moment. System clock changes after that do not move
		/// converted times.
		/// </summary>
		private static readonly NetworkTimeProtocol _Absolute = new NetworkTimeProtocol(
			DateTime.UtcNow.Ticks - new DateTime(1900, 1, 1, 0, 0, 0, DateTimeKind.Utc).Ticks - ManagedStopwatch.GetTimestamp());

		/// <summary>
		/// Gets the converter anchored to wall-clock time: system timestamps map to the current UTC time.
		/// </summary>
		public static NetworkTimeProtocol Absolute {
			get { return _Absolute; }
		}

		// NTP-epoch ticks minus system ticks
		private readonly long _Offset;

		private NetworkTimeProtocol(long offset) {
			_Offset = offset;
		}

		/// <summary>
		/// Converts a system timestamp to a 64-bit NTP timestamp (bit pattern of the unsigned value).
		/// </summary>
		public long TicksToNtp(long ticks) {
			var ntpTicks = (ulong)(ticks + _Offset);
			var seconds = ntpTicks / TicksPerSecond;
			// Scales the remaining ticks to 2^32 units per second. 5,000,000 ticks (half a second)
			// gives 0x80000000. The remainder is below 10^7, so the shift by 32 cannot overflow a
			// ulong.
			var fraction = ((ntpTicks % TicksPerSecond) << 32) / TicksPerSecond;
			return unchecked((long)((seconds << 32) | fraction));
		}

		/// <summary>
		/// Converts a 64-bit NTP timestamp to a system timestamp.
		/// </summary>
		public long NtpToTicks(long ntp) {
			var value = unchecked((ulong)ntp);
			var seconds = value >> 32;
			var fraction = value & 0xFFFFFFFFUL;
			// The fraction times 10^7 stays below 2^56, so the product fits in a ulong before the
			// shift.
			var ntpTicks = seconds * TicksPerSecond + ((fraction * TicksPerSecond) >> 32);
			return (long)ntpTicks - _Offset;
		}

		/// <summary>
		/// Converts a system timestamp to a compact (middle 32 bits) NTP timestamp.
		/// </summary>
		public long TicksToCompactNtp(long ticks) {
			// The shift drops the low 16 fraction bits, and the mask drops the high 16 seconds
			// bits.
			return (TicksToNtp(ticks) >> 16) & 0xFFFFFFFFL;
		}

		/// <summary>
		/// Converts a compact NTP timestamp to ticks within its 65536-second period.
		/// </summary>
		public long CompactNtpToTicks(long compactNtp) {
			compactNtp &= 0xFFFFFFFFL;
			var seconds = compactNtp >> 16;
			var fraction = compactNtp & 0xFFFFL;
			// No offset is applied, so the result is a span within the period, not a system
			// timestamp. For example, 0x00018000 is 1 s plus 0x8000/65536 s, which gives
			// 15,000,000 ticks.
			return seconds * TicksPerSecond + ((fraction * TicksPerSecond) >> 16);
		}

	}
}
