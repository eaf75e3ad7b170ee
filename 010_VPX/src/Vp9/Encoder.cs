/*
 * Binds the shared encoder to VP9 with a VP9 output format, and adjusts the default configuration
 * after base construction.
 */
namespace VALMEBEX.BelneLio.Vp9
{
    public class Encoder : Vpx.Encoder
    {
        public override string Label
        {
            get
            {
                return "VP9 Encoder";
            }
        }

        public override Vpx.Codec Codec
        {
            get
            {
                return Vpx.Codec.Vp9;
            }
        }

        public Encoder() : base(new Format())
        {
            // CodecConfig returns a copy, so the CPU setting takes effect only through
            // SetCodecConfig. Its return code is ignored, so the defaults stay in place if the
            // native side rejects it.
            var config = CodecConfig;
            config.Cpu = 7;
            SetCodecConfig(config);
        }

        public Encoder(IVideoOutput input) : this()
        {
            AddInput(input);
        }

        protected override bool IsKeyFrame(DataBuffer buffer)
        {
            return Utility.IsKeyFrame(buffer);
        }
    }
}
