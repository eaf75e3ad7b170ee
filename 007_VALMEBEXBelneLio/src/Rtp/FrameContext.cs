/*
 * Holds an RTP timestamp, a system timestamp and an optional clock rate that starts at zero unless
 * set.
 */
namespace VALMEBEX.BelneLio.Rtp
{
    class FrameContext
    {
        public FrameContext(long rtpTimeStamp, long systemTimestamp)
        {
            RtpTimestamp = rtpTimeStamp;
            SystemTimestamp = systemTimestamp;
        }

        public long RtpTimestamp { get; set; }

        public long SystemTimestamp { get; set; }

        public int ClockRate { get; set; }
    }

}
