namespace VALMEBEX.BelneLio.H264 {
    /// <summary>
    /// Type values are the low five bits of a NAL header byte. Values not listed here map to
    /// Unknown.
    /// </summary>
    class NaluType
    {
        // Define the values we support for this packetizer
        public const int Unknown = 0;
        public const int Slice = 1;
        public const int Idr = 5;
        public const int Sei = 6;
        public const int Sps = 7;
        public const int Pps = 8;
        public const int Aud = 9;
        public const int StapA = 24;
        public const int StapB = 25;
        public const int Mtap16 = 26;
        public const int Mtap24 = 27;
        public const int FuA = 28;
        public const int FuB = 29;

        public static int GetNaluType(int type) {
            // The mask drops the F and NRI bits. For example, header byte 0x65 gives 5 (Idr).
            switch (type & 0b1_1111) {
                case Idr:
                    return Idr;
                case Pps:
                    return Pps;
                case Sei:
                    return Sei;
                case Slice:
                    return Slice;
                case Sps:
                    return Sps;
                case StapA:
                    return StapA;
                case StapB:
                    return StapB;
                case Mtap16:
                    return Mtap16;
                case Mtap24:
                    return Mtap24;
                case FuA:
                    return FuA;
                case FuB:
                    return FuA;
                default:
                    return Unknown;
            }
        }

        // a single NAL unit has a type of 1-23
        // after that we are no longer dealing with single NAL units
        // which means we can't simply assume the stream of NAL units
        // provided are contiguous or belong to a single frame.
        public static bool IsSingleNalu(int type) {
            // GetNaluType maps unrecognised values to 0, so they pass this check and are treated
            // as a single NAL unit.
            return type >= 0 && type < 23;
        }
    }
}
