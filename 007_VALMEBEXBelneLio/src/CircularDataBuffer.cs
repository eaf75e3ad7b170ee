/*
 * A growable byte queue kept in a buffer taken from a pool. Index marks where unread data starts
 * and Length says how much there is. A writer calls BeginWrite to reserve space, fills Data at the
 * offset it returns, then calls EndWrite with the bytes actually written. Readers drop bytes from
 * the front with Discard. When a reservation does not fit, the data either moves into a larger
 * pooled buffer or slides back to offset 0. Only one write can be open at a time, and Discard is
 * refused while one is open.
 */
namespace VALMEBEX.BelneLio {
	public class CircularDataBuffer : DataBuffer {
		private static IDataBufferPool _DataBufferPool = DataBufferPool.GetTracer(typeof(CircularDataBuffer));

		private DataBuffer _innerPooledBuffer;
		private bool _writeFlag;
		private int _lastWriteSize;

		public override byte[] Data {
			get {
				return _innerPooledBuffer.Data;
			}
		}

		public int Capacity {
			get {
				return this.Data.Length;
			}
		}

		internal CircularDataBuffer(DataBuffer innerBuffer) : base(null, 0, 0, false) {
			this._innerPooledBuffer = innerBuffer;
		}

		public void AppendDataBuffer(DataBuffer buffer) {
			// Reserves exactly the source length and closes the write at full size, so Length
			// grows by buffer.Length.
			int offset = this.BeginWrite(buffer.Length);
			BitAssistant.Copy(buffer.Data, buffer.Index, this.Data, offset, buffer.Length);
			this.EndWrite(buffer.Length);
		}

		public int BeginWrite(int maxWriteSize) {
			if (this._writeFlag) {
				throw new System.Exception("Must call EndWrite before calling BeginWrite again.");
			}

			if (maxWriteSize < 1) {
				throw new System.Exception("Must be a positive number greater than 1.");
			}

			int newTotalLength = this.Length + maxWriteSize;

			if (newTotalLength > this.Data.Length) {
				// Grow the buffer by releasing the current buffer, grabbing another from the pool, and copying over the data.
				// Then, free the previous buffer since we are replacing with the larger buffer.
				var oldPooledBuffer = _innerPooledBuffer;
				DataBuffer newBuffer = _DataBufferPool.Take(newTotalLength);
				// Only the unread bytes are copied, and they are packed to offset 0. That is why
				// Index is reset right after.
				BitAssistant.Copy(_innerPooledBuffer.Data, Index, newBuffer.Data, 0, Length);
				_innerPooledBuffer = newBuffer;
				oldPooledBuffer.Free();
				Index = 0;
			}

			this._writeFlag = true;
			this._lastWriteSize = maxWriteSize;

			// Example: Data.Length 100, Index 70, Length 20, maxWriteSize 20. newTotalLength is
			// 40, which fits the capacity, but 40 + 70 exceeds 100. So the 20 unread bytes are
			// copied to offset 0 and the write lands at offset 20.
			if (newTotalLength + this.Index > this.Data.Length) {
				// Maximum write size would go out of bounds.  Move buffer to top of the buffer
				BitAssistant.Copy(this._innerPooledBuffer.Data, this.Index, this._innerPooledBuffer.Data, 0, this.Length);
				this.Index = 0;
			}

			// The returned offset is the end of the unread data. Length counts the whole
			// reservation until EndWrite trims it.
			int offset = this.Length + this.Index;
			this.Length = newTotalLength;
			return offset;
		}

		public void EndWrite(int actuallyWrittenSize) {
			if (!this._writeFlag) {
				throw new System.Exception("Must call BeginWrite before calling EndWrite.");
			}
			if (actuallyWrittenSize < 0) {
				throw new System.Exception("Value must be greater or equal to 0.");
			}
			this._writeFlag = false;
			// Trims the unused part of the reservation. Example: reserving 50 and writing 30 makes
			// diff 20, so Length drops by 20.
			int diff = this._lastWriteSize - actuallyWrittenSize;
			this.Length -= diff;
		}

		public void Discard(int amount) {
			if (this._writeFlag) {
				throw new System.Exception("Cannot discard in the middle of a write.");
			}
			if (amount < 0) {
				throw new System.Exception("Amount must be greater or equal to 0.");
			}
			var index = this.Index + amount;
			if (amount > Length) {
				throw new System.Exception(string.Format("Amount ({0}) is greater than the amount of remaining data ({1}).", amount.ToString(), this.Length.ToString()));
			}
			// Consuming moves the start forward and shrinks Length, so the freed front space is
			// only reclaimed by a later move to offset 0.
			this.Index = index;
			this.Length -= amount;
		}

		/// <summary>
		/// The pooled buffer goes back to the pool and the field is nulled, so Data and Capacity
		/// cannot be used afterwards.
		/// </summary>
		public override DataBuffer Free() {
			_innerPooledBuffer.Free();
			_innerPooledBuffer = null;
			return this;
		}

		public static new CircularDataBuffer Create(int initialSize) {
			return new CircularDataBuffer(_DataBufferPool.Take(initialSize));
		}
	}
}
