/*
 * Root of the nested diagnostics settings Rtp → Receiver → JitterBuffer, each created eagerly so
 * none is null.
 */
namespace VALMEBEX.BelneLio.Diagnostics.Config
{
    public class DiagnosticsConfig
    {
        public RtpConfig Rtp { get; private set; }

        public DiagnosticsConfig()
        {
            Rtp = new RtpConfig();
        }
    }
}
