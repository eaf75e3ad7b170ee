/*
 * Application stream that owns data channels and connects them to a reliable transport. Each
 * channel the transport announces is wrapped in a DataChannel, attached for traffic counting, and
 * given the stream's lock, connection ID and remote-info resolver. It is then handed to
 * OnInternalChannel or OnChannel, depending on whether its label starts with the internal prefix.
 * SDP descriptions are built and processed through a DataStreamMediaDescriptionManager, seeded
 * with the current SCTP port and maximum message size. A successfully processed description writes
 * the negotiated values back to the SCTP transport. Channels and stats hide internal channels,
 * while AllChannels includes them.
 */
using System;
using System.Collections.Generic;
using VALMEBEX.BelneLio.Reliable;
using VALMEBEX.BelneLio.Sctp;

namespace VALMEBEX.BelneLio
{
    /// <summary>
    /// A stream of data channels.
    /// </summary>
    public class DataStream : DataStreamBase<DataChannel>
    {

        /// <summary>
        /// Same prefix DataChannelBase checks, so routing here agrees with IsInternal.
        /// </summary>
        private const String _InternalChannelLabelPrefix = "fm/";
        /// <summary>
        /// Int32.MaxValue until changed through MaxMessageSize.
        /// </summary>
        private long _MaxMessageSize = Int32.MaxValue;
        private VALMEBEX.BelneLio.Reliable.Transport _ReliableDataTransport;
        private DataChannelCollection _Channels = new DataChannelCollection();
        private DataStreamMediaDescriptionManager _DataStreamMediaDescriptionManager = new DataStreamMediaDescriptionManager();

        internal DataStream() : base() { }

        internal Sctp.Transport SctpTransport { get; set; }

        /// <summary>
        /// If local, sets the maximum message size.  (VALMEBEX.BelneLio.Sctp.Transport.Unset means no artificial limit.)
        /// If remote, returns what was negotiated via SDP, if applicable.
        /// </summary>
        public long MaxMessageSize
        {
            get
            {
                return _MaxMessageSize;
            }
            set
            {
                // Sctp.Transport.Unset is the only negative value accepted, and any other negative
                // throws. Zero is stored but warned about, since it tells the remote side that
                // data streams are rejected.
                if (value < 0 && value != Sctp.Transport.Unset)
                {
                    throw new Exception("Negative values for maximum message size on data streams are invalid.");
                }
                if (value == 0)
                {
                    Log.Warn(LogContext, "Setting maximum message size of 0 bytes for Data Streams will signal rejection of SDPs containing data streams.");
                }
                _MaxMessageSize = value;
            }
        }

        internal Reliable.Transport ReliableDataTransport
        {
            get
            {
                return _ReliableDataTransport;
            }
            set
            {
                // A non-null transport is subscribed, so each new inner channel reaches
                // RaiseNewDataChannel.
                if (value != null)
                {
                    _ReliableDataTransport = value;
                    value.OnDataChannel += RaiseNewDataChannel;
                }
                else
                {
                    // Setting null unsubscribes from the current transport and clears it. When no
                    // transport is set this does nothing.
                    if (_ReliableDataTransport != null)
                    {
                        _ReliableDataTransport.OnDataChannel -= RaiseNewDataChannel;
                        _ReliableDataTransport = null;
                    }
                }
            }
        }

        public override bool UseSdes
        {
            get
            {
                return false;
            }
            set
            {
                // Only false is accepted, and the getter always reports false.
                if (value)
                {
                    throw new Exception("SDES encryption is not supported on Data Streams.");
                }
            }
        }

        public override TransportInfo TransportInfo
        {
            get
            {
                // Null until the core RTP transport exists.
                return CoreTransportRtp == null ? null : CoreTransportRtp.GetInfo();
            }
        }

        /// <summary>
        /// Constructs an instance-based data stream from one data channel.
        /// </summary>
        /// <param name="channel">The data channel.</param>
        public DataStream(DataChannel channel) : this(new DataChannel[] { channel })
        { }

        /// <summary>
        /// Constructs an instance-based data stream from an array of data channels.
        /// </summary>
        /// <param name="channels">The data channels.</param>
        public DataStream(DataChannel[] channels)
        {
            // Each channel must not yet belong to a stream. AttachToChannel then claims it by
            // assigning this stream's ID.
            foreach (var channel in channels)
            {
                if (channel.StreamId != null)
                {
                    throw new Exception(string.Format("Data channel ({0}) is already associated with another data stream.", channel.Label));
                }

                AttachToChannel(channel);
            }

            // Channels are added to the collection only after the loop has checked and attached
            // every one.
            _Channels.AddMany(channels);
        }

        protected internal override void ProcessBundledStateChanged(bool bundled)
        {
            base.ProcessBundledStateChanged(bundled);

            // NOTE: this is a hack. The right way to do this would be to
            // select an alternative transport with which to carry Data Streams, then
            // attach all Data Streams to the transport
            var sctpTransport = SctpTransport;
            if (sctpTransport != null)
            {
                sctpTransport.SwitchToAlternativeInternalTransport();
            }
        }

        internal override void Close()
        {
            // The base close runs first, then both transports are cleared. Clearing
            // ReliableDataTransport also unsubscribes from new-channel events.
            base.Close();
            SctpTransport = null;

            ReliableDataTransport = null;
        }

        private void RaiseNewDataChannel(VALMEBEX.BelneLio.Reliable.Channel innerChannel)
        {
            // The new wrapper shares the stream's lock from creation.
            var dataChannel = new DataChannel(innerChannel, StateLock);

            // Registration, attachment and the copied connection ID and resolver happen under the
            // stream lock. Setters that walk AllChannels under the same lock therefore only see
            // fully prepared channels.
            lock (StateLock)
            {
                _Channels.Add(dataChannel);
                AttachToChannel(dataChannel);

                dataChannel.ConnectionId = ConnectionId;
                dataChannel.GetRemoteConnectionInfo = GetRemoteConnectionInfo;
            }

            // The handler is chosen and invoked after leaving the lock, so application callbacks
            // do not run while the stream lock is held.
            Action1<DataChannel> onChannel = null;
            if (dataChannel.Label.StartsWith(_InternalChannelLabelPrefix))
            {
                onChannel = OnInternalChannel;
            }
            else
            {
                onChannel = OnChannel;
            }

            if (onChannel != null)
            {
                onChannel(dataChannel);
            }
        }

        internal event Action1<DataChannel> OnChannel;

        internal event Action1<DataChannel> OnInternalChannel;

        /// <summary>
        /// Internal channels are filtered out on every read, and a new array is returned each time.
        /// </summary>
        public override DataChannel[] Channels
        {
            get
            {
                var channels = _Channels.Values;

                List<DataChannel> retVal = new List<DataChannel>();

                foreach (var channel in channels)
                {
                    if (channel.IsInternal == false)
                    {
                        retVal.Add(channel);
                    }
                }

                return retVal.ToArray();
            }
        }

        internal override DataChannel[] AllChannels
        {
            get
            {
                return _Channels.Values;
            }
        }

        /// <summary>
        /// Attaching first sets StreamId and the counter events. The lock assignment only fires the
        /// channel's lock-change hook if the lock differs. All of this happens before the channel
        /// becomes visible in the collection.
        /// </summary>
        internal void AddChannel(DataChannel channel)
        {
            AttachToChannel(channel);
            channel.ConnectionId = ConnectionId;
            channel.StateLock = StateLock;
            _Channels.Add(channel);
        }

        internal override MediaDescriptionManagerBase MediaDescriptionManager
        {
            get
            {
                return _DataStreamMediaDescriptionManager;
            }
        }

        protected internal override void ProcessCachedSettings()
        {
            base.ProcessCachedSettings();
        }

        /// <summary>
        /// SctpPort reads 5000 when no SCTP transport is set, so a description can be created
        /// before one exists.
        /// </summary>
        internal override VALMEBEX.BelneLio.Sdp.MediaDescription CreateSdpMediaDescription(VALMEBEX.BelneLio.Sdp.Message sdpMessage, bool supportSdes, bool isOffer, bool isRenegotiation, BundlePolicy bundlePolicy)
        {
            var dataStreamMediaDescriptionRequirements = new DataStreamMediaDescriptionRequirements
            {
                SctpPort = SctpPort,
                MaxMessageSize = MaxMessageSize
            };

            PopulateProperties(dataStreamMediaDescriptionRequirements);

            return _DataStreamMediaDescriptionManager.CreateSdpMediaDescription(dataStreamMediaDescriptionRequirements, sdpMessage, isOffer, isRenegotiation);
        }

        internal override Error ProcessSdpMediaDescription(VALMEBEX.BelneLio.Sdp.Message sdpMessage, VALMEBEX.BelneLio.Sdp.MediaDescription sdpMediaDescription, int index, Boolean isLocalDescription, bool isOffer, bool isRenegotiation)
        {
            var dataStreamMediaDescriptionRequirements = new DataStreamMediaDescriptionRequirements
            {
                SctpPort = SctpPort,
                MaxMessageSize = MaxMessageSize
            };

            PopulateProperties(dataStreamMediaDescriptionRequirements);

            var error = _DataStreamMediaDescriptionManager.ProcessSdpMediaDescription(dataStreamMediaDescriptionRequirements, sdpMessage, index, isLocalDescription, isRenegotiation, isOffer);
            if (error == null)
            {
                // On success the negotiated port is stored. SctpPort's setter throws when no SCTP
                // transport is set, so one must exist by this point.
                SctpPort = _DataStreamMediaDescriptionManager.SctpPort;

                var oldMtu = _DataStreamMediaDescriptionManager.MaxMessageSize;
                var transport = SctpTransport;
                // Only Unset or a positive size is passed to the transport; zero, which signals
                // rejection, leaves the transport's limit unchanged. For example, a negotiated
                // 262144 is applied and a negotiated 0 is not.
                if (oldMtu == Sctp.Transport.Unset || oldMtu > 0)
                {
                    if (transport != null)
                    {
                        transport.MaxMessageSize = oldMtu;
                    }
                }

                // Runs only after the port and size have been applied.
                UpdateProperties(isRenegotiation, isOffer, isLocalDescription);

                return null;
            }
            else
            {
                return error;
            }
        }

        public int SctpPort
        {
            get
            {
                if (SctpTransport != null)
                {
                    return SctpTransport.Port;
                }

                // Value reported when no SCTP transport is set.
                return 5000;
            }
            set
            {
                if (SctpTransport != null)
                {
                    SctpTransport.Port = value;
                }
                else
                {
                    throw new Exception(string.Format("Attempting to set SCTP port, but the SCTP Transport for Data Stream {0} is not set.", Id));
                }
            }
        }

        /// <summary>
        /// Builds a point-in-time report. It holds per-channel stats for application channels only
        /// and stream totals fed by every attached channel's events. It adds transport stats only
        /// when the core RTP transport exists.
        /// </summary>
        internal DataStreamStats GetStats()
        {
            var channelStats = new List<DataChannelStats>();

            foreach (var dataChannel in Channels)
            {
                if (dataChannel.IsInternal == false)
                {
                    channelStats.Add(dataChannel.GetStats());
                }
            }

            var dataStreamStats = new DataStreamStats
            {
                Id = Id,
                Timestamp = DateTime.UtcNow,
                Type = Type,
                Channels = channelStats.ToArray(),
                MessagesSent = MessagesSent,
                MessagesReceived = MessagesReceived,
                BytesSent = BytesSent,
                BytesReceived = BytesReceived,
            };

            var transport = CoreTransportRtp;
            if (transport != null)
            {
                dataStreamStats.Transport = transport.GetStats();
            }

            return dataStreamStats;
        }
    }
}
