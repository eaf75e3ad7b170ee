/*
 * RTP-level settings whose receiver config is created on construction and cannot be replaced.
 */
namespace VALMEBEX.BelneLio.Diagnostics.Config
{
    public class RtpConfig
    {
        public ReceiverConfig Receiver { get; private set; }

        public RtpConfig()
        {
            Receiver = new ReceiverConfig();
        }
    }
}
