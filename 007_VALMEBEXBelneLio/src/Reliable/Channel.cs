/*
 * Implements one reliable data channel on a single stream of an inner SCTP transport. A channel
 * starts New. Either Open sends a DCEP open request and waits in Opening for the peer's
 * acknowledgement, or an incoming open request makes RespondToOpenRequest reply and move to Open.
 * SendBytes and SendString feed a dispatch queue, built on first use, whose callback calls
 * DoSendBytes. DoSendBytes holds messages while the channel is New, and the handshake flushes
 * them. ReceiveSctpMessage maps incoming payload protocol numbers to string or binary events and
 * routes handshake messages. The state lock comes from the constructor and is shared with the
 * owner.
 */
using System;
using System.Collections.Generic;
using System.Text;
using VALMEBEX.BelneLio.Sctp;
using VALMEBEX.BelneLio.Reliable.Rtc;

namespace VALMEBEX.BelneLio.Reliable
{
    /// <summary>
    /// Priority values for the open request. DcepDataChannelOpen starts from Normal (256), and only
    /// a parsed request carries another value.
    /// </summary>
    internal class ChannelPriority
    {
        public const short BelowNormal = 128;

        public const short Normal = 256;

        public const short High = 512;

        public const short ExtraHigh = 1024;
    }

    internal class Channel
    {
        /// <summary>
        /// Sentinel stream id (-1) for a channel whose stream has not been assigned. The
        /// constructor starts every channel with it, and Open and RespondToOpenRequest restamp
        /// buffered messages with the real id before sending them.
        /// </summary>
        public static int Unset = -1;

        /// <summary>
        /// Lock supplied by the constructor and shared with the owning transport, so channel state
        /// changes and transport bookkeeping are serialized on one monitor. C# monitors are
        /// reentrant, so the transport's state handler can take the lock again from inside a state
        /// change.
        /// </summary>
        private object _Lock;

        /// <summary>
        /// Created on first send by SetupDispatchQueue and destroyed by Close. It is guarded by
        /// _DispatchQueueLock rather than _Lock.
        /// </summary>
        private DispatchQueue<SendMessageArgs> _DispatchQueue;

        public int InnerTransportStreamId { get; internal set; }

        public string Label { get; private set; }

        public bool Ordered { get; internal set; }

        public string SubProtocol { get; internal set; }

        /// <summary>
        /// Only the two fully reliable kinds are reported. A partial reliability type received in
        /// an open request is reduced to the Ordered flag by RespondToOpenRequest.
        /// </summary>
        internal ChannelType Type {
            get {
                if (Ordered) return ChannelType.Reliable;
                else return ChannelType.ReliableUnordered;
            }
        }

        public Error Error { get; private set; }

        public VALMEBEX.BelneLio.Sctp.Transport InnerTransport { get; set; }

        private ChannelState _State = ChannelState.New;
        public ChannelState State {
            get {
                return _State;
            }

            // Setting the current value again does nothing, so OnStateChange fires only on real
            // transitions. The event is raised while _Lock is still held, so handlers run under
            // the shared lock.
            private set {
                lock (_Lock)
                {
                    if (value != this.State)
                    {
                        _State = value;
                        RaiseStateChange();
                    }
                }
            }
        }

        private void RaiseStateChange() {
            var action = OnStateChange;
            if (action != null) {
                action(this);
            }
        }

        public event Action1<Channel> OnStateChange;

        /// <summary>
        /// Starts the handshake from this side. Only a New channel proceeds: it moves to Opening,
        /// sends the open request with the DCEP payload number, then flushes messages buffered
        /// while New. The channel stays in Opening until ProcessChannelOpenAck sees the peer's
        /// acknowledgement. A send error or exception moves it to Failed instead.
        /// </summary>
        public void Open() {
            Log.Debug(string.Format("Reliable Data: requesting to open channel {0}.", this.InnerTransportStreamId.ToString()));
            lock (_Lock)
            {
                if (!(this.State == ChannelState.New))
                {
                    Log.Error("Reliable Data: Attempting to open a channel that is not new.");
                    return;
                }

                this.State = ChannelState.Opening;
                var transport = this.InnerTransport;                
                var open = new DcepDataChannelOpen(this.Ordered ? ChannelType.Reliable : ChannelType.ReliableUnordered, this.Label, this.SubProtocol);
                // A missing or closed inner transport fails the channel at once instead of leaving
                // it in Opening.
                if (transport != null && !transport.IsClosed) {
                    var msg = new VALMEBEX.BelneLio.Sctp.Message(DataBuffer.Wrap(open.GetBytes()), this.InnerTransportStreamId);
                    // Handshake messages are sent ordered whatever the channel's own Ordered
                    // setting.
                    msg.Unordered = false;
                    msg.PayloadType = GetLongFromSctpPPI(SctpPayloadProtocolIdentifier.WebRtcDcep);
                    try
                    {
                        var error = transport.SendData(msg);
                        foreach (var message in _OutgoingBuffer)
                        {
                            // Messages buffered while New were built with the stream id current
                            // then, possibly Unset (-1), so each is restamped before sending.
                            message.StreamId = this.InnerTransportStreamId;
                            // Sending is not stopped on error. A later non-null error replaces an
                            // earlier one, while a later null keeps it, so the recorded error is
                            // the last one seen.
                            error = transport.SendData(message) ?? error;
                        }
                        _OutgoingBuffer.Clear();
                        if (error != null)
                        {
                            this.Error = error;
                            this.State = ChannelState.Failed;
                        }
                        
                    }
                    catch (Exception ex)
                    {
                        this.Error = new Error(ErrorCode.ReliableDataChannelOpenError, ex);
                        this.State = ChannelState.Failed;
                    }
                }
                else {
                    var message = "Reliable Data: Inner Sctp transport is either not initialized or is closed";
                    this.Error = new Error(ErrorCode.ReliableDataChannelOpenError, new Exception(message));
                    this.State = ChannelState.Failed;
                }
            }
        }

        /// <summary>
        /// Answers a peer's open request on a channel still in New. It copies the requested
        /// ordering, label and subprotocol, sends the acknowledgement, flushes the buffered
        /// messages, and returns true once the channel is Open. Any other state, a send error or an
        /// exception sets Failed and returns false. An unknown channel type throws to the caller.
        /// </summary>
        internal bool RespondToOpenRequest(DcepDataChannelOpen channelOpenRequest)
        {
            lock (_Lock)
            {
                if (this.State != ChannelState.New)
                {
                    Log.Error(string.Format("Reliable Data: Received channel open request on channel {0}, which is not in the New state. Check channel ownership convention.", this.InnerTransportStreamId.ToString()));
                    this.State = ChannelState.Failed;
                    return false;
                }
                var type = channelOpenRequest.ChannelType;
                // Partial reliability kinds only decide ordering here. For example,
                // PartialReliableTimedUnordered gives Ordered = false.
                if (type == ChannelType.Reliable || type == ChannelType.PartialReliableREXMIT || type == ChannelType.PartialReliableTimed)
                {
                    this.Ordered = true;
                }
                else if (type == ChannelType.ReliableUnordered || type == ChannelType.PartialReliableREXMITUnordered || type == ChannelType.PartialReliableTimedUnordered)
                {
                    this.Ordered = false;
                }
                else {
                    throw new Exception(string.Format("Reliable Data: received open request for a channel of an unknown type {0}", type.ToString()));
                }
                this.SubProtocol = channelOpenRequest.SubProtocol;
                this.Label = channelOpenRequest.Label;
                Log.Debug(string.Format("Reliable Data: opening channel {0} on request.", this.InnerTransportStreamId.ToString()));

                var transport = this.InnerTransport;
                var open = new DcepDataChannelAck();
                if (transport != null) {
                    var msg = new VALMEBEX.BelneLio.Sctp.Message(DataBuffer.Wrap(open.GetBytes()), this.InnerTransportStreamId);
                    msg.Unordered = false;
                    msg.PayloadType = GetLongFromSctpPPI(SctpPayloadProtocolIdentifier.WebRtcDcep);
                    try
                    {
                        var error = transport.SendData(msg);
                        if (error != null)
                        {
                            this.Error = error;
                            this.State = ChannelState.Failed;
                            return false;
                        }
                        // Unlike Open, this flush stops at the first failing message and leaves
                        // the buffer uncleared.
                        foreach (var message in _OutgoingBuffer)
                        {
                            message.StreamId = this.InnerTransportStreamId;
                            error = transport.SendData(message);
                            if (error != null)
                            {
                                this.Error = error;
                                this.State = ChannelState.Failed;
                                return false;
                            }
                        }
                        _OutgoingBuffer.Clear();
                        // Passing through Opening first means listeners see the same Opening then
                        // Open sequence as on the requesting side.
                        this.State = ChannelState.Opening;
                        this.State = ChannelState.Open;
                    }
                    catch (Exception ex)
                    {
                        this.Error = new Error(ErrorCode.ReliableDataChannelOpenError, ex);
                        this.State = ChannelState.Failed;
                        return false;
                    }
                }
                else
                {
                    var message = "Reliable Data: Inner Sctp transport is not initialized.";
                    Log.Error(message);
                    this.Error = new Error(ErrorCode.ReliableDataChannelOpenError, new Exception(message));
                    this.State = ChannelState.Failed;
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Completes a handshake started by Open. An acknowledgement in any state other than
        /// Opening is logged and ignored. A missing or closed transport moves the channel to Failed
        /// instead of Open.
        /// </summary>
        private void ProcessChannelOpenAck(DcepDataChannelAck ack)
        {
            VALMEBEX.BelneLio.Sctp.Transport transport = null;
            lock (_Lock)
            {
                if (this.State != ChannelState.Opening)
                {
                    Log.Error(string.Format("Reliable Data: Received channel open acknowledgement on channel {0}, but this channel is not in the channel requested state.", this.InnerTransportStreamId.ToString()));
                    return;
                }

                transport = this.InnerTransport;

                if (transport == null || transport.IsClosed)
                {
                    Log.Error(string.Format("Reliable Data: Inner Sctp transport is either not initialized or closed. Cannot process Channel Open Ack message on channel {0}.", this.InnerTransportStreamId.ToString()));
                    this.State = ChannelState.Failed;
                    return;
                }
                _OutgoingBuffer.Clear();

                this.State = ChannelState.Open;
                Log.Debug(string.Format("Reliable Data: remote party confirmed opening channel {0}.", this.InnerTransportStreamId.ToString()));
            }
        }
        
        /// <summary>
        /// Each step fires OnStateChange: first Closing, then Closed after the dispatch queue is
        /// destroyed. The two locks are taken one after the other, never nested.
        /// </summary>
        public void Close() {
            lock (_Lock) {
                this.State = ChannelState.Closing;
            }
            lock (_DispatchQueueLock) {
                if (_DispatchQueue != null)
                {
                    _DispatchQueue.Destroy();
                }
            }
            lock (_Lock) {
                this.State = ChannelState.Closed;              
            }
        }

        /// <summary>
        /// Send counters are updated by the dispatch queue callback and read through AtomicLong
        /// without taking _Lock.
        /// </summary>
        private AtomicLong _BytesSent = new AtomicLong();
        public long BytesSent
        {
            get
            {
                return _BytesSent.Value;
            }
        }

        private AtomicLong _MessagesSent = new AtomicLong();
        public long MessagesSent
        {
            get
            {
                return _MessagesSent.Value;
            }
        }

        private AtomicLong _BytesReceived = new AtomicLong();
        public long BytesReceived
        {
            get
            {
                return _BytesReceived.Value;
            }
        }

        private AtomicLong _MessagesReceived = new AtomicLong();
        public long MessagesReceived
        {
            get
            {
                return _MessagesReceived.Value;
            }
        }
        /// <summary>
        /// Messages sent while the channel is New. Open or RespondToOpenRequest flushes them in
        /// order once the handshake message has gone out.
        /// </summary>
        private List<VALMEBEX.BelneLio.Sctp.Message> _OutgoingBuffer = new List<VALMEBEX.BelneLio.Sctp.Message>();

        /// <summary>
        /// The stream id starts Unset. The owning transport assigns it and InnerTransport before
        /// the channel is opened.
        /// </summary>
        public Channel(string label, bool ordered, string subprotocol, object lockObj) {
            this.Label = label;
            this.Ordered = ordered;
            this.SubProtocol = subprotocol;
            this.InnerTransportStreamId = Channel.Unset;
            _Lock = lockObj;
        }

        private readonly object _DispatchQueueLock = new object();
        /// <summary>
        /// Double-checked creation: the unlocked null test skips the lock once the queue exists,
        /// and the second test under the lock stops two first senders from each building a queue.
        /// The callback sends one SendMessageArgs through DoSendBytes. On success it adds the
        /// payload length and one message to the counters. On failure it records the error, calls
        /// the caller's OnFailure with its exception and moves the channel to Failed.
        /// </summary>
        private void SetupDispatchQueue()
        {
            if (_DispatchQueue == null)
            {
                lock (_DispatchQueueLock)
                {
                    if (_DispatchQueue == null)
                    {
                        _DispatchQueue = new DispatchQueue<SendMessageArgs>((message) =>
                        {
                            var error = DoSendBytes(message.Buffer, message.Ppi, message.OnSuccess, message.OnFailure);
                            if (error == null)
                            {
                                _BytesSent.Add(message.Buffer.Length);
                                _MessagesSent.Increment();
                            }
                            else
                            {
                                this.Error = error;
                                var action = message.OnFailure;
                                if (action != null)
                                {
                                    action(error.Exception);
                                }
                                this.State = ChannelState.Failed;
                            }
                        });
                    }
                }
            }
        }

        public void SendBytes(DataBuffer buffer)
        {
            this.SendBytes(buffer, null, null);
        }

        /// <summary>
        /// A null or empty buffer is replaced by one zero byte tagged with the empty-binary payload
        /// number, which ReceiveSctpMessage on the far side turns back into an empty buffer. The
        /// actual send happens later in the dispatch queue callback, so send errors reach onFailure
        /// rather than this caller.
        /// </summary>
        public void SendBytes(DataBuffer buffer, Action0 onSuccess, Action1<Exception> onFailure)
        {
            long ppi;
            if (buffer == null || buffer.Length == 0)
            {
                ppi = GetLongFromSctpPPI(SctpPayloadProtocolIdentifier.WebRtcEmptyBinary);
                buffer = DataBuffer.Wrap(new byte[1]);
            }
            else
            {
                ppi = GetLongFromSctpPPI(SctpPayloadProtocolIdentifier.WebRtcBinary);
            }
            SetupDispatchQueue();
            _DispatchQueue.Enqueue(new SendMessageArgs(buffer, ppi, onSuccess, onFailure));
        }

        public void SendString(string message)
        {
            this.SendString(message, null, null);
        }

        /// <summary>
        /// Text follows the same scheme. Null and "" both become one zero byte with the
        /// empty-string payload number, so the receiver sees string.Empty. Other text is UTF-8
        /// encoded; for example, "hé" becomes 3 bytes.
        /// </summary>
        public void SendString(string message, Action0 onSuccess, Action1<Exception> onFailure)
        {
            DataBuffer buffer;
            long ppi;
            if (message == null || message.Length == 0) {
                buffer = DataBuffer.Wrap(new byte[1]);
                ppi = GetLongFromSctpPPI(SctpPayloadProtocolIdentifier.WebRtcEmptyString);
            }
            else {
                buffer = DataBuffer.Wrap(Utf8.Encode(message));
                ppi = GetLongFromSctpPPI(SctpPayloadProtocolIdentifier.WebRtcString);
            }
            SetupDispatchQueue();
            _DispatchQueue.Enqueue(new SendMessageArgs(buffer, ppi, onSuccess, onFailure));
        }

        /// <summary>
        /// Builds the SCTP message, then acts by state. New buffers it and reports success, so the
        /// queue callback counts it as sent. Opening sends it ordered, and Open sends it with the
        /// channel's ordering. Any other state returns a send error without sending. A null
        /// InnerTransport returns null with nothing sent. An exception from the transport becomes a
        /// send error carrying its message.
        /// </summary>
        private Error DoSendBytes(DataBuffer buffer, long ppi, Action0 onSuccess, Action1<Exception> onFailure)
        {
            var msg = new VALMEBEX.BelneLio.Sctp.Message(buffer, this.InnerTransportStreamId);
            msg.Unordered = !Ordered;
            msg.OnSuccess = onSuccess;
            msg.OnFailure = onFailure;
            msg.PayloadType = ppi;

            lock (_Lock)
            {
                if (this.State == ChannelState.New)
                {
                    _OutgoingBuffer.Add(msg);
                    // Buffered messages are forced ordered, as are messages sent during Opening
                    // below.
                    msg.Unordered = false;
                    return null;
                }
                else if (this.State == ChannelState.Opening)
                {
                    msg.Unordered = false;
                }
                else if (this.State != ChannelState.Open)
                {
                    var message = string.Format("Reliable Data: Attempting to send data on a channel in state {0}.", this.State.ToString());
                    Log.Error(string.Format(message));
                    return new Error(ErrorCode.ReliableDataChannelSendError, new Exception(message));
                }
            }

            try
            {
                var transport = this.InnerTransport;
                if (transport != null)
                {
                    var error = transport.SendData(msg);
                    if (error != null)
                    {
                        return error;
                    }
                }
                return null;
            }
            catch (Exception ex)
            {
                var message = string.Format("Reliable Data: could not send data: {0}", ex.Message);
                Log.Error(string.Format(message));
                return new Error(ErrorCode.ReliableDataChannelSendError, new Exception(message));
            }
        }

        /// <summary>
        /// Payload numbers outside the five known ones throw from GetPpiFromLong before the try, so
        /// that exception reaches the caller instead of this method's log.
        /// </summary>
        public void ReceiveSctpMessage(VALMEBEX.BelneLio.Sctp.Message msg)
        {
            var ppi = GetPpiFromLong(msg.PayloadType);

            try
            {
                // Any non-DCEP payload is delivered whatever the channel state, including before
                // the handshake completes. DCEP payloads reach the handshake branch only while the
                // channel is not Open; on an Open channel they throw and are logged.
                if (this.State == ChannelState.Open || ppi != SctpPayloadProtocolIdentifier.WebRtcDcep)
                {


                    string stringMessage = null;
                    DataBuffer binaryMessage = null;

                    if (ppi == SctpPayloadProtocolIdentifier.WebRtcEmptyString)
                    {
                        stringMessage = string.Empty;
                        // The single placeholder byte of an empty message counts as one received
                        // byte, matching what the sender put on the wire.
                        _BytesReceived.Add(1);
                    }
                    else if (ppi == SctpPayloadProtocolIdentifier.WebRtcString)
                    {
                        stringMessage = msg.Payload.ReadUtf8String(0);
                        _BytesReceived.Add(msg.Payload.Length);
                    }
                    else if (ppi == SctpPayloadProtocolIdentifier.WebRtcEmptyBinary)
                    {
                        binaryMessage = DataBuffer.Wrap(new byte[0]);
                        _BytesReceived.Add(1);
                    }
                    else if (ppi == SctpPayloadProtocolIdentifier.WebRtcBinary)
                    {
                        binaryMessage = msg.Payload;
                        _BytesReceived.Add(msg.Payload.Length);
                    }
                    else if (ppi == SctpPayloadProtocolIdentifier.WebRtcDcep)
                    {
                        throw new Exception("Reliable Data: received a WebRTC dcep message on an open channel. This scenario is not supported.");
                    }
                    else {
                        throw new Exception("Reliable Data: received a reliable data message of an unknown type.");
                    }

                    // Counts every delivered data message, empty ones included.
                    _MessagesReceived.Increment();

                    if (stringMessage != null)
                    {
                        RaiseReceiveString(stringMessage);
                    }
                    else if (binaryMessage != null)
                    {
                        RaiseReceiveBinary(binaryMessage);
                    }
                }
                else if (ppi == SctpPayloadProtocolIdentifier.WebRtcDcep)
                {
                    // If the channel is still opening (i.e., not yet in the Open state during the three-way handshake), commands can still be received.
                    var parsed = DcepMessage.ParseBytes(msg.Payload);
                    // A null parse means byte 0 was neither the open nor the acknowledgement type,
                    // or the open request was malformed.
                    if (parsed == null)
                    {
                        throw new Exception("Reliable Data: received an invalid WebRTC message");
                    }
                    if (parsed.MessageType == DcepMessageType.DataChannelOpen)
                    {
                        try
                        {
                            // Exceptions from the handler, such as an unknown channel type, are
                            // logged here and do not reach the outer catch.
                            this.RespondToOpenRequest((DcepDataChannelOpen)parsed);
                        }
                        catch (Exception ex)
                        {
                            Log.Error(string.Format("Reliable Data: could not process incoming channel open request: {0}", ex.Message));
                        }
                    }
                    else if (parsed.MessageType == DcepMessageType.DataChannelAck)
                    {
                        try
                        {
                            this.ProcessChannelOpenAck((DcepDataChannelAck)parsed);
                        }
                        catch (Exception ex)
                        {
                            Log.Error(string.Format("Reliable Data: could not process incoming channel open acknowledgement: {0}", ex.Message));
                        }
                    }
                    else {
                        throw new Exception("Reliable Data: received an invalid WebRTC message.");
                    }
                   
                }
            }
            catch (Exception ex)
            {
                Log.Error("Reliable Data: Could not process new data.", ex);
            }
        }

        public event Action1<Exception> OnError;

        public event Action1<DataBuffer> OnReceiveBinary;

        public event Action1<string> OnReceiveString;

        private void RaiseError(Exception exception)
        {
            var action = OnError;
            if (action != null)
            {
                action(exception);
            }
        }

        private void RaiseReceiveBinary(DataBuffer buffer)
        {
            var action = OnReceiveBinary;
            if (action != null)
            {
                action(buffer);
            }
        }

        private void RaiseReceiveString(string msg)
        {
            var action = OnReceiveString;
            if (action != null)
            {
                action(msg);
            }
        }

        /// <summary>
        /// Converts a payload type to the number carried in the SCTP message's PayloadType.
        /// GetPpiFromLong is its exact inverse, so a value added to one must be added to the other.
        /// Any type outside the five throws.
        /// </summary>
        internal static long GetLongFromSctpPPI(SctpPayloadProtocolIdentifier ppi)
        {
            if (ppi == SctpPayloadProtocolIdentifier.WebRtcBinary)
            {
                return 53;
            }
            else if (ppi == SctpPayloadProtocolIdentifier.WebRtcDcep)
            {
                return 50;
            }
            else if (ppi == SctpPayloadProtocolIdentifier.WebRtcEmptyBinary)
            {
                return 57;
            }
            else if (ppi == SctpPayloadProtocolIdentifier.WebRtcEmptyString)
            {
                return 56;
            }
            else if (ppi == SctpPayloadProtocolIdentifier.WebRtcString)
            {
                return 51;
            }
            else {
                throw new Exception("Reliable Data: Unknown SCTP WebRTC ppi");
            }
        }

        /// <summary>
        /// Inverse of GetLongFromSctpPPI; for example, 51 gives WebRtcString and 57 gives
        /// WebRtcEmptyBinary. Unknown numbers throw.
        /// </summary>
        internal static SctpPayloadProtocolIdentifier GetPpiFromLong(long num) {
            if (num == 53)
            {
                return SctpPayloadProtocolIdentifier.WebRtcBinary;
            }
            else if (num == 50)
            {
                return SctpPayloadProtocolIdentifier.WebRtcDcep;
            }
            else if (num == 57)
            {
                return SctpPayloadProtocolIdentifier.WebRtcEmptyBinary;
            }
            else if (num == 56)
            {
                return SctpPayloadProtocolIdentifier.WebRtcEmptyString;
            }
            else if (num == 51)
            {
                return SctpPayloadProtocolIdentifier.WebRtcString;
            }
            else {
                throw new Exception("Reliable Data: Unknown SCTP WebRTC ppi");
            }
        }
    }
}
