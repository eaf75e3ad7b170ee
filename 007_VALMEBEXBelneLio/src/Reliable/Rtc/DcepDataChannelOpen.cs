/*
 * Builds and parses the DCEP open request, which names a channel's type, priority, reliability
 * parameter, label and subprotocol. GetBytes writes a 12-byte header followed by the label and
 * subprotocol in UTF-8, and ParseBytes reads the same offsets back, so the two must change
 * together.
 */
using System;
using System.Text;

namespace VALMEBEX.BelneLio.Reliable.Rtc
{
    internal class DcepDataChannelOpen : DcepMessage
    {
        public string SubProtocol
        {
            get;
            private set;
        }

        public ChannelType ChannelType
        {
            get;
            private set;
        }

        public string Label
        {
            get;
            private set;
        }

        public long ReliabilityParameter
        {
            get;
            private set;
        }

        public int ChannelPriority
        {
            get;
            private set;
        }

        public DcepDataChannelOpen(ChannelType requestedChannelType) : this(requestedChannelType, "", "")
        {

        }

        /// <summary>
        /// Priority defaults to Normal (256) and the reliability parameter to 0. ParseBytes
        /// overwrites both with the values read.
        /// </summary>
        public DcepDataChannelOpen(ChannelType requestedChannelType, string channelLabel, string subprotocol)
		{
            this.ChannelType = requestedChannelType;
            this.SubProtocol = subprotocol;
			this.MessageType = DcepMessageType.DataChannelOpen;
			this.Label = channelLabel;
			this.ChannelPriority = VALMEBEX.BelneLio.Reliable.ChannelPriority.Normal;
			this.ReliabilityParameter = 0;
		}
        public override byte[] GetBytes()
		{
            return GetBytes(this);
		}
		/// <summary>
		/// Layout: byte 0 is the message type, byte 1 the channel type, bytes 2-3 the priority, 4-7
		/// the reliability parameter, 8-9 the label length and 10-11 the subprotocol length,
		/// followed by the label bytes and then the subprotocol bytes. For label "chat" and
		/// subprotocol "" the array is 12 + 4 = 16 bytes, with the label at bytes 12-15.
		/// </summary>
		public static byte[] GetBytes(DcepDataChannelOpen message)
		{
			var byteCollection = new ByteCollection();
			byteCollection.Add(VALMEBEX.BelneLio.BitAssistant.CastByte(message.MessageType));
			byteCollection.Add(VALMEBEX.BelneLio.BitAssistant.CastByte(GetByteFromChannelType(message.ChannelType)));
			byteCollection.AddRange(Binary.ToBytes16(message.ChannelPriority, false));
			byteCollection.AddRange(Binary.ToBytes32(message.ReliabilityParameter, false));

			var labelBytes = Encoding.UTF8.GetBytes(message.Label);
			var protocolBytes = Encoding.UTF8.GetBytes(message.SubProtocol);

			// The lengths are UTF-8 byte counts, not character counts, matching how ParseBytes
			// slices the buffer.
			byteCollection.AddRange(Binary.ToBytes16(labelBytes.Length, false));
			byteCollection.AddRange(Binary.ToBytes16(protocolBytes.Length, false));

			byteCollection.AddRange(labelBytes);
            byteCollection.AddRange(protocolBytes);
			return byteCollection.ToArray();
		}

        /// <summary>
        /// Any read failure is caught and gives null, for example a buffer shorter than its lengths
        /// claim or an unknown channel type byte. Callers treat null as not an open request.
        /// </summary>
        public static DcepDataChannelOpen ParseBytes(DataBuffer buffer)
        {
            try
            {
                var type = DcepMessage.ParseChannelTypeByte(buffer.Read8(1));
                var labelLength = buffer.Read16(8);
                var protocolLength = buffer.Read16(10);

                var label = buffer.ReadUtf8String(12, labelLength);
                var subprotocol = buffer.ReadUtf8String(12 + labelLength, protocolLength);

                var message = new DcepDataChannelOpen(type, label, subprotocol);
                message.ChannelPriority = buffer.Read16(2);
                message.ReliabilityParameter = buffer.Read32(4);
                return message;
            }
            catch (Exception)
            {
                return null;
            }
        }
    }
}
