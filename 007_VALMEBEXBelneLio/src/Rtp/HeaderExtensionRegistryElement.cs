/*
 * Carries one registry entry: id, type, URI and a direction the registry may change later. The
 * factory turns an SDP extmap attribute into an entry by matching its URI exactly against the five
 * supported extension URIs.
 */
using System;

namespace VALMEBEX.BelneLio.Rtp {
	internal class HeaderExtensionRegistryElement {
		public int Id { get; private set; }

		public HeaderExtensionType Type { get; private set; }

		public StreamDirection Direction { get; internal set; }

		public String Uri { get; private set; }

		public HeaderExtensionRegistryElement(int id, HeaderExtensionType type, StreamDirection direction, string uri) {
			Id = id;
			Type = type;
			Direction = direction;
			Uri = uri;
		}

		/// <summary>
		/// The attribute's id and direction are copied as they are; registration later decides
		/// whether that id can be kept.
		/// </summary>
		static internal HeaderExtensionRegistryElement GetElementFromAttribute(VALMEBEX.BelneLio.Sdp.Rtp.ExtMapAttribute extMapAttribute) {
			var uri = extMapAttribute.Uri;
			var id = extMapAttribute.Id;
			var direction = extMapAttribute.Direction;
			switch (uri) {
				case HeaderAbsSendTime.FormalName:
					return new HeaderExtensionRegistryElement(id, HeaderExtensionType.AbsSendTime, direction, uri);
				case "urn:ietf:params:rtp-hdrext:sdes:mid":
					return new HeaderExtensionRegistryElement(id, HeaderExtensionType.SdesMid, direction, uri);
				case "urn:ietf:params:rtp-hdrext:sdes:rtp-stream-id":
					return new HeaderExtensionRegistryElement(id, HeaderExtensionType.SdesRtpStreamId, direction, uri);
				case "urn:ietf:params:rtp-hdrext:sdes:repaired-rtp-stream-id":
					return new HeaderExtensionRegistryElement(id, HeaderExtensionType.SdesRepairedRtpStreamId, direction, uri);
				case "http://www.ietf.org/id/draft-holmer-rmcat-transport-wide-cc-extensions-01":
					return new HeaderExtensionRegistryElement(id, HeaderExtensionType.TransportWideCC, direction, uri);
				// An unrecognised URI yields null instead of an entry.
				default:
					return null;
			}
		}
	}
}
