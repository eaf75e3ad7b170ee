/*
 * Serializes and parses whole SCTP packets: a common header followed by chunks, with a CRC32c
 * checksum stored in bytes 8 to 11. GetBytes concatenates header and chunk bytes, computes the
 * checksum over the packet with those four bytes zeroed, and writes it in place.
 * VerifyCRC32cChecksum repeats that computation on received bytes. ParseBytes reads chunks in
 * sequence, keeps unrecognized ones, collects those to report, and stops early when a chunk cannot
 * be parsed or asks that later chunks be skipped.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace VALMEBEX.BelneLio.Sctp
{
    internal class Packet
    {
        /// <summary>
        /// A single CRC32c calculator shared by every checksum computation and verification in this
        /// class.
        /// </summary>
        static Crc32 _Crc32c = new Crc32(Crc32.Crc32cPolynomial);

        /// <summary>
        /// Unrecognized chunks whose report flag was set; only ParseBytes fills this.
        /// </summary>
        public Chunk[] UnrecognizedChunksThatShouldBeReportedToSender { get; private set; }

        public CommonHeader Header { get; set; }
        public Chunk[] Chunks { get; set; }

        public Packet(CommonHeader header, Chunk[] chunks)
        {
            Header = header;
            Chunks = chunks;
        }

        public byte[] GetBytes()
        {
            return GetBytes(this);
        }

        private static byte[] GetBytes(Packet packet)
        {
            //crates a byte array for the SCTP header
            ByteCollection bytes = new ByteCollection();
            byte[] header = packet.Header.GetBytes();
            bytes.AddRange(header);

            //creates a byte byte array for all the chunks (control and data chunks)
            for (int n = 0; n < packet.Chunks.Length; n++)
            {
                // A chunk whose serialization throws is logged and left out, and the packet is
                // still built from the remaining chunks.
                try
                {
                    byte[] chunk = packet.Chunks[n].GetBytes();
                    bytes.AddRange(chunk);
                }
                catch (Exception)
                {
                    Log.Warn("SCTP could not process chunk.");
                }
            }

            //at this point the CRC32c checksum cannot be computed and some of the checksum bytes must be zeroed
            byte[] sctpPacketBytesBeforeCheckSumIsCalculated = bytes.ToArray();
            // The checksum field must be zero while the checksum is computed over the entire
            // packet.
            sctpPacketBytesBeforeCheckSumIsCalculated[8] = 0;
            sctpPacketBytesBeforeCheckSumIsCalculated[9] = 0;
            sctpPacketBytesBeforeCheckSumIsCalculated[10] = 0;
            sctpPacketBytesBeforeCheckSumIsCalculated[11] = 0;

            byte[] checksum = Binary.ToBytes32(Packet.ComputeCRC32cForSCTP(sctpPacketBytesBeforeCheckSumIsCalculated, 0, sctpPacketBytesBeforeCheckSumIsCalculated.Length), false);

            //the proper CRC32c checksum is then recomputed and stored in the final packet
            sctpPacketBytesBeforeCheckSumIsCalculated[8] = checksum[0];
            sctpPacketBytesBeforeCheckSumIsCalculated[9] = checksum[1];
            sctpPacketBytesBeforeCheckSumIsCalculated[10] = checksum[2];
            sctpPacketBytesBeforeCheckSumIsCalculated[11] = checksum[3];

            //and we return the full SCTP packet as a byte array representation of the SCTP chunks
            return sctpPacketBytesBeforeCheckSumIsCalculated;
        }

        public static Packet ParseBytes(byte[] value, int startIndex, int length)
        {
            try
            {
                int index = 0;
                int index2 = 0;

                // The slice is copied so that offsets are counted from the packet's first byte,
                // whatever startIndex was.
                byte[] usedBytes = new byte[length];
                BitAssistant.Copy(value, startIndex, usedBytes, 0, length);

                CommonHeader header = CommonHeader.ParseBytes(usedBytes, out index2);

                // index2 returns the header size, which is where the first chunk begins.
                if (header == null) { return null; }

                index += index2;

                List<Chunk> chunks = new List<Chunk>();
                List<Chunk> chunksToReport = new List<Chunk>();
                bool processParameters = true;//do process subsequent chunks unless we encounter one that should not be processed further
                while (index < length & processParameters)
                {
                    Chunk chunk = Chunk.ParseBytes(usedBytes, index, out index2);

                    // A chunk that fails to parse ends the loop, but the chunks read before it are
                    // still returned.
                    if (chunk == null)
                    {
                        Log.Error("SCTP: could not parse chunk.");
                        processParameters = false;
                    }
                    else
                    {
                        index += index2;

                        // Unrecognized chunks are still added to Chunks. The report and stop flags
                        // are checked separately, so one chunk can be both reported and end
                        // parsing.
                        if (chunk.Unrecognized == true)
                        {
                            if (chunk.ReportToSenderIfItIsNotRecognized & processParameters)
                            {
                                chunksToReport.Add(chunk); //this unrecognized chunk needs to be recorted back to the SCTP packet sender when we are done processing all chunks
                            }
                            if (chunk.DoNotProcessFurtherChunksIfItIsNotRecognized == true)
                            {
                                processParameters = false;
                            }
                        }

                        chunks.Add(chunk);
                    }
                }

                Chunk[] chunksA = null;
                // A packet that has a header but no readable chunk yields null.
                if (chunks != null && chunks.Count > 0)
                {
                    chunksA = chunks.ToArray();
                    return new Packet(header, chunksA) { UnrecognizedChunksThatShouldBeReportedToSender = chunksToReport.ToArray() };
                }
                else
                {
                    return null;
                }
            }
            catch (Exception)
            {
                Log.Debug("SCTP Error: could not read SCTP packet.");
                return null;
            }
        }

        public static Packet ParseBytes(byte[] value)
        {
            return ParseBytes(value, 0, value.Length);
        }

        /// <summary>
        /// Compares the stored checksum with one recomputed over len bytes from offset. Bytes 8 to
        /// 11 after offset are left zero in the caller's array, so the stored value cannot be read
        /// from it afterwards. Any exception, such as an array too short to hold the header,
        /// returns false.
        /// </summary>
        public static bool VerifyCRC32cChecksum(byte[] sctpBytes, int offset, int len)
        {
            try
            {
                long oldChecksum = Binary.FromBytes32(sctpBytes, 8 + offset, false);
                sctpBytes[8 + offset] = 0;
                sctpBytes[9 + offset] = 0;
                sctpBytes[10 + offset] = 0;
                sctpBytes[11 + offset] = 0;

                long computedChecksum = Packet.ComputeCRC32cForSCTP(sctpBytes, offset, len);

                return computedChecksum == oldChecksum;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// The CRC is converted to four bytes, the bytes are reversed, and they are read back in
        /// the same byte order, which swaps the value end to end. Example: a raw CRC of 0x11223344
        /// is returned as 0x44332211, and GetBytes then writes the bytes 44 33 22 11.
        /// </summary>
        public static long ComputeCRC32cForSCTP(byte[] bytes, int offset, int len)
        {
            byte[] checksum = Binary.ToBytes32(_Crc32c.Compute(bytes, offset, len), false);
            BitAssistant.Reverse(checksum);
            return Binary.FromBytes32(checksum, 0, false);
        }
    }
}
