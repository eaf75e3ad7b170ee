/*
 * Base for a single RTP header extension element, with the dispatch that decodes one element from
 * a buffer. It reads the element id in the form's width and maps it through the registry to a
 * type. It then hands the bytes to that type's parser, which reports how many bytes it used.
 */
using System;

namespace VALMEBEX.BelneLio.Rtp {
	internal abstract class HeaderExtensionElement
    {
        /// <summary>
        /// Produces the dictionary key HeaderExtension uses. The five known types and Unknown get
        /// fixed names, and any other value falls back to the enum's own name.
        /// </summary>
        public static String TypeToString(HeaderExtensionType headerExtensionType) {
            if (headerExtensionType == HeaderExtensionType.AbsSendTime) {
                return "AbsSendTime";
            } else if (headerExtensionType == HeaderExtensionType.SdesRtpStreamId) {
                return "SdesRtpStreamId";
            } else if (headerExtensionType == HeaderExtensionType.SdesRepairedRtpStreamId) {
                return "SdesRepairedRtpStreamId";
            } else if (headerExtensionType == HeaderExtensionType.SdesMid) {
                return "SdesMid";
            } else if (headerExtensionType == HeaderExtensionType.TransportWideCC) {
                return "TransportWideCC";
            } else if (headerExtensionType == HeaderExtensionType.Unknown) {
                return "Unknown";
            }
            return headerExtensionType.ToString();
        }

        /// <summary>
		/// Return the type of this header extension element.
		/// </summary>
		public HeaderExtensionType Type { get; protected set; }

		/// <summary>
		/// Return the one byte or two byte form.
		/// </summary>
		public HeaderExtensionForm Form { get; protected set; }

		/// <summary>
		/// Return the id negotiated in the offer/answer.
		/// </summary>
		public int Id { get; set; }

		/// <summary>
		/// Return the value of the extension element IN BYTES including the header byte but less padding bytes.
		/// </summary>
		public virtual int Length { get { return 1; } }

        internal abstract void FillBytes(DataBuffer buffer, int offset, out int bytesWritten);

		internal static HeaderExtensionElement ParseBytes(DataBuffer buf, int offset, HeaderExtensionForm form, HeaderExtensionRegistry registry, out int bytesRead) {
			int intId = 0;
			if (form == HeaderExtensionForm.OneByte) {
				// The one-byte form keeps the id in 4 bits of the first byte; the two-byte form
				// uses the whole byte.
				intId = buf.Read4(offset, 0);
			} else {
				intId = buf.Read8(offset);
			}
			// Id 0 marks a padding byte: one byte is consumed and no element is produced.
			if (intId == 0) {
				bytesRead = 1;
				return null;
			}
			// Ids the registry does not know come back as Unknown and are still parsed as unknown
			// elements, so their bytes are consumed rather than rejected.
			var type = registry.RegisteredTypeForRtpHeaderExtensionId(intId);
			switch (type) {
				case HeaderExtensionType.AbsSendTime:
					return HeaderAbsSendTime.ParseBytes(buf, offset, form, out bytesRead);
				case HeaderExtensionType.SdesMid:
					return HeaderSdesMid.ParseBytes(buf, offset, form, out bytesRead);
				case HeaderExtensionType.SdesRtpStreamId:
					return HeaderSdesRtpStreamId.ParseBytes(buf, offset, form, out bytesRead);
				case HeaderExtensionType.SdesRepairedRtpStreamId:
					return HeaderSdesRepairedRtpStreamId.ParseBytes(buf, offset, form, out bytesRead);
				case HeaderExtensionType.TransportWideCC:
					return HeaderTransportWideCC.ParseBytes(buf, offset, form, out bytesRead);
				case HeaderExtensionType.Unknown:
					return UnknownHeaderExtensionElement.ParseBytes(buf, offset, form, out bytesRead);
				// Reached only for enum values with no case here; it throws instead of guessing
				// the element's size.
				default:
					throw new Exception(string.Format("Error parsing an RTP Header Extension element of type {0}.", type.ToString()));
			}
		}
	}
}
