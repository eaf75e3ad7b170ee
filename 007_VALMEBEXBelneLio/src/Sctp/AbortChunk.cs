/*
 * Serializes and parses an SCTP ABORT chunk. The chunk is a 4-byte header (type, a flags byte
 * carrying the reflected-tag bit, and a 16-bit total length) followed by any number of error
 * causes. GetBytes writes the header and causes, then splices in the length once the causes are
 * measured. ParseBytes reads causes until the declared length is used up and returns null on any
 * failure.
 */
using System;
using System.Collections.Generic;

namespace VALMEBEX.BelneLio.Sctp
{
    // +---------------+-----------+------------------+
    // | Type = 6      |ReservedT|C| Length = variable|
    // +---------------+-----------+------------------+
    // zero or more Error Causes
    class AbortChunk : ControlChunk
    {
        public bool VerificationTagReflected { get; set; }
        public ErrorCause[] ErrorCauses { get; set; }

        public AbortChunk(bool verificationTagReflected, ErrorCause[] errorCauses) : base()
        {
            // ABORT may not share a packet with DATA or SACK chunks, so both constructors clear
            // this flag.
            CanBundleWithDataAndSackChunks = false;
            Type = ChunkType.Abort;
            VerificationTagReflected = verificationTagReflected;
            ErrorCauses = errorCauses;
            Unrecognized = false;
        }

        public AbortChunk(bool verificationTagReflected) : base()
        {
            CanBundleWithDataAndSackChunks = false;
            Type = ChunkType.Abort;
            VerificationTagReflected = verificationTagReflected;
        }

        public override byte[] GetBytes()
        {
           return GetBytes(this);
        }

        public static byte[] GetBytes(AbortChunk chunk)
        {
            ByteCollection collection = new ByteCollection();

            collection.Add((byte)chunk.Type);
            // The flags byte is 0x01 when the tag is reflected and zero otherwise; no other flag
            // bits are written.
            collection.Add((byte)(chunk.VerificationTagReflected ? 0x01 : 0x00));

            // 4-byte initial offset
            int length = 4;

            if (chunk.ErrorCauses != null)
            {
                foreach (ErrorCause cause in chunk.ErrorCauses)
                {
                    length += cause.GetBytes().Length;
                    collection.AddRange(cause.GetBytes());
                }
            }

            // The length is inserted after the causes so it covers them; index 2 puts it right
            // after the type and flags bytes. Example: one 8-byte cause gives 4 + 8 = 12.
            collection.InsertRange(2, Binary.ToBytes16(length, false));

            return collection.ToArray();
        }

        public static AbortChunk ParseBytes(byte[] bytes, out int offsetPlus)
        {
            try
            {
                // Only the exact value 0x01 reads as reflected, so a flags byte with other bits
                // also set reads as not reflected.
                bool vtrFlag = bytes[1] == 0x01;

                int length = Binary.FromBytes16(bytes, 2, false);
                if (length == 4)
                {
                    // no error causes
                    offsetPlus = 4;
                    return new AbortChunk(vtrFlag);
                }
                else
                {
                    // parse error causes out
                    int offset = 4;

                    List<ErrorCause> cList = new List<ErrorCause>();
                    // Each cause reports the bytes it consumed, which advances the offset. If any
                    // cause fails to parse, the whole chunk is rejected with null and zero
                    // consumed.
                    while (offset < length)
                    {
                        int cOffset = 0;
                        ErrorCause cause = ErrorCause.ParseBytes(bytes, offset, out cOffset);
                        if (cause == null)
                        {
                            offsetPlus = 0;
                            return null;
                        }
                        else
                        {
                            offset += cOffset;
                            cList.Add(cause);
                        }
                    }

                    offsetPlus = offset;
                    return new AbortChunk(vtrFlag, cList.ToArray());
                }

            }
            catch (Exception)
            {
                offsetPlus = 0;
                return null;
            }
        }
    }
}
