namespace VALMEBEX.BelneLio
{
    /// <summary>
    /// An RTCP reference picture selection indication feedback frame.
    /// </summary>
    public class RpsiControlFrame : PayloadSpecificControlFrame
    {
        /// <summary>
        /// The FeedbackMessageType byte to use for the corresponding RTCP payload.
        /// </summary>
        public static byte FeedbackMessageTypeByte
        {
            get
            {
                // This is the feedback message type for reference picture selection indication
                // within payload-specific RTCP feedback, and it is handed to the base constructor.
                return 3;
            }
        }
        public Rpsi ReferencePictureSelectionIndication { get; set; }

        /// <summary>
        /// Initializes a new instance of the <see cref="T:VALMEBEX.BelneLio.RpsiControlFrame"/> class.
        /// </summary>
        public RpsiControlFrame() : base(FeedbackMessageTypeByte)
        {
        }
    }
}
