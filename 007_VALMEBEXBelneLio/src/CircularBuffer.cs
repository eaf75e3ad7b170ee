using System;

namespace VALMEBEX.BelneLio {
	/// <summary>
	/// A buffer implemented a circular array.
	/// </summary>
	public class CircularBuffer {

		/// <summary>
		/// Bytes are stored here and copied out on Read; offsets index into this array and wrap at
		/// Length.
		/// </summary>
		DataBuffer _Buffer;
		/// <summary>
		/// Starts false and is only ever set to true, by Write; until then Read moves no offsets.
		/// </summary>
		bool _allowRead;

		/// <summary>
		/// Gets the length of the array.
		/// </summary>
		public int Length {
			get {
				return _Buffer.Length;
			}
		}

		/// <summary>
		/// Gets the offset of the next read from the start of the array.
		/// </summary>
		public int ReadOffset { get; private set; }

		/// <summary>
		/// Gets the offset of the next write from the start of the array.
		/// </summary>
		public int WriteOffset { get; private set; }

		/// <summary>
		/// Gets the number of bytes available for reading.
		/// </summary>
		public int Available {
			get {
				// Adding Length before the modulo keeps the result non-negative after the read
				// offset has wrapped. With Length 8, WriteOffset 2 and ReadOffset 6: (2 - 6 + 8) %
				// 8 = 4. Equal offsets give 0.
				return (WriteOffset - ReadOffset + Length) % Length;
			}
		}

		public int Latency { get; private set; }

		public bool LittleEndian { get; private set; }

		/// <summary>
		/// Initializes a new instance of the <see cref="VALMEBEX.BelneLio.CircularBuffer"/> class.
		/// </summary>
		/// <param name="length">The maximum length of the buffer.</param>
		/// <param name="latency">The delay before reading can begin.</param>
		public CircularBuffer(int length, int latency) : this(length, latency, false) { }

		/// <summary>
		/// Initializes a new instance of the <see cref="VALMEBEX.BelneLio.CircularBuffer"/> class.
		/// </summary>
		/// <param name="length">The maximum length of the buffer.</param>
		/// <param name="latency">The delay before reading can begin.</param>
		public CircularBuffer(int length, int latency, bool littleEndian) {
			if (length <= 0) {
				throw new Exception("Cannot create a circular buffer with no length.");
			}
			_Buffer = DataBuffer.Allocate(length, littleEndian);
			ReadOffset = 0;
			WriteOffset = Latency;
			Latency = latency;
			LittleEndian = littleEndian;
		}

		/// <summary>
		/// Reads the specified number of bytes, moving the read offset by that same amount.
		/// </summary>
		/// <param name="length">The amount of bytes to read.</param>
		public DataBuffer Read(int length) {

			// A request longer than the whole array cannot be met, so null is returned instead of
			// a buffer.
			if (length > Length) {
				return null;
			}

			var buffer = DataBuffer.Allocate(length, LittleEndian);

			// While reading is not yet allowed, the new buffer is returned as allocated and
			// ReadOffset stays put.
			if (_allowRead) {

				if (ReadOffset + length <= Length) {
					buffer.Write(_Buffer.Subset(ReadOffset, length), 0);
					_Buffer.Set(0, ReadOffset, length);
				} else {
					// The read wraps, so it is copied in two parts. With Length 8, ReadOffset 6
					// and length 5: 2 bytes from 6..7, then 3 bytes from 0..2, and ReadOffset
					// becomes 11 % 8 = 3.
					var firstLength = _Buffer.Length - ReadOffset;
					var secondLength = length - firstLength;
					buffer.Write(_Buffer.Subset(ReadOffset, firstLength), 0);
					buffer.Write(_Buffer.Subset(0, secondLength), firstLength);
					_Buffer.Set(0, ReadOffset, firstLength);
					_Buffer.Set(0, 0, secondLength);
				}

				ReadOffset = (ReadOffset + length) % Length;
			}

			return buffer;
		}

		/// <summary>
		/// Writes the specified bytes, moving the write offset by that same amount.
		/// </summary>
		/// <param name="buffer">Buffer.</param>
		public void Write(DataBuffer buffer) {

			var bufferOffset = 0;

			// The input is copied in chunks that never run past the end of the array. With Length
			// 8, WriteOffset 6 and 5 input bytes: 2 bytes go to 6..7, then 3 bytes to 0..2.
			while (bufferOffset < buffer.Length) {

				var length = 0;

				if (buffer.Length - bufferOffset < Length - WriteOffset) {
					length = buffer.Length - bufferOffset;
				} else {
					length = Length - WriteOffset;
				}

				_Buffer.Write(buffer.Subset(bufferOffset, length), WriteOffset);
				WriteOffset = (WriteOffset + length) % Length;
				bufferOffset += length;
			}

			// Reading is allowed once the write offset has moved Latency bytes past the read
			// offset.
			if (!_allowRead && WriteOffset >= ReadOffset + Latency) {
				_allowRead = true;
			}
		}
	}
}
