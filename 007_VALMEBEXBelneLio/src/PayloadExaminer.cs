/*
 * Classifies a received packet by its first byte, and pairs a frame rate pipe with an image scale
 * pipe.
 */
namespace VALMEBEX.BelneLio
{
    using System;

    internal class PayloadExaminer
    {
        public static PayloadType ObtainPayloadType(DataBuffer buffer)
        {
            if (buffer == null)
                return PayloadType.Unknown;
            // Ranges: 0–3 Stun, 16–19 ZRtp, 20–63 Dtls, 64–79 Turn, 128–191 Rtp, everything else
            // Unknown; a first byte of 128 gives Rtp, and 100 gives Unknown.
            var firstByte = buffer.Read8(0);
            if (firstByte <= 3)
                return PayloadType.Stun;
            if (firstByte >= 16 && firstByte <= 19)
                return PayloadType.ZRtp;
            if (firstByte >= 20 && firstByte <= 63)
                return PayloadType.Dtls;
            if (firstByte >= 64 && firstByte <= 79)
                return PayloadType.Turn;
            if (firstByte >= 128 && firstByte <= 191)
                return PayloadType.Rtp;
            return PayloadType.Unknown;
        }
    }

    internal class ConverterControllerPair
    {
        public FrameRatePipe Controller { get; set; }
        public ImageScalePipe Converter { get; set; }
    }
}
