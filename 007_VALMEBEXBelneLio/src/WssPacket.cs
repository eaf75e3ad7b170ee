/*
 * Base class for every packet type in this framing. It owns the DataBuffer and the header that
 * every packet starts with: a 4-bit version and a 4-bit type in byte 0, and a stream id in byte 1.
 * Parse reads the type bits and hands the same buffer to the matching subclass's ParseBuffer.
 * Subclasses read and write their own fields in that same buffer, after the header. Release frees
 * the buffer through a null-conditional call.
 */
using System;

namespace VALMEBEX.BelneLio
{
    internal class WssPacket
    {
        protected const int VERSION_0 = 0;
        protected const int STREAM_ID_0 = 0;

        private DataBuffer _buffer;

        /// <summary>
        /// Subclasses override this property only to forward to the base, so the header accessors
        /// and the subclass fields all share one buffer.
        /// </summary>
        virtual internal DataBuffer Buffer { get => _buffer; set => _buffer = value; }

        public static WssPacket Parse(DataBuffer buffer)
        {
            // The type is stored zero-based in bits 4–7 of byte 0, and adding 1 restores the enum
            // value; for example, stored bits of 0 become enum value 1.
            var packetType = (WssPacketType) (buffer.Read4(0, 4) + 1);
            if (packetType == WssPacketType.WssMediaPacket)
            {
                return WssMediaPacket.ParseBuffer(buffer);
            }
            else if (packetType == WssPacketType.ChangeMediaParametersRequest)
            {
                return WssChangeMediaParametersRequest.ParseBuffer(buffer);
            }
            else if (packetType == WssPacketType.KeyFrameRequest)
            {
                return WssKeyFrameRequest.ParseBuffer(buffer);
            }
            else if (packetType == WssPacketType.StunRequest)
            {
                return WssStunRequest.ParseBuffer(buffer);
            }
            else if (packetType == WssPacketType.StunResponse)
            {
                return WssStunResponse.ParseBuffer(buffer);
            }
            else if (packetType == WssPacketType.ResetStreamRequest)
            {
                return WssResetStreamRequest.ParseBuffer(buffer);
            }
            else if (packetType == WssPacketType.StreamStateUpdate)
            {
                return WssStreamStateUpdate.ParseBuffer(buffer);
            }
            else if (packetType == WssPacketType.SignallingMessage)
            {
                return WssSignallingMessage.ParseBuffer(buffer);
            }
            else if (packetType == WssPacketType.ConnectionStateUpdate)
            {
                return WssConnectionStateUpdate.ParseBuffer(buffer);
            }
            else if (packetType == WssPacketType.ChangeMediaParametersResponse)
            {
                return WssChangeMediaParametersResponse.ParseBuffer(buffer);
            }
            else
            {
                // Any type without a case here throws instead of returning null.
                throw new Exception(string.Format("WssPacketType {0} does not have a WssPacket subsclass associated with it", packetType.ToString()));
            }
        }

        public int Version
        {
            get
            {
                return _buffer.Read4(0, 0);
            }
            set
            {
                _buffer.Write4(value, 0, 0);
            }
        }

        public WssPacketType PacketType
        {
            get
            {
                return (WssPacketType) (_buffer.Read4(0, 4) + 1);
            }
            set
            {
                // Subtracting 1 makes the enum zero-based so that it fits the 4-bit field, which
                // holds enum values 1 to 16.
                var zeroBasedEnum = ((int) value) - 1;
                _buffer.Write4(zeroBasedEnum, 0, 4);
            }
        }

        public int StreamId
        {
            get
            {
                // The stream id lives in one byte, so it ranges from 0 to 255; the setter throws
                // for values above 255.
                return _buffer.Read8(1);
            }
            set
            {
                if (value > 255)
                {
                    throw new Exception("Invalid StreamId of " + value.ToString());
                }

                if (PacketType == WssPacketType.StunRequest && PacketType == WssPacketType.StunResponse)
                {
                    throw new Exception("Cannot set Stream Id on  WSS Stun Request/Response packets.");
                }

                _buffer.Write8(value, 1);
            }
        }

        public void Release()
        {
            // Null-conditional, so releasing a packet that has no buffer does nothing.
            Buffer?.Free();
        }
    }
}
