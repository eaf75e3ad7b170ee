namespace VALMEBEX.BelneLio.H264
{
    /// <summary>
    /// H.264 helpers.
    /// </summary>
    public static class Utility
    {
        private const int _IdrType = 5;
        private const int _SpsType = 7;
        private const int _StapAType = 24;
        private const int _FuAType = 28;
        private const int _AudType = 9;

        /// <summary>
        /// Determines whether H.264 data holds a key frame (an IDR slice, or the sequence parameter set that
        /// starts one: depacketized parameter sets come ahead of their picture). Accepts an Annex B byte stream
        /// (start-code delimited NAL units) or a single NAL unit / RTP payload (STAP-A, FU-A).
        /// </summary>
        /// <param name="dataBuffer">The data.</param>
        public static bool IsKeyFrame(DataBuffer dataBuffer)
        {
            if (dataBuffer == null || dataBuffer.Length == 0)
            {
                return false;
            }

            // Data starting with a start code is scanned as an Annex B stream. Anything else is
            // taken as one NAL unit or RTP payload.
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
                        if (headerIndex < length && IsKeyFrameType(dataBuffer.Read8(headerIndex) & 0x1F))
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

            // The low five bits of the first byte are the NAL unit type.
            var type = dataBuffer.Read8(0) & 0x1F;
            if (IsKeyFrameType(type))
            {
                return true;
            }
            if (type == _FuAType && dataBuffer.Length > 1)
            {
                // FU-A keeps the fragmented unit's type in the second byte. Every fragment of an
                // IDR or SPS counts, not only the first.
                return IsKeyFrameType(dataBuffer.Read8(1) & 0x1F);
            }
            if (type == _StapAType)
            {
                // STAP-A: after the one-byte header, each unit is a two-byte size, then the unit.
                // Sizes 00 05 advance index by 7. A zero or overrunning size ends the scan.
                var index = 1;
                while (index + 2 < dataBuffer.Length)
                {
                    var naluSize = (dataBuffer.Read8(index) << 8) | dataBuffer.Read8(index + 1);
                    if (naluSize == 0 || index + 2 + naluSize > dataBuffer.Length)
                    {
                        break;
                    }
                    if (IsKeyFrameType(dataBuffer.Read8(index + 2) & 0x1F))
                    {
                        return true;
                    }
                    index += 2 + naluSize;
                }
            }
            return false;
        }

        private static bool IsKeyFrameType(int naluType)
        {
            return naluType == _IdrType || naluType == _SpsType;
        }

        /// <summary>
        /// Removes the leading access unit delimiter NAL units (type 9) of an Annex B byte stream.
        /// </summary>
        /// <param name="dataBuffer">The data.</param>
        /// <returns>The data from the first NAL unit that is not an access unit delimiter (the same buffer if there is none).</returns>
        public static DataBuffer TrimAud(DataBuffer dataBuffer)
        {
            if (dataBuffer == null)
            {
                return null;
            }
            while (HasStartCode(dataBuffer, 0))
            {
                // A start code is known to begin at 0, so byte 2 equal to 1 means three bytes,
                // otherwise four.
                var headerIndex = dataBuffer.Read8(2) == 1 ? 3 : 4;
                if (headerIndex >= dataBuffer.Length || (dataBuffer.Read8(headerIndex) & 0x1F) != _AudType)
                {
                    break;
                }
                // The search for the next start code begins after the delimiter's header byte.
                var next = headerIndex + 1;
                while (next < dataBuffer.Length && !HasStartCode(dataBuffer, next))
                {
                    next++;
                }
                if (next >= dataBuffer.Length)
                {
                    // only delimiters: nothing left
                    return dataBuffer.Subset(dataBuffer.Length);
                }
                dataBuffer = dataBuffer.Subset(next);
            }
            return dataBuffer;
        }

        private static bool HasStartCode(DataBuffer dataBuffer, int index)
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
