using System;

namespace VALMEBEX.BelneLio.Sdp {
	/// <summary>
	/// Represents an SDP attribute "a=lang" (language of session content)
	/// or an SDP attribute "a=sdplang" (language of session description).
	/// </summary>
	public class LanguageAttribute : Attribute {
		/// <summary>
		/// e.g. "kr".
		/// </summary>
		public string LanguageTag { get; private set; }

		/// <summary>
		/// Creates an instance of this class.
		/// </summary>
		/// <param name="languageTag">The language tag, e.g. "kr".</param>
		public LanguageAttribute(string languageTag) {
			AttributeType = VALMEBEX.BelneLio.Sdp.AttributeType.LanguageAttribute;
			// Only null is rejected. The tag is not validated, so any text, including an empty
			// string, is stored and written back unchanged.
			if (languageTag == null) {
				throw new System.Exception("languageTag cannot be null.");
			}
			LanguageTag = languageTag;
			MultiplexingCategory = AttributeCategory.Normal;
		}

		/// <summary>
		/// Creates an instance of this class from a value.
		/// </summary>
		/// <param name="value">A value.</param>
		public static LanguageAttribute FromAttributeValue(string value) {
			return new LanguageAttribute(value);
		}

		protected override string GetAttributeValue() {
			return LanguageTag;
		}
	}
}
