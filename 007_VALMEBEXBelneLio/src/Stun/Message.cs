/*
 * Models a STUN/TURN message as a 20-byte header plus an ordered list of attributes, and converts
 * it to and from the wire format. ReadFrom checks the header, uses CreateMessage to pick a
 * concrete subclass from the method and class bits, then reads the attributes one at a time and
 * stores each through SetAttribute, so a later attribute of the same type replaces an earlier one.
 * WriteTo writes the header and every ordinary attribute, then writes MESSAGE-INTEGRITY and
 * FINGERPRINT last. Each of those two is given a view of the bytes already written, so it can
 * compute its value over them. The typed Get/Set pairs all wrap one lookup routine and one
 * replace-by-type routine.
 */
using System;
using System.Collections.Generic;

using VALMEBEX.BelneLio.Stun.Ice;
using VALMEBEX.BelneLio.Stun.Turn;

namespace VALMEBEX.BelneLio.Stun {
    // https://tools.ietf.org/html/rfc3489
    // https://tools.ietf.org/html/rfc5389
    // https://tools.ietf.org/html/rfc5766

    public abstract class Message {
        /// <summary>
        /// The header holds 2 bytes of type, 2 bytes of length, a 4-byte magic cookie and a 12-byte
        /// transaction id. The length field counts only the bytes after the header, so GetLength
        /// adds this size back, and ReadFrom needs at least this many bytes before it reads
        /// anything.
        /// </summary>
        private const int HeaderSize = 20;

        // http://www.iana.org/assignments/stun-parameters/stun-parameters.xhtml

        public abstract int Method { get; }

        /// <summary>
        /// These are STUN method codes. ReadFrom keeps only the low 4 bits of the second header
        /// byte, and WriteTo writes the method into that single byte, so every code here must stay
        /// within 0x0..0xf.
        /// </summary>
        public static int BindingMethod {
            get {
                return 0x0001;
            }
        }

        public static int AllocateMethod {
            get {
                return 0x0003;
            }
        }

        public static int RefreshMethod {
            get {
                return 0x0004;
            }
        }

        public static int SendMethod {
            get {
                return 0x0006;
            }
        }

        public static int DataMethod {
            get {
                return 0x0007;
            }
        }

        public static int CreatePermissionMethod {
            get {
                return 0x0008;
            }
        }

        public static int ChannelBindMethod {
            get {
                return 0x0009;
            }
        }

        public static int ConnectMethod {
            get {
                return 0x000a;
            }
        }

        public static int ConnectionBindMethod {
            get {
                return 0x000b;
            }
        }

        public static int ConnectionAttemptMethod {
            get {
                return 0x000c;
            }
        }

        /// <summary>
        /// The four bytes are MagicCookieValue written big-endian.
        /// </summary>
        static Message() {
            MagicCookieBytes = new byte[] { 0x21, 0x12, 0xA4, 0x42 };
        }

        /// <summary>
        /// Maps a method and a class to a new concrete message. Only the response classes receive
        /// transactionId here, and ReadFrom overwrites TransactionId afterwards in every case.
        /// Combinations not listed, such as a Send request or an Allocate indication, return null,
        /// as does any unknown method. ReadFrom treats null as an unreadable message.
        /// </summary>
        public static Message CreateMessage(int method, MessageType messageType, DataBuffer transactionId) {
            if (method == BindingMethod) {
                if (messageType == MessageType.Request) {
                    return new BindingRequest();
                } else if (messageType == MessageType.Indication) {
                    return new BindingIndication();
                } else if (messageType == MessageType.SuccessResponse) {
                    return new BindingResponse(transactionId, true);
                } else if (messageType == MessageType.ErrorResponse) {
                    return new BindingResponse(transactionId, false);
                }
            } else if (method == AllocateMethod) {
                if (messageType == MessageType.Request) {
                    return new AllocateRequest();
                } else if (messageType == MessageType.SuccessResponse) {
                    return new AllocateResponse(transactionId, true);
                } else if (messageType == MessageType.ErrorResponse) {
                    return new AllocateResponse(transactionId, false);
                }
            } else if (method == RefreshMethod) {
                if (messageType == MessageType.Request) {
                    return new RefreshRequest();
                } else if (messageType == MessageType.SuccessResponse) {
                    return new RefreshResponse(transactionId, true);
                } else if (messageType == MessageType.ErrorResponse) {
                    return new RefreshResponse(transactionId, false);
                }
            } else if (method == SendMethod) {
                if (messageType == MessageType.Indication) {
                    return new SendIndication();
                }
            } else if (method == DataMethod) {
                if (messageType == MessageType.Indication) {
                    return new DataIndication();
                }
            } else if (method == CreatePermissionMethod) {
                if (messageType == MessageType.Request) {
                    return new CreatePermissionRequest();
                } else if (messageType == MessageType.SuccessResponse) {
                    return new CreatePermissionResponse(transactionId, true);
                } else if (messageType == MessageType.ErrorResponse) {
                    return new CreatePermissionResponse(transactionId, false);
                }
            } else if (method == ChannelBindMethod) {
                if (messageType == MessageType.Request) {
                    return new ChannelBindRequest();
                } else if (messageType == MessageType.SuccessResponse) {
                    return new ChannelBindResponse(transactionId, true);
                } else if (messageType == MessageType.ErrorResponse) {
                    return new ChannelBindResponse(transactionId, false);
                }
            } else if (method == ConnectMethod) {
                if (messageType == MessageType.Request) {
                    return new ConnectRequest();
                } else if (messageType == MessageType.SuccessResponse) {
                    return new ConnectResponse(transactionId, true);
                } else if (messageType == MessageType.ErrorResponse) {
                    return new ConnectResponse(transactionId, false);
                }
            } else if (method == ConnectionBindMethod) {
                if (messageType == MessageType.Request) {
                    return new ConnectionBindRequest();
                } else if (messageType == MessageType.SuccessResponse) {
                    return new ConnectionBindResponse(transactionId, true);
                } else if (messageType == MessageType.ErrorResponse) {
                    return new ConnectionBindResponse(transactionId, false);
                }
            } else if (method == ConnectionAttemptMethod) {
                if (messageType == MessageType.Indication) {
                    return new ConnectionAttemptIndication();
                }
            }

            return null;
        }

        public MessageType MessageType { get; private set; }

        public static byte[] MagicCookieBytes { get; private set; }

        public static long MagicCookieValue {
            get {
                // magic cookie is required for RFC 5389 and is ignored by RFC 3489
                return 0x2112A442;
            }
        }

        public DataBuffer TransactionId { get; private set; }

        /// <summary>
        /// Attributes are kept in insertion order, with at most one per type value, because
        /// SetAttribute removes older entries of the same type before it appends the new one.
        /// </summary>
        private List<Attribute> AttributeList { get; set; }
        /// <summary>
        /// Builds a new array on each call, so changing the returned array does not change the
        /// message.
        /// </summary>
        public Attribute[] Attributes {
            get {
                return AttributeList.ToArray();
            }
        }

        /// <summary>
        /// In each Get/Set pair below, Get returns the first stored attribute with that type value,
        /// or null if there is none. Set drops any attribute with the same type value and appends
        /// the new one at the end of the list.
        /// </summary>
        public AlternateServerAttribute GetAlternateServer() {
            return (AlternateServerAttribute)GetAttribute(Attribute.AlternateServerType);
        }

        public void SetAlternateServer(AlternateServerAttribute attribute) {
            SetAttribute(attribute);
        }

        public void SetTransactionTransmitCounter(TransactionTransmitCounterAttribute attribute) {
            SetAttribute(attribute);
        }

        public TransactionTransmitCounterAttribute GetTransactionTransmitCounter() {
            return (TransactionTransmitCounterAttribute)GetAttribute(Attribute.TransactionTransmitCounterType);
        }

        public ErrorCodeAttribute GetErrorCode() {
            return (ErrorCodeAttribute)GetAttribute(Attribute.ErrorCodeType);
        }

        public void SetErrorCode(ErrorCodeAttribute attribute) {
            SetAttribute(attribute);
        }

        public FingerprintAttribute GetFingerprint() {
            return (FingerprintAttribute)GetAttribute(Attribute.FingerprintType);
        }

        public void SetFingerprint(FingerprintAttribute attribute) {
            SetAttribute(attribute);
        }

        public MappedAddressAttribute GetMappedAddress() {
            return (MappedAddressAttribute)GetAttribute(Attribute.MappedAddressType);
        }

        public void SetMappedAddress(MappedAddressAttribute attribute) {
            SetAttribute(attribute);
        }

        public MessageIntegrityAttribute GetMessageIntegrity() {
            return (MessageIntegrityAttribute)GetAttribute(Attribute.MessageIntegrityType);
        }

        public void SetMessageIntegrity(MessageIntegrityAttribute attribute) {
            SetAttribute(attribute);
        }

        public NonceAttribute GetNonce() {
            return (NonceAttribute)GetAttribute(Attribute.NonceType);
        }

        public void SetNonce(NonceAttribute attribute) {
            SetAttribute(attribute);
        }

        public RealmAttribute GetRealm() {
            return (RealmAttribute)GetAttribute(Attribute.RealmType);
        }

        public void SetRealm(RealmAttribute attribute) {
            SetAttribute(attribute);
        }

        public SoftwareAttribute GetSoftware() {
            return (SoftwareAttribute)GetAttribute(Attribute.SoftwareType);
        }

        public void SetSoftware(SoftwareAttribute attribute) {
            SetAttribute(attribute);
        }

        public UnknownAttributesAttribute GetUnknownAttributes() {
            return (UnknownAttributesAttribute)GetAttribute(Attribute.UnknownAttributesType);
        }

        public void SetUnknownAttributes(UnknownAttributesAttribute attribute) {
            SetAttribute(attribute);
        }

        public UsernameAttribute GetUsername() {
            return (UsernameAttribute)GetAttribute(Attribute.UsernameType);
        }

        public void SetUsername(UsernameAttribute attribute) {
            SetAttribute(attribute);
        }

        public XorMappedAddressAttribute GetXorMappedAddress() {
            return (XorMappedAddressAttribute)GetAttribute(Attribute.XorMappedAddressType);
        }

        public void SetXorMappedAddress(XorMappedAddressAttribute attribute) {
            SetAttribute(attribute);
        }

        public ControlledAttribute GetIceControlled() {
            return (ControlledAttribute)GetAttribute(Attribute.ControlledType);
        }

        public void SetIceControlled(ControlledAttribute attribute) {
            SetAttribute(attribute);
        }

        public ControllingAttribute GetIceControlling() {
            return (ControllingAttribute)GetAttribute(Attribute.ControllingType);
        }

        public void SetIceControlling(ControllingAttribute attribute) {
            SetAttribute(attribute);
        }

        public PriorityAttribute GetPriority() {
            return (PriorityAttribute)GetAttribute(Attribute.PriorityType);
        }

        public void SetPriority(PriorityAttribute attribute) {
            SetAttribute(attribute);
        }

        public UseCandidateAttribute GetUseCandidate() {
            return (UseCandidateAttribute)GetAttribute(Attribute.UseCandidateType);
        }

        public void SetUseCandidate(UseCandidateAttribute attribute) {
            SetAttribute(attribute);
        }

        public ChannelNumberAttribute GetChannelNumber() {
            return (ChannelNumberAttribute)GetAttribute(Attribute.ChannelNumberType);
        }

        public void SetChannelNumber(ChannelNumberAttribute attribute) {
            SetAttribute(attribute);
        }

        public ConnectionIdAttribute GetConnectionId() {
            return (ConnectionIdAttribute)GetAttribute(Attribute.ConnectionIdType);
        }

        public void SetConnectionId(ConnectionIdAttribute attribute) {
            SetAttribute(attribute);
        }

        public DataAttribute GetData() {
            return (DataAttribute)GetAttribute(Attribute.DataType);
        }

        public void SetData(DataAttribute attribute) {
            SetAttribute(attribute);
        }

        public DontFragmentAttribute GetDontFragment() {
            return (DontFragmentAttribute)GetAttribute(Attribute.DontFragmentType);
        }

        public void SetDontFragment(DontFragmentAttribute attribute) {
            SetAttribute(attribute);
        }

        public EvenPortAttribute GetEvenPort() {
            return (EvenPortAttribute)GetAttribute(Attribute.EvenPortType);
        }

        public void SetEvenPort(EvenPortAttribute attribute) {
            SetAttribute(attribute);
        }

        public LifetimeAttribute GetLifetime() {
            return (LifetimeAttribute)GetAttribute(Attribute.LifetimeType);
        }

        public void SetLifetime(LifetimeAttribute attribute) {
            SetAttribute(attribute);
        }

        public RequestedTransportAttribute GetRequestedTransport() {
            return (RequestedTransportAttribute)GetAttribute(Attribute.RequestedTransportType);
        }

        public void SetRequestedTransport(RequestedTransportAttribute attribute) {
            SetAttribute(attribute);
        }

        public ReservationTokenAttribute GetReservationToken() {
            return (ReservationTokenAttribute)GetAttribute(Attribute.ReservationTokenType);
        }

        public void SetReservationToken(ReservationTokenAttribute attribute) {
            SetAttribute(attribute);
        }

        public XorPeerAddressAttribute GetXorPeerAddress() {
            return (XorPeerAddressAttribute)GetAttribute(Attribute.XorPeerAddressType);
        }

        public void SetXorPeerAddress(XorPeerAddressAttribute attribute) {
            SetAttribute(attribute);
        }

        public XorRelayedAddressAttribute GetXorRelayedAddress() {
            return (XorRelayedAddressAttribute)GetAttribute(Attribute.XorRelayedAddressType);
        }

        public void SetXorRelayedAddress(XorRelayedAddressAttribute attribute) {
            SetAttribute(attribute);
        }

        public RequestedAddressFamilyAttribute GetRequestedAddressFamily() {
            return (RequestedAddressFamilyAttribute)GetAttribute(Attribute.RequestedAddressFamilyType);
        }

        public void SetRequestedAddressFamily(RequestedAddressFamilyAttribute attribute) {
            SetAttribute(attribute);
        }

        /// <summary>
        /// Any transactionId length other than 12 throws before any field is set, because the
        /// header reserves exactly 12 bytes for the id.
        /// </summary>
        protected Message(MessageType messageType, DataBuffer transactionId) {
            if (transactionId.Length != 12) {
                throw new Exception("transactionId must be exactly 12 bytes.");
            }

            this.MessageType = messageType;
            this.TransactionId = transactionId;

            AttributeList = new List<Attribute>();
        }

        protected static DataBuffer GenerateTransactionId() {
            // Takes the first 12 of the 16 bytes of a new GUID.
            return DataBuffer.Wrap(Guid.NewGuid().ToByteArray(), 0, 12);
        }

        /// <summary>
        /// Scans the list in order and returns the first match, or null when no attribute has that
        /// type value.
        /// </summary>
        private Attribute GetAttribute(int typeValue) {
            foreach (var attribute in AttributeList) {
                if (attribute.TypeValue == typeValue) {
                    return attribute;
                }
            }
            return null;
        }

        /// <summary>
        /// Removes every attribute with the same type value, then appends the new one. The ii--
        /// rechecks the index that the removal shifted the next element into. Example: setting D of
        /// type x on [A, B (type x), C] gives [A, C, D].
        /// </summary>
        private void SetAttribute(Attribute attribute) {
            for (var ii = 0; ii < AttributeList.Count; ii++) {
                if (AttributeList[ii].TypeValue == attribute.TypeValue) {
                    AttributeList.RemoveAt(ii);
                    ii--;
                }
            }
            AttributeList.Add(attribute);
        }

        /// <summary>
        /// The sum of each attribute's GetLength(). This is the value written into the header's
        /// length field, and it is 0 for a message with no attributes.
        /// </summary>
        public int GetPayloadLength() {
            var length = 0;
            foreach (var attribute in AttributeList) {
                length += attribute.GetLength();
            }
            return length;
        }

        public int GetLength() {
            return HeaderSize + GetPayloadLength();
        }

        public void WriteTo(DataBuffer buffer) {
            // write the message 
            WriteTo(buffer, 0);
        }

        public void WriteTo(DataBuffer buffer, int offset) {
            var startOffset = offset;

            // The message class is split across two bits: bit 0x01 of the first byte and bit 0x10
            // of the second. The pairs are request 0/0, success response 1/0, indication 0/1 and
            // error response 1/1. ReadFrom decodes the same pairs.
            if (MessageType == MessageType.Request || MessageType == MessageType.Indication) {
                // write message type: first 2 bits are always zero
                buffer.Write8(0, offset, out offset);
            } else {
                // write message type: first 2 bits are always zero
                buffer.Write8(1, offset, out offset);
            }

            if (MessageType == MessageType.Request || MessageType == MessageType.SuccessResponse) {
                // write method
                buffer.Write8(Method, offset, out offset);
            } else {
                // write method with the class bit set
                buffer.Write8(Method | 0x10, offset, out offset);
            }

            // write message length: the size of the payload
            buffer.Write16(GetPayloadLength(), offset, out offset);

            // write the magic cookie, including versions < RFC 5389
            buffer.Write32(MagicCookieValue, offset, out offset);

            // write the transaction id, which we generate at construction or parse otherwise
            buffer.Write(TransactionId, offset, out offset);

            // These two attributes are skipped in the loop and written last, in this order,
            // wherever they sit in the list, because each value is computed over the bytes that
            // precede it.
            MessageIntegrityAttribute messageIntegrity = GetMessageIntegrity();
            var fingerprint = GetFingerprint();

            foreach (var attribute in AttributeList) {
                if (attribute != messageIntegrity && attribute != fingerprint) {
                    attribute.WriteTo(buffer, offset, out offset);
                }
            }

            if (messageIntegrity != null) {
                // The integrity attribute receives the bytes from the message start up to this
                // point, that is, the header plus every other attribute.
                messageIntegrity.MessageBuffer = buffer.Subset(startOffset, offset - startOffset);
                messageIntegrity.WriteTo(buffer, offset, out offset);
            }

            if (fingerprint != null) {
                // The fingerprint's view starts at the same place but also includes the
                // MESSAGE-INTEGRITY just written, if there is one.
                fingerprint.MessageBuffer = buffer.Subset(startOffset, offset - startOffset);
                fingerprint.WriteTo(buffer, offset, out offset);
            }
        }

        public void WriteTo(DataBuffer buffer, int offset, out int offsetPlus) {
            // offsetPlus is computed from GetLength() rather than from the write, and it marks the
            // end of the message. Example: offset 10 with 36 payload bytes gives 10 + 20 + 36 =
            // 66.
            offsetPlus = offset + GetLength();
            WriteTo(buffer, offset);
        }

        public static Message ReadFrom(DataBuffer buffer) {
            return ReadFrom(buffer, 0);
        }

        public static Message ReadFrom(DataBuffer buffer, int offset) {
            int length = 0;
            return ReadFrom(buffer, offset, out length);
        }

        public static Message ReadFrom(DataBuffer buffer, int offset, out int length) {
            // Returns null with length 0 in three cases: the buffer is null, fewer than 20 bytes
            // remain from offset, or the first byte is above 1, meaning a bit other than the
            // lowest is set.
            if (buffer == null || buffer.Length < offset + HeaderSize || buffer.Read8(offset) > 1) {
                length = 0;
                return null;
            }

            var initialOffset = offset;

            // the first 2 bits must be 0 for STUN packets
            var b = buffer.Read8(offset, out offset);
            // The first byte passed the check above, so it is 0 or 1, and this bit is the high
            // half of the message class.
            var zeroBits = b & 0x1;

            // read method
            var method = buffer.Read8(offset) & 0x0f;
            
            // read message class
            b = buffer.Read8(offset, out offset);
            // Bit 0x10 of the second byte holds the low half of the message class.
            var type = b & 0x10;

            // determine the message type
            var messageType = MessageType.Request;
            // Request stays as the default when both class bits are 0.
            if (zeroBits == 1 && type == 0x0) {
                // rfc 3489
                messageType = MessageType.SuccessResponse;
            } else if (zeroBits == 1 && type == 0x10) {
                // rfc 3489
                messageType = MessageType.ErrorResponse;
            } else if (zeroBits == 0 && type == 0x10) {
                  // rfc 5389
                  messageType = MessageType.Indication;
            }

            // read the message length
            var messageLength = buffer.Read16(offset, out offset);
            // length includes the header, so a declared 36 gives 56. It stays set on the null
            // returns below, so a caller sees the declared size even when parsing fails.
            length = messageLength + HeaderSize;

            // the buffer must be at least the message length
            if (initialOffset + length > buffer.Length) {
                return null;
            }

            // read the magic cookie
            var readMagicCookieValue = buffer.Read32(offset, out offset);
            // Any value other than the magic cookie in this field rejects the message with null.
            if (readMagicCookieValue != MagicCookieValue) {
                return null;
            }

            // The id is taken with Subset over the same buffer, as the 12 bytes right after the
            // cookie.
            var transactionId = buffer.Subset(offset, 12);
            offset += 12;

            var message = CreateMessage(method, messageType, transactionId);
            if (message == null) {
                return null;
            }
            // Replaces any id the request or indication constructors set, so the parsed message
            // carries the id read from the wire.
            message.TransactionId = transactionId;
            
            // The loop stops exactly at the declared end, or earlier when Attribute.NextLength
            // returns -1. In that second case the message is returned with the attributes read so
            // far. Attributes that Attribute.ReadFrom returns as null are skipped, and among
            // duplicate types the last one wins.
            while (true) {
                if ((offset - initialOffset) == length) {
                    break;
                } else if (Attribute.NextLength(buffer, offset) == -1) {
                    break;
                }

                // The last argument spans the bytes from the message start to this attribute.
                // MESSAGE-INTEGRITY keeps it so that IsValid can recompute the HMAC.
                var attribute = Attribute.ReadFrom(buffer, offset, out offset, transactionId, buffer.Subset(initialOffset, offset - initialOffset));
                if (attribute != null) {
                    message.SetAttribute(attribute);
                }
            }

            return message;
        }
    }
}
