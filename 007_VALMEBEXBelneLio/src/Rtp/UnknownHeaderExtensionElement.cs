/*
 * Holds an RTP header extension element whose ID has no registered handler, keeping its ID, form,
 * payload length and payload so it can be written back. ParseBytes reads such an element from a
 * buffer in either the one-byte or the two-byte header form. FillBytes writes the header and then
 * appends the payload.
 */
using System;
using System.Linq;

namespace VALMEBEX.BelneLio.Rtp
{
    internal class UnknownHeaderExtensionElement : HeaderExtensionElement
    {
        /// <summary>
        /// Payload length only; Length adds the one- or two-byte header.
        /// </summary>
        int _Length;

        public DataBuffer Payload { get; private set; }

        internal override void FillBytes(DataBuffer buffer, int offset, out int bytesWritten)            
        {
            // One-byte form: four bits of ID, then four bits of length minus one, so lengths run
            // from 1 to 16. The two-byte form uses a full byte for each.
            if (Form == HeaderExtensionForm.OneByte)
            {                
                buffer.Write4(Id, offset, 0);
                buffer.Write4(_Length - 1, offset, 4);
            }
            else
            {
                buffer.Write8(Id, offset);
                buffer.Write8(_Length, offset + 1);
            }
            buffer.Append(Payload);
            bytesWritten = Length;
        }

        public UnknownHeaderExtensionElement(HeaderExtensionForm form, int id, int length, DataBuffer payload)
        {
            Type = HeaderExtensionType.Unknown;
            Id = id;
            Form = form;
            _Length = length;
            Payload = payload;
        }

        public static UnknownHeaderExtensionElement ParseBytes(DataBuffer buf, int offset, HeaderExtensionForm form, out int bytesRead)
        {
            var headerSize = form == HeaderExtensionForm.OneByte ? 1 : 2;
            if (offset < 0 || offset + headerSize > buf.Length)
            {
                throw new Exception("RTP header extension element header exceeds the available data.");
            }
            // Example: a one-byte-form header holding ID 1 and a length field of 2 means a 3-byte
            // payload, so bytesRead is 4.
            var id = form == HeaderExtensionForm.OneByte ? buf.Read4(offset, 0) : buf.Read8(offset);
            var length = form == HeaderExtensionForm.OneByte ? buf.Read4(offset, 4) + 1 : buf.Read8(offset + 1);
            // Throws when the payload would run past the end of buf.
            if (length < 0 || length > buf.Length - offset - headerSize)
            {
                throw new Exception("RTP header extension element length exceeds the available data.");
            }
            var element = new UnknownHeaderExtensionElement(form, id, length, buf.Subset(offset + headerSize, length));

            Log.Debug($"RTP Header Extension processing: encountered not registered RTP extension header type {id.ToString()}.");

            bytesRead = (headerSize == 1) ? length + 1 : length + 2;

            return element;
        }

        public override int Length => _Length + (Form == HeaderExtensionForm.OneByte ? 1 : 2);
    }
}
