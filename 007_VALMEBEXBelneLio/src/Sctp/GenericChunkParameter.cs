/*
 * Keeps any TLV parameter in raw form: its type and the value bytes after the 4-byte header. It
 * serves for parameters read off the wire and, through ToGenericParameter, for turning a typed
 * parameter into this raw form by serializing it and reading it back.
 */
using System;

namespace VALMEBEX.BelneLio.Sctp
{
    class GenericChunkParameter : TlvParameter
    {
        public byte[] MeaningfulData { get; set; }

        public GenericChunkParameter(byte[] bytes) : base()
        {
            //read in first 4  bytes
            this.Type = Binary.FromBytes16(bytes, 0, false);
            int parameterLength = Binary.FromBytes16(bytes, 2, false);
            // The value size is the declared length minus the header; a declared length under 4
            // gives a negative size and throws.
            MeaningfulData = new byte[parameterLength - 4];
            BitAssistant.Copy(bytes, 4, MeaningfulData, 0, MeaningfulData.Length);
        }

        public override byte[] GetBytes()
        {
       
            return GetBytes(this);
        }

        public static byte[] GetBytes(GenericChunkParameter parameter)
        {
            ByteCollection byteCollection = new ByteCollection();

            byteCollection.AddRange(Binary.ToBytes16(parameter.Type, false));
            int length = 2 + 2 + parameter.MeaningfulData.Length;
            byteCollection.AddRange(Binary.ToBytes16(length, false));
            byteCollection.AddRange(parameter.MeaningfulData);
            // Pads to a multiple of four without counting the padding in the length field. Length
            // 7 gets 1 zero byte; length 8 gets none, because 4 - 0 = 4 is skipped.
            int padding = 4 - length % 4;
            if(padding != 4)
            {
                byteCollection.AddRange(new byte[padding]);
            }

            return byteCollection.ToArray();
        }

        public static GenericChunkParameter ParseBytes(byte[] bytes, out int offsetPlus)
        {

            try
            {
                // The whole buffer is reported as consumed, whatever the declared length says.
                offsetPlus = bytes.Length;
                return new GenericChunkParameter(bytes);
            }
            catch (Exception)
            {
                Log.Debug("Could not read SupportedExtensionsChunkParameter.");
                offsetPlus = 0;
                return null;
            }
        }

        public static GenericChunkParameter ToGenericParameter(TlvParameter parameter)
        {
            try
            {
                return new GenericChunkParameter(parameter.GetBytes());
            }
            catch (Exception)
            {
                Log.Debug("Could not read SupportedExtensionsChunkParameter.");
                return null;
            }
        }
    }
}
