/*
 * Holds a message's HMAC-SHA1 value: the attribute computes it from a key when written and checks
 * it when parsed. MessageBuffer holds the message bytes before this attribute and is supplied by
 * Message.WriteTo or Message.ReadFrom. Both paths temporarily set that buffer's length field so
 * the message appears to end just after this attribute, run the MAC, and then restore the old
 * length.
 */
using System;

namespace VALMEBEX.BelneLio.Stun {
    // https://tools.ietf.org/html/rfc3489#section-11.2.2
    // https://tools.ietf.org/html/rfc5389#section-15.4

    public class MessageIntegrityAttribute : Attribute {
        /// <summary>
        /// Set only by the public constructor and used when writing; parsed instances have no key
        /// and hold the received MAC in ValueBuffer instead.
        /// </summary>
        private byte[] KeyBuffer;
        private DataBuffer ValueBuffer;

        private const int MessageHeaderSize = 20;

        public DataBuffer MessageBuffer { get; set; }

        public override int TypeValue {
            get {
                return Attribute.MessageIntegrityType;
            }
        }

        private MessageIntegrityAttribute() {
        }

        public MessageIntegrityAttribute(byte[] keyBuffer) {
            KeyBuffer = keyBuffer;
        }

        /// <summary>
        /// Returns a parsed instance with no key, holding the received MAC bytes and the preceding
        /// message bytes; call IsValid with a key to check it.
        /// </summary>
        public static MessageIntegrityAttribute ReadValueFrom(DataBuffer buffer, int offset, int length, DataBuffer messageBuffer) {
            return new MessageIntegrityAttribute() {
                ValueBuffer = buffer.Subset(offset, length),
                MessageBuffer = messageBuffer
            };
        }

        /// <summary>
        /// Throws if MessageBuffer is unset, and returns false when no received value is held.
        /// </summary>
        public bool IsValid(byte[] keyBuffer) {
            if (MessageBuffer == null) {
                throw new Exception("Message buffer must be set before writing message-integrity attribute.");
            }

            const int lengthOffset = 2;

            var oldLength = MessageBuffer.Read16(lengthOffset);

            try {
                // Example: for a MessageBuffer of 20 header bytes plus 36 attribute bytes, 36 +
                // GetLength() is written at offset 2, so the length covers everything through the
                // end of this attribute.
                MessageBuffer.Write16(MessageBuffer.Length - MessageHeaderSize + GetLength(), lengthOffset);
                return ValueBuffer != null && ValueBuffer.SequenceEquals(MacContextBase.Compute(MacType.HmacSha1, DataBuffer.Wrap(keyBuffer), MessageBuffer));
            } finally {
                MessageBuffer.Write16(oldLength, lengthOffset);
            }
        }

        /// <summary>
        /// The value is 20 bytes, the size of an HMAC-SHA1 output, which equals the header-size
        /// constant used here.
        /// </summary>
        protected override int GetValueLength() {
            return MessageHeaderSize;
        }

        protected override void WriteValueTo(DataBuffer buffer, int offset) {
            // Both the key and the message buffer must be set. Message.WriteTo sets the buffer
            // immediately before it writes this attribute.
            if (KeyBuffer == null) {
                throw new Exception("Key buffer must be set before writing message-integrity attribute.");
            }

            if (MessageBuffer == null) {
                throw new Exception("Message buffer must be set before writing message-integrity attribute.");
            }

            const int lengthOffset = 2;

            var oldLength = MessageBuffer.Read16(lengthOffset);

            try {
                MessageBuffer.Write16(MessageBuffer.Length - MessageHeaderSize + GetLength(), lengthOffset);
                buffer.Write(MacContextBase.Compute(MacType.HmacSha1, DataBuffer.Wrap(KeyBuffer), MessageBuffer), offset);
            } finally {
                MessageBuffer.Write16(oldLength, lengthOffset);
            }
        }

        public override string ToString() {
            return "MESSAGE-INTEGRITY";
        }
    }
}
