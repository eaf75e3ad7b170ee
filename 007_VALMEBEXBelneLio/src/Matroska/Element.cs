namespace VALMEBEX.BelneLio.Matroska
{
    /// <summary>
    /// An element that can be represented as EBML.
    /// </summary>
    public abstract class Element
    {
        /// <summary>
        /// The element ID.
        /// </summary>
        public abstract byte[] Id { get; }

        /// <summary>
        /// Whether or not to write default values as part of the element.
        /// </summary>
        public bool WriteDefaultValues { get; set; }

        /// <summary>
        /// The length of the size.
        /// </summary>
        public int SizeLength { get; set; }

        /// <summary>
        /// The length of this element.
        /// </summary>
        public int Length { get; private set; }

        /// <summary>
        /// The size of this element.
        /// </summary>
        public int Size { get; private set; }

        /// <summary>
        /// Entry n is 2^(7n) - 1, the all-ones value of an n-byte size whose 7n data bits follow
        /// the marker. All-ones is kept out of written sizes because ReadValue takes it to mean an
        /// unknown size. Example: entry 1 is 127 and entry 2 is 16383.
        /// </summary>
        private static long[] DataBitsMask = new long[]
        {
            (BitAssistant.LeftShiftLong(1L, 0) - 1),
            (BitAssistant.LeftShiftLong(1L, 7) - 1),
            (BitAssistant.LeftShiftLong(1L, 14) - 1),
            (BitAssistant.LeftShiftLong(1L, 21) - 1),
            (BitAssistant.LeftShiftLong(1L, 28) - 1),
            (BitAssistant.LeftShiftLong(1L, 35) - 1),
            (BitAssistant.LeftShiftLong(1L, 42) - 1),
            (BitAssistant.LeftShiftLong(1L, 49) - 1),
            (BitAssistant.LeftShiftLong(1L, 56) - 1)
        };

        /// <summary>
        /// The number of nanoseconds per tick.
        /// </summary>
        private static int TicksPerNano = 100;

        /// <summary>
        /// The Date that matches 0 bytes.
        /// </summary>
        private static System.DateTime RelativeDateUtc = new System.DateTime(2001, 01, 01, 0, 0, 0, System.DateTimeKind.Utc);

        /// <summary>
        /// Gets the bytes.
        /// </summary>
        /// <returns>The byte array.</returns>
        public byte[] GetBytes()
        {
            // temporarily disable size parsing in children
            var sizeLength = SizeLength;
            // Fields written by this element's GetInnerBytes go through Write, which uses
            // SizeLength. Zeroing it gives those fields minimal size encodings. Restoring it
            // before the Write below applies the fixed width only to this element's own size.
            SizeLength = 0;

            // get the inner bytes
            byte[] bytes = GetInnerBytes();

            // put the sizeLength back
            SizeLength = sizeLength;

            // write
            var stream = new ByteOutputStream();
            // Size is the payload byte count. Length, set after writing, also counts the ID and
            // size bytes. Example: a 2-byte ID, 10 payload bytes and a 1-byte size give Size 10
            // and Length 13.
            Size = bytes.Length;
            Write(bytes, Id, stream);

            // store the length
            Length = stream.Size;

            // return the bytes
            return stream.ToArray();
        }

        /// <summary>
        /// Gets the inner bytes.
        /// </summary>
        /// <returns>The inner bytes.</returns>
        protected abstract byte[] GetInnerBytes();

        /// <summary>
        /// Serializes a variable integer length value.
        /// </summary>
        /// <param name="value">The value.</param>
        public static byte[] SerializeVariableInteger(long value)
        {
            return SerializeVariableInteger(value, 0);
        }

        /// <summary>
        /// Serializes a variable integer length value.
        /// </summary>
        /// <param name="value">The value.</param>
        /// <param name="length">The length.</param>
        public static byte[] SerializeVariableInteger(long value, int length)
        {
            // Adapted from: libnestegg/halloc/src/hvint.c hvint_serialize_cb

            if (length == 0)
            {
                length = 1;
                // This picks the smallest length whose all-ones value still exceeds the value.
                // Example: 126 takes 1 byte and 127 takes 2. Values of 2^56 - 1 and above run past
                // the table and throw.
                while (DataBitsMask[length] <= value)
                {
                    length++;
                }
            }

            // The marker bit sits just above the 7 x length data bits. Example: 127 with length 2
            // becomes 0x407F, written as 40 7F; 5 with length 4 is written as 10 00 00 05.
            long mask = BitAssistant.LeftShiftLong(1L, 7 * length);
            long val = (value | mask);

            var buff = new byte[length];
            long tmp = val;
            // Bytes are filled from the end, so the output is big-endian.
            for (int i = length - 1; i >= 0; i--)
            {
                buff[i] = (byte)(tmp & 0xFF);
                tmp = BitAssistant.RightShiftLong(tmp, 8);
            }

            return buff;
        }

        /// <summary>
        /// Writes a variable integer length value.
        /// </summary>
        /// <param name="value">The variable integer length value to write.</param>
        /// <param name="stream">The stream to write the variable integer length value to.</param>
        protected void WriteVariableInteger(long value, ByteOutputStream stream)
        {
            WriteVariableInteger(value, stream, 0);
        }

        /// <summary>
        /// Writes a variable integer length value.
        /// </summary>
        /// <param name="value">The variable integer length value to write.</param>
        /// <param name="stream">The stream to write the variable integer length value to.</param>
        /// <param name="length">The length.</param>
        protected void WriteVariableInteger(long value, ByteOutputStream stream, int length)
        {
            // Adapted from: libnestegg/halloc/src/hvint.c hvint_serialize_cb

            byte[] buff = SerializeVariableInteger(value, length);
            stream.WriteBuffer(buff, 0, buff.Length);
        }

        /// <summary>
        /// Reads a variable integer length value.
        /// </summary>
        /// <param name="bytes">The bytes.</param>
        /// <param name="offset">The offset.</param>
        /// <param name="offsetPlus">The plus offset.</param>
        public static long ReadVariableInteger(byte[] bytes, int offset, out int offsetPlus)
        {
            long value = 0;
            int length = 0;

            byte first = bytes[offset];

            // The number of leading zero bits in the first byte gives the length. Only markers in
            // the top four bits are decoded; any other first byte gives 0 with offsetPlus equal to
            // offset.
            if ((first & 0x80) == 0x80)
            {
                length = 1;
                value = bytes[offset] & 0x7F;
            }
            else if ((first & 0xC0) == 0x40)
            {
                length = 2;

                var buff = BitAssistant.SubArray(bytes, offset, length);
                // The marker bit is cleared on a copy, so bytes is left unchanged. Example: 40 7F
                // reads as 127.
                buff[0] &= 0x3F;

                value = Binary.FromBytes16(buff, 0, false);
            }
            else if ((first & 0xE0) == 0x20)
            {
                length = 3;

                var buff = BitAssistant.SubArray(bytes, offset, length);
                buff[0] &= 0x1F;

                value = Binary.FromBytes24(buff, 0, false);
            }
            else if ((first & 0xF0) == 0x10)
            {
                length = 4;

                var buff = BitAssistant.SubArray(bytes, offset, length);
                buff[0] &= 0x0F;

                value = Binary.FromBytes32(buff, 0, false);
            }

            offsetPlus = offset + length;
            return value;
        }

        /// <summary>
        /// Writes an unsigned integer value.
        /// </summary>
        /// <param name="value">The value to write.</param>
        /// <param name="id">The EBML ID.</param>
        /// <param name="stream">The stream to write the value to.</param>
        protected void WriteUnsignedInteger(long value, byte[] id, ByteOutputStream stream)
        {
            // Adapted from: libnestegg/halloc/src/hvint.c hvint_serialize_cb

            int length = 0;
            // Each pass adds one byte while the value has bits at or above bit 8 x length, and
            // length stops at 8. Example: 0x1234 gives 12 34. A value of 0 gives an empty payload,
            // which ReadUnsignedInteger reads back as 0.
            long mask = long.MaxValue;
            while ((value & mask) != 0 && length < 8)
            {
                length++;
                mask = BitAssistant.LeftShiftLong(mask, 8);
            }
            var buff = new byte[length];

            long tmp = value;
            for (int i = length - 1; i >= 0; i--)
            {
                buff[i] = (byte)(tmp & 0xFF);
                tmp = BitAssistant.RightShiftLong(tmp, 8);
            }

            Write(buff, id, stream);
        }

        /// <summary>
        /// Reads an unsigned integer value.
        /// </summary>
        /// <param name="value">The byte array.</param>
        /// <returns>The value.</returns>
        public static long ReadUnsignedInteger(byte[] value)
        {
            if (value.Length == 1)
            {
                return value[0];
            }
            else if (value.Length == 2)
            {
                return Binary.FromBytes16(value, 0, false);
            }
            else if (value.Length == 3)
            {
                return Binary.FromBytes24(value, 0, false);
            }
            else if (value.Length == 4)
            {
                return Binary.FromBytes32(value, 0, false);
            }
            else if (value.Length == 5)
            {
                return Binary.FromBytes40(value, 0, false);
            }
            else if (value.Length == 6)
            {
                return Binary.FromBytes48(value, 0, false);
            }
            else if (value.Length == 7)
            {
                return Binary.FromBytes56(value, 0, false);
            }
            else if (value.Length == 8)
            {
                return Binary.FromBytes64(value, 0, false);
            }

            // An empty payload, or one longer than eight bytes, reads as 0.
            return 0;
        }

        /// <summary>
        /// Writes a signed integer value.
        /// </summary>
        /// <param name="value">The value to write.</param>
        /// <param name="id">The EBML ID.</param>
        /// <param name="stream">The stream to write the value to.</param>
        protected void WriteSignedInteger(long value, byte[] id, ByteOutputStream stream)
        {
            // Adapted from: libnestegg/halloc/src/hvint.c hvint_serialize_cb

            int length = (value != 0 ? 1 : 0);
            // mask covers every bit above the low seven. maskVal is what those bits must equal for
            // the value to fit: all zeros for positive values and all ones for negative ones, so
            // the top stored bit carries the sign. Example: 200 gives 00 C8, -200 gives FF 38, -1
            // gives FF, and 0 gives an empty payload.
            long mask = ~0x7FL;
            long maskVal = (value < 0 ? mask : 0);
            while (length < 8 && (mask & value) != maskVal)
            {
                length++;
                mask = BitAssistant.LeftShiftLong(mask, 8);
                maskVal = BitAssistant.LeftShiftLong(maskVal, 8);
            }
            var buff = new byte[length];

            long tmp = value;
            for (int i = length - 1; i >= 0; i--)
            {
                buff[i] = (byte)(tmp & 0xFF);
                tmp = BitAssistant.RightShiftLong(tmp, 8);
            }

            Write(buff, id, stream);
        }

        /// <summary>
        /// Reads a signed integer value.
        /// </summary>
        /// <param name="value">The byte array.</param>
        /// <returns>The value.</returns>
        public static long ReadSignedInteger(byte[] value)
        {
            if (value.Length == 1)
            {
                var val = value[0];
                if (val > 0x7F)
                {
                    // Payloads of one to seven bytes are sign-extended by subtracting 2^(8n) when
                    // the top bit is set. Example: FF 38 is 65336, and 65336 - 65536 = -200.
                    return val - 0x100L;
                }
                return val;
            }
            else if (value.Length == 2)
            {
                var val = Binary.FromBytes16(value, 0, false);
                if (val > 0x7FFF)
                {
                    return val - 0x10000L;
                }
                return val;
            }
            else if (value.Length == 3)
            {
                var val = Binary.FromBytes24(value, 0, false);
                if (val > 0x7FFFFF)
                {
                    return val - 0x1000000L;
                }
                return val;
            }
            else if (value.Length == 4)
            {
                var val = Binary.FromBytes32(value, 0, false);
                if (val > 0x7FFFFFFF)
                {
                    return val - 0x100000000L;
                }
                return val;
            }
            else if (value.Length == 5)
            {
                var val = Binary.FromBytes40(value, 0, false);
                if (val > 0x7FFFFFFFFF)
                {
                    return val - 0x10000000000L;
                }
                return val;
            }
            else if (value.Length == 6)
            {
                var val = Binary.FromBytes48(value, 0, false);
                if (val > 0x7FFFFFFFFFFF)
                {
                    return val - 0x1000000000000L;
                }
                return val;
            }
            else if (value.Length == 7)
            {
                var val = Binary.FromBytes56(value, 0, false);
                if (val > 0x7FFFFFFFFFFFFF)
                {
                    return val - 0x100000000000000L;
                }
                return val;
            }
            else if (value.Length == 8)
            {
                return Binary.FromBytes64(value, 0, false);
            }

            return 0;
        }

        /// <summary>
        /// Writes a boolean value.
        /// </summary>
        /// <param name="value">The value to write.</param>
        /// <param name="id">The EBML ID.</param>
        /// <param name="stream">The stream to write the value to.</param>
        protected void WriteBool(bool value, byte[] id, ByteOutputStream stream)
        {
            WriteUnsignedInteger((value ? 1 : 0), id, stream);
        }

        /// <summary>
        /// Reads a boolean value.
        /// </summary>
        /// <param name="value">The byte array.</param>
        /// <returns>The value.</returns>
        public static bool ReadBool(byte[] value)
        {
            // Only a stored 1 is true; 0, an empty payload or any other number is false. WriteBool
            // writes true as the single byte 01 and false as an empty payload.
            return ReadUnsignedInteger(value) == 1;
        }

        /// <summary>
        /// Writes a float value.
        /// </summary>
        /// <param name="value">The value to write.</param>
        /// <param name="id">The EBML ID.</param>
        /// <param name="stream">The stream to write the value to.</param>
        protected void WriteFloat(float value, byte[] id, ByteOutputStream stream)
        {
            Write(BitAssistant.ConvertSingleToBytes(value, false), id, stream);
        }

        /// <summary>
        /// Reads a float value.
        /// </summary>
        /// <param name="value">The byte array.</param>
        /// <returns>The value.</returns>
        public static float ReadFloat(byte[] value)
        {
            return BitAssistant.ConvertBytesToSingle(value, 0, false);
        }

        /// <summary>
        /// Writes a double value.
        /// </summary>
        /// <param name="value">The value to write.</param>
        /// <param name="id">The EBML ID.</param>
        /// <param name="stream">The stream to write the value to.</param>
        protected void WriteDouble(double value, byte[] id, ByteOutputStream stream)
        {
            Write(BitAssistant.ConvertDoubleToBytes(value, false), id, stream);
        }

        /// <summary>
        /// Reads a double value.
        /// </summary>
        /// <param name="value">The byte array.</param>
        /// <returns>The value.</returns>
        public static double ReadDouble(byte[] value)
        {
            return BitAssistant.ConvertBytesToDouble(value, 0, false);
        }

        /// <summary>
        /// Writes a date value.
        /// </summary>
        /// <param name="value">The value to write.</param>
        /// <param name="id">The EBML ID.</param>
        /// <param name="stream">The stream to write the value to.</param>
        protected void WriteDate(System.DateTime value, byte[] id, ByteOutputStream stream)
        {
            // A tick is 100 ns, so this stores nanoseconds since RelativeDateUtc. Example: one
            // second after it is 10,000,000 ticks, stored as 1,000,000,000.
            long time = (value.Ticks - RelativeDateUtc.Ticks) * TicksPerNano;
            Write(Binary.ToBytes64(time, false), id, stream);
        }

        /// <summary>
        /// Reads a date value.
        /// </summary>
        /// <param name="value">The byte array.</param>
        /// <returns>The value.</returns>
        public static System.DateTime ReadDate(byte[] value)
        {
            long nanoseconds = Binary.FromBytes64(value, 0, false);
            // Integer division drops any nanoseconds below a whole tick.
            return new System.DateTime(RelativeDateUtc.Ticks + nanoseconds / TicksPerNano);
        }

        /// <summary>
        /// Writes a string value.
        /// </summary>
        /// <param name="value">The value to write.</param>
        /// <param name="id">The EBML ID.</param>
        /// <param name="stream">The stream to write the value to.</param>
        protected void WriteString(string value, byte[] id, ByteOutputStream stream)
        {
            Write(System.Text.Encoding.UTF8.GetBytes(value), id, stream);
        }

        /// <summary>
        /// Reads a string value.
        /// </summary>
        /// <param name="value">The byte array.</param>
        /// <returns>The value.</returns>
        public static string ReadString(byte[] value)
        {
            return System.Text.Encoding.UTF8.GetString(value, 0, value.Length);
        }

        /// <summary>
        /// Writes a UTF8 value.
        /// </summary>
        /// <param name="value">The value to write.</param>
        /// <param name="id">The EBML ID.</param>
        /// <param name="stream">The stream to write the value to.</param>
        protected void WriteUtf8(string value, byte[] id, ByteOutputStream stream)
        {
            Write(System.Text.Encoding.UTF8.GetBytes(value), id, stream);
        }

        /// <summary>
        /// Reads a UTF8 value.
        /// </summary>
        /// <param name="value">The byte array.</param>
        /// <returns>The value.</returns>
        public static string ReadUtf8(byte[] value)
        {
            return System.Text.Encoding.UTF8.GetString(value, 0, value.Length);
        }

        /// <summary>
        /// Writes a GUID value.
        /// </summary>
        /// <param name="value">The value to write.</param>
        /// <param name="id">The EBML ID.</param>
        /// <param name="stream">The stream to write the value to.</param>
        protected void WriteGuid(System.Guid value, byte[] id, ByteOutputStream stream)
        {
            // Guid.ToByteArray stores its first three fields in little-endian order, and the
            // Guid(byte[]) constructor in ReadGuid reads that same layout back. ReadGuid requires
            // exactly 16 bytes.
            Write(value.ToByteArray(), id, stream);
        }

        /// <summary>
        /// Reads a GUID value.
        /// </summary>
        /// <param name="value">The byte array.</param>
        /// <returns>The value.</returns>
        public static System.Guid ReadGuid(byte[] value)
        {
            return new System.Guid(value);
        }

        /// <summary>
        /// Writes an element.
        /// </summary>
        /// <param name="value">The value.</param>
        /// <param name="id">The EBML ID.</param>
        /// <param name="stream">The stream to write the value to.</param>
        protected void Write(byte[] value, byte[] id, ByteOutputStream stream)
        {
            // Every element is written as its ID, then the payload length as a size vint, then the
            // payload. The size is minimal when SizeLength is 0 and fixed at SizeLength bytes
            // otherwise.
            stream.WriteBuffer(id);
            WriteVariableInteger(value.Length, stream, SizeLength);
            stream.WriteBuffer(value);
        }

        /// <summary>
        /// Reads an ID encoded as bytes.
        /// </summary>
        /// <param name="bytes">The bytes.</param>
        /// <param name="offset">The offset.</param>
        /// <param name="offsetPlus">The plus offset.</param>
        /// <returns>The ID.</returns>
        public static byte[] ReadId(byte[] bytes, int offset, out int offsetPlus)
        {
            int length = 0;

            byte first = bytes[offset];

            // ID bytes keep their marker bits, because the EbmlId constants include them. Example:
            // 62 40 starts with the bits 0110, so it is a 2-byte ID.
            if ((first & 0x80) == 0x80)
            {
                length = 1;
            }
            else if ((first & 0xC0) == 0x40)
            {
                length = 2;
            }
            else if ((first & 0xE0) == 0x20)
            {
                length = 3;
            }
            else if ((first & 0xF0) == 0x10)
            {
                length = 4;
            }

            offsetPlus = offset;
            if (length > 0)
            {
                offsetPlus += length;
                return BitAssistant.SubArray(bytes, offset, length);
            }
            // A first byte without a marker in its top four bits gives null and leaves offsetPlus
            // at offset.
            return null;

        }

        /// <summary>
        /// Reads a value encoded as bytes.
        /// </summary>
        /// <param name="bytes">The bytes.</param>
        /// <param name="offset">The offset.</param>
        /// <param name="offsetPlus">The plus offset.</param>
        /// <returns>The value.</returns>
        public static byte[] ReadValue(byte[] bytes, int offset, out int offsetPlus)
        {
            long length = -1;

            byte first = bytes[offset];

            if ((first & 0x80) == 0x80)
            {
                // Sizes of one to eight bytes are decoded with the marker bits masked off. A size
                // whose data bits are all ones means unknown and is taken as the rest of bytes.
                // Example: 82 gives 2, and FF gives everything after it.
                length = first & 0x7F;

                offset++;
                if (length == 127)
                {
                    length = bytes.Length - offset;
                }
            }
            else if ((first & 0xC0) == 0x40)
            {
                length = Binary.FromBytes16(bytes, offset, false) & 0x3FFF;

                offset += 2;
                if (length == 16383)
                {
                    length = bytes.Length - offset;
                }
            }
            else if ((first & 0xE0) == 0x20)
            {
                length = Binary.FromBytes24(bytes, offset, false) & 0x1FFFFF;

                offset += 3;
                if (length == 2097151)
                {
                    length = bytes.Length - offset;
                }
            }
            else if ((first & 0xF0) == 0x10)
            {
                length = Binary.FromBytes32(bytes, offset, false) & 0xFFFFFFF;

                offset += 4;
                if (length == 268435455)
                {
                    length = bytes.Length - offset;
                }
            }
            else if ((first & 0xF8) == 0x08)
            {
                length = Binary.FromBytes40(bytes, offset, false) & 0x7FFFFFFFF;

                offset += 5;
                if (length == 34359738367)
                {
                    length = bytes.Length - offset;
                }
            }
            else if ((first & 0xFC) == 0x04)
            {
                length = Binary.FromBytes48(bytes, offset, false) & 0x3FFFFFFFFFF;

                offset += 6;
                if (length == 4398046511103)
                {
                    length = bytes.Length - offset;
                }
            }
            else if ((first & 0xFE) == 0x02)
            {
                length = Binary.FromBytes56(bytes, offset, false) & 0x1FFFFFFFFFFFF;

                offset += 7;
                if (length == 562949953421311)
                {
                    length = bytes.Length - offset;
                }
            }
            else if ((first & 0xFF) == 0x01)
            {
                length = Binary.FromBytes64(bytes, offset, false) & 0xFFFFFFFFFFFFFF;

                offset += 8;
                if (length == 72057594037927935)
                {
                    length = bytes.Length - offset;
                }
            }

            offsetPlus = offset;
            if (length >= 0)
            {
                offsetPlus += (int)length;
                return BitAssistant.SubArray(bytes, offset, (int)length);
            }
            // A first byte of 00 matches no form and gives null, with offsetPlus left at offset.
            return null;
        }

        /// <summary>
        /// Compares two arrays.
        /// </summary>
        /// <param name="bytes1">The first array.</param>
        /// <param name="bytes2">The second array.</param>
        /// <returns>The boolean value.</returns>
        public static bool Compare(byte[] bytes1, byte[] bytes2)
        {
            // Two nulls count as equal, so a null ID from ReadId never matches any of the non-null
            // known IDs.
            if (bytes1 == null && bytes2 == null)
            {
                return true;
            }

            if (bytes1 == null || bytes2 == null)
            {
                return false;
            }

            if (bytes1.Length != bytes2.Length)
            {
                return false;
            }

            for (int i = 0; i < bytes1.Length; i++)
            {
                if (bytes1[i] != bytes2[i])
                {
                    return false;
                }
            }

            return true;
        }
    }
}
