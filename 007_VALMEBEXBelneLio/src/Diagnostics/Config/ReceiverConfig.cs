/*
 * Receiver-level settings whose jitter buffer config is created on construction and cannot be
 * replaced.
 */
namespace VALMEBEX.BelneLio.Diagnostics.Config
{
    public class ReceiverConfig
    {
        public JitterBufferConfig JitterBuffer { get; private set; }

        public ReceiverConfig()
        {
            JitterBuffer = new JitterBufferConfig();
        }
    }
}
