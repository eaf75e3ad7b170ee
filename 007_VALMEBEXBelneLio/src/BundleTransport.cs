/*
 * Demultiplexes packets arriving on one ICE transport that carries several media streams: DTLS
 * records go to the DTLS transport, RTP packets go to an RTP listener chosen by SSRC, mid header
 * extension, payload type or the sole listener, and RTCP compound packets are decrypted with a
 * per-sender SRTP context, split into control frames and regrouped per listener. Listeners are
 * registered through the two AddRtpListener overloads, which fill lookup maps keyed by listener
 * id, mid, SSRC and payload type, and RTP processing learns further SSRC bindings from mid and
 * payload-type matches. RTCP that arrives before both SRTP protection parameters are set is cached
 * and replayed ahead of the next RTCP packet received once they are set. Stop sets a volatile
 * flag, waits for in-flight RTP/RTCP demultiplexing to finish, then clears all maps, frees cached
 * buffers, destroys SRTP contexts and detaches both transports.
 */
using System;
using System.Collections.Generic;

namespace VALMEBEX.BelneLio
{
    class BundleTransport
    {
        /// <summary>
        /// Created lazily by the LogContext getter or replaced by UpdateLogContext; either way it
        /// ends up carrying this transport's Id as BundleTransportId.
        /// </summary>
        private LogContext _logContext;

        protected internal LogContext LogContext
        {
            get
            {
                // Built on first access, after the constructor has assigned Id, and then reused
                // for all later logging and handed to each new SRTP context through
                // UpdateLogContext.
                if (_logContext == null)
                {
                    _logContext = new LogContext
                    {
                        BundleTransportId = Id
                    };
                }
                return _logContext;
            }
        }

        /// <summary>
        /// Works on a clone of the given context before stamping BundleTransportId with this
        /// transport's Id; a null context yields a fresh empty one instead.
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
            _logContext.BundleTransportId = Id;
        }

        /// <summary>
        /// Key under which ParseMediaControlFrames stores the byte length of the whole received
        /// RTCP buffer on each incoming sender report, via SetDynamicValue with an IntegerHolder.
        /// </summary>
        public const string RtcpPacketLengthTag = "VALMEBEX.IceLink.BundleTransport.RtcpPacketLengthKey";

        /// <summary>
        /// Set by Stop and read without locking by every entry point; volatile so a stop issued on
        /// one thread is seen by packet-processing threads.
        /// </summary>
        volatile bool _Stopped;
        /// <summary>
        /// Most recently added listener; serves as the catch-all target when exactly one listener
        /// is registered, and is cleared or reassigned when listeners are removed.
        /// </summary>
        VALMEBEX.BelneLio.Rtp.Listener _LastListener;
        VALMEBEX.BelneLio.Ice.Transport _IceTransport;
        VALMEBEX.BelneLio.Dtls.Transport _DtlsTransport;
        private VALMEBEX.BelneLio.Rtp.HeaderExtensionRegistry _HeaderExtensionRegistry;
        /// <summary>
        /// Local and remote SRTP keying; both must be non-null before RTCP is decrypted, otherwise
        /// incoming RTCP is cached.
        /// </summary>
        private Srtp.ProtectionParameters _LocalProtectionParameters;
        private Srtp.ProtectionParameters _RemoteProtectionParameters;
        /// <summary>
        /// True while DemultiplexIncomingRtpPayload is running; Stop polls it so that the lookup
        /// maps are not cleared under an active RTP or RTCP dispatch.
        /// </summary>
        volatile bool _ProcessingRtpRtcp;

        /// <summary>
        /// Guards writes to the payload-type tables (_ListenerIdsByPt, _RemoteSsrcByPt,
        /// _ListenerIdByRemoteSsrcViaPt) in AddRtpListener, RemoveListenerId and the payload-type
        /// branch of FindListener.
        /// </summary>
        object _Lock = new object();
        /// <summary>
        /// All registered listeners keyed by listener id; the other tables store only ids and
        /// resolve through this one, so an id without an entry here simply yields no listener.
        /// </summary>
        Dictionary<string, VALMEBEX.BelneLio.Rtp.Listener> _Listeners = new Dictionary<string, VALMEBEX.BelneLio.Rtp.Listener>();
        /// <summary>
        /// Routing tables from a mid, an SSRC (local or remote, explicit or learned from a mid
        /// match) and a payload type to listener ids. A payload-type list holds the owning listener
        /// first; any further id marks a conflict, and payload-type matching then works only while
        /// the list has exactly one id.
        /// </summary>
        Dictionary<string, string> _ListenerIdByMid = new Dictionary<string, string>();
        Dictionary<long, string> _ListenerIdBySsrc = new Dictionary<long, string>();
        Dictionary<int, List<string>> _ListenerIdsByPt = new Dictionary<int, List<string>>();

        /// <summary>
        /// Remembers, per payload type, the SSRC last bound through payload-type matching, so a
        /// later conflicting registration can delete that binding from
        /// _ListenerIdByRemoteSsrcViaPt.
        /// </summary>
        Dictionary<int, LongHolder> _RemoteSsrcByPt = new Dictionary<int, LongHolder>();
        Dictionary<long, string> _ListenerIdByRemoteSsrcViaPt = new Dictionary<long, string>();

        /// <summary>
        /// Copy-on-write array: readers iterate the current array without locking, while writers
        /// build a new array under _SrtpContextsLock and swap the reference, so a reader never sees
        /// a half-built list.
        /// </summary>
        Srtp.Context[] _SrtpContexts = new VALMEBEX.BelneLio.Srtp.Context[0];
        object _SrtpContextsLock = new object();

        /// <summary>
        /// RTCP buffers received before both protection parameters are set; each is kept with Keep
        /// when added and released with Free when the list is cleared.
        /// </summary>
        List<DataBuffer> _CachedRtcpBuffers = new List<DataBuffer>();

        /// <summary>
        /// Assigning IceTransport through its setter subscribes ProcessIncomingData to the ICE
        /// transport's receive event, so packets may arrive as soon as the constructor returns.
        /// </summary>
        public BundleTransport(Ice.Transport iceTransport, Dtls.Transport dtlsTransport, HexDump hexDump)
        {
            Id = Utility.GenerateId();
            IceTransport = iceTransport;
            DtlsTransport = dtlsTransport;
            HexDump = hexDump;
        }

        /// <summary>
        /// Generated once in the constructor; stamped into every log context and used as the log id
        /// on the RTP paths.
        /// </summary>
        public string Id
        {
            get;
            private set;
        }

        internal VALMEBEX.BelneLio.Ice.Transport IceTransport
        {
            get
            {
                return _IceTransport;
            }
            set
            {
                // Detaches the handler from the old transport and attaches it to the new one only
                // when the reference changes; assigning null, as Stop does, just unsubscribes.
                if (value != _IceTransport)
                {
                    if (_IceTransport != null)
                    {
                        _IceTransport.OnReceive -= ProcessIncomingData;
                    }
                    if (value != null)
                    {
                        // Removing before adding keeps the handler from being registered twice on
                        // the same transport.
                        value.OnReceive -= ProcessIncomingData;
                        value.OnReceive += ProcessIncomingData;
                    }
                }
                _IceTransport = value;
            }
        }
        internal VALMEBEX.BelneLio.Dtls.Transport DtlsTransport
        {
            get
            {
                return _DtlsTransport;
            }
            set
            {
                _DtlsTransport = value;
            }
        }

        /// <summary>
        /// Needed to read the mid from RTP header extensions; ProcessRtp skips mid extraction when
        /// it is null or reports no negotiated extensions.
        /// </summary>
        public VALMEBEX.BelneLio.Rtp.HeaderExtensionRegistry HeaderExtensionRegistry
        {
            get
            {
                return _HeaderExtensionRegistry;
            }
            set
            {
                _HeaderExtensionRegistry = value;
            }
        }

        /// <summary>
        /// Only stores the parameters: cached RTCP is not flushed here but by ProcessRtcp on the
        /// next RTCP packet, and SRTP contexts already created are not touched.
        /// </summary>
        public void SetProtectionParameters(BelneLio.Srtp.ProtectionParameters localProtectionParameters, BelneLio.Srtp.ProtectionParameters remoteProtectionParameters)
        {
            _LocalProtectionParameters = localProtectionParameters;
            _RemoteProtectionParameters = remoteProtectionParameters;
        }

        /// <summary>
        /// When set, DoProcessRtcp writes each decrypted RTCP packet set to it.
        /// </summary>
        public HexDump HexDump
        {
            get;
            private set;
        }

        /// <summary>
        /// Receive handler for the ICE transport: classifies each buffer through PayloadExaminer,
        /// hands DTLS records to the DTLS transport and RTP/RTCP to DemultiplexIncomingRtpPayload,
        /// and logs and drops STUN, ZRTP, TURN and unrecognized traffic. Null buffers and buffers
        /// arriving after Stop are ignored.
        /// </summary>
        public void ProcessIncomingData(DataBuffer buffer)
        {
            if (buffer == null)
            {
                return;
            }

            if (_Stopped)
            {
                return;
            }

            PayloadType payloadType = PayloadExaminer.ObtainPayloadType(buffer);
            if (payloadType == PayloadType.Stun)
            {
                long first8bits = buffer.Read8(0);
                _log.Debug(Id, LogContext, string.Format("Discarding packet with unexpected first byte {0} (indicates STUN).", first8bits.ToString()));
            }
            else if (payloadType == PayloadType.ZRtp)
            {
                long first8bits = buffer.Read8(0);
                _log.Debug(Id, LogContext, string.Format("Discarding packet with unexpected first byte {0} (indicates ZRTP).", first8bits.ToString()));
            }
            else if (payloadType == PayloadType.Dtls)
            {
                _DtlsTransport.ProcessReceive(buffer);
            }
            else if (payloadType == PayloadType.Turn)
            {
                long first8bits = buffer.Read8(0);
                _log.Debug(Id, LogContext, string.Format("Discarding packet with unexpected first byte {0} (indicates TURN).", first8bits.ToString()));
            }
            else if (payloadType == PayloadType.Rtp)
            {
                // RTP and RTCP share one payload class here; DemultiplexIncomingRtpPayload tells
                // them apart.
                DemultiplexIncomingRtpPayload(buffer);
            }
            else
            {
                long first8bits = buffer.Read8(0);
                _log.Debug(Id, LogContext, string.Format("Discarding packet with unexpected first byte {0}.", first8bits.ToString()));
            }

            if (_Stopped)
            {
                Stop();
            }
        }

        /// <summary>
        /// Registers a listener matched by its mid; no SSRC is known yet, so FindListener binds an
        /// SSRC to this listener the first time an RTP packet carries this mid in its header
        /// extension. Re-adding the same listener id replaces the earlier entry.
        /// </summary>
        public void AddRtpListener(Rtp.Listener listener, string mid)
        {
            if (_Stopped)
            {
                return;
            }

            _LastListener = listener;
            _Listeners[listener.Id] = listener;
            if (mid != null)
            {
                _ListenerIdByMid[mid] = listener.Id;
            }

            if (_Stopped)
            {
                Stop();
            }
        }

        /// <summary>
        /// Unregisters whichever listener is mapped to the mid, along with every SSRC and
        /// payload-type entry pointing to it; a null or unknown mid removes nothing. When no
        /// listeners remain, the single-listener fallback is cleared.
        /// </summary>
        public void RemoveRtpListener(string mid)
        {
            if (_Stopped)
            {
                return;
            }

            if (mid != null)
            {
                string removedListenerId = null;
                if (_ListenerIdByMid.TryGetValue(mid, out removedListenerId))
                {
                    RemoveListenerId(removedListenerId);
                }
                _ListenerIdByMid.Remove(mid);
            }
            if (_Listeners.Count == 0)
            {
                _LastListener = null;
            }

            if (_Stopped)
            {
                Stop();
            }
        }

        /// <summary>
        /// Purges a listener id from every table. The key lists are copied before iterating because
        /// entries are removed inside the loop, which would otherwise invalidate the dictionary
        /// enumerator. Payload-type lists lose the id but stay in the map, possibly empty.
        /// </summary>
        private void RemoveListenerId(string listenerId)
        {
            _Listeners.Remove(listenerId);
            foreach (long ssrc in new List<long>(_ListenerIdBySsrc.Keys))
            {
                if (_ListenerIdBySsrc[ssrc] == listenerId)
                {
                    _ListenerIdBySsrc.Remove(ssrc);
                }
            }
            lock (_Lock)
            {
                foreach (long ssrc in new List<long>(_ListenerIdByRemoteSsrcViaPt.Keys))
                {
                    if (_ListenerIdByRemoteSsrcViaPt[ssrc] == listenerId)
                    {
                        _ListenerIdByRemoteSsrcViaPt.Remove(ssrc);
                    }
                }
                foreach (List<string> listenerIds in _ListenerIdsByPt.Values)
                {
                    listenerIds.Remove(listenerId);
                }
            }
            // If the removed listener was the fallback, the loop leaves whichever remaining
            // listener the dictionary enumerates last, or null when none remain.
            if (_LastListener != null && _LastListener.Id == listenerId)
            {
                _LastListener = null;
                foreach (Rtp.Listener remaining in _Listeners.Values)
                {
                    _LastListener = remaining;
                }
            }
        }

        /// <summary>
        /// Registers a listener with explicit SSRCs and payload types. Local and remote SSRCs go
        /// into the same SSRC table, so a later registration of the same SSRC takes it over. Each
        /// payload type is claimed by the first listener; a different listener claiming it is
        /// appended, which disables payload-type matching for that type and drops any SSRC already
        /// learned through it.
        /// </summary>
        public void AddRtpListener(VALMEBEX.BelneLio.Rtp.Listener listener, long[] localSsrcs, long[] remoteSsrcs, int[] payloadTypes)
        {
            if (_Stopped)
            {
                return;
            }

            _Listeners[listener.Id] = listener;
            _LastListener = listener;

            if (localSsrcs != null)
            {
                foreach (long localSsrc in localSsrcs)
                {
                    _ListenerIdBySsrc[localSsrc] = listener.Id;
                }
            }
            if (remoteSsrcs != null)
            {
                foreach (long remoteSsrc in remoteSsrcs)
                {
                    _ListenerIdBySsrc[remoteSsrc] = listener.Id;
                }
            }
            if (payloadTypes != null)
            {
                foreach (int payloadType in payloadTypes)
                {
                    lock (_Lock)
                    {
                        // Example: listener A registered payload type 96, so the list is [A].
                        // Registering B with 96 makes it [A, B] and sets the flag; registering A
                        // again with 96 finds A first, so the list is replaced by [A] alone; an
                        // empty list left by RemoveListenerId is likewise replaced by the new id.
                        bool hasPayloadTypeConflict = false;
                        
                        foreach (int pt in _ListenerIdsByPt.Keys)
                        {
                            if (pt == payloadType)
                            {
                                List<string> matchingListenerIds = _ListenerIdsByPt[payloadType];
                                
                                if (matchingListenerIds.Count > 0 && matchingListenerIds[0] != listener.Id)
                                {
                                    hasPayloadTypeConflict = true;
                                    matchingListenerIds.Add(listener.Id);
                                }
                            }
                        }

                        if (hasPayloadTypeConflict)
                        {
                            _log.Debug(LogContext, string.Format("Payload type {0} is already registered for an RTP Listener. Payload type matching will not be available for this payload type.", payloadType.ToString()));

                            // Undoes the SSRC bound to this payload type by FindListener, so
                            // packets from that SSRC stop routing through the now ambiguous
                            // payload type.
                            LongHolder oldRemoteSsrc = null;
                            if (_RemoteSsrcByPt.TryGetValue(payloadType, out oldRemoteSsrc))
                            {
                                _RemoteSsrcByPt.Remove(payloadType);
                                _ListenerIdByRemoteSsrcViaPt.Remove(oldRemoteSsrc.Value);
                            }
                        }
                        else
                        {
                            List<string> listenerIds = new List<string>();
                            listenerIds.Add(listener.Id);
                            _ListenerIdsByPt[payloadType] = listenerIds;
                        }
                    }
                }
            }

            if (_Stopped)
            {
                Stop();
            }
        }

        /// <summary>
        /// Returns false only when the transport is stopped; a packet that is neither routable RTP
        /// nor valid RTCP still returns true. ProcessRtp is tried first and the buffer is treated
        /// as RTCP only when it does not parse as RTP.
        /// </summary>
        internal bool DemultiplexIncomingRtpPayload(DataBuffer buffer)
        {
            if (_Stopped)
            {
                return false;
            }

            // Raised before _Stopped is checked again, pairing with Stop, which sets _Stopped
            // before polling this flag; the finally block lowers it even if processing throws.
            _ProcessingRtpRtcp = true;

            try
            {
                if (_Stopped)
                {
                    return false;
                }

                if (!ProcessRtp(buffer))
                {
                    ProcessRtcp(buffer);
                }
            }
            finally
            {
                _ProcessingRtpRtcp = false;
            }

            return true;
        }

        /// <summary>
        /// Resolves a listener by SSRC alone: the sole registered listener wins outright, then
        /// explicit or mid-learned SSRC bindings, then bindings learned through payload type. Used
        /// for RTP and for sender reports in RTCP.
        /// </summary>
        private Rtp.Listener FindListener(long ssrc)
        {
            Rtp.Listener listener = null;

            // With exactly one listener, every SSRC is routed to it regardless of the tables.
            if (_Listeners.Count == 1 && _LastListener != null)
            {
                listener = _LastListener;
            }

            if (listener == null)
            {
                string listenerId = null;
                if (_ListenerIdBySsrc.TryGetValue(ssrc, out listenerId))
                {
                    _Listeners.TryGetValue(listenerId, out listener);
                }
            }

            if (listener == null)
            {                
                string listenedId = null;
                if (_ListenerIdByRemoteSsrcViaPt.TryGetValue(ssrc, out listenedId))
                {
                    _Listeners.TryGetValue(listenedId, out listener);
                }
            }

            return listener;
        }

        /// <summary>
        /// Extends the SSRC lookup with the packet's mid and payload type, and stores a successful
        /// match so later packets from that SSRC resolve in FindListener(ssrc). Example: SSRC 1234
        /// arriving with a mid mapped to listener L adds 1234 → L to _ListenerIdBySsrc.
        /// </summary>
        private Rtp.Listener FindListener(long ssrc, int pt, string mid)
        {
            Rtp.Listener listener = FindListener(ssrc);

            // try finding it via mid
            if (listener == null && mid != null)
            {
                string listenerId = null;
                if (_ListenerIdByMid.TryGetValue(mid, out listenerId))
                {
                    if (_Listeners.TryGetValue(listenerId, out listener))
                    {
                        _log.Debug(Id, LogContext, string.Format("Associated SSRC {0} with stream having mid {1}.", ssrc.ToString(), mid));
                        _ListenerIdBySsrc[ssrc] = listenerId;
                    }
                }
            }

            // try finding it via pt
            if (listener == null)
            {
                lock (_Lock)
                {
                    List<string> listenerIds = null;
                    if (_ListenerIdsByPt.TryGetValue(pt, out listenerIds))
                    {
                        // Payload-type matching needs exactly one listener id for the type: two or
                        // more mean a conflict, and an empty list means its owner was removed.
                        if (listenerIds != null && listenerIds.Count > 0 && listenerIds.Count < 2 && _Listeners.TryGetValue(listenerIds[0], out listener))
                        {
                            _log.Debug(Id, LogContext, string.Format("Associated SSRC {0} with stream having payload type {1}.", ssrc.ToString(), pt.ToString()));
                            // Records the binding both ways so that a later conflicting
                            // AddRtpListener can find and delete the SSRC learned for this type.
                            _RemoteSsrcByPt[pt] = new LongHolder(ssrc);
                            _ListenerIdByRemoteSsrcViaPt[ssrc] = listenerIds[0];
                        }
                    }
                }
            }

            return listener;
        }

        /// <summary>
        /// Parses the buffer as RTP, picks the target listener and hands it the header, the buffer
        /// and a receive timestamp. Returns false only when the bytes are not RTP, letting the
        /// caller try RTCP; an RTP packet with no listener is logged and dropped but still returns
        /// true.
        /// </summary>
        private bool ProcessRtp(DataBuffer buffer)
        {
            // parse rtp packet; if packet is not rtp then return false
            RtpPacketHeader rtpPacketHeader = RtpPacketHeader.ReadFrom(buffer);
            // Version must be 2. Payload types 66 to 95 are rejected because an RTCP packet read
            // as RTP shows its packet type (194 to 223) as marker bit plus payload type; a sender
            // report, packet type 200, reads as marker set and payload type 72.
            if (rtpPacketHeader == null || rtpPacketHeader.Version != 2 || (rtpPacketHeader.PayloadType >= 66 && rtpPacketHeader.PayloadType <= 95))
            {
                return false;
            }

            // get timestamp
            long timestamp = ManagedStopwatch.GetTimestamp();

            // get synchronization source
            long ssrc = rtpPacketHeader.SynchronizationSource;

            // determine mid
            string mid = null;
            VALMEBEX.BelneLio.Rtp.RawHeaderExtension rawExt = rtpPacketHeader.HeaderExtension as VALMEBEX.BelneLio.Rtp.RawHeaderExtension;
            // The mid is extracted only when a registry with negotiated extensions is present;
            // otherwise packets route by SSRC, payload type or the single-listener fallback.
            if (rawExt != null && HeaderExtensionRegistry != null && HeaderExtensionRegistry.NumberOfNegotiatedExtensions > 0)
            {
                VALMEBEX.BelneLio.Rtp.HeaderExtension headerExt = Rtp.HeaderExtension.ParseRawHeaderExtension(rawExt, HeaderExtensionRegistry);
                if (headerExt != null)
                {
                    Rtp.HeaderSdesMid sdesMid = headerExt.SdesMid;
                    if (sdesMid != null)
                    {
                        mid = sdesMid.Text;
                    }
                }
            }

            // determine pt
            int pt = rtpPacketHeader.PayloadType;

            // get listener
            Rtp.Listener listener = FindListener(ssrc, pt, mid);

            // if not found, ...
            if (listener == null)
            {
                // ... and this is the only listener, assume that it belongs to that one
                if (_Listeners.Count == 1 && _LastListener != null)
                {
                    listener = _LastListener;
                }
            }

            // if still not found, ...
            if (listener == null)
            {
                // ... discard it
                if (mid == null)
                {
                    _log.Debug(Id, LogContext, string.Format("Discarding RTP packet with unrecognized SSRC {0} and payload type {1}.", ssrc.ToString(), pt.ToString()));
                }
                else
                {
                    _log.Debug(Id, LogContext, string.Format("Discarding RTP packet with unrecognized SSRC {0}, payload type {1} and mid {2}.", ssrc.ToString(), pt.ToString(), mid));
                }
            }
            else
            {
                // otherwise, dispatch to listener
                listener.ProcessRtp(new Rtp.InboundRtp { Header = rtpPacketHeader, Buffer = buffer, NetworkSystemTimestamp = timestamp });
            }

            return true;
        }

        /// <summary>
        /// Appends a frame to a listener's list, creating the list on first use. The Contains check
        /// skips a frame already in the list: a REMB naming SSRCs 10 and 20, both bound to listener
        /// L, reaches L once.
        /// </summary>
        private void AddToDistributionList(Dictionary<string, List<MediaControlFrame>> distributionHash, string id, MediaControlFrame frame)
        {
            List<MediaControlFrame> frames = null;
            if (distributionHash.TryGetValue(id, out frames))
            {
                if (!frames.Contains(frame))
                {
                    frames.Add(frame);
                }
            }
            else
            {
                frames = new List<MediaControlFrame>();
                frames.Add(frame);
                distributionHash[id] = frames;
            }
        }

        /// <summary>
        /// Routes a frame by SSRC through explicit or mid-learned bindings first, then
        /// payload-type-learned ones; an SSRC found in neither is dropped without logging, unlike
        /// the entry splitters below, which warn.
        /// </summary>
        private void AddToDistributionList(Dictionary<string, List<MediaControlFrame>> distributionHash, long ssrc, MediaControlFrame frame)
        {
            // first try the normal way
            string listenerId = null;
            if (_ListenerIdBySsrc.TryGetValue(ssrc, out listenerId))
            {
                AddToDistributionList(distributionHash, listenerId, frame);
                return;
            }

            // next try indirection
            if (_ListenerIdByRemoteSsrcViaPt.TryGetValue(ssrc, out listenerId))
            {
                AddToDistributionList(distributionHash, listenerId, frame);
                return;
            }
        }

        /// <summary>
        /// Groups entries by listener id, creating the list on first use; unlike the frame variant
        /// it keeps duplicates.
        /// </summary>
        private static void AddEntryToEntries(Dictionary<string, List<ControlFrameEntry>> entries, string id, BelneLio.ControlFrameEntry entry)
        {
            List<ControlFrameEntry> frameEntries = null;
            if (entries.TryGetValue(id, out frameEntries))
            {
                frameEntries.Add(entry);
            }
            else
            {
                frameEntries = new List<ControlFrameEntry>();
                frameEntries.Add(entry);
                entries[id] = frameEntries;
            }
        }

        /// <summary>
        /// Splits a report's blocks by the listener owning each block's reported SSRC, looked up in
        /// _ListenerIdBySsrc only, so blocks for SSRCs learned through payload type are logged and
        /// discarded here. The report's own SSRC serves as the log id.
        /// </summary>
        private Dictionary<string, List<ControlFrameEntry>> ProcessReportControlFrame(ReportControlFrame frame)
        {
            long ssrc = frame.SynchronizationSource;
            ReportBlock[] reportBlocks = frame.ReportBlocks;
            Dictionary<string, List<ControlFrameEntry>> entries = new Dictionary<string, List<ControlFrameEntry>>();

            foreach (ReportBlock reportBlock in reportBlocks)
            {
                long reportedSsrc = reportBlock.SynchronizationSource;
                string listenerId = null;
                if (_ListenerIdBySsrc.TryGetValue(reportedSsrc, out listenerId))
                {
                    AddEntryToEntries(entries, listenerId, reportBlock);
                }
                else
                {
                    _log.Warn(ssrc.ToString(), LogContext, string.Format("Discarding report block for unrecognized SSRC {0}.", reportedSsrc.ToString()));
                }
            }

            return entries;
        }

        /// <summary>
        /// Same grouping as for report blocks, applied to LRR entries and keyed by each entry's
        /// SSRC.
        /// </summary>
        private Dictionary<string, List<ControlFrameEntry>> ProcessLrrControlFrame(LrrControlFrame frame)
        {
            long ssrc = frame.PacketSenderSynchronizationSource;
            LrrEntry[] lrrEntries = frame.Entries;
            Dictionary<string, List<ControlFrameEntry>> entries = new Dictionary<string, List<ControlFrameEntry>>();

            foreach (LrrEntry lrrEntry in lrrEntries)
            {
                long reportedSsrc = lrrEntry.SynchronizationSource;
                string listenerId = null;
                if (_ListenerIdBySsrc.TryGetValue(reportedSsrc, out listenerId))
                {
                    AddEntryToEntries(entries, listenerId, lrrEntry);
                }
                else
                {
                    _log.Warn(ssrc.ToString(), LogContext, string.Format("Discarding LRR entry for unrecognized SSRC {0}.", reportedSsrc.ToString()));
                }
            }

            return entries;
        }

        /// <summary>
        /// Same grouping for FIR entries; reportedSsrc and mediaSourceSynchronizationSource both
        /// come from the entry's SSRC.
        /// </summary>
        private Dictionary<string, List<ControlFrameEntry>> ProcessFirControlFrame(FirControlFrame frame)
        {
            long ssrc = frame.PacketSenderSynchronizationSource;
            FirEntry[] firEntries = frame.Entries;
            Dictionary<string, List<ControlFrameEntry>> entries = new Dictionary<string, List<ControlFrameEntry>>();

            foreach (FirEntry firEntry in firEntries)
            {
                long reportedSsrc = firEntry.SynchronizationSource;
                long mediaSourceSynchronizationSource = firEntry.SynchronizationSource;
                string listenerId = null;
                if (_ListenerIdBySsrc.TryGetValue(mediaSourceSynchronizationSource, out listenerId))
                {
                    AddEntryToEntries(entries, listenerId, firEntry);
                }
                else
                {
                    _log.Warn(ssrc.ToString(), LogContext, string.Format("Discarding FIR entry for unrecognized SSRC {0}.", reportedSsrc.ToString()));
                }
            }

            return entries;
        }

        /// <summary>
        /// Same grouping for TMMBR entries, keyed by each entry's SSRC.
        /// </summary>
        private Dictionary<string, List<ControlFrameEntry>> ProcessTmmbrControlFrame(TmmbrControlFrame frame)
        {
            long ssrc = frame.PacketSenderSynchronizationSource;
            TmmbrEntry[] tmmbrEntries = frame.Entries;
            Dictionary<string, List<ControlFrameEntry>> entries = new Dictionary<string, List<ControlFrameEntry>>();

            foreach (TmmbrEntry tmmbrEntry in tmmbrEntries)
            {
                long reportedSsrc = tmmbrEntry.SynchronizationSource;
                long mediaSourceSynchronizationSource = tmmbrEntry.SynchronizationSource;
                string listenerId = null;
                if (_ListenerIdBySsrc.TryGetValue(mediaSourceSynchronizationSource, out listenerId))
                {
                    AddEntryToEntries(entries, listenerId, tmmbrEntry);
                }
                else
                {
                    _log.Warn(ssrc.ToString(), LogContext, string.Format("Discarding TMMBR entry for unrecognized SSRC {0}.", reportedSsrc.ToString()));
                }
            }

            return entries;
        }

        /// <summary>
        /// Same grouping for TMMBN entries, keyed by each entry's SSRC.
        /// </summary>
        private Dictionary<string, List<ControlFrameEntry>> ProcessTmmbnControlFrame(TmmbnControlFrame frame)
        {
            long ssrc = frame.PacketSenderSynchronizationSource;
            TmmbnEntry[] tmmbnEntries = frame.Entries;
            Dictionary<string, List<ControlFrameEntry>> entries = new Dictionary<string, List<ControlFrameEntry>>();

            foreach (TmmbnEntry tmmbnEntry in tmmbnEntries)
            {
                long reportedSsrc = tmmbnEntry.SynchronizationSource;
                long mediaSourceSynchronizationSource = tmmbnEntry.SynchronizationSource;
                string listenerId = null;
                if (_ListenerIdBySsrc.TryGetValue(mediaSourceSynchronizationSource, out listenerId))
                {
                    AddEntryToEntries(entries, listenerId, tmmbnEntry);
                }
                else
                {
                    _log.Warn(ssrc.ToString(), LogContext, string.Format("Discarding TMMBN entry for unrecognized SSRC {0}.", reportedSsrc.ToString()));
                }
            }

            return entries;
        }

        /// <summary>
        /// Turns the parsed frames of one compound RTCP packet into per-listener lists keyed by
        /// listener id. Reports and feedback with several entries are split and rebuilt so each
        /// listener gets only the entries for its SSRCs; other frames go whole by an SSRC they
        /// carry, or by remoteSsrc, the sender SSRC from the packet header. length is the received
        /// buffer's byte length, recorded on sender reports.
        /// </summary>
        private Dictionary<string, List<MediaControlFrame>> ParseMediaControlFrames(MediaControlFrame[] frames, long remoteSsrc, int length)
        {
            Dictionary<string, List<MediaControlFrame>> distributionHash = new Dictionary<string, List<MediaControlFrame>>();
            foreach (MediaControlFrame frame in frames)
            {
                long payloadType = frame.PayloadType;
                if (payloadType == SRControlFrame.RegisteredPayloadType)
                {
                    SRControlFrame report = (SRControlFrame)frame;

                    // Tags the received report, not the copies built below, with the RTCP buffer
                    // length.
                    report.SetDynamicValue(RtcpPacketLengthTag, new IntegerHolder(length));

                    long ssrc = report.SynchronizationSource;

                    // The sender-info part goes to the listener owning the sending SSRC as a fresh
                    // SR built from the sender fields only, without report blocks.
                    Rtp.Listener listener = FindListener(ssrc);
                    if (listener != null)
                    {
                        SRControlFrame controlFrame = new SRControlFrame(ssrc, report.NtpTimestamp, report.RtpTimestamp, report.PacketCount, report.OctetCount);
                        AddToDistributionList(distributionHash, listener.Id, controlFrame);
                    }

                    // The blocks are regrouped into one RR per listener, each stamped with the
                    // SR's sender SSRC. Example: an SR from SSRC 5 with blocks for SSRCs 10
                    // (listener A) and 20 (listener B) yields an RR with block 10 for A and one
                    // with block 20 for B, both with SynchronizationSource 5.
                    Dictionary<string, List<ControlFrameEntry>> entryHash = ProcessReportControlFrame(report);
                    foreach (string id in entryHash.Keys)
                    {
                        List<ControlFrameEntry> entries = entryHash[id];
                        ReportBlock[] reportBlocks = new ReportBlock[entries.Count];
                        for (int j = 0; j < reportBlocks.Length; j++)
                        {
                            reportBlocks[j] = (ReportBlock)entries[j];
                        }
                        RRControlFrame controlFrame = new RRControlFrame(reportBlocks)
                        {
                            SynchronizationSource = ssrc
                        };
                        AddToDistributionList(distributionHash, id, controlFrame);
                    }
                }
                else if (payloadType == RRControlFrame.RegisteredPayloadType)
                {
                    RRControlFrame report = (RRControlFrame)frame;

                    Dictionary<string, List<ControlFrameEntry>> entryHash = ProcessReportControlFrame(report);
                    foreach (string id in entryHash.Keys)
                    {
                        List<ControlFrameEntry> entries = entryHash[id];
                        ReportBlock[] reportBlocks = new ReportBlock[entries.Count];
                        for (int j = 0; j < reportBlocks.Length; j++)
                        {
                            reportBlocks[j] = (ReportBlock)entries[j];
                        }
                        // Each listener gets one RR holding only the blocks for its own SSRCs.
                        RRControlFrame controlFrame = new RRControlFrame(reportBlocks);
                        AddToDistributionList(distributionHash, id, controlFrame);
                    }
                }
                else if (payloadType == SdesControlFrame.RegisteredPayloadType)
                {
                    // SDES is delivered whole to the listener owning the header's sender SSRC.
                    AddToDistributionList(distributionHash, remoteSsrc, frame);
                }
                else if (payloadType == ByeControlFrame.RegisteredPayloadType)
                {
                    ByeControlFrame byeControlFrame = (ByeControlFrame)frame;
                    long[] sources = byeControlFrame.Sources;
                    // A BYE naming several sources reaches each owning listener once, since
                    // repeats of the same frame are skipped.
                    foreach (long source in sources)
                    {
                        AddToDistributionList(distributionHash, source, frame);
                    }
                }
                else if (payloadType == AppControlFrame.RegisteredPayloadType)
                {
                    AppControlFrame appControlFrame = (AppControlFrame)frame;
                    long ssrc = appControlFrame.SynchronizationSource;
                    AddToDistributionList(distributionHash, ssrc, frame);
                }
                else if (payloadType == PayloadSpecificControlFrame.RegisteredPayloadType)
                {
                    // Byte1Last5Bits holds the feedback message type; REMB, FIR and LRR are
                    // recognized, and any other payload-specific feedback is routed by its media
                    // source SSRC.
                    if (frame.Byte1Last5Bits == RembControlFrame.RegisteredFeedbackMessageType)
                    {
                        RembControlFrame rembControlFrame = (RembControlFrame)frame;
                        // A REMB goes unchanged to every listener owning one of its listed SSRCs.
                        long[] ssrcs = rembControlFrame.SsrcEntries;
                        foreach (long ssrc in ssrcs)
                        {
                            AddToDistributionList(distributionHash, ssrc, frame);
                        }
                    }
                    else if (frame.Byte1Last5Bits == FirControlFrame.RegisteredFeedbackMessageType)
                    {
                        FirControlFrame firControlFrame = (FirControlFrame)frame;
                        Dictionary<string, List<ControlFrameEntry>> entryHash = ProcessFirControlFrame(firControlFrame);
                        foreach (string id in entryHash.Keys)
                        {
                            List<ControlFrameEntry> entries = entryHash[id];
                            FirEntry[] firEntries = new FirEntry[entries.Count];
                            // After the loop this holds the SSRC of the group's last entry, which
                            // becomes the rebuilt frame's media source, while the packet sender is
                            // set to the header's sender SSRC. Example: entries for SSRCs 10 and
                            // 11 of one listener give media source 11.
                            long mediaSourceSynchronizationSource = 0;
                            for (int j = 0; j < firEntries.Length; j++)
                            {
                                firEntries[j] = (FirEntry)entries[j];
                                mediaSourceSynchronizationSource = firEntries[j].SynchronizationSource;
                            }
                            FirControlFrame controlFrame = new FirControlFrame(firEntries);
                            controlFrame.MediaSourceSynchronizationSource = mediaSourceSynchronizationSource;
                            controlFrame.PacketSenderSynchronizationSource = remoteSsrc;
                            AddToDistributionList(distributionHash, id, controlFrame);
                        }
                    }
                    else if (frame.Byte1Last5Bits == LrrControlFrame.RegisteredFeedbackMessageType)
                    {
                        LrrControlFrame lrrControlFrame = (LrrControlFrame)frame;
                        Dictionary<string, List<ControlFrameEntry>> entryHash = ProcessLrrControlFrame(lrrControlFrame);
                        foreach (string id in entryHash.Keys)
                        {
                            List<ControlFrameEntry> entries = entryHash[id];
                            LrrEntry[] lrrEntries = new LrrEntry[entries.Count];
                            // Same rebuild as FIR: media source from the group's last entry,
                            // packet sender from the header's sender SSRC.
                            long mediaSourceSynchronizationSource = 0;
                            for (int j = 0; j < lrrEntries.Length; j++)
                            {
                                lrrEntries[j] = (LrrEntry)entries[j];
                                mediaSourceSynchronizationSource = lrrEntries[j].SynchronizationSource;
                            }
                            LrrControlFrame controlFrame = new LrrControlFrame(lrrEntries);
                            controlFrame.MediaSourceSynchronizationSource = mediaSourceSynchronizationSource;
                            controlFrame.PacketSenderSynchronizationSource = remoteSsrc;
                            AddToDistributionList(distributionHash, id, controlFrame);
                        }
                    }
                    else
                    {
                        long mediaSourceSynchronizationSource = ((PayloadSpecificControlFrame)frame).MediaSourceSynchronizationSource;
                        AddToDistributionList(distributionHash, mediaSourceSynchronizationSource, frame);
                    }
                }
                else if (payloadType == RtpControlFrame.RegisteredPayloadType)
                {
                    // TMMBR and TMMBN are split per listener as above; other RtpControlFrame
                    // message types follow their media source SSRC.
                    if (frame.Byte1Last5Bits == TmmbrControlFrame.RegisteredFeedbackMessageType)
                    {
                        TmmbrControlFrame tmmbrControlFrame = (TmmbrControlFrame)frame;
                        Dictionary<string, List<ControlFrameEntry>> entryHash = ProcessTmmbrControlFrame(tmmbrControlFrame);
                        foreach (string id in entryHash.Keys)
                        {
                            List<ControlFrameEntry> entries = entryHash[id];
                            TmmbrEntry[] tmmbrEntries = new TmmbrEntry[entries.Count];
                            long mediaSourceSynchronizationSource = 0;
                            for (int j = 0; j < tmmbrEntries.Length; j++)
                            {
                                tmmbrEntries[j] = (TmmbrEntry)entries[j];
                                mediaSourceSynchronizationSource = tmmbrEntries[j].SynchronizationSource;
                            }
                            TmmbrControlFrame controlFrame = new TmmbrControlFrame(tmmbrEntries);
                            controlFrame.MediaSourceSynchronizationSource = mediaSourceSynchronizationSource;
                            controlFrame.PacketSenderSynchronizationSource = remoteSsrc;
                            AddToDistributionList(distributionHash, id, controlFrame);
                        }
                    }
                    else if (frame.Byte1Last5Bits == TmmbnControlFrame.RegisteredFeedbackMessageType)
                    {
                        TmmbnControlFrame tmmbnControlFrame = (TmmbnControlFrame)frame;
                        Dictionary<string, List<ControlFrameEntry>> entryHash = ProcessTmmbnControlFrame(tmmbnControlFrame);
                        foreach (string id in entryHash.Keys)
                        {
                            List<ControlFrameEntry> entries = entryHash[id];
                            TmmbnEntry[] tmmbnEntries = new TmmbnEntry[entries.Count];
                            long mediaSourceSynchronizationSource = 0;
                            for (int j = 0; j < tmmbnEntries.Length; j++)
                            {
                                tmmbnEntries[j] = (TmmbnEntry)entries[j];
                                mediaSourceSynchronizationSource = tmmbnEntries[j].SynchronizationSource;
                            }
                            TmmbnControlFrame controlFrame = new TmmbnControlFrame(tmmbnEntries);
                            controlFrame.MediaSourceSynchronizationSource = mediaSourceSynchronizationSource;
                            controlFrame.PacketSenderSynchronizationSource = remoteSsrc;
                            AddToDistributionList(distributionHash, id, controlFrame);
                        }
                    }
                    else
                    {
                        long mediaSourceSynchronizationSource = ((RtpControlFrame)frame).MediaSourceSynchronizationSource;
                        AddToDistributionList(distributionHash, mediaSourceSynchronizationSource, frame);
                    }
                }
                else
                {
                    // Frames of any other packet type are routed by the header's sender SSRC.
                    AddToDistributionList(distributionHash, remoteSsrc, frame);
                }
            }

            return distributionHash;
        }

        /// <summary>
        /// Lookup without creation, scanning the current array without taking a lock; also used
        /// under the lock by the writer paths.
        /// </summary>
        private Srtp.Context GetSrtpContext(long remoteSynchronizationSource)
        {
            return GetSrtpContext(remoteSynchronizationSource, false);
        }

        /// <summary>
        /// Returns an existing context by remote SSRC; when create is true and none exists, takes
        /// the locked path, which may still return null while protection parameters are missing.
        /// </summary>
        private Srtp.Context GetSrtpContext(long remoteSynchronizationSource, bool create)
        {
            foreach (Srtp.Context srtpContext in _SrtpContexts)
            {
                if (srtpContext.RemoteSynchronizationSource == remoteSynchronizationSource)
                {
                    return srtpContext;
                }
            }

            if (!create)
            {
                return null;
            }

            // some systems may take longer to respond to setting the protection
            // profile/keys than others; if asking for the context, it needs
            // to be immediately available, so block
            return GetOrAddSrtpContextWithLock(remoteSynchronizationSource);
        }

        /// <summary>
        /// Double-checked creation: the lock-free lookup in the caller may miss a context another
        /// thread adds concurrently, so the lookup is repeated under the lock before creating one,
        /// and the new array is published only once fully built.
        /// </summary>
        private Srtp.Context GetOrAddSrtpContextWithLock(long remoteSynchronizationSource)
        {
            lock (_SrtpContextsLock)
            {
                Srtp.Context srtpContext = GetSrtpContext(remoteSynchronizationSource);
                if (srtpContext == null)
                {
                    srtpContext = CreateSrtpContext(remoteSynchronizationSource);
                    if (srtpContext == null)
                    {
                        return null;
                    }

                    List<Srtp.Context> srtpContexts = new List<Srtp.Context>();
                    foreach (Srtp.Context otherSrtpContext in _SrtpContexts)
                    {
                        srtpContexts.Add(otherSrtpContext);
                    }
                    srtpContexts.Add(srtpContext);
                    _SrtpContexts = srtpContexts.ToArray();
                }
                return srtpContext;
            }
        }

        /// <summary>
        /// Destroys the context for the given remote SSRC under the writer lock; returns false when
        /// none matches.
        /// </summary>
        private bool RemoveSrtpContext(long remoteSynchronizationSource)
        {
            lock (_SrtpContextsLock)
            {
                Srtp.Context srtpContext = GetSrtpContext(remoteSynchronizationSource);
                if (srtpContext == null)
                {
                    return false;
                }

                DestroySrtpContext(srtpContext);

                return true;
            }
        }

        /// <summary>
        /// Builds a context from the local profile, key and salt plus the remote key and salt,
        /// bound to the given remote SSRC; returns null when either parameter set is missing. Each
        /// field is read once into a local so a concurrent SetProtectionParameters cannot change it
        /// between the null check and its use.
        /// </summary>
        private Srtp.Context CreateSrtpContext(long remoteSynchronizationSource)
        {
            Srtp.ProtectionParameters localProtectionParameters = _LocalProtectionParameters;
            if (localProtectionParameters == null)
            {
                return null;
            }

            // the underlying SRTP context should be updated immediately, so double
            // get in case the remote protection parameters were updated at
            // the time we retrieved the local protection parameters
            Srtp.ProtectionParameters remoteProtectionParameters = _RemoteProtectionParameters;
            if (remoteProtectionParameters == null)
            {
                return null;
            }

            Srtp.Context srtpContext = new Srtp.Context(localProtectionParameters.ProtectionProfileString, localProtectionParameters.Key, localProtectionParameters.Salt, remoteProtectionParameters.Key, remoteProtectionParameters.Salt)
            {
                RemoteSynchronizationSource = remoteSynchronizationSource
            };
            srtpContext.UpdateLogContext(LogContext);
            return srtpContext;
        }

        private void DestroySrtpContext(Srtp.Context srtpContext)
        {
            srtpContext.Destroy();
        }

        /// <summary>
        /// Optional hook called with every RTCP buffer that DoProcessRtcp handles, before any
        /// parsing or decryption; cached buffers reach it only when replayed.
        /// </summary>
        internal Action1<DataBuffer> OnProcessRtcpBuffer
        {
            get;
            set;
        }

        internal int CachedRtcpBufferCount
        {
            get
            {
                return _CachedRtcpBuffers.Count;
            }
        }

        /// <summary>
        /// Always returns true; the Keep here is paired with the Free in ClearCachedRtcpBuffers.
        /// </summary>
        private bool CacheRtcp(DataBuffer rtcpBuffer)
        {
            rtcpBuffer.Keep();
            _CachedRtcpBuffers.Add(rtcpBuffer);
            return true;
        }

        private void ClearCachedRtcpBuffers()
        {
            foreach (DataBuffer rtcpBuffer in _CachedRtcpBuffers)
            {
                rtcpBuffer.Free();
            }
            _CachedRtcpBuffers.Clear();
        }

        /// <summary>
        /// Replays cached buffers in arrival order through DoProcessRtcp, ignoring its result, then
        /// frees them all.
        /// </summary>
        private void UncacheRtcpPackets()
        {
            foreach (DataBuffer rtcpBuffer in _CachedRtcpBuffers)
            {
                DoProcessRtcp(rtcpBuffer);
            }
            ClearCachedRtcpBuffers();
        }
        
        /// <summary>
        /// Returns true in both cases, since the buffer was either cached or dispatched.
        /// </summary>
        private bool ProcessRtcp(DataBuffer rtcpBuffer)
        {
            // if the packet cannot be dispatched because one of the
            // protection parameters isn't set yet, cache the packet
            // and dispatch it later once the protection parameters
            // are set
            if (_LocalProtectionParameters == null || _RemoteProtectionParameters == null)
            {
                CacheRtcp(rtcpBuffer);
            }
            // if both protection parameters are set, dispatch the
            // cached packets first, then the packet just received
            else
            {
                if (_CachedRtcpBuffers.Count > 0)
                {
                    UncacheRtcpPackets();
                }
                DoProcessRtcp(rtcpBuffer);
            }

            return true;
        }

        /// <summary>
        /// Runs the RTCP path for one buffer: validates the header, finds or creates the SRTP
        /// context for the sender SSRC, decrypts, optionally writes a hex dump, splits the frames
        /// per listener and hands each listener one InboundRtcp. Returns false when the header is
        /// invalid, no context can be made or decryption fails.
        /// </summary>
        private bool DoProcessRtcp(DataBuffer rtcpBuffer)
        {
            if (OnProcessRtcpBuffer != null)
            {
                OnProcessRtcpBuffer(rtcpBuffer);
            }

            Rtcp.ReportPacketHeader rtcpPacketHeader = Rtcp.ReportPacketHeader.ReadFrom(rtcpBuffer);
            // Length counts 32-bit words minus one, so the first packet spans (Length + 1) * 4
            // bytes. Example: Length 7 means 32 bytes, so a 28-byte buffer is rejected.
            if (rtcpPacketHeader == null || rtcpPacketHeader.Version != 2 || ((rtcpPacketHeader.Length + 1) * 4) > rtcpBuffer.Length)
            {
                return false;
            }

            // Taken before decryption, so the timestamp given to listeners excludes decryption
            // time.
            long timestamp = ManagedStopwatch.GetTimestamp();

            long ssrc = rtcpPacketHeader.SynchronizationSource;

            // The context is keyed by the first packet's sender SSRC and created on demand from
            // the current protection parameters.
            Srtp.Context srtpContext = GetSrtpContext(ssrc, true);

            if (srtpContext == null)
            {
                _log.Warn(ssrc.ToString(), LogContext, string.Format("Discarding inbound control frame(s). Missing decryption context."));
                return false;
            }

            Rtcp.Packet[] rtcpPackets = null;
            // Decryption is serialized across all contexts by one shared lock.
            lock (_DecryptRtcpLock)
            {
                rtcpPackets = srtpContext.DecryptRtcp(rtcpBuffer);
            }
            if (rtcpPackets == null)
            {
                _log.Warn(ssrc.ToString(), LogContext, string.Format("Discarding inbound control frame(s). Decryption failed."));
                return false;
            }

            HexDump hexDump = HexDump;
            if (hexDump != null)
            {
                hexDump.WriteRtcp(false, ManagedStopwatch.GetTimestamp(), rtcpPackets);
            }

            MediaControlFrame[] frames = MediaControlFrame.Parse(rtcpPackets);

            Dictionary<string, List<MediaControlFrame>> distributionHash = ParseMediaControlFrames(frames, ssrc, rtcpBuffer.Length);
            foreach (string id in distributionHash.Keys)
            {
                // if frames don't apply to any listener, discard them
                List<MediaControlFrame> mediaControlFrames = distributionHash[id];

                // see if there's a listener
                Rtp.Listener listener = null;
                // Ids with no registered listener are skipped and their frames dropped.
                if (_Listeners.TryGetValue(id, out listener))
                {
                    listener.ProcessRtcp(new Rtp.InboundRtcp { Frames = mediaControlFrames.ToArray(), NetworkSystemTimestamp = timestamp });
                }
            }

            return true;
        }

        /// <summary>
        /// Shared by all SRTP contexts so that only one RTCP decryption runs at a time.
        /// </summary>
        private readonly object _DecryptRtcpLock = new object();

        /// <summary>
        /// Returns false if already stopped. Sets the flag first so new packets and registrations
        /// are turned away, then sleeps in 10 ms steps until any RTP/RTCP demultiplex in progress
        /// finishes before tearing down state. Setting IceTransport to null unsubscribes the
        /// receive handler.
        /// </summary>
        public bool Stop()
        {
            if (_Stopped)
            {
                return false;
            }

            _Stopped = true;

            while (_ProcessingRtpRtcp)
            {
                ManagedThread.Sleep(10);
            }

            _LastListener = null;
            _Listeners.Clear();
            _ListenerIdByMid.Clear();
            _ListenerIdBySsrc.Clear();
            _ListenerIdsByPt.Clear();
            _ListenerIdByRemoteSsrcViaPt.Clear();
            _RemoteSsrcByPt.Clear();

            ClearCachedRtcpBuffers();
            foreach (var srtpContext in _SrtpContexts)
            {
                DestroySrtpContext(srtpContext);
            }

            DtlsTransport = null;
            IceTransport = null;

            return true;
        }

        /// <summary>
        /// Shared by all instances; each call passes Id or an SSRC string as the log id, plus
        /// LogContext.
        /// </summary>
        static ILog _log = Log.GetLogger(typeof(BundleTransport));
    }
}
