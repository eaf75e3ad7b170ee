using System;

namespace VALMEBEX.BelneLio.Fec
{
    partial class PacketMaskTable
    {
        public FecMaskType MaskType { get; private set; }

        public byte[][][] Table { get; private set; }

        // creates an instance of a packet mask table
        public PacketMaskTable(FecMaskType maskType, int numMediaPackets)
        {
            // select mask type
            MaskType = SelectMaskType(maskType, numMediaPackets);

            // select mask table
            Table = SelectMaskTable(MaskType);
        }

        private FecMaskType SelectMaskType(FecMaskType maskType, int numMediaPackets)
        {
            // Table specific
            if (numMediaPackets > RandomPacketMaskTable.Length)
            {
                // Checked before the type is inspected, so a Bursty request also fails once the
                // count exceeds the random table's length.
                throw new Exception("The number of media packets cannot exceed the table length.");
            }

            // Select type agnostic
            if (maskType == FecMaskType.Random)
            {
                return FecMaskType.Random; // We can always use random because if the user wants to use random, then the random table is always of proper size.
            }
            else if (maskType == FecMaskType.Bursty)
            {
                int n = BurstyPacketMaskTable.Length;
                // A Bursty request quietly falls back to Random when the bursty table has fewer
                // entries than media packets; callers should read MaskType, not assume their
                // choice held.
                if (numMediaPackets > n)
                {
                    return FecMaskType.Random;
                }
                else
                {
                    return FecMaskType.Bursty;
                }
            }
            else
            {
                throw new Exception("Could not select mask type. Invalid mask type.");
            }
        }

        /// <summary>
        /// Receives the resolved type, so the table always matches MaskType.
        /// </summary>
        private byte[][][] SelectMaskTable(FecMaskType maskType)
        {
            if (maskType == FecMaskType.Random)
            {
                return RandomPacketMaskTable;
            }
            else if (maskType == FecMaskType.Bursty)
            {
                return BurstyPacketMaskTable;
            }
            else
            {
                throw new Exception("Could not select mask table. Invalid mask type.");
            }
        }
    }
}
