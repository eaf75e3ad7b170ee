/*
 * Round-trips the library's protocol encoders through their parsers and checks the bytes against
 * independent computations: SDP text, STUN messages with integrity and fingerprint, generated DTLS
 * certificates and an ASN.1 string, SRTP key derivation and packet protection, SCTP chunks and
 * packets, and a data channel open message. Each test builds a value with the library, writes it,
 * reads it back and compares. Where a standard defines the bytes, they are recomputed here with
 * HMAC-SHA1, SHA-256, a local CRC or a second X.509 reader. Encode serialises STUN, Crc32 serves
 * both CRC-32 and CRC-32C, SrtpPeers builds a mirrored pair of SRTP contexts, and Hex decodes test
 * vectors.
 */
using System;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using VALMEBEX.BelneLio.Sctp;
using Xunit;

namespace VALMEBEX.BelneLio.Tests
{
    public class ProtocolTests
    {
        /// <summary>
        /// SDP offer with three bundled media sections (audio, video, data channel) in CRLF form;
        /// the serialised message is compared to it character for character, so any edit here must
        /// stay in exactly the form the serialiser writes.
        /// </summary>
        const string Offer =
            "v=0\r\n" +
            "o=- 4611731400430051336 2 IN IP4 127.0.0.1\r\n" +
            "s=-\r\n" +
            "t=0 0\r\n" +
            "a=group:BUNDLE 0 1 2\r\n" +
            "a=msid-semantic:WMS stream\r\n" +
            "m=audio 9 UDP/TLS/RTP/SAVPF 111 0\r\n" +
            "c=IN IP4 0.0.0.0\r\n" +
            "a=rtcp:9 IN IP4 0.0.0.0\r\n" +
            "a=candidate:1 1 udp 2122260223 127.0.0.1 50000 typ host\r\n" +
            "a=ice-ufrag:abcd\r\n" +
            "a=ice-pwd:abcdefghijklmnopqrstuvwx\r\n" +
            "a=fingerprint:sha-256 AB:CD:EF:01:23:45:67:89:AB:CD:EF:01:23:45:67:89:AB:CD:EF:01:23:45:67:89:AB:CD:EF:01:23:45:67:89\r\n" +
            "a=setup:actpass\r\n" +
            "a=mid:0\r\n" +
            "a=sendrecv\r\n" +
            "a=rtcp-mux\r\n" +
            "a=rtpmap:111 opus/48000/2\r\n" +
            "a=fmtp:111 minptime=10;useinbandfec=1\r\n" +
            "a=rtpmap:0 PCMU/8000\r\n" +
            "a=ssrc:1001 cname:audio\r\n" +
            "m=video 9 UDP/TLS/RTP/SAVPF 96\r\n" +
            "c=IN IP4 0.0.0.0\r\n" +
            "a=rtcp:9 IN IP4 0.0.0.0\r\n" +
            "a=ice-ufrag:abcd\r\n" +
            "a=ice-pwd:abcdefghijklmnopqrstuvwx\r\n" +
            "a=setup:actpass\r\n" +
            "a=mid:1\r\n" +
            "a=sendrecv\r\n" +
            "a=rtcp-mux\r\n" +
            "a=rtpmap:96 VP8/90000\r\n" +
            "a=rtcp-fb:96 nack pli\r\n" +
            "a=ssrc:2002 cname:video\r\n" +
            "m=application 9 UDP/DTLS/SCTP webrtc-datachannel\r\n" +
            "c=IN IP4 0.0.0.0\r\n" +
            "a=ice-ufrag:abcd\r\n" +
            "a=ice-pwd:abcdefghijklmnopqrstuvwx\r\n" +
            "a=setup:actpass\r\n" +
            "a=mid:2\r\n" +
            "a=sctp-port:5000\r\n";

        [Fact]
        public void SdpOfferParsesAndSerializesToTheSameText()
        {
            // Parsing yields one description per m= line, and each of the three typed accessors
            // must find its own section.
            var message = Sdp.Message.Parse(Offer);
            Assert.NotNull(message);
            Assert.Equal(3, message.MediaDescriptions.Length);
            Assert.NotNull(message.AudioDescription);
            Assert.NotNull(message.VideoDescription);
            Assert.NotNull(message.ApplicationDescription);
            // Serialising must reproduce every line and its order exactly, CRLF endings included.
            Assert.Equal(Offer, message.ToString());
            // a feedback for all payload types (*) added to a description is kept
            message.VideoDescription.AddMediaAttribute(new Sdp.Rtcp.FeedbackAttribute(Sdp.Rtcp.FeedbackAttribute.WildcardPayloadType, "ccm", "fir"));
            Assert.Contains("a=rtcp-fb:* ccm fir\r\n", message.VideoDescription.ToString());
        }

        [Fact]
        public void SdpWithAMalformedLineIsRefused()
        {
            // A first line with an unknown type letter makes Parse return null, while an m= line
            // without a numeric port makes it throw, so the two cases use different asserts.
            Assert.Null(Sdp.Message.Parse("x=0\r\no=- 1 2 IN IP4 127.0.0.1\r\ns=-\r\nt=0 0\r\n"));
            // Only the video m= line changes and the rest of the offer stays valid, so any failure
            // comes from that line.
            var badMedia = Offer.Replace("m=video 9 UDP/TLS/RTP/SAVPF 96", "m=video nine");
            Assert.ThrowsAny<Exception>(() => Sdp.Message.Parse(badMedia));
        }

        static byte[] Encode(Stun.Message message)
        {
            // The buffer is sized with GetLength before writing, so WriteTo fills it exactly and
            // ToArray returns the whole message.
            var buffer = DataBuffer.Allocate(message.GetLength());
            message.WriteTo(buffer);
            return buffer.ToArray();
        }

        [Fact]
        public void StunBindingRequestWithIntegrityAndFingerprintRoundTrips()
        {
            // The same key signs the request and checks it; the second IsValid call with a
            // different key must fail.
            var key = System.Text.Encoding.UTF8.GetBytes("remote-ice-password");
            var request = new Stun.BindingRequest();
            request.SetUsername(new Stun.UsernameAttribute("remote:local"));
            request.SetPriority(new Stun.Ice.PriorityAttribute(1853824767));
            request.SetMessageIntegrity(new Stun.MessageIntegrityAttribute(key));
            request.SetFingerprint(new Stun.FingerprintAttribute());
            // Fingerprint is set after message integrity and ends up last, which the byte offsets
            // below depend on.
            var bytes = Encode(request);

            // The read message must come back as the BindingRequest subclass, not as a plain
            // Message.
            var read = Stun.Message.ReadFrom(DataBuffer.Wrap(bytes));
            Assert.IsType<Stun.BindingRequest>(read);
            Assert.Equal(Stun.MessageType.Request, read.MessageType);
            Assert.Equal("remote:local", read.GetUsername().Value);
            Assert.Equal(1853824767, read.GetPriority().Priority);
            Assert.True(read.GetMessageIntegrity().IsValid(key));
            Assert.False(read.GetMessageIntegrity().IsValid(System.Text.Encoding.UTF8.GetBytes("wrong-password")));

            // MESSAGE-INTEGRITY is the HMAC-SHA1 of the message before it, its length counting up to it (RFC 5389 15.4)
            var before = bytes.Take(bytes.Length - 32).ToArray();
            // The trailing 32 bytes are the 24-byte integrity attribute and the 8-byte
            // fingerprint. The header length must cover the attributes up to and including
            // integrity, so it is the body length (total minus the 20-byte header) less the
            // fingerprint's 8; only the low length byte is rewritten.
            before[3] = (byte)(bytes.Length - 20 - 8);
            // The 20-byte HMAC value begins 28 bytes from the end, right after the integrity
            // attribute's 4-byte type and length.
            Assert.Equal(new HMACSHA1(key).ComputeHash(before), bytes.Skip(bytes.Length - 28).Take(20).ToArray());
            // the fingerprint is the CRC-32 of the message before it, XORed with "STUN" (RFC 5389 15.5)
            Assert.Equal(Crc32(bytes, bytes.Length - 8) ^ 0x5354554eu, (uint)read.GetFingerprint().Value);

            // a TURN connection attempt indication carries its own method, 0x000C (RFC 6062 6.2), and reads back as itself
            var attempt = Encode(new Stun.Turn.ConnectionAttemptIndication());
            // The first two bytes are the message type: the indication class bit 0x0010 combined
            // with method 0x000C gives 0x001C.
            Assert.Equal(new byte[] { 0x00, 0x1C }, attempt.Take(2).ToArray());
            Assert.IsType<Stun.Turn.ConnectionAttemptIndication>(Stun.Message.ReadFrom(DataBuffer.Wrap(attempt)));
        }

        /// <summary>
        /// Bitwise reflected CRC. The register starts at all ones, each byte is XORed into its low
        /// end and shifted out one bit at a time, and the result is inverted. The default
        /// 0xEDB88320 is the CRC-32 used by STUN, and the SCTP test passes 0x82F63B78 for CRC-32C.
        /// The length argument lets callers stop before a trailing field.
        /// </summary>
        static uint Crc32(byte[] data, int length, uint polynomial = 0xEDB88320u)
        {
            var crc = 0xFFFFFFFFu;
            for (var i = 0; i < length; i++)
            {
                crc ^= data[i];
                // When the bit shifted out is 1 the polynomial is XORed in; otherwise the register
                // only shifts.
                for (var k = 0; k < 8; k++) crc = (crc & 1) != 0 ? polynomial ^ (crc >> 1) : crc >> 1;
            }
            return ~crc;
        }

        [Theory]
        [InlineData(AsymmetricKeyType.Rsa)]
        [InlineData(AsymmetricKeyType.Ecdsa)]
        public void GeneratedDtlsCertificateParsesBackWithItsFingerprint(AsymmetricKeyType keyType)
        {
            // Runs once per key type; the subject name given here must survive the round trip.
            var certificate = DtlsCertificate.GenerateCertificate("belnelio-test", keyType);
            var bytes = certificate.GetBytes();

            // Parses the DER bytes from GetBytes, so a mismatch in subject, key type or
            // fingerprint points at either the writer or the reader.
            var parsed = DtlsCertificate.ParseBytes(bytes);
            Assert.Equal(certificate.SubjectName, parsed.SubjectName);
            Assert.Equal(keyType, parsed.Key.Type);

            var fingerprint = parsed.CalculateFingerprint(Fingerprint.Sha256Algorithm);
            Assert.Equal(certificate.CalculateFingerprint(Fingerprint.Sha256Algorithm).Value, fingerprint.Value);
            var sha256 = SHA256.Create().ComputeHash(bytes);
            // The fingerprint value is the SHA-256 of the certificate bytes, written as uppercase
            // two-digit hex pairs joined by colons.
            Assert.Equal(string.Join(":", sha256.Select(b => b.ToString("X2"))), fingerprint.Value);

            // independent X.509 readers accept it, and its signature verifies with its own key
            var x509 = new X509Certificate2(bytes);
            // X509Certificate2 reads the bytes through the platform, a check separate from the
            // library's own parser.
            Assert.Contains("belnelio-test", x509.Subject);
            var bouncy = new Org.BouncyCastle.X509.X509CertificateParser().ReadCertificate(bytes);
            // Verify throws if the self-signature does not check out against the certificate's
            // public key, which fails the test.
            bouncy.Verify(bouncy.GetPublicKey());
            // the platform certificate carries the RSA private key
            if (keyType == AsymmetricKeyType.Rsa) Assert.True(certificate.ToX509Certificate2().HasPrivateKey);

            // a BMPString (tag 30) holds two-byte big-endian UCS-2 characters, both written and read
            var bmp = new byte[] { 30, 4, 0x00, 0x41, 0x00, 0xE9 };
            // Tag 30 and length 4 precede two characters of two bytes each, high byte first: 'A'
            // is 0x0041 and é is 0x00E9.
            Assert.Equal(bmp, new Asn1.BmpString("A\u00E9").GetBytes());
            // The result of Any.ParseBytes is cast to BmpString, so it must have chosen that type
            // from tag 30.
            Assert.Equal("A\u00E9", ((Asn1.BmpString)Asn1.Any.ParseBytes(bmp)).Value);
        }

        static Srtp.Context[] SrtpPeers()
        {
            // Two sets of distinct sequential bytes, each a 16-byte master key and a 14-byte salt,
            // the sizes the AES-CM 128 HMAC-SHA1-80 profile takes.
            var keyA = DataBuffer.Wrap(Enumerable.Range(1, 16).Select(i => (byte)i).ToArray());
            var saltA = DataBuffer.Wrap(Enumerable.Range(21, 14).Select(i => (byte)i).ToArray());
            var keyB = DataBuffer.Wrap(Enumerable.Range(41, 16).Select(i => (byte)i).ToArray());
            var saltB = DataBuffer.Wrap(Enumerable.Range(61, 14).Select(i => (byte)i).ToArray());
            var profile = Srtp.ProtectionProfile.Aes128CmHmacSha180ProtectionProfileString;
            // The second context gets the same keys and salts in swapped order, so each can
            // unprotect what the other protects, as the tests below check.
            return new[] { new Srtp.Context(profile, keyA, saltA, keyB, saltB), new Srtp.Context(profile, keyB, saltB, keyA, saltA) };
        }

        static byte[] Hex(string hex)
        {
            // Turns each pair of hex digits into one byte; integer division drops an odd trailing
            // digit.
            return Enumerable.Range(0, hex.Length / 2).Select(i => Convert.ToByte(hex.Substring(i * 2, 2), 16)).ToArray();
        }

        [Fact]
        public void SrtpSessionKeysDeriveAsInRfc3711()
        {
            // Master key, master salt and expected outputs are fixed test values. Generate takes a
            // key derivation label and a length: label 0 gives the 16-byte session encryption key,
            // 2 the 14-byte session salt and 1 the 20-byte authentication key.
            var derivation = new Aes.Counter(DataBuffer.Wrap(Hex("E1F97A0D3E018BE0D64FA32C06DE4139")), DataBuffer.Wrap(Hex("0EC675AD498AFEEBB6960B3AABE6")), 0);
            Assert.Equal(Hex("C61E7A93744F39EE10734AFE3FF7A087"), derivation.Generate(0, 16).ToArray());
            Assert.Equal(Hex("30CBBC08863D8C85D49DB34A9AE1"), derivation.Generate(2, 14).ToArray());
            Assert.Equal(Hex("CEBE321F6FF7716B6FD4AB49AF256A156D38BAA4"), derivation.Generate(1, 20).ToArray());
        }

        [Fact]
        public void SrtpPacketUnprotectsInItsPeerAndATamperedOneIsRefused()
        {
            var peers = SrtpPeers();
            // 100 payload bytes valued 0 to 99, easy to compare after the round trip.
            var payload = Enumerable.Range(0, 100).Select(i => (byte)i).ToArray();
            var header = new RtpPacketHeader { PayloadType = 96, SequenceNumber = 1234, Timestamp = 5678, SynchronizationSource = 0x11223344 };

            // EncryptRtp produces the protected packet and UpdateHmac then computes its
            // authentication tag; both calls come before the bytes are taken, and the tamper check
            // below depends on the tag.
            var packet = peers[0].EncryptRtp(header, DataBuffer.Wrap(payload));
            peers[0].UpdateHmac(packet);
            var bytes = packet.ToArray();
            // With no CSRCs or extension the header is 12 bytes, so bytes 12 to 111 are the
            // payload, which must no longer match the plain bytes.
            Assert.NotEqual(payload, bytes.Skip(12).Take(100).ToArray());

            var tampered = (byte[])bytes.Clone();
            // Byte 20 lies in the encrypted payload; flipping one bit there must make the tag
            // check fail and DecryptRtp return null.
            tampered[20] ^= 1;
            Assert.Null(peers[1].DecryptRtp(DataBuffer.Wrap(tampered)));

            // The untouched bytes decrypt back to the original sequence number and payload.
            var pair = peers[1].DecryptRtp(DataBuffer.Wrap(bytes));
            Assert.NotNull(pair);
            Assert.Equal(1234, pair.Header.SequenceNumber);
            Assert.Equal(payload, pair.Payload.ToArray());
        }

        [Fact]
        public void SrtcpPacketUnprotectsInItsPeerAndATamperedOneIsRefused()
        {
            var peers = SrtpPeers();
            // a receiver report: V=2, RC=0, PT=201, length 2 words: sender SSRC and 4 bytes of payload
            var rtcp = new byte[] { 0x80, 201, 0, 2, 0x11, 0x22, 0x33, 0x44, 1, 2, 3, 4 };
            // The RTCP bytes are cloned, so the original array stays intact for the comparison
            // after decryption.
            var protectedBuffer = peers[0].EncryptRtcp(new[] { new Rtcp.Packet(DataBuffer.Wrap((byte[])rtcp.Clone())) });
            var bytes = protectedBuffer.ToArray();
            // SRTCP adds 4 bytes of E flag and index plus a 10-byte (80-bit) tag, so the 12 bytes
            // become 26.
            Assert.Equal(rtcp.Length + 4 + 10, bytes.Length);

            var tampered = (byte[])bytes.Clone();
            // Byte 9 is past the first 8 header bytes, inside the encrypted part; one flipped bit
            // must make DecryptRtcp return null.
            tampered[9] ^= 1;
            Assert.Null(peers[1].DecryptRtcp(DataBuffer.Wrap(tampered)));

            var packets = peers[1].DecryptRtcp(DataBuffer.Wrap(bytes));
            Assert.Single(packets);
            // The decrypted compound packet must hold exactly one packet equal to the original 12
            // bytes.
            Assert.Equal(rtcp, packets[0].Buffer.ToArray());
        }

        [Fact]
        public void SctpChunksTheTransportSendsRoundTrip()
        {
            // A heartbeat info parameter (type 1, length 8, four info bytes) is written in a chunk
            // and parsed back, so the HEARTBEAT ACK below echoes the parsed form.
            var heartbeat = (HeartbeatChunk)Chunk.ParseBytes(new HeartbeatChunk(new GenericChunkParameter(new byte[] { 0, 1, 0, 8, 9, 8, 7, 6 })).GetBytes(), 0, out _);
            // One state cookie backs both the INIT ACK parameter and the COOKIE ECHO, so both
            // chunks carry the same cookie.
            var cookie = new StateCookie(1111, 2222, 65536, 3333, 16, 1000, DataBuffer.Wrap(new byte[32]), true);
            // One chunk of each kind the transport sends; the packet test below takes items 3 to 5
            // in this order.
            Chunk[] chunks =
            {
                new InitChunk(1111, 131072, 1024, 1024, 1111, new PartialReliabilitySupportParameters(true), null, null, null, null),
                new InitAckChunk(2222, 131072, 1024, 1024, 2222, new StateCookieChunkParameter(cookie), null, null) { PartialReliabilityParameters = new PartialReliabilitySupportParameters(true) },
                new CookieEchoChunk(cookie),
                new CookieAckChunk(),
                new DataChunk(false, true, true, 1111, 1, 0, 51, System.Text.Encoding.UTF8.GetBytes("hello"), true),
                new SackChunk(1111, uint.MaxValue, new[] { new GapAckBlock(2, 3) }, null),
                new HeartbeatAckChunk(heartbeat.HeartbeatInfo),
                new ErrorChunk(new ErrorCause[] { new StaleCookieError(500) }),
                new AbortChunk(false, new ErrorCause[] { new UserInitiatedAbort() }),
            };
            foreach (var chunk in chunks)
            {
                var bytes = chunk.GetBytes();
                // ParseBytes reports how many bytes it consumed; that must equal the whole
                // encoding, and writing the parsed chunk again must give the same bytes.
                var read = Chunk.ParseBytes(bytes, 0, out var length);
                Assert.IsType(chunk.GetType(), read);
                Assert.Equal(bytes.Length, length);
                Assert.Equal(bytes, read.GetBytes());
            }

            // COOKIE ACK, DATA and SACK (items 3, 4 and 5) go into one packet with ports 5000 and
            // verification tag 2222, so after parsing the DATA chunk sits at index 1.
            var packetBytes = new Packet(new CommonHeader(5000, 5000, 2222), chunks.Skip(3).Take(3).ToArray()).GetBytes();
            // the checksum is CRC32c with the checksum field zeroed, sent least significant byte first (RFC 4960 B)
            var zeroed = (byte[])packetBytes.Clone();
            // The checksum occupies bytes 8 to 11 of the common header, after the two ports and
            // the verification tag.
            Array.Clear(zeroed, 8, 4);
            // Crc32 with the CRC-32C polynomial 0x82F63B78 reproduces the checksum; BitConverter
            // lays it out low byte first on a little-endian machine.
            Assert.Equal(BitConverter.GetBytes(Crc32(zeroed, zeroed.Length, 0x82F63B78u)), packetBytes.Skip(8).Take(4).ToArray());
            var packet = Packet.ParseBytes(packetBytes);
            Assert.Equal(3, packet.Chunks.Length);
            Assert.Equal("hello", System.Text.Encoding.UTF8.GetString(((DataChunk)packet.Chunks[1]).UserData));

            // a DATA_CHANNEL_OPEN keeps its priority and reliability parameter (RFC 8832 5.1): high priority, 3 retransmits
            var open = new byte[] { 3, 1, 2, 0, 0, 0, 0, 3, 0, 4, 0, 0, (byte)'c', (byte)'h', (byte)'a', (byte)'t' };
            // Bytes: message type 3 (open), channel type 1, priority 0x0200 = 512, reliability
            // parameter 3 over four bytes, label length 4, protocol length 0, then the four label
            // bytes.
            var parsedOpen = (Reliable.Rtc.DcepDataChannelOpen)Reliable.Rtc.DcepMessage.ParseBytes(DataBuffer.Wrap(open));
            Assert.Equal(new long[] { 512, 3 }, new[] { parsedOpen.ChannelPriority, parsedOpen.ReliabilityParameter });
            // Writing the parsed message must reproduce all 16 bytes.
            Assert.Equal(open, parsedOpen.GetBytes());
        }
    }
}
