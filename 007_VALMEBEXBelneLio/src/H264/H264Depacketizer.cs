/*
 * Turns incoming H.264 RTP payloads into video frames by supplying H.264-specific pieces to the
 * generic video depacketizer base class. Each packet payload becomes a Fragment, key-frame
 * detection goes to Utility.IsKeyFrame, and each completed frame has its last buffer passed
 * through Utility.TrimAud before the base class raises it. The constructors differ only in how the
 * input format is built. Each one calls Initialize afterwards, which reads the packetization mode
 * back out of the resulting InputFormat.
 */
namespace VALMEBEX.BelneLio.H264 {
    public class Depacketizer : VideoDepacketizer<Fragment> {

        public override string Label {
            get {
                return "H.264 Depacketizer";
            }
        }

        public int PacketizationMode { get; private set; }

        public Depacketizer() : base(new Format(ProfileLevelId.Default, VALMEBEX.BelneLio.H264.PacketizationMode.Default)) {
            Initialize();
        }

        public Depacketizer(int packetizationMode) : base(new Format(ProfileLevelId.Default, packetizationMode)) {
            Initialize();
        }

        public Depacketizer(string profile, string level, int packetizationMode) : base(new Format(profile, level, packetizationMode)) {
            Initialize();
        }

        public Depacketizer(ProfileLevelId profileLevelId, int packetizationMode) : base(new Format(profileLevelId, packetizationMode)) {
            Initialize();
        }

        public Depacketizer(IVideoOutput input) : base(input) {
            Initialize();
        }

        /// <summary>
        /// Runs after the base constructor, so InputFormat is already set. A packetization mode
        /// string that does not parse as an integer falls back to single-NAL mode (0).
        /// </summary>
        private void Initialize() {
            var packetizationMode = 0;
            if (!ParseAssistant.TryParseIntegerValue(InputFormat.PacketizationMode, out packetizationMode)) {
                packetizationMode = VALMEBEX.BelneLio.H264.PacketizationMode.SingleNal;
            }
            PacketizationMode = packetizationMode;
        }

        protected override Fragment DoCreateFragment(RtpPacketHeader header, DataBuffer dataBuffer) {
            return new Fragment(header, dataBuffer);
        }

        protected override bool IsKeyFrame(DataBuffer inputBuffer) {
            return Utility.IsKeyFrame(inputBuffer);
        }

        protected override void RaiseFrame(VideoFrame frame) {
            var headerBuffer = frame.LastBuffer;
            if (headerBuffer != null && headerBuffer.DataBuffer != null) {
                headerBuffer.DataBuffer = Utility.TrimAud(headerBuffer.DataBuffer);
            }
            base.RaiseFrame(frame);
        }

        protected override void DoDestroy() { }

    }
}
