using System;
using System.Linq;

namespace VALMEBEX.BelneLio.Sctp
{
    // The SCTP endpoint MUST maintain a Transmission Control Block (TCB)
    // containing basic connection information such as local and remote port
    // numbers, local and remote verification tags, and local and remote
    // Internet addresses.  The TCB MUST also maintain parameters that are
    // exchanged during the initiation and establishment phases.  The
    // association endpoint also MUST keep track of the current state of any
    // of its peer endpoints.

    /// <summary>
    /// The SCTP endpoint MUST maintain a Transmission Control Block (TCB) containing basic connection information such as local and remote port numbers, local and remote verification tags, and local and remote Internet addresses.  The TCB MUST also maintain parameters that are exchanged during the initiation and establishment phases.  The association endpoint also MUST keep track of the current state of any of its peer endpoints.
    /// </summary>
    internal class TransmissionControlBlock
    {
        /// <summary>
        /// Static, so every Transport constructor overwrites it for all transports. It bounds how
        /// long INIT and COOKIE_ECHO keep being retransmitted.
        /// </summary>
        public static int InitRetrasmitLifetime
        {
            get { return TransmissionControlBlock._initRetrasmitLifetime; }
            set { TransmissionControlBlock._initRetrasmitLifetime = value; }
        }

        internal const long MaxNumberStreamFormats = uint.MaxValue;
        public const int MaxDataChunkSize = 1200;
        /// <summary>
        /// 1300 bytes. BuildSctpPacket uses the same 1300 as a literal packet budget.
        /// </summary>
        public const int MaxDataPacketPayloadSize = MaxDataChunkSize + 100;
        /// <summary>
        /// Transport checks cookie timestamps against a literal 12000, which matches this value.
        /// </summary>
        public const int ValidCookieLife = 12000; //ms
        public const long MaxTsn = uint.MaxValue;
        public const int MaxSsn = UInt16.MaxValue;
        public const long MaxInitiateTag = uint.MaxValue;
        public const long MaxSuggestedCookieLifespanIncrement = uint.MaxValue;
        public const int T1InitRetransmissionInterval = 200; //ms
        public const int RtoInitial = 200; //ms
        public const int RtoMin = 100; //ms
        public const int RtoMax = 60000; //ms
        public const float RtoAlpha = 0.125f;
        public const float RtoBeta = 0.25f;
        public const int MaxAckDelay = 500; //ms
        internal const int AckNewDataPacketCountThreshold = 8;
        public const float ImmediateAckThreshold = 0.8f;
        /// <summary>
        /// Transport uses 0.95 as a literal in its congestion window fill check.
        /// </summary>
        internal const float CWNDSACKTriggerLimit = 0.95f;
        public DynamicAddressReconfigurationSupportParameters DynamicAddressReconfigurationSupport { get; set; }
        public AuthenticatedChunksParameters AuthenticatedChunksSupport { get; set; }
        public PartialReliabilitySupportParameters PartialReliabilitySupport { get; set; }
        public bool ExtraPacketInFlight { get; set; }
        public const int NumberOfPacketsProcessorYieldThreshold = 1000;
        public const int TimeToYield = 1;

        public const int MaxFTSNDelay = 500;
        public const int NumberOfDuplicateTsnsToSkip = 1;

        public long MyVerificationTag { get; set; }
        public long PeerVerificationTag { get; set; }
        public TcbState State { get; set; }

        public int OverallErrorCount { get; set; }
        public int OverallErrorThreshold { get; set; }
        public long PeerReceiverWindowCredit { get; set; }

        public long AdvertisedReceiverWindowCredit { get; set; }

        public long NextTsnToSend { get; set; }

        public bool RemoteLikelyInConnectedState { get; set; }
        public bool CookieAckSent { get; set; }

        public long GreatestReceivedTsn { get; set; }

        public long GreatestCumulativeTsnReceived { get; set; }

        public int SackCounter { get; set; }

        internal StreamCollection InboundStreams { get; set; }
        internal StreamCollection OutboundStreams { get; set; }

        public int AssociationPmtu { get; set; }

        public long CongestionWindow { get; set; }
        public long MaximumStaticCongestionWindow { get; set; }

        public long SsThresh { get; set; } //slow-start threshold;

        public long RetransmissionTimeout { get; set; }
        public long SmoothedRoundTripTime { get; set; }
        public long RoundTripTimeVariation { get; set; }

        public long PartialBytesAcked { get; set; } //initialized to 0
        public int RtoPending { get; set; } //an RTO calculation is pending
        public DateTime LastSentTime { get; set; }

        public long EarliestAllowedSackSendTime { get; set; }
        public ForwardTsnChunk MostRecentOutgoingForwardTsnChunk { get; set; }
        public int NumberOfDuplicateForwardTsnRequests { get; set; }

        public ScheduledItem SendForwardTsnScheduledItem { get; set; }
        public long EarliestAllowedRetransmissionTime { get; set; }

        public SackChunk FreshestReceivedSack { get; set; }

        public DataBuffer SecretKeyForCookie { get; private set; }

        /// <summary>
        /// Clears per-association send state. The RTO of 200 matches RtoInitial.
        /// </summary>
        public void ResetAssociationState()
        {
            RemoteLikelyInConnectedState = false;
            EarliestAllowedSackSendTime = ScheduledItem.Unset;
            EarliestAllowedRetransmissionTime = ScheduledItem.Unset;
            ExtraPacketInFlight = false;
            SackCounter = 0;
            RetransmissionTimeout = 200;
            CookieAckSent = false;
        }

        /// <summary>
        /// Builds a TCB from cookie values. NextTsnToSend starts at the verification tag, matching
        /// Initiate.
        /// </summary>
        public TransmissionControlBlock(
            long myVerificationTag,
            long peerVerificationTag,
            long peerReceiverWindowCredit,
            long lastReceivedTsnFromPeer,
            int numOutboundStreams,
            DataBuffer secretKey)
        {
            EarliestAllowedSackSendTime = ScheduledItem.Unset;
            EarliestAllowedRetransmissionTime = ScheduledItem.Unset;
            MyVerificationTag = myVerificationTag;
            PeerVerificationTag = peerVerificationTag;
            PeerReceiverWindowCredit = peerReceiverWindowCredit;
            NextTsnToSend = myVerificationTag;
            GreatestReceivedTsn = lastReceivedTsnFromPeer;
            OutboundStreams = new StreamCollection(numOutboundStreams);
            SecretKeyForCookie = secretKey;
            RemoteLikelyInConnectedState = false;
            CookieAckSent = false;
        }

        /// <summary>
        /// Endpoint TCB before any handshake. The tag stays 0 until Initiate picks one. Each
        /// instance gets its own 10 random bytes as cookie key, so a cookie signed by another
        /// instance fails the MAC check.
        /// </summary>
        public TransmissionControlBlock(int oc, int ic, long a_rwnd)
        {
            MyVerificationTag = 0;
            CookieAckSent = false;
            this.State = TcbState.ClosedNeverOpened;
            this.OutboundStreams = new StreamCollection(oc);
            this.InboundStreams = new StreamCollection(ic);
            this.AdvertisedReceiverWindowCredit = a_rwnd;
            SecretKeyForCookie = _DataBufferPool.Take(10);
            new Randomizer().NextBytes(SecretKeyForCookie.Data);
            ResetAssociationState();
        }

        /// <summary>
        /// No secret key is passed, so GetNewCookie on a TCB built this way logs an error and
        /// returns null.
        /// </summary>
        public TransmissionControlBlock(StateCookie cookie)
            : this(cookie.MyVerificationTag, cookie.PeerVerificationTag, cookie.PeerReceiverWindowCredit, cookie.LastReceivedTsnFromPeer, cookie.NumberOfOutboundStreams, null)
        {

        }

        /// <summary>
        /// PR is written into the cookie only when it was negotiated for this association, not
        /// merely supported. The timestamp is the base of the 12000 ms cookie lifetime check.
        /// </summary>
        public StateCookie GetNewCookie()
        {
            if (SecretKeyForCookie != null)
            {
                bool usePR = false;
                if (PartialReliabilitySupport != null && PartialReliabilitySupport.PartialReliabilityUsedInThisAssociation)
                    usePR = true;

                return new StateCookie(MyVerificationTag, PeerVerificationTag, PeerReceiverWindowCredit, GreatestReceivedTsn, OutboundStreams.Count, Scheduler.GetCurrentTime(), SecretKeyForCookie, usePR);
            }
            else
            {
                Log.Error("SCTP: Missing secret key to sign outgoing cookie.");
                return null;
            }
        }

        private static IDataBufferPool _DataBufferPool = DataBufferPool.GetTracer(typeof(TransmissionControlBlock));
        private static int _initRetrasmitLifetime = 10000;
    }
}
