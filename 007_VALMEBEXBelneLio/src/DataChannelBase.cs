/*
 * Base for peer-to-peer data channels. It wraps application payloads in DataMessage frames on
 * send, parses them back on receive, and keeps per-channel message and byte counters. Derived
 * classes supply the actual transport through the abstract send methods, and the Instance property
 * used when raising events. Channel state lives in a DataChannelStateMachine guarded by a lock
 * object that an owning stream can replace. Each successful transition raises OnStateChange and
 * then calls the ProcessStateChange hook. The OnDataSent and OnDataReceived events let an owning
 * stream add each channel's traffic to its own totals.
 */
using System;
using System.Diagnostics;
using System.Text;

namespace VALMEBEX.BelneLio
{
    /// <summary>
    /// A data channel responsible for sending and
    /// receiving arbitrary data between peers.
    /// </summary>
    public abstract class DataChannelBase<TDataChannel> : Dynamic, IDataChannel<TDataChannel> where TDataChannel : DataChannelBase<TDataChannel>
    {
        private readonly ILog _Log = Log.GetLogger(typeof(DataChannel));
        /// <summary>
        /// Each instance gets its own generated ID at construction, exposed read-only through Id.
        /// </summary>
        private readonly string _Id = Utility.GenerateId();
        /// <summary>
        /// Lock object for state transitions. It is replaced through StateLock so a channel can
        /// share its owning stream's lock.
        /// </summary>
        private object _StateLock = new object();
        private DataChannelStateMachine _StateMachine;
        /// <summary>
        /// Atomic counters, so concurrent updates from the send and receive paths do not lose
        /// increments.
        /// </summary>
        private readonly AtomicLong _MessagesSent = new AtomicLong();
        private readonly AtomicLong _MessagesReceived = new AtomicLong();
        private readonly AtomicLong _BytesSent = new AtomicLong();
        private readonly AtomicLong _BytesReceived = new AtomicLong();

        /// <summary>
        /// Labels beginning with this prefix mark internal channels, and application channels may
        /// not use it.
        /// </summary>
        internal const string InternalLabelPrefix = "fm/";

        protected DataChannelBase(string label, bool ordered, string subprotocol, bool internalChannel)
        {
            UpdatePropertyValues(label, ordered, subprotocol, internalChannel);
        }

        protected DataChannelBase(string label, bool ordered, string subprotocol)
        {
            UpdatePropertyValues(label, ordered, subprotocol, false);
        }

        private void UpdatePropertyValues(
            string label,
            bool ordered,
            string subprotocol,
            bool internalChannel
        )
        {
            // Only application channels are checked, and internal callers pass true to allow
            // prefixed labels. For application channels the label must be non-null, since
            // StartsWith is called on it.
            if (!internalChannel)
            {
                if (IsInternalLabel(label))
                {
                    throw new Exception("Invalid channel label " +
                        label + ". Avoid labeling data channels with string starting with \"fm\"");
                }
            }
            Label = label;
            Ordered = ordered;
            Subprotocol = subprotocol;
            // Each construction starts a fresh state machine, so State reports the machine's
            // initial state until SetState succeeds.
            _StateMachine = new DataChannelStateMachine();
        }

        /// <summary>
        /// The concrete channel passed to OnStateChange handlers, so subscribers receive the
        /// derived type rather than the base.
        /// </summary>
        protected abstract TDataChannel Instance { get; }

        /// <summary>
        /// Sends a data string to the remote peer.
        /// </summary>
        /// <param name="dataString">The data string.</param>
        /// <returns></returns>
        public abstract Future<object> SendDataString(string dataString);

        /// <summary>
        /// Sends bytes to the remote peer.
        /// </summary>
        /// <param name="dataBytes">The bytes.</param>
        /// <returns></returns>
        public abstract Future<object> SendDataBytes(DataBuffer dataBytes);

        internal abstract void PromisedSendDataString(string dataString, int dataLength, Promise<object> promise);

        /// <summary>
        /// Called by both PrepareAndSendMessage overloads with the DataMessage-framed bytes.
        /// dataLength is the payload length before framing.
        /// </summary>
        internal abstract void PromisedSendDataBytes(DataBuffer dataBytes, int dataLength, Promise<object> promise);

        /// <summary>
        /// The ID.
        /// </summary>
        public string Id { get { return _Id; } }

        /// <summary>
        /// The stream ID.
        /// </summary>
        public string StreamId { get; internal set; }

        /// <summary>
        /// The connection ID.
        /// </summary>
        public string ConnectionId { get; internal set; }

        /// <summary>
        /// The label.
        /// </summary>
        public string Label { get; private set; }

        private bool IsInternalLabel(string label)
        {
            return label.StartsWith(DataChannelBase<TDataChannel>.InternalLabelPrefix);
        }

        /// <summary>
        /// Gets whether this channel is a BelneLio Internal channel.
        /// </summary>
        public bool IsInternal
        {
            get
            {
                var label = Label;
                // A null label counts as non-internal instead of reaching StartsWith.
                return label != null && IsInternalLabel(label);
            }
        }

        /// <summary>
        /// Indicates whether the channel was setup to be ordered.
        /// </summary>
        public bool Ordered { get; private set; }

        /// <summary>
        /// The subprotocol.
        /// </summary>
        public string Subprotocol { get; private set; }

        /// <summary>
        /// Invoked when data is received.
        /// </summary>
        public Action1<DataChannelReceiveArgs> OnReceive { get; set; }

        internal object StateLock
        {
            get
            {
                return _StateLock;
            }
            set
            {
                // Only an actual change of lock object reaches the hook, so reassigning the same
                // lock does nothing.
                if (_StateLock != value)
                {
                    _StateLock = value;
                    // Hook for derived classes, called after the new lock is stored.
                    ProcessStateLockChange();
                }
            }
        }

        protected virtual void ProcessStateLockChange()
        { }

        /// <summary>
        /// Invoked when the state changes.
        /// </summary>
        public event Action1<TDataChannel> OnStateChange;

        /// <summary>
        /// Terminating means only Closing, while IsTerminated covers Closed and Failed, so the two
        /// never overlap.
        /// </summary>
        public bool IsTerminating
        {
            get
            {
                return State == DataChannelState.Closing;
            }
        }

        public bool IsTerminated
        {
            get
            {
                return State == DataChannelState.Closed || State == DataChannelState.Failed;
            }
        }

        public bool IsTerminatingOrTerminated
        {
            get
            {
                return IsTerminating || IsTerminated;
            }
        }

        private void LogInvalidStateTransition(DataChannelState state)
        {
            if (Log.IsDebugEnabled)
            {
                Log.Debug($"Data channel {Id} ({Label}) state for stream {StreamId} for connection {ConnectionId} is currently {State.ToString().ToLower()}. Cannot transition to {state.ToString().ToLower()} state.");
            }
        }

        /// <summary>
        /// The state.
        /// </summary>
        public DataChannelState State
        {
            get
            {
                return _StateMachine.State;
            }
        }

        /// <summary>
        /// Returns true only when the state machine accepts the transition. A repeat of the current
        /// state, or Closing requested after the channel has already ended in Closed or Failed, is
        /// rejected quietly. Any other rejected transition is logged at debug level, and both kinds
        /// return false.
        /// </summary>
        internal bool SetState(DataChannelState state)
        {
            lock (StateLock)
            {
                if (!_StateMachine.Transition(state))
                {
                    if (state == State || (state == DataChannelState.Closing && (State == DataChannelState.Closed || State == DataChannelState.Failed)))
                    {
                        return false;
                    }

                    LogInvalidStateTransition(state);
                    return false;
                }

                // State already holds the new value here, so the connect timing is logged once, on
                // the transition into Connected.
                if (Log.IsDebugEnabled)
                {
                    if (State == DataChannelState.Connected)
                    {
                        Log.Debug($"Data channel {Id} ({Label} for stream {StreamId} for connection {ConnectionId} took {_StateMachine.LastStateMillis}ms to connect.");
                    }
                    Log.Debug($"Setting data channel {Id} ({Label}) state for stream {StreamId} for connection {ConnectionId} to {State.ToString().ToLower()}.");
                }
                // Event handlers run before the ProcessStateChange hook, and both run while the
                // state lock is held, so they see the new state before another transition can
                // start.
                RaiseStateChange();
                ProcessStateChange();
            }
            return true;
        }

        private void RaiseStateChange()
        {
            // Copying the delegate first keeps a concurrent unsubscribe from clearing it between
            // the null check and the call.
            var onStateChange = OnStateChange;
            if (onStateChange != null)
            {
                // Handler exceptions are logged and swallowed, so application code cannot stop
                // SetState from finishing and returning true.
                try
                {
                    onStateChange(Instance);
                }
                catch (Exception ex)
                {
                    Log.Error(string.Format("Exception occurred while raising state change to the application code for data stream {0}.", Id), ex);
                }
            }
        }

        protected virtual void ProcessStateChange()
        { }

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
        internal event Action1<int> OnDataSent;
        internal event Action1<int> OnDataReceived;

        /// <summary>
        /// The stream listener is notified before this channel's own counters move. Each call
        /// counts one message and dataLength bytes.
        /// </summary>
        protected void RegisterDataSent(int dataLength)
        {
            var onDataSent = OnDataSent;
            if (onDataSent != null)
            {
                onDataSent(dataLength);
            }
            _MessagesSent.Increment();
            _BytesSent.Add(dataLength);
        }

        protected void RegisterDataReceived(int dataLength)
        {
            var onDataReceived = OnDataReceived;
            if (onDataReceived != null)
            {
                onDataReceived(dataLength);
            }
            _MessagesReceived.Increment();
            _BytesReceived.Add(dataLength);
        }

        /// <summary>
        /// Turns a remote connection ID from a received message into an object that
        /// DataChannelReceiveArgs later casts to ConnectionInfo. The owning stream assigns it.
        /// </summary>
        internal Function1<string, Object> GetRemoteConnectionInfo { get; set; }

        protected void RaiseDataBytes(DataBuffer dataBytes)
        {
            // A null parse result is logged and the data is dropped without being counted or
            // delivered.
            var dataMessage = DataMessage.ParseBytes(dataBytes);

            if (dataMessage != null)
            {
                // Register bytes. Need to mirror the way they were written on the other side
                if (dataMessage.DataBytes != null)
                {
                    RegisterDataReceived(dataMessage.DataBytes.Length);
                }
                else
                {
                    // String payloads count as their UTF-8 byte length, matching
                    // PrepareAndSendMessage(string). For example "héllo" counts 6 bytes, not 5.
                    RegisterDataReceived(Utf8.Encode(dataMessage.DataString).Length);
                }

                // Create data channel receive args
                var args = new DataChannelReceiveArgs
                {
                    DataString = dataMessage.DataString,
                    DataBytes = dataMessage.DataBytes,
                    DataMessage = dataMessage
                };

                var getRemoteConnectionInfo = GetRemoteConnectionInfo;
                var remoteConnectionId = dataMessage.RemoteConnectionId;
                // Remote info is attached only when a resolver is set and the message carries a
                // remote connection ID. Otherwise RemoteConnectionInfo stays null.
                if (getRemoteConnectionInfo != null && remoteConnectionId != null)
                {
                    args.SetRemoteConnectionInfo(getRemoteConnectionInfo(remoteConnectionId));
                }

                // Invoke application-defined onReceive callback
                var onReceive = OnReceive;
                if (onReceive != null)
                {
                    onReceive(args);
                }
            }
            else
            {
                Log.Error("DataChannelBase.RaiseDataBytes: Could not parse received bytes as data message.");
            }
        }

        /// <summary>
        /// Unframed strings are counted as received traffic but never reach OnReceive; they are
        /// logged and discarded.
        /// </summary>
        protected void RaiseDataString(string dataString)
        {
            RegisterDataReceived(Utf8.Encode(dataString).Length);

            _Log.Error($"Discarding unexpected string on data channel with label '{Label}' for connection with ID '{ConnectionId}': {dataString}.");
        }

        internal void PrepareAndSendMessage(DataBuffer buffer, Promise<object> promise)
        {
            // The length is captured before wrapping, so counters see payload bytes rather than
            // the framed message's size.
            var dataLength = buffer.Length;
            var message = new DataMessage(buffer);
            // The local variable now points at the framed bytes, so what gets sent is not the
            // caller's buffer.
            buffer = message.GetBytes();

            PromisedSendDataBytes(buffer, dataLength, promise);
        }

        internal void PrepareAndSendMessage(string msg, Promise<object> promise)
        {
            // Uses the same UTF-8 byte count as the receive side, so sent and received totals
            // agree for string messages.
            var dataLength = Utf8.Encode(msg).Length;
            var message = new DataMessage(msg);
            var buffer = message.GetBytes();

            PromisedSendDataBytes(buffer, dataLength, promise);
        }

        /// <summary>
        /// Builds a new snapshot on each read, so later changes to the channel do not alter a
        /// returned object.
        /// </summary>
        public DataChannelInfo Info
        {
            get
            {
                return new DataChannelInfo
                {
                    Id = Id,
                    Label = Label,
                    Ordered = Ordered,
                    Subprotocol = Subprotocol,
                };
            }
        }
    }
}
