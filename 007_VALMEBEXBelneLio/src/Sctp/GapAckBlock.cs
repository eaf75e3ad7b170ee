/*
 * Holds one gap acknowledgement block as absolute start and end TSNs, while on the wire the block
 * is two 16-bit values relative to a cumulative TSN. GetBytes converts with DataChunk.SubtractTSN
 * and ParseBytes converts back with DataChunk.AddTSN, so both sides must be given the same
 * cumulativeTsn.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace VALMEBEX.BelneLio.Sctp {
    internal class GapAckBlock {
        public long AbsoluteGapAckBlockStart { get; set; }
        public long AbsoluteGapAckBlockEnd { get; set; }

        public GapAckBlock(long start, long end) {
            this.AbsoluteGapAckBlockStart = start;
            this.AbsoluteGapAckBlockEnd = end;
        }

        public byte[] GetBytes(long cumulativeTsn) {
            return GapAckBlock.GetBytes(this, cumulativeTsn);
        }

        public static byte[] GetBytes(GapAckBlock chunk, long cumulativeTsn) {
            ByteCollection v = new ByteCollection();
            long gpStart = DataChunk.SubtractTSN(chunk.AbsoluteGapAckBlockStart, cumulativeTsn);
            long gpEnd = DataChunk.SubtractTSN(chunk.AbsoluteGapAckBlockEnd, cumulativeTsn);
            // Each offset is written as a 16-bit field, four bytes per block in all.
            v.AddRange(Binary.ToBytes16((int)gpStart, false));
            v.AddRange(Binary.ToBytes16((int)gpEnd, false));
            return v.ToArray();
        }

        public static GapAckBlock ParseBytes(byte[] value, int startIndex, long cumulativeTsn, out int offsetPlus) {

            try {
                // Copying from startIndex puts the block at offset 0, with the start at bytes 0–1
                // and the end at bytes 2–3.
                byte[] block = new byte[value.Length - startIndex];
                BitAssistant.Copy(value, startIndex, block, 0, block.Length);
                long gpStart = DataChunk.AddTSN(Binary.FromBytes16(block, 0, false), cumulativeTsn);
                long gpEnd = DataChunk.AddTSN(Binary.FromBytes16(block, 2, false), cumulativeTsn);

                // A parsed block always consumes exactly 4 bytes.
                offsetPlus = 4;
                return new GapAckBlock(gpStart, gpEnd);
            }
            catch (Exception) {
                offsetPlus = 0;
                return null;
            }
        }
    }
}
