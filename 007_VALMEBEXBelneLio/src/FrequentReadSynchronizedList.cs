using System;
using System.Collections.Generic;

namespace VALMEBEX.BelneLio
{
	/// <summary>
	/// A list that is read often and changed rarely: changes are made under the given lock on a copy,
	/// and readers get the latest snapshot array without locking (safe to change the list while iterating one).
	/// </summary>
	public abstract class FrequentReadSynchronizedList<T>
	{
		private object _Lock;
		private List<T> _List;
		private T[] _Values;

		protected FrequentReadSynchronizedList(object _lock)
		{
			_Lock = _lock ?? new object();
			_List = new List<T>();
			_Values = GetArray(0);
		}

		/// <summary>
		/// Creates an array of the item type (the generic parameter may not be instantiable by every platform).
		/// </summary>
		protected abstract T[] GetArray(int count);

		/// <summary>
		/// Gets a snapshot of the items.
		/// </summary>
		public T[] Values
		{
			get { return _Values; }
		}

		/// <summary>
		/// Gets the number of items.
		/// </summary>
		public int Count
		{
			// Count comes from the snapshot array, so it matches the array Values returns, not a
			// list being built under the lock.
			get { return _Values.Length; }
		}

		private void Publish(List<T> list)
		{
			var values = GetArray(list.Count);
			list.CopyTo(values);
			_List = list;
			_Values = values;
		}

		public void Add(T item)
		{
			lock (_Lock)
			{
				// Only the copy is changed, so readers iterating an earlier Values array are
				// unaffected.
				var list = new List<T>(_List);
				list.Add(item);
				Publish(list);
			}
		}

		public void Insert(int index, T item)
		{
			lock (_Lock)
			{
				var list = new List<T>(_List);
				// List.Insert throws when index is outside 0..Count. The exception leaves the
				// published list untouched, because only the copy was changed.
				list.Insert(index, item);
				Publish(list);
			}
		}

		public bool Remove(T item)
		{
			lock (_Lock)
			{
				var list = new List<T>(_List);
				// When the item is absent nothing is published, and Values keeps the same array
				// instance.
				if (!list.Remove(item))
				{
					return false;
				}
				Publish(list);
				return true;
			}
		}

		public void Clear()
		{
			lock (_Lock)
			{
				Publish(new List<T>());
			}
		}
	}
}
