using System;
using System.Globalization;

namespace VALMEBEX.BelneLio {

	/// <summary>
	/// Formats dates as ISO 8601 timestamps.
	/// </summary>
	public static class Iso8601Timestamp {

		/// <summary>
		/// Formats a date as a UTC ISO 8601 timestamp with milliseconds, e.g. 2024-01-31T12:34:56.789Z.
		/// </summary>
		public static string DateTimeToIso8601(DateTime dateTime) {
			// Only Local is converted. Unspecified values are formatted unchanged and still get
			// 'Z'. The quoted literals keep the separators fixed under any culture.
			if (dateTime.Kind == DateTimeKind.Local) {
				dateTime = dateTime.ToUniversalTime();
			}
			return dateTime.ToString("yyyy'-'MM'-'dd'T'HH':'mm':'ss'.'fff'Z'", CultureInfo.InvariantCulture);
		}

	}
}
