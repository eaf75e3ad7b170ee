/*
 * Wraps a DataBuffer as one RTCP packet and reads and writes its 4-byte common header in place: a
 * two-bit version, the padding flag, a five-bit count field, the payload type and a length counted
 * in 32-bit words. Parse walks a buffer that holds several packets back to back and uses
 * NextLength to cut each one out. Test builds packets by hand and throws on the first field that
 * reads back wrong.
 */
using System;
using System.Collections.Generic;

namespace VALMEBEX.BelneLio.Rtcp
{
    internal class Packet
    {
        private const int HeaderSize = 4;

        public DataBuffer Buffer { get; private set; }

        public int Version
        {
            get { return Buffer.Read2(0, 0); }
            set { Buffer.Write2(value, 0, 0); }
        }

        public bool Padding
        {
            get { return Buffer.Read1(0, 2); }
            set { Buffer.Write1(value, 0, 2); }
        }

        public int Byte1Last5Bits
        {
            get { return Buffer.Read5(0, 3); }
            set { Buffer.Write5(value, 0, 3); }
        }

        public int PayloadType
        {
            get { return Buffer.Read8(1); }
            set { Buffer.Write8(value, 1); }
        }

        public int PayloadLength
        {
            get { return PayloadLengthWithPadding - PaddingLength; }
        }

        public int PayloadLengthWithPadding
        {
            // The header field stores the payload size in whole 32-bit words, not words minus one,
            // so a field of 2 means 8 payload bytes and a 12-byte packet. The setter divides by 4
            // and drops any remainder.
            get { return Buffer.Read16(2) * 4; }
            set { Buffer.Write16(value / 4, 2); }
        }

        public int PaddingLength
        {
            get {
                if (!Padding)
                {
                    return 0;
                }

                // When P is set, the last byte of the buffer holds the padding count, which
                // PayloadLength subtracts from the padded length.
                return Buffer.Read8(Buffer.Length - 1);
            }

            private set
            {
                Padding = value > 0;

                // Writes value - 1 zero bytes and then the count in the final byte, all at the end
                // of the buffer, so the count sits where the getter reads it. A value of 0 clears
                // P and writes nothing.
                for (var i = 0; i < value; i++)
                {
                    Buffer.Write8((byte)(i < value - 1 ? 0x00 : value), Buffer.Length - value + i);
                }
            }
        }

        public DataBuffer Payload
        {
            get { return Buffer.Subset(4, PayloadLength); }
            set
            {
                // The payload can only be overwritten within the length the header already
                // declares. A shorter value leaves the remaining bytes as they were.
                if (value.Length > PayloadLength)
                {
                    throw new Exception("Cannot set RTCP Payload as the value length is longer than the payload length");
                }

                Buffer.Write(value, 4);
            }
        }

        public int Length
        {
            get { return HeaderSize + PayloadLengthWithPadding; }
        }

        public Packet() : this(DataBuffer.Allocate(HeaderSize)) { }
        public Packet(DataBuffer buffer)
        {
            Buffer = buffer;

            if (buffer.Length < HeaderSize)
            {
                throw new Exception("Invalid RTCP databuffer. Length must be at least " + HeaderSize + " bytes.");
            }

            // Version is forced to 2 whatever the buffer held, so a header written with version 1
            // reads back as 2, as Test expects.
            Version = 2;

            // fill in the length from the buffer when the header carries none
            if (PayloadLengthWithPadding == 0 && buffer.Length > HeaderSize)
            {
                // A 12-byte buffer with a zero length field gets a field of 2 (8 bytes). Setting
                // PaddingLength to 0 then clears the P bit.
                PayloadLengthWithPadding = buffer.Length - HeaderSize;
                PaddingLength = 0;
            }
        }

        public static int NextLength(DataBuffer buffer, int offset)
        {
            if (offset + HeaderSize > buffer.Length)
            {
                return -1;
            }

            // Returns the total size of the packet that starts at offset, header included. Returns
            // -1 when fewer than four bytes remain to hold its length field.
            return HeaderSize + (buffer.Read16(offset + 2) * 4);
        }

        public static Packet[] Parse(DataBuffer buffer)
        {
            if (buffer == null) { return null; }

            var packets = new List<Packet>();
            var index = 0;

            while (index < buffer.Length)
            {
                var length = NextLength(buffer, index);
                // One bad length rejects the whole compound buffer: packets already cut out are
                // dropped and null is returned.
                if (length < 0 || length > buffer.Length - index)
                {
                    Log.Error("Malformed RTCP packet detected. Length indicates " + length + " but the buffer is only " + (buffer.Length - index));

                    return null;
                }

                // Each packet gets a Subset of exactly its declared length and the loop advances
                // by that length, so a packet that ends exactly at the buffer end stops the loop.
                packets.Add(new Packet(buffer.Subset(index, length)));
                index += length;
            }

            return packets.ToArray();
        }

        /// <summary>
        /// The 12-byte case writes version 1, count 2, type 202, a length field of 2 and four 0xFF
        /// payload bytes. It then checks how the constructor and the setters change them.
        /// </summary>
        public static void Test()
        {
            var empty = new Packet();
            if (empty.Length != HeaderSize)
            {
                throw new Exception("Empty constructor test failed.");
            }

            var buffer = DataBuffer.Allocate(12);
            buffer.Write2(1, 0, 0);
            buffer.Write5(2, 0, 3);
            buffer.Write8(202, 1);
            buffer.Write16(2, 2);
            buffer.Write32(4294967295, 4);

            var packet = new Packet(buffer);
            if (packet.Version != 2)
            {
                throw new Exception("RTCP Version test failed.");
            }

            if (packet.Padding)
            {
                throw new Exception("RTCP Padding test failed.");
            }

            if (packet.Byte1Last5Bits != 2)
            {
                throw new Exception("RTCP Byte1Last5Bits test failed.");
            }

            if (packet.PayloadType != 202)
            {
                throw new Exception("RTCP PayloadType test failed.");
            }

            if (packet.PayloadLengthWithPadding != 8)
            {
                throw new Exception("RTCP PayloadLengthWithPadding test failed.");
            }

            // Padding of 5 on the 12-byte buffer zeroes bytes 7 to 10 and writes 5 into byte 11,
            // so bytes 4 to 7 read as 0xFFFFFF00, which is 4294967040.
            packet.PaddingLength = 5;

            if(packet.PaddingLength != 5 || !packet.Padding || packet.Buffer.Read32(4) != 4294967040)
            {
                throw new Exception("RTCP PaddingLength test failed.");
            }
        }
    }
}
