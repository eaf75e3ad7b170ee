/*
 * Builds and reads a fixed 10-byte packet that asks the other side to change a stream's frame
 * rate, bitrate, width, height, mute state or enabled state. Every property reads and writes
 * straight into the DataBuffer at a fixed offset after the two-byte header, so the object keeps no
 * separate copy of any value. A zero in a field means "no change requested", and the
 * ...ChangeRequest properties test for it. The public constructors produce an outgoing packet with
 * every field zeroed, while ParseBuffer wraps a received buffer as it is.
 */
using System;

namespace VALMEBEX.BelneLio
{
    internal class WssChangeMediaParametersRequest : WssPacket
    {
        private WssChangeMediaParametersRequest(DataBuffer buffer)
        {
            Buffer = buffer;
        }

        internal WssChangeMediaParametersRequest(int streamId) : this(streamId, null)
        {
        }

        /// <summary>
        /// Each field after the header is zeroed, so every ...ChangeRequest property reports false
        /// until the caller sets that value, whatever the buffer held before.
        /// </summary>
        internal WssChangeMediaParametersRequest(int streamId, Function1<int, DataBuffer> dataBufferGetter) : base()
        {
            // Both allocation paths request exactly BufferOverhead bytes, the full fixed size of
            // this packet.
            Buffer = dataBufferGetter == null ? DataBuffer.Allocate(BufferOverhead) : dataBufferGetter(BufferOverhead);

            Version = 0;
            PacketType = WssPacketType.ChangeMediaParametersRequest;
            StreamId = streamId;
            FrameRate = 0;
            Bitrate = 0;
            Width = 0;
            Height = 0;
            EnableCode = 0;
            MuteCode = 0;
        }

        public static WssChangeMediaParametersRequest ParseBuffer(DataBuffer buffer)
        {
            return new WssChangeMediaParametersRequest(buffer);
        }

        public bool FrameRateChangeRequest => FrameRate != 0;

        public int FrameRate
        {
            get
            {
                // One byte at offset 6 holds the frame rate, so values run from 0 to 255, and 0
                // means unchanged.
                return Buffer.Read8(6);
            }
            set
            {
                Buffer.Write8(value, 6);
            }
        }

        public bool MuteChangeRequest => MuteCode != 0;

        /// <summary>
        /// Two-bit code at the start of byte 7: 0 means no change, 1 means mute and 2 means unmute.
        /// </summary>
        private int MuteCode
        {
            get
            {
                return Buffer.Read2(7, 0);
            }
            set
            {
                Buffer.Write2(value, 7, 0);
            }
        }

        public bool MuteRequested
        {
            get
            {
                return MuteCode == 1;
            }
            set
            {
                // Assigning false writes the unmute code rather than clearing the code, so
                // MuteChangeRequest stays true either way.
                if (value)
                {
                    MuteCode = 1;
                }
                else
                {
                    MuteCode = 2;
                }
            }
        }

        public bool UnmuteRequested
        {
            get
            {
                return MuteCode == 2;
            }
            // Assigning false does nothing, so this setter cannot clear a pending mute or unmute.
            set
            {
                if (value)
                {
                    MuteCode = 2;
                }
            }
        }

        public bool EnableChangeRequest => EnableCode != 0;

        /// <summary>
        /// Shares byte 7 with MuteCode and uses the next two bits: 0 means no change, 1 means
        /// enable and 2 means disable.
        /// </summary>
        private int EnableCode
        {
            get
            {
                return Buffer.Read2(7, 2);
            }
            set
            {
                Buffer.Write2(value, 7, 2);
            }
        }

        public bool EnableRequested
        {
            get
            {
                return EnableCode == 1;
            }
            set
            {
                if (value)
                {
                    EnableCode = 1;
                }
                else
                {
                    EnableCode = 2;
                }
            }
        }

        public bool DisableRequested
        {
            get
            {
                return EnableCode == 2;
            }
            // Mirror of EnableRequested: true writes 2 and false writes 1, so either assignment
            // makes EnableChangeRequest true.
            set
            {
                if (value)
                {
                    EnableCode = 2;
                }
                else
                {
                    EnableCode = 1;
                }
            }
        }

        public bool BitrateChangeRequest => Bitrate != 0;

        /// <summary>
        /// Twenty bits from bit 4 of byte 7 through the end of byte 9, giving a range of 0 to
        /// 1,048,575; 0 means unchanged.
        /// </summary>
        public int Bitrate
        {
            get
            {
                return Buffer.Read20(7, 4);
            }
            set
            {
                Buffer.Write20(value, 7, 4);
            }
        }

        public bool WidthChangeRequest => Width != 0;

        public int Width
        {
            get
            {
                // Sixteen bits at bytes 2–3; Height follows at bytes 4–5, and in both fields 0
                // means unchanged.
                return Buffer.Read16(2);
            }
            set
            {
                Buffer.Write16(value, 2);
            }
        }

        public bool HeightChangeRequest => Height != 0;

        public int Height
        {
            get
            {
                return Buffer.Read16(4);
            }
            set
            {
                Buffer.Write16(value, 4);
            }
        }

        internal override DataBuffer Buffer { get => base.Buffer; set => base.Buffer = value; }

        /// <summary>
        /// Header (2) + width (2) + height (2) + frame rate (1) + packed mute, enable and bitrate
        /// (3) = 10 bytes.
        /// </summary>
        private static readonly int BufferOverhead = 10;
    }
}
