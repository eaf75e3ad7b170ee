/*
 * Turns one received binary message into a typed packet by wrapping its bytes in a DataBuffer for
 * WssPacket.Parse.
 */
namespace VALMEBEX.BelneLio
{
    internal class WssDepacketizer
    {
        public WssPacket ProcessBytes(byte[] bytes)
        {
            return WssPacket.Parse(DataBuffer.FromBytes(bytes));
        }
    }
}
