/*
 * Holds one application payload, either a string or a byte buffer, together with a list of typed
 * header elements, and converts it to and from a binary packet. GetBytes sizes the packet from the
 * fixed 4-byte header, each element's Length and the payload. It then writes the version and
 * content type into byte 0, a zero byte, the total header length at byte 2, the element bytes and
 * finally the payload. ParseBytes reads those fields back, walks the elements up to the declared
 * header length and builds the message from the rest, logging and returning null on malformed
 * input. The typed properties read and replace single elements in the shared element list.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace VALMEBEX.BelneLio
{
    internal class DataMessage
    {
        /// <summary>
        /// GetBytes takes buffers from this pool when DataBufferPool.IsSupported is true; otherwise
        /// it allocates a fresh buffer.
        /// </summary>
        static IDataBufferPool _DataBufferPool = DataBufferPool.GetTracer(typeof(DataMessage));
        static ILog _log = Log.GetLogger(typeof(DataMessage));
        #region Constants

        /// <summary>
        /// The element-backed numeric properties return this value when no matching element exists.
        /// </summary>
        internal const int IntUnset = -1;

        /// <summary>
        /// Bytes before the first header element: byte 0 carries version and content type, byte 1
        /// is written as zero, and bytes 2 and 3 hold the header length.
        /// </summary>
        private const int BelnelioFixedHeaderLen = 4;

        /// <summary>
        /// Constant 1; ParseBytes rejects any packet whose version field differs from this.
        /// </summary>
        internal int Version
        {
            get
            {
                return 1;
            }
        }

        #endregion Constants

        #region Properties

        /// <summary>
        /// Only the string constructor sets this; when it is set, GetBytes encodes it as UTF-8 and
        /// marks content type 1.
        /// </summary>
        public string DataString
        {
            get;
            private set;
        }

        /// <summary>
        /// Only the buffer constructor sets this; GetBytes marks content type 0 and copies it after
        /// the header.
        /// </summary>
        public DataBuffer DataBytes
        {
            get;
            private set;
        }

        /// <summary>
        /// Backing store for header elements; several elements of one type can coexist if they are
        /// added through the Elements setter.
        /// </summary>
        private List<DataMessageHeader.Element> _Elements = new List<DataMessageHeader.Element>();

        /// <summary>
        /// The getter returns a copy, so the loops below can change _Elements without disturbing an
        /// iteration in progress.
        /// </summary>
        internal DataMessageHeader.Element[] Elements
        {
            get
            {
                return _Elements.ToArray();
            }
            // Appends rather than replaces; a null array is ignored.
            set
            {
                if (value != null)
                {
                    _Elements.AddRange(value);
                }
            }
        }

        #endregion Properties

        #region Properties proxied for accessing Message Header Elements from the collection

        /// <summary>
        /// Returns the value of the first TimeToLive element, or IntUnset (-1) when there is none.
        /// </summary>
        internal Int64 TimeToLive
        {
            get
            {
                foreach (var element in Elements)
                {
                    if (element.Type == DataMessageHeader.Type.TimeToLive)
                    {
                        var ttlElement = (DataMessageHeader.TimeToLiveElement)element;
                        return ttlElement.TimeToLive;
                    }
                }
                return IntUnset;
            }
            // The loop iterates over a copy, so removing from _Elements inside it is allowed;
            // every existing TimeToLive element is dropped before the new one is appended at the
            // end.
            set
            {
                // Replace exiting value if present.
                foreach (var element in Elements)
                {
                    if (element.Type == DataMessageHeader.Type.TimeToLive)
                    {
                        _Elements.Remove(element);
                    }
                }
                _Elements.Add(new DataMessageHeader.TimeToLiveElement(value));
            }
        }

        /// <summary>
        /// Returns null when no ConnectionId element is present; the setter drops every existing
        /// one and appends the new value, null included.
        /// </summary>
        internal String RemoteConnectionId
        {
            get
            {
                foreach (var element in Elements)
                {
                    if (element.Type == DataMessageHeader.Type.ConnectionId)
                    {
                        var idElement = (DataMessageHeader.ConnectionIdElement)element;
                        return idElement.ConnectionId;
                    }
                }
                return null;
            }
            set
            {
                // Replace exiting value if present.
                foreach (var element in Elements)
                {
                    if (element.Type == DataMessageHeader.Type.ConnectionId)
                    {
                        _Elements.Remove(element);
                    }
                }
                _Elements.Add(new DataMessageHeader.ConnectionIdElement(value));
            }
        }

        /// <summary>
        /// Backed by the DeliveryAttempts element; reads -1 when absent, and setting it replaces
        /// all existing DeliveryAttempts elements.
        /// </summary>
        internal int NumberOfRetransmissions
        {
            get
            {
                foreach (var element in Elements)
                {
                    if (element.Type == DataMessageHeader.Type.DeliveryAttempts)
                    {
                        var idElement = (DataMessageHeader.DeliveryAttemptsElement)element;
                        return idElement.DeliveryAttempts;
                    }
                }
                return IntUnset;
            }
            set
            {
                // Replace exiting value if present.
                foreach (var element in Elements)
                {
                    if (element.Type == DataMessageHeader.Type.DeliveryAttempts)
                    {
                        _Elements.Remove(element);
                    }
                }
                _Elements.Add(new DataMessageHeader.DeliveryAttemptsElement(value));
            }
        }
        #endregion Properties proxied for accessing Message Header Elements from the collection

        #region Constructors

        public DataMessage(string messageString)
        {
            DataString = messageString;
        }

        public DataMessage(DataBuffer messageBytes)
        {
            DataBytes = messageBytes;
        }

        #endregion Constructors

        #region Methods

        /// <summary>
        /// Example: a 2-byte UTF-8 string with one 6-byte element gives headerLength 4 + 6 = 10 and
        /// packetLength 10 + 2 = 12, with the element at offset 4 and the payload at offset 10.
        /// </summary>
        internal DataBuffer GetBytes()
        {
            // Calculates the required size of the message binary chunks.
            int packetLength = BelnelioFixedHeaderLen;
            byte[] strChunk = null;
            int headerLength = BelnelioFixedHeaderLen;
            // A byte payload takes precedence over the string when sizing; the string is encoded
            // once here and reused when the payload is written.
            if (DataBytes != null)
            {
                packetLength += DataBytes.Length;
            }
            else if (DataString != null)
            {
                strChunk = Utf8.Encode(DataString);
                packetLength += strChunk.Length;
            }

            // Create a new bufferr of the required size in the message.
            // Copy in the segments in a sequence.
            // Write the fixed header.

            for (int k = 0; k < Elements.Length; k++)
            {
                var element = Elements[k];
                packetLength += element.Length;
                // The header length counts the fixed 4 bytes plus every element, so the payload
                // begins exactly at headerLength.
                headerLength += element.Length;
            }
            DataBuffer dataBuffer = null;
            if (DataBufferPool.IsSupported)
            {
                dataBuffer = _DataBufferPool.Take(packetLength);
            }
            else
            {
                dataBuffer = DataBuffer.Allocate(packetLength);
            }

            // Version and content type are written at positions 0 and 4 of byte 0, matching
            // Read4(0, 0) and Read4(0, 4) in ParseBytes.
            dataBuffer.Write4(Version, 0, 0);
            if (DataString != null)
            {
                dataBuffer.Write4(1, 0, 4);
            }
            else if (DataBytes != null)
            {
                dataBuffer.Write4(0, 0, 4);
            }
            dataBuffer.Write8(0, 1);
            // Stores the total header length, fixed part included, which ParseBytes uses as the
            // payload offset.
            dataBuffer.Write16(headerLength, 2);

            // Elements are laid out back to back, starting right after the fixed header.
            int offset = BelnelioFixedHeaderLen;
            for (int k = 0; k < Elements.Length; k++)
            {
                var element = Elements[k];

                int elementLen = element.Length;
                dataBuffer.Write(element.GetBytes(), offset);
                offset += elementLen;
            }

            // Write our app data now.
            if (strChunk != null)
            {
                // After the loop, offset equals headerLength, so the payload lands right after the
                // last element.
                dataBuffer.WriteBytes(strChunk, offset);
            }
            else if (DataBytes != null)
            {
                dataBuffer.Write(DataBytes, offset);
            }

            return dataBuffer;
        }

        /// <summary>
        /// Logs and returns null for a missing or short buffer, a version other than 1, a header
        /// length beyond the buffer, an unreadable or overrunning element, or an unknown content
        /// type.
        /// </summary>
        internal static DataMessage ParseBytes(DataBuffer buffer)
        {
            if (buffer == null || buffer.Length < BelnelioFixedHeaderLen)
            {
                _log.Error("Could not parse Data Message. Buffer is shorter than the fixed header.");
                return null;
            }

            var version = buffer.Read4(0, 0);
            if (version != 1)
            {
                _log.Error(String.Format(
                    "Cannot parse Belnelio Data Message of version {0}", version.ToString()));
                return null;
            }

            var contentType = buffer.Read4(0, 4);

            // The header length includes the 4 fixed bytes and is also the offset where the
            // payload starts.
            var headerLength = buffer.Read16(2);

            if (headerLength > buffer.Length)
            {
                _log.Error(String.Format(
                    "Could not parse Data Message. Header length declared to have {0} bytes, while the message has {1} bytes.",
                    headerLength.ToString(), buffer.Length.ToString()));
                return null;
            }

            int offset = 0;
            List<DataMessageHeader.Element> elements = null;

            // offset counts element bytes only; each element is read at offset plus
            // BelnelioFixedHeaderLen.
            if (headerLength > 0)
            {
                elements = new List<DataMessageHeader.Element>();
                int bytesParsed = IntUnset;
                DataMessageHeader.Element element = null;

                // Parse custom headers:
                while (offset + 4 < headerLength)
                {
                    // The loop runs while element space remains: with headerLength 4 nothing is
                    // read, and with headerLength 10 parsing starts at byte 4.
                    element = DataMessageHeader.Element.ParseBytes(buffer, BelnelioFixedHeaderLen + offset, out bytesParsed);
                    // A non-positive count would stop offset from advancing, so it is treated as a
                    // failure.
                    if (bytesParsed <= 0)
                    {
                        _log.Error("Could not parse Data Message. Header element could not be read.");
                        return null;
                    }
                    offset += bytesParsed;
                    // Rejects an element that reaches past the declared header; for example,
                    // headerLength 10 and a 7-byte element give 7 + 4 = 11 > 10.
                    if (offset + BelnelioFixedHeaderLen > headerLength)
                    {
                        _log.Error(String.Format(
                            "Could not parse Data Message. Header length declared to have {0} bytes, while {1} bytes of header length were read.",
                            headerLength.ToString(), (offset + BelnelioFixedHeaderLen).ToString()));
                        return null;
                    }
                    // A null element still has its bytes consumed, so it is skipped without losing
                    // position.
                    if (element != null)
                    {
                        elements.Add(element);
                    }
                }
            }

            DataMessage message = null;

            switch (contentType)
            {
                // Content type 0: the payload is the buffer from headerLength onward.
                case 0:
                    message = new DataMessage(buffer.Subset(headerLength));
                    break;

                // Content type 1: the payload is decoded as UTF-8 from headerLength onward.
                case 1:
                    message = new DataMessage(buffer.ReadUtf8String(headerLength));
                    break;

                default:
                    Log.Error(String.Format(
                        "Received a data message with an unknown payload {0}. Will not parse.", contentType.ToString()));
                    return null;
            }

            // Parsed elements are appended through the Elements setter in wire order.
            if (elements != null)
            {
                message.Elements = elements.ToArray();
            }

            return message;
        }

        #endregion Methods
    }
}
