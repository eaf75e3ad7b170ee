/*
 * Parses numeric strings with the invariant culture, so results do not depend on the machine's
 * locale; the Parse methods throw on bad input, while the TryParse methods return false.
 */
using System;
using System.Globalization;

namespace VALMEBEX.BelneLio
{
	/// <summary>
	/// Culture-invariant number parsing.
	/// </summary>
	public static class ParseAssistant
	{
		/// <summary>
		/// Integer style allows surrounding whitespace and a leading sign but no thousands
		/// separators, so "256" overflows.
		/// </summary>
		public static byte ParseByteValue(string s)
		{
			return byte.Parse(s, NumberStyles.Integer, CultureInfo.InvariantCulture);
		}

		public static short ParseShortValue(string s)
		{
			return short.Parse(s, NumberStyles.Integer, CultureInfo.InvariantCulture);
		}

		public static int ParseIntegerValue(string s)
		{
			return int.Parse(s, NumberStyles.Integer, CultureInfo.InvariantCulture);
		}

		public static long ParseLongValue(string s)
		{
			return long.Parse(s, NumberStyles.Integer, CultureInfo.InvariantCulture);
		}

		/// <summary>
		/// Float style also allows a decimal point and exponent, so "1.5e3" gives 1500.
		/// </summary>
		public static double ParseDoubleValue(string s)
		{
			return double.Parse(s, NumberStyles.Float, CultureInfo.InvariantCulture);
		}

		public static bool TryParseIntegerValue(string s, out int result)
		{
			return int.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out result);
		}

		public static bool TryParseDoubleValue(string s, out double result)
		{
			return double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out result);
		}
	}
}
