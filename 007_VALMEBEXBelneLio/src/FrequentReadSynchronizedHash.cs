using System;
using System.Collections.Generic;

namespace VALMEBEX.BelneLio
{
	/// <summary>
	/// A dictionary that is read often and changed rarely: changes are made under the given lock on a copy,
	/// and readers use the latest published copy without locking.
	/// </summary>
	public abstract class FrequentReadSynchronizedHash<K, V>
	{
		/// <summary>
		/// Readers never take this lock. Only writers hold it, and each writer swaps in a whole new
		/// copy.
		/// </summary>
		private object _Lock;
		private Dictionary<K, V> _Dictionary;
		private V[] _Values;

		protected FrequentReadSynchronizedHash(object _lock)
		{
			_Lock = _lock ?? new object();
			_Dictionary = new Dictionary<K, V>();
			_Values = GetArray(0);
		}

		/// <summary>
		/// Creates an array of the value type.
		/// </summary>
		protected abstract V[] GetArray(int count);

		/// <summary>
		/// Gets a snapshot of the values.
		/// </summary>
		public V[] Values
		{
			get { return _Values; }
		}

		/// <summary>
		/// Gets the number of entries.
		/// </summary>
		public int Count
		{
			get { return _Dictionary.Count; }
		}

		public bool ContainsKey(K key)
		{
			return _Dictionary.ContainsKey(key);
		}

		public bool TryGetValue(K key, out V value)
		{
			return _Dictionary.TryGetValue(key, out value);
		}

		/// <summary>
		/// The copy is complete before either field is swapped. A reader holding an earlier
		/// dictionary or values array keeps an unchanged copy.
		/// </summary>
		private void Publish(Dictionary<K, V> dictionary)
		{
			var values = GetArray(dictionary.Count);
			dictionary.Values.CopyTo(values, 0);
			_Dictionary = dictionary;
			_Values = values;
		}

		/// <summary>
		/// Adds the entry, or replaces the value of an existing key.
		/// </summary>
		public void Insert(K key, V value)
		{
			lock (_Lock)
			{
				// Copy-on-write: a published dictionary is never changed afterwards. That is what
				// lets ContainsKey, TryGetValue and Count read without the lock.
				var dictionary = new Dictionary<K, V>(_Dictionary);
				dictionary[key] = value;
				Publish(dictionary);
			}
		}

		public bool Remove(K key)
		{
			lock (_Lock)
			{
				// An absent key returns before copying, so nothing new is published.
				if (!_Dictionary.ContainsKey(key))
				{
					return false;
				}
				var dictionary = new Dictionary<K, V>(_Dictionary);
				dictionary.Remove(key);
				Publish(dictionary);
				return true;
			}
		}

		public void Clear()
		{
			lock (_Lock)
			{
				Publish(new Dictionary<K, V>());
			}
		}
	}
}
