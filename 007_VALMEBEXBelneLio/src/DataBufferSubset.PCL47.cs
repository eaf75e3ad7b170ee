/*
 * View over a window of another buffer that holds no bytes of its own. It reads Data and IsPooled
 * from its parent and forwards Keep and Free to it, so keeping a view keeps the whole underlying
 * buffer. Every Append and Prepend overload on a view throws.
 */
using System;

namespace VALMEBEX.BelneLio
{
	public class DataBufferSubset : DataBuffer
	{
		public DataBuffer Parent { get; private set; }

		public override byte[] Data
		{
			get { return Parent.Data; }
		}

		public override bool IsSubset
		{
			get { return true; }
		}

		public override bool IsPooled
		{
			get { return Parent.IsPooled; }
		}

		internal DataBufferSubset(DataBuffer buffer, int index, int length)
			: base(null, index, length, buffer.LittleEndian)
		{
			Parent = buffer;
		}

		public override DataBuffer Append(DataBuffer buffer)
		{
			throw new Exception("Cannot append to a DataBuffer subset.");
		}

		public override DataBuffer Keep()
		{
			Parent.Keep();
			return this;
		}

		public override DataBuffer Free()
		{
			Parent.Free();
			return this;
		}

		/// <summary>
		/// The offset is relative to this view, so it is shifted by Index and the new subset is
		/// taken from the parent. For example, Index 10, Length 20 and offset 5 give the parent
		/// subset at 15 with length 15.
		/// </summary>
		public override DataBuffer Subset(int offset)
		{
			return Parent.Subset(offset + Index, Length - offset);
		}

		public override DataBuffer Subset(int offset, int length)
		{
			return Parent.Subset(offset + Index, length);
		}

		public override DataBuffer Append(DataBuffer[] buffers)
		{
			throw new Exception("Cannot append to a DataBuffer subset.");
		}

		public override DataBuffer Prepend(DataBuffer buffer)
		{
			throw new Exception("Cannot prepend to a DataBuffer subset.");
		}

		public override void Prepend(DataBuffer[] buffers)
		{
			throw new Exception("Cannot prepend to a DataBuffer subset.");
		}
	}
}
