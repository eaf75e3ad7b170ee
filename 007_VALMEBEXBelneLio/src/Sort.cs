using System;
using System.Collections.Generic;

namespace VALMEBEX.BelneLio
{
	/// <summary>
	/// Sorting helpers.
	/// </summary>
	public static class Sort
	{
		/// <summary>
		/// Sorts the list in place, ascending by the comparer.
		/// </summary>
		public static void QuickSort<T>(List<T> list, Function2<T, T, CompareResult> comparer)
		{
			if (list != null && list.Count > 1)
			{
				QuickSort(list, comparer, 0, list.Count - 1);
			}
		}

		private static void QuickSort<T>(List<T> list, Function2<T, T, CompareResult> comparer, int low, int high)
		{
			// Hoare-style partitioning, so equal elements may change their order (the sort is not
			// stable).
			while (low < high)
			{
				// The middle element is the pivot. low + (high - low) / 2 avoids the int overflow
				// that (low + high) / 2 could hit on large indices.
				var pivot = list[low + (high - low) / 2];
				var i = low;
				var j = high;
				while (i <= j)
				{
					while (comparer(list[i], pivot) == CompareResult.Negative)
					{
						i++;
					}
					while (comparer(list[j], pivot) == CompareResult.Positive)
					{
						j--;
					}
					if (i <= j)
					{
						var temp = list[i];
						list[i] = list[j];
						list[j] = temp;
						i++;
						j--;
					}
				}
				// recurse into the smaller part, loop over the larger
				if (j - low < high - i)
				{
					QuickSort(list, comparer, low, j);
					low = i;
				}
				else
				{
					QuickSort(list, comparer, i, high);
					high = j;
				}
			}
		}
	}
}
