/*
 * Encodes and decodes the host-name address parameter, whose value is the host name as UTF-8
 * bytes.
 */
using System;

namespace VALMEBEX.BelneLio.Sctp
{
    class HostNameAddressChunkParameter : TlvParameter
    {
        public string HostName { get; set; }

        public HostNameAddressChunkParameter(string hostName) : base()
        {
            Type = ParameterType.HostNameAddress;
            HostName = hostName;
        }

        public override byte[] GetBytes()
        {
            return GetBytes(this);
        }

        public static byte[] GetBytes(HostNameAddressChunkParameter parameter)
        {
            ByteCollection collection = new ByteCollection();

            collection.AddRange(Binary.ToBytes16(ParameterType.HostNameAddress, false));

            byte[] hostNameBytes = System.Text.Encoding.UTF8.GetBytes(parameter.HostName);

            // The length counts the 4-byte header and the name bytes but not the padding appended
            // after them: a 4-byte name gives a length of 8.
            collection.AddRange(Binary.ToBytes16(hostNameBytes.Length + 4, false));

            collection.AddRange(hostNameBytes);

            Chunk.AddPadding(collection);

            return collection.ToArray();
        }

        public static HostNameAddressChunkParameter ParseBytes(byte[] bytes, out int offsetPlus)
        {
            try
            {
                int length = Binary.FromBytes16(bytes, 2, false);
                // Bytes consumed equal the declared length and exclude any padding that follows.
                offsetPlus = length;
                // Every byte between the header and the declared length is decoded, so anything
                // inside that span becomes part of the string.
                return new HostNameAddressChunkParameter(System.Text.Encoding.UTF8.GetString(bytes, 4, length - 4));
            }
            catch (Exception)
            {
                Log.Debug("Could not read HostNameAddressChunkParameter.");
                offsetPlus = 0;
                return null;
            }
        }
    }
}
