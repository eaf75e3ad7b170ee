/*
 * Lowercase transport protocol names, udp and tcp, as string constants.
 */
namespace VALMEBEX.BelneLio.Sdp.Ice
{
    public static class TransportProtocol
    {
        public static string Udp
        {
            get { return "udp"; }
        }

        public static string Tcp
        {
            get { return "tcp"; }
        }
    }
}
