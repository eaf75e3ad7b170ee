/*
 * Models an RTP payload mapping as "payload-type format/clock-rate[/parameters]" and keeps the
 * feedback and format-parameter attributes tied to it. A static table, filled once in the static
 * constructor, holds the well-known static payload types keyed by their decimal string. Related
 * feedback attributes are kept in a FeedbackAttributeCollection, which refuses a duplicate type,
 * subtype and payload type. Every lookup scans a fresh array copied from that collection.
 * FromAttributeValue and GetAttributeValue convert between the text form and the properties.
 */
namespace VALMEBEX.BelneLio.Sdp.Rtp {
	using System.Text;
	using System.Collections.Generic;

	public class MapAttribute : Attribute {
		/// <summary>
		/// Keyed by payloadType.ToString(), so lookups must use the same decimal form, for example
		/// "8" for PCMA.
		/// </summary>
		private static ManagedConcurrentDictionary<string, MapAttribute> _IanaMapAttributes;

		/// <summary>
		/// The entries match the names and clock rates that GetWellKnownPayloadName and
		/// GetWellKnownPayloadClockRate return in the RTP Media class. Payload type 10 is the only
		/// entry with format parameters ("2").
		/// </summary>
		static MapAttribute () {
			_IanaMapAttributes = new ManagedConcurrentDictionary<string, MapAttribute> ();
			_IanaMapAttributes.AddOrUpdate ("0", new MapAttribute (0, "PCMU", 8000));
			_IanaMapAttributes.AddOrUpdate ("3", new MapAttribute (3, "GSM", 8000));
			_IanaMapAttributes.AddOrUpdate ("4", new MapAttribute (4, "G723", 8000));
			_IanaMapAttributes.AddOrUpdate ("5", new MapAttribute (5, "DVI4", 8000));
			_IanaMapAttributes.AddOrUpdate ("6", new MapAttribute (6, "DVI4", 16000));
			_IanaMapAttributes.AddOrUpdate ("7", new MapAttribute (7, "LPC", 8000));
			_IanaMapAttributes.AddOrUpdate ("8", new MapAttribute (8, "PCMA", 8000));
			_IanaMapAttributes.AddOrUpdate ("9", new MapAttribute (9, "G722", 8000));
			_IanaMapAttributes.AddOrUpdate ("10", new MapAttribute (10, "L16", 44100, "2"));
			_IanaMapAttributes.AddOrUpdate ("11", new MapAttribute (11, "L16", 44100));
			_IanaMapAttributes.AddOrUpdate ("12", new MapAttribute (12, "QCELP", 8000));
			_IanaMapAttributes.AddOrUpdate ("13", new MapAttribute (13, "CN", 8000));
			_IanaMapAttributes.AddOrUpdate ("14", new MapAttribute (14, "MPA", 90000));
			_IanaMapAttributes.AddOrUpdate ("15", new MapAttribute (15, "G728", 8000));
			_IanaMapAttributes.AddOrUpdate ("16", new MapAttribute (16, "DVI4", 11025));
			_IanaMapAttributes.AddOrUpdate ("17", new MapAttribute (17, "DVI4", 22050));
			_IanaMapAttributes.AddOrUpdate ("18", new MapAttribute (18, "G729", 8000));
			_IanaMapAttributes.AddOrUpdate ("25", new MapAttribute (25, "CelB", 90000));
			_IanaMapAttributes.AddOrUpdate ("26", new MapAttribute (26, "JPEG", 90000));
			_IanaMapAttributes.AddOrUpdate ("28", new MapAttribute (28, "nv", 90000));
			_IanaMapAttributes.AddOrUpdate ("31", new MapAttribute (31, "H261", 90000));
			_IanaMapAttributes.AddOrUpdate ("32", new MapAttribute (32, "MPV", 90000));
			_IanaMapAttributes.AddOrUpdate ("33", new MapAttribute (33, "MP2T", 90000));
			_IanaMapAttributes.AddOrUpdate ("34", new MapAttribute (34, "H263", 90000));
		}

		/// <returns>
		/// The well known rtp payload map attribute.
		/// </returns>
		public static MapAttribute GetIanaMapAttribute (int payloadType) {
			// Stays null when the payload type is not in the table, for example 96, and that null
			// is returned.
			MapAttribute attr = null;
			_IanaMapAttributes.TryGetValue (payloadType.ToString (), out attr);
			return attr;
		}

		/// <summary>
		/// Ignores the payload type and returns the first attribute whose type and subtype match by
		/// ordinal string equality. Passing null as the subtype matches only a null SubType, not an
		/// empty string, even though the collection's key treats the two the same.
		/// </summary>
		public Rtcp.FeedbackAttribute GetRelatedRtcpFeedbackAttribute (string type, string subType) {
			foreach (var attribute in RelatedRtcpFeedbackAttributes) {
				if (attribute != null && attribute.Type == type && attribute.SubType == subType) {
					return attribute;
				}
			}
			return null;
		}

		/// <summary>
		/// Same scan as the overload above, except that the payload type must also match, so an
		/// attribute stored for another payload type is skipped.
		/// </summary>
		public Rtcp.FeedbackAttribute GetRelatedRtcpFeedbackAttribute (int payloadType, string type, string subType) {
			foreach (var attribute in RelatedRtcpFeedbackAttributes) {
				if (attribute != null) {
					if (attribute.Type == type) {
						bool foundAttribute = true;
						if (attribute.SubType != subType) {
							foundAttribute = false;
						}
						if (attribute.PayloadType != payloadType) {
							foundAttribute = false;
						}
						if (foundAttribute == true) {
							return attribute;
						}
					}
				}
			}
			return null;
		}

		/// <returns>
		/// The related nack feedback attribute.
		/// </returns>
		public Rtcp.FeedbackAttribute GetRelatedNackFeedbackAttribute () {
			// A null subtype here finds only the plain nack entry; nack entries with subtype Pli,
			// Sli or Rpsi are reached through their own getters below.
			return GetRelatedRtcpFeedbackAttribute (Rtcp.FeedbackAttributeType.Nack, null);
		}

		/// <returns>
		/// The related nack pli feedback attribute.
		/// </returns>
		public Rtcp.FeedbackAttribute GetRelatedNackPliFeedbackAttribute () {
			return GetRelatedRtcpFeedbackAttribute (Rtcp.FeedbackAttributeType.Nack, Rtcp.FeedbackAttributeSubType.Pli);
		}

		/// <returns>
		/// The related nack sli feedback attribute.
		/// </returns>
		public Rtcp.FeedbackAttribute GetRelatedNackSliFeedbackAttribute () {
			return GetRelatedRtcpFeedbackAttribute (Rtcp.FeedbackAttributeType.Nack, Rtcp.FeedbackAttributeSubType.Sli);
		}

		/// <returns>
		/// The related nack rpsi feedback attribute.
		/// </returns>
		public Rtcp.FeedbackAttribute GetRelatedNackRpsiFeedbackAttribute () {
			return GetRelatedRtcpFeedbackAttribute (Rtcp.FeedbackAttributeType.Nack, Rtcp.FeedbackAttributeSubType.Rpsi);
		}

		/// <returns>
		/// The related ccm fir feedback attribute.
		/// </returns>
		public Rtcp.FeedbackAttribute GetRelatedCcmFirFeedbackAttribute () {
			return GetRelatedRtcpFeedbackAttribute (Rtcp.FeedbackAttributeType.Ccm, Rtcp.FeedbackAttributeSubType.Fir);
		}

		/// <returns>
		/// The related ccm lrr feedback attribute.
		/// </returns>
		public Rtcp.FeedbackAttribute GetRelatedCcmLrrFeedbackAttribute () {
			return GetRelatedRtcpFeedbackAttribute (Rtcp.FeedbackAttributeType.Ccm, Rtcp.FeedbackAttributeSubType.Lrr);
		}

		/// <returns>
		/// The related ccm tmmbr feedback attribute.
		/// </returns>
		public Rtcp.FeedbackAttribute GetRelatedCcmTmmbrFeedbackAttribute () {
			return GetRelatedRtcpFeedbackAttribute (Rtcp.FeedbackAttributeType.Ccm, Rtcp.FeedbackAttributeSubType.Tmmbr);
		}

		/// <returns>
		/// The related ccm tmmbn feedback attribute.
		/// </returns>
		public Rtcp.FeedbackAttribute GetRelatedCcmTmmbnFeedbackAttribute () {
			return GetRelatedRtcpFeedbackAttribute (Rtcp.FeedbackAttributeType.Ccm, Rtcp.FeedbackAttributeSubType.Tmmbn);
		}

		/// <returns>
		/// The related goog remb feedback attribute.
		/// </returns>
		public Rtcp.FeedbackAttribute GetRelatedRembFeedbackAttribute () {
			return GetRelatedRtcpFeedbackAttribute (Rtcp.FeedbackAttributeType.Remb, null);
		}

		/// <returns>
		/// The related transport cc feedback attribute.
		/// </returns>
		public Rtcp.FeedbackAttribute GetRelatedTransportCCFeedbackAttribute () {
			return GetRelatedRtcpFeedbackAttribute (Rtcp.FeedbackAttributeType.TransportCC, null);
		}

		private FeedbackAttributeCollection _RelatedRtcpFeedbackAttributes = new FeedbackAttributeCollection ();

		/// <summary>
		/// Each read builds a new array from the collection, so the getters above see a snapshot
		/// and changing the returned array has no effect here.
		/// </summary>
		public Rtcp.FeedbackAttribute[] RelatedRtcpFeedbackAttributes {
			get {
				return _RelatedRtcpFeedbackAttributes.ToArray ();
			}
		}

		/// <summary>
		/// Clears the collection first, then adds each item. Later items that share a key with an
		/// earlier one are dropped, and a null array throws only after the clear has run.
		/// </summary>
		public void ResetRtcpFeedbackAttributes (Rtcp.FeedbackAttribute[] attributes) {
			_RelatedRtcpFeedbackAttributes.Clear ();
			foreach (var attribute in attributes) {
				_RelatedRtcpFeedbackAttributes.AddAttribute (attribute);
			}
		}

		/// <summary>
		/// The duplicate result from AddAttribute is discarded, so adding an attribute whose key is
		/// already present does nothing.
		/// </summary>
		public void AddRelatedRtcpFeedbackAttribute (Rtcp.FeedbackAttribute attribute) {
			_RelatedRtcpFeedbackAttributes.AddAttribute (attribute);
		}

		public bool RemoveRelatedRtcpFeedbackAttribute (Rtcp.FeedbackAttribute attribute) {
			return _RelatedRtcpFeedbackAttributes.Remove (attribute);
		}

		public FormatParametersAttribute RelatedFormatParametersAttribute { get; set; }

		public int PayloadType { get; set; }

		public string FormatName { get; private set; }

		public int ClockRate { get; private set; }

		/// <summary>
		/// Holds the text after the second slash, for example "2" in "10 L16/44100/2"; it is null
		/// when that part is missing.
		/// </summary>
		public string FormatParameters { get; private set; }

		/// <summary>
		/// Sets the map attribute type and the IdenticalPerPT multiplexing category for every
		/// instance, including those made by FromAttributeValue.
		/// </summary>
		private MapAttribute ()
			: base () {
			this.AttributeType = AttributeType.RtpMapAttribute;
			MultiplexingCategory = AttributeCategory.IdenticalPerPT;
		}

		public MapAttribute (int payloadType, string formatName, int clockRate)
			: this (payloadType, formatName, clockRate, null) {
		}

		/// <summary>
		/// Only formatName is checked; clockRate and payloadType are stored as given.
		/// </summary>
		public MapAttribute (int payloadType, string formatName, int clockRate, string formatParameters)
			: this () {
			if (formatName == null) {
				throw new System.Exception ("formatName cannot be null.");
			}

			this.PayloadType = payloadType;
			FormatName = formatName;
			ClockRate = clockRate;
			FormatParameters = formatParameters;
		}

		/// <summary>
		/// Trace for "111 opus/48000/2": fIndex 3 gives payload type 111 and leaves "opus/48000/2".
		/// sIndex 4 gives the name "opus" and leaves "48000/2". tIndex 2 gives clock rate 48000 and
		/// parameters "2". The object initializer uses the private constructor, so the null check
		/// on formatName does not run here.
		/// </summary>
		public static MapAttribute FromAttributeValue (string value) {
			var fIndex = value.IndexOf (" ");
			int payloadType = ParseAssistant.ParseIntegerValue (value.Substring (0, fIndex));
			value = value.Substring (fIndex + 1);

			var sIndex = value.IndexOf ("/");
			string formatName = value.Substring (0, sIndex);
			value = value.Substring (sIndex + 1);

			var tIndex = value.IndexOf ("/");
			int clockRate = 0;
			string formatParameters = null;
			if (tIndex == -1) {
				// no optional channels
				clockRate = ParseAssistant.ParseIntegerValue (value);
			} else {
				clockRate = ParseAssistant.ParseIntegerValue (value.Substring (0, tIndex));
				formatParameters = value.Substring (tIndex + 1);
			}

			return new MapAttribute {
				PayloadType = payloadType,
				FormatName = formatName,
				ClockRate = clockRate,
				FormatParameters = formatParameters
			};
		}

		/// <summary>
		/// Rebuilds the form that FromAttributeValue reads. The parameters and their slash are
		/// written only when FormatParameters is non-empty, so "0 PCMU/8000" stays without a
		/// trailing slash.
		/// </summary>
		protected override string GetAttributeValue () {
			var bld = new StringBuilder ();

			bld.Append (PayloadType.ToString ());
			bld.Append (" ");

			bld.Append (FormatName);
			bld.Append ("/");

			bld.Append (ClockRate.ToString ());

			if (!string.IsNullOrEmpty (FormatParameters)) {
				bld.Append ("/");
				bld.Append (FormatParameters);
			}

			return bld.ToString ();
		}
	}
}
