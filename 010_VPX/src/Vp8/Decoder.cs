/*
 * Binds the shared decoder to the VP8 codec with a VP8 input format and supplies its log label.
 */
namespace VALMEBEX.BelneLio.Vp8
{
    public class Decoder : Vpx.Decoder
    {
        public override string Label
        {
            get
            {
                return "VP8 Decoder";
            }
        }

        public override Vpx.Codec Codec
        {
            get
            {
                return Vpx.Codec.Vp8;
            }
        }

        public Decoder() : base(new Format())
        {
        }

        /// <summary>
        /// Chains to the parameterless constructor, so the codec is set before the upstream source
        /// is attached.
        /// </summary>
        public Decoder(IVideoOutput input) : this()
        {
            AddInput(input);
        }

        protected override bool IsKeyFrame(DataBuffer dataBuffer)
        {
            return Utility.IsKeyFrame(dataBuffer);
        }
    }
}
