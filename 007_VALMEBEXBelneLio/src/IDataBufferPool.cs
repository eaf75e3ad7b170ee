/*
 * Pool that hands out DataBuffers by size, with optional byte order and byte clearing, reports its
 * pooled bytes and can release its pools.
 */
namespace VALMEBEX.BelneLio {

	public interface IDataBufferPool {

		DataBuffer Take(int size);

		DataBuffer Take(int size, bool littleEndian);

		DataBuffer Take(int size, bool littleEndian, bool clearBytes);

		long PooledBytesAvailable { get; }

		void ReleasePools();
	}
}
