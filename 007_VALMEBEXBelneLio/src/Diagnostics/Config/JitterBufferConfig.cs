/*
 * Jitter buffer diagnostics settings, disabled by default, with a 5000 ms collection interval.
 */
namespace VALMEBEX.BelneLio.Diagnostics.Config
{
    public class JitterBufferConfig
    {
        public bool Enabled { get; set; }

        public int IntervalMs { get; set; }

        public JitterBufferConfig()
        {
            IntervalMs = 5000;
        }
    }
}
