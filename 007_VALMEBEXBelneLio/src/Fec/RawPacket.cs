namespace VALMEBEX.BelneLio.Fec
{
    /// <summary>
    /// A packet as bytes: an RTP packet, or an FEC packet body.
    /// </summary>
    public class RawPacket
    {
        /// <summary>
        /// Gets or sets the bytes (may be longer than <see cref="Length"/>).
        /// </summary>
        public byte[] Data { get; set; }

        /// <summary>
        /// Gets or sets the number of bytes in use.
        /// </summary>
        public int Length { get; set; }

        /// <summary>
        /// Creates a zeroed packet of the given length.
        /// </summary>
        /// <param name="length">The length.</param>
        public RawPacket(int length)
            : this(new byte[length], length)
        {
        }

        /// <summary>
        /// Creates a packet over the given bytes.
        /// </summary>
        /// <param name="data">The bytes.</param>
        /// <param name="length">The number of bytes in use.</param>
        public RawPacket(byte[] data, int length)
        {
            Data = data;
            // The array is kept, not copied, so the caller and this packet share it.
            Length = length;
        }

        /// <summary>
        /// Gets the RTP sequence number (bytes 2-3).
        /// </summary>
        internal int RtpSequenceNumber
        {
            // A big-endian 16-bit value from 0 to 65535. Data must hold at least 4 bytes.
            get { return (Data[2] << 8) | Data[3]; }
        }

        /// <summary>
        /// Copies the first bytes of an array into a new packet.
        /// </summary>
        internal static RawPacket Copy(byte[] data, int length)
        {
            // The new array is exactly length bytes long, so Data.Length equals Length.
            var packet = new RawPacket(length);
            System.Buffer.BlockCopy(data, 0, packet.Data, 0, length);
            return packet;
        }
    }
}
