/*
 * Represents an ERROR chunk as a sequence of error causes. Serialization writes the four-byte
 * header followed by each cause's bytes and adds no padding; parsing reads causes one after
 * another until the declared length is reached.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace VALMEBEX.BelneLio.Sctp
{
    internal class ErrorChunk : ControlChunk
    {
        public ErrorCause[] ErrorCauses { get; set; }

        public ErrorChunk(ErrorCause[] errorCauses)
        {
            CanBundleWithDataAndSackChunks = false;
            Type = ChunkType.Error;
            ErrorCauses = errorCauses;
            Unrecognized = false;
        }

        public override byte[] GetBytes()
        {
            return GetBytes(this);
        }

        public static byte[] GetBytes(ErrorChunk chunk)
        {
            ByteCollection bytes = new ByteCollection();

            bytes.Add((byte)chunk.Type);
            bytes.Add(0x00);

            for (int i = 0; i < chunk.ErrorCauses.Length; i++)
                bytes.AddRange(chunk.ErrorCauses[i].GetBytes());

            // The inserted length counts the type, the flags, all causes and the length field
            // itself.
            bytes.InsertRange(2, Binary.ToBytes16(bytes.Count + 2, false));

            return bytes.ToArray();
        }

        public static ErrorChunk ParseBytes(byte[] bytes, out int offsetPlus)
        {
            try
            {
                int length = Binary.FromBytes16(bytes, 2, false);

                int offset = 4;

                List<ErrorCause> errorCauses = new List<ErrorCause>();

                // Stops once the offset reaches or passes the declared length; with length 12 and
                // one cause reporting 8 bytes, the loop runs once and offsetPlus ends at 12.
                while (offset < length)
                {
                    var tempError = ErrorCause.ParseBytes(bytes, offset, out offsetPlus);

                    if (tempError == null)
                    {
                        // A single unreadable cause discards the whole chunk.
                        offsetPlus = 0;
                        return null;
                    }
                    else
                    {
                        offset += offsetPlus;
                        errorCauses.Add(tempError);
                    }
                }

                offsetPlus = offset;

                ErrorChunk temp = new ErrorChunk(errorCauses.ToArray());

                return temp;
            }
            catch (Exception)
            {
                offsetPlus = 0;
                Log.Warn("Could not parse SCTP Error chunk");
                return null;
            }
        }
    }
}
