/*
 * Wraps a Reliable.Channel in the public data channel API. The inner channel is either passed to
 * the internal constructor or created once a state lock arrives, and its receive and state events
 * are then wired to this object. Inner state changes map onto DataChannelState, and closing or
 * failing detaches the inner channel. Each send returns a promise that resolves after the inner
 * channel confirms the send and the length is recorded, or rejects when there is no inner channel.
 */
using VALMEBEX.BelneLio.Reliable;
using System;

namespace VALMEBEX.BelneLio {

    public class DataChannel : DataChannelBase<DataChannel> {

        /// <summary>
        /// Detaches every handler attached in AttachInnerEventListeners and drops the inner
        /// channel, after which sends reject with "Data channel is not ready."
        /// </summary>
        private void Clean() {
            this.InnerDataChannel.OnStateChange -= this.ProcessInnerChannelStateChange;
            this.InnerDataChannel.OnReceiveBinary -= this.RaiseDataBytes;
            this.InnerDataChannel.OnReceiveString -= this.RaiseDataString;
            this.InnerDataChannel = null;
        }

        internal Reliable.Channel InnerDataChannel { get; set; }

        public DataChannel(string label) : this(label, true) {
        }

        public DataChannel(string label, bool ordered) : this(label, ordered, string.Empty) {
        }

        public DataChannel(string label, bool ordered, string subprotocol)
            : base(label, ordered, subprotocol) {
        }

        internal DataChannel(string label, bool ordered, string subprotocol, bool internalChannel) : base(label, ordered, subprotocol, internalChannel) { }

        /// <summary>
        /// The internal flag comes from whether the inner channel's label starts with "fm/", and
        /// the given state lock is stored alongside the inner channel.
        /// </summary>
        internal DataChannel(Reliable.Channel innerChannel, object stateLock)
            : this(innerChannel.Label, innerChannel.Ordered, innerChannel.SubProtocol, innerChannel.Label.StartsWith("fm/")) {
            this.InnerDataChannel = innerChannel;
            this.StateLock = stateLock;
        }

        protected override void ProcessStateLockChange() {
            base.ProcessStateLockChange();
            // A channel built from an existing inner channel keeps it; otherwise the inner channel
            // is created here with the new state lock.
            if (this.InnerDataChannel == null) {
                this.InnerDataChannel = new Reliable.Channel(this.Label, this.Ordered, this.Subprotocol, this.StateLock);
            }
            AttachInnerEventListeners();
        }

        /// <summary>
        /// Each handler is removed before being added, so repeated state lock changes leave a
        /// single subscription per event.
        /// </summary>
        private void AttachInnerEventListeners() {
            InnerDataChannel.OnReceiveBinary -= RaiseDataBytes;
            InnerDataChannel.OnReceiveBinary += RaiseDataBytes;
            InnerDataChannel.OnReceiveString -= RaiseDataString;
            InnerDataChannel.OnReceiveString += RaiseDataString;
            InnerDataChannel.OnStateChange -= ProcessInnerChannelStateChange;
            InnerDataChannel.OnStateChange += ProcessInnerChannelStateChange;
        }

        protected override DataChannel Instance {
            get {
                return this;
            }
        }

        internal Future<object> SendDataMessage(DataMessage dataMessage) {
            var promise = new Promise<object>();

            var data = dataMessage.GetBytes();

            // The recorded length is the payload size, not the size of the serialized message: a
            // message carrying 10 bytes of DataBytes records 10, however long GetBytes output is;
            // a string message records the length Utf8.Encode returns.
            var length = 0;

            if (dataMessage.DataBytes != null) {
                length = dataMessage.DataBytes.Length;
            } else {
                length = Utf8.Encode(dataMessage.DataString).Length;
            }

            PromisedSendDataBytes(data, length, promise);

            return promise;
        }

        public override Future<object> SendDataString(string dataString) {
            var promise = new Promise<object>();

            PrepareAndSendMessage(dataString, promise);

            return promise;
        }

        public override Future<object> SendDataBytes(DataBuffer dataBytes) {
            var promise = new Promise<object>();

            PrepareAndSendMessage(dataBytes, promise);

            return promise;
        }

        internal override void PromisedSendDataString(string dataString, int dataLength, Promise<object> promise) {
            // The property is read once into a local so a concurrent Clean cannot null it between
            // the check and the send.
            Reliable.Channel c = InnerDataChannel;
            if (c != null) {
                c.SendString(dataString,
                    delegate () {
                        // The sent length is registered only in the success callback, before the
                        // promise resolves with the original string.
                        this.RegisterDataSent(dataLength);
                        promise.Resolve(dataString);
                    },
                    (Exception e) => promise.Reject(e)
                );
            } else {
                promise.Reject(new Exception("Data channel is not ready."));
            }
        }

        internal Action1<DataBuffer> OnDataSending { get; set; }

        internal override void PromisedSendDataBytes(DataBuffer dataBytes, int dataLength, Promise<object> promise) {
            // The OnDataSending hook sees the bytes before the channel check, so it runs even when
            // the send is then rejected.
            var onDataSending = OnDataSending;
            if (onDataSending != null) {
                onDataSending(dataBytes);
            }
            Reliable.Channel c = InnerDataChannel;
            if (c != null) {
                c.SendBytes(dataBytes,
                    delegate () {
                        this.RegisterDataSent(dataLength);
                        promise.Resolve(dataBytes);
                    },
                    (Exception e) => promise.Reject(e)
                );
            } else {
                promise.Reject(new Exception("Data channel is not ready."));
            }
        }

        /// <summary>
        /// Closed and Failed call Clean before SetState, so state handlers run with the inner
        /// channel already detached; an inner state not listed leaves the state unchanged.
        /// </summary>
        private void ProcessInnerChannelStateChange(Reliable.Channel channel) {
            ChannelState innerChannelState = channel.State;
            switch (innerChannelState) {
                case ChannelState.Opening:
                    this.SetState(DataChannelState.Connecting);
                    break;
                case ChannelState.Open:
                    this.SetState(DataChannelState.Connected);
                    break;
                case ChannelState.Closing:
                    this.SetState(DataChannelState.Closing);
                    break;
                case ChannelState.Closed:
                    Clean();
                    this.SetState(DataChannelState.Closed);
                    break;
                case ChannelState.Failed:
                    Clean();
                    this.SetState(DataChannelState.Failed);
                    break;
            }

        }

        /// <summary>
        /// Builds a snapshot from the current counters and state; each call returns a new object
        /// stamped with the current UTC time.
        /// </summary>
        internal DataChannelStats GetStats() {
            var dataChannelStats = new DataChannelStats
            {
                Id = Id,
                Timestamp = DateTime.UtcNow,
                Label = Label,
                Ordered = Ordered,
                Protocol = Subprotocol,
                State = State,
                MessagesSent = MessagesSent,
                MessagesReceived = MessagesReceived,
                BytesSent = BytesSent,
                BytesReceived = BytesReceived
            };
            return dataChannelStats;
        }
    }
}
