/*
 * Describes the H.264 video format for the VideoFormat base class: a fixed bitrate range of 100 to
 * 100000, and constructors that forward profile, level and packetization mode. Constructors
 * without a clock rate use 90000, the standard RTP clock for video. CreateInstance builds a
 * default Format for the base class.
 */
namespace VALMEBEX.BelneLio.H264 {
    public class Format : VideoFormat {

        public override int MinBitrate {
            get {
                return 100;
            }
        }

        public override int MaxBitrate {
            get {
                return 100000;
            }
        }

        public Format() : base(VideoFormat.H264Name) { }
        public Format(int clockRate) : base(VideoFormat.H264Name, clockRate) { }
        /// <summary>
        /// The packetization mode is passed as its decimal string, so 1 becomes "1".
        /// Depacketizer.Initialize parses that string back from InputFormat.PacketizationMode.
        /// </summary>
        public Format(int clockRate, int packetizationMode) : base(VideoFormat.H264Name, clockRate, packetizationMode.ToString()) { }
        public Format(int clockRate, ProfileLevelId profileLevelId, int packetizationMode) : base(VideoFormat.H264Name, clockRate, profileLevelId.Profile, profileLevelId.Level, packetizationMode.ToString()) { }
        public Format(int clockRate, string profile, string level, int packetizationMode) : base(VideoFormat.H264Name, clockRate, profile, level, packetizationMode.ToString()) { }
        public Format(ProfileLevelId profileLevelId) : base(VideoFormat.H264Name, 90000, profileLevelId.Profile, profileLevelId.Level) { }
        public Format(ProfileLevelId profileLevelId, int packetizationMode) : base(VideoFormat.H264Name, 90000, profileLevelId.Profile, profileLevelId.Level, packetizationMode.ToString()) { }
        public Format(string profile, string level, int packetizationMode) : base(VideoFormat.H264Name, 90000, profile, level, packetizationMode.ToString()) { }

        protected override VideoFormat CreateInstance() {
            return new Format();
        }
    }
}
