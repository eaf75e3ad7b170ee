/*
 * Holds the RTP header extension elements carried by one packet, at most one per element type, and
 * converts them to and from wire bytes in the one-byte or two-byte form. Parsing reads the 4-byte
 * extension header and checks the declared length. It then asks HeaderExtensionElement to decode
 * each element through the registry's id-to-type mapping. Typed properties read and replace
 * entries in a dictionary guarded by a private lock, and serialization works from a snapshot of
 * that dictionary.
 */
using System;
using System.Collections.Generic;

namespace VALMEBEX.BelneLio.Rtp {
	internal class HeaderExtension : IRtpHeaderExtension {
		object _Lock = new object();

		/// <summary>
		/// Keyed by TypeToString of the element type, so a second element of the same type replaces
		/// the first, and every element of Unknown type shares one slot.
		/// </summary>
		Dictionary<String, HeaderExtensionElement> _HeaderExtensionElements = new Dictionary<String, HeaderExtensionElement>();

		byte[] _Id;

		static IDataBufferPool _DataBufferPool = DataBufferPool.GetTracer(typeof(HeaderExtension));

		public HeaderExtensionForm Form { get; private set; }

		/// <summary>
		/// Copies the values under the lock so callers can enumerate without holding it; later
		/// changes do not affect the returned array.
		/// </summary>
		public HeaderExtensionElement[] HeaderExtensionElements {
			get { 
				var list = new List<HeaderExtensionElement>();
				lock (_Lock) {
					list.AddRange(_HeaderExtensionElements.Values);
				}
				return list.ToArray();
			}
		}

		public HeaderAbsSendTime AbsSendTime {
			get {
				return GetHeaderExtension(HeaderExtensionType.AbsSendTime) as HeaderAbsSendTime;
			}
			set {
				SetHeaderExtension(HeaderExtensionType.AbsSendTime, value);
			}
		}

		public HeaderTransportWideCC TransportWideCC {
			get {
				return GetHeaderExtension(HeaderExtensionType.TransportWideCC) as HeaderTransportWideCC;
			}
			set {
				SetHeaderExtension(HeaderExtensionType.TransportWideCC, value);
			}
		}

		public HeaderSdesMid SdesMid {
			get {
				return GetHeaderExtension(HeaderExtensionType.SdesMid) as HeaderSdesMid;
			}
			set {
				SetHeaderExtension(HeaderExtensionType.SdesMid, value);
			}
		}

		public HeaderSdesRtpStreamId SdesRtpStreamId {
			get {
				return GetHeaderExtension(HeaderExtensionType.SdesRtpStreamId) as HeaderSdesRtpStreamId;
			}
			set {
				SetHeaderExtension(HeaderExtensionType.SdesRtpStreamId, value);
			}
		}

		public HeaderSdesRepairedRtpStreamId SdesRepairedRtpStreamId {
			get {
				return GetHeaderExtension(HeaderExtensionType.SdesRepairedRtpStreamId) as HeaderSdesRepairedRtpStreamId;
			}
			set {
				SetHeaderExtension(HeaderExtensionType.SdesRepairedRtpStreamId, value);
			}
		}

		private HeaderExtensionElement GetHeaderExtension(HeaderExtensionType type) {
			HeaderExtensionElement element = null;
			lock (_Lock) {
				_HeaderExtensionElements.TryGetValue(HeaderExtensionElement.TypeToString(type), out element);
			}
			return element;
		}

		/// <summary>
		/// Assigning null to any typed property removes that type's entry instead of storing null.
		/// </summary>
		private void SetHeaderExtension(HeaderExtensionType type, HeaderExtensionElement element) {
			if (element == null) {
				lock(_Lock) {
					_HeaderExtensionElements.Remove(HeaderExtensionElement.TypeToString(type));
				}
			} else {
				lock(_Lock) {
					_HeaderExtensionElements[HeaderExtensionElement.TypeToString(type)] = element;
				}
			}
		}

		public int ExtensionElementCount {
			get { lock (_Lock) { return _HeaderExtensionElements.Count;  } }
		}

		public int AppBits { get; private set; }

		/// <summary>
		/// Built lazily and cached; Form and AppBits are only set in the constructor, so the cached
		/// value stays valid. The one-byte form uses the 0xBEDE marker, and the two-byte form uses
		/// 0x10 followed by AppBits as a byte.
		/// </summary>
		public byte[] Id {
			get {
				if (_Id == null) {
					if (Form == HeaderExtensionForm.OneByte) {
						_Id = Binary.ToBytes16(0xBEDE, false);
					} else {
						_Id = new byte[] {
							0x10,
							(byte)AppBits
						};
					}
				}
				return _Id;
			}
		}

		public HeaderExtension(HeaderExtensionForm form, HeaderExtensionElement[] elements) : this(form, elements, 0) {
		}

		public HeaderExtension(HeaderExtensionForm form, HeaderExtensionElement[] elements, int appBits) : base() {
			Form = form;
			foreach (var element in elements) {
				_HeaderExtensionElements[HeaderExtensionElement.TypeToString(element.Type)] = element;
			}
			AppBits = appBits;
		}


		internal DataBuffer GetData() {
			var buffer = _DataBufferPool.Take(8);
			FillBytes(this, buffer, 0, true);
			return buffer;
		}

		public void FillBuffer(DataBuffer buffer, int offset) {
			FillBytes(this, buffer, offset, false);		
		}

		/// <summary>
		/// Elements are written back to back after the optional 4-byte header, then zero bytes pad
		/// the run to a multiple of four. The length field is written after the elements because it
		/// depends on how many bytes they took.
		/// </summary>
		private static void FillBytes(HeaderExtension extension, DataBuffer buffer, int offset, bool includeHeader) {
			int written = 0;
			if (includeHeader) {
				written = 4;
				buffer.WriteBytes(extension.Id, offset);	
			}

			foreach (var elem in extension.HeaderExtensionElements) {
				int writtenPer = 0;
				elem.FillBytes(buffer, offset + written, out writtenPer);
				written += writtenPer;
			}
			if (includeHeader) {
				// Example: one 4-byte element gives written 8; (8 + 2) / 4 = 2 in integer
				// division, and minus 1 gives a length field of 1 word.
				var length32bit = (int)MathAssistant.Ceil(((written + 2) / 4) - 1);
				buffer.Write16(length32bit, offset + 2);
			}
			// Example: written 7 gives 4 - 3 = 1 zero byte; a multiple of four gives 4, which
			// becomes 0.
			var paddingBytes = 4 - (written % 4);
			if (paddingBytes == 4) {
				paddingBytes = 0;
			}
			for (int i = 0; i < paddingBytes; i++) {
				buffer.Write8(0, offset + written);
				written++;
			}
		}

		/// <summary>
		/// Element bytes, header excluded, rounded up to 32-bit words: elements of 4 and 3 bytes
		/// give ceil(7 / 4) = 2.
		/// </summary>
		public int Length {
			get {
				HeaderExtensionElement[] elements = HeaderExtensionElements;
				if (elements == null) {
					return 0;
				}
				int written = 0;
				foreach (HeaderExtensionElement element in elements) {
					written += element.Length;
				}
				written = (int)MathAssistant.Ceil(written / 4f);
				return written;
			}
		}

		internal static HeaderExtension ParseBytes(DataBuffer bytes, HeaderExtensionRegistry registry) {
			if (bytes.Length < 4) {
				throw new Exception("Error parsing an RTP Header Extension: the header is truncated.");
			}
			var fourth = bytes.Read8(0);
			var form = HeaderExtensionForm.OneByte;
			int appBits = 0;
			// Only 0x10 in the first byte selects the two-byte form and reads AppBits from the
			// second; any other value is treated as the one-byte form.
			if (fourth == 0x10) {
				form = HeaderExtensionForm.TwoByte;
				appBits = bytes.Read8(1);
			}
			var extensionLength = bytes.Read16(2) * 4;
			// The declared length is in 32-bit words, so a field of 2 needs at least 8 bytes after
			// the header.
			if (extensionLength > bytes.Length - 4) {
				throw new Exception(string.Format("Error parsing an RTP Header Extension: declared length {0} exceeds the available {1} bytes.", extensionLength, bytes.Length - 4));
			}
			return ParsePayload(bytes.Subset(4, extensionLength), registry, form, appBits);
		}

		internal static HeaderExtension ParsePayload(DataBuffer payload, HeaderExtensionRegistry registry, HeaderExtensionForm form, int appBits) {
			int offset = 0;
			var elements = new List<HeaderExtensionElement>();
			HeaderExtensionElement element = null;
			// Progress depends on each element reporting a positive bytesRead; padding bytes
			// report 1 and yield null, which is skipped.
			while (offset < payload.Length) {
				int bytesRead = 0;
				element = HeaderExtensionElement.ParseBytes(payload, offset, form, registry, out bytesRead);
				if (element != null) {
					elements.Add(element);
				}
				offset += bytesRead;
			}
			return new HeaderExtension(form, elements.ToArray(), appBits);
		}

		internal static HeaderExtension ParseRawHeaderExtension(RawHeaderExtension rawHeaderExtension, HeaderExtensionRegistry registry) {
			return HeaderExtension.ParsePayload(DataBuffer.Wrap(rawHeaderExtension.Payload), registry, rawHeaderExtension.Form, rawHeaderExtension.AppBits);

		}
	}
}
