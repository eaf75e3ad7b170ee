namespace VALMEBEX.BelneLio
{
    /// <summary>
    /// Buffer lengths are counts of packets, and 0 is the lower bound. The default constructor uses
    /// 1000 for both.
    /// </summary>
    public class NackConfig
    {
        int _SendBufferLength = 0;
        int _ReceiveBufferLength = 0;

        /// <summary>
        /// Create a new NACK buffer configuration object
        /// </summary>
        public NackConfig() : this(1000, 1000) { }

        /// <summary>
        /// Create a new NACK buffer configuration object rto control the send 
        /// </summary>
        /// <param name="sendBufferLength">Maximum packets to be buffered for send.</param>
        /// <param name="receiveBufferLength">Maximum packets to be buffered for receiving.</param>
        public NackConfig(int sendBufferLength, int receiveBufferLength)
        {
            SendBufferLength = sendBufferLength;
            ReceiveBufferLength = receiveBufferLength;
        }

        /// <summary>
        /// Disable the NACK send buffer and retransmits. When this is enabled, retransmits will not
        /// will not be available to any remote party.
        /// </summary>
        public bool DisableBuffering { get; internal set; }

        /// <summary>
        /// The maximum number of outgoing packets that will be buffered. Any retransmit requests 
        /// for packets outside this window will not be processed.
        /// </summary>
        public int SendBufferLength
        {
            get
            {
                return _SendBufferLength;
            }
            set
            {
                // Negative values are clamped to 0. For example, -5 is stored as 0.
                _SendBufferLength = MathAssistant.Max(value, 0);
            }
        }

        /// <summary>
        /// The maximum number of incoming packets that will be buffered. Any late-arriving packets
        /// outside this window will not be delivered to the consumer of this MediaTransport.
        /// </summary>
        public int ReceiveBufferLength
        {
            get
            {
                return _ReceiveBufferLength;
            }
            set
            {
                _ReceiveBufferLength = MathAssistant.Max(value, 0);
            }
        }
    }
}
