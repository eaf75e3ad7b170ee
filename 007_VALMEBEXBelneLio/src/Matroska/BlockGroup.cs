/*
 * Parses and writes a Matroska BlockGroup: one Block plus optional reference block values,
 * duration and discard padding, each stored as a signed integer. Parsing keeps references in the
 * order they appear and skips BlockAdditions. Writing emits the Block first and returns null when
 * no Block is set.
 */
namespace VALMEBEX.BelneLio.Matroska
{
    /**
     * @ignore
     */
    public class BlockGroup : Element
    {
        public static byte[] EbmlId
        {
            get
            {
                return new byte[] { 0xA0 };
            }
        }

        public override byte[] Id
        {
            get
            {
                return EbmlId;
            }
        }

        private static byte[] ReferenceBlockId = new byte[] { 0xFB };
        private static byte[] BlockDurationId = new byte[] { 0x9B };
        private static byte[] DiscardPaddingId = new byte[] { 0x75, 0xA2 };

        public Block Block
        {
            get;
            set;
        }

        public long[] ReferenceBlocks
        {
            get;
            set;
        }

        public long? BlockDuration
        {
            get;
            set;
        }

        public long? DiscardPadding
        {
            get;
            set;
        }

        public BlockGroup()
        { }

        /// <summary>
        /// Walks child elements until the buffer is consumed. Repeated ReferenceBlock children are
        /// collected in a list, while a later Block, BlockDuration or DiscardPadding child replaces
        /// an earlier one.
        /// </summary>
        public BlockGroup(byte[] bytes)
        {
            System.Collections.Generic.List<long> referenceBlocks = new System.Collections.Generic.List<long>();

            int index = 0;
            while (index < bytes.Length)
            {
                byte[] id = ReadId(bytes, index, out index);
                byte[] value = ReadValue(bytes, index, out index);

                if (Compare(id, Block.EbmlId))
                {
                    Block = new Block(value);
                }
                else if (Compare(id, BlockAdditions.EbmlId))
                {
                }
                else if (Compare(id, ReferenceBlockId))
                {
                    referenceBlocks.Add(ReadSignedInteger(value));
                }
                else if (Compare(id, BlockDurationId))
                {
                    BlockDuration = ReadSignedInteger(value);
                }
                else if (Compare(id, DiscardPaddingId))
                {
                    DiscardPadding = ReadSignedInteger(value);
                }
                else if (!Compare(id, EbmlCrc32.EbmlId) && !Compare(id, EbmlVoid.EbmlId))
                {
                    Log.Warn("Unrecognized ID in MatroskaBlockGroup: " + BitAssistant.GetHexString(id));
                }
            }

            // ReferenceBlocks stays null when none were found, and GetInnerBytes then writes no
            // references.
            if (referenceBlocks.Count > 0)
            {
                long[] blockIndexes = new long[referenceBlocks.Count];
                for (int i = 0; i < referenceBlocks.Count; i++)
                {
                    blockIndexes[i] = referenceBlocks[i];
                }
                ReferenceBlocks = blockIndexes;
            }
        }

        protected override byte[] GetInnerBytes()
        {
            if (Block == null)
            {
                return null;
            }

            var stream = new ByteOutputStream();

            stream.WriteBuffer(Block.GetBytes());

            if (ReferenceBlocks != null)
            {
                foreach (var referenceBlock in ReferenceBlocks)
                {
                    WriteSignedInteger(referenceBlock, ReferenceBlockId, stream);
                }
            }

            if (BlockDuration != null)
            {
                WriteSignedInteger((long)BlockDuration, BlockDurationId, stream);
            }

            if (DiscardPadding != null)
            {
                WriteSignedInteger((long)DiscardPadding, DiscardPaddingId, stream);
            }

            return stream.ToArray();
        }
    }
}
