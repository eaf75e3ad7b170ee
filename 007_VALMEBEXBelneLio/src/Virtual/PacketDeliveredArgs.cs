/*
 * Holds a port number and a protocol type for a packet delivery.
 */
namespace VALMEBEX.BelneLio.Virtual
{
    internal class PacketDeliveredArgs
    {
        public int Port { get; set; }
        public ProtocolType ProtocolType { get; set; }
    }
}
