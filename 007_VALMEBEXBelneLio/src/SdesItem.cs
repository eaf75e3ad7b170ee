using System;
using System.Text;

namespace VALMEBEX.BelneLio
{
    /// <summary>
    /// An RTCP SDES item: type (8 bits), length (8 bits), UTF-8 text.
    /// </summary>
    public class SdesItem
    {
        /// <summary>
        /// The length of the item header (type and length) in bytes.
        /// </summary>
        public static int FixedHeaderLength { get { return 2; } }

        /// <summary>
        /// Gets the data buffer of the item.
        /// </summary>
        public DataBuffer DataBuffer { get; private set; }

        /// <summary>
        /// Gets the item type (see <see cref="SdesItemType"/>).
        /// </summary>
        public int Type { get { return DataBuffer.Read8(0); } }

        /// <summary>
        /// Gets the length of the text in bytes.
        /// </summary>
        public int TextLength { get { return DataBuffer.Read8(1); } }

        /// <summary>
        /// Gets the text of the item.
        /// </summary>
        public string Text { get { return TextLength == 0 ? string.Empty : DataBuffer.ReadUtf8String(FixedHeaderLength, TextLength); } }

        /// <summary>
        /// Creates an item over the given data buffer.
        /// </summary>
        /// <param name="dataBuffer">The data buffer (type, length, text).</param>
        public SdesItem(DataBuffer dataBuffer)
        {
            // The buffer must hold the header and the declared text. Extra bytes after the text
            // are allowed and never read.
            if (dataBuffer == null || dataBuffer.Length < FixedHeaderLength || dataBuffer.Length < FixedHeaderLength + dataBuffer.Read8(1))
            {
                throw new Exception("Data buffer for SDES item is too short.");
            }
            DataBuffer = dataBuffer;
        }

        /// <summary>
        /// Creates an item.
        /// </summary>
        /// <param name="type">The item type.</param>
        /// <param name="text">The text (at most 255 UTF-8 bytes).</param>
        public SdesItem(int type, string text)
        {
            // A null text gives an item whose text length is zero.
            var bytes = Encoding.UTF8.GetBytes(text ?? string.Empty);
            // The length octet holds at most 255. The limit counts UTF-8 bytes, so 128 two-byte
            // characters (256 bytes) are rejected.
            if (bytes.Length > 255)
            {
                throw new Exception("SDES item text cannot exceed 255 bytes.");
            }
            DataBuffer = DataBuffer.Allocate(FixedHeaderLength + bytes.Length);
            DataBuffer.Write8(type, 0);
            DataBuffer.Write8(bytes.Length, 1);
            DataBuffer.WriteBytes(bytes, FixedHeaderLength);
        }
    }
}
