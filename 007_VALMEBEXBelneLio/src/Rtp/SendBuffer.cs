/*
 * Caches sent RTP packets in a ring whose slot is the sequence number modulo a power-of-two size,
 * so they can be read back by sequence number. Write keeps the new packet and frees the one it
 * displaces, while Read keeps its own reference and returns null when the slot now holds a
 * different sequence number.
 */
namespace VALMEBEX.BelneLio.Rtp
{
	internal class SendBuffer
	{
		public int Size { get; private set; }

		private readonly DataBuffer[] _Cache;
		private readonly object _CacheLock;

		public SendBuffer(int size)
		{
			if (!IsPowerOfTwo(size))
			{
				// Rounds up to the next power of two above size: 100 gives 128, and 0 or a
				// negative size gives 1.
				var s = 0;
				var x = 0;
				do 
				{
					x = (int)MathAssistant.Pow(2, s++);
				}
				while (x <= size);
				size = x;
			}
			Size = size;

			// setup cache
			_Cache = new DataBuffer[size];
			_CacheLock = new object();
		}

		private static bool IsPowerOfTwo(int x)
		{
			return (x > 0) && ((x & (x - 1)) == 0);
		}

		public void Write(DataBuffer rtpBuffer)
		{
			// select todelete
			var index = rtpBuffer.Read16(2) % _Cache.Length;

			// replace it
			DataBuffer buffer;
			lock (_CacheLock)
			{
				buffer = _Cache[index];
				_Cache[index] = rtpBuffer.Keep();
			}
			if (buffer != null)
			{
				buffer.Free();
			}
		}

		public DataBuffer Read(int rtpSequenceNumber)
		{
			var index = rtpSequenceNumber % _Cache.Length;

			DataBuffer buffer;
			lock (_CacheLock)
			{
				buffer = _Cache[index];
				if (buffer != null)
				{
					buffer.Keep();
				}
			}
			if (buffer == null)
			{
				return null;
			}

			if (buffer.Read16(2) != rtpSequenceNumber)
			{
				// the buffer was replaced - free this one
				buffer.Free();
				return null;
			}

			return buffer;
		}
	}
}
