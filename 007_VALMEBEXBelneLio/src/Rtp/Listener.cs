/*
 * Receives inbound RTP and RTCP packets for one audio or video transport and passes each to the
 * OnReceiveRtp or OnReceiveRtcp subscribers. Incoming packets are queued on dispatch queues that
 * DispatchReceiveRtp and DispatchReceiveRtcp drain. Each queue's backlog is tracked in footprint
 * units against a cap that Start sets. Start and Stop change the state under a lock shared with
 * the caller, and Stop waits for both queues to drain before destroying them. Once stopped, the
 * listener cannot be started again.
 */
using System;
using System.Linq;

namespace VALMEBEX.BelneLio.Rtp
{
    class Listener
    {
        private static readonly ILog _Log = Log.GetLogger(typeof(Listener));
        /// <summary>
        /// When false, packets skip the queues and are dispatched synchronously on the calling
        /// thread.
        /// </summary>
        private static readonly bool _UseDispatchQueues = true;

        private readonly string _Id = Utility.GenerateId();

        /// <summary>
        /// Supplied by the constructor's caller, so state changes are serialized with whatever else
        /// that caller guards with the same object.
        /// </summary>
        private object _Lock;
        private IDispatchQueue<InboundRtp> _ReceiveRtpDispatchQueue;
        private IDispatchQueue<InboundRtcp> _ReceiveRtcpDispatchQueue;

        /// <summary>
        /// A value of -1 means no cap; it stays -1 until Start runs, so packets arriving earlier
        /// are always queued.
        /// </summary>
        private int _MaxRtpDispatchQueueBuffered;
        private int _MaxRtcpDispatchQueueBuffered;

        /// <summary>
        /// Running totals of queued footprint, added on enqueue and subtracted on dispatch; atomic
        /// because enqueue and dispatch may run on different threads.
        /// </summary>
        private AtomicInteger _RtpDispatchQueueBuffered;
        private AtomicInteger _RtcpDispatchQueueBuffered;

        private MediaTransportState _State = MediaTransportState.New;
        public string Id
        {
            get { return _Id; }
        }
        public MediaTransportState State
        {
            get { return _State; }
        }
        public StreamType StreamType { get; private set; }
        public IMediaTransport MediaTransport { get; private set; }
        public event Action1<InboundRtp> OnReceiveRtp;
        public event Action1<InboundRtcp> OnReceiveRtcp;
        public event Action1<Listener> OnStateChange;

        /// <summary>
        /// Registers this listener on the transport before Initialize sets the remaining fields.
        /// </summary>
        public Listener(object lockObject, VideoTransport videoTransport)
        {
            StreamType = StreamType.Video;
            videoTransport.Listener = this;
            Initialize(lockObject, videoTransport);
        }

        public Listener(object lockObject, AudioTransport audioTransport)
        {
            StreamType = StreamType.Audio;
            audioTransport.Listener = this;
            Initialize(lockObject, audioTransport);
        }

        private void Initialize(object lockObject, IMediaTransport mediaTransport)
        {
            _Lock = lockObject;
            MediaTransport = mediaTransport;

            _MaxRtpDispatchQueueBuffered = -1;
            _MaxRtcpDispatchQueueBuffered = -1;
            _RtpDispatchQueueBuffered = new AtomicInteger();
            _RtcpDispatchQueueBuffered = new AtomicInteger();
            _ReceiveRtpDispatchQueue = new DispatchQueue<InboundRtp>(DispatchReceiveRtp);
            _ReceiveRtcpDispatchQueue = new DispatchQueue<InboundRtcp>(DispatchReceiveRtcp);
        }

        /// <summary>
        /// Returns false if already started or stopped, so a stopped listener cannot restart.
        /// </summary>
        public bool Start(int receiveBufferSize)
        {
            // -1 selects the default of 65536; smaller values are raised to 2048, so Start(1000)
            // gives a cap of 2048.
            if (receiveBufferSize == -1)
            {
                receiveBufferSize = 1024 * 64;
            }

            // don't allow receiving buffer size to be less than 2K
            receiveBufferSize = MathAssistant.Max(1024 * 2, receiveBufferSize);

            lock (_Lock)
            {
                if (_State == MediaTransportState.Started ||
                    _State == MediaTransportState.Stopped)
                {
                    return false;
                }

                // RTP and RTCP get separate caps of the same size.
                _MaxRtpDispatchQueueBuffered = receiveBufferSize;  
                _MaxRtcpDispatchQueueBuffered = receiveBufferSize;

                _State = MediaTransportState.Started;

                // The handler runs while the shared lock is held.
                Action1<Listener> onStateChange = OnStateChange;
                if (onStateChange != null)
                {
                    onStateChange(this);
                }
            }
            return true;
        }

        /// <summary>
        /// A second Stop returns false without repeating the drain and teardown.
        /// </summary>
        public bool Stop()
        {
            lock (_Lock)
            {
                if (_State == MediaTransportState.Stopped)
                {
                    return false;
                }

                _State = MediaTransportState.Stopped;

                Action1<Listener> onStateChange = OnStateChange;
                if (onStateChange != null)
                {
                    onStateChange(this);
                }
            }

            // Waiting happens outside the lock, so dispatch callbacks that take the same lock can
            // finish rather than deadlock.
            DispatchQueue<InboundRtp> rtpDispatchQueue = _ReceiveRtpDispatchQueue as DispatchQueue<InboundRtp>;
            if (rtpDispatchQueue != null)
            {
                rtpDispatchQueue.WaitForDrain();
            }

            DispatchQueue<InboundRtcp> rtcpDispatchQueue = _ReceiveRtcpDispatchQueue as DispatchQueue<InboundRtcp>;
            if (rtcpDispatchQueue != null)
            {
                rtcpDispatchQueue.WaitForDrain();
            }

            // Destroy runs only after both queues have drained, so no queued packet is lost with
            // its buffer still kept.
            _ReceiveRtpDispatchQueue.Destroy();
            _ReceiveRtcpDispatchQueue.Destroy();

            _Log.Debug(Id, "Listener stopped.");

            MediaTransport = null;

            return true;
        }

        internal void ProcessRtp(InboundRtp rtp)
        {
            // This Keep is matched by exactly one Free: in the drop branch below, or in the
            // dispatch method's finally block.
            rtp.Buffer.Keep();

            if (_UseDispatchQueues)
            {
                var maxBuffered = _MaxRtpDispatchQueueBuffered;
                // A packet is dropped when it would bring the backlog to the cap or above. For
                // example, with 60000 queued, a 6000 footprint and a cap of 65536, the total of
                // 66000 is not below 65536, so the packet is dropped.
                if (maxBuffered == -1 || _RtpDispatchQueueBuffered.Value + rtp.Footprint < maxBuffered)
                {
                    _RtpDispatchQueueBuffered.Add(rtp.Footprint);
                    _ReceiveRtpDispatchQueue.Enqueue(rtp);
                }
                else
                {
                    if (_Log.IsVerboseEnabled)
                    {
                        _Log.Verbose(string.Format("Discarding inbound RTP packet with payload type {0} in {1} stream due to slow inbound media processing.", rtp.Header.PayloadType.ToString(), StreamType.ToString()));
                    }
                    // Releases the Keep taken above, because a dropped packet never reaches
                    // dispatch.
                    rtp.Buffer.Free();
                }
            }
            else
            {
                DispatchReceiveRtp(rtp);
            }
        }

        internal void ProcessRtcp(InboundRtcp rtcp)
        {
            // Every frame buffer is kept, because each one is freed separately on drop or after
            // dispatch.
            foreach (var frame in rtcp.Frames)
            {
                frame.DataBuffer.Keep();
            }

            if(_UseDispatchQueues)
            {
                var maxBuffered = _MaxRtcpDispatchQueueBuffered;
                // Uses the same cap rule as ProcessRtp, with RTCP's own counter.
                if (maxBuffered == -1 || _RtcpDispatchQueueBuffered.Value + rtcp.Footprint < maxBuffered)
                {
                    _RtcpDispatchQueueBuffered.Add(rtcp.Footprint);
                    _ReceiveRtcpDispatchQueue.Enqueue(rtcp);
                }
                else
                {
                    if (_Log.IsVerboseEnabled)
                    {
                        foreach (var frame in rtcp.Frames)
                        {
                            _Log.Verbose(string.Format("Discarding inbound RTCP packet with payload type {0} in {1} stream due to slow inbound media processing.", frame.PayloadType.ToString(), StreamType.ToString()));
                        }
                    }
                    // Frees each frame buffer, matching the per-frame Keep at entry.
                    foreach (var frame in rtcp.Frames)
                    {
                        frame.DataBuffer.Free();
                    }
                }
            }
            else
            {
                DispatchReceiveRtcp(rtcp);
            }
        }

        private void DispatchReceiveRtp(InboundRtp rtp)
        {
            try
            {
                // Subtracting before the handler runs frees queue budget even if the handler
                // throws.
                _RtpDispatchQueueBuffered.Subtract(rtp.Footprint);

                Action1<InboundRtp> onReceiveRtp = OnReceiveRtp;
                if (onReceiveRtp != null)
                {
                    onReceiveRtp(rtp);
                }
            }
            finally
            {
                // The finally block frees the buffer whether or not a handler is attached or
                // throws.
                DataBuffer rtpBuffer = rtp.Buffer;
                if (rtpBuffer != null)
                {
                    rtpBuffer.Free();
                }
            }
        }

        private void DispatchReceiveRtcp(InboundRtcp rtcp)
        {
            try
            {
                _RtcpDispatchQueueBuffered.Subtract(rtcp.Footprint);

                Action1<InboundRtcp> onReceiveRtcp = OnReceiveRtcp;
                if (onReceiveRtcp != null)
                {
                    onReceiveRtcp(rtcp);
                }
            }
            finally
            {
                // Frees each frame's buffer, matching the per-frame Keep taken in ProcessRtcp.
                foreach (var frame in rtcp.Frames)
                {
                    DataBuffer controlBuffer = frame.DataBuffer;
                    if (controlBuffer != null)
                    {
                        controlBuffer.Free();
                    }
                }
            }
        }
    }
}
