/*
 * Describes one media encoding: its RTP stream ID, synchronization source (SSRC), deactivated flag
 * and optional limits on bitrate, frame rate, frame size and scale. An unset number is held as -1
 * and an unset size or ID as null, and JSON output, IsEmpty, ToString, Extend and Min/Max all rely
 * on those values. The encoding can be turned into SDP rid restrictions or per-SSRC attributes and
 * read back from them, and it can be saved to and loaded from JSON through the base Info hooks.
 * Merge, Min and Max combine several encodings into new objects.
 */
using System;
using System.Collections.Generic;
using System.Text;








namespace VALMEBEX.BelneLio {
	/// <summary>
	/// Encapsulates settings that a media source uses when encoding.
	/// </summary>
	public class EncodingInfo : Info {
			/// <summary>
			/// -1 means no SSRC. FindEncoding only searches by SSRC when the value is 0 or more,
			/// and JSON output leaves -1 out.
			/// </summary>
			private long _SynchronizationSource = -1;
			/// <summary>
			/// Held in kbps, with -1 meaning no limit. SDP uses bps, so 2500 becomes "2500000"
			/// going out, and "2500999" comes back as 2500 because of integer division.
			/// </summary>
			private int _Bitrate = -1;
			private double _FrameRate = -1;
			/// <summary>
			/// -1 means no scale. ScaledSize and SdpRidRestrictions ignore any scale of 0 or below,
			/// and JSON output leaves out both -1 and 1.
			/// </summary>
			private double _Scale = -1;
			/// <summary>
			/// Name of the per-SSRC attribute that marks a deactivated stream; "1" is written only
			/// when Deactivated is true.
			/// </summary>
			private static string _PausedKey = "paused";

		/// <summary>
		/// The RTP stream ID.
		/// </summary>
		public string RtpStreamId { get; set; }

		/// <summary>
		/// The synchronization source.
		/// </summary>
		public long SynchronizationSource
		{
			get {
				return _SynchronizationSource;
			}
			set {
				_SynchronizationSource = value;
			}
		}

		/// <summary>
		/// Whether or not the sender is deactivating the corresponding RTP stream.
		/// </summary>
		public bool Deactivated { get; set; }

		/// <summary>
		/// The bitrate in kbps.
		/// </summary>
		public int Bitrate
		{
			get {
				return _Bitrate;
			}
			set {
				_Bitrate = value;
			}
		}

		/// <summary>
		/// The frame rate in fps.
		/// </summary>
		public double FrameRate
		{
			get {
				return _FrameRate;
			}
			set {
				_FrameRate = value;
			}
		}

		/// <summary>
		/// The frame size.
		/// </summary>
		public Size Size { get; set; }

		/// <summary>
		/// The frame width in pixels.
		/// </summary>
		public int Width {
			get {
				var size = Size;
				// Returns -1 when no size is set. This matches the sentinel used elsewhere, so in
				// Extend any real width counts as larger than an unset one.
				if (size == null)
					return -1;
				return size.Width;
			}
		}

		/// <summary>
		/// The frame height in pixels.
		/// </summary>
		public int Height {
			get {
				var size = Size;
				if (size == null)
					return -1;
				return size.Height;
			}
		}

		/// <summary>
		/// The frame size scale.
		/// </summary>
		public double Scale
		{
			get {
				return _Scale;
			}
			set {
				_Scale = value;
			}
		}

		/// <summary>
		/// The frame size after scaling.
		/// </summary>
		public Size ScaledSize {
			get {
				var size = Size;
				if (size == null)
					return null;
				var scale = Scale;
				// Truncates toward zero. For example, 1280x720 at scale 0.33 gives 422x237.
				// SdpRidRestrictions rounds the same product instead, so its max-height can come
				// out as 238.
				if (scale > 0)
					return new Size((int)(size.Width*scale), (int)(size.Height*scale));
				return size;
			}
		}

		/// <summary>
		/// The frame width in pixels after scaling.
		/// </summary>
		public int ScaledWidth {
			get {
				var size = ScaledSize;
				if (size == null)
					return -1;
				return size.Width;
			}
		}

		/// <summary>
		/// The frame height in pixels after scaling.
		/// </summary>
		public int ScaledHeight {
			get {
				var size = ScaledSize;
				if (size == null)
					return -1;
				return size.Height;
			}
		}

		/// <summary>
		/// True only when every field still holds its default. A scale set explicitly to 1 makes
		/// the object non-empty, even though JSON output leaves that scale out.
		/// </summary>
		public bool IsEmpty {
			get {
				return RtpStreamId == null
					&& SynchronizationSource == -1
					&& !Deactivated
					&& Bitrate == -1
					&& FrameRate == -1
					&& Size == null
					&& Scale == -1;
			}
		}

		internal VALMEBEX.BelneLio.Sdp.Rtp.SimulcastStream SdpSimulcastStream {
			get {
				// Returns null when there is no RTP stream ID, so a stream is built only from an
				// identified encoding.
				var simulcastStreamId = SdpSimulcastStreamId;
				if (simulcastStreamId == null)
					return null;
				return new VALMEBEX.BelneLio.Sdp.Rtp.SimulcastStream(simulcastStreamId);
			}
		}

		internal VALMEBEX.BelneLio.Sdp.Rtp.SimulcastStreamId SdpSimulcastStreamId {
			get {
				var rtpStreamId = RtpStreamId;
				if (rtpStreamId == null)
					return null;
				// The Deactivated flag is passed to the SDP stream ID, and the setter reads it
				// back from that ID's Paused value.
				return new VALMEBEX.BelneLio.Sdp.Rtp.SimulcastStreamId(rtpStreamId, Deactivated);
			}
			set {
				// A null value clears both the ID and the flag, so this object goes back to having
				// no identity.
				if (value == null) {
					RtpStreamId = null;
					Deactivated = false;
				}
				else {
					RtpStreamId = value.Id;
					Deactivated = value.Paused;
				}
			}
		}

		/// <summary>
		/// Builds the restrictions in a fixed order: bitrate, frame rate, width, height. Only
		/// values above 0 are included, so unset or zero limits are left out. Scale is not sent as
		/// a key of its own. Instead it is applied to width and height: for example, 1280x720 at
		/// 0.5 becomes max-width 640 and max-height 360.
		/// </summary>
		internal VALMEBEX.BelneLio.Sdp.Rtp.RidRestriction[] SdpRidRestrictions {
			get {
				var ridRestrictions = new List<VALMEBEX.BelneLio.Sdp.Rtp.RidRestriction>();
				var bitrate = Bitrate;
				var frameRate = FrameRate;
				var scale = Scale;
				var width = Width;
				var height = Height;
				if (bitrate > 0)
					ridRestrictions.Add(new VALMEBEX.BelneLio.Sdp.Rtp.RidRestriction(VALMEBEX.BelneLio.Sdp.Rtp.RidRestriction.MaxBitrateKey, (bitrate*1000).ToString()));
				if (frameRate > 0)
					ridRestrictions.Add(new VALMEBEX.BelneLio.Sdp.Rtp.RidRestriction(VALMEBEX.BelneLio.Sdp.Rtp.RidRestriction.MaxFramesPerSecondKey, frameRate.ToString(System.Globalization.CultureInfo.InvariantCulture)));
				if (width > 0)
				{
					if (scale > 0)
						width = (int)MathAssistant.Round(width*scale);
					ridRestrictions.Add(new VALMEBEX.BelneLio.Sdp.Rtp.RidRestriction(VALMEBEX.BelneLio.Sdp.Rtp.RidRestriction.MaxWidthKey, width.ToString()));
				}
				if (height > 0)
				{
					if (scale > 0)
						height = (int)MathAssistant.Round(height*scale);
					ridRestrictions.Add(new VALMEBEX.BelneLio.Sdp.Rtp.RidRestriction(VALMEBEX.BelneLio.Sdp.Rtp.RidRestriction.MaxHeightKey, height.ToString()));
				}
				return ridRestrictions.ToArray();
			}
			set {
				// A null array leaves everything unchanged. Otherwise Bitrate, FrameRate and Size
				// are all overwritten, and a missing key resets its field to -1 or null. Scale and
				// Deactivated are not touched, so the Size read back is the scaled size that was
				// sent.
				if (value != null) {
					Bitrate = ParseBitrate(GetRidRestrictionValue(value, VALMEBEX.BelneLio.Sdp.Rtp.RidRestriction.MaxBitrateKey));
					FrameRate = ParseFrameRate(GetRidRestrictionValue(value, VALMEBEX.BelneLio.Sdp.Rtp.RidRestriction.MaxFramesPerSecondKey));
					// Size needs both max-width and max-height. If only one is present, the result
					// is null.
					Size = ParseSize(GetRidRestrictionValue(value, VALMEBEX.BelneLio.Sdp.Rtp.RidRestriction.MaxWidthKey), GetRidRestrictionValue(value, VALMEBEX.BelneLio.Sdp.Rtp.RidRestriction.MaxHeightKey));
				}
			}
		}

		/// <summary>
		/// Produces the same restrictions as SdpRidRestrictions, each tied to this encoding's SSRC,
		/// and adds the paused attribute when the encoding is deactivated. SynchronizationSource
		/// should be set before this is read, or every attribute carries -1.
		/// </summary>
		internal VALMEBEX.BelneLio.Sdp.Rtp.SsrcAttribute[] SdpSsrcRestrictionAttributes {
			get {
				var ssrcAttributes = new List<VALMEBEX.BelneLio.Sdp.Rtp.SsrcAttribute>();
				foreach (var ridRestriction in SdpRidRestrictions) {
					ssrcAttributes.Add(new VALMEBEX.BelneLio.Sdp.Rtp.SsrcAttribute(SynchronizationSource, ridRestriction.Key, ridRestriction.Value));
				}
				if (Deactivated)
					ssrcAttributes.Add(new VALMEBEX.BelneLio.Sdp.Rtp.SsrcAttribute(SynchronizationSource, _PausedKey, "1"));
				return ssrcAttributes.ToArray();
			}
			set {
				// Lookups filter by the current SynchronizationSource, so it must be assigned
				// before this setter runs. Attributes for other SSRCs are ignored, and a null
				// array changes nothing.
				if (value != null) {
					Deactivated = ParseDeactivated(GetSsrcRestrictionAttributeValue(value, _PausedKey));
					Bitrate = ParseBitrate(GetSsrcRestrictionAttributeValue(value, VALMEBEX.BelneLio.Sdp.Rtp.RidRestriction.MaxBitrateKey));
					FrameRate = ParseFrameRate(GetSsrcRestrictionAttributeValue(value, VALMEBEX.BelneLio.Sdp.Rtp.RidRestriction.MaxFramesPerSecondKey));
					Size = ParseSize(GetSsrcRestrictionAttributeValue(value, VALMEBEX.BelneLio.Sdp.Rtp.RidRestriction.MaxWidthKey), GetSsrcRestrictionAttributeValue(value, VALMEBEX.BelneLio.Sdp.Rtp.RidRestriction.MaxHeightKey));
				}
			}
		}

		private string GetRidRestrictionValue(VALMEBEX.BelneLio.Sdp.Rtp.RidRestriction[] ridRestrictions, string ridRestrictionKey) {
			// Returns the value of the first entry whose key matches exactly, or null when no
			// entry matches.
			foreach (var ridRestriction in ridRestrictions)
				if (ridRestriction.Key == ridRestrictionKey)
					return ridRestriction.Value;
			return null;
		}

		private string GetSsrcRestrictionAttributeValue(VALMEBEX.BelneLio.Sdp.Rtp.SsrcAttribute[] ssrcRestrictionAttributes, string ridRestrictionKey) {
			// An attribute matches only if both its SSRC and its name match, so one array can hold
			// attributes for several streams.
			foreach (var ssrcRestrictionAttribute in ssrcRestrictionAttributes)
				if (ssrcRestrictionAttribute.SynchronizationSource == SynchronizationSource && ssrcRestrictionAttribute.Name == ridRestrictionKey)
					return ssrcRestrictionAttribute.Value;
			return null;
		}

		private bool ParseDeactivated(string ridRestrictionPausedValue) {
			var deactivated = 0;
			// Only a parsed integer equal to 1 means deactivated. A missing value, "0" or anything
			// that does not parse gives false.
			if (ridRestrictionPausedValue == null || !ParseAssistant.TryParseIntegerValue(ridRestrictionPausedValue, out deactivated))
				return false;
			return deactivated == 1;
		}

		private int ParseBitrate(string ridRestrictionMaxBitrateValue) {
			var bitrate = 0;
			// A missing or unparsable value gives -1 (no limit). A parsed bps value is divided by
			// 1000 and clamped to 0 or more, so "999" becomes 0 kbps.
			if (ridRestrictionMaxBitrateValue == null || !ParseAssistant.TryParseIntegerValue(ridRestrictionMaxBitrateValue, out bitrate))
				return -1;
			return MathAssistant.Max(0, bitrate/1000);
		}

		private double ParseFrameRate(string ridRestrictionMaxFramesPerSecondValue) {
			var frameRate = 0d;
			// A missing or unparsable value gives -1. A negative parsed rate is clamped to 0.
			if (ridRestrictionMaxFramesPerSecondValue == null || !ParseAssistant.TryParseDoubleValue(ridRestrictionMaxFramesPerSecondValue, out frameRate))
				return -1d;
			return MathAssistant.Max(0d, frameRate);
		}

		private Size ParseSize(string ridRestrictionMaxWidthValue, string ridRestrictionMaxHeightValue) {
			var width = 0;
			var height = 0;
			// Both dimensions must be present and parse as integers, or the result is null.
			// Negative values are clamped to 0.
			if (ridRestrictionMaxWidthValue == null || ridRestrictionMaxHeightValue == null || !ParseAssistant.TryParseIntegerValue(ridRestrictionMaxWidthValue, out width) || !ParseAssistant.TryParseIntegerValue(ridRestrictionMaxHeightValue, out height))
				return null;
			return new Size(MathAssistant.Max(0, width), MathAssistant.Max(0, height));
		}

		public string ToJson() {
			return ToJson(this);
		}

		public static string ToJson(EncodingInfo encodingInfo) {
			// Property writing is passed to SerializeProperties, so the base Info fields come out
			// together with this type's fields.
			return JsonSerializer.SerializeObject<EncodingInfo>(encodingInfo, (info, dict) => {
				info.SerializeProperties(dict);
				});
		}

		public static EncodingInfo FromJson(string encodingInfoJson) {
			// Each JSON key goes to DeserializeProperties on a fresh instance. Keys that are not
			// in the JSON keep their defaults of -1, null or false.
			return JsonSerializer.DeserializeObject<EncodingInfo>(encodingInfoJson, () => {
				return new EncodingInfo();
				}, (info, key, value) => {
				info.DeserializeProperties(key, value);
				});
		}

		public static string ToJsonArray(EncodingInfo[] encodingInfos) {
			return JsonSerializer.SerializeObjectArray<EncodingInfo>(encodingInfos, encodingInfo => ToJson(encodingInfo));
		}

		public static EncodingInfo[] FromJsonArray(string encodingInfosJson) {
			var list = JsonSerializer.DeserializeObjectArray<EncodingInfo>(encodingInfosJson, encodingInfoJson => FromJson(encodingInfoJson));
			// A null result from the array parser is returned as null, not as an empty array.
			if (list == null)
				return null;
			return list.ToArray();
		}

		/// <summary>
		/// Serialized the properties of this instance.
		/// </summary>
		/// <param name="jsonObject">The JSON object to place the properties into.</param>
		protected override void SerializeProperties(Dictionary<string, string> jsonObject) {
			// The base fields are written first. After that, only fields that differ from their
			// defaults are written, so reading the JSON back restores the sentinels for the rest.
			base.SerializeProperties(jsonObject);
			if (RtpStreamId != null)
				jsonObject["rtpStreamId"] = JsonSerializer.SerializeString(RtpStreamId);
			if (SynchronizationSource != -1)
				jsonObject["synchronizationSource"] = JsonSerializer.SerializeLong(SynchronizationSource);
			if (Deactivated)
				jsonObject["deactivated"] = JsonSerializer.SerializeBoolean(Deactivated);
			if (Bitrate != -1)
				jsonObject["bitrate"] = JsonSerializer.SerializeInteger(Bitrate);
			if (FrameRate != -1)
				jsonObject["frameRate"] = JsonSerializer.SerializeDouble(FrameRate);
			if (Size != null)
				jsonObject["size"] = Size.ToJson(Size);
			// A scale of 1 is left out, so after a round trip it reads back as -1. ScaledSize is
			// unchanged by this, but IsEquivalent will then see the two as different.
			if (Scale != -1 && Scale != 1)
				jsonObject["scale"] = JsonSerializer.SerializeDouble(Scale);
		}

		/// <summary>
		/// Deserializes a property of this instance.
		/// </summary>
		/// <param name="key">The key of the property.</param>
		/// <param name="valueJson">The value of the property in raw JSON.</param>
		protected override void DeserializeProperties(string key, string valueJson) {
			// The base class sees every key first. Keys that neither class knows are ignored by
			// the default branch.
			base.DeserializeProperties(key, valueJson);
			switch (key) {
				case "rtpStreamId":
					RtpStreamId = JsonSerializer.DeserializeString(valueJson);
					break;
				case "synchronizationSource":
					SynchronizationSource = (long)JsonSerializer.DeserializeLong(valueJson);
					break;
				case "deactivated":
					Deactivated = (bool)JsonSerializer.DeserializeBoolean(valueJson);
					break;
				case "bitrate":
					Bitrate = (int)JsonSerializer.DeserializeInteger(valueJson);
					break;
				case "frameRate":
					FrameRate = (double)JsonSerializer.DeserializeDouble(valueJson);
					break;
				case "size":
					Size = Size.FromJson(valueJson);
					break;
				case "scale":
					Scale = (double)JsonSerializer.DeserializeDouble(valueJson);
					break;
				default:
					break;
			}
		}

		/// <summary>
		/// Determines whether one encoding setting is a reasonable equivalent of another.
		/// </summary>
		/// <param name="encoding">The other encoding setting.</param>
		/// <returns>True if they are reasonably equivalent, false otherwise.</returns>
		public bool IsEquivalent(EncodingInfo encoding) {
			return IsEquivalent(encoding, false);
		}

		/// <summary>
		/// Determines whether one encoding setting is a reasonable equivalent of another.
		/// </summary>
		/// <param name="encoding">The other encoding setting.</param>
		/// <param name="restrictionsOnly">Whether or not only the restrictions should be compared.</param>
		/// <returns>True if they are reasonably equivalent, false otherwise.</returns>
		public bool IsEquivalent(EncodingInfo encoding, bool restrictionsOnly) {
			return IsEquivalent(this, encoding, restrictionsOnly);
		}

		/// <summary>
		/// Determines whether one encoding setting is a reasonable equivalent of another.
		/// </summary>
		/// <param name="encoding1">The first encoding setting.</param>
		/// <param name="encoding2">The second encoding setting.</param>
		/// <returns>True if they are reasonably equivalent, false otherwise.</returns>
		public static bool IsEquivalent(EncodingInfo encoding1, EncodingInfo encoding2) {
			return IsEquivalent(encoding1, encoding2, false);
		}

		/// <summary>
		/// Determines whether one encoding setting is a reasonable equivalent of another.
		/// </summary>
		/// <param name="encoding1">The first encoding setting.</param>
		/// <param name="encoding2">The second encoding setting.</param>
		/// <param name="restrictionsOnly">Whether or not only the restrictions should be compared.</param>
		/// <returns>True if they are reasonably equivalent, false otherwise.</returns>
		public static bool IsEquivalent(EncodingInfo encoding1, EncodingInfo encoding2, bool restrictionsOnly) {
			// Reference equality is checked first, so two nulls count as equivalent while one null
			// does not.
			if (encoding1 == encoding2)
				return true;
			if (encoding1 == null || encoding2 == null)
				return false;
			return IsEquivalentNoCheck(encoding1, encoding2, restrictionsOnly);
		}

		/// <summary>
		/// When restrictionsOnly is true, the identity fields (stream ID, SSRC, deactivated) are
		/// skipped. The limits are compared exactly, so an unset scale of -1 and an explicit 1 do
		/// not match.
		/// </summary>
		private static bool IsEquivalentNoCheck(EncodingInfo encoding1, EncodingInfo encoding2, bool restrictionsOnly) {
			return (restrictionsOnly || encoding1.RtpStreamId == encoding2.RtpStreamId)
				&& (restrictionsOnly || encoding1.SynchronizationSource == encoding2.SynchronizationSource)
				&& (restrictionsOnly || encoding1.Deactivated == encoding2.Deactivated)
				&& encoding1.Bitrate == encoding2.Bitrate
				&& encoding1.FrameRate == encoding2.FrameRate
				&& Size.IsEquivalent(encoding1.Size, encoding2.Size)
				&& encoding1.Scale == encoding2.Scale;
		}

		/// <summary>
		/// Returns a string that represents the current encoding setting.
		/// </summary>
		/// <returns>A string that represents the current encoding setting.</returns>
		public override string ToString() {
			// Only bitrate, frame rate or scale mark the text as restricted; a size alone does
			// not.
			var isRestricted = false;
			var parts = new List<string>();
			var rtpStreamId = RtpStreamId;
			if (rtpStreamId != null)
				parts.Add(String.Format("RTP Stream ID: {0}", rtpStreamId));
			var synchronizationSource = SynchronizationSource;
			if (synchronizationSource != -1)
				parts.Add(String.Format("Synchronization Source: {0}", synchronizationSource.ToString()));
			var deactivated = Deactivated;
			if (deactivated)
				parts.Add(String.Format("Deactivated: {0}", deactivated.ToString()));
			var bitrate = Bitrate;
			if (bitrate != -1) {
				isRestricted = true;
				parts.Add(String.Format("Bitrate: {0}", bitrate.ToString()));
			}
			var frameRate = FrameRate;
			if (frameRate != -1) {
				isRestricted = true;
				parts.Add(String.Format("Frame Rate: {0}", frameRate.ToString()));
			}
			var size = Size;
			if (size != null)
				parts.Add(String.Format("Size: {0}", size.ToString()));
			var scale = Scale;
			if (scale != -1) {
				isRestricted = true;
				parts.Add(String.Format("Scale: {0}", scale.ToString()));
				// The scaled size is shown only when it can differ from the size, that is, when
				// the scale is not 1.
				if (scale != 1) {
					var scaledSize = ScaledSize;
					if (scaledSize != null)
						parts.Add(String.Format("Scaled Size: {0}", scaledSize.ToString()));
				}
			}
			var value = String.Join(", ", parts.ToArray());
			// With only an ID "a" set, the result is "RTP Stream ID: a [Unrestricted]". With
			// nothing set, Trim removes the leading space and leaves "[Unrestricted]".
			if (!isRestricted)
				value = String.Format("{0} [Unrestricted]", value).Trim();
			return value;
		}

		public VALMEBEX.BelneLio.Sdp.Rtp.RidAttribute ToSdpRidAttribute(string direction) {
			// The shorter overloads include restrictions by default.
			return ToSdpRidAttribute(direction, true);
		}

		public VALMEBEX.BelneLio.Sdp.Rtp.RidAttribute ToSdpRidAttribute(string direction, bool includeRestrictions) {
			return ToSdpRidAttribute(this, direction, includeRestrictions);
		}

		public static VALMEBEX.BelneLio.Sdp.Rtp.RidAttribute ToSdpRidAttribute(EncodingInfo encoding, string direction) {
			return ToSdpRidAttribute(encoding, direction, true);
		}

		public static VALMEBEX.BelneLio.Sdp.Rtp.RidAttribute ToSdpRidAttribute(EncodingInfo encoding, string direction, bool includeRestrictions) {
			// A null encoding gives null, but an encoding with no stream ID throws. Passing false
			// for includeRestrictions sends a null list instead of the restrictions.
			if (encoding == null)
				return null;
			if (encoding.RtpStreamId == null)
				throw new Exception("RTP stream ID cannot be null.");
			return new VALMEBEX.BelneLio.Sdp.Rtp.RidAttribute(encoding.RtpStreamId, direction, includeRestrictions ? encoding.SdpRidRestrictions : null);
		}

		public static EncodingInfo FromSdpRidAttribute(VALMEBEX.BelneLio.Sdp.Rtp.RidAttribute ridAttribute) {
			// Only the attribute's Id and Restrictions are read, so the result keeps its default
			// SSRC of -1, scale of -1 and Deactivated of false.
			if (ridAttribute == null)
				return null;
			if (ridAttribute.Id == null)
				throw new Exception("RTP stream ID cannot be null.");
			return new EncodingInfo {
				RtpStreamId = ridAttribute.Id,
				SdpRidRestrictions = ridAttribute.Restrictions
			};
		}

		/// <summary>
		/// Widens this object in place toward the looser of the two sets of limits and returns it
		/// so calls can be chained. Deactivated stays true only when both sides are deactivated.
		/// Larger bitrate, frame rate and scale win, and an unset field here always takes the other
		/// side's value. For example, bitrates of 500 and 1200 give 1200. The argument must not be
		/// null.
		/// </summary>
		internal EncodingInfo Extend(EncodingInfo encoding) {
			if (Deactivated != encoding.Deactivated)
				Deactivated = false;
			if (Bitrate == -1 || encoding.Bitrate > Bitrate)
				Bitrate = encoding.Bitrate;
			if (FrameRate == -1 || encoding.FrameRate > FrameRate)
				FrameRate = encoding.FrameRate;
			// Size is replaced only when both of the other's dimensions are larger. For example,
			// 640x480 against 1280x360 keeps 640x480, because 360 is not larger than 480.
			if ((Width == -1 && Height == -1) || (encoding.Width > Width && encoding.Height > Height))
				Size = encoding.Size;
			if (Scale == -1 || encoding.Scale > Scale)
				Scale = encoding.Scale;
			return this;
		}

		/// <summary>
		/// Groups the encodings by SSRC, or by stream ID when no SSRC matches. The first member of
		/// a group starts a new object that copies its identity and is then extended with itself,
		/// which copies its limits. Later members of the same group widen that object. The input
		/// objects are not changed, and the output keeps the order in which groups first appear.
		/// </summary>
		internal static EncodingInfo[] Merge(EncodingInfo[] encodings) {
			var mergedEncodings = new List<EncodingInfo>();
			foreach (var encoding in encodings) {
				var mergedEncoding = FindEncoding(mergedEncodings, encoding.SynchronizationSource, encoding.RtpStreamId);
				if (mergedEncoding == null)
					mergedEncodings.Add(new EncodingInfo { SynchronizationSource = encoding.SynchronizationSource, RtpStreamId = encoding.RtpStreamId, Deactivated = encoding.Deactivated }.Extend(encoding));
				else
					mergedEncoding.Extend(encoding);
			}
			return mergedEncodings.ToArray();
		}

		/// <summary>
		/// A match on SSRC is tried first, and only for SSRCs of 0 or more; after that the stream
		/// ID is tried. An encoding with neither set returns null, so Merge always gives it its own
		/// entry.
		/// </summary>
		private static EncodingInfo FindEncoding(List<EncodingInfo> encodings, long synchronizationSource, string rtpStreamId) {
			if (synchronizationSource >= 0) {
				foreach (var encoding in encodings)
					if (encoding.SynchronizationSource == synchronizationSource)
						return encoding;
			}
			if (rtpStreamId != null) {
				foreach (var encoding in encodings)
					if (encoding.RtpStreamId == rtpStreamId)
						return encoding;
			}
			return null;
		}

		/// <summary>
		/// Builds a new encoding with the tighter limits of the two and no identity fields. Size
		/// and scale are taken together from the side whose scaled area is smaller. For example,
		/// 1280x720 at 0.5 (area 230400) against 800x600 unscaled (area 480000) takes the first
		/// side's size and scale.
		/// </summary>
		public static EncodingInfo Min(EncodingInfo encoding1, EncodingInfo encoding2) {
			var encoding = new EncodingInfo {
				Bitrate = MinInteger(encoding1.Bitrate, encoding2.Bitrate),
				FrameRate = MinDouble(encoding1.FrameRate, encoding2.FrameRate)
			};
			var scale1 = encoding1.ScaledSize;
			var scale2 = encoding2.ScaledSize;
			// MinSize always returns one of its arguments, so a reference comparison shows which
			// side won. When both scaled sizes are null, encoding1 is chosen.
			if (MinSize(scale1, scale2) == scale1) {
				encoding.Size = encoding1.Size;
				encoding.Scale = encoding1.Scale;
			}
			else {
				encoding.Size = encoding2.Size;
				encoding.Scale = encoding2.Scale;
			}
			return encoding;
		}

		/// <summary>
		/// Mirrors Min: takes the looser bitrate and frame rate, and the size and scale of the side
		/// with the larger scaled area. Ties and two null sizes go to encoding1.
		/// </summary>
		public static EncodingInfo Max(EncodingInfo encoding1, EncodingInfo encoding2) {
			var encoding = new EncodingInfo {
				Bitrate = MaxInteger(encoding1.Bitrate, encoding2.Bitrate),
				FrameRate = MaxDouble(encoding1.FrameRate, encoding2.FrameRate)
			};
			var scale1 = encoding1.ScaledSize;
			var scale2 = encoding2.ScaledSize;
			if (MaxSize(scale1, scale2) == scale1) {
				encoding.Size = encoding1.Size;
				encoding.Scale = encoding1.Scale;
			}
			else {
				encoding.Size = encoding2.Size;
				encoding.Scale = encoding2.Scale;
			}
			return encoding;
		}

		private static int MinInteger(int value1, int value2) {
			// -1 means unset, so the other value is used. If both are -1, the result stays -1.
			if (value1 == -1)
				return value2;
			if (value2 == -1)
				return value1;
			return MathAssistant.Min(value1, value2);
		}

		private static double MinDouble(double value1, double value2) {
			if (value1 == -1)
				return value2;
			if (value2 == -1)
				return value1;
			return MathAssistant.Min(value1, value2);
		}

		private static Size MinSize(Size value1, Size value2) {
			// A null size means no limit, so the other size wins. Otherwise pixel areas are
			// compared, and a tie returns value1.
			if (value1 == null)
				return value2;
			if (value2 == null)
				return value1;
			if (value2.Width*value2.Height < value1.Width*value1.Height)
				return value2;
			return value1;
		}

		private static int MaxInteger(int value1, int value2) {
			if (value1 == -1)
				return value2;
			if (value2 == -1)
				return value1;
			return MathAssistant.Max(value1, value2);
		}

		private static double MaxDouble(double value1, double value2) {
			if (value1 == -1)
				return value2;
			if (value2 == -1)
				return value1;
			return MathAssistant.Max(value1, value2);
		}

		private static Size MaxSize(Size value1, Size value2) {
			// A null size defers to the other one. Otherwise the larger pixel area wins, and a tie
			// keeps value1.
			if (value1 == null)
				return value2;
			if (value2 == null)
				return value1;
			if (value2.Width*value2.Height > value1.Width*value1.Height)
				return value2;
			return value1;
		}
	}
}
