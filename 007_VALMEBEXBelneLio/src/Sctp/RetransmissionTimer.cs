/*
 * Holds a one-shot retransmission deadline computed from a smoothed-RTT callback; -1 in both times
 * marks it as stopped.
 */
namespace VALMEBEX.BelneLio.Sctp
{
    class RetransmissionTimer
    {
        public long StartTime { get; private set; }
        public long ExpiryTime { get; private set; }
        public Function0<int> GetSmoothedRTT { get; private set; }

        public RetransmissionTimer(Function0<int> getSmoothedRtt)
        {
            StartTime = -1;
            ExpiryTime = -1;

            GetSmoothedRTT = getSmoothedRtt;
        }

        public void StartTimer()
        {
            StartTime = Scheduler.GetCurrentTime();

            // The timeout is 1.5 times the smoothed RTT with a floor of 200: an RTT of 100 gives
            // 200, and 400 gives 600. With no callback, including after Destroy, it is 200.
            int base_ = 200;
            if (GetSmoothedRTT != null)
            {
                base_ = (int)(1.5 * GetSmoothedRTT());
            }

            int rto = MathAssistant.Max(base_, 200);
            ExpiryTime = StartTime + rto;
        }

        public void StopTimer()
        {
            StartTime = -1;
            ExpiryTime = -1;
        }

        public bool IsTimerExpired()
        {
            // Counts as expired only while active and only strictly after the deadline.
            return IsTimerActive() && Scheduler.GetCurrentTime() > ExpiryTime;
        }

        public bool IsTimerActive()
        {
            return StartTime != -1 && ExpiryTime != -1;
        }

        public void Destroy()
        {
            GetSmoothedRTT = null;
        }
    }
}
