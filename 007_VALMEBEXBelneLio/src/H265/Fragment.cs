namespace VALMEBEX.BelneLio.H265
{
	/// <summary>
	/// An H.265 video fragment: one RTP payload (RFC 7798) turned into Annex B byte-stream data.
	/// </summary>
	public class Fragment : VideoFragment
	{
		private static IDataBufferPool _DataBufferPool = DataBufferPool.GetTracer(typeof(Fragment));

		private static DataBuffer _StartCode = DataBuffer.Wrap(new byte[] { 0, 0, 0, 1 });

		/// <summary>
		/// Initializes a new instance of the <see cref="Fragment"/> class from an RTP payload.
		/// </summary>
		/// <param name="header">The RTP header.</param>
		/// <param name="dataBuffer">The RTP payload.</param>
		public Fragment(RtpPacketHeader header, DataBuffer dataBuffer)
		{
			// The shortest accepted payload is the two-byte NAL header plus one byte: the FU
			// header or the first aggregation size byte.
			if (dataBuffer == null || dataBuffer.Length < 3)
			{
				throw new System.Exception("Could not parse H.265 packet.");
			}

			var header0 = dataBuffer.Read8(0);
			var header1 = dataBuffer.Read8(1);
			var type = Utility.GetNaluType(header0);

			if (type == Utility.FragmentationUnitType)
			{
				// FU header: S | E | FuType
				var fuHeader = dataBuffer.Read8(2);
				// The S bit marks the first fragment. The E bit is not read, so Last comes only
				// from the RTP marker.
				var start = (fuHeader & 0x80) != 0;
				var fuType = fuHeader & 0x3F;
				var payload = dataBuffer.Subset(3);

				// An FU payload begins with the slice header, so it is read at index 0.
				First = start && IsFirstInPicture(fuType, payload, 0);
				Last = header != null && header.Marker;

				if (start)
				{
					// Only the first fragment gets a start code and a rebuilt two-byte NAL header.
					// Later fragments are raw payload to append.
					Buffer = _DataBufferPool.Take(_StartCode.Length + 2 + payload.Length);
					var writeIndex = 0;
					Buffer.Write(_StartCode, writeIndex, out writeIndex);
					// Keeps F (0x80) and the top layer-id bit (0x01) and puts the carried type in
					// bits 1–6. Example: header0 0x62 with fuType 19 gives 0x00 | 0x26 = 0x26.
					Buffer.Write8((header0 & 0x81) | (fuType << 1), writeIndex, out writeIndex);
					// The second header byte (rest of layer id and temporal id) is copied
					// unchanged.
					Buffer.Write8(header1, writeIndex, out writeIndex);
					Buffer.Write(payload, writeIndex, out writeIndex);
				}
				else
				{
					Buffer = _DataBufferPool.Take(payload.Length);
					Buffer.Write(payload, 0);
				}
				return;
			}

			// single NAL unit, or the NAL units of an aggregation packet
			var nalus = new System.Collections.Generic.List<DataBuffer>();
			if (type == Utility.AggregationPacketType)
			{
				// After the two-byte AP header, each unit is a two-byte size, then the unit. A
				// zero or overrunning size stops parsing and keeps the units found so far.
				var index = 2;
				while (index + 2 < dataBuffer.Length)
				{
					var naluSize = dataBuffer.Read16(index);
					if (naluSize == 0 || index + 2 + naluSize > dataBuffer.Length)
					{
						break;
					}
					nalus.Add(dataBuffer.Subset(index + 2, naluSize));
					index += 2 + naluSize;
				}
				if (nalus.Count == 0)
				{
					throw new System.Exception("Could not parse H.265 aggregation packet.");
				}
			}
			else
			{
				nalus.Add(dataBuffer);
			}

			var firstNalu = nalus[0];
			// For a whole NAL unit, the slice header starts after its two-byte NAL header.
			First = IsFirstInPicture(Utility.GetNaluType(firstNalu.Read8(0)), firstNalu, 2);
			Last = header != null && header.Marker;

			var size = 0;
			foreach (var nalu in nalus)
			{
				// One four-byte start code per unit plus its length: units of 10 and 20 bytes take
				// 38.
				size += _StartCode.Length + nalu.Length;
			}
			Buffer = _DataBufferPool.Take(size);
			var offset = 0;
			foreach (var nalu in nalus)
			{
				Buffer.Write(_StartCode, offset, out offset);
				Buffer.Write(nalu, offset, out offset);
			}
		}

		/// <summary>
		/// A slice starts a picture when its first_slice_segment_in_pic_flag (first bit after the NAL header) is set;
		/// parameter sets and other non-VCL units come before the first slice of a picture.
		/// </summary>
		private static bool IsFirstInPicture(int naluType, DataBuffer buffer, int sliceHeaderIndex)
		{
			if (!Utility.IsVclType(naluType))
			{
				return true;
			}
			if (sliceHeaderIndex >= buffer.Length)
			{
				return true;
			}
			return (buffer.Read8(sliceHeaderIndex) & 0x80) != 0;
		}

		/// <summary>
		/// Destroys this fragment and its buffer.
		/// </summary>
		public override void Destroy()
		{
			Buffer.Free();
		}
	}
}
