using System;
using System.Collections.Generic;

namespace VALMEBEX.BelneLio
{
	/// <summary>
	/// A pool of reusable byte arrays handed out as reference-counted <see cref="DataBuffer"/>s.
	/// Arrays are kept in buckets of power-of-two sizes shared by every tracer; a tracer tags the buffers it hands out
	/// with the name of the type that asked for them.
	/// </summary>
	public class DataBufferPool : IDataBufferPool
	{
		private static ILog _Log = Log.GetLogger(typeof(DataBufferPool));

		/// <summary>
		/// Buckets hold arrays of 1 &lt;&lt; shift bytes. Shifts below 6 are never used, so any
		/// request up to 64 bytes gets a 64-byte array.
		/// </summary>
		private const int MinimumBucketShift = 6;   // 64 bytes
		private const int MaximumBucketShift = 24;  // 16 MB
		private const int MaximumArraysPerBucket = 32;

		private static readonly object _Lock = new object();
		/// <summary>
		/// This is static, so every tracer shares the same arrays and only the tag differs per
		/// instance.
		/// </summary>
		private static readonly Stack<byte[]>[] _Buckets = CreateBuckets();
		private static long _PooledBytes;

		private string _Tag;

		private static Stack<byte[]>[] CreateBuckets()
		{
			var buckets = new Stack<byte[]>[MaximumBucketShift + 1];
			for (var i = 0; i < buckets.Length; i++)
			{
				buckets[i] = new Stack<byte[]>();
			}
			return buckets;
		}

		private DataBufferPool(string tag)
		{
			_Tag = tag;
		}

		/// <summary>
		/// Gets whether buffers can be pooled on this platform (always: the pool is managed arrays).
		/// </summary>
		public static bool IsSupported
		{
			get { return true; }
		}

		/// <summary>
		/// Gets a pool that tags its buffers with the given type's name.
		/// </summary>
		public static IDataBufferPool GetTracer(Type type)
		{
			return new DataBufferPool(type == null ? null : type.Name);
		}

		/// <summary>
		/// Gets the number of bytes held by the pool, ready to be taken.
		/// </summary>
		public long PooledBytesAvailable
		{
			get
			{
				lock (_Lock)
				{
					return _PooledBytes;
				}
			}
		}

		private static int GetBucketShift(int size)
		{
			// Rounds up to the next power of two: size 100 gives shift 7 (128 bytes), and size 0
			// gives 6.
			var shift = MinimumBucketShift;
			while ((1 << shift) < size)
			{
				shift++;
			}
			return shift;
		}

		public DataBuffer Take(int size)
		{
			return Take(size, false);
		}

		public DataBuffer Take(int size, bool littleEndian)
		{
			return Take(size, littleEndian, true);
		}

		/// <summary>
		/// Takes a buffer of the given length; clearBytes zeroes the bytes of a reused array.
		/// </summary>
		public DataBuffer Take(int size, bool littleEndian, bool clearBytes)
		{
			if (size < 0)
			{
				throw new ArgumentOutOfRangeException("size");
			}
			var shift = GetBucketShift(size);
			if (shift > MaximumBucketShift)
			{
				// too large to pool; never returned to a bucket
				return new DataBufferPooled(this, new byte[size], size, littleEndian, _Tag);
			}

			byte[] data = null;
			// Pop and the byte count change under one lock, so PooledBytesAvailable matches the
			// buckets. Allocation happens outside the lock.
			lock (_Lock)
			{
				var bucket = _Buckets[shift];
				if (bucket.Count > 0)
				{
					data = bucket.Pop();
					_PooledBytes -= data.Length;
				}
			}
			if (data == null)
			{
				data = new byte[1 << shift];
			}
			else if (clearBytes)
			{
				Array.Clear(data, 0, data.Length);
			}
			// The array may be longer than size, but the buffer is given the requested length.
			return new DataBufferPooled(this, data, size, littleEndian, _Tag);
		}

		/// <summary>
		/// Releases one hold on a buffer; the last release gives its array back to the pool.
		/// </summary>
		internal void ReturnBuffer(DataBufferPooled buffer, string tag)
		{
			var retain = buffer.DecrementRetain();
			if (retain > 0)
			{
				return;
			}
			// An over-release is logged and dropped, so the same array is never pushed twice.
			if (retain < 0)
			{
				_Log.Warn(string.Format("Data buffer from {0} freed more times than kept.", tag));
				return;
			}

			var data = buffer.Invalidate();
			if (data == null)
			{
				return;
			}
			var shift = GetBucketShift(data.Length);
			// Only exact power-of-two arrays within range go back, which keeps the oversize arrays
			// from Take out of the buckets.
			if (shift > MaximumBucketShift || (1 << shift) != data.Length)
			{
				return;
			}
			lock (_Lock)
			{
				var bucket = _Buckets[shift];
				// Past 32 arrays in a bucket, the array is left to the garbage collector, so the
				// largest bucket holds at most 512 MB.
				if (bucket.Count < MaximumArraysPerBucket)
				{
					bucket.Push(data);
					_PooledBytes += data.Length;
				}
			}
		}

		/// <summary>
		/// Drops every array the pool holds.
		/// </summary>
		public void ReleasePools()
		{
			lock (_Lock)
			{
				// This clears the shared buckets, so it affects every tracer.
				foreach (var bucket in _Buckets)
				{
					bucket.Clear();
				}
				_PooledBytes = 0;
			}
		}
	}
}
