using System;

namespace VALMEBEX.BelneLio
{
	/// <summary>
	/// Splits strings on a multi-character separator.
	/// </summary>
	public static class Splitter
	{
		/// <summary>
		/// Splits a string on every occurrence of a separator (ordinal comparison), keeping empty parts.
		/// </summary>
		/// <param name="value">The string to split.</param>
		/// <param name="separator">The separator.</param>
		/// <returns>The parts between the separators.</returns>
		public static string[] Split(string value, string separator)
		{
			// A null value gives an empty array rather than throwing.
			if (value == null)
			{
				return new string[0];
			}
			// A null or empty separator cannot split anything, so the whole value is returned as
			// the single part.
			if (string.IsNullOrEmpty(separator))
			{
				return new[] { value };
			}
			// StringSplitOptions.None keeps empty entries, so "a,,b" split on "," gives three
			// parts.
			return value.Split(new[] { separator }, StringSplitOptions.None);
		}
	}
}
