using System.Collections.Generic;

namespace VALMEBEX.BelneLio.Dtls
{
	/// <summary>
	/// A DTLS record as it travels in a datagram (RFC 6347 section 4.1): 13-byte header, then the fragment.
	/// </summary>
	public class Message
	{
		/// <summary>
		/// The length of the record header.
		/// </summary>
		public const int HeaderLength = 13;

		/// <summary>
		/// Gets the record content type.
		/// </summary>
		public ContentType ContentType { get; private set; }

		/// <summary>
		/// Gets the handshake message type, for plaintext (epoch 0) handshake records; otherwise Unknown.
		/// </summary>
		public HandshakeType HandshakeType { get; private set; }

		/// <summary>
		/// Gets the protocol version (e.g. 0xFEFF for DTLS 1.0, 0xFEFD for DTLS 1.2).
		/// </summary>
		public int Version { get; private set; }

		/// <summary>
		/// Gets the epoch.
		/// </summary>
		public int Epoch { get; private set; }

		/// <summary>
		/// Gets the sequence number.
		/// </summary>
		public long SequenceNumber { get; private set; }

		/// <summary>
		/// Gets the fragment (the record payload).
		/// </summary>
		public DataBuffer Fragment { get; private set; }

		/// <summary>
		/// Gets a copy of the whole record (header and fragment).
		/// </summary>
		public DataBuffer Raw { get; private set; }

		private Message()
		{ }

		/// <summary>
		/// Parses the DTLS records in a datagram. Returns null if the buffer is not a well-formed sequence of records.
		/// </summary>
		public static Message[] ParseMultiple(DataBuffer buffer)
		{
			// A buffer shorter than one header cannot hold a record, so it yields null rather than
			// an empty array.
			if (buffer == null || buffer.Length < HeaderLength)
			{
				return null;
			}
			var messages = new List<Message>();
			var offset = 0;
			while (offset + HeaderLength <= buffer.Length)
			{
				var contentTypeValue = buffer.Read8(offset);
				var version = buffer.Read16(offset + 1);
				var epoch = buffer.Read16(offset + 3);
				// The 48-bit sequence number is read as three 16-bit words; e.g. words 0x0000,
				// 0x0001, 0x0002 give 0x10002.
				var sequenceNumber = ((long)buffer.Read16(offset + 5) << 32) | ((long)buffer.Read16(offset + 7) << 16) | (long)buffer.Read16(offset + 9);
				var length = buffer.Read16(offset + 11);
				// One record whose declared length runs past the buffer rejects the whole
				// datagram.
				if (offset + HeaderLength + length > buffer.Length)
				{
					return null;
				}

				var message = new Message();
				message.ContentType = ToContentType(contentTypeValue);
				message.Version = version;
				message.Epoch = epoch;
				message.SequenceNumber = sequenceNumber;
				message.Raw = buffer.Subset(offset, HeaderLength + length).Copy();
				// Fragment is cut from Raw, not from the incoming datagram.
				message.Fragment = message.Raw.Subset(HeaderLength, length);
				message.HandshakeType = HandshakeType.Unknown;
				// Only epoch 0 handshakes are plaintext; in later epochs the first fragment byte
				// is not a message type.
				if (message.ContentType == ContentType.Handshake && epoch == 0 && length > 0)
				{
					message.HandshakeType = ToHandshakeType(buffer.Read8(offset + HeaderLength));
				}
				messages.Add(message);
				offset += HeaderLength + length;
			}
			// Trailing bytes too short for a header also reject the whole datagram.
			if (offset != buffer.Length)
			{
				return null;
			}
			return messages.ToArray();
		}

		/// <summary>
		/// Undeclared values map to Unknown instead of becoming undefined enum values.
		/// </summary>
		private static ContentType ToContentType(int value)
		{
			switch (value)
			{
				case 20:
				case 21:
				case 22:
				case 23:
					return (ContentType)value;
				default:
					return ContentType.Unknown;
			}
		}

		private static HandshakeType ToHandshakeType(int value)
		{
			switch (value)
			{
				case 0:
				case 1:
				case 2:
				case 3:
				case 4:
				case 11:
				case 12:
				case 13:
				case 14:
				case 15:
				case 16:
				case 20:
					return (HandshakeType)value;
				default:
					return HandshakeType.Unknown;
			}
		}
	}
}
