/*
 * Parses and writes a Matroska Cluster: its timecode, optional position and previous size, and any
 * BlockGroups and SimpleBlocks. Block timecodes are relative to the cluster's timecode. Merge
 * relies on this when it moves another cluster's blocks into this one and interleaves both lists
 * by timecode.
 */
namespace VALMEBEX.BelneLio.Matroska
{
    /**
     * @ignore
     */
    public class Cluster : Element
    {
        public static byte[] EbmlId
        {
            get
            {
                return new byte[] { 0x1F, 0x43, 0xB6, 0x75 };
            }
        }

        public override byte[] Id
        {
            get
            {
                return EbmlId;
            }
        }

        private static byte[] TimecodeId = new byte[] { 0xE7 };
        private static byte[] PositionId = new byte[] { 0xA7 };
        private static byte[] PrevSizeId = new byte[] { 0xAB };

        public long Timecode
        {
            get;
            set;
        }

        public long? Position
        {
            get;
            set;
        }

        public long? PrevSize
        {
            get;
            set;
        }

        public BlockGroup[] BlockGroups
        {
            get;
            set;
        }

        public SimpleBlock[] SimpleBlocks
        {
            get;
            set;
        }

        public static long DefaultTimecode
        {
            get
            {
                return 0;
            }
        }

        public Cluster()
        {
        }

        /// <summary>
        /// Reads children until the buffer ends or ReadId returns null. A block list becomes an
        /// array only when it is non-empty, so a block kind that is absent stays null.
        /// </summary>
        public Cluster(byte[] bytes)
            : this()
        {
            var blockGroups = new System.Collections.Generic.List<BlockGroup>();
            var simpleBlocks = new System.Collections.Generic.List<SimpleBlock>();

            int index = 0;
            while (index < bytes.Length)
            {
                byte[] id = ReadId(bytes, index, out index);
                if (id == null)
                {
                    break;
                }
                byte[] value = ReadValue(bytes, index, out index);

                if (Compare(id, TimecodeId))
                {
                    Timecode = ReadUnsignedInteger(value);
                }
                else if (Compare(id, PositionId))
                {
                    Position = ReadUnsignedInteger(value);
                }
                else if (Compare(id, PrevSizeId))
                {
                    PrevSize = ReadUnsignedInteger(value);
                }
                else if (Compare(id, BlockGroup.EbmlId))
                {
                    blockGroups.Add(new BlockGroup(value));
                }
                else if (Compare(id, SimpleBlock.EbmlId))
                {
                    simpleBlocks.Add(new SimpleBlock(value));
                }
                else if (!Compare(id, EbmlCrc32.EbmlId) && !Compare(id, EbmlVoid.EbmlId))
                {
                    Log.Warn("Unrecognized ID in MatroskaCluster: " + BitAssistant.GetHexString(id));
                }
            }

            if (blockGroups.Count > 0)
            {
                BlockGroups = blockGroups.ToArray();
            }
            if (simpleBlocks.Count > 0)
            {
                SimpleBlocks = simpleBlocks.ToArray();
            }
        }

        /// <summary>
        /// The timecode is always written, even 0. Position and previous size are written only when
        /// set. All BlockGroups are written before all SimpleBlocks.
        /// </summary>
        protected override byte[] GetInnerBytes()
        {
            ByteOutputStream stream = new ByteOutputStream();

            WriteUnsignedInteger(Timecode, TimecodeId, stream);

            if (Position != null)
            {
                WriteUnsignedInteger((long)Position, PositionId, stream);
            }

            if (PrevSize != null)
            {
                WriteUnsignedInteger((long)PrevSize, PrevSizeId, stream);
            }

            if (BlockGroups != null)
            {
                foreach (var blockGroup in BlockGroups)
                {
                    stream.WriteBuffer(blockGroup.GetBytes());
                }
            }

            if (SimpleBlocks != null)
            {
                foreach (var simpleBlock in SimpleBlocks)
                {
                    stream.WriteBuffer(simpleBlock.GetBytes());
                }
            }

            return stream.ToArray();
        }

        /// <summary>
        /// Combines another cluster's blocks into this one, and a null argument changes nothing.
        /// The incoming blocks are first shifted by the difference between the two cluster
        /// timecodes, which also changes them inside the other cluster. Each block kind is then
        /// merged in timecode order. When this cluster has none of a kind, it takes the other
        /// cluster's array itself. The result is in order only if both inputs were.
        /// </summary>
        public void Merge(Cluster cluster)
        {
            if (cluster != null)
            {
                if (cluster.BlockGroups != null)
                {
                    foreach (var blockGroup in cluster.BlockGroups)
                    {
                        // Example: with this cluster at 1000 and the other at 1500, an incoming
                        // block at 20 becomes 520, relative to this cluster. Every incoming
                        // BlockGroup must have a Block.
                        blockGroup.Block.Timecode += (int)(cluster.Timecode - Timecode);
                    }
                }
                if (cluster.SimpleBlocks != null)
                {
                    foreach (var simpleBlock in cluster.SimpleBlocks)
                    {
                        simpleBlock.Timecode += (int)(cluster.Timecode - Timecode);
                    }
                }

                if (BlockGroups == null)
                {
                    BlockGroups = cluster.BlockGroups;
                }
                else if (cluster.BlockGroups != null)
                {
                    // Two-pointer merge: each step takes the smaller timecode, a tie goes to this
                    // cluster's block, and once one side runs out the rest of the other is copied.
                    // For example, own blocks at 0 and 40 with incoming blocks at 20 and 40 give
                    // 0, 20, 40 (own), 40 (incoming).
                    var blockGroups = new System.Collections.Generic.List<BlockGroup>();
                    int index = 0;
                    int inputIndex = 0;
                    while (index < BlockGroups.Length || inputIndex < cluster.BlockGroups.Length)
                    {
                        BlockGroup blockGroup = null;
                        BlockGroup inputBlockGroup = null;
                        if (index < BlockGroups.Length)
                        {
                            blockGroup = BlockGroups[index];
                        }
                        if (inputIndex < cluster.BlockGroups.Length)
                        {
                            inputBlockGroup = cluster.BlockGroups[inputIndex];
                        }
                        if (blockGroup != null && inputBlockGroup != null)
                        {
                            if (blockGroup.Block.Timecode <= inputBlockGroup.Block.Timecode)
                            {
                                blockGroups.Add(blockGroup);
                                index++;
                            }
                            else
                            {
                                blockGroups.Add(inputBlockGroup);
                                inputIndex++;
                            }
                        }
                        else if (blockGroup != null)
                        {
                            blockGroups.Add(blockGroup);
                            index++;
                        }
                        else if (inputBlockGroup != null)
                        {
                            blockGroups.Add(inputBlockGroup);
                            inputIndex++;
                        }
                    }
                    BlockGroups = blockGroups.ToArray();
                }

                if (SimpleBlocks == null)
                {
                    SimpleBlocks = cluster.SimpleBlocks;
                }
                else if (cluster.SimpleBlocks != null)
                {
                    // The same ordered merge as for BlockGroups, comparing SimpleBlock timecodes.
                    var simpleBlocks = new System.Collections.Generic.List<SimpleBlock>();
                    int index = 0;
                    int inputIndex = 0;
                    while (index < SimpleBlocks.Length || inputIndex < cluster.SimpleBlocks.Length)
                    {
                        SimpleBlock simpleBlock = null;
                        SimpleBlock inputSimpleBlock = null;
                        if (index < SimpleBlocks.Length)
                        {
                            simpleBlock = SimpleBlocks[index];
                        }
                        if (inputIndex < cluster.SimpleBlocks.Length)
                        {
                            inputSimpleBlock = cluster.SimpleBlocks[inputIndex];
                        }
                        if (simpleBlock != null && inputSimpleBlock != null)
                        {
                            if (simpleBlock.Timecode <= inputSimpleBlock.Timecode)
                            {
                                simpleBlocks.Add(simpleBlock);
                                index++;
                            }
                            else
                            {
                                simpleBlocks.Add(inputSimpleBlock);
                                inputIndex++;
                            }
                        }
                        else if (simpleBlock != null)
                        {
                            simpleBlocks.Add(simpleBlock);
                            index++;
                        }
                        else if (inputSimpleBlock != null)
                        {
                            simpleBlocks.Add(inputSimpleBlock);
                            inputIndex++;
                        }
                    }
                    SimpleBlocks = simpleBlocks.ToArray();
                }
            }
        }
    }
}
