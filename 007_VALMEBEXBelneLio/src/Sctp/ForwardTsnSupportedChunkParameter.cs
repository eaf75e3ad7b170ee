/*
 * Represents the forward-TSN-supported parameter, which has no value: it serializes to only a
 * 2-byte type and a length of 4.
 */
using System;

namespace VALMEBEX.BelneLio.Sctp
{
    class ForwardTsnSupportedChunkParameter : TlvParameter
    {
        /// <summary>
        /// The fixed length covers the 2-byte type plus the 2-byte length field and nothing else.
        /// </summary>
        int _length = 4;

        public ForwardTsnSupportedChunkParameter() : base()
        {
            Type = ParameterType.ForwardTsnSupportedParameter;
        }

        public override byte[] GetBytes()
        {
            return GetBytes(this);
        }

        public static byte[] GetBytes(ForwardTsnSupportedChunkParameter parameter)
        {
            ByteCollection collection = new ByteCollection();
            collection.AddRange(Binary.ToBytes16(ParameterType.ForwardTsnSupportedParameter, false));
            collection.AddRange(Binary.ToBytes16(parameter._length, false));

            return collection.ToArray();
        }

        public static ForwardTsnSupportedChunkParameter ParseBytes(byte[] bytes, out int offsetPlus)
        {
            try
            {
                // Parsing reads nothing from the buffer; it consumes 4 bytes and returns a new
                // instance whatever the input holds.
                offsetPlus = 4;
                return new ForwardTsnSupportedChunkParameter();
            }
            catch (Exception)
            {
                offsetPlus = 0;
                Log.Debug("Could not read ForwardTSNSupportedChunkParameter.");
                return null;
            }
        }
    }
}
