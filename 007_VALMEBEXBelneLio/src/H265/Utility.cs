namespace VALMEBEX.BelneLio.H265
{
	/// <summary>
	/// H.265 helpers (NAL unit header and RTP payload rules of RFC 7798).
	/// </summary>
	public static class Utility
	{
		/// <summary>
		/// Type of an aggregation packet (AP).
		/// </summary>
		internal const int AggregationPacketType = 48;

		/// <summary>
		/// Type of a fragmentation unit (FU).
		/// </summary>
		internal const int FragmentationUnitType = 49;

		private const int _IrapFirstType = 16; // BLA_W_LP
		private const int _IrapLastType = 21;  // CRA_NUT

		/// <summary>
		/// Gets the NAL unit type from the first byte of a 2-byte H.265 NAL unit header.
		/// </summary>
		/// <param name="headerByte0">The first byte of the NAL unit header.</param>
		internal static int GetNaluType(int headerByte0)
		{
			// The type is bits 1–6 of the first byte, below the F bit. Example: 0x40 gives 32.
			return (headerByte0 >> 1) & 0x3F;
		}

		/// <summary>
		/// Determines whether a NAL unit type is an IRAP picture (BLA, IDR or CRA: types 16 to 21), i.e. a key frame.
		/// </summary>
		/// <param name="naluType">The NAL unit type.</param>
		internal static bool IsKeyFrameType(int naluType)
		{
			// Unlike the H.264 check, parameter sets do not count here; only IRAP units do.
			return naluType >= _IrapFirstType && naluType <= _IrapLastType;
		}

		/// <summary>
		/// Determines whether a NAL unit type is a VCL (slice) NAL unit (types 0 to 31).
		/// </summary>
		/// <param name="naluType">The NAL unit type.</param>
		internal static bool IsVclType(int naluType)
		{
			// Types 32–63 are non-VCL, which includes parameter sets and the AP and FU packet
			// types.
			return naluType >= 0 && naluType < 32;
		}

		/// <summary>
		/// Determines whether H.265 data holds a key frame (an IRAP picture). Accepts an Annex B byte stream
		/// (start-code delimited NAL units) or a single NAL unit / RTP payload (AP, FU).
		/// </summary>
		/// <param name="dataBuffer">The data.</param>
		public static bool IsKeyFrame(DataBuffer dataBuffer)
		{
			if (dataBuffer == null || dataBuffer.Length == 0)
			{
				return false;
			}

			if (HasStartCode(dataBuffer, 0))
			{
				var index = 0;
				var length = dataBuffer.Length;
				while (index < length)
				{
					// index + 3 < length leaves room for a header byte after a three-byte code.
					if (HasStartCode(dataBuffer, index) && index + 3 < length)
					{
						// The header follows 00 00 01 at +3, or 00 00 00 01 at +4.
						var headerIndex = index + (dataBuffer.Read8(index + 2) == 1 ? 3 : 4);
						if (headerIndex < length && IsKeyFrameType(GetNaluType(dataBuffer.Read8(headerIndex))))
						{
							return true;
						}
						// Resume at the header byte. The scan then steps byte by byte to the next
						// start code.
						index = headerIndex;
					}
					else
					{
						index++;
					}
				}
				return false;
			}

			// H.265 NAL headers are two bytes, so shorter data cannot hold one.
			if (dataBuffer.Length < 2)
			{
				return false;
			}
			var type = GetNaluType(dataBuffer.Read8(0));
			if (IsKeyFrameType(type))
			{
				return true;
			}
			if (type == FragmentationUnitType && dataBuffer.Length > 2)
			{
				// The FU header is the third byte, with the carried type in its low six bits.
				// Every fragment of an IRAP unit counts, not only the first.
				return IsKeyFrameType(dataBuffer.Read8(2) & 0x3F);
			}
			if (type == AggregationPacketType)
			{
				// Each aggregated unit is a two-byte size, then a unit whose two-byte header gives
				// its type. A zero or overrunning size ends the scan.
				var index = 2;
				while (index + 2 < dataBuffer.Length)
				{
					var naluSize = dataBuffer.Read16(index);
					if (naluSize == 0 || index + 2 + naluSize > dataBuffer.Length)
					{
						break;
					}
					if (IsKeyFrameType(GetNaluType(dataBuffer.Read8(index + 2))))
					{
						return true;
					}
					index += 2 + naluSize;
				}
			}
			return false;
		}

		/// <summary>
		/// Determines whether an Annex B start code (00 00 01 or 00 00 00 01) begins at an index.
		/// </summary>
		/// <param name="dataBuffer">The data.</param>
		/// <param name="index">The index.</param>
		internal static bool HasStartCode(DataBuffer dataBuffer, int index)
		{
			var length = dataBuffer.Length;
			// Bounds are checked before each read, so an index near the end returns false rather
			// than reading past the buffer.
			if (index + 3 <= length && dataBuffer.Read8(index) == 0 && dataBuffer.Read8(index + 1) == 0)
			{
				if (dataBuffer.Read8(index + 2) == 1)
				{
					return true;
				}
				if (index + 4 <= length && dataBuffer.Read8(index + 2) == 0 && dataBuffer.Read8(index + 3) == 1)
				{
					return true;
				}
			}
			return false;
		}
	}
}
