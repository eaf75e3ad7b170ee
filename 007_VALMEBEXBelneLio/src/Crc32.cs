/*
 * Table-driven CRC-32 with a configurable polynomial. The constructor bit-reverses the polynomial,
 * sets the initial and final XOR values to all ones and builds a 256-entry table once. Compute
 * then folds in one byte per step with a table lookup. ReverseBits chooses between shifting the
 * register left and indexing by its top byte, or shifting right and indexing by its low byte. The
 * table is built to match that choice.
 */
namespace VALMEBEX.BelneLio {
	public class Crc32 {
		public static long Crc32Polynomial {
			get { return 79764919; }
		}

		public static long Crc32cPolynomial {
			get { return 517762881; }
		}

		public static long Crc32dPolynomial {
			get { return 2821953579; }
		}

		public long Polynomial { get; private set; }

		public bool ReverseBits { get; private set; }

		public long InitialValue { get; set; }

		public long FinalXorValue { get; set; }

		public Crc32() : this(Crc32.Crc32Polynomial) {
		}

		public Crc32(long polynomial)
			: this(polynomial, false) {
		}

		public Crc32(long polynomial, bool reverseBits) {
			this.Polynomial = ProcessPolynomial(polynomial);
			this.ReverseBits = reverseBits;

			// These are settable later and are read on every Compute. The table depends only on
			// Polynomial and ReverseBits, so it never needs rebuilding.
			this.InitialValue = 0xffffffff;
			this.FinalXorValue = 0xffffffff;

			this._Lookup = CreateLookup();
		}

		public string ComputeHex(byte[] bytes) {
			return this.ComputeHex(bytes, 0, bytes.Length);
		}

		public string ComputeHex(byte[] bytes, int offset) {
			return this.ComputeHex(bytes, offset, bytes.Length - offset);
		}

		public string ComputeHex(byte[] bytes, int offset, int length) {
			// The 32-bit result is turned into 4 bytes and then into a hex string.
			return BitAssistant.GetHexString(Binary.ToBytes32(this.Compute(bytes, offset, length), false));
		}

		public long Compute(byte[] bytes) {
			return this.Compute(bytes, 0, bytes.Length);
		}

		public long Compute(byte[] bytes, int offset) {
			return this.Compute(bytes, offset, bytes.Length - offset);
		}

		public long Compute(byte[] bytes, int offset, int length) {
			long value = this.InitialValue;
			for (var ii = 0; ii < length; ii++) {
				if (this.ReverseBits) {
					// The top byte of the register is XORed with the input byte. % 256 keeps the
					// index in 0 to 255.
					var index = (int)((BitAssistant.RightShiftLong(value, 24) ^ BitAssistant.CastInteger(bytes[offset + ii])) % 256);
					value = BitAssistant.LeftShiftLong(value, 8) ^ this._Lookup[index];
				} else {
					// The low byte of the register is XORed with the input byte, and the register
					// shifts right.
					var index = (int)(((value & 0xff) ^ BitAssistant.CastInteger(bytes[offset + ii])) % 256);
					value = BitAssistant.RightShiftLong(value, 8) ^ this._Lookup[index];
				}
			}

			// finalize

			value = value ^ this.FinalXorValue;

			// A negative long gains 2^32 in these two steps. The mask then keeps the result in 0
			// to 4294967295.
			if (value < 0) {
				value += 0xffffffff;
				value++;
			}

			return value & 0xffffffff;
		}

		private long[] _Lookup;

		private long[] CreateLookup() {
			var lookup = new long[256];
			for (var ii = 0; ii < lookup.Length; ii++) {
				// initial value

				long value = ii;

				// process bits

				for (var jj = 8; jj > 0; jj--) {
					if ((value & 1) == 1) {
						// Shifts right and XORs in the bit-reversed polynomial whenever the low
						// bit was set, for all eight bits of the index byte.
						value = (value >> 1) ^ this.Polynomial;
					} else {
						value >>= 1;
					}
				}

				// handle bit reflection

				if (this.ReverseBits) {
					// In reverse mode each entry is bit-reversed across 32 bits and stored at the
					// 8-bit-reversed index, to match the left-shifting loop in Compute.
					lookup[Crc32.ReverseBits8(ii)] = Crc32.ReverseBits32(value);
				} else {
					lookup[ii] = value;
				}
			}
			return lookup;
		}

		private static long ProcessPolynomial(long polynomial) {
			return Crc32.ReverseBits32(polynomial);
		}

		private static long ReverseBits32(long value) {
			// Bits are reversed by converting to 4 bytes, rendering a bit string, reversing its
			// characters and parsing it back.
			return Binary.FromBytes32(Binary.BitStringToBytes(Crc32.ReverseString(Binary.BytesToBitString(Binary.ToBytes32(value, false)))), 0, false);
		}

		private static int ReverseBits8(int value) {
			return Binary.FromBytes8(Binary.BitStringToBytes(Crc32.ReverseString(Binary.BytesToBitString(Binary.ToBytes8(value)))), 0);
		}

		private static string ReverseString(string value) {
			var builder = new System.Text.StringBuilder();
			for (var ii = value.Length - 1; ii >= 0; ii--) {
				builder.Append(value.Substring(ii, 1));
			}
			return builder.ToString();
		}
	}
}
