/*
 * Represents a SHUTDOWN COMPLETE chunk whose only field is the flags byte, written as 1 when
 * VerificationTagReflected is set and 0 otherwise, between the type and the length of 4.
 */
using System;

namespace VALMEBEX.BelneLio.Sctp
{
    internal class ShutdownCompleteChunk : ControlChunk
    {
        public ShutdownCompleteChunk(bool verificationTagReflected)
        {
            CanBundleWithDataAndSackChunks = false;
            Type = ChunkType.ShutdownComplete;
            VerificationTagReflected = verificationTagReflected;
            Unrecognized = false;
        }

        public bool VerificationTagReflected { get; set; }

        public override byte[] GetBytes()
        {
            return GetBytes(this);
        }

        public static byte[] GetBytes(ShutdownCompleteChunk chunk)
        {
            var bytes = new ByteCollection();
            bytes.Add((byte)chunk.Type);
            bytes.Add((byte)(chunk.VerificationTagReflected ? 1 : 0));
            // Only two bytes precede this, so inserting at index 2 appends the length.
            bytes.InsertRange(2, Binary.ToBytes16(4));

            return bytes.ToArray();
        }

        public static ShutdownCompleteChunk ParseBytes(byte[] bytes, out int offsetPlus)
        {
            try
            {
                // Only a flags byte exactly equal to 1 sets the flag; any other value, including 1
                // combined with other bits, reads as false. An array too short to index yields
                // null with offsetPlus 0.
                bool verificationTagReflected = bytes[1] == 1 ? true : false;

                offsetPlus = 4;
                return new ShutdownCompleteChunk(verificationTagReflected);
            }
            catch (Exception ex)
            {
                offsetPlus = 0;
                return null;
            }
        }
    }
}
