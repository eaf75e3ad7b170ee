/*
 * Option tag for trickle ICE, typed as Trickle and rendered as the OptionTag.Trickle text.
 */
namespace VALMEBEX.BelneLio.Sdp.Ice
{
    public class TrickleIceOptionTag : OptionTag
    {
        public TrickleIceOptionTag()
        {
            Type = OptionTagType.Trickle;
        }

        public override string ToString()
        {
            return OptionTag.Trickle;
        }
    }
}
