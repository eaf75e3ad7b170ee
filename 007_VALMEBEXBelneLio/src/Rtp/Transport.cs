/*
 * Routes RTP and RTCP for one media stream through per-SSRC senders and receivers. These are held
 * in copy-on-write arrays, filled from the negotiated parameters in DoStart and extended on demand
 * when an outbound frame or inbound packet names an unseen SSRC or stream ID. Inbound packets
 * arrive through Listener events: RTP goes to a receiver, and RTCP is dispatched, rate-limited and
 * split before ReceiveControlFrames. Outbound RTCP is assembled in DoSendOutboundRtcp, which may
 * add REMB, SR/RR and SDES frames on their own intervals and sends through one sender. Round-trip
 * time sets the feedback rate limits, and DoStop unhooks the listener and tears the senders and
 * receivers down.
 */
using System;
using System.Collections.Generic;

using VALMEBEX.BelneLio.Srtp;

namespace VALMEBEX.BelneLio.Rtp
{
    internal abstract class Transport<TFrame, TBuffer, TBufferCollection, TFormat, TFormatCollection> : MediaTransport<TFrame, TBuffer, TBufferCollection, TFormat, TFormatCollection>
        where TFrame : MediaFrame<TBuffer, TBufferCollection, TFormat, TFrame>
        where TBuffer : MediaBuffer<TFormat, TBuffer>
        where TBufferCollection : MediaBufferCollection<TBuffer, TBufferCollection, TFormat>
        where TFormat : MediaFormat<TFormat>
        where TFormatCollection : MediaFormatCollection<TFormat, TFormatCollection>
    {
        /// <summary>
        /// Each closed generic type gets its own copy of this static field, but every copy asks for
        /// the logger of the open generic type, so all instantiations log under one source.
        /// </summary>
        private static ILog _log = Log.GetLogger(typeof(Transport<,,,,>));

        /// <summary>
        /// Per-transport log context tagged with this transport's Id; it is set by UpdateLogContext
        /// or created on first read of the LogContext property.
        /// </summary>
        private LogContext _logContext = null;
        /// <summary>
        /// Not used by this class itself; it is handed unchanged to every receiver built by
        /// CreateReceiver.
        /// </summary>
        private readonly Diagnostics.Config.DiagnosticsConfig _diagnosticsConfig;
        /// <summary>
        /// Scope string passed with every log entry, built once in the constructor from the
        /// lower-cased stream type name and Id joined by a hyphen.
        /// </summary>
        private string _LogScope;

        /// <summary>
        /// Stores a clone of the caller's context, or a new empty one when null is passed, and in
        /// both cases stamps this transport's Id on the stored copy.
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

            _logContext.RtpTransportId = Id;
        }

        /// <summary>
        /// Starts as Inactive; within this class it only gates REMB generation, since
        /// GetRembControlFrame returns null for SendOnly or Inactive.
        /// </summary>
        StreamDirection _Direction = StreamDirection.Inactive;

        /// <summary>
        /// -1 means no generated SR/RR has gone out yet, which CanSendReport treats as allowing one
        /// at once; afterwards it holds the transport timestamp of the last compound that received
        /// generated report frames.
        /// </summary>
        long _LastReportSentSystemTimestamp = -1;
        /// <summary>
        /// Same convention for REMB: -1 lets CanSendRemb pass immediately, later it holds the
        /// timestamp at which a REMB was last prepended.
        /// </summary>
        long _LastRembSentSystemTimestamp = -1;

        /// <summary>
        /// Copy-on-write: readers take the current array reference without locking, while adds and
        /// removes build a new array under _SendersLock and swap it in, so a loop already walking
        /// the old array keeps its snapshot. The default sender is never placed in this array.
        /// </summary>
        Sender<TFrame, TBuffer, TBufferCollection, TFormat, TFormatCollection>[] _Senders = new Sender<TFrame, TBuffer, TBufferCollection, TFormat, TFormatCollection>[0];
        /// <summary>
        /// Same copy-on-write scheme as _Senders, with writes guarded by _ReceiversLock.
        /// </summary>
        Receiver<TFrame, TBuffer, TBufferCollection, TFormat, TFormatCollection>[] _Receivers = new Receiver<TFrame, TBuffer, TBufferCollection, TFormat, TFormatCollection>[0];
        /// <summary>
        /// Guards every write to _Senders as well as the RtpTransport and RtcpTransport setters.
        /// </summary>
        object _SendersLock = new object();
        /// <summary>
        /// Guards writes to _Receivers; lookups read the array without taking it.
        /// </summary>
        object _ReceiversLock = new object();

        Transport _RtpTransport;
        Transport _RtcpTransport;
        Listener _Listener;

        /// <summary>
        /// Random SSRC generated once per transport; it identifies the default sender and is the
        /// fallback packet-sender SSRC whenever no configured sender exists.
        /// </summary>
        long _DefaultSynchronizationSource = Utility.GenerateSynchronizationSource();

        /// <summary>
        /// Created in DoStart and kept outside _Senders, so it is not listed by Senders or summed
        /// into OctetsSentRtp, yet GetSender(long) returns it for the default SSRC.
        /// </summary>
        Sender<TFrame, TBuffer, TBufferCollection, TFormat, TFormatCollection> _DefaultSender;

        /// <summary>
        /// These clock hooks default to ManagedStopwatch.GetTimestamp; their values are compared
        /// against intervals built from Constants.TicksPerMillisecond and TicksPerSecond, so a
        /// replacement has to return values on that same tick scale.
        /// </summary>
        Function0<long> _GetInboundRtpTransportSystemTimestamp = new Function0<long>(ManagedStopwatch.GetTimestamp);
        Function0<long> _GetInboundRtcpTransportSystemTimestamp = new Function0<long>(ManagedStopwatch.GetTimestamp);
        Function0<long> _GetOutboundRtcpTransportSystemTimestamp = new Function0<long>(ManagedStopwatch.GetTimestamp);

        /// <inheritdoc />
        public abstract TFrame[] CreateFrameArray(int size);

        /// <inheritdoc />
        public abstract TFrame CreateFrame(RtpPacketHeader header, DataBuffer payload, TFormat format);

        /// <summary>
        /// Set from each inbound REMB as whole kbps (the bitrate divided by 1000 and truncated);
        /// stays -1 until the first REMB arrives.
        /// </summary>
        double _RequestedOutboundBitrate = -1;
        /// <summary>
        /// Records the bitrate placed in each outbound REMB, in the same units as
        /// InboundBandwidthEstimate; -1 until one has been generated.
        /// </summary>
        double _RequestedInboundBitrate = -1;

        /// <summary>
        /// A non-negative value overrides the measured RTT in RoundTripTime and through it every
        /// RTT-derived rate-limit interval; -1 turns the override off.
        /// </summary>
        int _TestRoundTripTime = -1;

        /// <summary>
        /// Gets or sets the direction of the incoming and outgoing RTP packets.
        /// </summary>
        /// <value>The direction.</value>
        // ReSharper disable once MemberCanBeProtected.Global
        public StreamDirection Direction
        {
            get { return _Direction; }
            set
            {
                _Direction = value;
            }
        }

        /// <summary>
        /// Gets the type.
        /// </summary>
        /// <value>The type.</value>
        public StreamType Type { get; private set; }

        /// <summary>
        /// Gets the simulcast mode.
        /// </summary>
        /// <value>The simulcast mode.</value>
        public SimulcastMode SimulcastMode { get; private set; }

        /// <summary>
        /// The jitter config for the transport.
        /// </summary>
        /// <value>Jitter config.</value>
        // ReSharper disable once UnusedAutoPropertyAccessor.Global
        public JitterConfig JitterConfig { get; private set; }

        /// <summary>
        /// The NACK config for the transport.
        /// </summary>
        /// <value>NACK config.</value>
        // ReSharper disable once UnusedAutoPropertyAccessor.Global
        public NackConfig NackConfig { get; private set; }

        /// <summary>
        /// The RED/FEC config for the transport.
        /// </summary>
        /// <value>RED/FEC config.</value>
        // ReSharper disable once UnusedAutoPropertyAccessor.Global
        public RedFecConfig RedFecConfig { get; private set; }

        /// <summary>
        /// Use legacy receiver.
        /// </summary>
        public bool LegacyReceiver { get; set; }

        /// <summary>
        /// Disables sending of automatic report (RR, SR) control frames.
        /// </summary>
        public bool DisableAutomaticReports { get; set; }

        /// <summary>
        /// Gets the primary ICE transport.
        /// </summary>
        /// <value>The primary ICE transport.</value>
        // ReSharper disable once MemberCanBeProtected.Global
        public Transport RtpTransport
        {
            get { return _RtpTransport; }
            internal set
            {
                lock (_SendersLock) // take the senders lock to ensure that we don't accidentally set the same rtp transport on a new sender that sync'd with the sync root prior to this update
                {
                    _RtpTransport = value;
                    // Pushes the new transport to the senders existing at this moment; senders
                    // created later receive the current value through CreateSender.
                    UpdateSendingPrimaryIceTransport(_RtpTransport);
                }
            }
        }

        /// <summary>
        /// Gets the secondary ICE transport.
        /// </summary>
        /// <value>The secondary ICE transport.</value>
        // ReSharper disable once MemberCanBeProtected.Global
        public Transport RtcpTransport
        {
            get { return _RtcpTransport; }
            internal set
            {
                lock (_SendersLock) // take the senders lock to ensure that we don't accidentally set the same rtcp transport on a new sender that sync'd with the sync root prior to this update
                {
                    _RtcpTransport = value;
                    // RTCP counterpart of the RtpTransport setter: existing senders get the new
                    // transport now, later ones at creation.
                    UpdateSendingSecondaryIceTransport(_RtcpTransport);
                }
            }
        }

        /// <summary>
        /// The RTP listener. Incoming frames will be sent to this listener.
        /// </summary>
        /// <value>Listener for RTP and RTCP frames.</value>
        // ReSharper disable once MemberCanBeProtected.Global
        public Listener Listener
        {
            get { return _Listener; }
            set
            {
                // Replacing is allowed before start or when no listener has been set yet; once
                // started, the handlers DoStart attached belong to the current listener instance.
                if (_Listener != null && _State == MediaTransportState.Started)
                {
                    throw new Exception("Cannot set new Listener when one has already been set and the transport has already been started.");
                }
                _Listener = value;
            }
        }

        /// <summary>
        /// Gets the local protection parameters.
        /// </summary>
        /// <value>Local protection parameters.</value>
        // ReSharper disable once MemberCanBeProtected.Global
        public ProtectionParameters LocalProtectionParameters { get; private set; }

        /// <summary>
        /// Gets the remote protection parameters.
        /// </summary>
        /// <value>Remote protection parameters.</value>
        // ReSharper disable once MemberCanBeProtected.Global
        public ProtectionParameters RemoteProtectionParameters { get; private set; }

        /// <summary>
        /// Raised when control frames are about to be sent.
        /// </summary>
        public event Action1<MediaControlFrame[]> OnSendControlFrames;

        /// <summary>
        /// Raised when control frame responses are about to be sent.
        /// </summary>
        public event Action1<MediaControlFrame[]> OnSendControlFrameResponses;

        /// <summary>
        /// Gets the RTP senders.
        /// </summary>
        /// <value>RTP senders.</value>
        public Sender<TFrame, TBuffer, TBufferCollection, TFormat, TFormatCollection>[] Senders
        {
            get { return _Senders; }
        }

        /// <summary>
        /// Gets the RTP receivers.
        /// </summary>
        /// <value>RTP receivers.</value>
        public Receiver<TFrame, TBuffer, TBufferCollection, TFormat, TFormatCollection>[] Receivers
        {
            get { return _Receivers; }
        }

        /// <summary>
        /// Gets the first of the RTP senders.
        /// </summary>
        /// <value>The first of the RTP senders.</value>
        public Sender<TFrame, TBuffer, TBufferCollection, TFormat, TFormatCollection> FirstSender
        {
            // The SSRC properties below map a null result from this lookup to 0.
            get { return Utility.FirstOrDefault(Senders); }
        }

        /// <summary>
        /// Gets the first of the RTP receivers.
        /// </summary>
        /// <value>The first of the RTP receivers.</value>
        public Receiver<TFrame, TBuffer, TBufferCollection, TFormat, TFormatCollection> FirstReceiver
        {
            get { return Utility.FirstOrDefault(Receivers); }
        }

        /// <summary>
        /// Gets the single RTP sender.
        /// </summary>
        /// <value>The single RTP sender.</value>
        public Sender<TFrame, TBuffer, TBufferCollection, TFormat, TFormatCollection> SingleSender
        {
            // SingleOrDefault over the current snapshot; the Single SSRC accessors below return 0
            // whenever it yields null.
            get { return Utility.SingleOrDefault(Senders); }
        }

        /// <summary>
        /// Gets the single RTP receiver.
        /// </summary>
        /// <value>The single RTP receiver.</value>
        public Receiver<TFrame, TBuffer, TBufferCollection, TFormat, TFormatCollection> SingleReceiver
        {
            get { return Utility.SingleOrDefault(Receivers); }
        }

        /// <summary>
        /// Gets the default local RTP synchronization source.
        /// </summary>
        /// <value>The default local RTP synchronization source.</value>
        public long DefaultLocalSynchronizationSource
        {
            get { return _DefaultSynchronizationSource; }
        }

        /// <summary>
        /// Gets the first local RTP synchronization source.
        /// </summary>
        /// <value>The first local RTP synchronization source.</value>
        public long FirstLocalSynchronizationSource
        {
            get
            {
                var sender = FirstSender;
                // 0 doubles as "no sender", and DoSendOutboundRtcp, ProcessOutboundRtcp,
                // GetReportControlFrames and GetDefaultSdesChunk all fall back to
                // DefaultLocalSynchronizationSource when they see it.
                return sender == null ? 0 : sender.LocalSynchronizationSource;
            }
        }

        /// <summary>
        /// Gets the first remote RTP synchronization source.
        /// </summary>
        /// <value>The first remote RTP synchronization source.</value>
        public long FirstRemoteSynchronizationSource
        {
            get
            {
                var receiver = FirstReceiver;
                // 0 when there is no receiver at all.
                return receiver == null ? 0 : receiver.RemoteSynchronizationSource;
            }
        }

        /// <summary>
        /// Gets the single local RTP synchronization source.
        /// </summary>
        /// <value>The single local RTP synchronization source.</value>
        public long SingleLocalSynchronizationSource
        {
            get
            {
                var sender = SingleSender;
                return sender == null ? 0 : sender.LocalSynchronizationSource;
            }
        }

        /// <summary>
        /// Gets the single remote RTP synchronization source.
        /// </summary>
        /// <value>The single remote RTP synchronization source.</value>
        public long SingleRemoteSynchronizationSource
        {
            get
            {
                var receiver = SingleReceiver;
                // 0 whenever there are no receivers or SingleReceiver yields null;
                // ProcessOutboundRtcp uses this to fill a zero media-source SSRC, and only a value
                // above 0 leads to a receiver lookup there.
                return receiver == null ? 0 : receiver.RemoteSynchronizationSource;
            }
        }

        /// <summary>
        /// Gets the bytes sent.
        /// </summary>
        /// <value>The bytes sent, not including otherwise uncountable overhead bytes such as IP header bytes.</value>
        public long OctetsSentRtp
        {
            get
            {
                long result = 0;
                foreach (Sender<TFrame, TBuffer, TBufferCollection, TFormat, TFormatCollection> sender in Senders)
                {
                    // Only senders in the snapshot are summed, so octets sent through the default
                    // sender, which lives outside Senders, are not counted.
                    result += sender.OctetsSentRtp;
                }
                return result;
            }
        }

        /// <summary>
        /// Gets the bytes received.
        /// </summary>
        /// <value>The bytes received, not including otherwise uncountable overhead bytes such as IP header bytes.</value>
        public long OctetsReceivedRtp
        {
            get
            {
                long result = 0;
                foreach (Receiver<TFrame, TBuffer, TBufferCollection, TFormat, TFormatCollection> receiver in Receivers)
                {
                    // Sums the current receiver snapshot; a receiver added or removed during the
                    // loop is not reflected until the next read.
                    result += receiver.OctetsReceivedRtp;
                }
                return result;
            }
        }

        /// <summary>
        /// Gets or sets the inbound RTP transport system timestamp function.
        /// </summary>
        /// <value>The inbound RTP transport system timestamp function.</value>
        // ReSharper disable once UnusedAutoPropertyAccessor.Global
        public Function0<long> GetInboundRtpTransportSystemTimestamp
        {
            get { return _GetInboundRtpTransportSystemTimestamp; }
            set
            {
                // A null assignment is ignored, so this hook always holds a callable function.
                if (value != null)
                {
                    _GetInboundRtpTransportSystemTimestamp = value;
                }
            }
        }

        /// <summary>
        /// Gets or sets the inbound RTCP transport system timestamp function.
        /// </summary>
        /// <value>The inbound RTCP transport system timestamp function.</value>
        // ReSharper disable once UnusedAutoPropertyAccessor.Global
        public Function0<long> GetInboundRtcpTransportSystemTimestamp
        {
            get { return _GetInboundRtcpTransportSystemTimestamp; }
            set
            {
                // Same null-ignoring rule as the inbound RTP clock hook.
                if (value != null)
                {
                    _GetInboundRtcpTransportSystemTimestamp = value;
                }
            }
        }

        /// <summary>
        /// Gets or sets the outbound RTCP transport system timestamp function.
        /// </summary>
        /// <value>The outbound RTCP transport system timestamp function.</value>
        // ReSharper disable once UnusedAutoPropertyAccessor.Global
        public Function0<long> GetOutboundRtcpTransportSystemTimestamp
        {
            get { return _GetOutboundRtcpTransportSystemTimestamp; }
            set
            {
                // Same null-ignoring rule; this clock stamps every outbound RTCP compound in
                // DoSendControlFrames and DoSendControlFrameResponses.
                if (value != null)
                {
                    _GetOutboundRtcpTransportSystemTimestamp = value;
                }
            }
        }

        /// <summary>
        /// Gets or sets the test received RTP buffer.
        /// </summary>
        /// <value>The test received RTP buffer.</value>
        public Function1<DataBuffer, DataBuffer> TestReceivedRtpBuffer { get; set; }

        /// <summary>
        /// Gets or sets the test sending RTP buffer.
        /// </summary>
        /// <value>The test sending RTP buffer.</value>
        public Function1<DataBuffer, DataBuffer> TestSendingRtpBuffer { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether remote bandwidth estimation is enabled.
        /// </summary>
        /// <value><c>true</c> if remote bandwidth estimation is enabled; otherwise, <c>false</c>.</value>
        public bool RembEnabled { get; set; }

        /// <summary>
        /// Gets the loss-based outbound bandwidth estimate in kbps, summed over all senders. -1 if not available.
        /// </summary>
        // ReSharper disable once ConvertToAutoPropertyWithPrivateSetter
        public double LossBasedOutboundBandwidthEstimate
        {
            get
            {
                double result = 0;
                // Without simulcast only the first sender counts; with simulcast every sender's
                // estimate is added. Any -1 is skipped, and a total of exactly 0 is reported as
                // -1. Example: simulcast estimates 500, -1 and 300 give 800, while a single sender
                // reporting 0 gives -1.
                if (SimulcastMode == SimulcastMode.Disabled)
                {
                    var senders = Senders;
                    if (senders.Length > 0)
                    {
                        double estimate = senders[0].LossBasedBandwidthEstimate;
                        if (estimate != -1)
                        {
                            result += estimate;
                        }
                    }
                }
                else
                {
                    foreach (var sender in Senders)
                    {
                        double estimate = sender.LossBasedBandwidthEstimate;
                        if (estimate != -1)
                        {
                            result += estimate;
                        }
                    }
                }

                return result == 0 ? -1 : result;
            }
        }

        /// <summary>
        /// Gets the loss-based inbound bandwidth estimate in kbps, summed over all receivers. -1 if not available.
        /// </summary>
        // ReSharper disable once ConvertToAutoPropertyWithPrivateSetter
        public double LossBasedInboundBandwidthEstimate
        {
            get
            {
                double result = 0;
                // Same selection rule as the outbound estimate, applied to receivers: first
                // receiver only without simulcast, the sum of all non -1 values otherwise, and 0
                // turned into -1.
                if (SimulcastMode == SimulcastMode.Disabled)
                {
                    var receivers = Receivers;
                    if (receivers.Length > 0)
                    {
                        double estimate = receivers[0].LossBasedBandwidthEstimate;
                        if (estimate != -1)
                        {
                            result += estimate;
                        }
                    }
                }
                else
                {
                    foreach (var receiver in Receivers)
                    {
                        double estimate = receiver.LossBasedBandwidthEstimate;
                        if (estimate != -1)
                        {
                            result += estimate;
                        }
                    }
                }

                return result == 0 ? -1 : result;
            }
        }

        /// <summary>
        /// Gets the initial loss-based outbound bandwidth estimate in kbps, summed over all senders. -1 if not available.
        /// </summary>
        public double InitialLossBasedOutboundBandwidthEstimate
        {
            get
            {
                double result = 0;
                // Same rule over each sender's initial estimate rather than its current one.
                if (SimulcastMode == SimulcastMode.Disabled)
                {
                    var senders = Senders;
                    if (senders.Length > 0)
                    {
                        double estimate = senders[0].InitialLossBasedBandwidthEstimate;
                        if (estimate != -1)
                        {
                            result += estimate;
                        }
                    }
                }
                else
                {
                    foreach (var sender in Senders)
                    {
                        double estimate = sender.InitialLossBasedBandwidthEstimate;
                        if (estimate != -1)
                        {
                            result += estimate;
                        }
                    }
                }

                return result == 0 ? -1 : result;
            }
        }

        /// <summary>
        /// Gets the initial loss-based inbound bandwidth estimate in kbps, summed over all receivers. -1 if not available.
        /// </summary>
        public double InitialLossBasedInboundBandwidthEstimate
        {
            get
            {
                double result = 0;
                // Same rule over each receiver's initial estimate; GetRembControlFrame scales this
                // value by 1.5 when several simulcast receivers exist.
                if (SimulcastMode == SimulcastMode.Disabled)
                {
                    Receiver<TFrame, TBuffer, TBufferCollection, TFormat, TFormatCollection>[] receivers = Receivers;
                    if (receivers.Length > 0)
                    {
                        double estimate = receivers[0].InitialLossBasedBandwidthEstimate;
                        if (estimate != -1)
                        {
                            result += estimate;
                        }
                    }
                }
                else
                {
                    foreach (Receiver<TFrame, TBuffer, TBufferCollection, TFormat, TFormatCollection> receiver in Receivers)
                    {
                        double estimate = receiver.InitialLossBasedBandwidthEstimate;
                        if (estimate != -1)
                        {
                            result += estimate;
                        }
                    }
                }

                return result == 0 ? -1 : result;
            }
        }

        /// <summary>
        /// Gets the requested outbound bitrate.
        /// </summary>
        /// <value>The requested outbound bitrate.</value>
        public double RequestedOutboundBitrate
        {
            get { return _RequestedOutboundBitrate; }
        }

        /// <summary>
        /// Gets the requested inbound bitrate.
        /// </summary>
        /// <value>The requested inbound bitrate.</value>
        public double RequestedInboundBitrate
        {
            get { return _RequestedInboundBitrate; }
        }

        /// <summary>
        /// Gets the outbound bandwidth estimate in kbps, summed over all senders. -1 if not available.
        /// </summary>
        public double OutboundBandwidthEstimate
        {
            // ReSharper disable once ConvertToAutoPropertyWhenPossible
            get { return LossBasedOutboundBandwidthEstimate; }
        }

        /// <summary>
        /// Gets the inbound bandwidth estimate in kbps, summed over all receivers. -1 if not available.
        /// </summary>
        public double InboundBandwidthEstimate
        {
            // ReSharper disable once ConvertToAutoPropertyWhenPossible
            get { return LossBasedInboundBandwidthEstimate; }
        }

        /// <summary>
        /// Gets the initial outbound bandwidth estimate in kbps, summed over all senders. -1 if not available.
        /// </summary>
        public double InitialOutboundBandwidthEstimate
        {
            // ReSharper disable once ConvertToAutoPropertyWhenPossible
            get { return InitialLossBasedOutboundBandwidthEstimate; }
        }

        /// <summary>
        /// Gets the initial inbound bandwidth estimate in kbps, summed over all receivers. -1 if not available.
        /// </summary>
        public double InitialInboundBandwidthEstimate
        {
            // ReSharper disable once ConvertToAutoPropertyWhenPossible
            get { return InitialLossBasedInboundBandwidthEstimate; }
        }

        /// <summary>
        /// Gets the test round trip time.
        /// </summary>
        /// <value>The test round trip time.</value>
        // ReSharper disable once MemberCanBeProtected.Global
        public int TestRoundTripTime
        {
            get { return _TestRoundTripTime; }
            set { _TestRoundTripTime = value; }
        }

        /// <summary>
        /// Gets the round trip time. Returns -1 if unknown.
        /// </summary>
        /// <value>The round trip time.</value>
        public int RoundTripTime
        {
            get
            {
                var testRoundTripTime = TestRoundTripTime;
                // Any non-negative test value wins, including 0, which then makes the RTT-based
                // intervals 0 ticks.
                if (testRoundTripTime >= 0)
                {
                    return testRoundTripTime;
                }

                var rtpTransport = RtpTransport;
                // -1 without an inner RTP transport; otherwise whatever that transport reports,
                // and any negative value makes the interval properties below use their fixed
                // defaults.
                return rtpTransport == null ? -1 : rtpTransport.RoundTripTime;
            }
        }

        /// <summary>
        /// Gets the hex dump.
        /// </summary>
        /// <value>The hex dump.</value>
        // ReSharper disable once UnusedAutoPropertyAccessor.Global
        public HexDump HexDump { get; private set; }

        protected internal LogContext LogContext
        {
            get
            {
                // Lazily builds a context tagged with Id when UpdateLogContext has not run, so
                // CreateSender and CreateReceiver always pass a non-null context.
                if (_logContext == null)
                {
                    _logContext = new LogContext() { RtpTransportId = this.Id };
                }

                return _logContext;
            }
        }

        /// <inheritdoc />
        public Transport(object lockObject, StreamType streamType, SimulcastMode simulcastMode, NackConfig nackConfig, RedFecConfig redFecConfig, JitterConfig jitterConfig, bool disableAutomaticReports, HexDump hexDump, Transport rtpTransport, Transport rtcpTransport, Diagnostics.Config.DiagnosticsConfig diagnosticsConfig) : base(lockObject)
        {
            Type = streamType;
            SimulcastMode = simulcastMode;
            NackConfig = nackConfig;
            RedFecConfig = redFecConfig;
            JitterConfig = jitterConfig;
            DisableAutomaticReports = disableAutomaticReports;
            HexDump = hexDump;
            // These go through the property setters, which take _SendersLock and push the
            // transports to the still empty sender array.
            RtpTransport = rtpTransport;
            RtcpTransport = rtcpTransport;

            // Id comes from the base class; the scope string is computed once here and not rebuilt
            // afterwards.
            _LogScope = String.Format("{0}-{1}", Type.ToString().ToLower(), Id.ToString());
            _diagnosticsConfig = diagnosticsConfig;
        }

        /// <summary>
        /// Linear scan by RTP stream ID over the snapshot using string equality, so a null ID would
        /// match the first sender whose ID is also null; GetOrAddSenderWithLock calls it only with
        /// a non-null ID.
        /// </summary>
        Sender<TFrame, TBuffer, TBufferCollection, TFormat, TFormatCollection> GetSender(string localRtpStreamId)
        {
            foreach (Sender<TFrame, TBuffer, TBufferCollection, TFormat, TFormatCollection> sender in Senders)
            {
                if (sender.LocalRtpStreamId == localRtpStreamId)
                {
                    return sender;
                }
            }
            return null;
        }

        /// <summary>
        /// Lookup only, never creates; the default SSRC resolves to _DefaultSender, which is null
        /// before DoStart.
        /// </summary>
        Sender<TFrame, TBuffer, TBufferCollection, TFormat, TFormatCollection> GetSender(long localSynchronizationSource)
        {
            return GetSender(localSynchronizationSource, null, null, -1, false);
        }

        /// <summary>
        /// Resolution order: the default SSRC returns _DefaultSender, then an exact SSRC match in
        /// the unlocked snapshot, then, only when create is true, GetOrAddSenderWithLock, which
        /// checks again under the lock and may match by stream ID before creating. A hit on an
        /// existing sender never takes the lock.
        /// </summary>
        Sender<TFrame, TBuffer, TBufferCollection, TFormat, TFormatCollection> GetSender(long localSynchronizationSource, string localRtpStreamId, string localRepairedRtpStreamId, int initialSendBandwidthEstimate, bool create)
        {
            // the default sender should always be accessible
            if (localSynchronizationSource == DefaultLocalSynchronizationSource)
            {
                return _DefaultSender;
            }
            foreach (Sender<TFrame, TBuffer, TBufferCollection, TFormat, TFormatCollection> sender in Senders)
            {
                if (sender.LocalSynchronizationSource == localSynchronizationSource)
                {
                    return sender;
                }
            }
            if (create)
            {
                return GetOrAddSenderWithLock(localSynchronizationSource, localRtpStreamId, localRepairedRtpStreamId, initialSendBandwidthEstimate);
            }
            return null;
        }

        /// <summary>
        /// Stream-ID lookup for receivers, with the same null-equality behaviour as
        /// GetSender(string).
        /// </summary>
        Receiver<TFrame, TBuffer, TBufferCollection, TFormat, TFormatCollection> GetReceiver(string remoteRtpStreamId)
        {
            foreach (Receiver<TFrame, TBuffer, TBufferCollection, TFormat, TFormatCollection> receiver in Receivers)
            {
                if (receiver.RemoteRtpStreamId == remoteRtpStreamId)
                {
                    return receiver;
                }
            }
            return null;
        }

        Receiver<TFrame, TBuffer, TBufferCollection, TFormat, TFormatCollection> GetReceiver(long remoteSynchronizationSource)
        {
            return GetReceiver(remoteSynchronizationSource, null, false);
        }

        /// <summary>
        /// Unlocked SSRC scan first, then a locked get-or-add when create is true. The stream ID is
        /// taken from the packet only if the extension is a RawHeaderExtension and the registry has
        /// negotiated extensions; the repaired stream ID and initial estimate are then looked up in
        /// Parameters by that ID. Without one, all three stay at null, null and -1.
        /// </summary>
        Receiver<TFrame, TBuffer, TBufferCollection, TFormat, TFormatCollection> GetReceiver(long remoteSynchronizationSource, IRtpHeaderExtension iheaderExtension, bool create)
        {
            foreach (Receiver<TFrame, TBuffer, TBufferCollection, TFormat, TFormatCollection> receiver in Receivers)
            {
                if (receiver.RemoteSynchronizationSource == remoteSynchronizationSource)
                {
                    return receiver;
                }
            }
            if (create)
            {
                string remoteRtpStreamId = null;
                string remoteRepairedRtpStreamId = null;
                int initialReceiveBandwidthEstimate = -1;
                RawHeaderExtension headerExtension = iheaderExtension as RawHeaderExtension;
                HeaderExtensionRegistry registry = ExtensionParameters.RtpHeaderExtensionRegistry;
                // When nothing was negotiated the parse is skipped and remoteRtpStreamId stays
                // null, so GetOrAddReceiverWithLock can match an existing receiver by SSRC only.
                if (headerExtension != null && registry != null && registry.NumberOfNegotiatedExtensions > 0)
                {
                    HeaderExtension parsedHeaderExtension = HeaderExtension.ParseRawHeaderExtension(headerExtension, registry);
                    if (parsedHeaderExtension != null)
                    {
                        HeaderSdesRtpStreamId headerSdesRtpStreamId = parsedHeaderExtension.SdesRtpStreamId;
                        if (headerSdesRtpStreamId != null)
                        {
                            remoteRtpStreamId = headerSdesRtpStreamId.Text;
                            remoteRepairedRtpStreamId = Parameters.GetRemoteRepairedRtpStreamId(remoteRtpStreamId);
                            initialReceiveBandwidthEstimate = Parameters.GetInitialReceiveBandwidthEstimate(remoteRtpStreamId);
                        }
                    }
                }
                // Under the lock this may return a receiver created at start with the same stream
                // ID instead of building a new one.
                return GetOrAddReceiverWithLock(remoteSynchronizationSource, remoteRtpStreamId, remoteRepairedRtpStreamId, initialReceiveBandwidthEstimate);
            }
            return null;
        }

        /// <summary>
        /// Sets the protection parameters.
        /// </summary>
        /// <param name="localProtectionParameters">Local protection parameters.</param>
        /// <param name="remoteProtectionParameters">Remote protection parameters.</param>
        /// <returns><c>true</c>, if protection parameters were set, <c>false</c> otherwise.</returns>
        // ReSharper disable once MemberCanBePrivate.Global
        // ReSharper disable once UnusedMethodReturnValue.Global
        public bool SetProtectionParameters(ProtectionParameters localProtectionParameters, ProtectionParameters remoteProtectionParameters)
        {
            // Both sides must name the same profile string; on a mismatch neither property changes
            // and false is returned, which later makes DoStart refuse to run.
            if (localProtectionParameters.ProtectionProfileString != remoteProtectionParameters.ProtectionProfileString)
            {
                _log.Error(_LogScope, _logContext, $"Cannot set protection parameters. Protection profiles do not match.");
                return false;
            }

            LocalProtectionParameters = localProtectionParameters;
            RemoteProtectionParameters = remoteProtectionParameters;
            return true;
        }

        /// <inheritdoc />
        public override bool DoStart()
        {
            // Checks run in this order: parameters, both protection parameter sets, both inner
            // transports open, then a listener. Any failure logs and returns false before any
            // sender, receiver or event handler exists.
            if (Parameters == null)
            {
                _log.Error(_LogScope, _logContext, $"Cannot start. Parameters are not set.");
                return false;
            }
            if (LocalProtectionParameters == null || RemoteProtectionParameters == null)
            {
                _log.Error(_LogScope, _logContext, $"Cannot start. Protection parameters are not set.");
                return false;
            }
            if (RtpTransport.IsClosed)
            {
                _log.Error(_LogScope, _logContext, $"Cannot start. Inner RTP transport is closed.");
                return false;
            }
            if (RtcpTransport.IsClosed)
            {
                _log.Error(_LogScope, _logContext, $"Cannot start. Inner RTCP transport is closed.");
                return false;
            }
            if (Listener == null)
            {
                _log.Error(_LogScope, _logContext, $"Cannot start. Listener is not set.");
                return false;
            }
            // Built before the configured senders, from the default SSRC with no stream IDs and no
            // initial estimate; outbound RTCP goes through it when no configured sender exists.
            _DefaultSender = CreateSender(DefaultLocalSynchronizationSource, null, null, -1);
            long[] localSynchronizationSources = Parameters.LocalSynchronizationSources;
            string[] localRtpStreamIds = Parameters.LocalRtpStreamIds;
            string[] localRepairedRtpStreamIds = Parameters.LocalRepairedRtpStreamIds;
            int[] initialSendBandwidthEstimates = Parameters.InitialSendBandwidthEstimates;
            // The four local arrays are indexed in parallel by i, so each must be at least as long
            // as localSynchronizationSources. Using GetOrAddSenderWithLock means a repeated SSRC
            // or stream ID in the parameters yields one sender rather than two.
            for (int i = 0; i < localSynchronizationSources.Length; i++)
            {
                GetOrAddSenderWithLock(localSynchronizationSources[i], localRtpStreamIds[i], localRepairedRtpStreamIds[i], initialSendBandwidthEstimates[i]);
            }
            long[] remoteSynchronizationSources = Parameters.RemoteSynchronizationSources;
            string[] remoteRtpStreamIds = Parameters.RemoteRtpStreamIds;
            string[] remoteRepairedRtpStreamIds = Parameters.RemoteRepairedRtpStreamIds;
            int[] initialReceiveBandwidthEstimates = Parameters.InitialReceiveBandwidthEstimates;
            // Same parallel-array rule and de-duplication for receivers, so each remote array must
            // be at least as long as remoteSynchronizationSources.
            for (int i = 0; i < remoteSynchronizationSources.Length; i++)
            {
                GetOrAddReceiverWithLock(remoteSynchronizationSources[i], remoteRtpStreamIds[i], remoteRepairedRtpStreamIds[i], initialReceiveBandwidthEstimates[i]);
            }
            // Removing before adding leaves exactly one subscription per handler even if DoStart
            // runs again against the same listener.
            Listener.OnReceiveRtp -= ListenerOnReceiveRtp;
            Listener.OnReceiveRtp += ListenerOnReceiveRtp;
            Listener.OnReceiveRtcp -= ListenerOnReceiveRtcp;
            Listener.OnReceiveRtcp += ListenerOnReceiveRtcp;
            return true;
        }

        /// <inheritdoc />
        public override bool DoStop()
        {
            // Unhooking first stops ListenerOnReceiveRtp from creating new receivers while
            // teardown is running.
            Listener.OnReceiveRtcp -= ListenerOnReceiveRtcp;
            Listener.OnReceiveRtp -= ListenerOnReceiveRtp;
            // Iterates the snapshot taken here; each RemoveReceiver swaps in a new array, which
            // does not disturb this loop.
            foreach (var receiver in Receivers)
            {
                RemoveReceiver(receiver.RemoteSynchronizationSource);
            }
            foreach (var sender in Senders)
            {
                RemoveSender(sender.LocalSynchronizationSource);
            }
            // The default sender is not part of Senders, so it has to be destroyed separately
            // after the configured ones.
            DestroySender(_DefaultSender);
            return true;
        }

        void UpdateSendingPrimaryIceTransport(Transport iceTransport)
        {
            var senders = Senders;
            if (senders != null) // base class constructor may not have been called, leaving senders uninitialized
            {
                foreach (var sender in senders)
                {
                    sender.RtpTransport = iceTransport;
                }
            }
        }

        void UpdateSendingSecondaryIceTransport(Transport iceTransport)
        {
            var senders = Senders;
            if (senders != null) // base class constructor may not have been called, leaving senders uninitialized
            {
                foreach (var sender in senders)
                {
                    sender.RtcpTransport = iceTransport;
                }
            }
        }

        /// <summary>
        /// Get-or-add under _SendersLock. An SSRC of -1 skips the SSRC lookup, a non-null stream ID
        /// is tried next, and only when both miss is a sender created and appended to a fresh
        /// array. Example: a frame with SSRC 1234 and stream ID "hi" returns the sender created at
        /// start with SSRC -1 for "hi" rather than adding a second one.
        /// </summary>
        Sender<TFrame, TBuffer, TBufferCollection, TFormat, TFormatCollection> GetOrAddSenderWithLock(long localSynchronizationSource, string localRtpStreamId, string localRepairedRtpStreamId, int initialSendBandwidthEstimate)
        {
            lock (_SendersLock)
            {
                var sender = localSynchronizationSource == -1 ? null : GetSender(localSynchronizationSource);
                if (sender == null)
                {
                    sender = localRtpStreamId == null ? null : GetSender(localRtpStreamId);
                    if (sender == null)
                    {
                        sender = CreateSender(localSynchronizationSource, localRtpStreamId, localRepairedRtpStreamId, initialSendBandwidthEstimate);
                        // Copying into a new list and replacing the field, instead of appending in
                        // place, leaves arrays already held by unlocked readers unchanged.
                        var senders = new List<Sender<TFrame, TBuffer, TBufferCollection, TFormat, TFormatCollection>>();
                        foreach (var sender2 in _Senders)
                        {
                            senders.Add(sender2);
                        }
                        senders.Add(sender);
                        _Senders = senders.ToArray();
                    }
                }
                return sender;
            }
        }

        /// <summary>
        /// Matches by SSRC only and returns false when nothing matches; the sender leaves the
        /// published array before Destroy runs, so new lookups stop returning it first.
        /// </summary>
        bool RemoveSender(long localSynchronizationSource)
        {
            lock (_SendersLock)
            {
                var sender = GetSender(localSynchronizationSource);
                if (sender == null)
                {
                    return false;
                }
                // List.Remove drops only the first matching reference.
                var senders = new List<Sender<TFrame, TBuffer, TBufferCollection, TFormat, TFormatCollection>>(_Senders);
                senders.Remove(sender);
                _Senders = senders.ToArray();
                DestroySender(sender);
                return true;
            }
        }

        /// <summary>
        /// The new sender receives the transport's current stream type, configs, parameter sets,
        /// protection parameters, inner transports and log context at construction; only the test
        /// hook is set through the initializer.
        /// </summary>
        Sender<TFrame, TBuffer, TBufferCollection, TFormat, TFormatCollection> CreateSender(long localSynchronizationSource, string localRtpStreamId, string localRepairedRtpStreamId, int initialSendBandwidthEstimate)
        {
            return new Sender<TFrame, TBuffer, TBufferCollection, TFormat, TFormatCollection>(Type, localSynchronizationSource, localRtpStreamId, localRepairedRtpStreamId, initialSendBandwidthEstimate, NackConfig, RedFecConfig, Parameters, FormatParameters, ExtensionParameters, LocalProtectionParameters, RemoteProtectionParameters, HexDump, RtpTransport, RtcpTransport, this.LogContext)
            { // set the rest of the parameters when we're synced on the sender lock since we need to verify the new sender is valid first
                TestSendingRtpBuffer = TestSendingRtpBuffer
            };
        }

        /// <summary>
        /// Clears the test hook before Destroy so the destroyed sender no longer holds a delegate
        /// supplied through this transport.
        /// </summary>
        void DestroySender(Sender<TFrame, TBuffer, TBufferCollection, TFormat, TFormatCollection> sender)
        {
            sender.TestSendingRtpBuffer = null;
            sender.Destroy();
        }

        /// <summary>
        /// Receiver counterpart of GetOrAddSenderWithLock under _ReceiversLock: -1 skips the SSRC
        /// lookup, a non-null stream ID is tried next, and a new receiver goes into a fresh array.
        /// </summary>
        Receiver<TFrame, TBuffer, TBufferCollection, TFormat, TFormatCollection> GetOrAddReceiverWithLock(long remoteSynchronizationSource, string remoteRtpStreamId, string remoteRepairedRtpStreamId, int initialReceiveBandwidthEstimate)
        {
            lock (_ReceiversLock)
            {
                var receiver = remoteSynchronizationSource == -1 ? null : GetReceiver(remoteSynchronizationSource);
                if (receiver == null)
                {
                    receiver = remoteRtpStreamId == null ? null : GetReceiver(remoteRtpStreamId);
                    if (receiver == null)
                    {
                        receiver = CreateReceiver(remoteSynchronizationSource, remoteRtpStreamId, remoteRepairedRtpStreamId, initialReceiveBandwidthEstimate);
                        var receivers = new List<Receiver<TFrame, TBuffer, TBufferCollection, TFormat, TFormatCollection>>();
                        foreach (var receiver2 in _Receivers)
                        {
                            receivers.Add(receiver2);
                        }
                        receivers.Add(receiver);
                        _Receivers = receivers.ToArray();
                    }
                }
                return receiver;
            }
        }

        /// <summary>
        /// Same order as RemoveSender: unpublish from the array first, then drop delegates and
        /// destroy.
        /// </summary>
        bool RemoveReceiver(long remoteSynchronizationSource)
        {
            lock (_ReceiversLock)
            {
                var receiver = GetReceiver(remoteSynchronizationSource);
                if (receiver == null)
                {
                    return false;
                }
                var receivers = new List<Receiver<TFrame, TBuffer, TBufferCollection, TFormat, TFormatCollection>>(_Receivers);
                receivers.Remove(receiver);
                _Receivers = receivers.ToArray();
                DestroyReceiver(receiver);
                return true;
            }
        }

        /// <summary>
        /// Besides the configs and parameters, the receiver gets delegates back into this
        /// transport: CreateFrameArray through the constructor, and CreateFrame, ReceiveFrame,
        /// SendControlFrames and the test hook through the initializer.
        /// </summary>
        Receiver<TFrame, TBuffer, TBufferCollection, TFormat, TFormatCollection> CreateReceiver(long remoteSynchronizationSource, string remoteRtpStreamId, string remoteRepairedRtpStreamId, int initialReceiveBandwidthEstimate)
        {
            return new Receiver<TFrame, TBuffer, TBufferCollection, TFormat, TFormatCollection>(Type, remoteSynchronizationSource, remoteRtpStreamId, remoteRepairedRtpStreamId, initialReceiveBandwidthEstimate, NackConfig, RedFecConfig, JitterConfig, LegacyReceiver, Parameters, FormatParameters, ExtensionParameters, LocalProtectionParameters, RemoteProtectionParameters, HexDump, CreateFrameArray, RtpTransport, RtcpTransport, this.LogContext, _diagnosticsConfig)
            { // set the rest of the parameters when we're synced on the receiver lock since we need to verify the new receiver is valid first
                CreateFrame = CreateFrame,
                ReceiveFrame = ReceiveFrame,
                SendControlFrames = SendControlFrames,
                TestReceivedRtpBuffer = TestReceivedRtpBuffer
            };
        }

        /// <summary>
        /// Drops all four delegates before Destroy so the destroyed receiver holds no references
        /// back into this transport.
        /// </summary>
        void DestroyReceiver(Receiver<TFrame, TBuffer, TBufferCollection, TFormat, TFormatCollection> receiver)
        {
            receiver.CreateFrame = null;
            receiver.ReceiveFrame = null;
            receiver.SendControlFrames = null;
            receiver.TestReceivedRtpBuffer = null;
            receiver.Destroy();
        }

        // ReSharper disable once CognitiveComplexity
        void ListenerOnReceiveRtp(InboundRtp rtp)
        {
            // Stamped before the receiver sees the packet, so the receiver works with the arrival
            // time taken from the inbound RTP clock hook.
            rtp.TransportSystemTimestamp = GetInboundRtpTransportSystemTimestamp();
            long remoteSynchronizationSource = rtp.Header.SynchronizationSource;
            IRtpHeaderExtension iheaderExtension = rtp.Header.HeaderExtension;
            // create is true, so every packet yields a receiver: an unseen SSRC adds one, possibly
            // matched to or labelled with the stream ID from the header extension.
            Receiver<TFrame, TBuffer, TBufferCollection, TFormat, TFormatCollection> receiver = GetReceiver(remoteSynchronizationSource, iheaderExtension, true);
            // The current RTT goes in with each packet; a true result asks for a report, which
            // SendReport sends only when automatic reports are enabled, with -1 as the frame
            // timestamp because no outbound media frame is involved.
            bool sendReport = receiver.ReceiveRtp(rtp, RoundTripTime);
            if (sendReport)
            {
                SendReport(-1);
            }
        }

        void ListenerOnReceiveRtcp(InboundRtcp rtcp)
        {
            rtcp.TransportSystemTimestamp = GetInboundRtcpTransportSystemTimestamp();
            // Only an SR in first position is checked for the packet-length value stored under the
            // named dynamic key; when present it is cast to IntegerHolder and given to the
            // receiver for that SR's SSRC, if one exists.
            if (rtcp.Frames.Length > 0 && rtcp.Frames[0].PayloadType == SRControlFrame.RegisteredPayloadType)
            {
                SRControlFrame srControlFrame = rtcp.Frames[0] as SRControlFrame;
                object value = srControlFrame.GetDynamicValue("VALMEBEX.IceLink.BundleTransport.RtcpPacketLengthKey");
                if (value != null)
                {
                    int rtcpPacketLength = ((IntegerHolder)value).Value;
                    long remoteSynchronizationSource = srControlFrame.SynchronizationSource;
                    var receiver = GetReceiver(remoteSynchronizationSource);
                    if (receiver != null)
                    {
                        receiver.UpdateRtcpReceiverStatistics(rtcpPacketLength);
                    }
                }
            }
            // Filtering and splitting run first, so ReceiveControlFrames gets only the frames that
            // survived ProcessInboundRtcp plus any per-entry TMMBR/TMMBN frames it appended.
            ProcessInboundRtcp(rtcp);
            ReceiveControlFrames(rtcp.Frames);
        }

        /// <summary>
        /// Resets the current bitrate of the receiver with the given remote synchronization source.
        /// </summary>
        /// <param name="remoteSynchronizationSource">The remote synchronization source.</param>
        public void ResetInboundCurrentBitrate(long remoteSynchronizationSource)
        {
            // Lookup only; an unknown SSRC is silently ignored.
            var receiver = GetReceiver(remoteSynchronizationSource);
            if (receiver != null)
            {
                receiver.ResetCurrentBitrate();
            }
        }

        /// <summary>
        /// Resets the current bitrate of the sender with the given local synchronization source.
        /// </summary>
        /// <param name="localSynchronizationSource">The local synchronization source.</param>
        public void ResetOutboundCurrentBitrate(long localSynchronizationSource)
        {
            // The default SSRC resolves to _DefaultSender; any other unknown SSRC is ignored.
            var sender = GetSender(localSynchronizationSource);
            if (sender != null)
            {
                sender.ResetCurrentBitrate();
            }
        }

        /// <summary>
        /// Resets the inbound bandwidth estimate of the single receiver.
        /// </summary>
        /// <param name="initialBandwidthEstimate">The initial bandwidth estimate.</param>
        /// <param name="remoteSynchronizationSource">The remote synchronization source of the receiver.</param>
        /// <param name="remoteRtpStreamId">The remote RTP stream ID of the receiver.</param>
        /// <returns><c>true</c> if a receiver was reset, <c>false</c> otherwise.</returns>
        public bool ResetInboundBandwidthEstimate(double initialBandwidthEstimate, out long remoteSynchronizationSource, out string remoteRtpStreamId)
        {
            // Only for a single-receiver transport: no receivers gives false with -1 and null
            // outputs, more than one throws, and exactly one is reset and its identifiers are
            // returned.
            var receivers = Receivers;
            if (receivers == null || receivers.Length == 0)
            {
                remoteSynchronizationSource = -1;
                remoteRtpStreamId = null;
                return false;
            }
            if (receivers.Length > 1)
            {
                throw new Exception("Resetting the inbound bandwidth estimate is only possible for single-receiver transports.");
            }
            var receiver = receivers[0];
            receiver.ResetBandwidthEstimate(initialBandwidthEstimate);
            remoteSynchronizationSource = receiver.RemoteSynchronizationSource;
            remoteRtpStreamId = receiver.RemoteRtpStreamId;
            return true;
        }

        /// <summary>
        /// Resets the outbound bandwidth estimate of the single sender.
        /// </summary>
        /// <param name="initialBandwidthEstimate">The initial bandwidth estimate.</param>
        /// <param name="localSynchronizationSource">The local synchronization source of the sender.</param>
        /// <param name="localRtpStreamId">The local RTP stream ID of the sender.</param>
        /// <returns><c>true</c> if a sender was reset, <c>false</c> otherwise.</returns>
        public bool ResetOutboundBandwidthEstimate(double initialBandwidthEstimate, out long localSynchronizationSource, out string localRtpStreamId)
        {
            // Same single-sender rule; the default sender is not in Senders, so it is never
            // counted or reset here.
            var senders = Senders;
            if (senders == null || senders.Length == 0)
            {
                localSynchronizationSource = -1;
                localRtpStreamId = null;
                return false;
            }
            if (senders.Length > 1)
            {
                throw new Exception("Resetting the outbound bandwidth estimate is only possible for single-sender transports.");
            }
            var sender = senders[0];
            sender.ResetBandwidthEstimate(initialBandwidthEstimate);
            localSynchronizationSource = sender.LocalSynchronizationSource;
            localRtpStreamId = sender.LocalRtpStreamId;
            return true;
        }

        /// <inheritdoc />
        public override int DoSendFrame(TFrame frame)
        {
            long synchronizationSource = frame.SynchronizationSource;
            string rtpStreamId = frame.RtpStreamId;
            string repairedRtpStreamId = frame.RepairedRtpStreamId;
            // create is true, so an unseen SSRC or stream ID adds a sender, and a frame carrying
            // the default SSRC is routed to _DefaultSender.
            var sender = GetSender(synchronizationSource, rtpStreamId, repairedRtpStreamId, -1, true);
            // A null buffer is treated as having no packetized buffers: the frame is dropped with
            // SendFrameErrorNoPacketizedBuffers and no report is attempted.
            TBuffer buffer = frame.GetBuffer(true);
            if (buffer == null)
            {
                _log.Error(_LogScope, _logContext, $"Discarding outbound frame for SSRC {synchronizationSource.ToString()}. No packetized buffers.");
                return SendFrameErrorNoPacketizedBuffers;
            }
            int result = sender.SendFrame(frame, buffer);
            // Only a successful send of a non-injected format triggers SendReport, which passes
            // the frame's system timestamp on for SR generation; it still does nothing when
            // automatic reports are disabled.
            if (result == SendFrameSuccess && !buffer.Format.IsInjected)
            {
                SendReport(frame.SystemTimestamp);
            }
            return result;
        }

        /// <summary>
        /// Runs on every outbound compound, user frames plus any prepended REMB, before SR/RR/SDES
        /// are added. It fills zero SSRCs with defaults and drops frames whose target cannot be
        /// resolved or whose rate limit is not met. Each removal uses i-- so the loop revisits the
        /// index that now holds the next frame.
        /// </summary>
        void ProcessOutboundRtcp(OutboundRtcp rtcp)
        {
            for (int i = 0; i < rtcp.Frames.Length; i++)
            {
                var frame = rtcp.Frames[i];
                // User-supplied SR, RR and SDES are always stripped, because DoSendOutboundRtcp
                // inserts its own.
                if (frame.PayloadType == SRControlFrame.RegisteredPayloadType)
                {
                    _log.Warn(_LogScope, _logContext, $"Discarding outbound SR control frame. SR control frames are generated internally.");
                    rtcp.Frames = MediaControlFrame.RemoveControlFrame(rtcp.Frames, i--);
                    continue;
                }
                if (frame.PayloadType == RRControlFrame.RegisteredPayloadType)
                {
                    _log.Warn(_LogScope, _logContext, $"Discarding outbound RR control frame. RR control frames are generated internally.");
                    rtcp.Frames = MediaControlFrame.RemoveControlFrame(rtcp.Frames, i--);
                    continue;
                }
                if (frame.PayloadType == SdesControlFrame.RegisteredPayloadType)
                {
                    _log.Warn(_LogScope, _logContext, $"Discarding outbound SDES control frame. SDES control frames are generated internally.");
                    rtcp.Frames = MediaControlFrame.RemoveControlFrame(rtcp.Frames, i--);
                    continue;
                }
                if (frame.PayloadType == PayloadSpecificControlFrame.RegisteredPayloadType)
                {
                    var payloadSpecificFrame = (PayloadSpecificControlFrame)frame;
                    // A zero packet-sender SSRC becomes the first sender's SSRC; with no senders
                    // that is still 0, so the second check falls back to the default SSRC.
                    if (payloadSpecificFrame.PacketSenderSynchronizationSource == 0)
                    {
                        payloadSpecificFrame.PacketSenderSynchronizationSource = FirstLocalSynchronizationSource;
                    }
                    if (payloadSpecificFrame.PacketSenderSynchronizationSource == 0)
                    {
                        payloadSpecificFrame.PacketSenderSynchronizationSource = DefaultLocalSynchronizationSource;
                    }
                    // REMB names its targets in SsrcEntries, so the media-source field is forced
                    // to 0 and each entry must match a known receiver; one unknown entry drops the
                    // whole frame and break stops the scan.
                    if (payloadSpecificFrame.FeedbackMessageType == RembControlFrame.RegisteredFeedbackMessageType)
                    {
                        var rembControlFrame = (RembControlFrame)payloadSpecificFrame;
                        rembControlFrame.MediaSourceSynchronizationSource = 0;
                        foreach (long ssrc in rembControlFrame.SsrcEntries)
                        {
                            var receiver2 = GetReceiver(ssrc);
                            if (receiver2 == null)
                            {
                                _log.Warn(_LogScope, _logContext, $"Discarding outbound REMB control frame with SSRC entry {ssrc.ToString()}. Unrecognized remote synchronization source.");
                                rtcp.Frames = MediaControlFrame.RemoveControlFrame(rtcp.Frames, i--);
                                break;
                            }
                        }
                        continue;
                    }
                    // A zero media source is filled from SingleRemoteSynchronizationSource, which
                    // stays 0 with zero or several receivers; then no lookup happens, receiver
                    // stays null and every branch below discards the frame as unrecognized.
                    if (payloadSpecificFrame.MediaSourceSynchronizationSource == 0)
                    {
                        payloadSpecificFrame.MediaSourceSynchronizationSource = SingleRemoteSynchronizationSource;
                    }
                    Receiver<TFrame, TBuffer, TBufferCollection, TFormat, TFormatCollection> receiver = null;
                    long mediaSourceSynchronizationSource = payloadSpecificFrame.MediaSourceSynchronizationSource;
                    if (mediaSourceSynchronizationSource > 0)
                    {
                        receiver = GetReceiver(mediaSourceSynchronizationSource);
                    }
                    if (payloadSpecificFrame.FeedbackMessageType == PliControlFrame.RegisteredFeedbackMessageType)
                    {
                        if (receiver == null)
                        {
                            _log.Warn(_LogScope, _logContext, $"Discarding outbound PLI control frame for SSRC {mediaSourceSynchronizationSource.ToString()}. Unrecognized remote synchronization source.");
                            rtcp.Frames = MediaControlFrame.RemoveControlFrame(rtcp.Frames, i--);
                        }
                        else
                        {
                            // The interval passed is PliIntervalTicks, twice the RTT or one second
                            // when RTT is unknown; the receiver decides whether that much time has
                            // passed since its last PLI.
                            if (receiver.CanSendPli(PliIntervalTicks, rtcp.TransportSystemTimestamp))
                            {
                                _log.Debug(_LogScope, _logContext, $"Sending PLI control frame for SSRC {mediaSourceSynchronizationSource.ToString()}.");
                            }
                            else
                            {
                                _log.Verbose(_LogScope, _logContext, $"Discarding outbound PLI control frame for SSRC {mediaSourceSynchronizationSource.ToString()}. Rate limit exceeded.");
                                rtcp.Frames = MediaControlFrame.RemoveControlFrame(rtcp.Frames, i--);
                            }
                        }
                        continue;
                    }
                    if (payloadSpecificFrame.FeedbackMessageType == FirControlFrame.RegisteredFeedbackMessageType)
                    {
                        if (receiver == null)
                        {
                            _log.Warn(_LogScope, _logContext, $"Discarding outbound FIR control frame for SSRC {mediaSourceSynchronizationSource.ToString()}. Unrecognized remote synchronization source.");
                            rtcp.Frames = MediaControlFrame.RemoveControlFrame(rtcp.Frames, i--);
                        }
                        else
                        {
                            // When allowed, every FIR entry gets the same CCM sequence number from
                            // the receiver, and entries with SSRC 0 are pointed at that receiver's
                            // remote SSRC.
                            if (receiver.CanSendFir(CcmIntervalTicks, CcmIncrementIntervalTicks, rtcp.TransportSystemTimestamp))
                            {
                                var firControlFrame = (FirControlFrame)payloadSpecificFrame;
                                int ccmSendSequenceNumber = receiver.GetCcmSendSequenceNumber();
                                foreach (FirEntry entry in firControlFrame.Entries)
                                {
                                    if (entry.SynchronizationSource == 0)
                                    {
                                        entry.SynchronizationSource = receiver.RemoteSynchronizationSource;
                                    }
                                    entry.SequenceNumber = ccmSendSequenceNumber;
                                }
                                _log.Debug(_LogScope, _logContext, $"Sending FIR control frame for SSRC {mediaSourceSynchronizationSource.ToString()} with sequence number {ccmSendSequenceNumber.ToString()}.");
                            }
                            else
                            {
                                _log.Verbose(_LogScope, _logContext, $"Discarding outbound FIR control frame for SSRC {mediaSourceSynchronizationSource.ToString()}. Rate limit exceeded.");
                                rtcp.Frames = MediaControlFrame.RemoveControlFrame(rtcp.Frames, i--);
                            }
                        }
                        continue;
                    }
                    if (payloadSpecificFrame.FeedbackMessageType == LrrControlFrame.RegisteredFeedbackMessageType)
                    {
                        if (receiver == null)
                        {
                            _log.Warn(_LogScope, _logContext, $"Discarding outbound LRR control frame for SSRC {mediaSourceSynchronizationSource.ToString()}. Unrecognized remote synchronization source.");
                            rtcp.Frames = MediaControlFrame.RemoveControlFrame(rtcp.Frames, i--);
                        }
                        else
                        {
                            // LRR entries are filled the same way as FIR entries, and each also
                            // gets the receiver's current payload type.
                            if (receiver.CanSendLrr(CcmIntervalTicks, CcmIncrementIntervalTicks, rtcp.TransportSystemTimestamp))
                            {
                                var lrrControlFrame = (LrrControlFrame)payloadSpecificFrame;
                                int ccmSendSequenceNumber = receiver.GetCcmSendSequenceNumber();
                                foreach (LrrEntry entry in lrrControlFrame.Entries)
                                {
                                    if (entry.SynchronizationSource == 0)
                                    {
                                        entry.SynchronizationSource = receiver.RemoteSynchronizationSource;
                                    }
                                    entry.SequenceNumber = ccmSendSequenceNumber;
                                    entry.PayloadType = receiver.CurrentPayloadType;
                                }
                                _log.Debug(_LogScope, _logContext, $"Sending LRR control frame for SSRC {mediaSourceSynchronizationSource.ToString()} with sequence number {ccmSendSequenceNumber.ToString()}.");
                            }
                            else
                            {
                                _log.Verbose(_LogScope, _logContext, $"Discarding outbound LRR control frame for SSRC {mediaSourceSynchronizationSource.ToString()}. Rate limit exceeded.");
                                rtcp.Frames = MediaControlFrame.RemoveControlFrame(rtcp.Frames, i--);
                            }
                        }
                        continue;
                    }
                    // Any other payload-specific type is kept only when its media source resolves
                    // to a known receiver.
                    if (receiver == null)
                    {
                        _log.Warn(_LogScope, _logContext, $"Discarding outbound payload-specific control frame for SSRC {mediaSourceSynchronizationSource.ToString()} with feedback message type {payloadSpecificFrame.FeedbackMessageType.ToString()}. Unrecognized remote synchronization source.");
                        rtcp.Frames = MediaControlFrame.RemoveControlFrame(rtcp.Frames, i--);
                        continue;
                    }
                    continue;
                }
                // Transport-layer feedback uses the same packet-sender SSRC defaulting as
                // payload-specific feedback.
                if (frame.PayloadType == RtpControlFrame.RegisteredPayloadType)
                {
                    var rtpFrame = (RtpControlFrame)frame;
                    if (rtpFrame.PacketSenderSynchronizationSource == 0)
                    {
                        rtpFrame.PacketSenderSynchronizationSource = FirstLocalSynchronizationSource;
                    }
                    if (rtpFrame.PacketSenderSynchronizationSource == 0)
                    {
                        rtpFrame.PacketSenderSynchronizationSource = DefaultLocalSynchronizationSource;
                    }
                    // TMMBR, and TMMBN below, carry per-entry SSRCs like REMB: the media source is
                    // zeroed and one unknown entry discards the whole frame.
                    if (rtpFrame.FeedbackMessageType == TmmbrControlFrame.RegisteredFeedbackMessageType)
                    {
                        var tmmbrControlFrame = (TmmbrControlFrame)frame;
                        tmmbrControlFrame.MediaSourceSynchronizationSource = 0;
                        foreach (TmmbrEntry entry in tmmbrControlFrame.Entries)
                        {
                            long synchronizationSource = entry.SynchronizationSource;
                            Receiver<TFrame, TBuffer, TBufferCollection, TFormat, TFormatCollection> receiver2 = GetReceiver(synchronizationSource);
                            if (receiver2 == null)
                            {
                                _log.Warn(_LogScope, _logContext, $"Discarding outbound TMMBR control frame with SSRC entry {synchronizationSource.ToString()}. Unrecognized remote synchronization source.");
                                rtcp.Frames = MediaControlFrame.RemoveControlFrame(rtcp.Frames, i--);
                                break;
                            }
                        }
                        continue;
                    }
                    if (rtpFrame.FeedbackMessageType == TmmbnControlFrame.RegisteredFeedbackMessageType)
                    {
                        var tmmbnControlFrame = (TmmbnControlFrame)frame;
                        tmmbnControlFrame.MediaSourceSynchronizationSource = 0;
                        foreach (TmmbnEntry entry in tmmbnControlFrame.Entries)
                        {
                            long synchronizationSource = entry.SynchronizationSource;
                            Receiver<TFrame, TBuffer, TBufferCollection, TFormat, TFormatCollection> receiver2 = GetReceiver(synchronizationSource);
                            if (receiver2 == null)
                            {
                                _log.Warn(_LogScope, _logContext, $"Discarding outbound TMMBN control frame with SSRC entry {synchronizationSource.ToString()}. Unrecognized remote synchronization source.");
                                rtcp.Frames = MediaControlFrame.RemoveControlFrame(rtcp.Frames, i--);
                                break;
                            }
                        }
                        continue;
                    }
                    if (rtpFrame.MediaSourceSynchronizationSource == 0)
                    {
                        rtpFrame.MediaSourceSynchronizationSource = SingleRemoteSynchronizationSource;
                    }
                    Receiver<TFrame, TBuffer, TBufferCollection, TFormat, TFormatCollection> receiver = null;
                    long mediaSourceSynchronizationSource = rtpFrame.MediaSourceSynchronizationSource;
                    if (mediaSourceSynchronizationSource > 0)
                    {
                        receiver = GetReceiver(mediaSourceSynchronizationSource);
                    }
                    // Generic NACK needs a known receiver and is rate limited through it with
                    // NackIntervalTicks; with an RTT of 100 ms that interval is 200 ms.
                    if (rtpFrame.FeedbackMessageType == GenericNackControlFrame.RegisteredFeedbackMessageType)
                    {
                        if (receiver == null)
                        {
                            _log.Warn(_LogScope, _logContext, $"Discarding outbound generic NACK control frame for SSRC {mediaSourceSynchronizationSource.ToString()}. Unrecognized remote synchronization source.");
                            rtcp.Frames = MediaControlFrame.RemoveControlFrame(rtcp.Frames, i--);
                        } 
                        else if (!receiver.CanSendNack(NackIntervalTicks, rtcp.TransportSystemTimestamp))
                        {
                            _log.Verbose(_LogScope, _logContext, $"Discarding outbound generic NACK control frame for SSRC {mediaSourceSynchronizationSource.ToString()}. Rate limit exceeded.");
                            rtcp.Frames = MediaControlFrame.RemoveControlFrame(rtcp.Frames, i--);
                        }
                        continue;
                    }
                    // Other transport-layer feedback types are kept only when a known receiver
                    // matches.
                    if (receiver == null)
                    {
                        _log.Warn(_LogScope, _logContext, $"Discarding outbound RTP control frame for SSRC {mediaSourceSynchronizationSource.ToString()} with feedback message type {rtpFrame.FeedbackMessageType.ToString()}. Unrecognized remote synchronization source.");
                        rtcp.Frames = MediaControlFrame.RemoveControlFrame(rtcp.Frames, i--);
                        continue;
                    }
                    continue;
                }
            }
        }

        // ReSharper disable once CognitiveComplexity
        void ProcessInboundRtcp(InboundRtcp rtcp)
        {
            // subFrames collects the per-entry TMMBR/TMMBN frames and is appended only after the
            // loop, so the loop never revisits them. SR and RR are applied but stay in the list;
            // PLI, FIR, LRR and NACK need a known local sender; REMB only updates the requested
            // outbound bitrate.
            MediaControlFrame[] subFrames = new MediaControlFrame[0];
            int subFrameCount = 0;
            for (int i = 0; i < rtcp.Frames.Length; i++)
            {
                var frame = rtcp.Frames[i];
                if (frame.PayloadType == SRControlFrame.RegisteredPayloadType)
                {
                    SRControlFrame srFrame = (SRControlFrame)frame;
                    long synchronizationSource = srFrame.SynchronizationSource;
                    Receiver<TFrame, TBuffer, TBufferCollection, TFormat, TFormatCollection> receiver = GetReceiver(synchronizationSource);
                    if (receiver != null)
                    {
                        // The SR's own SSRC names a remote sender, so it is matched against
                        // receivers, while its report blocks describe local streams and go to
                        // senders below. The SR stays in the frame list even when its SSRC is
                        // unknown.
                        receiver.ProcessSRControlFrame(srFrame, rtcp.TransportSystemTimestamp);
                    }
                    else
                    {
                        _log.Warn(_LogScope, _logContext, $"Discarding inbound SR control frame for SSRC {synchronizationSource.ToString()}. Unrecognized remote synchronization source.");
                    }
                    // ReSharper disable once ForCanBeConvertedToForeach
                    for (int j = 0; j < srFrame.ReportBlocks.Length; j++)
                    {
                        var block = srFrame.ReportBlocks[j];
                        long blockSynchronizationSource = block.SynchronizationSource;
                        var sender = GetSender(blockSynchronizationSource);
                        if (sender != null)
                        {
                            sender.ProcessReportBlock(block, rtcp.TransportSystemTimestamp);
                        }
                        else
                        {
                            _log.Warn(_LogScope, _logContext, $"Discarding inbound SR report block for the local sender with SSRC {blockSynchronizationSource.ToString()} from the remote receiver with SSRC {srFrame.SynchronizationSource.ToString()}. Unrecognized local synchronization source.");
                        }
                    }
                    continue;
                }
                // RR blocks go to senders the same way; an unknown block is logged and skipped
                // while the RR itself is kept.
                if (frame.PayloadType == RRControlFrame.RegisteredPayloadType)
                {
                    RRControlFrame rrFrame = (RRControlFrame)frame;
                    // ReSharper disable once ForCanBeConvertedToForeach
                    for (int j = 0; j < rrFrame.ReportBlocks.Length; j++)
                    {
                        var block = rrFrame.ReportBlocks[j];
                        long blockSynchronizationSource = block.SynchronizationSource;
                        var sender = GetSender(blockSynchronizationSource);
                        if (sender != null)
                        {
                            sender.ProcessReportBlock(block, rtcp.TransportSystemTimestamp);
                        }
                        else
                        {
                            _log.Warn(_LogScope, _logContext, $"Discarding inbound RR report block for SSRC {blockSynchronizationSource.ToString()}. Unrecognized local synchronization source.");
                        }
                    }
                    continue;
                }
                if (frame.PayloadType == PayloadSpecificControlFrame.RegisteredPayloadType)
                {
                    PayloadSpecificControlFrame payloadSpecificFrame = (PayloadSpecificControlFrame)frame;
                    long mediaSourceSynchronizationSource = payloadSpecificFrame.MediaSourceSynchronizationSource;
                    // The media source of inbound payload-specific feedback names a local SSRC, so
                    // it resolves to a sender, including the default sender.
                    var sender = GetSender(mediaSourceSynchronizationSource);
                    if (payloadSpecificFrame.FeedbackMessageType == PliControlFrame.RegisteredFeedbackMessageType)
                    {
                        if (sender == null)
                        {
                            _log.Warn(_LogScope, _logContext, $"Discarding inbound PLI control frame for SSRC {mediaSourceSynchronizationSource.ToString()}. Unrecognized local synchronization source.");
                            rtcp.Frames = MediaControlFrame.RemoveControlFrame(rtcp.Frames, i--);
                        }
                        else
                        {
                            // Inbound PLI is rate limited on the sender with the same RTT-based
                            // interval used for outbound PLI.
                            if (sender.CanReceivePli(PliIntervalTicks, rtcp.TransportSystemTimestamp))
                            {
                                _log.Debug(_LogScope, _logContext, $"Receiving PLI control frame for SSRC {mediaSourceSynchronizationSource.ToString()}.");
                            }
                            else
                            {
                                _log.Verbose(_LogScope, _logContext, $"Discarding inbound PLI control frame for SSRC {mediaSourceSynchronizationSource.ToString()}. Rate limit exceeded.");
                                rtcp.Frames = MediaControlFrame.RemoveControlFrame(rtcp.Frames, i--);
                            }
                        }
                        continue;
                    }
                    if (payloadSpecificFrame.FeedbackMessageType == FirControlFrame.RegisteredFeedbackMessageType)
                    {
                        FirControlFrame firControlFrame = (FirControlFrame)payloadSpecificFrame;
                        // FIR is accepted or rejected by the sender from the single entry's
                        // sequence number rather than by elapsed time.
                        int sequenceNumber = firControlFrame.Entry.SequenceNumber;
                        if (sender == null)
                        {
                            _log.Warn($"Discarding inbound FIR control frame for SSRC {mediaSourceSynchronizationSource.ToString()}. Unrecognized local synchronization source.");
                            rtcp.Frames = MediaControlFrame.RemoveControlFrame(rtcp.Frames, i--);
                        }
                        else
                        {
                            if (sender.CanReceiveFir(sequenceNumber))
                            {
                                _log.Debug(_LogScope, _logContext, $"Receiving FIR control frame for SSRC {mediaSourceSynchronizationSource.ToString()} with sequence number {sequenceNumber.ToString()}.");
                            }
                            else
                            {
                                _log.Verbose(_LogScope, _logContext, $"Discarding inbound FIR control frame for SSRC {mediaSourceSynchronizationSource.ToString()} with sequence number {sequenceNumber.ToString()}. Rate limit exceeded.");
                                rtcp.Frames = MediaControlFrame.RemoveControlFrame(rtcp.Frames, i--);
                            }
                        }
                        continue;
                    }
                    if (payloadSpecificFrame.FeedbackMessageType == LrrControlFrame.RegisteredFeedbackMessageType)
                    {
                        LrrControlFrame lrrControlFrame = (LrrControlFrame)payloadSpecificFrame;
                        // LRR is judged the same way as FIR, by the single entry's sequence
                        // number.
                        int sequenceNumber = lrrControlFrame.Entry.SequenceNumber;
                        if (sender == null)
                        {
                            _log.Warn($"Discarding inbound LRR control frame for SSRC {mediaSourceSynchronizationSource.ToString()}. Unrecognized local synchronization source.");
                            rtcp.Frames = MediaControlFrame.RemoveControlFrame(rtcp.Frames, i--);
                        }
                        else if (sender.CanReceiveLrr(sequenceNumber))
                        {
                            _log.Debug(_LogScope, _logContext, $"Receiving LRR control frame for SSRC {mediaSourceSynchronizationSource.ToString()} with sequence number {sequenceNumber.ToString()}.");
                        }
                        else
                        {
                            _log.Verbose(_LogScope, _logContext, $"Discarding inbound LRR control frame for SSRC {mediaSourceSynchronizationSource.ToString()} with sequence number {sequenceNumber.ToString()}. Rate limit exceeded.");
                            rtcp.Frames = MediaControlFrame.RemoveControlFrame(rtcp.Frames, i--);
                        }
                        continue;
                    }
                    if (payloadSpecificFrame.FeedbackMessageType == RembControlFrame.RegisteredFeedbackMessageType)
                    {
                        RembControlFrame rembControlFrame = (RembControlFrame)payloadSpecificFrame;
                        // Integer division by 1000 with truncation, the reverse of the ×1000
                        // scaling in GetRembControlFrame; for example 1,500,999 becomes 1500. The
                        // REMB frame is left in the list.
                        _RequestedOutboundBitrate = (int)(rembControlFrame.Bitrate / 1000);
                        continue;
                    }
                    // An unknown payload-specific type with no matching sender is only logged;
                    // unlike the branches above, the frame is not removed.
                    if (sender == null)
                    {
                        _log.Warn(_LogScope, _logContext, $"Discarding inbound payload-specific control frame for SSRC {mediaSourceSynchronizationSource.ToString()} with feedback message type {payloadSpecificFrame.FeedbackMessageType.ToString()}. Unrecognized local synchronization source.");
                        continue;
                    }
                    continue;
                }
                if (frame.PayloadType == RtpControlFrame.RegisteredPayloadType)
                {
                    RtpControlFrame rtpFrame = (RtpControlFrame)frame;
                    // Each TMMBR entry with a known local sender becomes its own frame carrying
                    // the original packet-sender SSRC; entries for unknown SSRCs are dropped and
                    // the multi-entry original is removed. Example: entries for a known SSRC and
                    // an unknown one leave a single new frame, for the known SSRC, at the end of
                    // the list.
                    if (rtpFrame.FeedbackMessageType == TmmbrControlFrame.RegisteredFeedbackMessageType)
                    {
                        TmmbrControlFrame tmmbrControlFrame = (TmmbrControlFrame)frame;
                        foreach (TmmbrEntry entry in tmmbrControlFrame.Entries)
                        {
                            long synchronizationSource = entry.SynchronizationSource;
                            var entrySender = GetSender(synchronizationSource);
                            if (entrySender == null)
                            {
                                _log.Warn(_LogScope, _logContext, $"Discarding inbound TMMBR control frame entry for SSRC {synchronizationSource.ToString()}. Unrecognized local synchronization source.");
                                continue;
                            }
                            subFrames = MediaControlFrame.AddControlFrame(subFrames, new TmmbrControlFrame(entry)
                            {
                                PacketSenderSynchronizationSource = tmmbrControlFrame.PacketSenderSynchronizationSource
                            }, subFrameCount++);
                        }
                        rtcp.Frames = MediaControlFrame.RemoveControlFrame(rtcp.Frames, i--);
                        continue;
                    }
                    // TMMBN is split into per-entry frames in the same way, with the original
                    // removed.
                    if (rtpFrame.FeedbackMessageType == TmmbnControlFrame.RegisteredFeedbackMessageType)
                    {
                        TmmbnControlFrame tmmbnControlFrame = (TmmbnControlFrame)frame;
                        foreach (TmmbnEntry entry in tmmbnControlFrame.Entries)
                        {
                            long synchronizationSource = entry.SynchronizationSource;
                            var entrySender = GetSender(synchronizationSource);
                            if (entrySender == null)
                            {
                                _log.Warn(_LogScope, _logContext, $"Discarding inbound TMMBN control frame entry for SSRC {synchronizationSource.ToString()}. Unrecognized local synchronization source.");
                                continue;
                            }
                            subFrames = MediaControlFrame.AddControlFrame(subFrames, new TmmbnControlFrame(entry)
                            {
                                PacketSenderSynchronizationSource = tmmbnControlFrame.PacketSenderSynchronizationSource
                            }, subFrameCount++);
                        }
                        rtcp.Frames = MediaControlFrame.RemoveControlFrame(rtcp.Frames, i--);
                        continue;
                    }
                    long mediaSourceSynchronizationSource = rtpFrame.MediaSourceSynchronizationSource;
                    var sender = GetSender(mediaSourceSynchronizationSource);
                    if (rtpFrame.FeedbackMessageType == GenericNackControlFrame.RegisteredFeedbackMessageType)
                    {
                        if (sender == null)
                        {
                            _log.Warn(_LogScope, _logContext, $"Discarding inbound generic NACK control frame for SSRC {mediaSourceSynchronizationSource.ToString()}. Unrecognized local synchronization source.");
                            rtcp.Frames = MediaControlFrame.RemoveControlFrame(rtcp.Frames, i--);
                        }
                        else
                        {
                            // No rate check applies to inbound NACK; the sender is given the frame
                            // directly.
                            sender.ProcessGenericNackControlFrame((GenericNackControlFrame)rtpFrame);
                        }
                        continue;
                    }
                    if (sender == null)
                    {
                        _log.Warn(_LogScope, _logContext, $"Discarding inbound RTP control frame for SSRC {mediaSourceSynchronizationSource.ToString()} with feedback message type {rtpFrame.FeedbackMessageType.ToString()}. Unrecognized local synchronization source.");
                        rtcp.Frames = MediaControlFrame.RemoveControlFrame(rtcp.Frames, i--);
                        continue;
                    }
                    continue;
                }
            }
            // Split frames are appended after every original frame that survived filtering.
            if (subFrames.Length > 0)
            {
                rtcp.Frames = MediaControlFrame.AddControlFrames(rtcp.Frames, subFrames, rtcp.Frames.Length);
            }
        }

        /// <summary>
        /// Twice the RTT in ticks, or 1000 ms when RTT is unknown; for example an RTT of 80 ms
        /// gives 160 ms.
        /// </summary>
        int PliIntervalTicks
        {
            get
            {
                int roundTripTime = RoundTripTime;
                if (roundTripTime >= 0)
                {
                    return 2 * roundTripTime * Constants.TicksPerMillisecond;
                }
                return 1000 * Constants.TicksPerMillisecond;
            }
        }

        /// <summary>
        /// Same formula as PliIntervalTicks, used for outbound generic NACK.
        /// </summary>
        int NackIntervalTicks
        {
            get
            {
                int roundTripTime = RoundTripTime;
                if (roundTripTime >= 0)
                {
                    return 2 * roundTripTime * Constants.TicksPerMillisecond;
                }
                return 1000 * Constants.TicksPerMillisecond;
            }
        }

        /// <summary>
        /// One RTT in ticks, or 500 ms when RTT is unknown; for example an RTT of 80 ms gives 80
        /// ms.
        /// </summary>
        int CcmIntervalTicks
        {
            get
            {
                int roundTripTime = RoundTripTime;
                if (roundTripTime >= 0)
                {
                    return roundTripTime * Constants.TicksPerMillisecond;
                }
                return 500 * Constants.TicksPerMillisecond;
            }
        }

        /// <summary>
        /// Twice CcmIntervalTicks: 160 ms for an RTT of 80 ms, and 1000 ms when RTT is unknown.
        /// </summary>
        int CcmIncrementIntervalTicks
        {
            get { return CcmIntervalTicks * 2; }
        }

        /// <summary>
        /// Base report interval of 5 s, which CanSendReport shortens when any receiver has
        /// unreported loss.
        /// </summary>
        int ReportIntervalTicks
        {
            get { return 5 * Constants.TicksPerSecond; }
        }

        /// <summary>
        /// Lets CanSendRemb allow at most one REMB per second.
        /// </summary>
        int RembIntervalTicks
        {
            get { return 1 * Constants.TicksPerSecond; }
        }

        /// <summary>
        /// Errors here are logged rather than thrown, so the receive and send paths that call it
        /// carry on; with automatic reports disabled nothing is sent, and an empty user frame list
        /// is passed otherwise.
        /// </summary>
        void SendReport(long frameSystemTimestamp)
        {
            try
            {
                if (!DisableAutomaticReports)
                {
                    SendControlFrames(new MediaControlFrame[0], frameSystemTimestamp);
                }
            }
            catch (Exception ex)
            {
                _log.Error(_LogScope, _logContext, "Could not send SR/RR control frame.", ex);
            }
        }

        /// <summary>
        /// Sends a control frame.
        /// </summary>
        /// <param name="controlFrames">The control frames.</param>
        /// <param name="frameSystemTimestamp">The rame system timestamp.</param>
        /// <returns><c>MediaFrame{TBLock}.SendFrameSuccess</c> if successfully buffered, or a negative-valued error code otherwise (for example, <c>MediaFrame{TBLock}.SendFrameErrorRateLimited</c>).</returns>
        public override int DoSendControlFrames(MediaControlFrame[] controlFrames, long frameSystemTimestamp)
        {
            // The compound is stamped once here, and that single timestamp drives the REMB and
            // report intervals as well as the outbound rate limits.
            OutboundRtcp rtcp = new OutboundRtcp()
            {
                Frames = controlFrames,
                TransportSystemTimestamp = GetOutboundRtcpTransportSystemTimestamp()
            };
            // On success the handler sees rtcp.Frames as finally assembled, including generated
            // REMB/SR/RR/SDES and minus filtered frames; copying the delegate to h first keeps the
            // null check and the call on the same instance.
            int result = DoSendOutboundRtcp(rtcp, frameSystemTimestamp);
            if (result == SendFrameSuccess)
            {
                Action1<MediaControlFrame[]> h = OnSendControlFrames;
                if (h != null)
                {
                    h(rtcp.Frames);
                }
            }
            return result;
        }

        /// <summary>
        /// Sends control frame responses.
        /// </summary>
        /// <param name="controlFrameResponses">The control frame responses.</param>
        /// <returns><c>MediaFrame{TBLock}.SendFrameSuccess</c> if successfully buffered, or a negative-valued error code otherwise (for example, <c>MediaFrame{TBLock}.SendFrameErrorRateLimited</c>).</returns>
        public override int DoSendControlFrameResponses(MediaControlFrame[] controlFrameResponses)
        {
            OutboundRtcp rtcp = new OutboundRtcp()
            {
                Frames = controlFrameResponses,
                TransportSystemTimestamp = GetOutboundRtcpTransportSystemTimestamp()
            };
            // Responses pass -1 as frame timestamp, since no media frame is tied to them.
            int result = DoSendOutboundRtcp(rtcp, -1);
            if (result == SendFrameSuccess)
            {
                Action1<MediaControlFrame[]> h = OnSendControlFrameResponses;
                if (h != null)
                {
                    h(rtcp.Frames);
                }
            }
            return result;
        }

        /// <summary>
        /// Builds the final compound: a REMB may be prepended, user frames are filtered, then SR/RR
        /// frames and one SDES are inserted at the front, giving the order reports, SDES, REMB,
        /// remaining user frames. The whole compound goes out through one sender chosen by SSRC.
        /// </summary>
        int DoSendOutboundRtcp(OutboundRtcp rtcp, long frameSystemTimestamp)
        {
            if (CanSendRemb(rtcp.TransportSystemTimestamp))
            {
                var rembControlFrame = GetRembControlFrame();
                if (rembControlFrame != null)
                {
                    rtcp.Frames = MediaControlFrame.AddControlFrame(rtcp.Frames, rembControlFrame, 0);
                    _LastRembSentSystemTimestamp = rtcp.TransportSystemTimestamp;
                }
            }

            // process user-specified frames
            ProcessOutboundRtcp(rtcp);

            // automatically include generated SR/RR/SDES frames if necessary
            if (rtcp.Frames.Length == 0 && !CanSendReport(rtcp.TransportSystemTimestamp))
            {
                // With no frames left and no report due, nothing is sent and the caller gets
                // SendFrameErrorRateLimited.
                return SendFrameErrorRateLimited;
            }

            long localSynchronizationSource = FirstLocalSynchronizationSource;
            if (localSynchronizationSource == 0)
            {
                localSynchronizationSource = DefaultLocalSynchronizationSource;
            }

            // Reports are added when the list is empty (reaching here means a report was due),
            // when it holds two or more frames regardless of interval, or when it holds one frame
            // and the interval has passed. Example: a lone PLI within the 5 s interval goes out
            // without SR/RR/SDES, while a PLI plus a REMB gets them.
            if (rtcp.Frames.Length != 1 || CanSendReport(rtcp.TransportSystemTimestamp))
            {
                ReportControlFrame[] reportControlFrames = GetReportControlFrames(rtcp.TransportSystemTimestamp, frameSystemTimestamp);
                rtcp.Frames = MediaControlFrame.AddControlFrames(rtcp.Frames, reportControlFrames, 0);
                _LastReportSentSystemTimestamp = rtcp.TransportSystemTimestamp;
                SdesControlFrame sdesControlFrame = GetSdesControlFrame();
                rtcp.Frames = MediaControlFrame.AddControlFrame(rtcp.Frames, sdesControlFrame, reportControlFrames.Length);
                // GetReportControlFrames always returns at least one frame, an RR when no sender
                // produced an SR, so index 0 exists; its SSRC selects the sender below.
                localSynchronizationSource = reportControlFrames[0].SynchronizationSource;
            }

            // GetSender(long) maps the default SSRC to _DefaultSender, so a compound can go out
            // before any configured sender exists.
            var sender = GetSender(localSynchronizationSource);
            if (sender == null)
            {
                return SendFrameErrorUnknownSynchronizationSource;
            }

            return sender.SendControlFrames(rtcp.Frames);
        }

        /// <summary>
        /// Determines whether this transport can send an SR/RR control frame at the specified time.
        /// </summary>
        /// <param name="systemTimestamp">The system time.</param>
        /// <returns><c>true</c> if an SR/RR control frame can be sent at the specified time, <c>false</c> otherwise.</returns>
        public bool CanSendReport(long systemTimestamp)
        {
            // Starts at 5 s. With unreported loss it becomes at most 1 s when the estimate is -1,
            // or at most 360 divided by the estimate, in seconds. Example: an estimate of 720
            // gives 0.5 s, while 36 gives 10 s, which the Min keeps at 5 s.
            int reportIntervalTicks = ReportIntervalTicks;
            if (HasUnreportedLoss())
            {
                // send shortly after receiving RTP traffic
                double inboundBandwidthEstimate = ConstraintUtility.Min(InboundBandwidthEstimate, OutboundBandwidthEstimate);
                if (inboundBandwidthEstimate == -1)
                {
                    reportIntervalTicks = MathAssistant.Min(reportIntervalTicks, Constants.TicksPerSecond);
                }
                else
                {
                    reportIntervalTicks = MathAssistant.Min(reportIntervalTicks, (int)((360 / inboundBandwidthEstimate) * Constants.TicksPerSecond));
                }
            }
            // A report is allowed when none has been sent yet or when the elapsed ticks reach the
            // interval; an elapsed time exactly equal to the interval counts as allowed.
            return _LastReportSentSystemTimestamp == -1 || !(systemTimestamp - _LastReportSentSystemTimestamp < reportIntervalTicks);
        }

        /// <summary>
        /// Determines whether this transport can send a REMB control frame at the specified time.
        /// </summary>
        /// <param name="systemTimestamp">The system time.</param>
        /// <returns><c>true</c> if a REMB control frame can be sent at the specified time, <c>false</c> otherwise.</returns>
        public bool CanSendRemb(long systemTimestamp)
        {
            // With REMB disabled this always returns false; otherwise the same -1 and "not less
            // than" rules as CanSendReport apply with a 1 s interval.
            if (!RembEnabled)
            {
                return false;
            }
            return _LastRembSentSystemTimestamp == -1 || !(systemTimestamp - _LastRembSentSystemTimestamp < RembIntervalTicks);
        }

        /// <summary>
        /// Returns true as soon as any receiver reports unreported loss; with no receivers it
        /// returns false.
        /// </summary>
        bool HasUnreportedLoss()
        {
            foreach (Receiver<TFrame, TBuffer, TBufferCollection, TFormat, TFormatCollection> receiver in Receivers)
            {
                if (receiver.HasUnreportedLoss())
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// One report block per receiver that returns one. Each sender is then offered the pending
        /// blocks; the first sender producing an SR takes them all and the list is cleared.
        /// Example: blocks for two receivers and two senders that both produce SRs give the first
        /// SR two blocks and the second none.
        /// </summary>
        ReportControlFrame[] GetReportControlFrames(long transportSystemTimestamp, long frameSystemTimestamp)
        {
            var reportBlocks = new List<ReportBlock>();

            foreach (Receiver<TFrame, TBuffer, TBufferCollection, TFormat, TFormatCollection> receiver in Receivers)
            {
                ReportBlock reportBlock = receiver.GetReportBlock(transportSystemTimestamp);
                if (reportBlock != null)
                {
                    reportBlocks.Add(reportBlock);
                }
            }

            var frames = new List<ReportControlFrame>();

            foreach (Sender<TFrame, TBuffer, TBufferCollection, TFormat, TFormatCollection> sender in Senders)
            {
                SRControlFrame frame = sender.GetSRControlFrame(reportBlocks.ToArray(), frameSystemTimestamp);
                if (frame != null)
                {
                    frames.Add(frame);
                    reportBlocks.Clear();
                }
            }

            // The logged block count is the first SR's, which holds all the blocks.
            if (_log.IsVerboseEnabled && frames.Count > 0)
            {
                string[] ssrcs = new string[frames.Count];
                int count = 0;
                foreach (ReportControlFrame frame in frames)
                {
                    ssrcs[count++] = frame.SynchronizationSource.ToString();
                }
                _log.Verbose(_LogScope, _logContext, $"Generated SR control frame(s) for SSRCs {string.Join("/", ssrcs)} with {frames[0].ReportBlocks.Length.ToString()} report block(s).");
            }

            // With no SR produced, a single RR carries every block under the first sender's SSRC,
            // or the default SSRC when there are no senders.
            if (frames.Count == 0)
            {
                long localSynchronizationSource = FirstLocalSynchronizationSource;
                if (localSynchronizationSource == 0)
                {
                    localSynchronizationSource = DefaultLocalSynchronizationSource;
                }

                frames.Add(new RRControlFrame(reportBlocks.ToArray())
                {
                    SynchronizationSource = localSynchronizationSource
                });

                if (_log.IsVerboseEnabled)
                {
                    if (localSynchronizationSource == DefaultLocalSynchronizationSource)
                    {
                        _log.Verbose(_LogScope, _logContext, $"Generated RR control frame for default SSRC {localSynchronizationSource.ToString()} with {reportBlocks.Count.ToString()} report block(s).");
                    }
                    else
                    {
                        _log.Verbose(_LogScope, _logContext, $"Generated RR control frame for first SSRC {localSynchronizationSource.ToString()} with {reportBlocks.Count.ToString()} report block(s).");
                    }
                }
            }

            return frames.ToArray();
        }

        // ReSharper disable once InconsistentNaming
        // ReSharper disable once UnusedAutoPropertyAccessor.Global
        public string Mid { get; set; }

        // ReSharper disable once UnusedAutoPropertyAccessor.Global
        public bool IncludeMidSdes { get; set; }

        /// <summary>
        /// Gets an SDES control frame that can be sent on this transport.
        /// </summary>
        /// <returns>An SDES control frame that can be sent on this transport.</returns>
        public SdesControlFrame GetSdesControlFrame()
        {
            // One chunk per configured sender, each given Mid only when IncludeMidSdes is set; the
            // default sender gets no chunk of its own unless there are no configured senders.
            List<SdesChunk> chunks = new List<SdesChunk>();
            foreach (Sender<TFrame, TBuffer, TBufferCollection, TFormat, TFormatCollection> sender in Senders)
            {
                string mid = IncludeMidSdes ? Mid : null;
                chunks.Add(sender.GetSdesChunk(mid));
            }
            if (chunks.Count == 0)
            {
                chunks.Add(GetDefaultSdesChunk());
            }
            return new SdesControlFrame(chunks.ToArray());
        }

        SdesChunk GetDefaultSdesChunk()
        {
            // This chunk is built only when there are no senders, so
            // FirstLocalSynchronizationSource is 0 here and the default SSRC is used.
            long localSynchronizationSource = FirstLocalSynchronizationSource;
            if (localSynchronizationSource == 0)
            {
                localSynchronizationSource = DefaultLocalSynchronizationSource;
            }

            // ReSharper disable once CoVariantArrayConversion
            SdesItem cNameItem = new SdesItem((int)SdesItemType.CanonicalName, Parameters.CanonicalName);
            // The MID item follows CNAME only when IncludeMidSdes is set and Mid is not null.
            string mid = IncludeMidSdes ? Mid : null;
            if (mid != null)
            {
                return new SdesChunk(localSynchronizationSource, new SdesItem[] { cNameItem, new SdesItem((int)SdesItemType.Mid, mid) });
            }

            return new SdesChunk(localSynchronizationSource, new SdesItem[] { cNameItem });
        }

        RembControlFrame GetRembControlFrame()
        {
            // No REMB is generated for a direction that does not receive.
            if (Direction == StreamDirection.SendOnly || Direction == StreamDirection.Inactive)
            {
                return null;
            }

            var receivers = Receivers;
            List<long> ssrcs = new List<long>();
            foreach (Receiver<TFrame, TBuffer, TBufferCollection, TFormat, TFormatCollection> receiver in receivers)
            {
                long receiverSsrc = receiver.RemoteSynchronizationSource;
                // Receivers known only by stream ID, with SSRC -1, are left out of the REMB target
                // list; if none remain, no REMB is built.
                if (receiverSsrc != -1)
                {
                    ssrcs.Add(receiverSsrc);
                }
            }

            if (ssrcs.Count == 0)
            {
                return null;
            }

            double bitrate;

            // Between breaking GCC in the name of fixing simulcast, and fixing GCC in the presence of simulcast,
            // we pick the latter.
            if (SimulcastMode == SimulcastMode.Disabled || receivers.Length == 1)
            {
                // Without simulcast, or with a single receiver, the current inbound estimate is
                // used.
                bitrate = InboundBandwidthEstimate;
            }
            else
            { // Send low estimate if simulcast
                // With several simulcast receivers the summed initial inbound estimate is scaled
                // by 1.5 instead; for example an initial sum of 1000 kbps gives 1500.
                bitrate = InitialInboundBandwidthEstimate * 1.5;
            }

            // -1 means no estimate: no REMB is built and _RequestedInboundBitrate keeps its
            // previous value.
            if (bitrate == -1)
            {
                return null;
            }
            _RequestedInboundBitrate = bitrate;
            // The cast binds to bitrate before the multiplication, so the fraction is dropped
            // first: 1234.7 becomes 1,234,000. ProcessInboundRtcp applies the reverse division on
            // REMB it receives.
            return new RembControlFrame((long)bitrate * 1000L, Utility.ToLongArray(ssrcs));
        }
    }
}
