/*
 * Manages the channels sharing one inner SCTP transport and derives a transport state from theirs.
 * Channels are matched to streams either by position or by label. Legacy matching gives the i-th
 * channel stream 2i+1 at construction. Under label matching, the offerer assigns stream ids in
 * Start and the other side learns them from incoming open requests. ProcessIncomingSctpMessage
 * routes each inner message by stream id, binding or creating a channel when an open request
 * arrives on an unknown stream. One lock object, passed in by the caller, is shared with every
 * channel.
 */
using VALMEBEX.BelneLio.Reliable.Rtc;
using System;
using System.Collections.Generic;

namespace VALMEBEX.BelneLio.Reliable
{
    internal class Transport
    {
        private object _Lock;
        private bool _IsDtlsServer;
        private bool _IsOfferer;
        /// <summary>
        /// Keyed by the stream id as a string and holds only channels that have a stream. A
        /// label-matched channel appears here only after Start or an incoming open request.
        /// </summary>
        private Dictionary<string, Channel> _ChannelsByInnerStreamId;
        /// <summary>
        /// Filled only under label matching; Dictionary.Add makes a duplicate label throw.
        /// </summary>
        private Dictionary<string, Channel> _ChannelsByLabel;
        public string Id
        {
            get;
            private set;
        }
        
        private TransportState _State;
        public VALMEBEX.BelneLio.Sctp.Transport InnerTransport
        {
            get;
            set;
        }
        public SctpProtocol Protocol
        {
            get;
            private set;
        }

        /// <summary>
        /// Assigned at the end of the constructor, after the channels are registered; the
        /// constructor branches on its parameter instead.
        /// </summary>
        private bool _LegacyMatching { get; set; }

        public Error Error
        {
            get;
            private set;
        }

        public TransportState State
        {
            get
            {
                return this._State;
            }
            set
            {
                lock (this._Lock)
                {
                    if (this._State != value)
                    {
                        this._State = value;
                        this.RaiseStateChange();
                    }
                }
            }
        }

        private void RaiseStateChange()
        {
            Action1<Transport> action = this.OnStateChange;
            if (action != null)
            {
                action(this);
            }
        }

        public event Action1<Transport> OnStateChange;

        
        public event Action1<Channel> OnDataChannel;

        /// <summary>
        /// Detaches the inner message handler first so no new traffic is routed. Each channel's
        /// state handler is removed before the channel is closed, so its Closing and Closed
        /// transitions do not feed back into the transport state. Only channels with a stream id
        /// entry are closed.
        /// </summary>
        public void Stop()
        {
            lock (this._Lock)
            {
                this.State = TransportState.Closing;
                this.InnerTransport.OnMessage = null;
                foreach (Channel current in this._ChannelsByInnerStreamId.Values)
                {
                    current.OnStateChange -= new Action1<Channel>(this.ProcessChannelStateChange);
                    current.Close();
                }
                this.State = TransportState.Closed;
            }
        }

        /// <summary>
        /// Returns false unless the state is New, although the two role flags are stored before
        /// that check. Only the offerer opens channels here; the other side waits for open
        /// requests.
        /// </summary>
        public bool Start(bool isDtlsServer, bool isOfferer)
        {
            lock (this._Lock)
            {
                this._IsDtlsServer = isDtlsServer;
                this._IsOfferer = isOfferer;
                if (this.State != TransportState.New)
                {
                    return false;
                }
                this.State = TransportState.Opening;
                
                // The offering peer assigns the stream ids of the channels.
                if (this._IsOfferer)
                {

                    if (this._LegacyMatching) {
                        foreach (Channel current in this._ChannelsByInnerStreamId.Values)
                        {
                            this.OpenChannel(current);
                        }
                    }
                    else
                    {
                        int index = 0;
                        foreach (Channel channel in this._ChannelsByLabel.Values)
                        {
                            // The stream id's parity follows the DTLS role. As server with three
                            // channels the ids are 1, 3 and 5; as client they are 0, 2 and 4.
                            channel.InnerTransportStreamId = (this._IsDtlsServer ? 1 : 0) + index*2;
                            this._ChannelsByInnerStreamId.Add(channel.InnerTransportStreamId.ToString(), channel);
                            this.OpenChannel(channel);
                            ++index;
                        }
                    }
                }
                return true;
            }
        }

        /// <summary>
        /// Reacts only to Open and Failed transitions. On Open every registered channel is checked:
        /// a Failed one fails the transport with that channel's error, and the last failed channel
        /// found wins. Otherwise the transport becomes Connected once all channels are Open. This
        /// runs under the shared lock, which the channel already holds when it raises the event.
        /// </summary>
        private void ProcessChannelStateChange(Channel channel)
        {
            var state = channel.State;
            lock (this._Lock)
            {
                if (state == ChannelState.Open)
                {
                    bool allOpen = true;
                    bool anyFailed = false;
                    foreach (Channel current in this._ChannelsByInnerStreamId.Values)
                    {
                        allOpen &= (current.State == ChannelState.Open);
                        if (current.State == ChannelState.Failed)
                        {
                            this.Error = current.Error;
                            anyFailed = true;
                        }
                    }
                    if (anyFailed)
                    {
                        this.State = TransportState.Failed;
                    }
                    else if (allOpen)
                    {
                        this.State = TransportState.Connected;
                    }
                }
                else if (state == ChannelState.Failed)
                {
                    this.Error = channel.Error;
                    this.State = TransportState.Failed;
                }
            }
        }

        /// <summary>
        /// Routes one inner message by stream id. An unknown stream is accepted only when the
        /// payload is an open request. Under label matching, a local channel with the same label is
        /// then bound to the stream; otherwise a new channel is created, registered and announced
        /// through OnDataChannel. The message is then handed to the channel outside the lock, where
        /// the open request produces the acknowledgement.
        /// </summary>
        private void ProcessIncomingSctpMessage(VALMEBEX.BelneLio.Sctp.Message msg)
        {
            var isNew = false;
            var streamId = msg.StreamId.ToString();
            string label = null;

            try
            {
                Channel channel = null;
                lock (_Lock)
                {
                    if (!_ChannelsByInnerStreamId.TryGetValue(streamId, out channel))
                    {
                        var open = DcepMessage.TryParseAsDataChannelOpenMessage(msg);
                        if (open != null)
                        {
                            var ordered = open.ChannelType == ChannelType.Reliable || open.ChannelType == ChannelType.PartialReliableREXMIT || open.ChannelType == ChannelType.PartialReliableTimed;
                            label = open.Label;

                            if (!_LegacyMatching && _ChannelsByLabel.TryGetValue(label, out channel))
                            {
                                channel.InnerTransportStreamId = msg.StreamId;
                                _ChannelsByInnerStreamId.Add(streamId, channel);
                                // A local ordered setting and a non-null local subprotocol are
                                // kept. The remote values fill in only an unordered or null local
                                // value.
                                channel.Ordered = channel.Ordered || ordered;
                                channel.SubProtocol = channel.SubProtocol ?? open.SubProtocol;
                            }

                            if (channel == null)
                            {
                                Log.Debug(string.Format("Reliable Data: remote peer requested communication on channel {0} with label {1}, which has not yet been created. Creating a new channel.", streamId, label));
                                // The new channel shares this transport's lock, like the channels
                                // passed to the constructor.
                                channel = new Channel(open.Label, ordered, open.SubProtocol, this._Lock);
                                isNew = true;
                                if (_LegacyMatching)
                                {
                                    RegisterChannelLegacy(msg.StreamId, streamId, channel);
                                }
                                else
                                {
                                    _ChannelsByInnerStreamId.Add(streamId, channel);
                                    channel.InnerTransportStreamId = msg.StreamId;
                                    RegisterChannel(channel);
                                }

                                // OnDataChannel is raised while the lock is held and before the
                                // open request is processed, so handlers see the channel still
                                // New.
                                var action = OnDataChannel;
                                if (action != null)
                                {
                                    action(channel);
                                }
                            }
                        }
                        else
                        {
                            Log.Debug(string.Format("Reliable Data: attempt to communicate on an unassigned channel {0}.", streamId));
                            return;
                        }
                    }
                }
                channel.ReceiveSctpMessage(msg);
            }
            catch (Exception ex)
            {
                Log.Error("Reliable Data: Could not process incoming Sctp Message.", ex);
                // Only a channel created for this message is unregistered again. An existing
                // channel bound by label keeps its new stream id.
                if (isNew)
                {
                    lock (_Lock)
                    {
                        _ChannelsByInnerStreamId.Remove(streamId);
                        if (label != null) {
                            _ChannelsByLabel.Remove(label);
                        }
                    }
                }
            }
        }

        private void OpenChannel(Channel channel) {
            channel.Open();
        }

        /// <summary>
        /// Legacy matching assigns stream ids here. Label matching only indexes channels by label,
        /// and a duplicate label becomes the explanatory exception. The inner transport's OnMessage
        /// handler is set last, after all channels are registered.
        /// </summary>
        public Transport(object lockObject, Sctp.Transport innerTransport, Channel[] channels, bool legacyMatching) {
            _Lock = lockObject;
            this.Id = Utility.GenerateId();
            this.State = TransportState.New;
            _ChannelsByInnerStreamId = new Dictionary<string, Channel>();
            _ChannelsByLabel = new Dictionary<string, Channel>();
            this.Protocol = SctpProtocol.RtcDataChannelSctpProtocol;
            this.InnerTransport = innerTransport;
            if (legacyMatching)
            {
                Channel lastChannel = null;
                for (int i = 0; i < channels.Length; ++i)
                {
                    lastChannel = channels[i];
                    // For example, i = 0 gives stream 1 and i = 1 gives stream 3.
                    int index = 2*i + 1; // The number of the first valid stream - we don't create channels on stream 0.
                    RegisterChannelLegacy(index, index.ToString(), lastChannel);
                }
            }
            else {
                try
                {
                    foreach (Channel channel in channels)
                    {
                        RegisterChannel(channel);
                    }
                }
                catch (System.Exception)
                {
                    throw new System.Exception("Could not prepare ReliableTransport for data stream. Data channels within data stream must have unique labels. If index-based matching of data channels is required, set DataStream.LegacyDataChannelMatching to true.");
                }
            }
            _LegacyMatching = legacyMatching;

            InnerTransport.OnMessage = ProcessIncomingSctpMessage;
        }

        private void RegisterChannelLegacy(int intId, string stringId, Channel channel)
        {
            channel.InnerTransport = this.InnerTransport;
            channel.InnerTransportStreamId = intId;
            this._ChannelsByInnerStreamId.Add(stringId, channel);

            // Removing before adding keeps a single subscription if a channel is registered twice.
            channel.OnStateChange -= new Action1<Channel>(this.ProcessChannelStateChange);
            channel.OnStateChange += new Action1<Channel>(this.ProcessChannelStateChange);
        }

        private void RegisterChannel(Channel channel)
        {
            // Throws on a duplicate label before the channel is changed.
            this._ChannelsByLabel.Add(channel.Label, channel);
            channel.InnerTransport = this.InnerTransport;       
            channel.OnStateChange -= new Action1<Channel>(this.ProcessChannelStateChange);
            channel.OnStateChange += new Action1<Channel>(this.ProcessChannelStateChange);
        }
    }
}
