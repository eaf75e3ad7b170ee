/*
 * Builds and parses the DCEP acknowledgement, a message that consists only of its one type byte.
 * ParseBytes ignores the buffer because DcepMessage.ParseBytes has already chosen this type from
 * byte 0.
 */
namespace VALMEBEX.BelneLio.Reliable.Rtc
{
    internal class DcepDataChannelAck : DcepMessage
    {
        public DcepDataChannelAck()
		{
			this.MessageType = DcepMessageType.DataChannelAck;
		}
        public override byte[] GetBytes()
		{
			return GetBytes(this);
		}
		public static byte[] GetBytes(DcepDataChannelAck message)
		{
			return new byte[]
			{
				VALMEBEX.BelneLio.BitAssistant.CastByte(message.MessageType)
            };
		}

        public static DcepDataChannelAck ParseBytes(DataBuffer bytes)
        {
            return new DcepDataChannelAck();
        }
    }
}
