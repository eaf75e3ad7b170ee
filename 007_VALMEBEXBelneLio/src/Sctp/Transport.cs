/*
 * Runs one SCTP association over a DTLS transport. It performs the INIT, INIT ACK, COOKIE ECHO and
 * COOKIE ACK handshake, splits user messages into DATA chunks, and bundles control, SACK and DATA
 * chunks into packets against a 1300-byte budget. It also reassembles incoming DATA into messages
 * raised through OnMessage. Outgoing work goes through one scheduled item that runs
 * ProcessOutgoingQueueLoop; SendData, incoming-packet handling and the handshake responders
 * enqueue chunks and trigger that item. Incoming bytes from the DTLS OnReceive events subscribed
 * in Start pass checksum, parse and verification-tag checks, then update the receive queue, the
 * stored SACK and delayed-SACK timing that the loop later acts on. Mutable state lives in the
 * transmission control block and the queues, guarded by the lock object given to the constructor.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Linq;
using System.Net;
using VALMEBEX.BelneLio;
using VALMEBEX.BelneLio.Ice;

namespace VALMEBEX.BelneLio.Sctp
{
    internal class Transport
    {

        private LogContext _logContext;

        /// <summary>
        /// Built lazily on first read, so a transport that never logs never allocates one. When
        /// built this way it carries only this transport's Id; UpdateLogContext replaces it with a
        /// copy of a caller-supplied context.
        /// </summary>
        protected internal LogContext LogContext
        {
            get
            {
                if (_logContext == null)
                {
                    _logContext = new LogContext
                    {
                        SctpTrasnportId = Id
                    };
                }

                return _logContext;
            }
        }

        /// <summary>
        /// Clones the supplied context rather than keeping the caller's instance, so writing
        /// SctpTrasnportId here does not alter the caller's context. A null argument yields a fresh
        /// context. The Id is stamped last in both branches, so it must already be set when this
        /// runs; the constructor assigns Id just before calling it.
        /// </summary>
        internal void UpdateLogContext(LogContext context)
        {
            if (context != null)
            {
                _logContext = context.Clone();
            }
            else
            {
                _logContext = new LogContext();
            }
            _logContext.SctpTrasnportId = Id;
        }

        // RFC4960 6.1. Verification Tag
        // To avoid Mandatory Procedural Requirements (RFC7127), and because the port numbers are resolvd via a signalling mechanism before the SCTP association is started, this implementation currently does not support changing the remote port number.
        internal const int DefaultPort = 5000;

        #region Fields

        /// <summary>
        /// Transmission Control Block
        /// </summary>
        private readonly TransmissionControlBlock _TCB;

        /// <summary>
        /// Lock object supplied by the constructor and also handed to the send and receive data
        /// queues, so one monitor covers the queues and this transport. Monitor locks are
        /// reentrant, which is why methods such as BuildSctpPacket can lock again while
        /// ProcessOutgoingQueueLoop already holds it.
        /// </summary>
        private readonly object _StateLock;
        private readonly IScheduler _Scheduler;

        /// <summary>
        /// Transport whose DTLS layer Dispatch sends through. Stop and CloseOnFailure set it to
        /// null, after which Dispatch sends nothing.
        /// </summary>
        private BundleTransport _InnerTransport;
        /// <summary>
        /// Second bundle transport. Start subscribes to its DTLS receive event as well as the
        /// primary's, so switching to it changes only where outgoing packets go.
        /// </summary>
        private BundleTransport _InnerTransportAlternative;

        /// <summary>
        /// Set of congestion control parameters.
        /// </summary>
        private readonly CongestionControlManager _CongestionControlManager;

        /// <summary>
        /// The T3 timer.
        /// </summary>
        private readonly RetransmissionTimer _RetransmissionTimer;

        /// <summary>
        /// Receiver message tracker tracks which messages have been received and might get delivered to the user as soon as some gap ACKs are received.
        /// </summary>
        private readonly ReceiveMessageTracker _ReceiveMessageTracker;

        /// <summary>
        /// The single scheduled item that runs ProcessOutgoingQueueLoop. Start adds it to the
        /// scheduler, and most producers of work call Trigger on it instead of sending directly.
        /// </summary>
        private readonly ScheduledItem _OutgoingQueueScheduledItem;

        public Action1<Message> OnMessage { get; set; }

        /// <summary>
        /// Starts at Unset (-1), which SendData treats as having no size limit.
        /// </summary>
        private long _MaxMessageSize = Unset;

        public long MaxMessageSize
        {
            get
            {
                return _MaxMessageSize;
            }
            set
            {
                _MaxMessageSize = value;
            }
        }

        private readonly SendDataQueue _SendDataQueue;

        private readonly SendControlChunkQueue _SendControlChunkQueue = new SendControlChunkQueue();

        /// <summary>
        /// ERROR chunk listing INIT ACK parameters the peer must be told about. BuildSctpPacket
        /// bundles it with the COOKIE ECHO when both fit in 1300 bytes. Otherwise it stays here
        /// until a COOKIE ACK arrives, and then it is queued on its own.
        /// </summary>
        private ErrorChunk _ErrorToCombineWithCookieEcho;

        /// <summary>
        /// Cursor into the send queue. Each outgoing-queue run resets it to the first
        /// unacknowledged chunk, and successive BuildSctpPacket calls in that run advance it, so
        /// later packets continue where earlier ones stopped.
        /// </summary>
        private DataChunk _NextDataChunkToBeExaminedForSending;

        /// <summary>
        /// Set at each outgoing-queue run from the T3 timer's expiry. While it is true,
        /// BuildSctpPacket resends chunks that were transmitted no later than the timer's start
        /// time.
        /// </summary>
        private bool _DataRetransmission;
        /// <summary>
        /// Lets a fast-retransmit chunk be sent even when the congestion window forbids it.
        /// ProcessOutgoingQueueLoop sets it while in fast recovery, and BuildSctpPacket clears it
        /// after every packet, so the bypass lasts for one packet per run.
        /// </summary>
        private bool _SendFastRecoveryChunk;

        private readonly ReceiveDataQueue _ReceiveDataQueue;
        #endregion

        #region SendData
        /// <summary>
        /// Validates the message, then fragments it into DATA chunks under the state lock. Each
        /// chunk gets the next TSN and the stream's current SSN; the chunks are appended to the
        /// send queue and the outgoing queue is triggered. Returns null on success and an Error for
        /// empty payloads, oversize messages, unknown streams or states that forbid DATA. Nothing
        /// is transmitted here.
        /// </summary>
        public Error SendData(Message message)
        {
            if (message == null || message.Payload == null || message.Payload.Length == 0)
            {
                return new Error(ErrorCode.SctpNoPayloadData, new Exception("SCTP payload cannot be null or empty."));
            }
            // The limit applies only once MaxMessageSize is set. For example, with MaxMessageSize
            // 65536 a 70000-byte payload is refused, while with Unset any size passes.
            if (message.Payload.Length> MaxMessageSize && MaxMessageSize!= Unset)
            {
                return new Error(ErrorCode.SctpNoPayloadData, new Exception(string.Format("Message size transmitted over Data Stream is greater than the peer is willing to receive. Message size: {0} bytes. Maximum message size peer is willing to receive: {1} bytes.", message.Payload.Length.ToString(), MaxMessageSize.ToString())));
            }

            // The payload is copied to an array before the lock is taken, and the fragments are
            // later cut from that copy.
            byte[] buffer = message.Payload.ToArray();
            bool unordered = message.Unordered;
            int streamId = message.StreamId;
            long payloadType = message.PayloadType;

            lock (_StateLock)
            {

                // Streams are indexed from zero. With 10 outbound streams, ids 0 to 9 pass and 10
                // is refused. The stream count can shrink after the INIT ACK, so a stream id that
                // was valid earlier may be refused here.
                if (streamId > (_TCB.OutboundStreams.Count - 1))
                {
                    //receiverStream doesn't exist and we are not building first DATA segment
                    return new Error(ErrorCode.SctpUnsupportedStream, new Exception(string.Format("SCTP: Communication on an unsupported SCTP stream {0}.", streamId.ToString())));
                }

                // DATA is accepted in CookieEchoed as well as Established and Closing, so messages
                // sent while the handshake finishes wait in the queue and can leave right after
                // the COOKIE ECHO.
                if (!CanSendDataChunksInState)
                {
                    return new Error(ErrorCode.SctpInvalidState, new Exception(string.Format("SCTP: Communication is only allowed in the Established, Closing or CookieEchoed state. Sctp transport is in {0} state.", State.ToString())));
                }

                // Maximum user-data bytes per DATA chunk. Combined with the 1300-byte packet
                // budget in BuildSctpPacket, this leaves room for chunk headers and bundled
                // control chunks.
                const int maximumDataChunkSize = 1200;

                ByteCollection outBytes = new ByteCollection(buffer);

                bool beginning = true;
                bool done = false;
                int offset = 0;
                // Worked example for a 3000-byte payload: the fragments are 1200, 1200 and 600
                // bytes at TSNs T, T+1 and T+2. Only the first has the beginning flag and only the
                // last has the ending flag. A payload of exactly 1200 bytes ends the loop on its
                // first pass, giving one chunk with both flags.
                int length = MathAssistant.Min(outBytes.Count, maximumDataChunkSize);

                while (!done)
                {
                    // The loop stops when the current fragment reaches the end of the buffer. For
                    // 3000 bytes this happens on the third pass, when length is 600 and 3000 -
                    // 2400 is 600.
                    if (length == (outBytes.Count - offset))
                    {
                        done = true;
                    }

                    if (_log.IsVerboseEnabled)
                    {
                        _log.Verbose(this.LogContext, string.Format("Adding a new DATA chunk with TSN {0} to the outgoing queue at {1}.", _TCB.NextTsnToSend.ToString(), Scheduler.GetCurrentTime().ToString()));
                    }

                    Stream ls = _TCB.OutboundStreams.GetStream(streamId);

                    // Every fragment of one message carries the same stream sequence number,
                    // because NextSsn is advanced only after the loop. The ending flag is passed
                    // again as the last argument, so the final fragment also carries that setting.
                    DataChunk dc = new DataChunk(
                    unordered, beginning, done,
                    _TCB.NextTsnToSend, streamId, ls.NextSsn, payloadType,
                    outBytes.GetRange(offset, length),
                    done
                    );//SackImmediately is either true or false

                    // The message is kept on the chunk so that StopAllDataChunkTransmission can
                    // report failure and ProcessOutgoingQueueLoop can report success for it later.
                    dc.Message = message;
                    dc.Acked = false;

                    beginning = false;

                    // Chunks enter the send queue in TSN order. BuildSctpPacket and the SACK
                    // processing walk the queue in that order.
                    _SendDataQueue.Add(dc);

                    offset = offset + length;
                    length = MathAssistant.Min(outBytes.Count - offset, maximumDataChunkSize);
                    // IncrementTSN is used rather than plain addition, so sequence-number
                    // wraparound is left to DataChunk.
                    _TCB.NextTsnToSend = DataChunk.IncrementTSN(_TCB.NextTsnToSend);
                }

                // Unordered messages do not consume a stream sequence number. Ordered ones advance
                // the stream's SSN once per message, not once per fragment.
                if (!unordered)
                {
                    Stream ls = _TCB.OutboundStreams.GetStream(streamId);
                    ls.NextSsn = DataChunk.IncrementSSN(ls.NextSsn);
                }

                // Only triggers the outgoing-queue item. The congestion window and the packet
                // building decide later when the chunks actually leave.
                _Scheduler.Trigger(_OutgoingQueueScheduledItem);

                return null;
            }
        }
        #endregion


        #region Extensions

        /// <summary>
        /// Reads and writes the local flag on the TCB's partial-reliability parameters. The getter
        /// returns false, with an error log, when no TCB exists; the setter throws in that case.
        /// RespondWithINIT_ACK and RespondWithCOOKIE_ECHO consult this flag when the peer offers
        /// the extension.
        /// </summary>
        public bool LocalSupportsPartialReliabilityExtension
        {
            get
            {
                var local_tcb = _TCB;
                if (local_tcb != null)
                {
                    var prsp = local_tcb.PartialReliabilitySupport;
                    return prsp != null && prsp.PartialReliabilitySupportedByThisEndpoint;
                }

                _log.Error(this.LogContext, "SCTP: TCB is not set, cannot get support for partial reliability extension.");
                return false;
            }
            set
            {
                var local_tcb = _TCB;
                if (local_tcb != null)
                {
                    var prsp = local_tcb.PartialReliabilitySupport;
                    if (prsp == null)
                    {
                        prsp = new PartialReliabilitySupportParameters(value);
                    }
                    prsp.PartialReliabilitySupportedByThisEndpoint = value;
                }
                else
                {
                    throw new Exception("SCTP: TCB is not set, cannot set support for partial reliability extension.");
                }
            }
        }

        #endregion

        /// <summary>
        /// Set only by CloseOnFailure, which wraps the triggering exception with the internal-error
        /// code.
        /// </summary>
        public Error Error { get; private set; }

        public string Id { get; private set; }


        /// <summary>
        /// Sentinel -1 used for MaxMessageSize and for TSN-like values compared through
        /// Transport.Unset. It is separate from ScheduledItem.Unset.
        /// </summary>
        public static int Unset
        {
            get 
            {
                return -1;
            }
        }

        /// <summary>
        /// Used as both source and destination port in every common header this class builds,
        /// including ABORT packets.
        /// </summary>
        public int Port { get; set; }

        internal BundleTransport InnerTransport
        {
            get
            {
                return _InnerTransport;
            }
            set
            {
                if (_InnerTransport != value)
                {
                    _InnerTransport = value;
                }
            }
        }

        public event Action0 OnAbortReceived;

        /// <summary>
        /// Counts New as closed, so a transport that was never started reports IsClosed as true
        /// along with Closing, Closed and Failed. Failing is not included.
        /// </summary>
        public bool IsClosed
        {
            get
            {
                if (this.State == TransportState.Closed || this.State == TransportState.Closing || this.State == TransportState.Failed || this.State == TransportState.New)
                {
                    return true;
                }
                return false;
            }
        }

        /// <summary>
        /// Start does nothing while this is true, so a running or closing association is not
        /// initiated twice.
        /// </summary>
        private bool Active
        {
            get
            {
                if (this.State == TransportState.Closing || this.State == TransportState.Connected || this.State == TransportState.Connecting)
                {
                    return true;
                }
                return false;
            }
        }

        #region State
        /// <summary>
        /// Raw TCB state read and written under the lock. Reads return ClosedNeverOpened when there
        /// is no TCB.
        /// </summary>
        private TcbState InnerState
        {
            get
            {
                lock (_StateLock)
                {

                    if (_TCB != null)
                    {
                        return _TCB.State;
                    }
                    return TcbState.ClosedNeverOpened;
                
                }
            }

            // Writes that do not change the state are ignored, so OnStateChange fires only on real
            // transitions. The handler runs while the state lock is held.
            set
            {
                lock (_StateLock)
                {
                    if (_TCB != null)
                    {
                        if (value != _TCB.State)
                        {
                            _TCB.State = value;
                            if (_log.IsVerboseEnabled)
                            {
                                _log.Verbose(this.LogContext, String.Format("SCTP: Moving into the {0} state at {1}.", value.ToString(), Scheduler.GetCurrentTime().ToString()));
                            }
                            else 
                            {
                                _log.Debug(this.LogContext, String.Format("SCTP: Moving into the {0} state.", value.ToString()));
                            }
                            Action1 <Transport> h = this.OnStateChange;
                            if (h != null)
                            {
                                h(this);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Used both to refuse SendData and to gate DATA inclusion in BuildSctpPacket. It reads
        /// InnerState up to three times; each read takes the lock separately.
        /// </summary>
        private bool CanSendDataChunksInState
        {
            get
            {
                return (InnerState == TcbState.Established || InnerState == TcbState.Closing || InnerState == TcbState.CookieEchoed);
            }
        }

        /// <summary>
        /// Maps detailed TCB states onto the public state. CookieWait and CookieEchoed both map to
        /// Connecting, ClosedNeverOpened maps to New, and any unlisted TCB state is logged as an
        /// error and also reported as New.
        /// </summary>
        public TransportState State
        {
            get
            {
                lock (_StateLock)
                {

                    if (_TCB != null)
                    {
                        if (_TCB.State == TcbState.ClosedNeverOpened)
                        {
                            //No transaction has been attempted yet
                            return TransportState.New;
                        }
                        else if (_TCB.State == TcbState.Failed)
                        {
                            return TransportState.Failed;
                        }
                        else if (_TCB.State == TcbState.Closed)
                        {
                            return TransportState.Closed;
                        }
                        else if (_TCB.State == TcbState.Closing)
                        {
                            return TransportState.Closing;
                        }
                        else if (_TCB.State == TcbState.Failing)
                        {
                            return TransportState.Failing;
                        }
                        else if (_TCB.State == TcbState.CookieEchoed)
                        {
                            return TransportState.Connecting;
                        }
                        else if (_TCB.State == TcbState.CookieWait)
                        {
                            return TransportState.Connecting;
                        }
                        else if (_TCB.State == TcbState.Established)
                        {
                            return TransportState.Connected;
                        }
                        else
                        {
                            _log.Error(this.LogContext, string.Format("SCTP: unknown TCB state {0}.", (_TCB.State).ToString()));
                            return TransportState.New;
                        }
                    }
                    return TransportState.New;

                }
            }
        }

        #endregion

        #region Start
        /// <summary>
        /// Adds the outgoing-queue item to the scheduler, subscribes to incoming packets on both
        /// DTLS transports, and sends an INIT. All of this happens under the state lock and only
        /// when the association is not already Connecting, Connected or Closing.
        /// </summary>
        public void Start()
        {
            lock (_StateLock)
            {
                if (!this.Active)
                {
                    
                    _Scheduler.Add(_OutgoingQueueScheduledItem);

                    VALMEBEX.BelneLio.Dtls.Transport dtlsP = _InnerTransport.DtlsTransport;
                    VALMEBEX.BelneLio.Dtls.Transport dtlsA = _InnerTransportAlternative.DtlsTransport;

                    if (dtlsP != null)
                    {
                        // Removing the handler before adding it keeps repeated Start calls from
                        // stacking duplicate subscriptions on the same event.
                        dtlsP.OnReceive -= ProcessIncomingSctpPacket;
                        dtlsP.OnReceive += ProcessIncomingSctpPacket;
                    }

                    if (dtlsA != null)
                    {
                        dtlsA.OnReceive -= ProcessIncomingSctpPacket;
                        dtlsA.OnReceive += ProcessIncomingSctpPacket;
                    }

                    // Initiate acts only from Closed, Failed or ClosedNeverOpened. A Failing
                    // association passes the Active check here but sends no INIT.
                    Initiate();

                }
            }
        }

        public event Action1<Transport> OnStateChange;

        #endregion

        /// <summary>
        /// Aborts the association. It moves to Closing, sends an ABORT, clears queues and timers,
        /// unsubscribes from DTLS, moves to Closed and drops both inner transports. Calling it
        /// again after Closed or while Closing does nothing.
        /// </summary>
        public void Stop()
        {
            lock (_StateLock)
            {
                if (this.State != TransportState.Closed && this.State != TransportState.Closing)
                {
                    _log.Debug(this.LogContext, "SCTP: Association abort.");
                    // Entering Closing first makes IsTerminatingOrTerminated true, so
                    // ProcessIncomingSctpPacket drops packets that arrive during teardown.
                    InnerState = TcbState.Closing;
                    // The ABORT must be sent before _InnerTransport is set to null below, because
                    // Dispatch sends through that field and does nothing once it is null.
                    SendAbort();
                    Cleanup();

                    VALMEBEX.BelneLio.Dtls.Transport dtlsP = _InnerTransport.DtlsTransport;
                    VALMEBEX.BelneLio.Dtls.Transport dtlsA = _InnerTransportAlternative != null ? _InnerTransportAlternative.DtlsTransport : null;


                    if (dtlsP != null)
                    {
                        dtlsP.OnReceive -= ProcessIncomingSctpPacket;
                    }

                    if (dtlsA != null)
                    {
                        dtlsA.OnReceive -= ProcessIncomingSctpPacket;
                    }

                    // The second transition raises OnStateChange again, so listeners see Closing
                    // and then Closed.
                    InnerState = TcbState.Closed;

                    _InnerTransport = null;
                    _InnerTransportAlternative = null;
                }
            }
        }

        /// <summary>
        /// Reports failure for each queued message that still has its ending chunk in the send
        /// queue. It then empties the queue, unschedules and resets the outgoing-queue item, and
        /// resets the association state on the TCB.
        /// </summary>
        private void StopAllDataChunkTransmission()
        {
            lock (_StateLock)
            {
                foreach (var tsn in _SendDataQueue.Tsns)
                {
                    var dc = _SendDataQueue.GetChunk(tsn);
                    // Only ending chunks raise the failure, so a message split into several chunks
                    // is reported once, not once per fragment. The text says whether that last
                    // chunk had been acknowledged.
                    if (dc.Ending)
                    {
                        Message msg = dc.Message;
                        if (msg != null)
                        {
                            msg.RaiseFailure(new Exception(string.Format("SCTP: message delivery not acknowledged before shutdown. Chunk TSN {0}, chunk status: {1}acknowledged.",
                                dc.Tsn.ToString(), dc.Acked ? "" : "not ")));
                        }
                    }
                }

                _SendDataQueue.RemoveAll();

                // Removing and resetting the item stops any further ProcessOutgoingQueueLoop runs
                // until Start adds it again.
                if (_Scheduler != null && _OutgoingQueueScheduledItem != null)
                {
                    _Scheduler.Remove(_OutgoingQueueScheduledItem);
                    _OutgoingQueueScheduledItem.Reset();
                }
            }
            
            // Runs after the lock is released. Cleanup and CloseOnFailure call this method while
            // already holding the same lock.
            _TCB.ResetAssociationState();
        }

        /// <summary>
        /// Resend item of the most recent INIT or COOKIE ECHO, kept so
        /// StopAllControlChunkTransmission can cancel it.
        /// </summary>
        private ScheduledItem _InitiationControlChunkScheduledItem;
        /// <summary>
        /// Clears pending control chunks and cancels the handshake resend item. Other resend items
        /// already in the scheduler stop on their own once the state no longer matches, as
        /// ResendPacket shows.
        /// </summary>
        private void StopAllControlChunkTransmission()
        {
            _SendControlChunkQueue.RemoveAll();

            if (_Scheduler != null && _InitiationControlChunkScheduledItem != null)
            {
                _Scheduler.Remove(_InitiationControlChunkScheduledItem);
                _InitiationControlChunkScheduledItem.Reset();
            }
        }

        /// <summary>
        /// Shared teardown for Stop and CloseOnFailure. It stops data and control transmission,
        /// then stops and destroys the T3 timer.
        /// </summary>
        private void Cleanup()
        {
            StopAllDataChunkTransmission();
            StopAllControlChunkTransmission();

            var retransmissionTimer = _RetransmissionTimer;
            if(retransmissionTimer != null)
            {
                retransmissionTimer.StopTimer();
                retransmissionTimer.Destroy();
            }
        }

        /// <summary>
        /// Similar to Stop, but puts the transpoart in Failing - Failed states instead of Closing - Closed.
        /// </summary>
        /// <param name="ex">The exception that results in the failed state of the transport.</param>
        private void CloseOnFailure(Exception ex)
        {
            // Failure counterpart of Stop. It records Error, moves through Failing to Failed with
            // Cleanup in between, and drops the primary inner transport. No ABORT is sent on this
            // path.
            lock (_StateLock)
            {

                _log.Debug(this.LogContext, "SCTP: Failure occurred. Proceeding to Close the SCTP Association.");

                // The Error is set before any state change, so an OnStateChange handler reacting
                // to Failing can already read it.
                this.Error = new Error(ErrorCode.SctpInternalError, ex);
                InnerState = TcbState.Failing;

                Cleanup();

                InnerState = TcbState.Failed;
                _log.Debug(this.LogContext, "SCTP: Association shut down.");

                _InnerTransport = null;
            }
        }

        /// <summary>
        /// Builds a packet holding a single ABORT chunk with a user-initiated-abort cause. Passing
        /// false for the flag leaves the tag unreflected, so the header carries the peer's
        /// verification tag; CheckVerificationTag applies the same rule on receipt. The packet is
        /// sent at once, bypassing the queues.
        /// </summary>
        private void SendAbort()
        {
            bool t = false;
            AbortChunk ac;
            ErrorCause[] utVar = {new UserInitiatedAbort()};
            ac = new AbortChunk(t, utVar);
            CommonHeader ch = new CommonHeader(Port, Port, _TCB.PeerVerificationTag);
            Chunk[] tb = { ac };
            Packet packet = new Packet(ch, tb);
            Dispatch(DataBuffer.Wrap(packet.GetBytes()));
        }

        /// <summary>
        /// Sends raw packet bytes through the current inner transport's DTLS layer. Nothing is sent
        /// when there is no inner transport or the DTLS transport is closed, and the closed case is
        /// not logged. Send exceptions are logged as warnings and not rethrown, so callers never
        /// see a transmission failure.
        /// </summary>
        private void Dispatch(DataBuffer buffer)
        {
            BundleTransport innerTransport = this.InnerTransport;
            if (innerTransport != null)
            {
                VALMEBEX.BelneLio.Dtls.Transport dtlsTransport = innerTransport.DtlsTransport;
                if (dtlsTransport != null && !dtlsTransport.IsClosed)
                {
                    try
                    {
                        dtlsTransport.Send(buffer);
                    }
                    catch (Exception ex)
                    {
                        _log.Warn("Exception occurred while dispatching SCTP packet in SCTP Transport: " + ex.Message);
                    }
                }
                else if (dtlsTransport == null)
                {
                    VALMEBEX.BelneLio.Log.Debug("Cannot send SCTP message: DTLS transport is not set.");
                }
            }
        }

        /// <summary>
        /// Only the send target changes. Incoming packets from either DTLS transport already reach
        /// ProcessIncomingSctpPacket through the subscriptions made in Start.
        /// </summary>
        internal void SwitchToAlternativeInternalTransport()
        {
            //Inner transport will be switched to alternative when current is unable to communicate
            InnerTransport = _InnerTransportAlternative;
        }

        #region Timers

        /// <summary>
        /// Fixed at 200. The constructor uses it to cap the outgoing-queue interval, so the
        /// interval ends up 200 rather than 500.
        /// </summary>
        private int GetT3TimerExtension()
        {
            return 200;
        }
        
        /// <summary>
        /// Main send loop, run by the outgoing-queue item. Under the lock it applies the freshest
        /// SACK, updates congestion control and the T3 timer, decides whether data or a FORWARD TSN
        /// needs sending, and builds packets until BuildSctpPacket reports nothing stuck. After
        /// releasing the lock it dispatches the packets and reports acknowledged messages. It then
        /// locks again to schedule the next run.
        /// </summary>
        private void ProcessOutgoingQueueLoop(ScheduledItem item)
        {
            //this function should only be called for scheduled item _OutgoingQueueScheduledItem

            _Scheduler.Remove(item);

            // Packets are only collected under the lock; they are sent once it is released.
            List<Packet> packets = new List<Packet>();
            DataChunk[] acked = null;

            try
            {
                lock (_StateLock)
                {
                    // Same scheduler clock used for the T3 timer, cookie timestamps and SACK
                    // deadlines.
                    long now = Scheduler.GetCurrentTime();

                    #region Congestion control: process incoming SACK, release sent data chunks and update
                    //accounting of bytes in flight

                    if (_TCB.FreshestReceivedSack != null)
                    {
                        // The cumulative acknowledgment point is saved before processing so it can
                        // be compared with the new value. When the comparison returns 2, the T3
                        // timer is restarted.
                        long prevHighestAck = _SendDataQueue.AllAckedUpTo;
                        // The chunks this SACK newly acknowledged are kept so their messages can
                        // be reported as successful after the lock is released.
                        acked = _SendDataQueue.ProcessSackChunk(_TCB.FreshestReceivedSack);

                        if (prevHighestAck != Transport.Unset && DataChunk.CompareTsns(prevHighestAck, _SendDataQueue.AllAckedUpTo) == 2)
                        {
                            _RetransmissionTimer.StartTimer();
                        }

                        //RFC4960 7.2.4.  Fast Recovery - All the Outstanding DATA chunks Are Acknowledged

                        if (_SendDataQueue.FastRecoveryExitTsn != Transport.Unset)
                        {
                            // The send queue reports a fast-recovery exit TSN when the SACK calls
                            // for it; the congestion manager then enters fast recovery with that
                            // exit point.
                            _CongestionControlManager.EnterFastRecovery(_SendDataQueue.FastRecoveryExitTsn);
                        }

                        //This method not only updates bytes acked, but also bytes in flight. If the association
                        //is in FR mode, bytes in flight will not be deducted until exiting FR
                        _CongestionControlManager.UpdateCongestionControlParameters(_TCB.FreshestReceivedSack, _SendDataQueue.LastAckedBytes);
                    }

                    //The T3 timer is turned off when there are no more data in flight AND when there is no more data OUTSTANDING. In FR, however, the T3
                    //timer is turned off by the last SACK of the FR session.
                    if (!_SendDataQueue.NonsentDataAvailable && _CongestionControlManager.BytesInFlight == 0)
                    {
                        // The timer stops only when nothing unsent remains and nothing is in
                        // flight. Partly acknowledged traffic keeps it running.
                        _RetransmissionTimer.StopTimer();

                        _CongestionControlManager.AllDataAcknowledged();
                    }
                    #endregion

                    // T3 expiry is sampled once per run and drives retransmission in
                    // BuildSctpPacket. Data sending is then justified in two cases: unsent chunks
                    // exist and the congestion window allows sending, or outstanding chunks exist
                    // with bytes in flight and either T3 has expired or fast recovery is active.
                    _DataRetransmission = _RetransmissionTimer.IsTimerExpired();

                    //There are outbound DATA chunks waiting or there are not-completely sent/unacknowledged DATA chunks and the congestion window is being opened...
                    bool datumDeTransmittumEstJustificatum = (_SendDataQueue.NonsentDataAvailable && _CongestionControlManager.CanSendData()) ||
                        (_SendDataQueue.Count > 0 && _CongestionControlManager.BytesInFlight != 0 && (_DataRetransmission || _CongestionControlManager.IsInFastRecoveryMode()));
                            //Fast retransmission is requested through the Fast Recovery flag. During Fast recovery, DATA chunks are sent regardless
                            //of the state of the congestion window

                    if (_CongestionControlManager.IsInFastRecoveryMode())
                    {
                        // Grants one packet in this run permission to carry fast-retransmit chunks
                        // past the congestion window. BuildSctpPacket clears the flag after
                        // building a packet.
                        _SendFastRecoveryChunk = true;
                    }


                    //FWD-TSN control chunk practice: 
                    //The idea is to issue a request to send FWD-TSN chunk if current highest ACK have changed (we can only learn about that indirectly, by counting now-unsent DATA chunks). 
                    //If we do not have any user data to send, we start countdown to sending a FWD-TSN chunk as well (in case there are no new GapAcks Tsns to be checked 
                    //in ProcessIncomingSctpPacket command that will trigger sending that FWD-TSN as well). The FWD-TSN countdown is cancelled in ReceiveSackChunk for the case 
                    //where an incoming SACK carries a higher new cumulative ACK than the TSN of outgoing FWD-TSN mentioned here, or in PutForwardTsnOntoControlChunkQueue 
                    //for the (unlikely) case where countdown expires during the time between the new outgoing Forwc-TSN was issued and its deadline for getting onto the 
                    //SCTP packet is exceeded.
                    //When sending a FWD-TSN chunk, we directly check the schedule item carries this FWD-TSN chunk only
                    if (datumDeTransmittumEstJustificatum)
                    {
                        // When a FORWARD TSN is pending and data is being sent, it is queued at
                        // once if no duplicate request has been counted. Otherwise a new one-shot
                        // scheduled item is created that later calls
                        // PutForwardTsnOntoControlChunkQueue, and it is stored on the TCB.
                        if (_TCB.MostRecentOutgoingForwardTsnChunk != null)
                        {
                            if (_TCB.NumberOfDuplicateForwardTsnRequests == 0)
                            {
                                _SendControlChunkQueue.Enqueue(_TCB.MostRecentOutgoingForwardTsnChunk);
                            }
                            else
                            {
                                ScheduledItem ts = new ScheduledItem(
                                PutForwardTsnOntoControlChunkQueue, 500, ScheduledItem.Unset, ScheduledItem.Unset, 1);

                                _TCB.SendForwardTsnScheduledItem = ts;
                                _Scheduler.Add(ts);
                            }
                        }
                    }
                    else
                    {
                        //This is the case for the use case where immediate update of pending DATA chunks has occured, and then expiration of 500 ms raises a fresh request
                        //to send FWD-TSN for the same (now sent) update.
                        if (_TCB.MostRecentOutgoingForwardTsnChunk != null)
                        {
                            // With no data to send, a pending FORWARD TSN is always deferred
                            // through a new scheduled item that calls
                            // PutForwardTsnOntoControlChunkQueue.
                            ScheduledItem ts = new ScheduledItem(
                                PutForwardTsnOntoControlChunkQueue, 500, ScheduledItem.Unset, ScheduledItem.Unset, 1);

                            _TCB.SendForwardTsnScheduledItem = ts;
                            _Scheduler.Add(ts);
                        }
                    }

                    // True when more than 95% of the congestion window is in flight. For example,
                    // with a 4000-byte window the threshold is 3800 bytes. The flag is passed to
                    // BuildSctpPacket as its request for immediate SACKs.
                    bool cwndFillExceeded = _CongestionControlManager.BytesInFlight > _TCB.CongestionWindow * 0.95f;

                    // A packet is needed when a control chunk is queued, data sending is
                    // justified, or a delayed SACK is due. A SACK is due when its earliest send
                    // time is set and has passed and at least one DATA-bearing packet has been
                    // counted since the last SACK.
                    bool outgoingPacketMustCarryBytes = _SendControlChunkQueue.Count > 0
                            | datumDeTransmittumEstJustificatum
                            | (_TCB.EarliestAllowedSackSendTime != ScheduledItem.Unset && _TCB.EarliestAllowedSackSendTime <= now && _TCB.SackCounter > 0);

                    if (_SendDataQueue.Count > 0)
                    {
                        // The send cursor restarts from the first unacknowledged chunk on every
                        // run, so chunks skipped in an earlier run are examined again.
                        _NextDataChunkToBeExaminedForSending = _SendDataQueue.GetFirstUnAcked();
                    }

                    Packet packet = null;
                    while (outgoingPacketMustCarryBytes)
                    {
                        // BuildSctpPacket returns true while control chunks, a SACK or eligible
                        // DATA remain. Its return value keeps this loop producing packets until
                        // that stops. A call that finds nothing to add returns a null packet,
                        // which is not collected.
                        outgoingPacketMustCarryBytes = this.BuildSctpPacket(out packet, cwndFillExceeded);

                        if (packet != null)
                        {
                            packets.Add(packet);
                        }
                    }
                    
                    if(datumDeTransmittumEstJustificatum)
                    {
                        // The timer is started after a send when it is idle or has already
                        // expired. A running timer is left alone so earlier chunks keep their
                        // deadline.
                        if (!_RetransmissionTimer.IsTimerActive() || _RetransmissionTimer.IsTimerExpired())
                        {
                            _RetransmissionTimer.StartTimer();
                        }
                    }
               
                }

                // Dispatch runs without the state lock held.
                foreach (Packet packetNeedsToBeTransmitted in packets)
                {
                    Dispatch(DataBuffer.Wrap(packetNeedsToBeTransmitted.GetBytes()));
                }

                // Success is raised per acknowledged chunk that has a message. A multi-chunk
                // message may therefore be reported once for each of its acknowledged chunks.
                if (acked != null)
                {
                    foreach (var al in acked)
                    {
                        Message msg = al.Message;
                        if (msg != null)
                        {
                            msg.RaiseSuccess();
                        }
                    }
                }
                packets.Clear();


                // The item was removed from the scheduler at the start of this run, so it is
                // re-added below only when there is a reason to run again. Otherwise it waits for
                // a Trigger.
                lock (_StateLock)
                {
                    //Schedule next loop invocation
                    long now = Scheduler.GetCurrentTime();

                    int nextOutgoingQueueCallbackTime = ScheduledItem.Unset;

                    // With data queued, the next run is due at T3 expiry, clamped to 0, or in 100
                    // when no timer runs. For example, if the timer expires in 300, the delay is
                    // 300.
                    if (_SendDataQueue.Count > 0)
                    {
                        if (_RetransmissionTimer.IsTimerActive())
                        {
                            nextOutgoingQueueCallbackTime = (int)(MathAssistant.Max(_RetransmissionTimer.ExpiryTime - now, 0));
                        }
                        else
                        {
                            nextOutgoingQueueCallbackTime = 100;
                        }
                    }

                    // A pending delayed SACK can pull the next run earlier. With a T3 delay of 300
                    // and a SACK due in 120, the item is scheduled for 120; with no data queued,
                    // 120 is used on its own.
                    if (_TCB.SackCounter > 0 && _TCB.EarliestAllowedSackSendTime != ScheduledItem.Unset)
                    {
                        int howLongToWaitForDelayedSack = (int)(MathAssistant.Max(_TCB.EarliestAllowedSackSendTime - now, 0));
                        if (nextOutgoingQueueCallbackTime > ScheduledItem.Unset)
                        {
                            nextOutgoingQueueCallbackTime = MathAssistant.Min(nextOutgoingQueueCallbackTime, howLongToWaitForDelayedSack);
                        }
                        else
                        {
                            nextOutgoingQueueCallbackTime = howLongToWaitForDelayedSack;
                        }
                    }

                    if (nextOutgoingQueueCallbackTime > ScheduledItem.Unset)
                    {
                        // The delay is written onto the shared item before it is re-added.
                        _OutgoingQueueScheduledItem.Delay = nextOutgoingQueueCallbackTime;
                        _Scheduler.Add(_OutgoingQueueScheduledItem);
                    }
                }
                
            }
            catch (Exception ex)
            {
                // Exceptions are swallowed. They are logged only while the association is live or
                // was never opened, so failures during shutdown stay silent.
                if (this.Active || this.InnerState == TcbState.ClosedNeverOpened)
                {
                    _log.Error(this.LogContext, "SCTP Transport: Could not process outgoing queue.", ex);
                }
            }
        }


        #endregion
        /// <summary>
        /// Runs when the deferred FORWARD TSN item fires. It clears the stored item and the
        /// duplicate-request counter, queues the latest outgoing FORWARD TSN if one exists, and
        /// triggers the outgoing queue to send it.
        /// </summary>
        private void PutForwardTsnOntoControlChunkQueue(ScheduledItem item)
        {
            //Sends a duplicate FWD-TSN, if it was previously sent
            lock (_StateLock)
            {

                _TCB.SendForwardTsnScheduledItem = null;
                _TCB.NumberOfDuplicateForwardTsnRequests = 0;

                ForwardTsnChunk f = _TCB.MostRecentOutgoingForwardTsnChunk;
                if (f != null)
                {
                    _SendControlChunkQueue.Enqueue(f);
                    _Scheduler.Trigger(_OutgoingQueueScheduledItem);
                }
            }
            
        }

        /// <summary>
        /// Builds at most one packet. It adds at most one queued control chunk first, then a due
        /// SACK, then as many eligible DATA chunks as fit in 1300 bytes. The flag asks that every
        /// included DATA chunk request an immediate SACK. Returns true when something is left that
        /// another packet should carry, which drives the building loop in ProcessOutgoingQueueLoop.
        /// Outputs a null packet when nothing was added.
        /// </summary>
        private bool BuildSctpPacket(out Packet packet, bool requestSACKImmediately)
        {
            ScheduledItem controlChunkResendScheduledItem = null;

            // Normally the peer's tag from the TCB. An INIT ACK replaces it below, because the
            // responder has not stored the peer's tag yet.
            long peerVerificationTag = _TCB.PeerVerificationTag;

            if (_log.IsVerboseEnabled)
            {
                _log.Verbose(this.LogContext, string.Format("Building outgoing SCTP packet. Peer verification tag is set to {0}.", peerVerificationTag.ToString()));
            }


            List<Chunk> chunks = new List<Chunk>();
            // Stays true only while every control chunk in the packet can be bundled with DATA and
            // SACK chunks. When it turns false, the SACK and DATA steps defer their chunks to the
            // next packet.
            bool chunksMustBeReportedToSender = true;
            bool someDataStuckInQueues = false;

            lock (_StateLock)
            {
                //Control chunks first
                bool cookieAckSendingRequested = !_TCB.RemoteLikelyInConnectedState && _SendDataQueue.Count > 0 && this.State == TransportState.Connected && _TCB.CookieAckSent;
                // A COOKIE ACK is generated again when one was already sent and this side is
                // Connected with data queued, but no DATA, SACK or FORWARD TSN has yet shown the
                // peer to be established. Queued control chunks take priority over that resend.
                if (_SendControlChunkQueue.Count > 0 | cookieAckSendingRequested)
                {
                    ControlChunk outgoingControlChunk = _SendControlChunkQueue.Dequeue();
                    if (outgoingControlChunk == null)
                    {
                        if (cookieAckSendingRequested)
                        {
                            if (!_TCB.RemoteLikelyInConnectedState && _SendDataQueue.Count > 0 && this.State == TransportState.Connected)
                            {
                                // The state conditions are checked again before creating the
                                // chunk.
                                outgoingControlChunk = new CookieAckChunk();
                            }
                        }
                    }
                   
                    else if (outgoingControlChunk.Type == ChunkType.InitiationAck)
                    {
                        InitAckChunk iac = (InitAckChunk)outgoingControlChunk;
                        StateCookie sc = iac.StateCookieChunk.StateCookie;

                        // The responder's INIT ACK must carry the initiator's tag. That tag exists
                        // only in the cookie built by RespondWithINIT_ACK, so the header uses the
                        // cookie's peer tag.
                        peerVerificationTag = sc.PeerVerificationTag;

                        if (_log.IsVerboseEnabled)
                        {
                            _log.Verbose(this.LogContext, string.Format("Updating peer verification tag to {0}.", peerVerificationTag.ToString()));
                        }
                    }
                    else if (outgoingControlChunk.Type == ChunkType.CookieAck)
                    {
                        // Recorded so that the COOKIE ACK resend condition above can apply later.
                        _TCB.CookieAckSent = true;
                    }

                    if (_log.IsVerboseEnabled && outgoingControlChunk != null)
                    {
                        _log.Verbose(this.LogContext, string.Format("Outgoing SCTP packet will contain control chunk of type {0}.", outgoingControlChunk.Type.ToString()));
                    }

                    chunksMustBeReportedToSender = chunksMustBeReportedToSender && outgoingControlChunk.CanBundleWithDataAndSackChunks;
                    chunks.Add(outgoingControlChunk);

                    if (controlChunkResendScheduledItem == null)
                    {
                        // Only the first control chunk's resend item is kept. It receives the
                        // bytes of the whole packet below, so any resend repeats the entire
                        // packet.
                        controlChunkResendScheduledItem = outgoingControlChunk.ResendScheduledItem;
                    }

                    if (outgoingControlChunk.Type == ChunkType.CookieEcho && _ErrorToCombineWithCookieEcho != null)
                    {
                        // The ERROR is bundled only if the two chunks together fit within 1300
                        // bytes. Otherwise it stays pending until the COOKIE ACK arrives.
                        if(outgoingControlChunk.GetBytes().Length + _ErrorToCombineWithCookieEcho.GetBytes().Length <= 1300)
                        {
                            chunks.Add(_ErrorToCombineWithCookieEcho);
                            _ErrorToCombineWithCookieEcho = null;
                        }
                    }

                    // Control chunks left in the queue make this call return true, so another
                    // packet is built.
                    if (_SendControlChunkQueue.Count > 0)
                    {
                        someDataStuckInQueues = true;
                    }
                }

                //forceSACK flag tells us that we've already send SACK chunk in the past and the peer says the TSN is retransmitted
                //due to late SACK delivery. Additionally, we make a decision to bundle SACK chunk with this outgoing packet, which
                //means TransmissionTime property of the chunk will be set to negative value.
                int tsTempSize = 0;
                // A SACK is added only when its earliest send time is set and has passed and DATA
                // has been counted since the last SACK. This is the same condition
                // ProcessOutgoingQueueLoop uses to demand a packet.
                if (_TCB.EarliestAllowedSackSendTime != ScheduledItem.Unset &&
                    _TCB.EarliestAllowedSackSendTime <= Scheduler.GetCurrentTime() && _TCB.SackCounter > 0)
                {
                    if (chunksMustBeReportedToSender)
                    {
                        foreach (Chunk cz in chunks)
                        {
                            tsTempSize = tsTempSize + cz.GetBytes().Length;
                        }

                        SackChunk ssch = null;

                        lock (_StateLock)
                        {
                            // Takes the receive queue's current SACK under the lock again.
                            ssch = _ReceiveDataQueue.SackChunk;
                        }

                          // The SACK goes in only if it fits under 1300 bytes together with the
                          // chunks already added. Otherwise the call returns true, so the SACK is
                          // retried in the next packet.
                          if (tsTempSize + ssch.GetBytes(1300).Length < 1300)
                         {
                             // Resetting the counter and the earliest send time marks the SACK
                             // obligation as met until new DATA arrives.
                             _TCB.SackCounter = 0;

                             if (_log.IsVerboseEnabled)
                             {
                                 _log.Verbose(this.LogContext, string.Format("SCTP: Adding {0} to outgoing packet.", ssch.ToString()));
                             }

                             chunks.Add(ssch);


                             _TCB.EarliestAllowedSackSendTime = ScheduledItem.Unset;
                         }
                         else
                         {
                             someDataStuckInQueues = true; //schedule requeue...
                         }

                    }
                    else
                    {
                        someDataStuckInQueues = true; //schedule requeue...
                    }
                }

                // Send data after control chunks
                if (_SendDataQueue.Count > 0 && this.CanSendDataChunksInState)
                {
                    // DATA is added only when the packet's control chunk allows bundling;
                    // otherwise the call returns true and the data waits for the next packet. The
                    // chunk sizes already in the packet are added to the running size before the
                    // DATA loop starts.
                    if (chunksMustBeReportedToSender)
                    {
                        foreach (Chunk cz in chunks)
                        {
                            tsTempSize = tsTempSize + cz.GetBytes().Length;
                        }


                        // First, check the congestion windowvice
                        bool safeMode = false;
                        // Walks the send queue from the cursor. It adds eligible chunks until one
                        // does not fit or the congestion window stops the walk.
                        while (!safeMode && _NextDataChunkToBeExaminedForSending != null)
                        {
                            
                            // A chunk is resent after T3 expiry if it is unacknowledged, was
                            // transmitted (time > 0), and was sent no later than the timer's start
                            // time. Chunks first sent after the timer restarted are not resent.
                            bool datumIsAlreadyInFlightButHasNotBeenAckdForTooLong = !_NextDataChunkToBeExaminedForSending.Acked && _DataRetransmission &&
                                _NextDataChunkToBeExaminedForSending.TransmissionTime > 0 && !(_NextDataChunkToBeExaminedForSending.TransmissionTime > _RetransmissionTimer.StartTime);

                            // A negative TransmissionTime marks a chunk never transmitted; it is
                            // sent only while the congestion window allows.
                            bool datumNotYetTransmitted = !_NextDataChunkToBeExaminedForSending.Acked && _NextDataChunkToBeExaminedForSending.TransmissionTime < 0 && _CongestionControlManager.CanSendData();

                            // Chunks marked for fast retransmit may be sent when the window allows
                            // or when this packet carries the fast-recovery permission.
                            bool fastRetransmissionNeeded = !_NextDataChunkToBeExaminedForSending.Acked && _NextDataChunkToBeExaminedForSending.FastRetransmit &&
                                (_CongestionControlManager.CanSendData() || _SendFastRecoveryChunk);

                            if (datumNotYetTransmitted || datumIsAlreadyInFlightButHasNotBeenAckdForTooLong || fastRetransmissionNeeded)
                            {
                                int dataChunkSize = _NextDataChunkToBeExaminedForSending.GetBytes().Length;
                                int finalPacketSize = tsTempSize + dataChunkSize;

                                // For example, 400 bytes already in the packet plus a 1216-byte
                                // chunk gives 1616, which stops the walk. That chunk waits at the
                                // cursor for the next packet.
                                if (finalPacketSize <= 1300)
                                {
                                    // Bytes in flight grow only on a chunk's first transmission.
                                    // Retransmissions of chunks already counted do not add to them
                                    // again.
                                    if (_NextDataChunkToBeExaminedForSending.TransmissionTime <= 0)
                                    {
                                        //If we are not in process of fast retransmission, this chunk isn't acked and has to be included in SCTP packet, 
                                        //it means it must still be counted in congestion window. Also, if the chunk is eligible for FR, it shouldn't be counted yet
                                        _CongestionControlManager.UpdateBytesInFlight(dataChunkSize);
                                    }

                                    chunks.Add(_NextDataChunkToBeExaminedForSending);

                                    // Marking the chunk as transmitted gives it a transmission
                                    // time, which the retransmission test above later compares
                                    // with the T3 start time. Its fast-retransmit mark is cleared
                                    // because this send satisfies it.
                                    _SendDataQueue.MarkChunkTransmitted(_NextDataChunkToBeExaminedForSending);
                                    _NextDataChunkToBeExaminedForSending.FastRetransmit = false;
                                    // The last fragment of a message always requests an immediate
                                    // SACK, as does every chunk sent while the congestion window
                                    // is nearly full.
                                    if (requestSACKImmediately || _NextDataChunkToBeExaminedForSending.Ending)
                                    {
                                        _NextDataChunkToBeExaminedForSending.SackImmediately = true;
                                    }
                                    else
                                    {
                                        _NextDataChunkToBeExaminedForSending.SackImmediately = false;
                                    }

                                    tsTempSize = finalPacketSize;

                                    // The cursor advances past the chunk just added, so the next
                                    // packet built in the same run continues after it.
                                    _NextDataChunkToBeExaminedForSending = this._SendDataQueue.GetNextChunk(_NextDataChunkToBeExaminedForSending.Tsn);
                                }
                                else
                                {
                                    safeMode = true;
                                }
                            }
                            else if (_DataRetransmission)
                            {
                                // During retransmission, the walk stops at the first never-sent
                                // chunk (TransmissionTime -1). Acknowledged or recently sent
                                // chunks before it are skipped.
                                if (_NextDataChunkToBeExaminedForSending.TransmissionTime == -1)
                                {
                                    safeMode = true;
                                }
                                else
                                {
                                    _NextDataChunkToBeExaminedForSending = this._SendDataQueue.GetNextChunk(_NextDataChunkToBeExaminedForSending.Tsn);
                                }
                            }
                            else if (_CongestionControlManager.CanSendData())
                            {
                                // Outside retransmission, ineligible chunks such as acknowledged
                                // ones are skipped only while the window allows sending. Otherwise
                                // the walk stops.
                                _NextDataChunkToBeExaminedForSending = this._SendDataQueue.GetNextChunk(_NextDataChunkToBeExaminedForSending.Tsn);
                            }
                            else
                            {
                                safeMode = true;
                            }
                        }


                        // When the walk stopped at a chunk, the return value is recomputed from
                        // whether that chunk is still sendable by the window, fast-retransmit or
                        // T3 rules, which decides whether another packet is built.
                        if (_NextDataChunkToBeExaminedForSending != null)
                        {
                            if (!_NextDataChunkToBeExaminedForSending.Acked && 
                                ((_NextDataChunkToBeExaminedForSending.TransmissionTime < 0 && _CongestionControlManager.CanSendData())
                                || (_NextDataChunkToBeExaminedForSending.FastRetransmit && _CongestionControlManager.CanSendData())
                                || (_DataRetransmission && _NextDataChunkToBeExaminedForSending.TransmissionTime > 0 && 
                                _NextDataChunkToBeExaminedForSending.TransmissionTime <= _RetransmissionTimer.StartTime)))
                            {
                                someDataStuckInQueues = true; //schedule requeue...
                            }
                            else
                            {
                                someDataStuckInQueues = false;
                            }
                           
                        }
                    }
                    else
                    {
                        someDataStuckInQueues = true; //schedule requeue...
                    }
                    
                }
            }
            // The fast-recovery bypass applies to a single packet per run.
            _SendFastRecoveryChunk = false;
            CommonHeader ch = new CommonHeader(this.Port, this.Port, peerVerificationTag);
            if (chunks.Count > 0)
            {
                packet = new Packet(ch, chunks.ToArray());
                // The resend item gets the whole serialized packet and is added to the scheduler.
                // ResendPacket then repeats those bytes while the recorded state still holds.
                if (controlChunkResendScheduledItem != null)
                {
                    ((ResendArgs)controlChunkResendScheduledItem.State).PacketBytes = DataBuffer.Wrap(packet.GetBytes());
                    _Scheduler.Add(controlChunkResendScheduledItem);
                }
            }
            else
            {
                packet = null;
            }

            // True means another packet should be built in this run. The packet itself is returned
            // separately, and may be null.
            return someDataStuckInQueues;
        }

        #region Chunk Processsing

        /// <summary>
        /// Decides which tag the header must carry, based on the first chunk. An INIT must carry 0.
        /// An ABORT or SHUTDOWN COMPLETE with the reflected flag carries the peer's tag, and
        /// without it carries ours. A COOKIE ECHO is accepted here and checked later against the
        /// cookie. A SHUTDOWN ACK is refused while the handshake is in progress. Everything else,
        /// including packets with no chunks, must carry our tag.
        /// </summary>
        private bool CheckVerificationTag(Packet packet)
        {
            if (packet.Chunks.Length > 0)
            {
                if (packet.Chunks[0].Type == ChunkType.Initiation)
                {
                    return packet.Header.VerificationTag == 0;
                }
                else if (packet.Chunks[0].Type == ChunkType.Abort)
                {
                    if (((AbortChunk)packet.Chunks[0]).VerificationTagReflected)
                    {
                        return _TCB.PeerVerificationTag == packet.Header.VerificationTag;
                        
                    }
                    else 
                    {
                        return _TCB.MyVerificationTag == packet.Header.VerificationTag;
                    }
                }
                else if (packet.Chunks[0].Type == ChunkType.ShutdownComplete)
                {
                    if (((ShutdownCompleteChunk)packet.Chunks[0]).VerificationTagReflected)
                    {
                        return _TCB.PeerVerificationTag == packet.Header.VerificationTag;
                    }
                    else
                    {
                        return _TCB.MyVerificationTag == packet.Header.VerificationTag;
                    }
                }
                else if (packet.Chunks[0].Type == ChunkType.CookieEcho)
                {
                    // RespondWithCOOKIE_ACK compares the header tag with the tag stored in the
                    // cookie when the association was never opened, since this side has no tag of
                    // its own yet.
                    return true;
                }
                else if (packet.Chunks[0].Type == ChunkType.ShutdownAck)
                {
                    // A SHUTDOWN ACK outside CookieWait and CookieEchoed falls through to the
                    // normal check against our tag.
                    if (InnerState == TcbState.CookieEchoed || InnerState == TcbState.CookieWait)
                    {
                        return false;
                    }
                }
            }

            return _TCB.MyVerificationTag == packet.Header.VerificationTag;
        }

        /// <summary>
        /// Adds an offset to a 32-bit TSN, wrapping past 4294967295 when rollover is set. Example:
        /// start 4294967290 and index 10 give 4294967300, which is too large, so the result is 10 +
        /// 4294967290 - 4294967295 - 1 = 4.
        /// </summary>
        private long TranslateIndextoTSN(int index, bool rollover, long start)
        {
            if (!rollover)
            {
                return (start + index);
            }
            else
            {
                if (start + index <= 4294967295)
                {
                    return (start + index);
                }
                else
                {
                    return (index + start - 4294967295 - 1);
                }
            }
        }

        /// <summary>
        /// Number of DATA-bearing packets after which a SACK is forced. DoProcessIncomingSctpPacket
        /// compares SackCounter, which grows by one per such packet, with this value.
        /// </summary>
        private int GetNewDataPacketCountTrigger()
        {
            //RFC4960: the receiver of the DATA chunks need to be prepared to receive from the sender "a SACK of at least once for every two packets".
            return 8;
        }

        /// <summary>
        /// Handler subscribed to the DTLS OnReceive events in Start. Packets arriving while the
        /// association is Closing, Closed, Failing or Failed are dropped before any parsing.
        /// </summary>
        public void ProcessIncomingSctpPacket(DataBuffer buffer)
        {
            if (IsTerminatingOrTerminated())
            {
                return;
            }
            else
            {
                DoProcessIncomingSctpPacket(buffer);
            }
        }

        /// <summary>
        /// Processes an incoming SCTP Packet.
        /// </summary>
        /// <param name="buffer">Incoming packet buffer.</param>
        /// <returns>true if the packet has been processed, false otherwise.</returns>
        private bool DoProcessIncomingSctpPacket(DataBuffer buffer)
        {
            // Checks the CRC32c over the raw bytes, parses the packet and checks the verification
            // tag, returning false at the first check that fails. It then walks the chunks,
            // updating handshake state, the receive queue, the stored SACK and the list of chunks
            // to report as unrecognized. Finally it raises complete messages and decides when the
            // next SACK should go out.
            byte[] array = buffer.ToArray();
            int length = buffer.Length;

            if(_log.IsVerboseEnabled)
            {
                _log.Verbose(this.LogContext, string.Format("SCTP Manager received an SCTP packet at {0}", Scheduler.GetCurrentTime().ToString()));
            }
            // check CRC32c
            if (!Packet.VerifyCRC32cChecksum(array, 0, length))
            {
                if (_log.IsVerboseEnabled)
                {
                    _log.Verbose(this.LogContext, string.Format("Incoming packet dropped due to invalid CRC32c checksum at {0}", Scheduler.GetCurrentTime().ToString()));
                }
                return false;
            }

            Packet packet;

            try
            {
                packet = Packet.ParseBytes(array, 0, length);
            }
            catch (Exception) 
            {
                _log.Error(this.LogContext, "Failed to parse SCTP packets.");
                return false;
            }
            if(packet == null)
            {
                _log.Warn("Could not parse SCTP packets.");
                return false;
            }
            // check verification Tag
            if (!CheckVerificationTag(packet))
            {
                if (_log.IsVerboseEnabled)
                {
                    _log.Verbose(this.LogContext, string.Format("SCTP packet contains invalid verification tag. Dropping packet at {0}", Scheduler.GetCurrentTime().ToString()));
                }
                return false;
            }

            // Chunk handlers clear this flag to stop processing the rest of the packet, for
            // example after an INIT or INIT ACK.
            bool packetIsBeingProcessed = true;


            if (packet.Chunks == null)
            {
                packetIsBeingProcessed = false;
            }

            int i = 0;
            // Counts every DATA chunk accepted in an allowed state, duplicates included. The next
            // counter tracks only TSNs not seen before; their ratio decides whether a SACK goes
            // out at once.
            int numberOfDataChunksInPacket = 0;
            int numberOfNewDataChunksInPacket = 0;
            bool newSACK = false;
            // Set when any DATA chunk asks for an immediate SACK, or when the receive queue does
            // not accept a FORWARD TSN.
            bool SackImmediatelyRequested = false;
            // Collects FORWARD TSN chunks that are received without negotiated partial
            // reliability. The parser's own unrecognized chunks are appended after the loop.
            List<Chunk> unrecognizedChunksToBeReportedToSender = new List<Chunk>();

            for (; i < packet.Chunks.Length & packetIsBeingProcessed; i++)
            {
                if (_log.IsVerboseEnabled)
                {
                    Chunk ch = packet.Chunks[i];
                    if (ch.Type == ChunkType.Data)
                    {
                        DataChunk dch = (DataChunk)ch;
                        _log.Verbose(this.LogContext, string.Format("SCTP packet received by manager contains chunk of type {1} with TSN {2}, SSN {3} on the Sctp Stream {4} at {0}.", Scheduler.GetCurrentTime().ToString(), dch.Type.ToString(), dch.Tsn.ToString(), dch.StreamSequenceNumber.ToString(), dch.StreamIdentifier.ToString()));
                    }
                    else
                    {
                        _log.Verbose(this.LogContext, string.Format("SCTP packet received by manager contains chunk of type {1}.", Scheduler.GetCurrentTime().ToString(), ch.Type.ToString()));
                    }
                }

                // An INIT is answered only when it is the first chunk and the association is never
                // opened or mid-handshake. In every case processing of the rest of the packet
                // stops.
                if (packet.Chunks[i].Type == ChunkType.Initiation)
                {
                    lock (_StateLock)
                    {
                        if (this.InnerState == TcbState.ClosedNeverOpened || this.InnerState == TcbState.CookieWait || this.InnerState == TcbState.CookieEchoed)
                        {
                            if (i == 0)
                            {
                                this.RespondWithINIT_ACK((InitChunk)packet.Chunks[0]);
                            }
                            else
                            {
                                _log.Debug(this.LogContext, "SCTP: Association not in CLOSED, COOKIE WAIT or COOKIE ECHOED state when INIT received or control chunk not the first in sequence. Stale packet?");
                            }
                        }
                        else
                        {
                            _log.Debug(this.LogContext, "SCTP: Association not in CLOSED, COOKIE WAIT or COOKIE ECHOED state when INIT received or control chunk not the first in sequence. Stale packet?");
                        }
                    }                    
                    // Chunks bundled after an INIT are never processed.
                    packetIsBeingProcessed = false;
                }
                else if (packet.Chunks[i].Type == ChunkType.InitiationAck)
                {
                    lock (_StateLock)
                    {
                        // Only an INIT ACK that comes first in the packet while in CookieWait is
                        // acted on. Processing stops after it either way.
                        if (this.InnerState == TcbState.CookieWait && i == 0)
                        {
                            this.RespondWithCOOKIE_ECHO((InitAckChunk)packet.Chunks[0]);
                        }
                        else
                        {
                            _log.Debug(this.LogContext, "SCTP: Association not in COOKIE_WAIT state when INIT_ACK received or control chunk not the first in sequence. Stale packet?");
                        }
                    }                        
                    packetIsBeingProcessed = false;
                }
                else if (packet.Chunks[i].Type == ChunkType.CookieEcho)
                {                    
                    lock (_StateLock)
                    {
                        // Accepted while never opened, Connecting (CookieWait or CookieEchoed) or
                        // Established. RespondWithCOOKIE_ACK then decides per state and returns
                        // false for CookieWait.
                        if (this.State == TransportState.Connecting || this.InnerState == TcbState.Established || this.InnerState == TcbState.ClosedNeverOpened)
                        {
                            if (i == 0)
                            {
                                // When the cookie is rejected the rest of the packet is skipped.
                                // When it is accepted the state is already Established, so DATA
                                // bundled behind the COOKIE ECHO is processed in this same loop.
                                if (!this.RespondWithCOOKIE_ACK((CookieEchoChunk)packet.Chunks[0], packet.Header))
                                {
                                    packetIsBeingProcessed = false;
                                    continue;
                                }
                            }
                            else
                            {
                                packetIsBeingProcessed = false;
                                _log.Debug(this.LogContext, "SCTP: Cookie received in state other than CLOSED or control chunk not the first in sequence. Stale packet?");
                            }
                        }
                        else
                        {
                            packetIsBeingProcessed = false;
                            _log.Debug(this.LogContext, "SCTP: Cookie received in state other than CLOSED or control chunk not the first in sequence. Stale packet?");
                        }                            
                    }                      
                }
                else if (packet.Chunks[i].Type == ChunkType.CookieAck)
                {                    
                    lock (_StateLock)
                    {
                        // The COOKIE ACK completes the initiator's handshake. An ERROR that could
                        // not be bundled with the COOKIE ECHO is queued now and the outgoing queue
                        // is triggered.
                        if (this.InnerState == TcbState.CookieEchoed && i == 0)
                        {
                            this.InnerState = TcbState.Established;

                            if (_ErrorToCombineWithCookieEcho != null)
                            {
                                _SendControlChunkQueue.Enqueue(_ErrorToCombineWithCookieEcho);
                                _ErrorToCombineWithCookieEcho = null;
                                _Scheduler.Trigger(_OutgoingQueueScheduledItem);
                            }
                        }
                        else if (this.InnerState != TcbState.CookieEchoed)
                        {
                            // A misplaced or unexpected COOKIE ACK is ignored, and the remaining
                            // chunks of the packet are still examined.
                            packetIsBeingProcessed = true;
                            _log.Debug(this.LogContext, "SCTP: Cookie_ACK received in state other than SCTPStates.COOKIE_ECHOED. Ignoring the Cookie_ACK chunk. If there are other chunks in the packet, they will be examined.");
                        }
                        else
                        {
                            packetIsBeingProcessed = true;
                            _log.Debug(this.LogContext, "SCTP: Cookie_ACK control chunk not the first in packet sequence. Droping packet.");
                        }   
                    }                    
                }
                else if (packet.Chunks[i].Type == ChunkType.ForwardCumulativeTSN)
                {
                    if (InnerState == TcbState.Established || InnerState == TcbState.Closing || InnerState == TcbState.CookieEchoed)
                    {
                        PartialReliabilitySupportParameters prsp = _TCB.PartialReliabilitySupport;
                        // FORWARD TSN is acted on only when partial reliability was negotiated.
                        // Otherwise the chunk is added to the unrecognized list and reported back
                        // in an ERROR.
                        if (prsp != null && prsp.PartialReliabilityUsedInThisAssociation)
                        {
                            _TCB.RemoteLikelyInConnectedState = true;
                            ForwardTsnChunk ct = (ForwardTsnChunk)packet.Chunks[i];

                            if (_log.IsVerboseEnabled)
                            {
                                _log.Verbose(this.LogContext, string.Format("SCTP: Received Forward TSN chunk with the New Cumulative Tsn Ack {0} at {1}", ct.NewCumulativeTsnAck.ToString(), Scheduler.GetCurrentTime().ToString()));
                            }

                            lock (_StateLock)
                            {
                                // A false result from the receive queue turns on the
                                // immediate-SACK request for this packet.
                                SackImmediatelyRequested = SackImmediatelyRequested | !_ReceiveDataQueue.ProcessForwardTsnChunk(ct);
                            }
                        }
                        else
                        {
                            _log.Debug(this.LogContext, "SCTP: remote sent Forward Cumulative TSN chunk, but this party has not enabled support for partial reliability OR PR was not negotiated. Ignoring this chunk and reporting it as unrecognied to the other party.");
                            unrecognizedChunksToBeReportedToSender.Add(packet.Chunks[i]);
                        }
                    }
                }

                else if (packet.Chunks[i].Type == ChunkType.Data)
                {
                    //TCB status means the transmission in the given direction can be done. But the association may be in the process of closing...
                    //need to make sure it's not the case.
                    if (InnerState == TcbState.Established || InnerState == TcbState.Closing || this.InnerState == TcbState.CookieEchoed)
                    {
                        // Any DATA, new or duplicate, counts toward the SACK decision and marks
                        // the peer as established.
                        numberOfDataChunksInPacket++;
                        DataChunk ch = (DataChunk)packet.Chunks[i];
                        SackImmediatelyRequested = SackImmediatelyRequested || ch.SackImmediately;

                        lock (_StateLock)
                        {
                            _TCB.RemoteLikelyInConnectedState = true;

                            // Keeps the highest TSN seen so far; it moves only when the comparison
                            // returns 1 for the incoming TSN.
                            if (DataChunk.CompareTsns(ch.Tsn, _TCB.GreatestReceivedTsn) == 1)
                            {
                                _TCB.GreatestReceivedTsn = ch.Tsn;
                                if (_log.IsVerboseEnabled)
                                {
                                    _log.Verbose(this.LogContext, "Updating greatest received TSN to " + _TCB.GreatestReceivedTsn);
                                }
                            }

                            // A chunk is stored only if its TSN is beyond the cumulative ACK and
                            // not already queued. Duplicates and retransmissions are dropped but
                            // still counted above.
                            if (DataChunk.CompareTsns(ch.Tsn, _ReceiveDataQueue.CumulativeACK) == 1 && _ReceiveDataQueue.GetChunk(ch.Tsn) == null)
                            {
                                numberOfNewDataChunksInPacket++;

                                _ReceiveDataQueue.Add(ch);
                                // The tracker records fragments so that complete messages can be
                                // found without waiting for gap ACK processing.
                                _ReceiveMessageTracker.Track(ch);
                            }
                        }                 
                    }
                }
                else if (packet.Chunks[i].Type == ChunkType.Sack)
                {
                    //Incoming SACK means some of the data sent to transport cna be deleted
                    if (InnerState == TcbState.Established || InnerState == TcbState.Closing || this.InnerState == TcbState.CookieEchoed)
                    {
                        // A SACK in an allowed state marks the peer as established even if it is
                        // older than the stored one.
                        _TCB.RemoteLikelyInConnectedState = true;

                        //check if this chunk shoud be examined for its ACKed data status
                            if (_TCB.FreshestReceivedSack == null ||
                                DataChunk.CompareTsns(((SackChunk)packet.Chunks[i]).CumulativeTsnAck, _TCB.FreshestReceivedSack.CumulativeTsnAck) < 2)
                            {

                                if (_log.IsVerboseEnabled)
                                {
                                    if (_TCB.FreshestReceivedSack != null)
                                    {
                                        _log.Verbose(this.LogContext, String.Format("New SACK received with the cumulative TSN ACK of {1}, while association's cumulative ACK is {2} at {0}", Scheduler.GetCurrentTime().ToString(), ((SackChunk)packet.Chunks[i]).CumulativeTsnAck.ToString(), _TCB.FreshestReceivedSack.CumulativeTsnAck.ToString()));
                                    }
                                    else
                                    {
                                        _log.Debug(this.LogContext, String.Format("New SACK received with the cumulative TSN ACK of {1} at {0}", Scheduler.GetCurrentTime().ToString(), ((SackChunk)packet.Chunks[i]).CumulativeTsnAck.ToString()));
                                    }
                                }
                            
                                // Only the latest accepted SACK is kept, so several SACKs in one
                                // packet collapse to the last one stored.
                                _TCB.FreshestReceivedSack = (SackChunk)packet.Chunks[i];
                                
                                //Whether stored for processing on OQL, or not, gapAckBlocks are taken into account...
                                newSACK = true;
                            }
                    }
                    else if (_TCB.State == TcbState.Closed)
                    {
                        //In regular operation, no SACK chunk should arrive in the closed state.....
                    }
                   
                }
                else if (packet.Chunks[i].Type == ChunkType.Heartbeat)
                {
                    // HEARTBEAT is answered only in states that allow DATA. The reply echoes the
                    // heartbeat information, is queued as a control chunk and leaves in the next
                    // outgoing run.
                    if (InnerState == TcbState.Established || InnerState == TcbState.Closing || this.InnerState == TcbState.CookieEchoed)
                    {
                        try
                        {
                            HeartbeatChunk hc = ((HeartbeatChunk)packet.Chunks[i]);

                            if (_log.IsVerboseEnabled)
                            {
                                _log.Verbose(this.LogContext, string.Format("SCTP: Received a heartbeat. Sending HEARTBEAT_ACK at {0}.", Scheduler.GetCurrentTime().ToString()));
                            }

                            HeartbeatAckChunk ack = new HeartbeatAckChunk(hc.HeartbeatInfo);

                            if (ack != null)
                            {
                                lock (_StateLock)
                                {
                                    _SendControlChunkQueue.Enqueue(ack);
                                    _Scheduler.Trigger(_OutgoingQueueScheduledItem);
                                }
                            }

                        }
                        catch (Exception ex)
                        {
                            // Failures while answering a heartbeat are logged and do not stop
                            // processing of the other chunks.
                            _log.Debug(this.LogContext, string.Format("Failure to process incoming SCTP Heartbeats: {0}", ex.Message));
                        }
                    }
                    else 
                    {
                        if (_log.IsVerboseEnabled)
                        {
                            _log.Verbose(this.LogContext, string.Format("SCTP: Received a heartbeat; discarding it because the association is in state {1} at {0}.", Scheduler.GetCurrentTime().ToString(), InnerState.ToString()));
                        }
                    }
                    
                }
                else if (packet.Chunks[i].Type == ChunkType.HeartbeatAck)
                {
                    // HEARTBEAT ACK is only logged; it feeds no timer or state here.
                    if (_log.IsVerboseEnabled)
                    {
                        _log.Verbose(this.LogContext, string.Format("SCTP: Received a heartbeat ack at {0}.", Scheduler.GetCurrentTime().ToString())); 
                    }       
                }
                else if (packet.Chunks[i].Type == ChunkType.Abort)
                {
                    _log.Debug(this.LogContext, "SCTP:  Received ABORT indicating that peer closed connection.");
                    // An ABORT only invokes OnAbortReceived; this method does not change state
                    // itself. Later chunks in the packet are still processed unless the handler
                    // stops the transport, in which case the termination checks below end the
                    // method early.
                    Action0 h = this.OnAbortReceived;
                    if (h != null)
                    {
                        h();
                    }
                }
                else if (packet.Chunks[i].Type == ChunkType.Error)
                {
                    // ERROR causes are used only to detect that the peer lacks partial-reliability
                    // support.
                    ProcessError((ErrorChunk)packet.Chunks[i]);
                }
                
            }

            // Chunk types that the parser did not know and that should be reported are merged with
            // the FORWARD TSN chunks collected above.
            if (packet.UnrecognizedChunksThatShouldBeReportedToSender != null)
            {
                unrecognizedChunksToBeReportedToSender.AddRange(packet.UnrecognizedChunksThatShouldBeReportedToSender);
            }
            

            if (unrecognizedChunksToBeReportedToSender.Count > 0)
            {
                Chunk[] errorCauseChunks = unrecognizedChunksToBeReportedToSender.ToArray();

                if (errorCauseChunks.Length != 0)
                {
                    if (_log.IsVerboseEnabled)
                    {
                        _log.Verbose(this.LogContext, string.Format("SCTP: Reporting unrecognised chunks to the other peer at {0}.", Scheduler.GetCurrentTime().ToString()));
                    }
                    // All unrecognized chunks go into one ERROR chunk, with one unrecognized-chunk
                    // cause per chunk, queued as a control chunk.
                    UnrecognizedChunkType[] causes = new UnrecognizedChunkType[errorCauseChunks.Length];
                    for (int k = 0; k < errorCauseChunks.Length; k++)
                    {
                        causes[k] = new UnrecognizedChunkType(errorCauseChunks[k]);
                    }
                    ErrorCause[] errorCauses = causes;
                    ErrorChunk errorChunk = new ErrorChunk(errorCauses);
                    lock (_StateLock)
                    {
                        _SendControlChunkQueue.Enqueue(errorChunk);
                        _Scheduler.Trigger(_OutgoingQueueScheduledItem);
                    }
                }
            }       
            
            // The state may have changed during the chunk loop, for example through the abort
            // handler or CloseOnFailure in RespondWithCOOKIE_ECHO. Delivery and SACK scheduling
            // are skipped in that case.
            if (IsTerminatingOrTerminated())
            {
                return false;
            }

            lock (_StateLock)
            {
                // Checked again under the lock, because another thread may have stopped the
                // transport between the first check and acquiring the lock.
                if (IsTerminatingOrTerminated())
                {
                    return false;
                }
                //Messages are raised based on ReceiveData queue and ReceiveMessageTracker content. They do not require GapAck blocks to be processed.
                if (numberOfDataChunksInPacket > 0 && _ReceiveDataQueue.Count > 0)
                {
                    // Complete messages are raised only after a packet that carried DATA.
                    // OnMessage runs while the state lock is held.
                    foreach (var chunks in _ReceiveMessageTracker.GetRaisableMessages(_ReceiveDataQueue.CumulativeACK, _ReceiveDataQueue.GapAckBlocks))
                    {
                        RaiseReceivedMessage(chunks[1].Tsn);
                    }

                    //Remove received chunks
                    bool safeMode = true;
                    DataChunk currenChunk = _ReceiveDataQueue.GetChunk(_ReceiveDataQueue.EarliestTSN);

                    // Removes raised chunks from the front of the receive queue in TSN order and
                    // stops at the first chunk not yet raised. A delivered message behind an
                    // undelivered one therefore stays queued until the front is delivered.
                    while (safeMode && currenChunk != null)
                    {
                        if (currenChunk.Raised)
                        {
                            _ReceiveDataQueue.Remove(currenChunk.Tsn);
                        }
                        else
                        {
                            safeMode = false;
                        }
                        currenChunk = _ReceiveDataQueue.GetNextChunk(currenChunk.Tsn);
                    }
                    // The TCB's cumulative TSN is kept in step with the receive queue after each
                    // delivery pass.
                    _TCB.GreatestCumulativeTsnReceived = _ReceiveDataQueue.CumulativeACK;
                    
                }
            }


            //Congestion control is triggered automatically as soon as a new SACK is stored (processing all incoming info + updating Congestion control)
            //in ProcessOutgoingQueueLoop, triggered by OutgoingQueue trigger

            if (newSACK || numberOfDataChunksInPacket > 0) //something high-level-important arrives; send SACK already in the next run of OQL
            {
                // From here the method decides whether to SACK now, after a delay, or by bundling
                // into the next outgoing packet.
                bool schedulingQueueUpdateNeeded = false;

                lock (_StateLock)
                {


                    int nDCTT = this.GetNewDataPacketCountTrigger();
                    if (numberOfDataChunksInPacket > 0)
                    {
                        
                        // One increment per packet carrying DATA, however many DATA chunks it
                        // held.
                        _TCB.SackCounter++;

                        //RFC4960: An endpoint SHOULD limit processing out-of-order DATA chunks, which press in GAP ACK blocks in bundled SCTP packets, to 2 
                        //such packets per incoming SCTP packet. The side effect of this SHOULD rule is that additional DATA chunk segments requiring SACK
                        //may remain buffered in the SCTP receiver's buffer, until some GAP ACK blocks are processed...

                        //RFC4960: If an endpoint does not limit this way, an attacker that can send a lot of reordered DATA chunks to the peer may cause the
                        //peer to bundle together a large number of their outbound SCTP packets before transmitting.  This could cause a serious MTU
                        //problem.

                        if ((float)numberOfNewDataChunksInPacket / numberOfDataChunksInPacket < 0.8f)
                        {
                            // Taken when fewer than 80% of the packet's DATA chunks were new. With
                            // 5 chunks of which 3 are new, 0.6 is below 0.8, so a SACK is due now;
                            // with 4 new, 0.8 is not below, so the SACK is not hurried by this
                            // rule.
                            _TCB.EarliestAllowedSackSendTime = Scheduler.GetCurrentTime();
                            schedulingQueueUpdateNeeded = true;
                            if (_log.IsVerboseEnabled)
                            {
                                _log.Verbose(this.LogContext, "Latest SCTP Packet contained too many retransmitted chunks. Sending SACK immediately.");
                            }
                        }
                    }

                    // A new SACK only needs the outgoing loop to run; the congestion-control work
                    // happens there.
                    if (newSACK)
                    {
                        schedulingQueueUpdateNeeded = true;
                    }

                    // Either an immediate-SACK request or reaching the packet trigger (8) makes
                    // the SACK due now. Otherwise a delay is started only when DATA arrived.
                    if (SackImmediatelyRequested || _TCB.SackCounter >= nDCTT)
                    {
                        if (_log.IsVerboseEnabled)
                        {
                            if (SackImmediatelyRequested)
                            {
                                _log.Verbose(this.LogContext, "One of received DATA chunks contained SACK-Immediately bit set. Will transmit SACK immediately.");
                            }
                            else
                            {
                                _log.Verbose(this.LogContext, "SACK counter exceeded. Will transmit SACK now.");
                            }
                        }                        
                        _TCB.EarliestAllowedSackSendTime = Scheduler.GetCurrentTime();
                        schedulingQueueUpdateNeeded = true;
                    }
                    else if (_TCB.SackCounter < nDCTT && numberOfDataChunksInPacket > 0)
                    {
                        if (_TCB.EarliestAllowedSackSendTime == ScheduledItem.Unset)
                        {
                            // Starts the delay when none is pending. The SACK becomes due 500
                            // after the current scheduler time, and an already pending deadline is
                            // not pushed back.
                            _TCB.EarliestAllowedSackSendTime = 500 + Scheduler.GetCurrentTime(); //RFC4960 6.2 Special Considerations: Data receivers SHOULD NOT delay sending SACKs in 
                            //environments with very high data transfer rates (e.g.  1 Gbps networks) as the SACKs may not reach the data sender before its retransmission
                            //timer expires, causing a premature timeout.

                            if (!_Scheduler.ItemIsScheduled(_OutgoingQueueScheduledItem))
                            {
                                // If the outgoing item is not scheduled at all, it is added with a
                                // 500 delay so that the SACK deadline is actually served.
                                int nextCallbackDelay = 500;
                                if (_log.IsVerboseEnabled)
                                {
                                    _log.Verbose(this.LogContext, string.Format("Starting countdown to sending new data. Scheduling outgoing queue processing in {0}", nextCallbackDelay.ToString()));
                                }
                                _OutgoingQueueScheduledItem.Delay = nextCallbackDelay;
                                _Scheduler.Add(_OutgoingQueueScheduledItem);
                            }
                            
                        }
                        else if(_TCB.EarliestAllowedSackSendTime < Scheduler.GetCurrentTime())
                        {
                            //_TCB.EarliestAllowedSackSendTime is set to some value lesser than the current time, and it was not updated 
                            //in ProcessOutgoingQueueLoop, so it's kinda late. Just bundle the packet to the nearest outgoing one and reset the _TCB.SackCounter...
                            if (_TCB.SackCounter < nDCTT)
                            {
                                // The deadline has already passed. The counter is raised past the
                                // trigger, to 9 with the trigger of 8, and the loop is triggered
                                // so the SACK leaves in the next packet.
                                _TCB.SackCounter = nDCTT + 1;
                            }

                            schedulingQueueUpdateNeeded = true;
                        }
                    }

                    // A single trigger covers a new SACK, an immediate SACK and an overdue SACK.
                    if (schedulingQueueUpdateNeeded)
                    {
                        _Scheduler.Trigger(_OutgoingQueueScheduledItem);
                    }
                }
            }
            
            
            return true;
        }

        /// <summary>
        /// Covers the four teardown states. New and Connecting do not count, so packets are
        /// processed before and during the handshake.
        /// </summary>
        private bool IsTerminatingOrTerminated()
        {
            return (this.State == TransportState.Closing || this.State == TransportState.Closed || this.State == TransportState.Failing || this.State == TransportState.Failed);
        }

        /// <summary>
        /// Scans ERROR causes for signs that the peer lacks partial reliability. Cause code 6 is
        /// handled as an unrecognized-chunk cause naming a FORWARD TSN chunk. Cause code 8 is
        /// handled as unrecognized parameters, of which a parameter of type 49152 is logged as the
        /// Forward-TSN-Supported parameter. Other causes are ignored.
        /// </summary>
        private void ProcessError(ErrorChunk chunk)
        {
            foreach (ErrorCause cause in chunk.ErrorCauses)
            {
                int value = cause.CauseCode;
                if (value == 6)
                {
                    if (((UnrecognizedChunkType)cause).UnrecognizedChunk.Type == ChunkType.ForwardCumulativeTSN)
                    {
                        
                        var local_tcb = _TCB;
                        if (local_tcb != null)
                        {
                            var prsp = local_tcb.PartialReliabilitySupport;
                            if (prsp == null)
                            {
                                prsp = new PartialReliabilitySupportParameters(true);
                            }
                            prsp.RemoteIndicatedLackOfPRSupport = true;
                        }

                        _log.Debug(this.LogContext, "SCTP: Remote party indicates that it does not recognise SCTP Forward Cumulative TSN Chunk. Partial Reliability extension will be disabled for data stream.");
                    }
                }
                else if (value == 8)
                {
                    // Each reported parameter is checked, so several matching entries repeat the
                    // same flagging.
                    TlvParameter[] parameteres = ((UnrecognizedParameters)cause).Parameters;

                    foreach (TlvParameter parameter in parameteres)
                    {
                        if (parameter.Type == 49152)
                        {
                            var local_tcb = _TCB;
                            if (local_tcb != null)
                            {
                                var prsp = local_tcb.PartialReliabilitySupport;
                                if (prsp == null)
                                {
                                    prsp = new PartialReliabilitySupportParameters(true);
                                }
                                prsp.RemoteIndicatedLackOfPRSupport = true;
                            }
                            _log.Debug(this.LogContext, "SCTP: Remote party indicates that it does not recognise SCTP Forward-TSN-Supported-Parameter. Partial Reliability extension will be disabled for data stream.");
                        }

                    }
                }
            }
        }

        /// <summary>
        /// Rebuilds a message whose last fragment has the given TSN. It walks backward through the
        /// receive queue with DecrementTSN until a chunk with the beginning flag, then joins the
        /// payloads in forward order. Example: fragments at 10 (beginning), 11 and 12 started from
        /// 12 give payload 10+11+12 and tsnArray [12, 11, 10].
        /// </summary>
        private void AssembleMessage(out byte[] message, out long[] tsnArray, long currentTSN)
        {
            bool done = false;

            List<DataChunk> assemblyChunks = new List<DataChunk>();
            List<LongHolder> tsns = new List<LongHolder>();

            ByteCollection assembleMessageBuffer = new ByteCollection();

            lock (this._StateLock)
            {
                while (!done)
                {
                    assemblyChunks.Add(_ReceiveDataQueue.GetChunk(currentTSN));
                    tsns.Add(new LongHolder(currentTSN));

                    // The walk stops at the beginning fragment. A single-fragment message stops on
                    // its first step.
                    if (_ReceiveDataQueue.GetChunk(currentTSN).Beginning == true)
                    {
                        done = true;
                    }
                    else
                    {
                        currentTSN = DataChunk.DecrementTSN(currentTSN);
                        // A missing predecessor ends the walk with an error log. The message is
                        // then assembled from the fragments found so far.
                        if (_ReceiveDataQueue.GetChunk(currentTSN) == null)
                        {
                            _log.Error(this.LogContext, "SCTP: While assembling, did not encounter the beginning of the message in the receiving queue.");
                            done = true;
                        }
                    }
                }
            }

            // The chunks were collected last to first, so iterating in reverse restores the
            // original byte order.
            for (int i = assemblyChunks.Count - 1; i > -1; i--)
            {
                assembleMessageBuffer.AddRange(assemblyChunks[i].UserData);
            }

            message = assembleMessageBuffer.ToArray();

            tsnArray = new long[tsns.Count];

            for (int i = 0; i < tsnArray.Length; i++)
            {
                tsnArray[i] = tsns[i].Value;
            }
        }

        /// <summary>
        /// Assembles the message that ends at the given TSN and hands it to OnMessage. The
        /// delivered message carries the stream id, payload protocol identifier and unordered flag
        /// of that final chunk. Every fragment is then marked raised so the delivery pass can purge
        /// it. Fragments are marked even when no handler is attached.
        /// </summary>
        private void RaiseReceivedMessage(long tsn)
        {
            long[] tsnArray = null;
            byte[] message = null;

            this.AssembleMessage(out message, out tsnArray, tsn);

            Action1<Message> h = OnMessage;

            if (h != null)
            {
                h(new Message(DataBuffer.Wrap(message), _ReceiveDataQueue.GetChunk(tsn).StreamIdentifier)
                {
                    PayloadType = _ReceiveDataQueue.GetChunk(tsn).PayloadProtocolIdentifier,
                    Unordered = _ReceiveDataQueue.GetChunk(tsn).Unordered
                });
            }

            // Marking happens after the handler returns. If the handler throws, the fragments stay
            // unraised and remain in the receive queue.
            for (int i = 0; i < tsnArray.Length; i++)
            {
                _ReceiveDataQueue.GetChunk(tsnArray[i]).Raised = true;
            }
        }

        #endregion

        /// <summary>
        /// Passed to the retransmission timer as a callback, so the timer reads the ICE transport's
        /// current smoothed round-trip time each time it asks. Falls back to 100 when no inner or
        /// ICE transport exists.
        /// </summary>
        private int ObtainSRTT()
        {
            
            BundleTransport it = InnerTransport;
            if (it != null)
            {
                Ice.Transport t = it.IceTransport;

                if (t != null)
                {
                    return t.SmoothedRoundTripTime;
                }
            }
            return 100;
        }


        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="lockObject">Lock object used by all Sctp communication parties (SCTP manager, association inout queue, output buffer, incoming and outgoing stream channels.</param>
        /// <param name="scheduler">Scheduler used by all Sctp communication parties (SCTP manager, association inout queue, output buffer, incoming and outgoing stream channels.</param>
        /// <param name="innerTransport">DTLS / DTLS-SRTP transport that should be utilized for communication. Since implementation of a DTLS and a DTLS-SRTP transport is the same from the SCTP perspective, un-SRTPed transport could be passed in for the same.</param>
        /// <param name="requestedOutboundStreams">The number of channels / streams that should be available as soon as the association is created. If the association is initiated, some channels might be unusable depending on the capabilities of the endpoint.</param>
        /// <param name="maxIncomingStreams">The maximum number of streams supported by this endpoint for new inbound communication.</param>
        /// <param name="advertisedReceiverWindow">The advertised receiver window size (in bytes).</param>
        public Transport(Object lockObject, IScheduler scheduler, BundleTransport innerTransportPrimary, BundleTransport innerTransportAlternative, int requestedOutboundStreams, int maxIncomingStreams, long advertisedReceiverWindow, LogContext context, int connectionEstablishmentTimeout)
            : this(lockObject, scheduler, innerTransportPrimary, innerTransportAlternative, requestedOutboundStreams, maxIncomingStreams, advertisedReceiverWindow, DefaultPort, context, connectionEstablishmentTimeout)
        {
        }

        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="lockObject">Lock object used by all Sctp communication parties (SCTP manager, association inout queue, output buffer, incoming and outgoing stream channels.</param>
        /// <param name="scheduler">Scheduler used by all Sctp communication parties (SCTP manager, association inout queue, output buffer, incoming and outgoing stream channels.</param>
        /// <param name="innerTransport">DTLS / DTLS-SRTP transport that should be utilized for communication. Since implementation of a DTLS and a DTLS-SRTP transport is the same from the SCTP perspective, un-SRTPed transport could be passed in for the same.</param>
        /// <param name="requestedOutboundStreams">The number of channels / streams that should be available as soon as the association is created. If the association is initiated, some channels might be unusable depending on the capabilities of the endpoint.</param>
        /// <param name="maxIncomingStreams">The maximum number of streams supported by this endpoint for new inbound communication.</param>
        /// <param name="advertisedReceiverWindow">The advertised receiver window size (in bytes).</param>
        /// <param name="port">The port to be used to initiate the SCTP Association.</param>
        public Transport(Object lockObject, IScheduler scheduler, BundleTransport innerTransportPrimary, BundleTransport innerTransportAlternative, int requestedOutboundStreams, int maxIncomingStreams, long advertisedReceiverWindow, int port, LogContext context, int connectionEstablishmentTimeout)
        {
            // Assigned through the type name, so the handshake retransmission lifetime is shared
            // by every Transport, and the most recently constructed one sets it.
            TransmissionControlBlock.InitRetrasmitLifetime = connectionEstablishmentTimeout;

            // The shared lock must be assigned before the queues are created, because each queue
            // receives it.
            this._StateLock = lockObject;
            this._SendDataQueue = new SendDataQueue(_StateLock);
            this._ReceiveDataQueue = new ReceiveDataQueue(_StateLock);

            this._Scheduler = scheduler;


            // Id must exist before UpdateLogContext, which stamps it into the context.
            this.Id = Utility.GenerateId();


            this.UpdateLogContext(context);

            // A null primary transport is only logged; construction continues, and Dispatch later
            // sends nothing while it stays null.
            if (innerTransportPrimary == null)
            {
                _log.Error(this.LogContext, "Null inner transport argument.");
            }

            this._InnerTransport = innerTransportPrimary;
            this._InnerTransportAlternative = innerTransportAlternative;

            // The interval is the smaller of 500 and the T3 extension, so it is 200 with the fixed
            // extension.
            int interval = 500;
            int initializeTime = GetT3TimerExtension();

            if (interval > initializeTime)
            {
                interval = initializeTime;
            }

            this._OutgoingQueueScheduledItem = new ScheduledItem(this.ProcessOutgoingQueueLoop, 0, interval, ScheduledItem.Unset, ScheduledItem.Unset);


            // Both stream counts must be at least 1. These exceptions are thrown after the queues,
            // scheduler and inner transports are already assigned.
            if (maxIncomingStreams < 1)
            {
                throw new Exception("SCTP: Maximum supported number of inbound channels must be at least 1");
            }

            if (requestedOutboundStreams < 1)
            {
                throw new Exception("SCTP: Desirable number of outbound channels must be at least 1");
            }

            // The TCB is created with the local stream counts and receiver window, and its
            // MaximumStaticCongestionWindow is fixed at 500.
            this._TCB = new TransmissionControlBlock(
                requestedOutboundStreams,
                maxIncomingStreams,
                advertisedReceiverWindow)
            {
                MaximumStaticCongestionWindow = 500
            };
            

            // The congestion manager shares this TCB, so window values such as CongestionWindow,
            // read in ProcessOutgoingQueueLoop, are kept on the TCB.
            this._CongestionControlManager = new CongestionControlManager(this._TCB);

            this._CongestionControlManager.Initialize();

            this._RetransmissionTimer = new RetransmissionTimer(ObtainSRTT);
            this._ReceiveMessageTracker = new ReceiveMessageTracker(this._TCB);

            this.Port = port;

            this._SendControlChunkQueue = new SendControlChunkQueue();

            // Partial reliability starts disabled. It is used only if enabled through
            // LocalSupportsPartialReliabilityExtension before the handshake and the peer also
            // offers it.
            this._TCB.PartialReliabilitySupport = new PartialReliabilitySupportParameters(false);//by default, this endpoint does not support the PR extension

        }

        #region Semistatic

        /// <summary>
        /// Validates a COOKIE ECHO and, when it is accepted, queues a COOKIE ACK and moves to
        /// Established. Returns false, which makes the caller skip the rest of the packet, when the
        /// key is missing, the cookie fails to parse, the tags do not match, the cookie is too old
        /// or the state does not allow it. A stale cookie while never opened also queues a
        /// stale-cookie ERROR.
        /// </summary>
        private bool RespondWithCOOKIE_ACK(CookieEchoChunk incomingCOOKIEECHOChunk, CommonHeader header)
        {
            // extract cookie

            int departureCount = 0;

            if (_TCB.SecretKeyForCookie == null)
            {
                _log.Error(this.LogContext, "SCTP: missing secret key to extract cookie.");
                return false;
            }

            // The cookie is decoded with the TCB's secret key. A null result means it could not be
            // recovered.
            StateCookie cookieThatWasSent = StateCookie.ParseBytes(incomingCOOKIEECHOChunk.CookieBytes, out departureCount, _TCB.SecretKeyForCookie);

            if (cookieThatWasSent == null)
            {
                _log.Error(this.LogContext, "SCTP: Could not extract cookie.");
                return false;
            }

            // This TCB is built from the cookie only for comparing tags; the association keeps its
            // own readonly TCB.
            TransmissionControlBlock tcb = new TransmissionControlBlock(cookieThatWasSent);

            if (this.InnerState == TcbState.ClosedNeverOpened)
            {
                // While never opened, the packet header must carry the local tag recorded in the
                // cookie. CheckVerificationTag let the COOKIE ECHO through without this check.
                if (header.VerificationTag == tcb.MyVerificationTag)
                {
                    // A cookie is accepted while the current scheduler time is no more than 12000
                    // past its timestamp. For example, a cookie stamped 5000 is accepted up to
                    // time 17000.
                    if (cookieThatWasSent.Timestamp + 12000 >= Scheduler.GetCurrentTime())
                    {
                        if (_log.IsVerboseEnabled)
                        {
                            _log.Verbose(this.LogContext, string.Format("SCTP: Received a valid COOKIE_ECHO at {0}.", Scheduler.GetCurrentTime().ToString()));
                        }
                        else
                        {
                            _log.Debug(this.LogContext, "SCTP: Received a valid COOKIE_ECHO.");
                        }
                        
                        this.InnerState = TcbState.Established;
                        if (_log.IsVerboseEnabled)
                        {
                            _log.Verbose(this.LogContext, String.Format("SCTP: Sending COOKIE_ACK at {0}.", Scheduler.GetCurrentTime().ToString()));
                        }
                        else
                        {
                            _log.Debug(this.LogContext, "SCTP: Sending COOKIE_ACK.");
                        }
                        CookieAckChunk c = new CookieAckChunk();

                        _SendControlChunkQueue.Enqueue(c);
                        _Scheduler.Trigger(_OutgoingQueueScheduledItem);
                        return true;
                    }
                    else
                    {
                        // The error carries the cookie's expiry time minus the current time,
                        // passed straight to the stale-cookie cause.
                        StaleCookieError e = new StaleCookieError(((cookieThatWasSent.Timestamp + 12000) - Scheduler.GetCurrentTime()));
                        ErrorChunk c = new ErrorChunk(new ErrorCause[]{ e });
                        this._SendControlChunkQueue.Enqueue(c);
                        _log.Debug(this.LogContext, "SCTP: Stale cookie at initiation stage.");
                        this._Scheduler.Trigger(this._OutgoingQueueScheduledItem);

                        return false;
                    }
                }
                else
                {
                    return false;
                }
            }
            else if (this.InnerState == TcbState.CookieEchoed || this.InnerState == TcbState.Established)
            {
                // On an association that is already echoing or established, the cookie must be
                // fresh and must carry the local tag this TCB already uses.
                if (cookieThatWasSent.Timestamp + 12000 >= Scheduler.GetCurrentTime())
                {

                    if (_TCB.MyVerificationTag == tcb.MyVerificationTag)
                    {
                        // In CookieEchoed, a valid incoming COOKIE ECHO completes the handshake
                        // without waiting for the peer's COOKIE ACK.
                        if (this.InnerState == TcbState.CookieEchoed)
                        {
                            if (_log.IsVerboseEnabled)
                            {
                                _log.Verbose(this.LogContext, string.Format("SCTP: Received a valid COOKIE_ECHO in Cookie Echoed state at {0}.", Scheduler.GetCurrentTime().ToString()));
                            }
                            else
                            {
                                _log.Debug(this.LogContext, "SCTP: Received a valid COOKIE_ECHO in Cookie Echoed state.");
                            }
                            this.InnerState = TcbState.Established;
                        }
                        else 
                        {
                            // A duplicate cookie with a different peer tag replaces the stored
                            // peer tag, and the COOKIE ACK is sent again.
                            if (_TCB.PeerVerificationTag != tcb.PeerVerificationTag)
                            {
                                _TCB.PeerVerificationTag = tcb.PeerVerificationTag;
                                _log.Debug(this.LogContext, "SCTP: Updating peer verification tag from incoming Cookie.");
                            }

                            if (_log.IsVerboseEnabled)
                            {
                                _log.Verbose(this.LogContext, string.Format("SCTP: Received a valid duplicate COOKIE_ECHO. Re-sending COOKIE_ACK at {0}.", Scheduler.GetCurrentTime().ToString()));
                            }

                            else
                            {
                                _log.Debug(this.LogContext, "SCTP: Received a valid duplicate COOKIE_ECHO. Re-sending COOKIE_ACK.");
                            }

                        }
                        if (_log.IsVerboseEnabled)
                        {
                            _log.Verbose(this.LogContext, String.Format("SCTP: sending COOKIE_ACK at {0}.", Scheduler.GetCurrentTime().ToString()));
                        }

                        else
                        {
                            _log.Debug(this.LogContext, "SCTP: sending COOKIE_ACK.");
                        }

                        CookieAckChunk c = new CookieAckChunk();

                        _SendControlChunkQueue.Enqueue(c);
                        _Scheduler.Trigger(_OutgoingQueueScheduledItem);
                        return true;
                    }
                    else
                    {
                        return false;
                    }
                }
                else
                {
                    return false;
                }
            }
            else
            {
                return false;
            }
        }

        /// <summary>
        /// Handles the INIT ACK as the initiator. It reads the peer's tag, receiver window, stream
        /// limit and extensions, sets up receive-side TSN tracking, queues a COOKIE ECHO with a
        /// resend item and moves to CookieEchoed. A missing cookie, a zero initiate tag or zero
        /// usable streams calls CloseOnFailure instead.
        /// </summary>
        private void RespondWithCOOKIE_ECHO(InitAckChunk incomingINITACKChunk)
        {
            byte[] rawCookie = incomingINITACKChunk.StateCookieChunk.StateCookieBytes;
            if (rawCookie == null)
            {
                string s = "SCTP: init ack does not contain properly reflected cookie.";
                _log.Error(this.LogContext, s);
                Exception e = new Exception(s);
                this.CloseOnFailure(e);
                return;
            }

            // The cookie bytes are echoed back unchanged.
            CookieEchoChunk cookieEchoC = new CookieEchoChunk(rawCookie);
            ResendArgs cookieEchoRa = new ResendArgs(TcbState.CookieEchoed);
            cookieEchoRa.Type = ChunkType.CookieEcho;

            // The resend item repeats the packet carrying the COOKIE ECHO while the state is
            // CookieEchoed, and calls InitializationFailure when the shared lifetime runs out.
            ScheduledItem ce = new ScheduledItem(ResendPacket,
                200, 200, TransmissionControlBlock.InitRetrasmitLifetime, ScheduledItem.Unset);

            // Replaces the INIT's resend item as the one StopAllControlChunkTransmission cancels.
            // The INIT's own resend item stops once the state leaves CookieWait.
            _InitiationControlChunkScheduledItem = ce;
            ce.State = cookieEchoRa;
            ce.TimeoutCallback = this.InitializationFailure;
            cookieEchoC.ResendScheduledItem = ce;

            // A zero initiate tag is refused, matching the rule that only INIT packets carry tag
            // 0.
            if (incomingINITACKChunk.InitiateTag == 0)
            {
                string s = "SCTP: initiate tag is 0. Aborting association establishment.";
                _log.Error(this.LogContext, s);
                Exception e = new Exception(s);
                this.CloseOnFailure(e);

                return;
            }
            else
            {
                this._TCB.PeerVerificationTag = incomingINITACKChunk.InitiateTag;
            }

            this._TCB.PeerReceiverWindowCredit = incomingINITACKChunk.AdvertisedReceiverWindowCredit;

            int numberOfOutboundStreamsReportedByPeer = incomingINITACKChunk.NumberOfInboundStreams;

            // The outbound stream count is reduced to what the peer accepts inbound and is never
            // raised. For example, 16 requested and 10 allowed gives a new collection of 10
            // streams, with sequence state replaced by a new collection.
            if (numberOfOutboundStreamsReportedByPeer < _TCB.OutboundStreams.Count)
            {
                _TCB.OutboundStreams = new StreamCollection(numberOfOutboundStreamsReportedByPeer);
            }

            // A peer allowing zero inbound streams leaves no usable stream, so the association
            // fails.
            if (_TCB.OutboundStreams.Count == 0)
            {
                string s = "SCTP: The number of outbound streams must be a positive value.";
                _log.Error(this.LogContext, s);
                Exception e = new Exception(s);
                this.CloseOnFailure(e);
                return;
            }

            #region Check extensions

            bool partialReliabilityUsedInThisAssociation = false;

            if (incomingINITACKChunk.AuthenticatedChunksParameters != null)
            {
                if (incomingINITACKChunk.AuthenticatedChunksParameters.AuthenticatedChunksSupportedByThisEndpoint)
                {
                    _log.Debug(this.LogContext, "Remote party supports optional SCTP authenticated chunks feature, which is not yet supported by this party. Authenticated chunks feature will be disabled in this association");
                }
            }

            if (incomingINITACKChunk.PartialReliabilityParameters != null)
            {
                if (incomingINITACKChunk.PartialReliabilityParameters.PartialReliabilitySupportedByThisEndpoint)
                {
                    // Partial reliability is used only when both the peer's INIT ACK and the local
                    // flag offer it.
                    if (this.LocalSupportsPartialReliabilityExtension)
                    {
                        _log.Debug(this.LogContext, "SCTP partial reliability has been negotiated for data stream.");
                        
                        partialReliabilityUsedInThisAssociation = true;
                    }
                    else
                    {
                        _log.Debug(this.LogContext, "Remote party supports optional SCTP partial reliability feature, support for which is currently disabled for the local party. Partial reliability extension support is currently in beta and maybe enabled via DataStream.SupportsSctpPartialReliabilityExtension. Partial reliability feature will be disabled in this association");
                    }
                }
            }

            if (incomingINITACKChunk.DynamicAddressReconfigurationParameters != null)
            {
                if (incomingINITACKChunk.DynamicAddressReconfigurationParameters.DynamicAddressReconfigurationSupportedByThisEndpoint)
                {
                    _log.Debug(this.LogContext, "Remote party supports optional SCTP address reconfiguration feature, which is not yet supported by this party. Address reconfiguration feature will be disabled in this association");
                }
            }

            if (incomingINITACKChunk.UnrecognizedParameter != null)
            {
                TlvParameter[] parameteres = incomingINITACKChunk.UnrecognizedParameter.UnrecognizedParameters;

                foreach (TlvParameter parameter in parameteres)
                {
                    // If the peer reports the Forward-TSN-Supported parameter (type 49152 here) as
                    // unrecognized, partial reliability is turned off even when it was offered.
                    if (parameter.Type == 49152)
                    {

                            var local_tcb = _TCB;
                            if (local_tcb != null)
                            {
                                var prsp = local_tcb.PartialReliabilitySupport;
                                if (prsp == null)
                                {
                                    prsp = new PartialReliabilitySupportParameters(true);
                                }
                                prsp.RemoteIndicatedLackOfPRSupport = true;
                            }

                        _log.Debug(this.LogContext, "SCTP: Remote party indicates that it does not recognise SCTP Forward-TSN-Supported-Parameter. Partial Reliability extension will be disabled for data stream.");
                        partialReliabilityUsedInThisAssociation = false;
                    }
                }
            }

            #endregion
            // The greatest received TSN starts one below the peer's initial TSN, so the peer's
            // first DATA chunk compares as newer and is stored.
            this._TCB.GreatestReceivedTsn = DataChunk.DecrementTSN(incomingINITACKChunk.InitialTsn);
            this._TCB.GreatestCumulativeTsnReceived = this._TCB.GreatestReceivedTsn;
            this._ReceiveDataQueue.InitialTSN = incomingINITACKChunk.InitialTsn;
            // Set on the TCB directly rather than through InnerState, so OnStateChange is not
            // raised and no transition is logged for CookieEchoed.
            _TCB.State = TcbState.CookieEchoed;

            if (partialReliabilityUsedInThisAssociation)
            {
                _TCB.PartialReliabilitySupport.PartialReliabilityUsedInThisAssociation = true;
            }
            else
            {
                _TCB.PartialReliabilitySupport.PartialReliabilityUsedInThisAssociation = false;
            }

            
            if (_log.IsVerboseEnabled)
            {
                _log.Verbose(this.LogContext, string.Format("SCTP: sending COOKIE_ECHO at {0} and moving into the COOKIE_ECHOED state.", Scheduler.GetCurrentTime().ToString()));
            }
            else
            {
                _log.Debug(this.LogContext, "SCTP: sending COOKIE_ECHO and moving into the COOKIE_ECHOED state.");
            }
            // The COOKIE ECHO is queued before the optional ERROR is prepared, so both exist
            // before the triggered outgoing run bundles them.
            this._SendControlChunkQueue.Enqueue(cookieEchoC);

            {
                TlvParameter[] utvar = incomingINITACKChunk.UnrecognizedParametersThatNeedToBeReportedBackToSender;
                if (utvar != null && utvar.Length != 0)
                {
                    TlvParameter[] utvar0 = utvar;
                    UnrecognizedParameters unrecognizedParametersError = new UnrecognizedParameters(utvar0);
                    ErrorCause[] errorCauses = new ErrorCause[] { unrecognizedParametersError };
                    ErrorChunk errorToBeInserted = new ErrorChunk(errorCauses);
                    // Kept aside rather than queued, so BuildSctpPacket can place it directly
                    // after the COOKIE ECHO in the same packet when both fit.
                    _ErrorToCombineWithCookieEcho = errorToBeInserted;
                }
            }
            _Scheduler.Trigger(_OutgoingQueueScheduledItem);
        }

        /// <summary>
        /// Answers an INIT as the responder without changing state. It builds a temporary TCB
        /// holding both tags, the peer's window, the peer's initial TSN minus one and the agreed
        /// stream count. It seals that TCB into a cookie with the secret key and queues an INIT ACK
        /// carrying the cookie. The association's own state is set only when the cookie comes back
        /// in a COOKIE ECHO.
        /// </summary>
        private void RespondWithINIT_ACK(InitChunk incomingINITChunk)
        {
            long randomCookieTagValue = 0;
            if (InnerState == TcbState.ClosedNeverOpened)
            {
                // A fresh tag between 1 and uint.MaxValue is drawn only when never opened. The
                // lower bound of 1 keeps the tag away from 0, which marks INIT packets.
                randomCookieTagValue = MathAssistant.Max(1L, (long)((uint.MaxValue) * LockedRandomizer.NextDouble()));
            }
            else
            {
                // During a handshake collision (CookieWait or CookieEchoed), the existing local
                // tag is reused so it stays consistent with the INIT this side already sent.
                randomCookieTagValue = this._TCB.MyVerificationTag;
            }
            
            long verificationTag = randomCookieTagValue;
            long peerVerificationTag = incomingINITChunk.InitiateTag;

            if (_log.IsVerboseEnabled)
            {
                _log.Verbose(this.LogContext, string.Format("Local inititate/verification tag is set to {0}; remote initiate/verification tag is set to {1}.", verificationTag.ToString(), peerVerificationTag.ToString()));
            }

            long peerCreditWindow = incomingINITChunk.AdvertisedReceiverWindowCredit;
            int numberOfOutboundStreamsReportedByPeer = incomingINITChunk.NumberOfInboundStreams;
            int numberOfInboundStreamsReportedByPeer = this._TCB.OutboundStreams.Count;

            // The stream count offered is the smaller of the peer's inbound limit and the local
            // outbound count. For example, a peer allowing 4 against a local count of 8 gives 4.
            if (numberOfOutboundStreamsReportedByPeer < numberOfInboundStreamsReportedByPeer)
            {
                numberOfInboundStreamsReportedByPeer = numberOfOutboundStreamsReportedByPeer;
            }

            if (numberOfInboundStreamsReportedByPeer == 0)
            {
                string s = "SCTP: The number of outbound channels must be a positive value.";
                _log.Error(this.LogContext, s);
                this.CloseOnFailure(new Exception("SCTP: The number of outbound channels must be a positive value."));

                return;
            }

            long initialTSN = incomingINITChunk.InitialTsn;

            #region Check extensions

            bool partialReliabilityUsedInThisAssociation = false;

            if (incomingINITChunk.AuthenticatedChunksParameters != null)
            {
                if (incomingINITChunk.AuthenticatedChunksParameters.AuthenticatedChunksSupportedByThisEndpoint)
                {
                    _log.Debug(this.LogContext, "Remote party supports optional SCTP authenticated chunks feature, which is not yet supported by this party. Authenticated chunks feature will be disabled in this association");
                }
            }

            if (incomingINITChunk.PartialReliabilityParameters != null)
            {
                if (incomingINITChunk.PartialReliabilityParameters.PartialReliabilitySupportedByThisEndpoint)
                {
                    if (this.LocalSupportsPartialReliabilityExtension)
                    {
                        _log.Debug(this.LogContext, "SCTP partial reliability has been negotiated for data stream.");
                        
                        partialReliabilityUsedInThisAssociation = true;
                    }
                    else
                    {
                        _log.Debug(this.LogContext, "Remote party supports optional SCTP partial reliability feature, support for which is currently disabled for the local party. Partial reliability extension support is currently in beta and maybe enabled via DataStream.SupportsSctpPartialReliabilityExtension. Partial reliability feature will be disabled in this association");
                    }
                }
            }

            if (incomingINITChunk.DynamicAddressReconfigurationParameters != null)
            {
                if (incomingINITChunk.DynamicAddressReconfigurationParameters.DynamicAddressReconfigurationSupportedByThisEndpoint)
                {
                    _log.Debug(this.LogContext, "Remote party supports optional SCTP address reconfiguration feature, which is not yet supported by this party. Address reconfiguration feature will be disabled in this association");
                }
            }

            UnrecognizedParameterChunkParameter unrecognizedParameterChunkParameter = null;

            if (incomingINITChunk.UnrecognizedParametersThatNeedToBeReportedBackToSender != null)
            {
                if (incomingINITChunk.UnrecognizedParametersThatNeedToBeReportedBackToSender.Length != 0)
                {
                    TlvParameter[] utvar = incomingINITChunk.UnrecognizedParametersThatNeedToBeReportedBackToSender;
                    unrecognizedParameterChunkParameter = new UnrecognizedParameterChunkParameter(utvar);
                }
            }

            #endregion
            // The peer's initial TSN minus one is stored as the starting TSN reference, so the
            // peer's first DATA chunk is treated as new.
            TransmissionControlBlock ltcb = new TransmissionControlBlock(verificationTag,
                peerVerificationTag, peerCreditWindow, DataChunk.DecrementTSN(initialTSN), numberOfInboundStreamsReportedByPeer, this._TCB.SecretKeyForCookie);

            // The negotiated partial-reliability decision travels inside the cookie, so it
            // survives until the COOKIE ECHO returns.
            if (partialReliabilityUsedInThisAssociation)
            {
                ltcb.PartialReliabilitySupport = new PartialReliabilitySupportParameters(true){PartialReliabilityUsedInThisAssociation = true};
            }

            StateCookie cookie;
            cookie = ltcb.GetNewCookie();
            if (cookie == null)
            {
                string s = "SCTP: could not prepare cookie. Shutting down.";
                _log.Error(this.LogContext, s);
                this.CloseOnFailure(new Exception(s));
                return;
            }

            StateCookieChunkParameter sccp = new StateCookieChunkParameter(cookie);

            InitAckChunk c = new InitAckChunk(verificationTag, peerCreditWindow,
                    numberOfInboundStreamsReportedByPeer, _TCB.InboundStreams.Count, verificationTag, sccp,
                    null, unrecognizedParameterChunkParameter);

            // The INIT ACK advertises the local partial-reliability parameters, regardless of
            // whether the peer asked for them.
            c.PartialReliabilityParameters = _TCB.PartialReliabilitySupport;

            // Nothing is sent directly; the INIT ACK leaves through the triggered outgoing loop
            // with the peer's tag taken from the cookie.
            this._SendControlChunkQueue.Enqueue(c);

            String state = "CLOSED";
            if (this.InnerState == TcbState.CookieWait)
            {
                state = "COOKIE_WAIT";
            }
            else if (this.InnerState == TcbState.CookieEchoed)
            {
                state = "COOKIE_ECHOED";
            }

            if (_log.IsVerboseEnabled)
            {
                _log.Verbose(this.LogContext, string.Format("SCTP: Responding with INIT_ACK at {0}. Remaining in {1} state.", Scheduler.GetCurrentTime().ToString(), state));
            }
            else
            {
                _log.Debug(this.LogContext, string.Format("SCTP: Responding with INIT_ACK. Remaining in {0} state.", state));
            }
            this._Scheduler.Trigger(this._OutgoingQueueScheduledItem);

        }
        /// <summary>
        /// Starts an association as initiator from Closed, Failed or ClosedNeverOpened. It picks a
        /// random non-zero tag, uses it also as the first TSN, queues an INIT with a resend item
        /// and moves to CookieWait. Other states do nothing.
        /// </summary>
        private void Initiate()
        {
            if (InnerState == TcbState.Closed || this.InnerState == TcbState.Failed || InnerState == TcbState.ClosedNeverOpened)
            {
                this._TCB.MyVerificationTag = MathAssistant.Max(1L, (long)((uint.MaxValue) * LockedRandomizer.NextDouble()));
                // The first outgoing TSN equals the local verification tag.
                this._TCB.NextTsnToSend = this._TCB.MyVerificationTag;
                

                InitChunk c = new InitChunk(_TCB.MyVerificationTag, _TCB.AdvertisedReceiverWindowCredit,
                        _TCB.OutboundStreams.Count, _TCB.InboundStreams.Count, _TCB.NextTsnToSend,
                        _TCB.PartialReliabilitySupport, _TCB.AuthenticatedChunksSupport, _TCB.DynamicAddressReconfigurationSupport, null, null);
                
                // The state must be CookieWait before the outgoing loop runs, because the resend
                // item and InitializationFailure compare against that state.
                InnerState = TcbState.CookieWait;
               
                ResendArgs ra = new ResendArgs(TcbState.CookieWait);
                ra.Type = ChunkType.Initiation;

                // Resends the INIT packet while the state stays CookieWait, and calls
                // InitializationFailure after the shared lifetime elapses.
                ScheduledItem ce = new ScheduledItem(ResendPacket,
                    200, 200, TransmissionControlBlock.InitRetrasmitLifetime, ScheduledItem.Unset);

                _InitiationControlChunkScheduledItem = ce;
                ce.State = ra;
                ce.TimeoutCallback = this.InitializationFailure;
                c.ResendScheduledItem = ce;
                _SendControlChunkQueue.Enqueue(c);

                if (_log.IsVerboseEnabled)
                {
                    _log.Verbose(this.LogContext, String.Format("SCTP: sending INIT at {0} and moving into the COOKIE_WAIT state. My verification tag = Next TSN to send: {1}.", Scheduler.GetCurrentTime().ToString(), _TCB.NextTsnToSend.ToString()));
                }
                else
                {
                    _log.Debug(this.LogContext, "SCTP: sending INIT and moving into the COOKIE_WAIT state.");
                }
                _Scheduler.Trigger(_OutgoingQueueScheduledItem);
                
            }
        }

        /// <summary>
        /// Timeout callback for handshake resend items. If the association is still in the state
        /// recorded when the chunk was sent, the handshake is declared failed through
        /// CloseOnFailure. The state is checked before and again inside the lock, so a handshake
        /// that completed concurrently is not failed.
        /// </summary>
        private void InitializationFailure(ScheduledItem item)
        {
            ResendArgs o = (ResendArgs)item.State;
            TcbState t = o.State;
            if (t == InnerState)
            {
                lock (this._StateLock)
                {
                    if (t == InnerState)
                    {
                        string s;

                        if (_log.IsVerboseEnabled)
                        {
                            s = String.Format("SCTP has not received valid response to a control chunk of type {0} within expected time period of {2} ms at {1}.", o.Type.ToString(), Scheduler.GetCurrentTime().ToString(), TransmissionControlBlock.InitRetrasmitLifetime.ToString());
                        }
                        else
                        {
                            s = String.Format("SCTP has not received valid response to a control chunk of type {0} within expected time period of {1} ms.", o.Type.ToString(), TransmissionControlBlock.InitRetrasmitLifetime.ToString());
                        }
                        _log.Verbose(this.LogContext, s);
                        CloseOnFailure(new Exception(s));
                    }
                }
            }
        }

        /// <summary>
        /// Resend callback for handshake chunks. It dispatches the stored packet bytes again while
        /// the state matches the one recorded for the chunk. Once the state moves on, it removes
        /// its own item, so an INIT stops repeating after the INIT ACK and a COOKIE ECHO after the
        /// COOKIE ACK.
        /// </summary>
        private void ResendPacket(ScheduledItem item)
        {
            ResendArgs packet = (ResendArgs)item.State;
            TcbState t = packet.State;
            DataBuffer b = packet.PacketBytes;
            if (t == InnerState)
            {
                if (_log.IsVerboseEnabled)
                {
                    _log.Verbose(this.LogContext, string.Format("SCTP is retransmitting a control chunk {0} at {1}.", packet.Type.ToString(), Scheduler.GetCurrentTime().ToString()));
                }
                this.Dispatch(b);
            }
            else
            {
                _Scheduler.Remove(item);
            }
        }

        #endregion
        /// <summary>
        /// One logger shared by every Transport instance.
        /// </summary>
        private static readonly ILog _log = Log.GetLogger(typeof(Transport));
            
    }
}
