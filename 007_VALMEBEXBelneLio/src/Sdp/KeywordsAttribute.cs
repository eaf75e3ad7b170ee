using System;

namespace VALMEBEX.BelneLio.Sdp {
	/// <summary>
	/// Represents an SDP attribute "a=keywds".
	/// </summary>
	public class KeywordsAttribute : Attribute {
		/// <summary>
		/// Gets the keywords.
		/// </summary>
		public string Keywords { get; private set; }

		/// <summary>
		/// Creates an instance of this class.
		/// </summary>
		/// <param name="keywords">A comma-separated list of keywords describing this conference or session.</param>
		public KeywordsAttribute(string keywords) {
			AttributeType = VALMEBEX.BelneLio.Sdp.AttributeType.KeywordsAttribute;
			// An empty string is accepted; only null is rejected. The text is stored and written
			// back unchanged, with no splitting on commas.
			if (keywords == null) {
				throw new System.Exception("keywords cannot be null.");
			}
			Keywords = keywords;
			MultiplexingCategory = AttributeCategory.Normal;
		}

		/// <summary>
		/// Creates an instance of this class from a value.
		/// </summary>
		/// <param name="value">A value.</param>
		public static KeywordsAttribute FromAttributeValue(string value) {
			return new KeywordsAttribute(value);
		}

		protected override string GetAttributeValue() {
			return Keywords;
		}
	}
}
