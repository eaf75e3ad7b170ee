/*
 * Encodes and decodes ASN.1 values in BER/DER form. Each subclass supplies its tag, class,
 * constructed flag, length mode and contents bytes, and GetBuffer builds the identifier and length
 * headers around those contents. Parsing runs the other way: it reads both headers, copies out the
 * contents and passes them to the ParseContents method of the universal type that matches the tag,
 * or to Unknown for any other tag or class. A parsed instance keeps, in SourceData, the slice of
 * the source buffer it was read from. The class also holds helpers shared by the subclasses: left
 * padding and trimming of byte arrays, base-128 coding of tags and object identifier arcs, and
 * conversion of timestamps to and from text.
 */
using System.Diagnostics.CodeAnalysis;
using System;

namespace VALMEBEX.BelneLio.Asn1
{
    /// <summary>
    /// The base unit for all ASN.1 parseable objects.
    /// </summary>
    internal abstract class Any
    {
        /// <summary>
        /// Retrieve the tag, class, construction and length encoding mode of this instance.
        /// </summary>
        public abstract void GetProperties(out int tag, out int klass, out bool isConstructed, out bool isIndefinite);

        /// <summary>
        /// Retrieve the contents bytes of this instance.
        /// </summary>
        public abstract byte[] GetContents();

        /// <summary>
        /// The source buffer from which this instance was deserialized, if applicable.
        /// </summary>
        public DataBuffer SourceData { get; private set; }

        /// <summary>
        /// The single length byte 0x80 marks an indefinite length. GetLength writes it, and
        /// ParseLength and GetLengthLength recognise the same value.
        /// </summary>
        private static int IndefiniteLength = 128;

        /// <summary>
        /// Retrieve the DER-encoded bytes as determined by the configuration of this instance.
        /// </summary>
        public byte[] GetBytes()
        {
            return GetBuffer().ToArray();
        }

        /// <summary>
        /// Retrieve the DER-encoded bytes as determined by the configuration of this instance.
        /// </summary>
        public DataBuffer GetBuffer()
        {
            return Any.GetBuffer(this);
        }

        /// <summary>
        /// Retrieve the DER-encoded bytes for the given entity.
        /// </summary>
        public static byte[] GetBytes(Any any)
        {
            return Any.GetBuffer(any).ToArray();
        }

        /// <summary>
        /// Retrieve the DER-encoded bytes for the given entity.
        /// </summary>
        public static DataBuffer GetBuffer(Any any)
        {
            int tag = 0;
            int klass = 0;
            bool isConstructed = false;
            bool isIndefinite = false;
            // The subclass chooses the tag, class, constructed flag and length mode. The contents
            // are fetched separately so that the length header can be computed from their size.
            any.GetProperties(out tag, out klass, out isConstructed, out isIndefinite);
            byte[] contents = any.GetContents();

            ByteCollection collection = new ByteCollection();
            // Order matters: identifier, then length, then contents. Example: a universal
            // constructed tag 16 with three contents bytes begins 0x30 0x03.
            collection.AddRange(Any.GetIdentifier(tag, klass, isConstructed));
            collection.AddRange(Any.GetLength(contents, isIndefinite));
            collection.AddRange(contents);
            // An indefinite-length header carries no size, so the two zero end-of-contents bytes
            // are appended after the contents.
            if (isIndefinite)
            {
                collection.AddRange(new byte[] { 0x00, 0x00 });
            }
            return DataBuffer.Wrap(collection.ToArray());
        }

        /// <summary>
        /// Parse the given DER-encoded bytes.
        /// </summary>
        public static Any ParseBytes(byte[] bytes)
        {
            int byteCount = 0;
            // Parses from the start of the array and discards the count of consumed bytes.
            return ParseBytes(bytes, 0, out byteCount);
        }

        /// <summary>
        /// Parse the given DER-encoded buffer.
        /// </summary>
        public static Any ParseBuffer(DataBuffer buffer)
        {
            int byteCount = 0;
            return ParseBuffer(buffer, 0, out byteCount);
        }

        /// <summary>
        /// Parse the given DER-encoded bytes.
        /// </summary>
        public static Any ParseBytes(byte[] bytes, int offset, out int byteCount)
        {
            return ParseBuffer(DataBuffer.Wrap(bytes), offset, out byteCount);
        }

        /// <summary>
        /// Parse the given DER-encoded buffer.
        /// </summary>
        public static Any ParseBuffer(DataBuffer buffer, int offset, out int byteCount)
        {
            // buffer.Index is where the buffer starts in its backing array, so the caller's offset
            // counts from the buffer, not from the array.
            var result = Any.ParseBytesInternal(buffer.Data, buffer.Index + offset, out byteCount);
            if (result != null)
            {
                // Only a successful parse records its source. The subset covers exactly the
                // consumed bytes, including any trailing end-of-contents pair.
                result.SourceData = buffer.Subset(offset, byteCount);
            }

            return result;
        }

        private static Any ParseBytesInternal(byte[] bytes, int offset, out int byteCount)
        {
            // The identifier is read first because its size decides where the length header
            // starts. A high-tag-number identifier spans the 0x1f byte plus its base-128 tag
            // bytes.
            int identifierLength = Any.GetIdentifierLength(bytes, offset);

            int tag = 0;
            int klass = 0;
            bool isConstructed = false;
            // On failure this returns null with byteCount 0. Sequence.ParseContents treats that
            // null as failure of the whole sequence.
            if (!Any.ParseIdentifier(bytes, offset, identifierLength, out tag, out klass, out isConstructed))
            {
                byteCount = 0;
                return null;
            }
            offset += identifierLength;

            // GetLengthLength sizes the length header from its first byte, and ParseLength then
            // checks that the header fits in the input.
            int lengthLength = Any.GetLengthLength(bytes, offset);

            int length = 0;
            bool isIndefinite = false;
            if (!Any.ParseLength(bytes, offset, lengthLength, out length, out isIndefinite))
            {
                byteCount = 0;
                return null;
            }
            offset += lengthLength;

            // The contents are copied out. For an indefinite length they stop just before the
            // end-of-contents pair that ParseLength found.
            byte[] contents = BitAssistant.SubArray(bytes, offset, length);
            offset += length;

            // Total bytes consumed. Example: 0x02 0x01 0x05 gives 1 + 1 + 1 = 3. An indefinite
            // value adds 2 for its trailing 0x00 0x00.
            byteCount = identifierLength + lengthLength + length + (isIndefinite ? 2 : 0);

            // Only universal-class tags map to concrete types. Application, context-specific and
            // private values, including those produced by Explicit.Wrap and Implicit.Wrap, come
            // back as Unknown with their raw header fields.
            if (klass == Class.Universal)
            {
                // Each branch hands off to a type's ParseContents, which may return null for
                // malformed contents (Boolean and Null do so on a wrong length). So a null result
                // is possible even after both headers parsed.
                if (tag == 3)
                {
                    return BitString.ParseContents(contents);
                }
                else if (tag == 30)
                {
                    return BmpString.ParseContents(contents);
                }
                else if (tag == 1)
                {
                    return Boolean.ParseContents(contents);
                }
                else if (tag == 24)
                {
                    return GeneralizedTime.ParseContents(contents);
                }
                else if (tag == 27)
                {
                    return GeneralString.ParseContents(contents);
                }
                else if (tag == 25)
                {
                    return GraphicString.ParseContents(contents);
                }
                else if (tag == 22)
                {
                    return Ia5String.ParseContents(contents);
                }
                else if (tag == 2)
                {
                    return Integer.ParseContents(contents);
                }
                else if (tag == 5)
                {
                    return Null.ParseContents(contents);
                }
                else if (tag == 18)
                {
                    return NumericString.ParseContents(contents);
                }
                else if (tag == 6)
                {
                    return ObjectIdentifier.ParseContents(contents);
                }
                else if (tag == 4)
                {
                    return OctetString.ParseContents(contents);
                }
                else if (tag == 19)
                {
                    return PrintableString.ParseContents(contents);
                }
                else if (tag == 16)
                {
                    return Sequence.ParseContents(contents);
                }
                else if (tag == 17)
                {
                    return Set.ParseContents(contents);
                }
                else if (tag == 28)
                {
                    return UniversalString.ParseContents(contents);
                }
                else if (tag == 23)
                {
                    return UtcTime.ParseContents(contents);
                }
                else if (tag == 12)
                {
                    return Utf8String.ParseContents(contents);
                }
                else if (tag == 26)
                {
                    return VisibleString.ParseContents(contents);
                }
                else
                {
                    // Universal tags without a dedicated type still keep their header fields and
                    // contents through Unknown.
                    return Unknown.ParseContents(tag, klass, isConstructed, isIndefinite, contents);
                }
            }

            return Unknown.ParseContents(tag, klass, isConstructed, isIndefinite, contents);
        }

        /// <summary>
        /// Retrieve the identifier bytes for the currently configured tag, class and construction.
        /// </summary>
        private static byte[] GetIdentifier(int tag, int klass, bool isConstructed)
        {
            var collection = new ByteCollection();
            // Bit 0x20 marks a constructed encoding. klass already holds the top two bits, so the
            // three parts combine with a plain OR.
            int isConstructedFlag = isConstructed ? 0x20 : 0;
            // Tags 0 to 30 fit in the low five bits. Example: a constructed universal SEQUENCE
            // gives 0x00 | 0x10 | 0x20 = 0x30, and constructed context-specific tag 0 gives 0xA0.
            if (tag < 0x1f) // 31
            {
                collection.Add((byte)(klass | tag | isConstructedFlag));
            }
            else
            {
                // Tag 31 and above use the high-tag-number form: the low five bits are all set,
                // followed by the tag in base-128. Example: universal primitive tag 31 becomes
                // 0x1f 0x1f.
                collection.Add((byte)(klass | 0x1f | isConstructedFlag));
                collection.AddRange(Any.Encode128(new byte[] { (byte)tag }));
            }
            return collection.ToArray();
        }

        /// <summary>
        /// Retrieve the tag, class and construction from the given bytes and offset. The number of bytes to include in parsing must be provided.
        /// </summary>
        private static bool ParseIdentifier(byte[] bytes, int offset, int count, out int tag, out int klass, out bool isConstructed)
        {
            // Only one- or two-byte identifiers are accepted, so a high tag number must fit in one
            // base-128 byte (up to 127). Anything longer fails the parse.
            if (bytes.Length < offset + count || count < 1 || count > 2)
            {
                tag = 0;
                klass = 0;
                isConstructed = false;
                return false;
            }
            if (count == 1)
            {
                // Short form: the tag is the low five bits of the single identifier byte.
                tag = bytes[offset] & 0x1f;
            }
            else
            {
                // Long form: the base-128 byte after the 0x1f marker holds the tag.
                tag = (int)Any.Decode128Integer(bytes, offset + 1, count - 1);
            }
            // The class is kept as the masked top two bits, so it compares directly with the Class
            // constants 0x00, 0x40, 0x80 and 0xC0.
            klass = bytes[offset] & 0xc0;
            isConstructed = (bytes[offset] & 0x20) == 0x20;
            return true;
        }

        /// <summary>
        /// Retrieve the length of the identifier for the given bytes and offset.
        /// </summary>
        private static int GetIdentifierLength(byte[] bytes, int offset)
        {
            // When the low five bits are all set, the identifier is in high-tag-number form.
            // GetLength128 then counts the following tag bytes up to the first one with bit 0x80
            // clear.
            if ((bytes[offset] & 0x1f) == 0x1f)
            {
                return 1 + Any.GetLength128(bytes, offset + 1);
            }
            else
            {
                return 1;
            }
        }

        /// <summary>
        /// Retrieve the bytes for the given contents and specified length encoding mode (indefinite or definite).
        /// </summary>
        private static byte[] GetLength(byte[] contents, bool isIndefinite)
        {
            if (isIndefinite)
            {
                // Indefinite mode writes only the 0x80 marker. The contents size is not encoded,
                // and GetBuffer appends the terminator.
                return new byte[] { (byte)Any.IndefiniteLength };
            }

            var collection = new ByteCollection();

            // Short form for lengths 0 to 127: one byte holding the length itself.
            if (contents.Length < 128)
            {
                collection.Add((byte)contents.Length);
            }
            else
            {
                // Long form: the length's bytes with leading zeros trimmed, preceded by 0x80 plus
                // their count. Example: 300 contents bytes trim to 0x01 0x2C, giving 0x82 0x01
                // 0x2C.
                var lengthBytes = Any.Trim(Binary.ToBytes64(contents.Length, false));
                collection.Add((byte)(0x80 | (byte)lengthBytes.Length));
                collection.AddRange(lengthBytes);
            }

            return collection.ToArray();
        }

        /// <summary>
        /// Parse the given bytes and offset for length information.
        /// </summary>
        private static bool ParseLength(byte[] bytes, int offset, int count, out int length, out bool isIndefinite)
        {
            // The header must fit in the input, or the parse fails before reading any byte.
            if (bytes.Length < offset + count || count < 1)
            {
                length = 0;
                isIndefinite = false;
                return false;
            }
            if (count == 1)
            {
                // A lone 0x80 means indefinite length. The contents length is found by scanning
                // forward from just after this byte to the first pair of zero bytes, and it stays
                // 0 if no such pair appears.
                if (bytes[offset] == 0x80)
                {
                    // indefinite length, so search for end-of-contents
                    length = 0;
                    for (int i = offset + count; i < bytes.Length - 1; i++)
                    {
                        if (bytes[i] == 0 && bytes[i + 1] == 0)
                        {
                            length = i - (offset + count);
                            break;
                        }
                    }

                    isIndefinite = true;
                }
                else
                {
                    // GetLengthLength returns a count of 1 only for 0x80 or for a byte with bit
                    // 0x80 clear. So this byte is the length itself, 0 to 127.
                    length = bytes[offset];

                    isIndefinite = false;
                }

                return true;
            }
            // Long form: the low seven bits count the length bytes that follow, and count must
            // agree with that number.
            int bytesToFollow = bytes[offset] & 0x7f;
            if (count != bytesToFollow + 1)
            {
                length = 0;
                isIndefinite = false;
                return false;
            }

            var lengthBytes = BitAssistant.SubArray(bytes, offset + 1, bytesToFollow);
            // The length bytes are left-padded with zeros to eight, read as one 64-bit value and
            // cast to int. Example: 0x82 0x01 0x2C reads 0x012C = 300.
            length = (int)Binary.FromBytes64(Any.Pad(lengthBytes, 8), 0, false);
            isIndefinite = false;

            return true;
        }

        /// <summary>
        /// Retrieve the length of the length bytes.
        /// </summary>
        private static int GetLengthLength(byte[] bytes, int offset)
        {
            // 0x80 is tested first because it also has the high bit set, yet no length bytes
            // follow it.
            if (bytes[offset] == 0x80)
            {
                return 1;
            }
            else if ((bytes[offset] & 0x80) == 0x80)
            {
                // Long form: one header byte plus the count held in its low seven bits. Example:
                // 0x82 gives 3.
                int b = bytes[offset];
                return (b & 0x7f) + 1;
            }
            else
            {
                return 1;
            }
        }

        /// <summary>
        /// Pad the given bytes to the given length.
        /// </summary>
        public static byte[] Pad(byte[] bytes, int length)
        {
            return Any.Pad(bytes, length, 0);
        }

        /// <summary>
        /// Pad the given bytes to the given length using the given padding byte value.
        /// </summary>
        public static byte[] Pad(byte[] bytes, int length, int value)
        {
            var collection = new ByteCollection();

            // Prepends length - bytes.Length copies of value, so the result is exactly length
            // bytes long. If length is below bytes.Length, the array size is negative and the
            // allocation throws. Example: Pad({0x05}, 4) gives 00 00 00 05.
            var padding = new byte[length - bytes.Length];
            for (int i = 0; i < padding.Length; i++)
            {
                padding[i] = (byte)value;
            }
            collection.AddRange(padding);

            collection.AddRange(bytes);

            return collection.ToArray();
        }

        /// <summary>
        /// Trim the given bytes from the left using the default minimum length value.
        /// </summary>
        public static byte[] Trim(byte[] bytes)
        {
            return Any.Trim(bytes, 0);
        }

        /// <summary>
        /// Trim the given bytes from the left using the given minimum length value.
        /// </summary>
        public static byte[] Trim(byte[] bytes, int minLength)
        {
            // Passing the array length as maxLength makes the scan cover every byte.
            return Any.Trim(bytes, minLength, bytes.Length);
        }

        /// <summary>
        /// Trim the given bytes from the left using the given minimum and maximum length values.
        /// </summary>
        public static byte[] Trim(byte[] bytes, int minLength, int maxLength)
        {
            var collection = new ByteCollection();
            bool foundFirst = false;
            // Only the last maxLength bytes are examined. Leading zero bytes are skipped until the
            // first nonzero one, but the last minLength bytes are always kept. Example: 00 00 05
            // with minLength 0 gives 05; 00 00 00 gives an empty array with minLength 0 and 00
            // with minLength 1.
            for (int i = bytes.Length - maxLength; i < bytes.Length; i++)
            {
                int x = bytes[i] & 0xff;
                if (!foundFirst && x > 0)
                {
                    foundFirst = true;
                }
                if (foundFirst || bytes.Length - i <= minLength)
                {
                    collection.Add((byte)x);
                }
            }
            return collection.ToArray();
        }

        /// <summary>
        /// Encode128 masks, indexed by the bit position where a 7-bit group ends inside a source
        /// byte. This table keeps that byte's leading bits up to that position, and the next table
        /// keeps the trailing bits of the previous byte that begin the group.
        /// </summary>
        private static byte[] Encode128LowerBytes = new byte[] {
            0x80,
            0xc0,
            0xe0,
            0xf0,
            0xf8,
            0xfc
        };

        private static byte[] Encode128UpperBytes = new byte[] {
            0x3f,
            0x1f,
            0x0f,
            0x07,
            0x03,
            0x01
        };

        /// <summary>
        /// 7-bit encoding.
        /// </summary>
        public static byte[] Encode128(byte[] value)
        {
            // The output holds ceil(8n/7) seven-bit groups. Bits are numbered from the most
            // significant bit of value[0]. i starts at the last bit and moves left seven at a
            // time, so each step ends one group, which is stored in result[i / 7].
            var result = new byte[(int)MathAssistant.Ceil(Any.IntToDouble(value.Length) * 8 / 7)];
            for (int i = value.Length * 8 - 1; i >= 0; i -= 7)
            {
                int cur = i / 7;
                int curByte = (int)MathAssistant.Floor(Any.IntToDouble(i) / 8);
                int curBit = i % 8;
                byte encoded = value[curByte];
                // A group that ends on bit 7 is simply the byte's low seven bits.
                if (curBit == 7)
                {
                    encoded &= 0x7f;
                }
                else if (curBit == 6)
                {
                    encoded &= 0xfe;
                }
                else
                {
                    // A group ending elsewhere joins this byte's leading bits with trailing bits
                    // of the byte before it. Before value[0] there is no byte, so those bits are
                    // zero.
                    int l = value[curByte] & 0xff & Any.Encode128LowerBytes[curBit];
                    int u = (curByte == 0) ? 0 : (value[curByte - 1] & 0xff);
                    u &= Any.Encode128UpperBytes[curBit];
                    encoded = (byte)((l >> (7 - curBit)) | (u << (curBit + 1)));
                }
                // Every group except the last gets the 0x80 continuation flag.
                if (cur < result.Length - 1)
                {
                    encoded |= 0x80;
                }
                result[cur] = encoded;
            }
            // An empty input yields no groups, so the result is the single byte 0x00. A zero value
            // reaches this case after trimming.
            if (result.Length == 0)
            {
                return new byte[] { 0x00 };
            }
            // Leading groups that hold only the continuation flag carry no value bits and are
            // dropped. Example: 0x05 first encodes as 0x80 0x05 and becomes 0x05, while 0x90
            // encodes as 0x81 0x10 and keeps both bytes.
            while ((result[0] & 0xff) == '\x80')
            {
                result = BitAssistant.SubArray(result, 1);
            }
            return result;
        }

        /// <summary>
        /// Decode128 masks, indexed by the bit position where an output byte ends inside a 7-bit
        /// group. No mask in either table includes bit 0x80, so continuation flags never reach the
        /// output.
        /// </summary>
        private static byte[] Decode128LowerBytes = new byte[] {
            0x40,
            0x60,
            0x70,
            0x78,
            0x7c,
            0x7e,
            0x7f
        };

        private static byte[] Decode128UpperBytes = new byte[] {
            0x7f,
            0x3f,
            0x1f,
            0x0f,
            0x07,
            0x03,
            0x01
        };

        /// <summary>
        /// 7-bit decoding.
        /// </summary>
        public static byte[] Decode128(byte[] encoded)
        {
            return Any.Decode128(encoded, 0, encoded.Length);
        }

        /// <summary>
        /// 7-bit decoding.
        /// </summary>
        public static byte[] Decode128(byte[] encoded, int offset, int length)
        {
            // The output is ceil(7n/8) bytes and is filled from the right. It can start with zero
            // bytes, which callers absorb by padding.
            var result = new byte[(int)MathAssistant.Ceil(Any.IntToDouble(length) * 7 / 8)];
            // Bits are numbered over the 7-bit payloads only, from the first encoded byte. i moves
            // left eight at a time, and each step completes result[i / 8] from the group that
            // holds bit i and the group before it.
            for (int i = length * 7 - 1; i >= 0; i -= 8)
            {
                int curByte = (int)MathAssistant.Floor(Any.IntToDouble(i) / 7);
                int cur = i / 8;
                int curBit = i % 7;
                byte l = (byte)(encoded[offset + curByte] & Any.Decode128LowerBytes[curBit]);
                byte u = (curByte == 0) ? (byte)0x00 : encoded[offset + curByte - 1];
                u &= Any.Decode128UpperBytes[curBit];
                // Example: 0x81 0x10 gives two bytes. The last joins 0x10 with the low bit of 0x81
                // moved to the top, giving 0x90, and the first is 0x00, so the value is 144.
                byte decoded = (byte)((l >> (6 - curBit)) | (u << (curBit + 1)));
                result[cur] = decoded;
            }
            return result;
        }

        /// <summary>
        /// Converting to double makes the divisions passed to Ceil and Floor happen in floating
        /// point rather than in integer arithmetic.
        /// </summary>
        private static double IntToDouble(int value)
        {
#pragma warning disable 219
            return value;
#pragma warning restore 219
        }

        /// <summary>
        /// Retrieve the length of bytes encoded using 7-bit encoding.
        /// </summary>
        public static int GetLength128(byte[] encoded, int offset)
        {
            // Counts the bytes up to and including the first one with bit 0x80 clear, which ends a
            // base-128 number. Returns 0 if the input ends first. Example: 0x86 0x48 at offset 0
            // gives 2.
            for (int i = offset; i < encoded.Length; i++)
            {
                if ((encoded[i] & 0x80) == 0)
                {
                    return i - offset + 1;
                }
            }
            return 0;
        }

        /// <summary>
        /// 7-bit encoding for a long value.
        /// </summary>
        public static byte[] Encode128Long(long value)
        {
            // The value's bytes lose their leading zeros before grouping. Zero trims to an empty
            // array, which Encode128 turns into 0x00.
            return Any.Encode128(Any.Trim(Binary.ToBytes64(value, false)));
        }

        /// <summary>
        /// 7-bit decoding for a long value.
        /// </summary>
        public static long Decode128Long(byte[] bytes)
        {
            return Any.Decode128Long(bytes, 0, bytes.Length);
        }

        /// <summary>
        /// 7-bit decoding for a long value.
        /// </summary>
        public static long Decode128Long(byte[] bytes, int offset, int length)
        {
            // The decoded bytes are left-padded to eight before reading, so a payload that decodes
            // to more than eight bytes makes Pad throw.
            return Binary.FromBytes64(Any.Pad(Any.Decode128(bytes, offset, length), 8), 0, false);
        }


        /// <summary>
        /// 7-bit encoding for an integer value.
        /// </summary>
        public static byte[] Encode128Integer(int value)
        {
            return Any.Encode128(Any.Trim(Binary.ToBytes32(value, false)));
        }

        /// <summary>
        /// 7-bit decoding for an integer value.
        /// </summary>
        public static long Decode128Integer(byte[] bytes)
        {
            return Any.Decode128Integer(bytes, 0, bytes.Length);
        }

        /// <summary>
        /// 7-bit decoding for an integer value.
        /// </summary>
        public static long Decode128Integer(byte[] bytes, int offset, int length)
        {
            // Works like Decode128Long but pads to four bytes and reads 32 bits. ParseIdentifier
            // uses it for high tag numbers.
            return Binary.FromBytes32(Any.Pad(Any.Decode128(bytes, offset, length), 4), 0, false);
        }

        /// <summary>
        /// 7-bit encoding for an short value.
        /// </summary>
        public static byte[] Encode128Short(short value)
        {
            return Any.Encode128(Any.Trim(Binary.ToBytes16(value, false)));
        }

        /// <summary>
        /// 7-bit decoding for an short value.
        /// </summary>
        public static int Decode128Short(byte[] bytes)
        {
            return Any.Decode128Short(bytes, 0, bytes.Length);
        }

        /// <summary>
        /// 7-bit decoding for an short value.
        /// </summary>
        public static int Decode128Short(byte[] bytes, int offset, int length)
        {
            // Pads to two bytes and reads 16 bits.
            return Binary.FromBytes16(Any.Pad(Any.Decode128(bytes, offset, length), 2), 0, false);
        }

        /// <summary>
        /// Serialize the given timestamp using the given portion lengths (prefixes zeros, chops off leftmost).
        /// </summary>
        public static string SerializeTimestamp(DateTime timestamp, int yearLength, int monthLength, int dayLength, int hourLength, int minuteLength, int secondLength)
        {
            // Each field is left-padded with zeros and then cut from the left to its width.
            // Example: hour 7 with width 2 gives 07, and a four-digit year with width 2 keeps its
            // last two digits.
            string year = timestamp.Year.ToString();
            while (year.Length < yearLength) year = "0" + year;
            while (year.Length > yearLength) year = year.Substring(1);

            string month = timestamp.Month.ToString();
            while (month.Length < monthLength) month = "0" + month;
            while (month.Length > monthLength) month = month.Substring(1);

            string day = timestamp.Day.ToString();
            while (day.Length < dayLength) day = "0" + day;
            while (day.Length > dayLength) day = day.Substring(1);

            string hour = timestamp.Hour.ToString();
            while (hour.Length < hourLength) hour = "0" + hour;
            while (hour.Length > hourLength) hour = hour.Substring(1);

            string minute = timestamp.Minute.ToString();
            while (minute.Length < minuteLength) minute = "0" + minute;
            while (minute.Length > minuteLength) minute = minute.Substring(1);

            string second = timestamp.Second.ToString();
            while (second.Length < secondLength) second = "0" + second;
            while (second.Length > secondLength) second = second.Substring(1);

            // Fields are joined without separators, so widths 4, 2, 2, 2, 2, 2 give fourteen
            // digits. The caller appends the Z.
            return $"{year}{month}{day}{hour}{minute}{second}";
        }

        /// <summary>
        /// Parse the given timestamp.
        /// </summary>
        public static DateTime DeserializeTimestamp(string timestampString)
        {
            // Only forms ending in Z are accepted. Any other input is logged and replaced by the
            // current UTC time instead of throwing.
            if (!timestampString.EndsWith("Z"))
            {
                Log.Error($"Timestamp format is incorrect: {timestampString}.");
                return DateTime.UtcNow;
            }
            string subTimestampString = timestampString.Substring(0, timestampString.Length - 1);
            // Without the Z, the digits must be an even count of at least six: one pair per field.
            if (subTimestampString.Length % 2 > 0 || subTimestampString.Length < "YYMMDD".Length)
            {
                Log.Error($"Timestamp format is incorrect: {timestampString}.");
                return DateTime.UtcNow;
            }
            // Missing hour, minute and second pairs are filled with 00 in turn. Across these three
            // checks, six digits grow to eight, then ten, then twelve.
            if (subTimestampString.Length == "YYMMDD".Length)
            {
                subTimestampString = $"{subTimestampString}00";
            }
            if (subTimestampString.Length == "YYMMDDhh".Length)
            {
                subTimestampString = $"{subTimestampString}00";
            }
            if (subTimestampString.Length == "YYMMDDhhmm".Length)
            {
                subTimestampString = $"{subTimestampString}00";
            }
            // Twelve digits means a two-digit year. Years 50 to 99 get the prefix 19 and 00 to 49
            // get 20, giving fourteen digits either way.
            if (subTimestampString.Length == "YYMMDDhhmmss".Length)
            {
                if (ParseAssistant.ParseIntegerValue(subTimestampString.Substring(0, 2)) >= 50)
                {
                    subTimestampString = $"19{subTimestampString}";
                }
                else
                {
                    subTimestampString = $"20{subTimestampString}";
                }
            }

            // Every accepted input now starts with a four-digit year followed by month, day, hour,
            // minute and second pairs. Any digits after the fourteenth are ignored.
            int curLoc = 0;
            int year = ParseAssistant.ParseIntegerValue(subTimestampString.Substring(curLoc, 4));
            curLoc += 4;
            int month = ParseAssistant.ParseIntegerValue(subTimestampString.Substring(curLoc, 2));
            curLoc += 2;
            int day = ParseAssistant.ParseIntegerValue(subTimestampString.Substring(curLoc, 2));
            curLoc += 2;
            int hour = ParseAssistant.ParseIntegerValue(subTimestampString.Substring(curLoc, 2));
            curLoc += 2;
            int minute = ParseAssistant.ParseIntegerValue(subTimestampString.Substring(curLoc, 2));
            curLoc += 2;
            int second = ParseAssistant.ParseIntegerValue(subTimestampString.Substring(curLoc, 2));
            curLoc += 2;
            // The constructor is given no kind, so the result is DateTimeKind.Unspecified.
            // Out-of-range month, day or time fields make it throw ArgumentOutOfRangeException.
            return new DateTime(year, month, day, hour, minute, second);
        }
    }
}
