/*
 * Writes VP8 frames into an IVF file. DoWriteHeader lays down a 32-byte header whose width,
 * height, rate and frame count are zero placeholders. DoWrite appends each frame as a 4-byte size,
 * an 8-byte timestamp and the frame bytes. DoUpdateHeader patches the placeholders in place at
 * offsets 12, 14, 16 and 24. Frames are refused until the first key frame arrives, because width
 * and height are only read from a key frame.
 */
using System;

namespace VALMEBEX.BelneLio.Ivf {
    public class VideoRecorder : VALMEBEX.BelneLio.VideoRecorder {
        private const int _TicksPerMillisecond = 10000;
        private int _FrameCount;
        private int _Width;
        private int _Height;
        private int _ClockRate;
        private volatile bool _KeyFrameWritten;

        public VideoRecorder(string path) : base(path) {
            
        }

        /// <summary>
        /// The field sizes add up to the declared 32-byte header: 4 signature, 2 version, 2 length,
        /// 4 FourCC, 2+2 size, 4+4 rate, 4 count and 4 unused. This places width at 12, height at
        /// 14, the rate numerator at 16 and the count at 24.
        /// </summary>
        protected override void DoWriteHeader() {
            FileStream.Write(System.Text.Encoding.UTF8.GetBytes("DKIF")); // Header
            FileStream.Write16(0);                                       // Version
            FileStream.Write16(32);                                      // Header Length
            FileStream.Write(System.Text.Encoding.UTF8.GetBytes("VP80")); // Four CC
            FileStream.Write16(0);                                       // Width
            FileStream.Write16(0);                                       // Height
            FileStream.Write32(0);                                       // Frame Rate Numerator
            FileStream.Write32(1);                                       // Frame Rate Base
            FileStream.Write32(0);                                       // Frame Count
            FileStream.Write32(0);                                       // Unused
        }

        protected override void DoUpdateHeader() {
            FileStream.Write16To(12, _Width);
            FileStream.Write16To(14, _Height);
            FileStream.Write32To(16, _ClockRate);
            FileStream.Write32To(24, _FrameCount);
        }

        /// <summary>
        /// Returns false for each frame before the first key frame, which the sink answers with a
        /// PLI request. After that, every frame is written and counted.
        /// </summary>
        protected override bool DoWrite(VideoBuffer buffer, long presentationTimestamp) {
            if (!_KeyFrameWritten && Vp8.Utility.IsKeyFrame(buffer.DataBuffers[0])) {
                _ClockRate = buffer.Format.ClockRate;
                _Width = Vp8.Utility.DeriveWidth(buffer.DataBuffers[0]);
                _Height = Vp8.Utility.DeriveHeight(buffer.DataBuffers[0]);
                _KeyFrameWritten = true;
            }
            DataBuffer dataBuffer = buffer.DataBuffer;
            if (_KeyFrameWritten) {
                FileStream.Write32(dataBuffer.Length); // Frame Size
                FileStream.Write64(presentationTimestamp); // Presentation Timestamp
                FileStream.Write(dataBuffer.Data, dataBuffer.Index, dataBuffer.Length);
                _FrameCount++;
                return true;
            }
            return false;
        }
    }
}
