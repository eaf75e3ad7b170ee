using System;
using System.Collections.Generic;

namespace VALMEBEX.BelneLio
{
	/// <summary>
	/// A growable collection of bytes.
	/// </summary>
	public class ByteCollection
	{
		private List<byte> _List;

		/// <summary>
		/// Gets the number of bytes in the collection.
		/// </summary>
		public int Count
		{
			get { return _List.Count; }
		}

		public ByteCollection()
		{
			_List = new List<byte>();
		}

		public ByteCollection(byte[] buffer)
		{
			// The input bytes are copied; a null buffer throws.
			_List = new List<byte>(buffer);
		}

		public void Add(byte value)
		{
			_List.Add(value);
		}

		public void AddRange(byte[] buffer)
		{
			_List.AddRange(buffer);
		}

		public void InsertRange(int index, byte[] buffer)
		{
			// An index equal to Count appends to the end.
			_List.InsertRange(index, buffer);
		}

		/// <summary>
		/// Copies count bytes starting at index into a new array.
		/// </summary>
		public byte[] GetRange(int index, int count)
		{
			var result = new byte[count];
			// This throws if index plus count goes past Count.
			_List.CopyTo(index, result, 0, count);
			return result;
		}

		public byte[] ToArray()
		{
			return _List.ToArray();
		}
	}
}
