namespace VALMEBEX.BelneLio.Rtp {
	internal class HeaderAbsSendTime : HeaderDataDescription {
		internal const string FormalName = "http://www.webrtc.org/experiments/rtp-hdrext/abs-send-time";

		/// <summary>
		/// Return the absolute sender time in 24-bits as described https://tools.ietf.org/html/draft-ietf-avtext-abs-send-time-01 (with wraparound).
		/// </summary>
		public long AbsSendTime24 {
			// The getter returns the stored 24-bit wire value, while the setter takes a full
			// 64-bit NTP timestamp and converts it.
			get {
				return Binary.FromBytes24(Data, 0, false);
			}
			set {
				Data = Binary.ToBytes24(NtpTimestampToAbsSendTime24(value), false);
			}
		}

		public HeaderAbsSendTime(HeaderExtensionForm form, long ntpTimestamp) : base(HeaderExtensionType.AbsSendTime, form, -1, Binary.ToBytes24(NtpTimestampToAbsSendTime24(ntpTimestamp), false)) {			
		}

		public HeaderAbsSendTime(HeaderExtensionForm form, int id, byte[] absSendTimeBytes) : base(HeaderExtensionType.AbsSendTime, form, id, absSendTimeBytes) {
		}

		public static HeaderAbsSendTime ParseBytes(DataBuffer buffer, int offset, HeaderExtensionForm form, out int bytesRead) {
			int id;
			byte[] bytes;
			HeaderDataDescription.ParseBytes(buffer, offset, form, out bytesRead, out id, out bytes);
			return new HeaderAbsSendTime(form, id, bytes);
		}

		/// <summary>
		/// Example: NTP seconds 65 with fraction 0x80000000 (half a second) gives 0x060000; 65
		/// wraps to 1 in the 6 integer bits, so the value repeats every 64 seconds.
		/// </summary>
		private static int NtpTimestampToAbsSendTime24(long ntpTimestamp) {
			// RTP abs-send-time is represented by the NTP timestamp truncated to 24 bits of data: 
			// 6 bits for the integer part and 18 bits for the fractional part.
			return (int)(BitAssistant.RightShiftLong(ntpTimestamp, 14) & 0x00FFFFFF);
		}
	}
}
