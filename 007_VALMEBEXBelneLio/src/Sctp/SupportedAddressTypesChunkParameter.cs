/*
 * Encodes and decodes the supported-address-types parameter, which lists 16-bit address type codes
 * after the 4-byte header.
 */
using System;

namespace VALMEBEX.BelneLio.Sctp
{
    class SupportedAddressTypesChunkParameter : TlvParameter
    {
        public int[] AddressTypes { get; set; }

        public SupportedAddressTypesChunkParameter(int[] addressTypes) : base()
        {
            Type = ParameterType.SupportedAddressTypes;
            AddressTypes = addressTypes;
        }

        public override byte[] GetBytes()
        {
            return GetBytes(this);
        }

        public static byte[] GetBytes(SupportedAddressTypesChunkParameter parameter)
        {
            ByteCollection collection = new ByteCollection();

            collection.AddRange(Binary.ToBytes16(ParameterType.SupportedAddressTypes, false));
            // The length is 4 plus 2 per type, before padding: two types give 8, and three give 10
            // with padding after.
            collection.AddRange(Binary.ToBytes16(4 + 2 * parameter.AddressTypes.Length, false));

            for (int i = 0; i < parameter.AddressTypes.Length; i++)
            {
                collection.AddRange(Binary.ToBytes16(parameter.AddressTypes[i], false));
            }

            Chunk.AddPadding(collection);

            return collection.ToArray();
        }

        public static SupportedAddressTypesChunkParameter ParseBytes(byte[] bytes, out int offsetPlus)
        {
            try
            {
                // The type count comes from the declared length. An odd value after removing the
                // header drops the last byte, so a length of 9 reads two types.
                int numAddresses = (Binary.FromBytes16(bytes, 2, false) - 4) / 2;
                int[] addressTypes = new int[numAddresses];

                for (int i = 0; i < numAddresses; i++)
                {
                    addressTypes[i] = Binary.FromBytes16(bytes, 4 + i * 2, false);
                }

                int length = Binary.FromBytes16(bytes, 2, false);
                // Bytes consumed include the padding that follows the parameter, while the count
                // above ignores it.
                offsetPlus = length + Chunk.CalculatePaddingBytes(length);
                return new SupportedAddressTypesChunkParameter(addressTypes);
            }
            catch (Exception)
            {
                Log.Debug("Could not read SupportedAddressTypesChunkParameter.");
                offsetPlus = 0;
                return null;
            }
        }
    }
}
