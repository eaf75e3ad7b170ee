/*
 * Pool-owned buffer that counts its holders. The constructor takes the first hold through Keep,
 * and each Keep adds one more. Free does not release anything itself: it hands the buffer back to
 * its pool under its tag. Invalidate detaches the byte array, and any Keep after that throws.
 */
using System;

namespace VALMEBEX.BelneLio
{
	internal class DataBufferPooled : DataBuffer
	{
		AtomicInteger _counter;
		DataBufferPool _pool;
		string _tag;

		public int RetainCount
		{
			get { return _counter.Value; }
		}

		public override bool IsPooled
		{
			get { return true; }
		}

		public DataBufferPooled(DataBufferPool pool, byte[] data, int length, bool littleEndian, string tag)
			: base(data, 0, length, littleEndian)
		{
			_pool = pool;
			_counter = new AtomicInteger();
			_tag = tag;

			Keep();
		}

		public byte[] Invalidate()
		{
			byte[] data = InnerData;
			InnerData = null;
			return data;
		}

		public override DataBuffer Keep()
		{
			if (InnerData == null) throw new Exception("DataBuffer already invalidated.");
			_counter.Increment();
			return this;
		}

		public override DataBuffer Free()
		{
			_pool.ReturnBuffer(this, _tag);
			return this;
		}

		public int DecrementRetain()
		{
			// Returns the count left after one release, e.g. 2 becomes 1, so the caller can see
			// when the last hold is gone.
			return _counter.Decrement();
		}
	}
}
