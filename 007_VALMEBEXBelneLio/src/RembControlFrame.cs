/*
 * Builds and parses a payload-specific feedback frame that carries a bitrate and a list of SSRCs
 * in its feedback control information. From that offset the layout is four identifier bytes, one
 * count byte at +4, a 6-bit exponent and an 18-bit mantissa starting at +5, and 4-byte SSRC
 * entries from +8. The bitrate is encoded as a mantissa shifted left by the exponent, so large
 * values lose their low bits. The properties read and write this buffer in place, and the
 * SsrcEntries setter resizes the buffer when the number of entries changes.
 */
using System.Text;

namespace VALMEBEX.BelneLio
{
    public class RembControlFrame : PayloadSpecificControlFrame
    {
        public static int RegisteredFeedbackMessageType { get { return 15; } }

        /// <summary>
        /// Allocates a buffer sized for the given SSRCs through the buffer constructor, then writes
        /// the fields. A null array throws when its length is read.
        /// </summary>
        public RembControlFrame(long bitrate, long[] ssrcEntries) : this(DataBuffer.Allocate(RembControlFrame.GetRequiredBufferSize(ssrcEntries.Length)))
        {
            byte[] uniqueId = { 82, 69, 77, 66 };

            DataBuffer.WriteBytes(uniqueId, FeedbackControlInformationOffset);
            DataBuffer.Write8(ssrcEntries.Length, FeedbackControlInformationOffset + 4);

            var bitrateExponent = 0;
            var bitrateMantissa = 0;

            // Finds the smallest exponent at which the 18-bit maximum, 262143, shifted by that
            // exponent still covers the bitrate. For example, 1,000,000 fails at shifts 0 (262143)
            // and 1 (524286) but fits at 2 (1,048572), so the exponent is 2.
            for (var j = 0; j < 64; j++)
            {
                if (bitrate <= (262143L << j))
                {
                    bitrateExponent = j;
                    break;
                }
            }

            // With exponent 2, 1,000,000 >> 2 gives a mantissa of 250000. A bitrate of 1,000,003
            // gives the same mantissa, so it reads back as 1,000,000.
            bitrateMantissa = (int)(bitrate >> bitrateExponent);
            DataBuffer.Write6(bitrateExponent, FeedbackControlInformationOffset + 5, 0);
            DataBuffer.Write18(bitrateMantissa, FeedbackControlInformationOffset + 5, 6);

            var offset = 0;
            for (var i = 0; i < ssrcEntries.Length; i++)
            {
                DataBuffer.Write32(ssrcEntries[i], FeedbackControlInformationOffset + 8 + offset);
                offset += 4;
            }
        }

        public RembControlFrame(DataBuffer buffer) : base(RegisteredFeedbackMessageType, buffer)
        { }

        internal long Bitrate
        {
            get
            {
                // Rebuilds the bitrate from the stored fields. For example, a mantissa of 250000
                // with an exponent of 2 gives 1,000,000.
                return (long)BitrateMantissa << BitrateExponent;
            }
        }

        public int BitrateExponent
        {
            get
            {
                return DataBuffer.Read6(FeedbackControlInformationOffset + 5, 0);
            }
            set
            {
                DataBuffer.Write6(value, FeedbackControlInformationOffset + 5, 0);
            }
        }

        public int BitrateMantissa
        {
            get
            {
                return DataBuffer.Read18(FeedbackControlInformationOffset + 5, 6);
            }
            set
            {
                DataBuffer.Write18(value, FeedbackControlInformationOffset + 5, 6);
            }
        }

        public long[] SsrcEntries
        {
            get
            {
                // The number of entries comes from the single count byte, not from the buffer
                // length.
                var numSsrcs = DataBuffer.Read8(FeedbackControlInformationOffset + 4);
                var ssrcs = new long[numSsrcs];
                var offset = FeedbackControlInformationOffset + 8;
                for (var i = 0; i < numSsrcs; i++)
                {
                    ssrcs[i] = DataBuffer.Read32(offset);
                    offset += 4;
                }
                return ssrcs;
            }
            set
            {
                var finalValue = value;
                // A null value is treated as an empty list, which leaves a frame with zero SSRCs.
                if (finalValue == null)
                {
                    finalValue = new long[0];
                }

                // The buffer is resized and the count rewritten only when the number of entries
                // changes. With the same count, the existing entries are simply overwritten in
                // place.
                if (DataBuffer.Read8(FeedbackControlInformationOffset + 4) != finalValue.Length)
                {
                    DataBuffer.Resize(GetRequiredBufferSize(finalValue.Length));
                    DataBuffer.Write8(finalValue.Length, FeedbackControlInformationOffset + 4);
                }

                var offset = FeedbackControlInformationOffset + 8;
                for (var i = 0; i < finalValue.Length; i++)
                {
                    DataBuffer.Write32(finalValue[i], offset);
                    offset += 4;
                }
            }
        }

        #region Internal

        /// <summary>
        /// The size is the two fixed headers, plus 8 bytes for the identifier, count, exponent and
        /// mantissa, plus 4 bytes per SSRC. For example, 3 SSRCs add 8 + 12 bytes after the
        /// headers.
        /// </summary>
        static int GetRequiredBufferSize(int entryCount)
        {
            return MediaControlFrame.FixedHeaderLength +
                FeedbackControlFrame.FixedPayloadHeaderLength +
                8 + /* Unique ID + # SSRC's + Br Exp + Br Mantissa */
                (entryCount * 4) /* Entries */;
        }

        #endregion

        #region ToString

        public override string ToString()
        {
            var strBuilder = new StringBuilder();
            strBuilder.Append("REMB Frame. SSRC(s): ");

            string ssrcsStr = "";

            var ssrcEntries = SsrcEntries;
            if (ssrcEntries.Length > 0)
            {
                foreach (var ssrc in ssrcEntries)
                {
                    ssrcsStr = string.Concat(ssrcsStr, ssrc.ToString(), ", ");
                }
                // Strips the trailing ", " left by the loop. This runs only when there was at
                // least one entry.
                ssrcsStr = ssrcsStr.Substring(0, ssrcsStr.Length - 2);

            }
            else
            {
                ssrcsStr = "N/A";
            }
            strBuilder.Append(ssrcsStr + ". Bitrate: ");

            var bitrate = Bitrate;
            if (bitrate >= -1)
            {
                strBuilder.Append(bitrate.ToString() + " bps.");
            }
            else
            {
                strBuilder.Append("N/A.");
            }

            return strBuilder.ToString();
        }

        #endregion
    }
}
