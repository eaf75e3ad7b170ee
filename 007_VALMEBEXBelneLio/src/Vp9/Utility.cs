/*
 * Inspects raw VP9 frame bytes. IsKeyFrame checks the leading bits of the frame header.
 * DeriveWidth and DeriveHeight read a 14-bit size with a 2-bit scaling code at offsets 6 and 8,
 * but only for frames IsKeyFrame accepts; every other case returns 0.
 */
namespace VALMEBEX.BelneLio.Vp9
{
	public class Utility
	{
		public static int DeriveWidth(DataBuffer buffer)
		{
			return GetDimension(buffer, 6);
		}

		public static int DeriveHeight(DataBuffer buffer)
		{
			return GetDimension(buffer, 8);
		}

		private static int GetDimension(DataBuffer buffer, int offset)
		{
			var dimension = 0;

			if (IsKeyFrame(buffer))
			{
				// Ten bytes are needed so that the height bytes at offsets 8 and 9 exist; shorter
				// key frames yield 0.
				if (buffer.Length >= 10)
				{
					var bufferIndex = 0;
					// The byte after offset holds the scaling code in its top two bits and the
					// size's high six bits below them. For example, bytes 128 and 0x42 give code 1
					// and size 2 * 256 + 128 = 640, which scales to 1280.
					var scalingIndex = (buffer.Read8(bufferIndex + offset + 1) >> 6) & 3;

					var dimensionLower = buffer.Read8(offset) & 255;
					var dimensionHigher = buffer.Read8(bufferIndex + offset + 1) & 63;
					dimension = dimensionHigher * 256 + dimensionLower;
					if (scalingIndex == 0)
					{
						dimension = dimension / 1;
					}
					else if (scalingIndex == 1)
					{
						dimension = dimension * 2 / 1;
					}
					else if (scalingIndex == 2)
					{
						dimension = dimension * 5 / 4;
					}
					else if (scalingIndex == 3)
					{
						dimension = dimension * 5 / 3;
					}
				}
			}

			return dimension;
		}

		/// See https://tools.ietf.org/html/draft-ietf-payload-vp9-02.
		public static bool IsKeyFrame(DataBuffer buffer)
		{
			if (buffer != null && buffer.Length > 2)
			{
				var bufferIndex = 0;
				var bitIndex = 0;

				// The first two bits must equal 2, followed by two profile bits; profile 3 has one
				// extra bit, which is skipped. A set bit after that returns false, and so does a
				// set bit after it, which the code treats as an inter-coded frame.
				var fieldIndex = buffer.Read2(bufferIndex, bitIndex);
				bitIndex += 2;
				if (fieldIndex != 2)
				{
					return false;
				}

				var profile = buffer.Read2(bufferIndex, bitIndex);
				bitIndex += 2;
				if (profile == 3)
				{
					bitIndex++;
				}

				if (buffer.Read1(bufferIndex, bitIndex++))
				{
					return false;
				}

				if (buffer.Read1(bufferIndex, bitIndex))
				{
					// InterCoded frame
					return false;
				}
				return true;
			}
			return false;
		}
	}
}
