/*
 * Holds the 12-byte header that opens every SCTP packet and converts it to and from bytes. The
 * ports take two bytes each and the verification tag and checksum four bytes each, written and
 * read in the same order at offsets 0, 2, 4 and 8. The constructor without a checksum leaves it at
 * zero, and Checksum keeps a public setter so it can be replaced later.
 */
using System;

namespace VALMEBEX.BelneLio.Sctp
{
    internal class CommonHeader
    {
        /*     
         0                   1                   2                   3
         0 1 2 3 4 5 6 7 8 9 0 1 2 3 4 5 6 7 8 9 0 1 2 3 4 5 6 7 8 9 0 1
         +-- --+-- --+-- --+-- --+-- --+-- --+-- --+-- --+--
         |     Source Port Number        |    Destination Port Number    |
         +-- --+-- --+-- --+-- --+-- --+-- --+-- --+-- --+--
         |                      Verification Tag                              |
         +-- --+-- --+-- --+-- --+-- --+-- --+-- --+-- --+--
         |                            Checksum                                |
         +-- --+-- --+-- --+-- --+-- --+-- --+-- --+-- --+-- --+ 
             
        */

        public int SourcePortNumber { get; set; }
        public int DestinationPortNumber { get; set; }
        /// <summary>
        /// Kept as long because the tag is an unsigned 32-bit value whose upper half does not fit
        /// in an int.
        /// </summary>
        public long VerificationTag { get; set; }
        /// <summary>
        /// This is a spec-provided checksum term and is not intended for validation of data integrity. 
        /// </summary>
        public long Checksum { get; set; }


        public CommonHeader(int sourcePort, int destionationPort, long vTag, long checksum)
        {
            SourcePortNumber = sourcePort;
            DestinationPortNumber = destionationPort;
            VerificationTag = vTag;
            Checksum = checksum;
        }


        public CommonHeader(int sourcePort, int destionationPort, long vTag)
        {
            SourcePortNumber = sourcePort;
            DestinationPortNumber = destionationPort;
            VerificationTag = vTag;
            Checksum = 0;
        }


        public byte[] GetBytes()
        {
            //mind the endianness here... network bytes must be "big endian" - specifically the most significant byte first
            return GetBytes(this);
        }

        /// <summary>
        /// Always yields 12 bytes, which is already a multiple of four, so no padding is appended.
        /// </summary>
        public static byte[] GetBytes(CommonHeader header)
        {
            ByteCollection bytes = new ByteCollection();

            bytes.AddRange(Binary.ToBytes16(header.SourcePortNumber, false));
            bytes.AddRange(Binary.ToBytes16(header.DestinationPortNumber, false));
            bytes.AddRange(Binary.ToBytes32(header.VerificationTag, false));
            bytes.AddRange(Binary.ToBytes32(header.Checksum, false));

            return bytes.ToArray();
        }


        /// <summary>
        /// Reads only the first 12 bytes of the array it is given and reports 12 consumed; any
        /// exception during the reads yields null with offsetPlus 0.
        /// </summary>
        public static CommonHeader ParseBytes(byte[] bytes, out int offsetPlus)
        {
            try
            {
                CommonHeader temp;
                int tempSourcePortNumber;
                int tempDestinationPortNumber;
                long tempVerificationTag;
                long tempChecksum;

                tempSourcePortNumber = Binary.FromBytes16(bytes, 0, false);
                tempDestinationPortNumber = Binary.FromBytes16(bytes, 2, false);
                tempVerificationTag = Binary.FromBytes32(bytes, 4, false);
                tempChecksum = Binary.FromBytes32(bytes, 8, false);
                offsetPlus = 12;

                temp = new CommonHeader(tempSourcePortNumber, tempDestinationPortNumber, tempVerificationTag, tempChecksum);

                return temp;
            }
            catch (Exception)
            {
                offsetPlus = 0;
                return null;
            }
        }
    }
}
