using System;
using System.Collections.Generic;

namespace VALMEBEX.BelneLio {
	/// <summary>
	/// A static collection of utility methods.
	/// </summary>
	public class Utility {
		/// <summary>
		/// Returns the first item in an array, otherwise the default type of the array.
		/// </summary>
		/// <param name="array">The array.</param>
		/// <returns></returns>
		public static T FirstOrDefault<T>(T[] array) {
			// For reference types the default is null, which looks the same as a null first
			// element.
			if (array == null || array.Length == 0) {
				return default(T);
			}
			return array[0];
		}

		/// <summary>
		/// Returns the first item in a list, otherwise the default type of the list.
		/// </summary>
		/// <param name="list">The list.</param>
		/// <returns></returns>
		public static T FirstOrDefault<T>(List<T> list) {
			if (list == null || list.Count == 0) {
				return default(T);
			}
			return list[0];
		}

		/// <summary>
		/// Returns the last item in an array, otherwise the default type of the array.
		/// </summary>
		/// <param name="array">The array.</param>
		/// <returns></returns>
		public static T LastOrDefault<T>(T[] array) {
			if (array == null || array.Length == 0) {
				return default(T);
			}
			return array[array.Length - 1];
		}

		/// <summary>
		/// Returns the last item in a list, otherwise the default type of the list.
		/// </summary>
		/// <param name="list">The list.</param>
		/// <returns></returns>
		public static T LastOrDefault<T>(List<T> list) {
			if (list == null || list.Count == 0) {
				return default(T);
			}
			return list[list.Count - 1];
		}

		/// <summary>
		/// Returns the only item in an array of 1 item, otherwise the default type of the array.
		/// </summary>
		/// <param name="array">The array.</param>
		/// <returns></returns>
		public static T SingleOrDefault<T>(T[] array) {
			// Unlike LINQ's Single, two or more items return the default instead of throwing.
			if (array == null || array.Length != 1) {
				return default(T);
			}
			return array[0];
		}
		
		/// <summary>
		/// Returns the only item in a list of 1 item, otherwise the default type of the list.
		/// </summary>
		/// <param name="list">The list.</param>
		/// <returns></returns>
		public static T SingleOrDefault<T>(List<T> list) {
			if (list == null || list.Count != 1) {
				return default(T);
			}
			return list[0];
		}

		/// <summary>
		/// Performs an action on each node in a tree using a search pattern.
		/// </summary>
		/// <param name="root">The root.</param>
		/// <param name="childrenCallback">The children callback.</param>
		/// <param name="nodeCallback">The node callback.</param>
		public static void TreeSearch<T>(T root, Function1<T, T[]> childrenCallback, Action1<T> nodeCallback) {
			// Pre-order walk: a node is passed to the callback before any of its children.
			// Recursion depth equals tree depth.
			nodeCallback.Invoke(root);
			var children = childrenCallback.Invoke(root);
			if (children != null) {
				foreach (var child in children) {
					TreeSearch(child, childrenCallback, nodeCallback);
				}
			}
		}

		/// <summary>
		/// Finds the leaves of a tree and performs an action on them.
		/// </summary>
		/// <param name="root">The root.</param>
		/// <param name="childrenCallback">The children callback.</param>
		/// <param name="nodeCallback">The node callback.</param>
		public static void TreeFindLeaves<T>(T root, Function1<T, T[]> childrenCallback, Action1<T> nodeCallback) {
			// Only a node whose children callback returns null counts as a leaf. A node that
			// returns an empty array gets no callback for itself or for anything below it.
			var children = childrenCallback.Invoke(root);
			if (children != null) {
				foreach (var child in children) {
					TreeFindLeaves(child, childrenCallback, nodeCallback);
				}
			}
			else {
				nodeCallback.Invoke(root);
			}
		}

		/// <summary>
		/// Clones a list.
		/// </summary>
		/// <param name="list">The list.</param>
		/// <returns></returns>
		public static List<T> Clone<T>(List<T> list) {
			var clonedList = new List<T>();
			// The copy is shallow: both lists refer to the same elements.
			clonedList.AddRange(list);
			return clonedList;
		}

		/// <summary>
		/// Converts an array to a list.
		/// </summary>
		/// <param name="array">The array.</param>
		/// <returns></returns>
		public static List<T> ToList<T>(T[] array) {
			var list = new List<T>();
			// A null array is not handled and fails on the Length access.
			for (int index = 0; index < array.Length; index++) {
				list.Add(array[index]);
			}
			return list;
		}

		/// <summary>
		/// Formats a double value as a percentage.
		/// </summary>
		/// <param name="value">The percentage value.</param>
		/// <param name="decimalPlaces">The quantity of decimal places.</param>
		/// <returns></returns>
		public static string FormatDoubleAsPercent(double value, int decimalPlaces) {
			// Negative decimal places are treated as zero, which returns just the integer part.
			if (decimalPlaces < 0) {
				decimalPlaces = 0;
			}
			// The invariant culture guarantees '.' as the separator, which the split below relies
			// on.
			string string_ = (value * 100.0).ToString(System.Globalization.CultureInfo.InvariantCulture);
			string[] parts = string_.Split(new char[] { '.' });
			// With no decimal point the value is padded: 0.5 with 2 places gives "50.00".
			if (parts.Length == 1) {
				if (decimalPlaces > 0) {
					string_ += ".";
				}
				for (int c0 = 0; c0 < decimalPlaces; c0++) {
					string_ += "0";
				}
				return string_;
			} else {
				string integerPart = parts[0];
				// This guards an empty text before the point, so the result always starts with a
				// digit.
				if (integerPart.Length == 0) {
					integerPart = "0";
				}
				if (decimalPlaces == 0) {
					return integerPart;
				}
				string decimalPart = parts[1];
				// Extra digits are cut off, not rounded: 0.12345 with 2 places gives "12.34".
				if (decimalPart.Length > decimalPlaces) {
					decimalPart = decimalPart.Substring(0, decimalPlaces);
				}
				else if (decimalPart.Length < decimalPlaces) {
					var padding = decimalPlaces - decimalPart.Length;
					for (int c0 = 0; c0 < padding; c0++) {
						decimalPart += "0";
					}
				}

				return integerPart + "." + decimalPart;
			}
		}

		/// <summary>
		/// Generates a synchronization source for an RTP stream.
		/// </summary>
		/// <returns></returns>
		public static long GenerateSynchronizationSource() {
			var ssrcBytes = new byte[4];
			VALMEBEX.BelneLio.LockedRandomizer.NextBytes(ssrcBytes);
			// Four random bytes supply the 32 bits of the identifier.
			return Binary.FromBytes32(ssrcBytes, 0, false);
		}

		/// <summary>
		/// Calculates the delta between an RTP sequence number and the last RTP sequence number.
		/// </summary>
		/// <param name="rtpSequenceNumber">The RTP sequence number.</param>
		/// <param name="lastRtpSequenceNumber">The last RTP sequence number.</param>
		/// <returns></returns>
		public static int GetRtpSequenceNumberDelta(int rtpSequenceNumber, int lastRtpSequenceNumber) {
			// Sequence numbers are 16-bit, so the result is folded into -32768..32767. For example
			// 2 - 65534 = -65532 becomes 4, a forward step across the wrap, and 65535 - 0 = 65535
			// becomes -1.
			var delta = rtpSequenceNumber - lastRtpSequenceNumber;

			// normalize the delta
			if (delta < -32768) {
				delta += 65536; // wrap-around
			}
			else if (delta >= 32768) {
				delta -= 65536; // wrap-around
			}

			return delta;
		}

		/// <summary>
		/// Calculates the delta between an RTP timestamp and the last RTP timestamp.
		/// </summary>
		/// <param name="rtpTimestamp">The RTP timestamp.</param>
		/// <param name="lastRtpTimestamp">The last RTP timestamp.</param>
		/// <returns></returns>
		public static long GetRtpTimestampDelta(long rtpTimestamp, long lastRtpTimestamp) {
			// Timestamps are 32-bit, so the result is folded into -2^31..2^31-1. For example 10 -
			// 4294967290 = -4294967280 becomes 16, a forward step across the wrap.
			var delta = rtpTimestamp - lastRtpTimestamp;

			// normalize the delta
			if (delta < -2147483648) {
				delta += 4294967296; // wrap-around
			}
			else if (delta >= 2147483648) {
				delta -= 4294967296; // wrap-around
			}

			return delta;
		}

		/// <summary>
		/// Generates an identifier.
		/// </summary>
		/// <returns>
		/// An identifier.
		/// </returns>
		[Obsolete("Use GenerateId instead.")]
		public static string GenerateTieBreaker() {
			return GenerateId();
		}

		/// <summary>
		/// Generates an identifier.
		/// </summary>
		/// <returns>
		/// An identifier.
		/// </returns>
		public static string GenerateId() {
			// The hyphens are removed, leaving only the hex digits of a fresh GUID.
			return System.Guid.NewGuid().ToString().Replace("-", "");
		}

		public static T[] Splice<T>(T[] array, int index, int removeCount, Function1<int, T[]> createArray) {
			return Splice<T>(array, index, removeCount, null, createArray);
		}

		public static T[] Splice<T>(T[] array, int index, T[] addItems, Function1<int, T[]> createArray) {
			return Splice<T>(array, index, 0, addItems, createArray);
		}

		public static T[] Splice<T>(T[] array, int index, int removeCount, T[] addItems, Function1<int, T[]> createArray) {
			// A negative index counts from the end, so -1 on a length-5 array means 4. An index
			// below -Length stays negative and is rejected below.
			if (index < 0 && (array.Length + index) >= 0) {
				index = array.Length + index;
			}

			// Out-of-range removals throw instead of being clamped, so a caller can never silently
			// get fewer removals than it asked for.
			if (index < 0 || removeCount < 0 || index + removeCount > array.Length) {
				throw new System.Exception(string.Format("Cannot splice {0} items at index {1} from an array of length {2}.",
					removeCount.ToString(), index.ToString(), array.Length.ToString()));
			}

			var addItemCount = addItems == null ? 0 : addItems.Length;
			// The caller supplies the array factory. The size is the old length minus removals
			// plus insertions: length 5, remove 2, add 3 gives 6.
			var newArray = createArray(array.Length - removeCount + addItemCount);
			int n = 0, o = 0, a = 0;

			// before removal
			while (o < index) {
				newArray[n++] = array[o++];
			}

			// insert items
			while (a < addItemCount) {
				newArray[n++] = addItems[a++];
			}

			// skip removed, move past
			o += removeCount;

			// after removal
			while (o < array.Length) {
				newArray[n++] = array[o++];
			}

			return newArray;
		}

		/// <summary>
		/// Converts a list of longs to an array of longs.
		/// </summary>
		/// <param name="longList">The long list.</param>
		/// <returns></returns>
		public static long[] ToLongArray(List<long> longList) {
			var longArray = new long[longList.Count];
			for (int i = 0; i < longArray.Length; i++) {
				longArray[i] = longList[i];
			}
			return longArray;
		}

		/// <summary>
		/// Converts a list of ints to an array of ints.
		/// </summary>
		/// <param name="intList">The int list.</param>
		/// <returns></returns>
		public static int[] ToIntArray(List<int> intList) {
			var intArray = new int[intList.Count];
			for (int i = 0; i < intArray.Length; i++) {
				intArray[i] = intList[i];
			}
			return intArray;
		}

		/// <summary>
		/// Converts a list of strings to an array of strings.
		/// </summary>
		/// <param name="stringList">The string list.</param>
		/// <returns></returns>
		public static string[] ToStringArray(List<string> stringList) {
			var stringArray = new string[stringList.Count];
			for (int i = 0; i < stringArray.Length; i++) {
				stringArray[i] = stringList[i];
			}
			return stringArray;
		}

		/// <summary>
		/// Clones an array of ints.
		/// </summary>
		/// <param name="intArray">The int array.</param>
		/// <returns></returns>
		public static int[] CloneIntArray(int[] intArray) {
			if (intArray == null) {
				return null;
			}
			var newIntArray = new int[intArray.Length];
			for (int i = 0; i < intArray.Length; i++) {
				newIntArray[i] = intArray[i];
			}
			return newIntArray;
		}

		/// <summary>
		/// Clones an array of longs.
		/// </summary>
		/// <param name="longArray">The long array.</param>
		/// <returns></returns>
		public static long[] CloneLongArray(long[] longArray) {
			if (longArray == null) {
				return null;
			}
			var newLongArray = new long[longArray.Length];
			for (int i = 0; i < longArray.Length; i++) {
				newLongArray[i] = longArray[i];
			}
			return newLongArray;
		}

		/// <summary>
		/// Clones an array of strings.
		/// </summary>
		/// <param name="stringArray">The string array.</param>
		/// <returns></returns>
		public static string[] CloneStringArray(string[] stringArray) {
			if (stringArray == null) {
				return null;
			}
			var newStringArray = new string[stringArray.Length];
			for (int i = 0; i < stringArray.Length; i++) {
				newStringArray[i] = stringArray[i];
			}
			return newStringArray;
		}

		/// <summary>
		/// Determines whether two nullable longs are equal.
		/// </summary>
		/// <param name="long1">The first long.</param>
		/// <param name="long2">The second long.</param>
		/// <returns></returns>
		public static bool NullableLongEquals(long? long1, long? long2) {
			// Two nulls count as equal. A null and a value never do.
			return (long1.HasValue == long2.HasValue) && (!long1.HasValue || long1.Value == long2.Value);
		}
	}
}
