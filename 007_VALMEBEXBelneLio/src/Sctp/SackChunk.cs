/*
 * Models an SCTP SACK chunk: the cumulative TSN acknowledged, the advertised receiver window
 * credit, gap ack blocks and duplicate TSNs. GetBytes writes a 16-byte fixed header followed by 4
 * bytes per gap block and per duplicate TSN. It can drop trailing entries so the chunk fits a size
 * limit. ParseBytes reads the same layout back, and Equals compares only the cumulative TSN and
 * each gap block's bounds.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace VALMEBEX.BelneLio.Sctp
{
    class SackChunk : ControlChunk
    {
        /// <summary>
        /// Used in GetBytes method below to specify if size limit for chunk
        /// shouldn't be used.
        /// </summary>
        public static int Unset = -1;

        public long CumulativeTsnAck { get; set; }
        public long AdvertisedReceiverWindowCredit { get; set; }

        /// <summary>
        /// The constructor turns a null gap array into an empty one, but the public setter can
        /// still assign null, so null counts as zero here.
        /// </summary>
        public int NumberOfGapAckBlocks
        {
            get
            {
                if (GapAckBlocks == null)
                    return 0;
                else
                    return GapAckBlocks.Length;
            }
        }
        /// <summary>
        /// DuplicateTsns stays null when none are given, both from the constructor and from
        /// ParseBytes when the count is zero, so null reads as zero.
        /// </summary>
        public int NumberOfDuplicateTsns
        {
            get
            {
                if (DuplicateTsns == null)
                    return 0;
                else
                    return DuplicateTsns.Length;
            }
        }
        public GapAckBlock[] GapAckBlocks { get; set; }
        public long[] DuplicateTsns { get; set; }

        /// <summary>
        /// Sets the chunk type to SACK, allows bundling with DATA and SACK chunks, and marks the
        /// chunk as recognized.
        /// </summary>
        public SackChunk(long cumulativeTsnAck, long advertisedReceiverWindowCredit,
            GapAckBlock[] gapAckBlocks, long[] duplicateTsns)
        {
            this.Type = ChunkType.Sack;
            this.CumulativeTsnAck = cumulativeTsnAck;
            this.AdvertisedReceiverWindowCredit = advertisedReceiverWindowCredit;
            this.GapAckBlocks = gapAckBlocks == null ? new GapAckBlock[0] : gapAckBlocks;
            this.DuplicateTsns = duplicateTsns;
            this.CanBundleWithDataAndSackChunks = true;
            this.Unrecognized = false;
        }

        public override string ToString()
        {
            string ret = string.Format("SCTP SACK. Cumulative: {0}. Number of blocks: {1}."
                , CumulativeTsnAck.ToString(), NumberOfGapAckBlocks.ToString());
            if (this.NumberOfGapAckBlocks > 0)
            {
                GapAckBlock block = null;
                for (int i = 0; i < GapAckBlocks.Length; i++)
                {
                    ret += " ";
                    block = GapAckBlocks[i];
                    ret += string.Format("Block {0}: start {1}, end {2}."
                        , i.ToString(), block.AbsoluteGapAckBlockStart.ToString(), block.AbsoluteGapAckBlockEnd.ToString());
                }
                ret += ".";
            }
            ret += string.Format(" Advertised receiver window credit: {0}. Number of duplicate TSNs: {1}."
                , this.AdvertisedReceiverWindowCredit.ToString(), this.NumberOfDuplicateTsns.ToString());
            if (this.NumberOfDuplicateTsns > 0)
            {
                ret += "Duplicates: ";
                for (int i = 0; i < DuplicateTsns.Length; i++)
                {
                    ret += DuplicateTsns[i].ToString() + ", ";
                }
                ret = ret.Substring(0, ret.Length - 1);
            }
            return ret;
        }

        public override byte[] GetBytes()
        {
            return GetBytes(this, Unset);
        }

        public byte[] GetBytes(int sizeLimit)
        {
            return SackChunk.GetBytes(this, sizeLimit);
        }

        /// <summary>
        /// Window credit and duplicate TSNs are not compared, so SACKs differing only there are
        /// equal; gap blocks must match pairwise in the same order.
        /// </summary>
        public bool Equals(SackChunk chunk)
        {
            if (this.CumulativeTsnAck != chunk.CumulativeTsnAck)
            {
                return false;
            }

            if (this.GapAckBlocks.Length != chunk.GapAckBlocks.Length)
            {
                return false;
            }

            for (int i = 0; i < this.GapAckBlocks.Length; i++)
            {
                long start1 = this.GapAckBlocks[i].AbsoluteGapAckBlockStart;
                long start2 = chunk.GapAckBlocks[i].AbsoluteGapAckBlockStart;

                if (start1 != start2)
                {
                    return false;
                }

                long end1 = this.GapAckBlocks[i].AbsoluteGapAckBlockEnd;
                long end2 = chunk.GapAckBlocks[i].AbsoluteGapAckBlockEnd;

                if (end1 != end2)
                {
                    return false;
                }
            }

            return true;
        }

        public static byte[] GetBytes(SackChunk chunk, int sizeLimit)
        {
            // check if the minimum SACK will even fit in the size limit
            int size = 16;
            // The fixed part is 16 bytes: type, flags, 16-bit length, 32-bit cumulative TSN,
            // 32-bit window credit, and the 16-bit block and duplicate counts. A limit below 16
            // throws, and Unset skips every size check.
            if ((sizeLimit != Unset) && (size > sizeLimit))
            {
                throw new Exception("SCTP chunk limit is set too low and prevents SCTP SACK chunk dispatching.");
            }

            ByteCollection b = new ByteCollection();

            b.Add((byte)chunk.Type);
            // No flags
            b.Add(0);

            // Check if gap ack blocks can fit into the size limit
            int gapAckBlocksSize = (sizeLimit == Unset) ? chunk.NumberOfGapAckBlocks :
                Math.Min(chunk.NumberOfGapAckBlocks, (int)Math.Floor((float)(sizeLimit - size) / 4));
            // Gap blocks are fitted before duplicates, so they get the room first; with sizeLimit
            // 30 and 5 blocks, floor((30 - 16) / 4) = 3 blocks fit and size becomes 28.
            size += gapAckBlocksSize * 4;

            // Check if duplicate tsns can fit into the size limit
            int duplicateTsnsSize = (sizeLimit == Unset) ? chunk.NumberOfDuplicateTsns :
                Math.Min(chunk.NumberOfDuplicateTsns, (int)Math.Floor((float)(sizeLimit - size) / 4));
            // Duplicates get only what the blocks leave: continuing the example, floor((30 - 28) /
            // 4) = 0, so none are written; dropped entries always come from the end of each array.
            size += duplicateTsnsSize * 4;

            // The length field and both counts carry the fitted values, so a truncated chunk
            // describes exactly what follows it.
            b.AddRange(Binary.ToBytes16(size, false));
            b.AddRange(Binary.ToBytes32(chunk.CumulativeTsnAck, false));
            b.AddRange(Binary.ToBytes32(chunk.AdvertisedReceiverWindowCredit, false));
            b.AddRange(Binary.ToBytes16(gapAckBlocksSize, false));
            b.AddRange(Binary.ToBytes16(duplicateTsnsSize, false));

            for (int i = 0; i < gapAckBlocksSize; i++)
            {
                // Each block receives the cumulative TSN, since SCTP expresses gap block bounds
                // relative to it.
                b.AddRange(chunk.GapAckBlocks[i].GetBytes(chunk.CumulativeTsnAck));
            }
            for (int i = 0; i < duplicateTsnsSize; i++)
            {
                b.AddRange(Binary.ToBytes32(chunk.DuplicateTsns[i], false));
            }

            return b.ToArray();
        }

        public static SackChunk ParseBytes(byte[] bytes, out int offsetPlus)
        {
            try
            {
                // Reading starts at offset 4, so bytes must begin at the chunk's type byte; the
                // length field is skipped and the two counts alone decide how much is read.
                long cumulativeTsnAck = Binary.FromBytes32(bytes, 4, false);
                long advRecvWindowCredit = Binary.FromBytes32(bytes, 8, false);
                int numGapAckBlocks = Binary.FromBytes16(bytes, 12, false);
                int numDuplicateTsns = Binary.FromBytes16(bytes, 14, false);

                SackChunk ret = new SackChunk(cumulativeTsnAck, advRecvWindowCredit, null, null);

                int offset = 16;
                if (numGapAckBlocks > 0)
                {
                    GapAckBlock[] gaps = new GapAckBlock[numGapAckBlocks];
                    for (int i = 0; i < numGapAckBlocks; i++)
                    {
                        // offsetPlus briefly holds each block's own byte count here; it is
                        // overwritten with the running total before returning.
                        gaps[i] = GapAckBlock.ParseBytes(bytes, offset, cumulativeTsnAck, out offsetPlus);
                        offset += offsetPlus;
                    }
                    ret.GapAckBlocks = gaps;
                }
                if (numDuplicateTsns > 0)
                {
                    long[] dups = new long[numDuplicateTsns];
                    for (int i = 0; i < numDuplicateTsns; i++)
                    {
                        dups[i] = Binary.FromBytes32(bytes, offset, false);
                        offset += 4;
                    }
                    ret.DuplicateTsns = dups;
                }

                // The reported total is measured from the chunk start: 16 plus the bytes the
                // blocks reported plus 4 per duplicate TSN.
                offsetPlus = offset;
                return ret;
            }
            catch (Exception)
            {
                // Any exception while reading yields null and offsetPlus 0 instead of propagating,
                // so callers must test for null.
                offsetPlus = 0;
                return null;
            }
        }
    }
}
