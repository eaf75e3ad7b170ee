namespace VALMEBEX.BelneLio.Sdp.Ice {
    /// <summary>
    /// ICE option tag type.
    /// </summary>
    public abstract class OptionTag {

        /// <summary>
        /// Trickle.
        /// </summary>
        public static string Trickle {
            get {
                return "trickle";
            }
        }

        /// <summary>
        /// Type.
        /// </summary>
        public OptionTagType Type {
            get;
            protected set;
        }

        /// <summary>
        /// Parse ICE options tag.
        /// </summary>
        /// <param name="tagString">Option tag string.</param>
        public static OptionTag Parse(string tagString) {
            // The match on 'trickle' is exact and case-sensitive. Every other token becomes an
            // UnknownIceOptionTag holding the raw text, including an empty token from doubled
            // spaces.
            if (tagString == Trickle) {
                return new TrickleIceOptionTag();
            } else {
                return new UnknownIceOptionTag(tagString);
            }
        }

        protected OptionTag() {
        }

        /// <summary>
        /// Abstract so that each tag type supplies the token that OptionsAttribute writes.
        /// </summary>
        public abstract override string ToString();
    }
}
