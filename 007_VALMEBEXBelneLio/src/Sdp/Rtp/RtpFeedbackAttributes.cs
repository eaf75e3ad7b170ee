/*
 * Stores feedback attributes with at most one entry per combination of type, subtype and payload
 * type. The combination is joined into a string key. A second add with the same combination is
 * refused, and the first entry stays.
 */
namespace VALMEBEX.BelneLio.Sdp.Rtp {
	using System.Collections.Generic;
	using VALMEBEX.BelneLio.Sdp.Rtcp;
	class FeedbackAttributeCollection {
		private Dictionary<string, FeedbackAttribute> _Attributes = new Dictionary<string, FeedbackAttribute> ();

		public FeedbackAttributeCollection () {
		}

		/// <summary>
		/// Returns false and leaves the stored attribute unchanged when another attribute with the
		/// same key is already present.
		/// </summary>
		public bool AddAttribute (FeedbackAttribute attribute) {
			string key = CalculateFeedbackAttributeKey (attribute.PayloadType, attribute.Type, attribute.SubType);
			if (!_Attributes.ContainsKey (key)) {
				_Attributes.Add (key, attribute);
				return true;
			} else {
				return false;
			}
		}

		public bool Remove (FeedbackAttribute attribute) {
			string key = CalculateFeedbackAttributeKey (attribute.PayloadType, attribute.Type, attribute.SubType);
			return _Attributes.Remove (key);
		}

		public void Clear () {
			_Attributes.Clear ();
		}

		/// <summary>
		/// The array follows the dictionary's enumeration order, and changing it does not change
		/// the collection.
		/// </summary>
		public FeedbackAttribute[] ToArray () {
			List<FeedbackAttribute> array = new List<FeedbackAttribute> ();
			foreach (FeedbackAttribute attribute in _Attributes.Values) {
				array.Add (attribute);
			}
			return array.ToArray ();
		}

		public bool TryGetFeedbackAttribute (int payloadType, string feedbackAttributeType, string subType, out FeedbackAttribute feedbackAttribute) {
			FeedbackAttribute foundAttribute = null;
			string key = CalculateFeedbackAttributeKey (payloadType, feedbackAttributeType, subType);
			if (_Attributes.TryGetValue (key, out foundAttribute)) {
				feedbackAttribute = foundAttribute;
				return true;
			} else {
				feedbackAttribute = null;
				return false;
			}
		}

		/// <summary>
		/// A null or empty type or subtype becomes the text "null", so null and "" share one key.
		/// For example, payload type 96 with type "nack" and no subtype gives
		/// "nack&amp;null&amp;96".
		/// </summary>
		private string CalculateFeedbackAttributeKey (int payloadType, string feedbackAttributeType, string subType) {
			var typePart = string.IsNullOrEmpty (feedbackAttributeType) ? "null" : feedbackAttributeType;
			var subTypePart = string.IsNullOrEmpty (subType) ? "null" : subType;
			var payloadTypePart = payloadType.ToString ();
			return typePart + "&" + subTypePart + "&" + payloadTypePart;
		}
	}
}
