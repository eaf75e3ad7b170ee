/*
 * Parses and serializes a Matroska Block body: a variable-length track number, a two-byte timecode
 * relative to its cluster, a flags byte, and the frame data. BlockFlags names the flag byte
 * values. A block whose flags equal one of the three lacing values produces no body.
 */
namespace VALMEBEX.BelneLio.Matroska
{
    /**
     * @ignore
     */
    public class Block : Element
    {
        public static byte[] EbmlId
        {
            get
            {
                return new byte[] { 0xA1 };
            }
        }

        public override byte[] Id
        {
            get
            {
                return EbmlId;
            }
        }

        public long TrackNumber
        {
            get;
            set;
        }

        public int Timecode
        {
            get;
            set;
        }

        public byte Flags
        {
            get;
            set;
        }

        public byte[] Data
        {
            get;
            set;
        }

        public Block()
        { }

        /// <summary>
        /// Reads the fields in wire order. Data stays null when nothing follows the flags byte, for
        /// example in a four-byte input with a one-byte track number.
        /// </summary>
        public Block(byte[] bytes)
        {
            int index = 0;
            TrackNumber = ReadVariableInteger(bytes, index, out index);

            Timecode = Binary.FromBytes16(bytes, index, false);
            index += 2;

            Flags = (byte)Binary.FromBytes8(bytes, index);
            index++;

            if (index < bytes.Length)
            {
                Data = BitAssistant.SubArray(bytes, index);
            }
        }

        protected override byte[] GetInnerBytes()
        {
            // Flags must equal one of these three values exactly; such a block returns null
            // instead of bytes.
            if (Flags == BlockFlags.EbmlLacing || Flags == BlockFlags.FixedSizeLacing || Flags == BlockFlags.XiphLacing)
            {
                // lacing not currently supported
                return null;
            }

            ByteOutputStream stream = new ByteOutputStream();

            WriteVariableInteger(TrackNumber, stream);

            stream.WriteBuffer(Binary.ToBytes16(Timecode, false));

            stream.WriteBuffer(Binary.ToBytes8(Flags));

            if (Data != null)
            {
                stream.WriteBuffer(Data);
            }

            return stream.ToArray();
        }
    }

    /**
     * @ignore
     */
    public class BlockFlags
    {
        public static byte NoLacing
        {
            get
            {
                return 0x00;
            }
        }

        public static byte XiphLacing
        {
            get
            {
                return 0x01;
            }
        }

        public static byte EbmlLacing
        {
            get
            {
                return 0x11;
            }
        }

        public static byte FixedSizeLacing
        {
            get
            {
                return 0x10;
            }
        }

        public static byte Invisible
        {
            get
            {
                return 0x08;
            }
        }
    }
}
