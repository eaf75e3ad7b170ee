/*
 * Encodes and decodes the supported-extensions parameter, whose value is a list of chunk type
 * codes, one byte each.
 */
using System;

namespace VALMEBEX.BelneLio.Sctp
{
    class SupportedExtensionsChunkParameter : TlvParameter
    {
        public byte[] SupportedChunkExtensions { get; set; }

        public SupportedExtensionsChunkParameter(byte[] extensions) : base()
        {
            Type = ParameterType.SupportedExtensionsParameter;
            this.SupportedChunkExtensions = extensions;
        }

        public override byte[] GetBytes()
        {
            return GetBytes(this);
        }

        public static byte[] GetBytes(SupportedExtensionsChunkParameter parameter)
        {
            ByteCollection collection = new ByteCollection();
            collection.AddRange(Binary.ToBytes16(parameter.Type, false));
            // The length counts the header plus one byte per extension, excluding padding: three
            // extensions give 7.
            int length = 2 + 2 + parameter.SupportedChunkExtensions.Length;
            collection.AddRange(Binary.ToBytes16(length, false));
            collection.AddRange(parameter.SupportedChunkExtensions);
            Chunk.AddPadding(collection);
            return collection.ToArray();
        }

        public static SupportedExtensionsChunkParameter ParseBytes(byte[] bytes, out int offsetPlus)
        {
            try
            {
                int length = Binary.FromBytes16(bytes, 2, false);
                // The extension list is exactly the declared length minus 4; a length below 4
                // throws and yields null with zero consumed.
                byte[] extensionBytes = new byte[length - 4];
                BitAssistant.Copy(bytes, 4, extensionBytes, 0, extensionBytes.Length);
                int paddingBytes = Chunk.CalculatePaddingBytes(length);
                // Bytes consumed include padding, so they can exceed the length field that is read
                // here.
                offsetPlus = length + paddingBytes;
                return new SupportedExtensionsChunkParameter(extensionBytes);
            }
            catch (Exception)
            {
                Log.Debug("Could not read SupportedExtensionsChunkParameter.");
                offsetPlus = 0;
                return null;
            }
        }
    }
}
