/*
 * Binds the shared encoder to VP8 with a VP8 output format and the default configuration; the
 * keyframe test used for logging delegates to the VP8 utility.
 */
namespace VALMEBEX.BelneLio.Vp8
{
    public class Encoder : Vpx.Encoder
    {
        public override string Label
        {
            get
            {
                return "VP8 Encoder";
            }
        }

        public override Vpx.Codec Codec
        {
            get
            {
                return Vpx.Codec.Vp8;
            }
        }

        public Encoder() : base(new Format())
        {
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
