/*
 * Keeps a list of ICE option tags and maps it to and from a space-separated attribute value.
 * FromAttributeValue turns each token into a tag through OptionTag.Parse, and GetAttributeValue
 * joins each tag's ToString with spaces. TrickleOptionSet adds the trickle tag to, or removes it
 * from, the same list that Tags exposes.
 */
using System.Collections.Generic;

namespace VALMEBEX.BelneLio.Sdp.Ice {
    /// <summary>
    /// ICE options attribute.
    /// </summary>
    public class OptionsAttribute : Attribute {
        private List<OptionTag> _Tags = new List<OptionTag>();

        /// <summary>
        /// Trickle option.
        /// </summary>
        public bool TrickleOptionSet {
            // Scans for any tag whose Type is Trickle, so it reports true whether the tag came
            // from parsing, from a constructor list or from the setter.
            get {
                foreach (OptionTag tag in Tags) {
                    if (tag.Type == OptionTagType.Trickle) {
                        return true;
                    }
                }

                return false;
            }
            // Setting true adds a trickle tag only when none is present, which keeps duplicates
            // out; setting false removes one trickle tag.
            set {
                if (value) {
                    foreach (OptionTag tag in Tags) {
                        if (tag.Type == OptionTagType.Trickle) {
                            return;
                        }
                    }

                    Tags.Add(new TrickleIceOptionTag());
                } else {
                    // The loop keeps the last trickle tag it sees, so only that one is removed
                    // when the list holds several; when none exists, trickleTag stays null and
                    // List.Remove just returns false.
                    OptionTag trickleTag = null;
                    foreach (OptionTag tag in Tags) {
                        if (tag.Type == OptionTagType.Trickle) {
                            trickleTag = tag;
                        }
                    }

                    Tags.Remove(trickleTag);
                }
            }
        }

        /// <summary>
        /// Tags.
        /// </summary>
        public List<OptionTag> Tags {
            get {
                return _Tags;
            }

            set {
                _Tags = value;
            }
        }

        private OptionsAttribute()
            : base() {

            AttributeType = AttributeType.IceOptionsAttribute;
            MultiplexingCategory = AttributeCategory.Normal;
        }

        /// <summary>
        /// Create a new ICE options attribute.
        /// </summary>
        /// <param name="tags">Tags.</param>
        public OptionsAttribute(List<OptionTag> tags)
            : this() {

            // A null list is replaced with an empty one, so Tags is non-null after this
            // constructor.
            if (tags == null) {
                tags = new List<OptionTag>();
            }

            Tags = tags;
        }

        /// <summary>
        /// Create ICE options attribute from attribute value.
        /// </summary>
        /// <param name="value">Attribute value.</param>
        public static OptionsAttribute FromAttributeValue(string value) {
            // Splitting on single spaces means an empty value or doubled spaces yield empty
            // tokens, and each of these is passed to OptionTag.Parse like any other token.
            var tokens = value.Split(' ');
            var tags = new List<OptionTag>();

            foreach (var token in tokens) {
                var tag = OptionTag.Parse(token);
                if (tag != null) {
                    tags.Add(tag);
                }
            }

            return new OptionsAttribute() {
                Tags = tags
            };
        }

        protected override string GetAttributeValue() {
            // Tags has a public setter and can be set to null; in that case an empty value is
            // written instead of failing.
            if (Tags == null) {
                return "";
            }

            var count = Tags.Count;
            var tokens = new string[count];
            for (var i = 0; i < count; i++) {
                tokens[i] = Tags[i].ToString();
            }

            return string.Join(" ", tokens);
        }
    }
}
