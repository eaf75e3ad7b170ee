/*
 * Binds the shared decoder to the VP9 codec with a VP9 input format and supplies its log label.
 */
namespace VALMEBEX.BelneLio.Vp9
{
    public class Decoder : Vpx.Decoder
    {
        public override string Label
        {
            get
            {
                return "VP9 Decoder";
            }
        }

        public override Vpx.Codec Codec
        {
            get
            {
                return Vpx.Codec.Vp9;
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
