/*
 * Wraps a native VP8 or VP9 encoder as a pipeline stage that turns I420 frames into compressed
 * buffers. It keeps its own copy of the current EncoderConfig, and that copy changes only when the
 * native side accepts a new config through SetCodecConfig. Quality is a 0-to-1 view of that
 * config's maximum quantizer. Before each encode, the native bitrate is brought in line with the
 * target output bitrate. Each encoded buffer is raised downstream and then freed.
 */
namespace VALMEBEX.BelneLio.Vpx
{
    public abstract class Encoder : VideoEncoder
    {
        private EncoderConfig _Config;
        private Native _Encoder;

        public abstract Codec Codec { get; }

        protected abstract bool IsKeyFrame(DataBuffer buffer);

        public EncoderConfig CodecConfig
        {
            get
            {
                // A copy is returned, so edits to it have no effect until the caller passes it
                // back to SetCodecConfig.
                return _Config.DeepCopy();
            }
        }

        public override bool ForceKeyFrame
        {
            get
            {
                return _Encoder.ForceKeyFrame;
            }
            set
            {
                _Encoder.ForceKeyFrame = value;
            }
        }

        public double Quality
        {
            get
            {
                // Inverse of the setter: a maximum quantizer of 47 gives 1 - 16/32 = 0.5, 31 gives
                // 1 and 63 gives 0.
                return 1 - ((_Config.MaxQuantizer - 31) / 32d);
            }

            set
            {
                // Input is clamped to [0, 1]. For example, 0.5 gives 31 + (int)(0.5 * 32) = 47, 0
                // gives 63 and 1 gives 31; the cast truncates, so 0.99 gives 31 + 0 = 31.
                var quality = (value < 0) ? 0 : ((value > 1) ? 1 : value);
                var quantizer = 31 + ((int)((1 - quality) * 32));

                // The native config is pushed only when the quantizer actually changes, and a
                // rejection throws instead of returning the code.
                if (quantizer != _Config.MaxQuantizer)
                {
                    _Config.MaxQuantizer = quantizer;

                    if (SetCodecConfig(_Config) != 0)
                    {
                        throw new System.Exception($"Unable to update {Label} configuration.");
                    }
                }
            }
        }

        public Encoder(VideoFormat outputFormat) : base(VideoFormat.I420, outputFormat)
        {
            _Encoder = new Native(true);
            _Encoder.Codec = Codec;

            // set up default config
            _Config = new EncoderConfig();
            // The return code of this first configuration is not checked.
            SetCodecConfig(_Config);

            // Taken as 768 kbps, going by the units in the bitrate log message below.
            TargetBitrate = 768;
        }

        public int SetCodecConfig(EncoderConfig config)
        {
            var result = _Encoder.SetEncoderConfig(config.GetNativeConfig());
            // Only an accepted config is stored, and as a copy, so later edits to the caller's
            // instance do not change what CodecConfig reports.
            if (result == 0)
            {
                _Config = config.DeepCopy();
            }

            return result;
        }

        protected override void DoProcessFrame(VideoFrame frame, VideoBuffer inputBuffer)
        {
            var encoderBitrate = Bitrate;
            var targetBitrate = TargetOutputBitrate;

            // The native bitrate is updated at the next frame after the target changes. While
            // Bitrate is still 0, a target of 768 is applied without the log line; a later change
            // from 768 to 512 is logged and applied.
            if (targetBitrate > 0 && targetBitrate != encoderBitrate)
            {
                if (encoderBitrate > 0)
                {
                    Log.Debug(LogContext, string.Format("Changing {0} bitrate from {1}kbps to {2}kbps.", Label, encoderBitrate.ToString(), targetBitrate.ToString()));
                }
                _Encoder.Bitrate = targetBitrate;
                Bitrate = targetBitrate;
            }

            // The input is converted to planar layout before it is encoded.
            var encodedFrame = _Encoder.Encode(inputBuffer.ToPlanar(), OutputFormat);
            if (encodedFrame != null)
            {
                // The keyframe test only drives a log line; the frame is raised either way.
                if (IsKeyFrame(encodedFrame.DataBuffer))
                {
                    Log.Debug(LogContext, string.Format("{0} generated keyframe.", Label));
                }
                frame.AddBuffer(encodedFrame);
                RaiseFrame(frame);
                // Freed once RaiseFrame returns, so handlers must copy the data if they keep it.
                encodedFrame.DataBuffer.Free();
            }
        }

        protected override void DoDestroy()
        {
            _Encoder.Destroy();
            _Encoder = null;
        }
    }
}
