/*
 * Base for RTP header extension elements whose payload is a byte array, written in either the
 * one-byte or the two-byte extension form. The constructor and every assignment to Data run
 * Verify, so the chosen form's length limits are checked before FillBytes writes anything.
 * FillBytes writes the element header and then the data. The static ParseBytes reads the same
 * layout back into an id and a data array, which subclasses pass to their constructors.
 */
using System;

namespace VALMEBEX.BelneLio.Rtp
{
    abstract class HeaderDataDescription : HeaderExtensionElement
    {
        private byte[] _Data;

        /// <summary>
        /// Size on the wire is the data bytes plus the element header: one byte in one-byte form
        /// and two in two-byte form. For example, three data bytes give 4 or 5.
        /// </summary>
        public override int Length {
            get
            {
                var length = Data.Length;
                if (Form == HeaderExtensionForm.OneByte)
                {
                    length++;
                }
                else if (Form == HeaderExtensionForm.TwoByte)
                {
                    length += 2;
                }
                else
                {
                    throw new Exception($"Unrecognized header extension form.");
                }
                return length;
            }
        }
        public virtual byte[] Data { get { return _Data; } set { _Data = value; Verify(); } }

        private HeaderDataDescription(HeaderExtensionType type, HeaderExtensionForm form, int id)
        {
            Id = id;
            Type = type;
            Form = form;
        }

        /// <summary>
        /// Null is rejected here because Verify reads Data.Length.
        /// </summary>
        public HeaderDataDescription(HeaderExtensionType type, HeaderExtensionForm form, int id, byte[] data) : this(type, form, id)
        {
            if (data == null) { throw new Exception($"Data cannot be null."); }
            _Data = data;
            Verify();
        }
 
        /// <summary>
        /// One-byte form allows 1 to 16 bytes because its 4-bit length field stores length minus
        /// one. Two-byte form allows 0 to 255 bytes, and any other form throws.
        /// </summary>
        private void Verify()
        {
            var dataLength = Data.Length;
            if (Form == HeaderExtensionForm.OneByte)
            {
                if (dataLength < 1)
                {
                    throw new Exception($"Data length ({dataLength.ToString()}) is too short for one-byte header extension form (minimum 1 byte).");
                }
                if (dataLength > 16)
                {
                    throw new Exception($"Data length ({dataLength.ToString()}) is too long for one-byte header extension form (maximum 16 bytes).");
                }
            }
            else if (Form == HeaderExtensionForm.TwoByte)
            {
                if (dataLength > 255)
                {
                    throw new Exception($"Data length ({dataLength.ToString()}) is too long for two-byte header extension form (maximum 255 bytes).");
                }
            }
            else
            {
                throw new Exception($"Unrecognized header extension form.");
            }
        }
        internal override void FillBytes(DataBuffer buffer, int offset, out int bytesWritten)
        {
            var dataBytes = Data;
            if (Form == HeaderExtensionForm.OneByte)
            {
                // Id and length minus one share the first byte as two 4-bit fields, so 3 data
                // bytes are stored as 2 and 4 bytes are written in total.
                var length = dataBytes.Length - 1;
                buffer.Write4(Id, offset, 0);
                buffer.Write4(length, offset, 4);
                offset++;
                buffer.WriteBytes(dataBytes, offset);
                bytesWritten = dataBytes.Length + 1;
            }
            else
            {
                // Id and the unadjusted length each take a whole byte, so 3 data bytes write 5
                // bytes in total.
                var length = dataBytes.Length;
                buffer.Write8(Id, offset);
                offset++;
                buffer.Write8(length, offset);
                offset++;
                buffer.WriteBytes(dataBytes, offset);
                bytesWritten = dataBytes.Length + 2;
            }

        }

        /// <summary>
        /// bytesRead covers the header plus the data, so the caller can advance to the next
        /// element.
        /// </summary>
        protected static void ParseBytes(DataBuffer buffer, int offset, HeaderExtensionForm form, out int bytesRead, out int id, out byte[] data)
        {
            if (form == HeaderExtensionForm.OneByte)
            {
                id = buffer.Read4(offset, 0);
                var l = buffer.Read4(offset, 4);
                offset++;
                // Undoes the minus-one encoding: a stored 2 means 3 data bytes and a bytesRead of
                // 4.
                var length = l + 1;
                data = buffer.Subset(offset, length).ToArray();
                bytesRead = 1 + length;
            }
            else if (form == HeaderExtensionForm.TwoByte)
            {
                id = buffer.Read8(offset);
                offset++;
                var l = buffer.Read8(offset);
                offset++;
                var length = l;
                data = buffer.Subset(offset, length).ToArray();
                bytesRead = 2 + length;
            }
            else
            {
                throw new Exception($"Unrecognized header extension form.");
            }
        }
    }

    abstract class HeaderTextDescription : HeaderDataDescription
    {
        public string Text { get { return Utf8.Decode(Data); } }

        /// <summary>
        /// Elements built from text get id -1. The encoded bytes still pass through Verify, so text
        /// too long for the form throws.
        /// </summary>
        public HeaderTextDescription(HeaderExtensionType type, HeaderExtensionForm form, string text) : base(type, form, -1, Utf8.Encode(text)) { }

        public HeaderTextDescription(HeaderExtensionType type, HeaderExtensionForm form, int id, byte[] textUtf8) : base(type, form, id, textUtf8) { }
    }
}
