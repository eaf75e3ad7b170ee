/*
 * Pairs an NTP timestamp with a transport system timestamp.
 */
namespace VALMEBEX.BelneLio.Rtp
{
    class LastSenderReportInfo
    {
        public long NtpTimestamp { get; set; }

        public long TransportSystemTimestamp { get; set; }
         
        public LastSenderReportInfo()
        {
        }
    }
}
