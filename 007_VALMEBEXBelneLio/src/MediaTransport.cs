using VALMEBEX.BelneLio;

namespace VALMEBEX.BelneLio
{
    /// <summary>
    /// Capable of exchanging media frames with a peer.
    /// </summary>
    internal abstract class MediaTransport<TFrame, TBuffer, TBufferCollection, TFormat, TFormatCollection> :
        IMediaTransport
        where TFrame : MediaFrame<TBuffer, TBufferCollection, TFormat, TFrame>
        where TBuffer : MediaBuffer<TFormat, TBuffer>
        where TBufferCollection : MediaBufferCollection<TBuffer, TBufferCollection, TFormat>
        where TFormat : MediaFormat<TFormat>
        where TFormatCollection : MediaFormatCollection<TFormat, TFormatCollection>
    {
        #region Declarations

        /// <summary>
        /// Returned when the frame sends successfully.
        /// </summary>
        public static int SendFrameSuccess { get { return 0; } } // no error
        /// <summary>
        /// Returned when the media transport has not started.
        /// </summary>
        public static int SendFrameErrorNotStarted { get { return -1; } } // -1
        /// <summary>
        /// Returned when the encryption context is missing.
        /// </summary>
        public static int SendFrameErrorNoEncryptionContext { get { return -2; } } // -2
        /// <summary>
        /// Returned when no buffers exist on the frame.
        /// </summary>
        public static int SendFrameErrorNoBuffers { get { return -3; } } // -3
        /// <summary>
        /// Returned when no buffers in the frame were packetized properly.
        /// </summary>
        public static int SendFrameErrorNoPacketizedBuffers { get { return -4; } }
        /// <summary>
        /// Returned when encryption failed.
        /// </summary>
        public static int SendFrameErrorEncryptionFailed { get { return -5; } }
        /// <summary>
        /// Returned when there is no synchronization source.
        /// </summary>
        public static int SendFrameErrorNoSynchronizationSource { get { return -6; } }
        /// <summary>
        /// Returned when there are no RTP headers.
        /// </summary>
        public static int SendFrameErrorMissingRtpHeaders { get { return -7; } }
        /// <summary>
        /// Returned when the payload type is unknown.
        /// </summary>
        public static int SendFrameErrorUnknownPayloadType { get { return -8; } }
        /// <summary>
        /// Returned when the RTP header is malformed.
        /// </summary>
        public static int SendFrameErrorMalformedRtpHeader { get { return -9; } }
        /// <summary>
        /// Returned when FEC fails.
        /// </summary>
        public static int SendFrameErrorFecFailure { get { return -10; } }
        /// <summary>
        /// Returned when no timestamp is set.
        /// </summary>
        public static int SendFrameErrorNoTimestamp { get { return -11; } }
        /// <summary>
        /// Returned when the synchronization source is unknown.
        /// </summary>
        public static int SendFrameErrorUnknownSynchronizationSource { get { return -12; } }
        /// <summary>
        /// Returned when the sender is rate limited.
        /// </summary>
        public static int SendFrameErrorRateLimited { get { return -13; } }

        #endregion

        #region Local

        /// <summary>
        /// These flags mark sends that are in flight. Stop polls them before calling DoStop.
        /// </summary>
        volatile bool _SendingFrame = false;
        volatile bool _ResendingPacket = false;
        volatile bool _SendingControlFrame = false;
        volatile bool _SendingControlFrameResponse = false;
        private string _Id = Utility.GenerateId();
        private VALMEBEX.BelneLio.Rtp.Parameters<TFormat, TFormatCollection> _Parameters;
        protected MediaTransportState _State = MediaTransportState.New;
        private VALMEBEX.BelneLio.Rtp.ExtensionParameters _ExtensionParameters = new VALMEBEX.BelneLio.Rtp.ExtensionParameters();

        #endregion

        #region Shared

        protected object _Lock;

        /// <summary>
        /// Initializes a new instance of the MediaTransport class.
        /// </summary>
        /// <param name="lockObject">The object to lock upon when performing synchronized actions.</param>
        public MediaTransport(object lockObject)
        {
            _Lock = lockObject;
        }

        public string ConnectionId { get; set; }

        /// <summary>
        /// The type of stream this transport is handling.
        /// </summary>
        public StreamType MediaStreamType { get; set; }

        /// <summary>
        /// The identifier of the stream this transport is handling.
        /// </summary>
        public string StreamId { get; set; }

        /// <summary>
        /// Indicates the stream is going to start.
        /// </summary>
        public bool Start()
        {
            // Start is refused while the transport is Started or Starting, and then returns false.
            // A Failed, New or Stopped transport can be started again.
            lock (_Lock)
            {
                if (_State != MediaTransportState.Started &&
                    _State != MediaTransportState.Starting)
                {
                    RaiseStateChange(MediaTransportState.Starting);
                    if (DoStart())
                    {
                        RaiseStateChange(MediaTransportState.Started);
                        return true;
                    }
                    else
                    {
                        // A false from DoStart leaves the transport in Failed, not in Starting.
                        RaiseStateChange(MediaTransportState.Failed);
                    }
                }
                return false;
            }
        }

        /// <summary>
        /// Indicates the stream is going to stop.
        /// </summary>
        public bool Stop()
        {
            lock (_Lock)
            {
                if (_State == MediaTransportState.Started)
                {
                    RaiseStateChange(MediaTransportState.Stopping);
                }
                else
                {
                    return false;
                }
            }

            // The wait happens outside the lock so other locked operations are not blocked. Sends
            // do not take the lock, so the flags are the only way to know a send is still running.
            // The flags are polled every 10 ms.
            while (_SendingFrame || _SendingControlFrame || _SendingControlFrameResponse || _ResendingPacket)
            {
                ManagedThread.Sleep(10);
            }

            // get a lock and call DoStop to give subclasses a chance to
            // deallocate or unregister. then transition to 'Stopped'
            lock (_Lock)
            {

                try
                {
                    if (DoStop())
                    {
                        Log.Debug($"MediaTransport {Id} shut down gracefully.");
                        return true;
                    }
                    else
                    {
                        Log.Debug($"MediaTransport {Id} requires force shut down.");
                        return false;
                    }
                }
                finally
                {
                    // Stopped is raised even if DoStop returns false or throws. The return value
                    // only tells a graceful stop from a forced one.
                    RaiseStateChange(MediaTransportState.Stopped);
                }
            }
        }

        public abstract bool DoStart();
        public abstract bool DoStop();

        #endregion

        #region Initialized Events

        /// <summary>
        /// Raised when the state has changed.
        /// </summary>
        public event Action1<IMediaTransport> OnStateChange;

        #endregion

        #region Protocol Events

        /// <summary>
        /// Raised when this Media Transport receives a frame.
        /// </summary>
        public event Action1<TFrame> OnReceiveFrame;
        /// <summary>
        /// Raised when this Media Transport receives a control frame.
        /// </summary>
        public event Action1<MediaControlFrame[]> OnReceiveControlFrames;
        /// <summary>
        /// Raised when this Media Transport receives a control frame response.
        /// </summary>
        public event Action1<MediaControlFrame[]> OnReceiveControlFrameResponses;

        #endregion

        #region IMediaTransport

        /// <summary>
        /// Media Transport identifier
        /// </summary>
        public string Id { get { return _Id; } }

        /// <summary>
        /// Current Media Transport state
        /// </summary>
        public MediaTransportState State { get { return _State; } }

        public VALMEBEX.BelneLio.Rtp.IParameters Parameters { get { return _Parameters; } }

        /// <summary>
        /// Returns the same object as Parameters, exposed through its format interface. Both are
        /// null until SetParameters is called.
        /// </summary>
        public VALMEBEX.BelneLio.Rtp.IFormatParameters<TFormat> FormatParameters { get { return _Parameters; } }

        public void SetParameters(VALMEBEX.BelneLio.Rtp.Parameters<TFormat, TFormatCollection> parameters)
        {
            _Parameters = parameters;
        }

        public VALMEBEX.BelneLio.Rtp.IExtensionParameters ExtensionParameters { get { return _ExtensionParameters; } }

        /// <summary>
        /// Sends a frame to a peer.
        /// </summary>
        /// <param name="frame">The frame.</param>
        public int SendFrame(TFrame frame)
        {
            // The flag is set before the state is checked again. Either Stop sees the flag and
            // waits, or this send sees Stopping and skips DoSendFrame. If the recheck fails, the
            // call returns SendFrameErrorNotStarted.
            if (_State == MediaTransportState.Started)
            {
                _SendingFrame = true;
                try
                {
                    if (_State == MediaTransportState.Started)
                    {
                        return DoSendFrame(frame);
                    }
                }
                finally
                {
                    _SendingFrame = false;
                }
            }

            return SendFrameErrorNotStarted;
        }

        /// <summary>
        /// Receives a frame from a peer.
        /// </summary>
        /// <param name="frame">The frame.</param>
        protected virtual void ReceiveFrame(TFrame frame)
        {
            // Handler exceptions are not caught here and propagate to the caller of ReceiveFrame.
            var handler = OnReceiveFrame;
            if (handler != null)
            {
                handler(frame);
            }
        }
        /// <summary>
        /// Sends control frames to a peer.
        /// </summary>
        /// <param name="controlFrames">An array of control frames.</param>
        /// <param name="frameSystemTimestamp">A frame system timestamp used to calculate SR LSR.</param>
        /// <returns>A result indicating success or an error code.</returns>
        public int SendControlFrames(MediaControlFrame[] controlFrames, long frameSystemTimestamp)
        {
            // Uses the same set-flag-then-recheck pattern as SendFrame. The result is
            // SendFrameErrorNotStarted unless the transport is still Started.
            if (_State == MediaTransportState.Started)
            {
                _SendingControlFrame = true;
                try
                {
                    if (_State == MediaTransportState.Started)
                    {
                        return DoSendControlFrames(controlFrames, frameSystemTimestamp);
                    }
                }
                finally
                {
                    _SendingControlFrame = false;
                }
            }

            return SendFrameErrorNotStarted;
        }
        /// <summary>
        /// Receives control frames from a peer.
        /// </summary>
        /// <param name="controlFrames">An array of control frames.</param>
        protected virtual void ReceiveControlFrames(MediaControlFrame[] controlFrames)
        {
            var handler = OnReceiveControlFrames;
            if (handler != null)
            {
                handler(controlFrames);
            }
        }
        /// <summary>
        /// Sends control frame responses to a peer.
        /// </summary>
        /// <param name="controlFrameResponses">An array of control frame responses.</param>
        /// <returns>A result indicating success or an error code.</returns>
        public int SendControlFrameResponses(MediaControlFrame[] controlFrameResponses)
        {
            // Uses the same set-flag-then-recheck pattern as SendFrame.
            if (_State == MediaTransportState.Started)
            {
                _SendingControlFrameResponse = true;
                try
                {
                    if (_State == MediaTransportState.Started)
                    {
                        return DoSendControlFrameResponses(controlFrameResponses);
                    }
                }
                finally
                {
                    _SendingControlFrameResponse = false;
                }
            }

            return SendFrameErrorNotStarted;
        }
        /// <summary>
        /// Receives control frame responses from a peer.
        /// </summary>
        /// <param name="controlFrameResponses">An array of control frame responses.</param>
        protected virtual void RaiseControlFrameResponses(MediaControlFrame[] controlFrameResponses)
        {
            var handler = OnReceiveControlFrameResponses;
            if (handler != null)
            {
                handler(controlFrameResponses);
            }
        }

        public abstract int DoSendFrame(TFrame frame);
        public abstract int DoSendControlFrames(MediaControlFrame[] controlFrames, long frameSystemTimestamp);
        public abstract int DoSendControlFrameResponses(MediaControlFrame[] controlFrameResponses);

        #endregion

        public bool HasRemoteSynchronizationSource(long synchronizationSource)
        {
            // Returns false until parameters have been set.
            return Parameters != null && Parameters.HasRemoteSynchronizationSource(synchronizationSource);
        }

        protected void RaiseStateChange(MediaTransportState state)
        {
            // The state is written before the handlers run, so handlers that read State see the
            // new value.
            _State = state;

            var handler = OnStateChange;

            if (handler != null)
            {
                handler(this);
            }
        }
    }
}
