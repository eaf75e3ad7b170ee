/*
 * Shared base for data streams, with every direction fixed at SendReceive. It keeps stream-wide
 * message and byte totals by subscribing to each attached channel's OnDataSent and OnDataReceived
 * events. The stream pushes its lock, connection ID and remote-info resolver down to every
 * channel, internal ones included. It also maps its own Closing, Closed and Failed states onto
 * those channels. Derived classes supply the channel lists through Channels and AllChannels.
 */
using System;
using System.Collections.Generic;

namespace VALMEBEX.BelneLio
{
    /// <summary>
    /// A stream of data channels.
    /// </summary>
    public abstract class DataStreamBase<TDataChannel> : Stream, IDataStream<TDataChannel> where TDataChannel : DataChannelBase<TDataChannel>
    {
        private Function1<String, Object> _GetRemoteConnectionInfo;
        private String _ObsoleteCanonicalName;
        private AtomicLong _MessagesSent = new AtomicLong();
        private AtomicLong _MessagesReceived = new AtomicLong();
        private AtomicLong _BytesSent = new AtomicLong();
        private AtomicLong _BytesReceived = new AtomicLong();


        /// <summary>
        /// Application-facing channels, whereas AllChannels is the list the stream iterates when
        /// pushing settings and state.
        /// </summary>
        public abstract TDataChannel[] Channels { get; }

        internal abstract TDataChannel[] AllChannels { get; }

        /// <summary>
        /// The callback to use when getting remote connection info.
        /// </summary>
        internal Function1<String, Object> GetRemoteConnectionInfo
        {
            get
            {
                return _GetRemoteConnectionInfo;
            }
            set
            {
                // Updated under the stream lock and only on change, so every channel in
                // AllChannels ends up with the same resolver as the stream.
                lock (StateLock)
                {
                    if (_GetRemoteConnectionInfo != value)
                    {
                        _GetRemoteConnectionInfo = value;

                        foreach (var channel in AllChannels)
                        {
                            channel.GetRemoteConnectionInfo = value;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// The label.
        /// </summary>
        public override string Label
        {
            get
            {
                return "Data Stream";
            }
        }

        /// <summary>
        /// The canonical name for the local peer to send to the remote peer for RTCP.
        /// </summary>
        [Obsolete("Will be removed in a future release.")]
        public string CanonicalName
        {
            get
            {
                return _ObsoleteCanonicalName;
            }
        }

        internal void SetCanonicalName(string canonicalName)
        {
            _ObsoleteCanonicalName = canonicalName;
        }

        /// <summary>
        /// Retrieves the direction in which media packets are expected to be exchanged in relation
        /// to the perspective of the remote peer.
        /// </summary>
        public override StreamDirection Direction
        {
            get { return StreamDirection.SendReceive; }
        }

        /// <summary>
        /// Retrieves the direction in which media packets are expected to flow in relation
        /// to the local peer.
        /// </summary>
        public override StreamDirection LocalDirection
        {
            get { return StreamDirection.SendReceive; }
            // Setting SendReceive is accepted and does nothing, while any other value throws.
            set
            {
                if (value != StreamDirection.SendReceive)
                {
                    throw new Exception("Local direction other than SendReceive for DataStreams is not currently supported.");
                }
            }
        }

        /// <summary>
        /// Retrieves the direction in which media packets are expected to flow in relation
        /// to the remote peer.
        /// </summary>
        public override StreamDirection RemoteDirection
        {
            get { return StreamDirection.SendReceive; }
            internal set
            {
                if (value != StreamDirection.SendReceive)
                {
                    throw new Exception("Remote direction other than SendReceive for DataStreams is not currently supported.");
                }
            }
        }

        internal override StreamDirection DirectionCapabilities
        {
            get
            {
                return StreamDirection.SendReceive;
            }
        }

        public override Error ChangeDirection(StreamDirection newDirection)
        {
            // Always returns an error without changing anything, since the direction is fixed.
            return new Error(ErrorCode.DataStreamDirectionCannotBeChanged, new Exception("Changes to Stream Direction of Data Streams are not permitted."));
        }

        
         public long MessagesSent{
            get { return _MessagesSent.Value; }
        }
        public long MessagesReceived{
            get { return _MessagesReceived.Value; }
        }
        public long BytesSent{
            get { return _BytesSent.Value; }
        }
        public long BytesReceived{
            get { return _BytesReceived.Value; }
        }

        /// <summary>
        /// Reached through channel events, so each channel message is counted once here and once on
        /// the channel itself.
        /// </summary>
        protected void RegisterDataSent(int dataLength)
        {
            _MessagesSent.Increment();
            _BytesSent.Add(dataLength);
        }

        protected void RegisterDataReceived(int dataLength)
        {
            _MessagesReceived.Increment();
            _BytesReceived.Add(dataLength);
        }

        /// <summary>
        /// After a lock change, every channel is attached if not yet claimed and given the new lock
        /// and the current connection ID.
        /// </summary>
        protected override void ProcessStateLockChange()
        {
            base.ProcessStateLockChange();

            var allChannels = AllChannels;
            if (allChannels != null)
            {
                foreach (var channel in allChannels)
                {
                    AttachToChannel(channel);
                    channel.ConnectionId = ConnectionId;
                    channel.StateLock = StateLock;
                }
            }
        }

        protected void AttachToChannel(TDataChannel channel)
        {
            // A channel already claimed by a stream is left alone, so only the first stream to
            // attach it counts its traffic.
            if (channel.StreamId == null)
            {
                channel.StreamId = Id;
                // Removing before adding keeps exactly one subscription, even if this handler was
                // already attached.
                channel.OnDataSent -= RegisterDataSent;
                channel.OnDataSent += RegisterDataSent;
                channel.OnDataReceived -= RegisterDataReceived;
                channel.OnDataReceived += RegisterDataReceived;
            }
        }

        protected override void ProcessStateChange()
        {
            base.ProcessStateChange(); var allChannels = AllChannels;
            if (allChannels != null)
            {
                foreach (var channel in allChannels)
                {
                    // Counting stops once the stream is Closed or Failed, while Closing keeps
                    // counting.
                    if (State == StreamState.Closed || State == StreamState.Failed)
                    {
                        channel.OnDataSent -= RegisterDataSent;
                        channel.OnDataReceived -= RegisterDataReceived;
                    }

                    // Stream state is mirrored onto each channel. Other stream states leave
                    // channels untouched. Channel SetState returns false without effect for a
                    // repeated state, so a second call for the same state changes nothing.
                    if (State == StreamState.Closing)
                    {
                        channel.SetState(DataChannelState.Closing);
                    }
                    else if (State == StreamState.Closed)
                    {
                        channel.SetState(DataChannelState.Closed);
                    }
                    else if (State == StreamState.Failed)
                    {
                        channel.SetState(DataChannelState.Failed);
                    }
                }
            }
        }

        /// <summary>
        /// Every data stream is created as an Application stream.
        /// </summary>
        public DataStreamBase()
            : base(StreamType.Application)
        { }

        /// <summary>
        /// Channel infos come from AllChannels, so internal channels appear here even though
        /// Channels hides them.
        /// </summary>
        public DataStreamInfo Info
        {
            get
            {
                var channels = new List<DataChannelInfo>();
                foreach (var channel in AllChannels)
                {
                    channels.Add(channel.Info);
                }

                return new DataStreamInfo
                {
                    Id = Id,
                    Tag = Tag,
                    Channels = channels.ToArray(),
                    Report = new DataStreamReport{
                        BytesReceived = BytesReceived,
                        BytesSent = BytesSent,
                        MessagesReceived = MessagesReceived,
                        MessagesSent = MessagesSent
                    }
                };
            }
        }
    }
}
