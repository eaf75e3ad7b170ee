/*
 * Defines the two DCEP message types, the shared parse that picks a concrete message from byte 0,
 * and the two-way mapping between channel types and their wire byte. Channel.ReceiveSctpMessage
 * and Transport use ParseBytes and TryParseAsDataChannelOpenMessage to recognise handshake
 * messages.
 */
using System;

namespace VALMEBEX.BelneLio.Reliable.Rtc
{
    internal class DcepMessageType
    {
        public const int DataChannelOpen = 3;

        public const int DataChannelAck = 2;
    }

    internal abstract class DcepMessage
    {
        public int MessageType { get; protected set; }

        protected DcepMessage()
        {
        }

        public abstract byte[] GetBytes();

        /// <summary>
        /// Byte 0 = 3 parses as an open request and 2 as an acknowledgement. Any other value gives
        /// null rather than throwing.
        /// </summary>
        public static DcepMessage ParseBytes(DataBuffer buffer)
        {
            var byte0 = buffer.Read8(0);
            if (byte0 == DcepMessageType.DataChannelOpen)
            {
                return DcepDataChannelOpen.ParseBytes(buffer);
            }
            else if (byte0 == DcepMessageType.DataChannelAck)
            {
                return DcepDataChannelAck.ParseBytes(buffer);
            }
            return null;
        }

        /// <summary>
        /// Each unordered variant is its ordered value plus 128: 0/128 Reliable, 1/129
        /// PartialReliableREXMIT, 2/130 PartialReliableTimed. Unknown bytes throw, which
        /// DcepDataChannelOpen.ParseBytes turns into null.
        /// </summary>
        public static ChannelType ParseChannelTypeByte(int typeByte)
        {
            if (typeByte == 0)
            {
                return ChannelType.Reliable;
            }
            else if (typeByte == 128)
            {
                return ChannelType.ReliableUnordered;
            }
            else if (typeByte == 1)
            {
                return ChannelType.PartialReliableREXMIT;
            }
            else if (typeByte == 129)
            {
                return ChannelType.PartialReliableREXMITUnordered;
            }
            else if (typeByte == 2)
            {
                return ChannelType.PartialReliableTimed;
            }
            else if (typeByte == 130)
            {
                return ChannelType.PartialReliableTimedUnordered;
            }
            else {
                throw new System.Exception("Reliable Data: unknow channel type.");
            }
        }

        /// <summary>
        /// Exact inverse of ParseChannelTypeByte. DcepDataChannelOpen.GetBytes passes the result
        /// through CastByte again when writing it.
        /// </summary>
        public static int GetByteFromChannelType(ChannelType type)
        {
            if (type == ChannelType.Reliable)
            {
                return 0;
            }
            else if (type == ChannelType.ReliableUnordered)
            {
                return BitAssistant.CastByte(128);
            }
            else if (type == ChannelType.PartialReliableREXMIT)
            {
                return 1;
            }
            else if (type == ChannelType.PartialReliableREXMITUnordered)
            {
                return BitAssistant.CastByte(129);
            }
            else if (type == ChannelType.PartialReliableTimed)
            {
                return 2;
            }
            else if (type == ChannelType.PartialReliableTimedUnordered)
            {
                return BitAssistant.CastByte(130);
            }
            else {
                throw new System.Exception("Reliable Data: unknown channel type.");
            }
        }

        /// <summary>
        /// Returns the open request or null. An acknowledgement and an unrecognised first byte both
        /// give null, which Transport uses to drop traffic on unknown streams.
        /// </summary>
        internal static DcepDataChannelOpen TryParseAsDataChannelOpenMessage(VALMEBEX.BelneLio.Sctp.Message msg)
        {
            var dcep = DcepMessage.ParseBytes(msg.Payload);
            if (dcep == null)
            {
                return null;
            }
            if (dcep.MessageType == DcepMessageType.DataChannelOpen)
            {
                return (DcepDataChannelOpen)dcep;
            }
            return null;
        }
    }
}
