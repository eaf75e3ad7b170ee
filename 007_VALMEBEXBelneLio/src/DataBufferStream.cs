/*
 * A sequential reader and writer over a DataBuffer. It keeps a byte cursor, Position, and a bit
 * cursor, BitPosition, inside the current byte. Each write grows the buffer with Resize when fewer
 * bytes remain after Position than it needs, then writes at Position and advances it. Whole-byte
 * reads ignore BitPosition and advance Position by their width. Read1 to Read7 and Read15 read at
 * both cursors and carry any bit overflow into Position. Reads do not consult Available, so bounds
 * are left to the DataBuffer read methods.
 */
namespace VALMEBEX.BelneLio {
	public class DataBufferStream {
		public int Position {
			get { return this._Position; }
			set { this._Position = value; }
		}

		public byte BitPosition {
			get { return this._BitPosition; }
			set { this._BitPosition = value; }
		}

		/// <summary>
		/// Length is the full buffer length, not what is left. Available is what lies past
		/// Position.
		/// </summary>
		public int Length {
			get { return this._Buffer.Length; }
		}

		public int Available {
			get { return this.Length - this._Position; }
		}

		public DataBuffer Buffer {
			get { return this._Buffer; }
		}

		/// <summary>
		/// The size-only constructor passes false for littleEndian. Byte order for multi-byte
		/// values comes from the DataBuffer.
		/// </summary>
		public DataBufferStream(int dataBufferSize)
			: this(dataBufferSize, false) {
		}

		public DataBufferStream(int dataBufferSize, bool littleEndian)
			: this(DataBuffer.Allocate(dataBufferSize, littleEndian)) {
		}

		public DataBufferStream(DataBuffer buffer) {
			this._Buffer = buffer;
		}

		public DataBufferStream WriteBytes(byte[] data) {
			return this.WriteBytes(data, 0, data.Length);
		}

		public DataBufferStream WriteBytes(byte[] data, int index, int length) {
			if (this.Available < length) {
				// Buffer.Length minus Available equals Position, so the new length is exactly
				// Position + length. Example: Length 10, Position 8, writing 4 bytes leaves
				// Available 2, so the buffer is resized to 12.
				this.Buffer.Resize((this.Buffer.Length - this.Available) + length);
			}
			this._Buffer.WriteBytes(data, index, length, this._Position);
			this._Position += length;
			return this;
		}

		public DataBufferStream Write(DataBuffer buffer) {
			if (this.Available < buffer.Length) {
				this.Buffer.Resize((this.Buffer.Length - this.Available) + buffer.Length);
			}
			this._Buffer.Write(buffer, this._Position);
			this._Position += buffer.Length;
			return this;
		}

		public DataBufferStream Write8(int value) {
			if (this.Available < 1) {
				this.Buffer.Resize((this.Buffer.Length - this.Available) + 1);
			}
			this._Buffer.Write8(value, this._Position);
			this._Position += 1;
			return this;
		}

		public DataBufferStream Write16(int value) {
			if (this.Available < 2) {
				this.Buffer.Resize((this.Buffer.Length - this.Available) + 2);
			}
			this._Buffer.Write16(value, this._Position);
			this._Position += 2;
			return this;
		}

		public DataBufferStream Write32(long value) {
			if (this.Available < 4) {
				this.Buffer.Resize((this.Buffer.Length - this.Available) + 4);
			}
			this._Buffer.Write32(value, this._Position);
			this._Position += 4;
			return this;
		}

		public DataBufferStream Write64(long value) {
			if (this.Available < 8) {
				this.Buffer.Resize((this.Buffer.Length - this.Available) + 8);
			}
			this._Buffer.Write64(value, this._Position);
			this._Position += 8;
			return this;
		}

		/// <summary>
		/// Reads the byte at Position without moving either cursor.
		/// </summary>
		public int Peek() {
			return this._Buffer.Read8(this.Position);
		}

		public DataBuffer Read(int length) {
			// The slice starts at the byte cursor, and BitPosition is neither used nor changed.
			var buffer = this._Buffer.Subset(this._Position, length);
			this._Position += length;
			return buffer;
		}

		public byte[] ReadBytes(int length) {
			var subset = this._Buffer.Subset(this._Position, length);
			var buffer = subset.ToArray();
			this._Position += length;
			return buffer;
		}

		public int ReadByte() {
			return this.Read8();
		}

		/// <summary>
		/// Skips whatever bits are left in the current byte. If BitPosition is already 0, a whole
		/// byte is still skipped.
		/// </summary>
		public void NextByte() {
			this._BitPosition = 0;
			this._Position++;
		}

		public bool Read1() {
			var result = this._Buffer.Read1(_Position, _BitPosition);
			this._BitPosition++;
			if (this._BitPosition == 8) {
				this._Position++;
				this._BitPosition = 0;
			}
			return result;
		}

		public int Read2() {
			var result = this._Buffer.Read2(this._Position, this._BitPosition);
			// Example: BitPosition 7, reading 2 bits gives 9, which moves Position on by one and
			// leaves BitPosition at 1.
			this._BitPosition += 2;
			if (this._BitPosition >= 8) {
				this._Position++;
				this._BitPosition -= 8;
			}
			return result;
		}

		public int Read3() {
			var result = this._Buffer.Read3(this._Position, this._BitPosition);
			this._BitPosition += 3;
			if (this._BitPosition >= 8) {
				this._Position++;
				this._BitPosition -= 8;
			}
			return result;
		}

		public int Read4() {
			var result = this._Buffer.Read4(this._Position, this._BitPosition);
			this._BitPosition += 4;
			if (this._BitPosition >= 8) {
				this._Position++;
				this._BitPosition -= 8;
			}
			return result;
		}

		public int Read7() {
			var result = this._Buffer.Read7(this._Position, this._BitPosition);
			this._BitPosition += 7;
			if (this._BitPosition >= 8) {
				this._Position++;
				this._BitPosition -= 8;
			}
			return result;
		}

		public int Read8() {
			// Byte-wide reads take the whole byte at Position and leave BitPosition as it is, so
			// mixing them with unaligned bit reads keeps the stale bit offset.
			var result = this._Buffer.Read8(this._Position);
			this._Position++;
			return result;
		}

		public int Read15() {
			var result = this._Buffer.Read15(this._Position, this._BitPosition);
			// 15 bits is one whole byte plus 7 bits. Example: BitPosition 3 moves Position by one,
			// the sum becomes 10, so Position moves again and BitPosition ends at 2.
			this._Position++;
			this._BitPosition += 7;
			if (this._BitPosition >= 8) {
				this._Position++;
				this._BitPosition -= 8;
			}
			return result;
		}

		public int Read16() {
			// Multi-byte reads from 16 to 64 bits advance Position by 2 to 8 bytes.
			var result = this._Buffer.Read16(this._Position);
			this._Position += 2;
			return result;
		}

		public int Read24() {
			var result = this._Buffer.Read24(this._Position);
			this._Position += 3;
			return result;
		}

		public long Read32() {
			var result = this._Buffer.Read32(this._Position);
			this._Position += 4;
			return result;
		}

		public long Read40() {
			var result = this._Buffer.Read40(this._Position);
			this._Position += 5;
			return result;
		}

		public long Read48() {
			var result = this._Buffer.Read48(this._Position);
			this._Position += 6;
			return result;
		}

		public long Read56() {
			var result = this._Buffer.Read56(this._Position);
			this._Position += 7;
			return result;
		}

		public long Read64() {
			var result = this._Buffer.Read64(this._Position);
			this._Position += 8;
			return result;
		}

		private DataBuffer _Buffer;
		private int _Position;
		private byte _BitPosition;
	}
}
