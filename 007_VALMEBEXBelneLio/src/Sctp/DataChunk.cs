/*
 * Models an SCTP DATA chunk, its wire form and the bookkeeping attached to it, and supplies the
 * serial-number arithmetic used for TSNs and stream sequence numbers. GetBytes lays out a 16-byte
 * header before the user data and pads to four bytes; ParseBytes reverses it and reports the
 * padded size consumed. The static helpers treat TSNs as 32-bit values that wrap to 0 after
 * uint.MaxValue and SSNs as 16-bit values that wrap after 65535, and near the wrap they decide
 * order with thresholds at 20% and 80% of the range. Equality and ToString rest on the TSN alone.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace VALMEBEX.BelneLio.Sctp
{
    internal class DataChunk : Chunk
    {
        /*
        0                   1                   2                   3
        0 1 2 3 4 5 6 7 8 9 0 1 2 3 4 5 6 7 8 9 0 1 2 3 4 5 6 7 8 9 0 1
        +-- --+-- --+-- --+-- --+-- --+-- --+-- --+-- --+
        |   Type = 0    | Res | I | U | B | E |    Length     |
        +-- --+-- --+-- --+-- --+-- --+-- --+-- --+-- --+
        |                              TSN                      |
        +-- --+-- --+-- --+-- --+-- --+-- --+-- --+-- --+
        |         Stream Identifier S      |   Stream Sequence Number n   |
        +-- --+-- --+-- --+-- --+-- --+-- --+-- --+-- --+
        |                 Payload Protocol Identifier                  |
        +-- --+-- --+-- --+-- --+-- --+-- --+-- --+-- --+
        |                                                               |
        +                                                               +
        |                 User Data (seq n of Stream S)                  |
        +                                                               +
        |                                                               |
        +-- --+-- --+-- --+-- --+-- --+-- --+-- --+-- --+

            Flags
            U - Un ordered
            B - Beginning fragment
            E - Ending fragment
        */

        public bool SackImmediately { get; set; }
        public bool Acked { get; set; }
        public bool Abandoned { get; set; }
        public bool Raised { get; set; }
        public bool Unordered { get; set; }
        public bool Beginning { get; set; }
        public bool Ending { get; set; }
        public long Tsn { get; set; }
        public int StreamIdentifier { get; set; }
        public int StreamSequenceNumber { get; set; }
        public long PayloadProtocolIdentifier { get; set; }
        public byte[] UserData { get; set; }
        public long TransmissionTime { get; set; }
        public long MissIndications { get; set; }
        public bool FastRetransmit { get; set; }
        internal Message Message { get; set; }

        public DataChunk(bool unordered, bool beginning, bool ending, long tsn, int streamId, int ssn, long ppi, byte[] userData, bool sackImmediately)
        {
            Type = ChunkType.Data;
            Ending = ending;
            Unordered = unordered;
            Beginning = beginning;
            Tsn = tsn;
            StreamIdentifier = streamId;
            StreamSequenceNumber = ssn;
            PayloadProtocolIdentifier = ppi;
            UserData = userData;
            SackImmediately = sackImmediately;
            Raised = false;
            // -1 is the starting value, held until a transmission time is stored.
            TransmissionTime = -1;
            Unrecognized = false;
            MissIndications = 0;
            FastRetransmit = false;
        }

        public override byte[] GetBytes()
        {
            return GetBytes(this);
        }

        public static byte[] GetBytes(DataChunk chunk)
        {
            var bytes = new ByteCollection();
            bytes.Add((byte)chunk.Type);

            // Flag bits are 0x01 ending, 0x02 beginning, 0x04 unordered and 0x08 immediate SACK; a
            // single unfragmented, ordered chunk without immediate SACK gets 0x03.
            var flags =
                (byte)((chunk.SackImmediately == true ? 0x08 : 0x00) |
                (chunk.Ending == true ? 0x01 : 0x00) |
                (chunk.Beginning == true ? 0x02 : 0x00) |
                (chunk.Unordered == true ? 0x04 : 0x00));

            bytes.Add(flags);
            bytes.AddRange(Binary.ToBytes32(chunk.Tsn, false));
            bytes.AddRange(Binary.ToBytes16(chunk.StreamIdentifier, false));
            bytes.AddRange(Binary.ToBytes16(chunk.StreamSequenceNumber, false));
            bytes.AddRange(Binary.ToBytes32(chunk.PayloadProtocolIdentifier, false));
            bytes.AddRange(chunk.UserData);
            // The length covers the header and user data but not the padding: 14 header bytes plus
            // a 5-byte payload give 19, plus 2 for the inserted field gives 21, and 3 padding
            // bytes bring the output to 24.
            bytes.InsertRange(2, Binary.ToBytes16(bytes.Count + 2, false));
            AddPadding(bytes);

            return bytes.ToArray();
        }

        public static DataChunk ParseBytes(byte[] bytes, out int offsetPlus)
        {
            try
            {
                var ending = (bytes[1] & 0x01) == 0x01;
                var beginning = (bytes[1] & 0x02) == 0x02;
                var unordered = (bytes[1] & 0x04) == 0x04;
                var sackImmediately = (bytes[1] & 0x08) == 0x08;
                var length = Binary.FromBytes16(bytes, 2, false);
                var tsn = Binary.FromBytes32(bytes, 4, false);
                var streamId = Binary.FromBytes16(bytes, 8, false);
                var ssn = Binary.FromBytes16(bytes, 10, false);
                var ppi = Binary.FromBytes32(bytes, 12, false);
                // Everything after the 16-byte header up to the declared length is user data; a
                // length under 16 makes the size negative, and the allocation throws into the
                // catch.
                var userData = new byte[length - 16];
                BitAssistant.Copy(bytes, 16, userData, 0, length - 16);

                // A length of 21 yields 24, the offset where the next chunk starts.
                offsetPlus = length + CalculatePaddingBytes(length);

                return new DataChunk(unordered, beginning, ending, tsn, streamId, ssn, ppi, userData, sackImmediately);
            }
            catch (System.Exception)
            {
                Log.Warn("Could not parse SCTP Data chunk");
                offsetPlus = 0;
                return null;
            }
        }

        /// <summary>
        /// Equal only to another DataChunk with the same TSN; a failed cast, or a null argument
        /// whose Tsn read throws, ends in the catch and gives false.
        /// </summary>
        public override bool Equals(object other)
        {
            try
            {
                var other2 = (DataChunk)other;

                if (this.Tsn == other2.Tsn)
                    return true;
                else
                    return false;
            }
            catch (Exception)
            {
                return false;
            }
        }

        public override int GetHashCode()
        {
            return base.GetHashCode();
        }

        public override string ToString()
        {
            return Tsn.ToString();
        }

        /// <summary>
        /// Distance from tsnB forward to tsnA. If tsnB lies in the top 20% of the range and tsnA in
        /// the bottom 20%, tsnA is taken as having wrapped: tsnA 5 and tsnB 4294967290 give
        /// (4294967295 - 4294967290 + 1) + 5 = 11. Otherwise the plain difference is returned,
        /// which is negative when tsnA is the earlier one. A negative argument returns 0.
        /// </summary>
        public static long SubtractTSN(long tsnA, long tsnB)
        {
            long temp;

            if ((tsnA < 0) ||
                (tsnB < 0))
                return 0;

            if ((tsnB > uint.MaxValue * 0.8) &&
                (tsnA < uint.MaxValue * 0.2))
                temp = (uint.MaxValue - tsnB + 1) + tsnA;
            else
                temp = tsnA - tsnB;

            return temp;
        }

        /// <summary>
        /// Adds and wraps once past uint.MaxValue: 4294967295 + 3 = 4294967298, and subtracting
        /// 4294967296 gives 2.
        /// </summary>
        public static long AddTSN(long tsnA, long tsnB)
        {
            var temp = tsnA + tsnB;

            if ((tsnA + tsnB) > uint.MaxValue)
                temp = temp - uint.MaxValue - 1;

            return temp;
        }

        /// <summary>
        /// int.MaxValue * 2L is 4294967294, so only values above it, such as 4294967295, wrap to 0;
        /// the long operand keeps the multiplication from overflowing int.
        /// </summary>
        public static long IncrementTSN(long tsn)
        {
            if (tsn > int.MaxValue * 2L)
                return 0;
            else
                return tsn + 1;
        }

        /// <summary>
        /// 65535 and anything above it wrap to 0, keeping SSNs within 16 bits.
        /// </summary>
        public static int IncrementSSN(int ssn)
        {
            if (ssn > 65534)
                return 0;
            else
                return ssn + 1;
        }

        /// <summary>
        /// Steps back by one and returns uint.MaxValue for any input of 1 or less.
        /// </summary>
        public static long DecrementTSN(long tsn)
        {
            if (tsn <= 1)
                return uint.MaxValue;
            else
                return tsn - 1;
        }

        /// <summary>
        /// Returns 0 when equal, 1 when ssnA counts as later and 2 when ssnB does, not the usual
        /// negative/positive convention. A negative value counts as earliest. When one value is
        /// above 80% of 65535 and the other below 20%, the low one is taken as having wrapped and
        /// counts as later: CompareSsns(65000, 10) returns 2.
        /// </summary>
        public static int CompareSsns(long ssnA, long ssnB)
        {
            if (ssnA == ssnB)
                return 0;

            if (ssnA < 0)
                return 2;
            
            if (ssnB < 0)
                return 1;

            if ((ssnA > UInt16.MaxValue * .8) && (ssnB < UInt16.MaxValue * .2))
                return 2;

            if ((ssnB > UInt16.MaxValue * .8) && (ssnA < UInt16.MaxValue * .2))
                return 1;

            if (ssnA > ssnB)
                return 1;
            else
                return 2;
        }

        /// <summary>
        /// Same rules as CompareSsns over the 32-bit range: CompareTsns(4294967000, 10) returns 2
        /// because 10 is read as past the wrap, while CompareTsns(3000000000, 2000000000) returns 1
        /// by plain comparison.
        /// </summary>
        public static int CompareTsns(long tsnA, long tsnB)
        {
            if (tsnA == tsnB)
                return 0;

            if (tsnA < 0)
                return 2;

            if (tsnB < 0)
                return 1;

            if ((tsnA > uint.MaxValue * .8) && (tsnB < uint.MaxValue * .2))
                return 2;

            if ((tsnB > uint.MaxValue * .8) && (tsnA < uint.MaxValue * .2))
                return 1;

            if (tsnA > tsnB)
                return 1;
            else
                return 2;
        }

        /// <summary>
        /// Return the smaller of the two tsns.
        /// </summary>
        /// <param name="tsnA"></param>
        /// <param name="tsnB"></param>
        /// <returns></returns>
        public static long MinTsns(long tsnA, long tsnB)
        {
            // Going through CompareTsns respects the wrap, so MinTsns(4294967290, 3) returns
            // 4294967290.
            if (CompareTsns(tsnA, tsnB) == 1)
                return tsnB;
            else
                return tsnA;
        }

        /// <summary>
        /// Return the larger of the two tsns.
        /// </summary>
        /// <param name="tsnA"></param>
        /// <param name="tsnB"></param>
        /// <returns></returns>
        public static long MaxTsns(long tsnA, long tsnB)
        {
            // Likewise MaxTsns(4294967290, 3) returns 3, and equal values return tsnB.
            if (CompareTsns(tsnA, tsnB) == 1)
                return tsnA;
            else
                return tsnB;
        }
    }
}
