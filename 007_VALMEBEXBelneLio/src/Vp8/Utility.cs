namespace VALMEBEX.BelneLio.Vp8
{
    /// <summary>
    /// This class implements some static helper methods for working VP8.
    /// </summary>
    public class Utility
    {
        /// <summary>
        /// Derives the width dimension from a key frame.
        /// </summary>
        /// <param name="buffer">The data buffer.</param>
        public static int DeriveWidth(DataBuffer buffer)
        {
            return GetDimension(buffer, 6);
        }

        /// <summary>
        /// Derives the height dimension from a key frame.
        /// </summary>
        /// <param name="buffer">The data buffer.</param>
        public static int DeriveHeight(DataBuffer buffer)
        {
            return GetDimension(buffer, 8);
        }

        private static int GetDimension(DataBuffer buffer, int offset)
        {
            if (IsKeyFrame(buffer) && buffer.Length >= 10)
            {
                // 14 bits of size, little-endian, under 2 bits of scale
                var scale = (buffer.Read8(offset + 1) >> 6) & 3;
                var small = (buffer.Read8(offset + 1)) & 63;
                var large = small * 256 + (buffer.Read8(offset) & 255);
                if (scale == 0)
                {
                    large /= 1;
                }
                else if (scale == 1)
                {
                    large = large * 5 / 4;
                }
                else if (scale == 2)
                {
                    large = large * 5 / 3;
                }
                else if (scale == 3)
                {
                    large = large * 2 / 1;
                }
                return large;
            }
            return 0;
        }

        /// <summary>
        /// If true, indicates that the this data buffer contains a VP8 key frame.
        /// </summary>
        /// <param name="buffer">The data buffer containing the VP8-specific key frame.</param>
        public static bool IsKeyFrame(DataBuffer buffer)
        {
            return (buffer != null &&
                buffer.Length >= 10 &&
                (buffer.Read8(0) & 1) == 0 &&
                buffer.Read8(3) == 0x9D &&
                buffer.Read8(4) == 0x01 &&
                buffer.Read8(5) == 0x2A);
        }

        /// <summary>
        /// Gets the picture ID delta value given a picture Id and last picture Id.
        /// </summary>
        /// <remarks>
        /// A wrap in pictureId causes an unsigned delta to ill-proportionately large. This utility
        /// method maps the pictureId delta to a signed space.
        /// </remarks>
        public static int GetPictureIdDelta(int pictureId, int lastPictureId)
        {
            var delta = pictureId - lastPictureId;
            if ((pictureId > 127) || (lastPictureId > 127))
            {
                if (delta < -0x4000)
                {
                    delta += 0x8000;
                }
                else if (delta >= 0x4000)
                {
                    delta -= 0x8000;
                }
            }
            else
            {
                if (delta < -64)
                {
                    delta += 128;
                }
                else if (delta >= 64)
                {
                    delta -= 128;
                }
            }
            return delta;
        }
    }
}
