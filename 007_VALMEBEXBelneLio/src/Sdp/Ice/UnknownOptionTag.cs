/*
 * Keeps an unrecognised option tag's raw text, so ToString writes it back exactly as it was given.
 */
namespace VALMEBEX.BelneLio.Sdp.Ice
{
    public class UnknownIceOptionTag : OptionTag
    {
        public string TagString { get; private set; }

        public UnknownIceOptionTag(string tagString)
        {
            Type = OptionTagType.Unknown;
            TagString = tagString;
        }

        public override string ToString()
        {
            return TagString;
        }
    }
}
