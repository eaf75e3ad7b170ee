/*
 * Tracks bytes in flight and adjusts the congestion window, slow-start threshold and
 * partial-bytes-acked counter kept on the related transmission control block. Initialize must run
 * first to seed those values. The sender reports sends through UpdateBytesInFlight, checks
 * CanSendData, feeds each SACK to UpdateCongestionControlParameters, and reports loss through
 * RetransmissionTimerHasExpired or EnterFastRecovery. The phase is not stored but recomputed from
 * the window and threshold on each read.
 */
namespace VALMEBEX.BelneLio.Sctp
{
    class CongestionControlManager
    {
        public TransmissionControlBlock RelatedTransmissionControlBlock { get; set; }
        public CongestionControlPhase Phase { get { return RelatedTransmissionControlBlock.CongestionWindow <= RelatedTransmissionControlBlock.SsThresh ? CongestionControlPhase.SlowStart : CongestionControlPhase.CongestionAvoidance; }}

        bool _MaxedCwnd = false;
        bool _EnteredFastRecovery = false;
        SackChunk _PreviousSack = null;

        public const long DefaultCongestionWindowSize = 4380;

        public long BytesInFlight { get; private set; }
        /// <summary>
        /// Fixed segment size used for every window increase and for the 4 * 1300 = 5200 floor on
        /// the threshold.
        /// </summary>
        long _MTU = 1300;
        public long FastRecoveryExitTsn { get; private set; }

        public CongestionControlManager(TransmissionControlBlock relatedTransmissionControlBlock)
        {
            RelatedTransmissionControlBlock = relatedTransmissionControlBlock;
            FastRecoveryExitTsn = -1;
        }

        public void Initialize()
        {
            RelatedTransmissionControlBlock.CongestionWindow = DefaultCongestionWindowSize;
            RelatedTransmissionControlBlock.SsThresh = 10000;
            RelatedTransmissionControlBlock.PartialBytesAcked = 0;
        }
        
        public void UpdateCongestionControlParameters(SackChunk newSack, long newlyAckedBytes)
        {
            // A repeated SACK is ignored, so it cannot lower the flight count or grow the window
            // twice.
            if (newSack == null || _PreviousSack == newSack)
            {
                return;
            }

            RelatedTransmissionControlBlock.PeerReceiverWindowCredit = newSack.AdvertisedReceiverWindowCredit;
            BytesInFlight -= newlyAckedBytes;

            // Fast recovery ends once the cumulative ack no longer compares as result 2 against
            // the exit TSN, which re-enables window growth below.
            if (FastRecoveryExitTsn != -1 &&
                DataChunk.CompareTsns(newSack.CumulativeTsnAck, FastRecoveryExitTsn) != 2)
            {
                FastRecoveryExitTsn = -1;
            }

            // The first SACK after entering fast recovery cuts the window once, with a floor of
            // 5200: a 20000-byte window becomes 10000, and a 6000-byte window becomes 5200.
            if (_EnteredFastRecovery)
            {
                _EnteredFastRecovery = false;
                RelatedTransmissionControlBlock.SsThresh =
                    MathAssistant.Max(RelatedTransmissionControlBlock.CongestionWindow / 2, 4 * _MTU);

                RelatedTransmissionControlBlock.CongestionWindow = RelatedTransmissionControlBlock.SsThresh;
                RelatedTransmissionControlBlock.PartialBytesAcked = 0;
            }
            else
            {
                if (Phase == CongestionControlPhase.SlowStart)
                {
                    // Slow start adds one MTU per SACK, and only when the window was full, the
                    // cumulative ack moved up and no fast recovery is active.
                    if (_MaxedCwnd &&
                        (_PreviousSack == null || newSack.CumulativeTsnAck > _PreviousSack.CumulativeTsnAck) &&
                        FastRecoveryExitTsn == -1)
                    {
                        RelatedTransmissionControlBlock.CongestionWindow += _MTU;
                    }
                }
                else if (Phase == CongestionControlPhase.CongestionAvoidance && FastRecoveryExitTsn == -1)
                {
                    // Congestion avoidance adds one MTU per full window acknowledged. Example:
                    // window 13000, 12000 pending, 2000 newly acked gives a counter of 1000 and a
                    // window of 14300.
                    RelatedTransmissionControlBlock.PartialBytesAcked += newlyAckedBytes;
                    if (RelatedTransmissionControlBlock.PartialBytesAcked >=
                        RelatedTransmissionControlBlock.CongestionWindow)
                    {
                        RelatedTransmissionControlBlock.PartialBytesAcked =
                            RelatedTransmissionControlBlock.PartialBytesAcked -
                            RelatedTransmissionControlBlock.CongestionWindow;

                        RelatedTransmissionControlBlock.CongestionWindow += _MTU;
                    }
                }
            }

            if (BytesInFlight < RelatedTransmissionControlBlock.CongestionWindow)
            {
                _MaxedCwnd = false;
            }

            _PreviousSack = newSack;
        }

        public void AllDataAcknowledged()
        {
            RelatedTransmissionControlBlock.PartialBytesAcked = 0;
        }

        public void RetransmissionTimerHasExpired()
        {
            // On timeout the threshold becomes half the window (floor 5200) and the window drops
            // to one MTU, which puts the phase back into slow start.
            RelatedTransmissionControlBlock.SsThresh =
                MathAssistant.Max(RelatedTransmissionControlBlock.CongestionWindow / 2, 4 * _MTU);

            RelatedTransmissionControlBlock.CongestionWindow = _MTU;
        }

        public bool CanSendData()
        {
            // Both limits are checked against bytes already outstanding, so a send allowed here
            // can push the flight past either limit.
            return BytesInFlight < RelatedTransmissionControlBlock.PeerReceiverWindowCredit &&
                   BytesInFlight < RelatedTransmissionControlBlock.CongestionWindow;
        }

        public void UpdateBytesInFlight(long numBytes)
        {
            BytesInFlight += numBytes;
            if (BytesInFlight > RelatedTransmissionControlBlock.CongestionWindow)
            {
                _MaxedCwnd = true;
            }
        }

        /// <summary>
        /// -1 means not in fast recovery. Only the first entry arms the one-time window cut; later
        /// calls move the exit TSN only when the stored one compares as result 2 against the new
        /// one.
        /// </summary>
        public void EnterFastRecovery(long exitTsn)
        {
            if (FastRecoveryExitTsn == -1)
            {
                _EnteredFastRecovery = true;
            }

            if (FastRecoveryExitTsn == -1 || DataChunk.CompareTsns(FastRecoveryExitTsn, exitTsn) == 2)
            {
                FastRecoveryExitTsn = exitTsn;
            }
        }

        public bool IsInFastRecoveryMode()
        {
            return FastRecoveryExitTsn != -1;
        }
    }
}
