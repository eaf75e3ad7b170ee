/*
 * Wraps a native VP8 or VP9 decoder as a video pipeline stage that turns compressed input buffers
 * into I420 frames. Each processed frame is decoded and passed on with the decoded buffer
 * attached, and then that buffer is released. A keyframe request goes upstream while the native
 * side reports that it needs one. Subclasses choose the codec.
 */
namespace VALMEBEX.BelneLio.Vpx
{
    public abstract class Decoder : VideoDecoder
    {
        private Native _Decoder;

        public abstract Codec Codec { get; }

        public bool NeedsKeyFrame
        {
            get
            {
                return _Decoder.NeedsKeyFrame;
            }
            private set
            {
                _Decoder.NeedsKeyFrame = value;
            }
        }

        public Decoder(VideoFormat inputFormat) : base(inputFormat, VideoFormat.I420)
        {
            _Decoder = new Native(false);
            // Codec is read while the base constructor runs, before any subclass constructor body,
            // so an override must not depend on subclass fields; the shown overrides return
            // constants.
            _Decoder.Codec = Codec;
        }

        protected override void DoProcessFrame(VideoFrame frame, VideoBuffer inputBuffer)
        {
            base.DoProcessFrame(frame, inputBuffer);

            // When DelayDecode is set, nothing is decoded and no keyframe request is sent for this
            // frame.
            if (!DelayDecode)
            {
                var decodedFrame = _Decoder.Decode(inputBuffer, OutputFormat);
                // A null result means no picture came out of this input, so nothing is raised for
                // it.
                if (decodedFrame != null)
                {
                    frame.AddBuffer(decodedFrame);
                    RaiseFrame(frame);
                    // The decoded data is freed as soon as RaiseFrame returns, so downstream
                    // handlers that need it later must copy it.
                    decodedFrame.DataBuffer.Free();
                }

                // Checked after every input, whether or not a picture came out, so a request goes
                // out on each frame until the native decoder clears the flag.
                if (NeedsKeyFrame)
                {
                    SendKeyFrameRequest($"{Label} needs a keyframe.");
                }
            }
        }

        protected override void DoDestroy()
        {
            _Decoder.Destroy();
            // After this, DoProcessFrame and NeedsKeyFrame would throw NullReferenceException, so
            // the object must not be used again.
            _Decoder = null;
        }
    }
}
