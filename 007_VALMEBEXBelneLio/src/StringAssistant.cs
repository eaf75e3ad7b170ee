using System;

namespace VALMEBEX.BelneLio
{
	/// <summary>
	/// String array helpers.
	/// </summary>
	public static class StringAssistant
	{
		/// <summary>
		/// Takes the strings from index to the end of the array.
		/// </summary>
		public static string[] SubArray(string[] array, int index)
		{
			// index may equal array.Length, which gives an empty array; a null array throws.
			return SubArray(array, index, array.Length - index);
		}

		/// <summary>
		/// Takes length strings starting at index.
		/// </summary>
		public static string[] SubArray(string[] array, int index, int length)
		{
			// A negative length throws here. A range running past the end of the array makes
			// Array.Copy throw.
			var result = new string[length];
			Array.Copy(array, index, result, 0, length);
			return result;
		}
	}
}
