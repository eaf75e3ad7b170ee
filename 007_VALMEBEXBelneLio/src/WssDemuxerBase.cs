/*
 * Receives binary messages from a relay port, turns each one into a typed packet and routes it by
 * type to receivers registered per stream id or per connection id. Each event kind keeps a list of
 * receivers per key, changed only under _lock, plus an array copy republished after every change.
 * The Raise methods read only the arrays and so take no lock. Key-frame, state, signalling and
 * media-change events are each queued through ManagedThread.Dispatch, while encoded frames go to
 * the abstract RaiseEncodedFrameReceived. Byte and message counts are kept per stream for every
 * packet.
 */
using System;
using System.Collections.Generic;

namespace VALMEBEX.BelneLio
{
    internal abstract class WssDemuxerBase
    {
        /// <summary>
        /// Kept so that Close can hand the same port to Unsubscribe.
        /// </summary>
        protected RelayPort _relayPort;
        protected WssDepacketizer _depacketizer;
        /// <summary>
        /// Guards every list change and the republishing of its array copy; the Raise methods never
        /// take it.
        /// </summary>
        protected object _lock = new object();

        /// <summary>
        /// Each event kind pairs a list map with an array map over the same keys; the array is
        /// rebuilt with ToArray after each Add or Remove, so a dispatch already iterating keeps its
        /// old copy.
        /// </summary>
        protected readonly ManagedConcurrentDictionary<string, List<Action0>> _keyFrameRequestReceivers = new ManagedConcurrentDictionary<string, List<Action0>>();
        protected readonly ManagedConcurrentDictionary<string, Action0[]> _keyFrameRequestReceiversHash = new ManagedConcurrentDictionary<string, Action0[]>();

        protected readonly ManagedConcurrentDictionary<string, List<Action1<ConnectionState>>> _stateUpdateReceivers = new ManagedConcurrentDictionary<string, List<Action1<ConnectionState>>>();
        protected readonly ManagedConcurrentDictionary<string, Action1<ConnectionState>[]> _stateUpdateReceiversHash = new ManagedConcurrentDictionary<string, Action1<ConnectionState>[]>();

        protected readonly ManagedConcurrentDictionary<string, List<Action1<Message>>> _signallingMessageReceivers = new ManagedConcurrentDictionary<string, List<Action1<Message>>>();
        protected readonly ManagedConcurrentDictionary<string, Action1<Message>[]> _signallingMessageReceiversHash = new ManagedConcurrentDictionary<string, Action1<Message>[]>();

        protected readonly ManagedConcurrentDictionary<string, List<Action1<WssChangeMediaParametersRequest>>> _changeRequestReceivers = new ManagedConcurrentDictionary<string, List<Action1<WssChangeMediaParametersRequest>>>();
        protected readonly ManagedConcurrentDictionary<string, Action1<WssChangeMediaParametersRequest>[]> _changeRequestReceiversHash = new ManagedConcurrentDictionary<string, Action1<WssChangeMediaParametersRequest>[]>();

        protected readonly ManagedConcurrentDictionary<string, List<Action1<WssChangeMediaParametersResponse>>> _changeResponseReceivers = new ManagedConcurrentDictionary<string, List<Action1<WssChangeMediaParametersResponse>>>();
        protected readonly ManagedConcurrentDictionary<string, Action1<WssChangeMediaParametersResponse>[]> _changeResponseReceiversHash = new ManagedConcurrentDictionary<string, Action1<WssChangeMediaParametersResponse>[]>();

        /// <summary>
        /// Holds every connection id ever passed to AddOnConnectionStateUpdate, each mapped to the
        /// shared _marker; RemoveOnConnectionStateUpdate does not remove entries, and the map is
        /// read only to decide whether to log a missing-listener warning.
        /// </summary>
        protected readonly ManagedConcurrentDictionary<string, Object> _connectionIds = new ManagedConcurrentDictionary<string, Object>();
        
        /// <summary>
        /// Counters keyed by the numeric stream id, whereas the receiver maps use its string form;
        /// TrackStats fills them and BytesReceived and MessagesReceived read them.
        /// </summary>
        protected ManagedConcurrentDictionary<int, AtomicLong> bytesReceivedPerStream = new ManagedConcurrentDictionary<int, AtomicLong>();
        protected ManagedConcurrentDictionary<int, AtomicLong> messagesReceivedPerStream = new ManagedConcurrentDictionary<int, AtomicLong>();
                
        private static readonly ILog _log = Log.GetLogger(typeof(WssDemuxerBase));
        protected static readonly Object _marker = new Object();

        /// <summary>
        /// Subscribe is abstract and runs here, before a subclass constructor body, so an override
        /// can rely only on _relayPort and field initializers. _depacketizer is assigned
        /// afterwards, and a message arriving in between finds it null in OnReceived and is
        /// dropped.
        /// </summary>
        public WssDemuxerBase(RelayPort relayPort, WssDepacketizer depacketizer)
        {
            _relayPort = relayPort;
            Subscribe(_relayPort);
            _depacketizer = depacketizer;
        }

        public abstract void Subscribe(RelayPort relayPort);

        public abstract void Unsubscribe(RelayPort relayPort);

        /// <summary>
        /// Unsubscribes first, then nulls _depacketizer so OnReceived calls that start afterwards
        /// drop their data, while a call already past its check finishes with its local copy.
        /// Finally it empties every receiver map; the stats counters are left as they are.
        /// </summary>
        public virtual void Close()
        {
            lock (_lock)
            {
                var relayPort = _relayPort;
                Unsubscribe(relayPort);
                _depacketizer = null;

                _keyFrameRequestReceivers.Clear();
                _keyFrameRequestReceiversHash.Clear();
                _stateUpdateReceivers.Clear();
                _stateUpdateReceiversHash.Clear();
                _signallingMessageReceivers.Clear();
                _signallingMessageReceiversHash.Clear();
                _changeRequestReceivers.Clear();
                _changeRequestReceiversHash.Clear();
                _changeResponseReceivers.Clear();
                _changeResponseReceiversHash.Clear();
            }
        }

        /// <summary>
        /// Creates the list on first use, appends the action and republishes the array copy. The
        /// same action added twice is held twice and so runs twice per request. The other AddOn
        /// methods follow the same pattern.
        /// </summary>
        public void AddOnKeyFrameRequestReceived(string streamId, Action0 action)
        {
            lock (_lock)
            {
                List<Action0> receivers;
                if (!_keyFrameRequestReceivers.TryGetValue(streamId, out receivers))
                {
                    receivers = new List<Action0>();
                    _keyFrameRequestReceivers.TryAdd(streamId, receivers);
                }

                if (receivers != null)
                {
                    receivers.Add(action);
                    _keyFrameRequestReceiversHash.AddOrUpdate(streamId, receivers.ToArray());
                }
                else
                {
                    _keyFrameRequestReceiversHash.TryRemove(streamId);
                }
            }
        }

        /// <summary>
        /// List.Remove drops only the first equal delegate. When the list empties, both the list
        /// entry and the array entry are removed; otherwise the array is rebuilt. An unknown key or
        /// action changes nothing.
        /// </summary>
        public void RemoveOnKeyFrameRequestReceived(string streamId, Action0 action)
        {
            lock (_lock)
            {
                List<Action0> receivers;
                if (_keyFrameRequestReceivers.TryGetValue(streamId, out receivers))
                {
                    receivers.Remove(action);
                    if (receivers.Count == 0)
                    {
                        _keyFrameRequestReceivers.TryRemove(streamId);
                        _keyFrameRequestReceiversHash.TryRemove(streamId);
                    }
                    else
                    {
                        _keyFrameRequestReceiversHash.AddOrUpdate(streamId, receivers.ToArray());
                    }
                }
            }
        }

        /// <summary>
        /// Each receiver is queued separately through ManagedThread.Dispatch rather than called
        /// here. The foreach variable is fresh on each iteration, so each queued lambda calls its
        /// own receiver. A stream with no array entry is ignored without a warning.
        /// </summary>
        protected void RaiseKeyFrameRequestReceived(string streamId)
        {
            _log.Debug("Receiving keyframe request for stream Id " + streamId + ".");

            Action0[] someReceivers = null;
            if (_keyFrameRequestReceiversHash.TryGetValue(streamId, out someReceivers))
            {
                if (someReceivers != null)
                {
                    foreach (var receiver in someReceivers)
                    {
                        if (receiver != null)
                        {
                            ManagedThread.Dispatch(() =>
                            {
                                // The try sits inside the queued work, so a throwing receiver is
                                // logged there and does not stop the others.
                                try
                                {
                                    receiver();
                                }
                                catch (Exception ex)
                                {
                                    _log.Error("Exception raising key frame request for stream Id" + streamId + ".", ex);
                                }
                            });
                        }
                    }
                }
                else
                {
                    _log.Warn("Cannot find a listener for the keyframe request for stream Id " + streamId + ".");
                }
            }
        }

        public void AddOnConnectionStateUpdate(string connectionId, Action1<ConnectionState> action)
        {
            lock (_lock)
            {
                // Recorded before the list work, so updates for this id stay quiet even after all
                // of its listeners are removed.
                _connectionIds.AddOrUpdate(connectionId, _marker);

                List<Action1<ConnectionState>> receivers;
                if (!_stateUpdateReceivers.TryGetValue(connectionId, out receivers))
                {
                    receivers = new List<Action1<ConnectionState>>();
                    _stateUpdateReceivers.TryAdd(connectionId, receivers);
                }

                if (receivers != null)
                {
                    receivers.Add(action);
                    _stateUpdateReceiversHash.AddOrUpdate(connectionId, receivers.ToArray());
                }
                else
                {
                    _stateUpdateReceiversHash.TryRemove(connectionId);
                }
            }
        }

        public void RemoveOnConnectionStateUpdate(string connectionId, Action1<ConnectionState> action)
        {
            lock (_lock)
            {
                List<Action1<ConnectionState>> receivers;
                if (_stateUpdateReceivers.TryGetValue(connectionId, out receivers))
                {
                    receivers.Remove(action);
                    if (receivers.Count == 0)
                    {
                        _stateUpdateReceivers.TryRemove(connectionId);
                        _stateUpdateReceiversHash.TryRemove(connectionId);
                    }
                    else
                    {
                        _stateUpdateReceiversHash.AddOrUpdate(connectionId, receivers.ToArray());
                    }
                }
            }
        }

        /// <summary>
        /// Unlike the other Raise methods, this one warns only for an id that has no array entry
        /// and was never registered; an id registered and later emptied is skipped quietly.
        /// Example: add and then remove a listener for "c1"; an update for "c1" finds no array but
        /// finds the marker, so nothing is logged.
        /// </summary>
        protected void RaiseConnectionStateUpdate(string connectionId, ConnectionState state)
        {
            _log.Debug("Receiving state update for connection " + connectionId + " to state " + state.ToString() + ".");

            Action1<ConnectionState>[] someReceivers = null;
            if (_stateUpdateReceiversHash.TryGetValue(connectionId, out someReceivers))
            {
                if (someReceivers != null)
                {
                    foreach (var receiver in someReceivers)
                    {
                        if (receiver != null)
                        {
                            ManagedThread.Dispatch(() =>
                            {
                                try
                                {
                                    receiver(state);
                                }
                                catch (Exception ex)
                                {
                                    _log.Error("Exception dispatching connection state.", ex);
                                }
                            });
                        }
                    }
                }
            }
            else
            {
                Object marker = null;
                if (!_connectionIds.TryGetValue(connectionId, out marker))
                {
                    _log.Warn("Cannot find a listener for the connection state update for connection Id " + connectionId + ".");
                }
            }
        }

        public void AddOnSignallingMessage(string connectionId, Action1<Message> action)
        {
            lock (_lock)
            {
                List<Action1<Message>> receivers;
                if (!_signallingMessageReceivers.TryGetValue(connectionId, out receivers))
                {
                    receivers = new List<Action1<Message>>();
                    _signallingMessageReceivers.TryAdd(connectionId, receivers);
                }

                if (receivers != null)
                {
                    receivers.Add(action);
                    _signallingMessageReceiversHash.AddOrUpdate(connectionId, receivers.ToArray());
                }
                else
                {
                    _signallingMessageReceiversHash.TryRemove(connectionId);
                }
            }
        }

        public void RemoveOnSignallingMessage(string connectionId, Action1<Message> action)
        {
            lock (_lock)
            {
                List<Action1<Message>> receivers;
                if (_signallingMessageReceivers.TryGetValue(connectionId, out receivers))
                {
                    receivers.Remove(action);
                    if (receivers.Count == 0)
                    {
                        _signallingMessageReceivers.TryRemove(connectionId);
                        _signallingMessageReceiversHash.TryRemove(connectionId);
                    }
                    else
                    {
                        _signallingMessageReceiversHash.AddOrUpdate(connectionId, receivers.ToArray());
                    }
                }
            }
        }

        /// <summary>
        /// Keyed by the message's own ConnectionId rather than by a stream id; messages for an
        /// unregistered connection are dropped without logging.
        /// </summary>
        protected void RaiseSignallingMessage(Message message)
        {
            Action1<Message>[] someReceivers = null;
            if (_signallingMessageReceiversHash.TryGetValue(message.ConnectionId, out someReceivers))
            {
                if (someReceivers != null)
                {
                    foreach (var receiver in someReceivers)
                    {
                        if (receiver != null)
                        {
                            ManagedThread.Dispatch(() =>
                            {
                                try
                                {
                                    receiver(message);
                                }
                                catch (Exception ex)
                                {
                                    _log.Error("Exception dispatching signalling message.", ex);
                                }
                            });
                        }
                    }
                }
            }
        }

        public void AddOnMediaChangeRequest(string streamId, Action1<WssChangeMediaParametersRequest> action)
        {
            lock (_lock)
            {
                List<Action1<WssChangeMediaParametersRequest>> receivers;
                if (!_changeRequestReceivers.TryGetValue(streamId, out receivers))
                {
                    receivers = new List<Action1<WssChangeMediaParametersRequest>>();
                    _changeRequestReceivers.TryAdd(streamId, receivers);
                }

                if (receivers != null)
                {
                    receivers.Add(action);
                    _changeRequestReceiversHash.AddOrUpdate(streamId, receivers.ToArray());
                }
                else
                {
                    _changeRequestReceiversHash.TryRemove(streamId);
                }
            }
        }

        public void RemoveOnMediaChangeRequest(string streamId, Action1<WssChangeMediaParametersRequest> action)
        {
            lock (_lock)
            {
                List<Action1<WssChangeMediaParametersRequest>> receivers;
                if (_changeRequestReceivers.TryGetValue(streamId, out receivers))
                {
                    receivers.Remove(action);
                    if (receivers.Count == 0)
                    {
                        _changeRequestReceivers.TryRemove(streamId);
                        _changeRequestReceiversHash.TryRemove(streamId);
                    }
                    else
                    {
                        _changeRequestReceiversHash.AddOrUpdate(streamId, receivers.ToArray());
                    }
                }
            }
        }

        /// <summary>
        /// Looks up receivers by the stream id string that OnReceived builds from the packet and
        /// queues each one like the other dispatched events; with no entry nothing is called and
        /// nothing is logged.
        /// </summary>
        protected void RaiseMediaChangeRequest(string streamId, WssChangeMediaParametersRequest request)
        {
            Action1<WssChangeMediaParametersRequest>[] someReceivers = null;
            if (_changeRequestReceiversHash.TryGetValue(streamId, out someReceivers))
            {
                if (someReceivers != null)
                {
                    foreach (var receiver in someReceivers)
                    {
                        if (receiver != null)
                        {
                            ManagedThread.Dispatch(() =>
                            {
                                try
                                {
                                    receiver(request);
                                }
                                catch (Exception ex)
                                {
                                    _log.Error("Exception dispatching signalling message.", ex);
                                }
                            });
                        }
                    }
                }
            }
        }

        public void AddOnMediaChangeResponse(string streamId, Action1<WssChangeMediaParametersResponse> action)
        {
            lock (_lock)
            {
                List<Action1<WssChangeMediaParametersResponse>> receivers;
                if (!_changeResponseReceivers.TryGetValue(streamId, out receivers))
                {
                    receivers = new List<Action1<WssChangeMediaParametersResponse>>();
                   _changeResponseReceivers.TryAdd(streamId, receivers);
                }

                if (receivers != null)
                {
                    receivers.Add(action);
                    _changeResponseReceiversHash.AddOrUpdate(streamId, receivers.ToArray());
                }
                else
                {
                    _changeResponseReceiversHash.TryRemove(streamId);
                }
            }
        }

        public void RemoveOnMediaChangeResponse(string streamId, Action1<WssChangeMediaParametersResponse> action)
        {
            lock (_lock)
            {
                List<Action1<WssChangeMediaParametersResponse>> receivers;
                if (_changeResponseReceivers.TryGetValue(streamId, out receivers))
                {
                    receivers.Remove(action);
                    if (receivers.Count == 0)
                    {
                        _changeResponseReceivers.TryRemove(streamId);
                        _changeResponseReceiversHash.TryRemove(streamId);
                    }
                    else
                    {
                        _changeResponseReceiversHash.AddOrUpdate(streamId, receivers.ToArray());
                    }
                }
            }
        }

        /// <summary>
        /// Same dispatch as for media change requests, over the response receiver map.
        /// </summary>
        protected void RaiseMediaChangeResponse(string streamId, WssChangeMediaParametersResponse response)
        {
            Action1<WssChangeMediaParametersResponse>[] someReceivers = null;
            if (_changeResponseReceiversHash.TryGetValue(streamId, out someReceivers))
            {
                if (someReceivers != null)
                {
                    foreach (var receiver in someReceivers)
                    {
                        if (receiver != null)
                        {
                            ManagedThread.Dispatch(() =>
                            {
                                try
                                {
                                    receiver(response);
                                }
                                catch (Exception ex)
                                {
                                    _log.Error("Exception dispatching signalling message.", ex);
                                }
                            });
                        }
                    }
                }
            }
        }
        
        /// <summary>
        /// Gets or creates the counters for the stream, then adds the message's ByteCount and one
        /// message. Example: messages of 100 and 50 bytes on stream 3 give BytesReceived(3) = 150
        /// and MessagesReceived(3) = 2. The AtomicLong created before each lookup is replaced by
        /// the out value either way.
        /// </summary>
        protected void TrackStats(int streamId, WebSocketReceiveArgs receiveArgs)
        {
            var bytes = new AtomicLong();
            if(!bytesReceivedPerStream.TryGetValue(streamId, out bytes))
            {
                bytes = new AtomicLong();
                bytesReceivedPerStream.TryAdd(streamId, bytes);
            }
            bytes.Add(receiveArgs.ByteCount);

            var messages = new AtomicLong();
            if (!messagesReceivedPerStream.TryGetValue(streamId, out messages))
            {
                messages = new AtomicLong();
                messagesReceivedPerStream.TryAdd(streamId, messages);
            }
            messages.Increment();
        }

        /// <summary>
        /// Returns 0 for a stream never seen; MessagesReceived below does the same.
        /// </summary>
        public Int64 BytesReceived(int streamId)
        {
            var bytes = new AtomicLong();
            if (bytesReceivedPerStream.TryGetValue(streamId, out bytes))
            {
                return bytes.Value;
            }
            return 0;
        }

        public Int64 MessagesReceived(int streamId)
        {
            var messages = new AtomicLong();
            if (messagesReceivedPerStream.TryGetValue(streamId, out messages))
            {
                return messages.Value;
            }
            return 0;
        }

        /// <summary>
        /// Copies _depacketizer to a local so a Close on another thread cannot null it between the
        /// check and the call. Stats are counted for every packet, whatever its type, before
        /// routing.
        /// </summary>
        protected void OnReceived(WebSocketReceiveArgs receiveArgs)
        {
            var depacketizer = _depacketizer;
            if (depacketizer != null)
            {
                var packet = depacketizer.ProcessBytes(receiveArgs.BinaryMessage);
                
                TrackStats(packet.StreamId, receiveArgs);
                   
                // Stream-keyed events use the decimal string of the numeric stream id, so
                // receivers must register with that form, e.g. stream 7 as "7". State updates and
                // signalling messages are routed by the connection id carried in the packet
                // instead.
                if (packet.PacketType == WssPacketType.WssMediaPacket) {
                    var frame = (WssMediaPacket) packet;

                    RaiseEncodedFrameReceived(frame.StreamId.ToString(), frame);
                  
                } else if (packet.PacketType == WssPacketType.KeyFrameRequest) {
                    RaiseKeyFrameRequestReceived(packet.StreamId.ToString());

                } else if (packet.PacketType == WssPacketType.ConnectionStateUpdate) {
                    var state = (WssConnectionStateUpdate) packet;
                    RaiseConnectionStateUpdate(state.ConnectionId, state.State);

                } else if (packet.PacketType == WssPacketType.SignallingMessage) {
                    var message = (WssSignallingMessage) packet;
                    RaiseSignallingMessage(message.Message);

                } else if (packet.PacketType == WssPacketType.ChangeMediaParametersRequest) {
                    RaiseMediaChangeRequest(packet.StreamId.ToString(), (WssChangeMediaParametersRequest) packet);

                } else if (packet.PacketType == WssPacketType.ChangeMediaParametersResponse) {
                    RaiseMediaChangeResponse(packet.StreamId.ToString(), (WssChangeMediaParametersResponse) packet);

                } else {
                    // Packet types not listed here are logged and otherwise dropped.
                    _log.Warn($"Unexepcted packet type {packet.PacketType.ToString()}");
                }
            }
        }

        /// <summary>
        /// Subclasses decide how frames reach their receivers; WssDemuxer calls them directly on
        /// the receiving thread.
        /// </summary>
        protected abstract void RaiseEncodedFrameReceived(string streamId, WssMediaPacket frame);
    }
}
