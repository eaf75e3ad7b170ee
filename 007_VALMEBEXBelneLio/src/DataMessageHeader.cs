using System;

namespace VALMEBEX.BelneLio
{
    /// <summary>
    /// The optional header elements of a data channel message (see <see cref="DataMessage"/>).
    /// Each element is written as a 16-bit type, a 16-bit value length and the value.
    /// </summary>
    internal static class DataMessageHeader
    {
        /// <summary>
        /// The length of an element's own header (type and value length).
        /// </summary>
        internal const int ElementHeaderLength = 4;

        /// <summary>
        /// Header element types.
        /// </summary>
        internal enum Type
        {
            /// <summary>
            /// The message's time to live (milliseconds), a signed 64-bit value.
            /// </summary>
            TimeToLive = 1,

            /// <summary>
            /// The id of the connection that sent the message, a UTF-8 string.
            /// </summary>
            ConnectionId = 2,

            /// <summary>
            /// The number of delivery attempts made, a 32-bit value.
            /// </summary>
            DeliveryAttempts = 3
        }

        /// <summary>
        /// A header element.
        /// </summary>
        internal abstract class Element
        {
            static ILog _log = Log.GetLogger(typeof(Element));

            /// <summary>
            /// Gets the element type.
            /// </summary>
            public DataMessageHeader.Type Type { get; private set; }

            /// <summary>
            /// Gets the length of the element in bytes, its own header included.
            /// </summary>
            public int Length
            {
                // A 3-byte connection id gives 4 + 3 = 7 bytes.
                get { return ElementHeaderLength + ValueLength; }
            }

            /// <summary>
            /// Gets the length of the value in bytes.
            /// </summary>
            protected abstract int ValueLength { get; }

            /// <summary>
            /// Each subclass fixes its type here. ValueLength must match what WriteValue writes,
            /// because GetBytes sizes the buffer from it.
            /// </summary>
            protected Element(DataMessageHeader.Type type)
            {
                Type = type;
            }

            /// <summary>
            /// Writes the value at an offset of a buffer that has room for it.
            /// </summary>
            protected abstract void WriteValue(DataBuffer buffer, int offset);

            /// <summary>
            /// Gets the bytes of the element.
            /// </summary>
            public DataBuffer GetBytes()
            {
                var valueLength = ValueLength;
                // Layout: the type is at offset 0, the value length at 2, and the value from 4.
                var buffer = DataBuffer.Allocate(ElementHeaderLength + valueLength);
                buffer.Write16((int)Type, 0);
                // The length field is 16 bits, so values are limited to 65535 bytes.
                buffer.Write16(valueLength, 2);
                WriteValue(buffer, ElementHeaderLength);
                return buffer;
            }

            /// <summary>
            /// Parses an element at an offset of a buffer.
            /// </summary>
            /// <param name="buffer">The buffer.</param>
            /// <param name="offset">The offset of the element.</param>
            /// <param name="bytesParsed">The length of the element read, or -1 if it could not be read.</param>
            /// <returns>The element, or <c>null</c> if its type is unknown (it is skipped) or it could not be read.</returns>
            public static Element ParseBytes(DataBuffer buffer, int offset, out int bytesParsed)
            {
                bytesParsed = DataMessage.IntUnset;
                // The element header, and then the value, must both fit in the buffer before
                // anything is read.
                if (buffer == null || offset + ElementHeaderLength > buffer.Length)
                {
                    return null;
                }

                var type = buffer.Read16(offset);
                var valueLength = buffer.Read16(offset + 2);
                var valueOffset = offset + ElementHeaderLength;
                if (valueOffset + valueLength > buffer.Length)
                {
                    return null;
                }

                Element element = null;
                switch ((DataMessageHeader.Type)type)
                {
                    case DataMessageHeader.Type.TimeToLive:
                        // A fixed-size type with the wrong length fails the whole element and
                        // leaves bytesParsed unset, unlike an unknown type.
                        if (valueLength != 8)
                        {
                            return null;
                        }
                        element = new TimeToLiveElement(buffer.Read64Signed(valueOffset));
                        break;

                    case DataMessageHeader.Type.ConnectionId:
                        element = new ConnectionIdElement(buffer.ReadUtf8String(valueOffset, valueLength));
                        break;

                    case DataMessageHeader.Type.DeliveryAttempts:
                        if (valueLength != 4)
                        {
                            return null;
                        }
                        element = new DeliveryAttemptsElement((int)buffer.Read32Signed(valueOffset));
                        break;

                    // An unknown type yields null but still reports its length, so the caller can
                    // step over it.
                    default:
                        _log.Debug(String.Format("Skipping data message header element of unknown type {0}.", type.ToString()));
                        break;
                }

                // bytesParsed is set only on paths that read a whole element. A caller can
                // therefore tell a skipped element (null with a length) from an unreadable one.
                bytesParsed = ElementHeaderLength + valueLength;
                return element;
            }
        }

        /// <summary>
        /// The time to live of a message.
        /// </summary>
        internal class TimeToLiveElement : Element
        {
            public long TimeToLive { get; private set; }

            public TimeToLiveElement(long timeToLive)
                : base(DataMessageHeader.Type.TimeToLive)
            {
                TimeToLive = timeToLive;
            }

            protected override int ValueLength
            {
                get { return 8; }
            }

            protected override void WriteValue(DataBuffer buffer, int offset)
            {
                buffer.Write64(TimeToLive, offset);
            }
        }

        /// <summary>
        /// The id of the connection that sent a message.
        /// </summary>
        internal class ConnectionIdElement : Element
        {
            private byte[] _Bytes;

            public string ConnectionId { get; private set; }

            public ConnectionIdElement(string connectionId)
                : base(DataMessageHeader.Type.ConnectionId)
            {
                ConnectionId = connectionId;
                // A null id is written as an empty value, so the element is just its 4-byte
                // header.
                _Bytes = connectionId == null ? new byte[0] : Utf8.Encode(connectionId);
            }

            protected override int ValueLength
            {
                get { return _Bytes.Length; }
            }

            protected override void WriteValue(DataBuffer buffer, int offset)
            {
                buffer.WriteBytes(_Bytes, offset);
            }
        }

        /// <summary>
        /// The number of delivery attempts of a message.
        /// </summary>
        internal class DeliveryAttemptsElement : Element
        {
            public int DeliveryAttempts { get; private set; }

            public DeliveryAttemptsElement(int deliveryAttempts)
                : base(DataMessageHeader.Type.DeliveryAttempts)
            {
                DeliveryAttempts = deliveryAttempts;
            }

            protected override int ValueLength
            {
                get { return 4; }
            }

            protected override void WriteValue(DataBuffer buffer, int offset)
            {
                buffer.Write32(DeliveryAttempts, offset);
            }
        }
    }
}
