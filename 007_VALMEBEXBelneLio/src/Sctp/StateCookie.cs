
/*
 * Builds and checks a signed state cookie holding association parameters. GetBytes writes a fixed
 * 27-byte body (a 64-bit timestamp, four 32-bit values, a 16-bit stream count and one partial
 * reliability byte), followed by an HMAC-SHA1 of that body under SecretKey. ParseBytes recomputes
 * the HMAC with the caller's key and returns a cookie only when the two match. The key itself is
 * never serialized, so parsing needs the same key that signed the cookie.
 */
namespace VALMEBEX.BelneLio.Sctp
{
    internal class StateCookie
    {
        public long Timestamp { get; set; }

        public long MyVerificationTag { get; set; }

        public long PeerVerificationTag { get; set; }

        public long PeerReceiverWindowCredit { get; set; }

        public long LastReceivedTsnFromPeer { get; set; }

        public int NumberOfOutboundStreams { get; set; }

        public bool PartialReliabilityExtensionSupported { get; set; }

        /// <summary>
        /// Key for the HMAC; it is not written to the bytes, and a parsed cookie holds whichever
        /// key was passed to ParseBytes.
        /// </summary>
        public DataBuffer SecretKey { get; set; }

        public StateCookie(long myVTag, long peerVTag, long peerReceiverWindowCredit, long lastReceivedTsnFromPeer, int outboundStreams, long timestamp, DataBuffer secretKey, bool partialReliabilitySupported)
        {
            MyVerificationTag = myVTag;
            PeerVerificationTag = peerVTag;
            PeerReceiverWindowCredit = peerReceiverWindowCredit;
            LastReceivedTsnFromPeer = lastReceivedTsnFromPeer;
            NumberOfOutboundStreams = outboundStreams;
            Timestamp = timestamp;
            SecretKey = secretKey;
            PartialReliabilityExtensionSupported = partialReliabilitySupported;
        }

        public byte[] GetBytes()
        {
            return StateCookie.GetBytes(this);
        }

        public static byte[] GetBytes(StateCookie cookie)
        {
            var bytes = new ByteCollection();
            bytes.AddRange(Binary.ToBytes64(cookie.Timestamp));
            bytes.AddRange(Binary.ToBytes32(cookie.MyVerificationTag));
            bytes.AddRange(Binary.ToBytes32(cookie.PeerVerificationTag));
            bytes.AddRange(Binary.ToBytes32(cookie.PeerReceiverWindowCredit));
            bytes.AddRange(Binary.ToBytes32(cookie.LastReceivedTsnFromPeer));
            bytes.AddRange(Binary.ToBytes16(cookie.NumberOfOutboundStreams));
            if (cookie.PartialReliabilityExtensionSupported)
                bytes.AddRange(Binary.ToBytes8(1));
            else
                bytes.AddRange(Binary.ToBytes8(0));

            // The MAC covers exactly the bytes written so far, the 27-byte body; with HMAC-SHA1 it
            // adds 20 bytes, for 47 bytes in total.
            bytes.AddRange(MacContextBase.Compute(MacType.HmacSha1, cookie.SecretKey, DataBuffer.Wrap(bytes.ToArray())).ToArray());
            return bytes.ToArray();
        }

        /// <summary>
        /// Copies everything from startIndex to the end so the offsets below start at 0; offsetPlus
        /// is therefore counted from startIndex.
        /// </summary>
        public static StateCookie ParseBytes(byte[] value, int startIndex, out int offsetPlus, DataBuffer secretKey)
        {
            byte[] dest = new byte[value.Length - startIndex];
            BitAssistant.Copy(value, startIndex, dest, 0, dest.Length);
            return StateCookie.ParseBytes(dest, out offsetPlus, secretKey);
        }

        public static StateCookie ParseBytes(byte[] bytes, out int offsetPlus, DataBuffer secretKey)
        {
            var timestamp = Binary.FromBytes64(bytes, 0);
            var myVTag = Binary.FromBytes32(bytes, 8);
            var peerVTag = Binary.FromBytes32(bytes, 12);
            var peerWindowCredit = Binary.FromBytes32(bytes, 16);
            var lastReceivedTsn = Binary.FromBytes32(bytes, 20);
            var outboundStreams = Binary.FromBytes16(bytes, 24);
            // Fields are decoded before the MAC is checked but returned only if it matches; the
            // timestamp is returned as read, with no lifetime comparison here.
            var supportsPartialReliability = Binary.FromBytes8(bytes, 26);

            bool supportsPR = false;
            if (supportsPartialReliability != 0)
                supportsPR = true;

            byte[] dest = new byte[27];
            BitAssistant.Copy(bytes, 0, dest, 0, dest.Length);

            // Recomputes the MAC over the first 27 bytes and compares it in constant time with the
            // bytes that follow; any data after the MAC is ignored.
            var hmac0 = MacContextBase.Compute(MacType.HmacSha1, secretKey, DataBuffer.Wrap(dest)).ToArray();

            int hmacLength = hmac0.Length;

            dest = new byte[hmacLength];
            BitAssistant.Copy(bytes, 27, dest, 0, dest.Length);
            if (BitAssistant.SequencesAreEqualConstantTime(dest, hmac0))
            {
                // offsetPlus is the body plus the MAC length, 47 with HMAC-SHA1; on a mismatch it
                // is 0 and null is returned.
                offsetPlus = 27 + hmacLength;
                return new StateCookie(myVTag, peerVTag, peerWindowCredit, lastReceivedTsn, outboundStreams, timestamp, secretKey, supportsPR);
            }
            else
            {
                offsetPlus = 0;
                return null;
            }
        }
    }
}
