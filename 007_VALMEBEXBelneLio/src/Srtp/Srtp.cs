/*
 * Keeps one session's SRTP and SRTCP state and uses it to protect outgoing RTP and RTCP and to
 * check and unprotect incoming packets. The constructor derives per-direction session keys, salts
 * and HMAC keys from the local and remote master key and salt: local ones protect, remote ones
 * unprotect. Outgoing RTP takes two calls: EncryptRtp builds the packet with room for the tag and
 * records the rollover counter on the buffer, then UpdateHmac writes the tag. Rollover counters
 * and highest sequence numbers are tracked per direction, and Destroy waits on busy flags before
 * clearing the ciphers. ProtectionProfile maps profile names, codes and encryption modes.
 */
using System;
using System.Numerics;
using VALMEBEX.BelneLio.Rtcp;
using VALMEBEX.BelneLio.Rtp;

namespace VALMEBEX.BelneLio.Srtp
{
    internal class Context
    {
        private static IDataBufferPool _DataBufferPool = DataBufferPool.GetTracer(typeof(Context));
        private static ILog _log = Log.GetLogger(typeof(Context));

        /// <summary>
        /// Labels are passed to the master-key counter, one per derived value. Each session key,
        /// salt and HMAC key therefore comes from the same master key and salt but from a different
        /// label.
        /// </summary>
        private static byte _RtpKeyLabel = 0x00;
        private static byte _RtpAuthLabel = 0x01;
        private static byte _RtpSaltLabel = 0x02;
        private static byte _RtcpKeyLabel = 0x03;
        private static byte _RtcpAuthLabel = 0x04;
        private static byte _RtcpSaltLabel = 0x05;

        private string _Id = Utility.GenerateId();
        private string _ProtectionProfile;
        private DataBuffer _LocalKey;
        private DataBuffer _LocalSalt;
        private DataBuffer _RemoteKey;
        private DataBuffer _RemoteSalt;
        private Aes.Counter _RtpEncryptionCounter;
        private Aes.Counter _RtpDecryptionCounter;
        private MacContext _RtpEncryptionMacContext;
        private MacContext _RtpDecryptionMacContext;
        private int _RtpIntegritySize;
        private Aes.Counter _RtcpEncryption;
        private Aes.Counter _RtcpDecryption;
        private MacContext _RtcpEncryptionMacContext;
        private MacContext _RtcpDecryptionMacContext;
        private int _RtcpIntegritySize;
        private long _LocalSynchronizationSource = -1;
        private long _RemoteSynchronizationSource = -1;
        /// <summary>
        /// Rollover counters count how often the 16-bit sequence number has wrapped in each
        /// direction. The packet index is 65536 * ROC + sequence number.
        /// </summary>
        private long _RtpEncryptionRoc;
        private long _RtpDecryptionRoc;
        private int _SrtcpIndex;
        /// <summary>
        /// -1 means no packet has been seen yet. The first call to the matching index method seeds
        /// it with that packet's sequence number.
        /// </summary>
        private int _RtpEncryptionHighestSequenceNumber = -1;
        private int _RtpDecryptionHighestSequenceNumber = -1;
        /// <summary>
        /// Destroy reads these busy flags from another thread. Each operation sets its flag, checks
        /// _Clearing again and resets the flag in its finally block.
        /// </summary>
        private volatile bool _Clearing;
        private volatile bool _EncryptingRtp;
        private volatile bool _EncryptingRtcp;
        private volatile bool _DecryptingRtp;
        private volatile bool _DecryptingRtcp;

        public LogContext LogContext { get; private set; }

        /// <summary>
        /// Stores a clone rather than the caller's object, and a fresh LogContext on null, so
        /// LogContext is non-null after this call.
        /// </summary>
        public void UpdateLogContext(LogContext context)
        {
            if (context != null)
            {
                LogContext = context.Clone();
            }
            else
            {
                LogContext = new LogContext();
            }
        }

        public string Id
        {
            get { return _Id; }
        }
        public long LocalSynchronizationSource
        {
            get { return _LocalSynchronizationSource; }
            set { _LocalSynchronizationSource = value; }
        }
        public long RemoteSynchronizationSource
        {
            get { return _RemoteSynchronizationSource; }
            set { _RemoteSynchronizationSource = value; }
        }
        public string ProtectionProfile
        {
            get { return _ProtectionProfile; }
        }
        public DataBuffer LocalKey
        {
            get { return _LocalKey; }
        }
        public DataBuffer LocalSalt
        {
            get { return _LocalSalt; }
        }
        public DataBuffer RemoteKey
        {
            get { return _RemoteKey; }
        }
        public DataBuffer RemoteSalt
        {
            get { return _RemoteSalt; }
        }
        /// <summary>
        /// True only when the profile passed in was null. The encrypt and decrypt methods then pass
        /// packets through without tags or ciphers, and no key material is created.
        /// </summary>
        public bool Disabled { get; private set; }

        public Context(string protectionProfile, DataBuffer localKey, DataBuffer localSalt, DataBuffer remoteKey, DataBuffer remoteSalt)
        {
            if (protectionProfile == null)
            {
                Disabled = true;
                return;
            }

            _ProtectionProfile = protectionProfile;
            _LocalKey = localKey;
            _LocalSalt = localSalt;
            _RemoteKey = remoteKey;
            _RemoteSalt = remoteSalt;

            // These master-key counters are used only to derive session material, and both are
            // cleared at the end of the constructor.
            var localKeyDerivation = new Aes.Counter(localKey, localSalt, 0);
            var remoteKeyDerivation = new Aes.Counter(remoteKey, remoteSalt, 0);

            // if profile is aes, initialize the aes counter
            if (protectionProfile == Srtp.ProtectionProfile.Aes128CmHmacSha132ProtectionProfileString ||
                protectionProfile == Srtp.ProtectionProfile.Aes128CmHmacSha180ProtectionProfileString)
            {
                // SRTP Encryption
                var rtpEncryptionSessionKey = localKeyDerivation.Generate(_RtpKeyLabel, 16);
                var rtpEncryptionSessionSalt = localKeyDerivation.Generate(_RtpSaltLabel, 14);
                // Only the AES profiles get counters. With the NULL profiles all four stay null,
                // and EncryptRtp, EncryptRtcp and DecryptRtcp skip their cipher step while still
                // using tags.
                _RtpEncryptionCounter = new Aes.Counter(rtpEncryptionSessionKey, rtpEncryptionSessionSalt, 2048);

                // SRTCP Encryption
                var rtcpEncryptionSessionKey = localKeyDerivation.Generate(_RtcpKeyLabel, 16);
                var rtcpEncryptionSessionSalt = localKeyDerivation.Generate(_RtcpSaltLabel, 14);
                _RtcpEncryption = new Aes.Counter(rtcpEncryptionSessionKey, rtcpEncryptionSessionSalt, 2048);

                // SRTP Decryption
                var rtpDecryptionSessionKey = remoteKeyDerivation.Generate(_RtpKeyLabel, 16);
                var rtpDecryptionSessionSalt = remoteKeyDerivation.Generate(_RtpSaltLabel, 14);
                _RtpDecryptionCounter = new Aes.Counter(rtpDecryptionSessionKey, rtpDecryptionSessionSalt, 2048);

                // SRTCP Decryption
                var rtcpDecryptionSessionKey = remoteKeyDerivation.Generate(_RtcpKeyLabel, 16);
                var rtcpDecryptionSessionSalt = remoteKeyDerivation.Generate(_RtcpSaltLabel, 14);
                _RtcpDecryption = new Aes.Counter(rtcpDecryptionSessionKey, rtcpDecryptionSessionSalt, 2048);
            }

            // initialize RTP Encryption hmac
            var rtpEncryptionSessionAuthTag = localKeyDerivation.Generate(_RtpAuthLabel, 20);
            // HMAC-SHA1 contexts are built for every non-null profile, AES or NULL.
            _RtpEncryptionMacContext = new MacContext(MacType.HmacSha1, rtpEncryptionSessionAuthTag);

            // initialize RTCP Encryption hmac
            var rtcpEncryptionSessionAuthTag = localKeyDerivation.Generate(_RtcpAuthLabel, 20);
            _RtcpEncryptionMacContext = new MacContext(MacType.HmacSha1, rtcpEncryptionSessionAuthTag);

            // initialize RTP Decryption hmac
            var rtpDecryptionSessionAuthTag = remoteKeyDerivation.Generate(_RtpAuthLabel, 20);
            _RtpDecryptionMacContext = new MacContext(MacType.HmacSha1, rtpDecryptionSessionAuthTag);

            // initialize RTCP Decryption hmac
            var rtcpDecryptionSessionAuthTag = remoteKeyDerivation.Generate(_RtcpAuthLabel, 20);
            _RtcpDecryptionMacContext = new MacContext(MacType.HmacSha1, rtcpDecryptionSessionAuthTag);

            // defines the length of the hmac that is appended to the packet
            // if the profile is CM X 32 bit then 4 bytes are used otherwise
            // 10 bytes are appended for hmac
            if (protectionProfile == Srtp.ProtectionProfile.Aes128CmHmacSha132ProtectionProfileString ||
                protectionProfile == Srtp.ProtectionProfile.NullHmacSha132ProtectionProfileString)
            {
                _RtpIntegritySize = 4;
            }
            else
            {
                _RtpIntegritySize = 10;
            }

            // SRTCP uses a 10-byte tag for every profile, including the *_32 ones, so the RTP and
            // RTCP tag sizes can differ.
            _RtcpIntegritySize = 10;

            // Clears the master-key counters; nothing after this point derives further keys.
            remoteKeyDerivation.Clear();
            localKeyDerivation.Clear();
        }

        private int GetRtcpEncryptionPacketIndex()
        {
            // Post-increment: the first SRTCP packet gets index 0, the next gets 1, and so on. The
            // value is never reset.
            return _SrtcpIndex++;
        }

        /// <summary>
        /// Estimates the rollover counter for sequenceNumber against the highest sequence number
        /// sent so far, using 32768, half the 16-bit range, as the window. Returns 65536 * ROC +
        /// sequenceNumber and hands out the ROC it used.
        /// </summary>
        public long GetRtpEncryptionPacketIndex(int sequenceNumber, out long roc)
        {
            if (_RtpEncryptionHighestSequenceNumber == -1)
            {
                _RtpEncryptionHighestSequenceNumber = sequenceNumber;
                roc = _RtpEncryptionRoc;
                return sequenceNumber;
            }

            long currentRoc;

            if (_RtpEncryptionHighestSequenceNumber < 32768)
            {
                // Highest is in the lower half and the new number is more than 32768 above it, so
                // the packet is treated as late, from before the last wrap. It uses ROC - 1 and
                // leaves the stored state alone. Example: highest 10 and sequence 65500 take the
                // previous ROC.
                if ((sequenceNumber - _RtpEncryptionHighestSequenceNumber) > 32768)
                {
                    currentRoc = (_RtpEncryptionRoc - 1) % (1L << 32);
                }
                else
                {
                    currentRoc = _RtpEncryptionRoc;
                    _RtpEncryptionHighestSequenceNumber = MathAssistant.Max(_RtpEncryptionHighestSequenceNumber, sequenceNumber);
                }
            }
            else if ((_RtpEncryptionHighestSequenceNumber - 32768) > sequenceNumber)
            {
                // Highest is in the upper half and the new number is more than 32768 below it, so
                // the counter has wrapped. The ROC is incremented and stored, and highest restarts
                // at this number. Example: highest 65530 and sequence 5 with ROC 0 give ROC 1 and
                // index 65541.
                currentRoc = (_RtpEncryptionRoc + 1) % (1L << 32);
                _RtpEncryptionHighestSequenceNumber = sequenceNumber;
                _RtpEncryptionRoc = currentRoc;
            }
            else
            {
                // Within the window: the ROC stays the same and highest only moves forward.
                currentRoc = _RtpEncryptionRoc;
                _RtpEncryptionHighestSequenceNumber = MathAssistant.Max(_RtpEncryptionHighestSequenceNumber, sequenceNumber);
            }

            roc = currentRoc;
            return (65536L * currentRoc) + sequenceNumber;
        }

        /// <summary>
        /// Overload for callers that need only the index; the ROC is discarded.
        /// </summary>
        public long GetRtpDecryptionPacketIndex(int sequenceNumber)
        {
            long roc = 0L;
            return GetRtpDecryptionPacketIndex(sequenceNumber, out roc);
        }

        /// <summary>
        /// Makes the same estimate as the send-side method, but over the receive-side ROC and
        /// highest. DecryptRtp saves both before calling it so it can restore them when
        /// authentication fails.
        /// </summary>
        public long GetRtpDecryptionPacketIndex(int sequenceNumber, out long roc)
        {
            if (_RtpDecryptionHighestSequenceNumber == -1)
            {
                _RtpDecryptionHighestSequenceNumber = sequenceNumber;
                roc = _RtpDecryptionRoc;
                return sequenceNumber;
            }

            long currentRoc;

            if (_RtpDecryptionHighestSequenceNumber < 32768)
            {
                if ((sequenceNumber - _RtpDecryptionHighestSequenceNumber) > 32768)
                {
                    currentRoc = (_RtpDecryptionRoc - 1) % (1L << 32);
                }
                else
                {
                    currentRoc = _RtpDecryptionRoc;
                    _RtpDecryptionHighestSequenceNumber = MathAssistant.Max(_RtpDecryptionHighestSequenceNumber, sequenceNumber);
                }
            }
            else if ((_RtpDecryptionHighestSequenceNumber - 32768) > sequenceNumber)
            {
                currentRoc = (_RtpDecryptionRoc + 1) % (1L << 32);
                _RtpDecryptionHighestSequenceNumber = sequenceNumber;
                _RtpDecryptionRoc = currentRoc;
            }
            else
            {
                currentRoc = _RtpDecryptionRoc;
                _RtpDecryptionHighestSequenceNumber = MathAssistant.Max(_RtpDecryptionHighestSequenceNumber, sequenceNumber);
            }
            
            roc = currentRoc;
            return (65536L * currentRoc) + sequenceNumber;
        }

        /// <summary>
        /// Builds header, payload and tag space in a pooled buffer but leaves the tag bytes
        /// unwritten. The ROC behind the packet index is stored on the buffer as EncryptionRoc so
        /// UpdateHmac can authenticate with it later. Returns null on null input, while Destroy is
        /// clearing, or after a logged exception.
        /// </summary>
        public DataBuffer EncryptRtp(RtpPacketHeader header, DataBuffer payload)
        {
            if (header == null || payload == null)
            {
                return null;
            }

            var headerLength = header.CalculateHeaderLength();
            var packetLength = headerLength + payload.Length;

            if (Disabled)
            {
                // Disabled: plain header and payload, with no tag space.
                var unencryptedBuffer = _DataBufferPool.Take(packetLength);
                header.WriteTo(unencryptedBuffer, 0);
                unencryptedBuffer.Write(payload, headerLength);
                return unencryptedBuffer;
            }

            if (_Clearing)
            {
                return null;
            }

            _EncryptingRtp = true;
            DataBuffer hmac = null;
            try
            {
                // Checked again after the busy flag is set. Destroy sets _Clearing before it waits
                // on the flags, so either this check sees _Clearing or Destroy sees
                // _EncryptingRtp.
                if (_Clearing)
                {
                    return null;
                }

                var hmacLength = _RtpIntegritySize;
                var encryptedBuffer = _DataBufferPool.Take(packetLength + hmacLength);
                header.WriteTo(encryptedBuffer, 0);

                long roc = 0;
                // Advances the send-side ROC and highest sequence number. The resulting index is
                // passed to the AES counter together with the packet's SSRC.
                var encryptionPacketIndex = GetRtpEncryptionPacketIndex(header.SequenceNumber, out roc);
                if (_RtpEncryptionCounter != null)
                {
                    var encrypted = _RtpEncryptionCounter.Encrypt(payload, header.SynchronizationSource, encryptionPacketIndex, true);
                    try
                    {
                        encryptedBuffer.Write(encrypted, headerLength);
                    }
                    finally
                    {
                        encrypted.Free();
                    }
                }

                encryptedBuffer.EncryptionRoc = roc;

                return encryptedBuffer;
            }
            catch (Exception e)
            {
                _log.Error(LogContext, "Could not encrypt RTP packet.", e);
            }
            finally
            {
                _EncryptingRtp = false;
                if (hmac != null)
                {
                    hmac.Free();
                }
            }

            return null;
        }

        /// <summary>
        /// Second step of RTP protection: payload is the whole buffer from EncryptRtp, and its last
        /// _RtpIntegritySize bytes are the tag space. The HMAC input is the packet without its tag,
        /// followed by the 4-byte ROC written into the first four bytes of the tag space; the tag
        /// size (4 or 10) always covers these. The tag then overwrites them. Example: a 172-byte
        /// buffer with a 10-byte tag gets the ROC at bytes 162 to 165 and the tag at bytes 162 to
        /// 171.
        /// </summary>
        public void UpdateHmac(DataBuffer payload)
        {
            if (Disabled || payload == null)
            {
                return;
            }

            var packetLength = payload.Length;
            var hmacLength = _RtpIntegritySize;
            var roc = payload.EncryptionRoc;
            var encryptedLength = packetLength - hmacLength;

            if (_Clearing)
            {
                return;
            }

            // Keep is balanced by the Free in finally on every path, including the early return.
            payload.Keep();
            _EncryptingRtp = true;
            DataBuffer hmac = null;
            try
            {
                if (_Clearing)
                {
                    return;
                }

                var rocLength = 4;

                var hmacInput = payload.Subset(0, encryptedLength + rocLength);
                hmacInput.Write32(roc, encryptedLength);

                hmac = _RtpEncryptionMacContext.Compute(hmacInput);

                var tag = hmac.Subset(0, hmacLength);
                payload.Write(tag, encryptedLength);

                return;
            }
            catch (Exception e)
            {
                _log.Error(LogContext, "Could not encrypt RTP packet.", e);
            }
            finally
            {
                payload.Free();
                _EncryptingRtp = false;
                if (hmac != null)
                {
                    hmac.Free();
                }
            }
        }

        public PacketPair DecryptRtp(DataBuffer encryptedBuffer)
        {
            return DecryptRtp(encryptedBuffer, null);
        }

        /// <summary>
        /// Verifies the tag before decrypting; the header is read from the buffer unless one is
        /// passed in. The payload lies between the header and the last _RtpIntegritySize bytes. The
        /// receive-side ROC is estimated from the sequence number, and if the tag fails with it,
        /// one neighbouring ROC is tried. When no ROC authenticates, the saved ROC and highest
        /// sequence number are restored so a rejected packet leaves the counters as they were.
        /// </summary>
        public PacketPair DecryptRtp(DataBuffer encryptedBuffer, RtpPacketHeader header)
        {
            if (header == null)
            {
                header = RtpPacketHeader.ReadFrom(encryptedBuffer);
            }
            if (header == null)
            {
                return null;
            }

            DataBuffer payloadSubset = null;

            var headerLength = header.CalculateHeaderLength();
            var payloadLength = encryptedBuffer.Length - headerLength;

            if (Disabled)
            {
                // Disabled: everything after the header is returned as payload, with no tag
                // stripped.
                var payload = encryptedBuffer.Subset(headerLength, payloadLength);
                payload.Keep();
                return new PacketPair(header, payload);
            }

            if (_Clearing)
            {
                return null;
            }

            _DecryptingRtp = true;

            try {

                if (_Clearing)
                {
                    return null;
                }

                // A buffer shorter than the fixed header plus the tag is rejected before any state
                // changes.
                if (encryptedBuffer.Length < (RtpPacketHeader.FixedHeaderLength + _RtpIntegritySize))
                {
                    return null;
                }

                var rocLength = 4;
                var hmacLength = _RtpIntegritySize;
                var hmacStart = encryptedBuffer.Length - hmacLength;

                payloadLength -= hmacLength;
                // With no payload bytes, the subset stays null.
                if (payloadLength > 0)
                {
                    payloadSubset = encryptedBuffer.Subset(headerLength, payloadLength);
                }

                var sourceTag = _DataBufferPool.Take(hmacLength);
                try
                {
                    sourceTag.Write(encryptedBuffer.Subset(hmacStart), 0);

                    // Saved so that a failed authentication can undo the state change made by
                    // GetRtpDecryptionPacketIndex.
                    long savedRoc = _RtpDecryptionRoc;
                    int savedHighest = _RtpDecryptionHighestSequenceNumber;
                    long decryptionRoc = 0;
                    var packetIndex = GetRtpDecryptionPacketIndex(header.SequenceNumber, out decryptionRoc);

                    // Covers the packet up to the tag plus four bytes of the tag area, where each
                    // check writes its candidate ROC.
                    var hmacInput = encryptedBuffer.Subset(0, hmacStart + rocLength);
                    if (RtpDecryptionTagCheck(sourceTag, hmacInput, decryptionRoc, hmacLength, hmacStart))
                    {
                        // authenticated correctly
                        // need to authenticate then decrypt
                        var payloadBuffer = _RtpDecryptionCounter.Decrypt(payloadSubset, header.SynchronizationSource, packetIndex, true);
                        return new PacketPair(header, payloadBuffer);
                    }
                    else
                    {
                        // for sequence numbers below 32768 the sender may have
                        // advanced its rollover counter too early, so retry the
                        // auth check with ROC - 1
                        if (header.SequenceNumber < 32768 && decryptionRoc > 0)
                        {
                            // On success the packet is decrypted with the index one wrap lower
                            // (packetIndex - 65536). The counters advanced by the estimate are
                            // kept.
                            if (RtpDecryptionTagCheck(sourceTag, hmacInput, decryptionRoc - 1, hmacLength, hmacStart))
                            {
                                // authenticated correctly
                                var payloadBuffer = _RtpDecryptionCounter.Decrypt(payloadSubset, header.SynchronizationSource, packetIndex - 65536L, true);
                                _log.Debug(LogContext, string.Format("Recovered RTP packet after failed decryption. Original auth check failed for sequence number {0}. Packet Header: {1}; Payload Type: {2}; Tag: {3}", header.SequenceNumber.ToString(), encryptedBuffer.Subset(0,12).ToHexString(),
                                    header.PayloadType.ToString(), sourceTag.Read32(0).ToString()));                                    
                                return new PacketPair(header, payloadBuffer);
                            }
                            else
                            {
                                _log.Error(LogContext, string.Format("Could not decrypt RTP. Auth check failed for sequence number {0}. Packet Header: {1}; Payload Type: {2}; Tag: {3}; Packet: {4}", header.SequenceNumber.ToString(), encryptedBuffer.Subset(0, 12).ToHexString(),
                                    header.PayloadType.ToString(), sourceTag.Read32(0).ToString(), encryptedBuffer.ToHexString()));
                                _RtpDecryptionRoc = savedRoc;
                                _RtpDecryptionHighestSequenceNumber = savedHighest;
                                return null;
                            }
                        }
                        else
                        {
                            // retry with ROC + 1 in case the sender's rollover
                            // counter is ahead of ours
                            if (RtpDecryptionTagCheck(sourceTag, hmacInput, decryptionRoc + 1, hmacLength, hmacStart))
                            {
                                // authenticated correctly
                                if (header.SequenceNumber >= 32768)
                                {
                                    // Sequence number in the upper half: the tag matched with ROC
                                    // + 1, but the payload is decrypted with the index from the
                                    // first estimate and the stored ROC is left unchanged.
                                    var payloadBuffer = _RtpDecryptionCounter.Decrypt(payloadSubset, header.SynchronizationSource, packetIndex, true);
                                    _log.Debug(LogContext, string.Format("Recovered RTP packet after failed decryption due to chrome bug. Original auth check failed for sequence number {0}. Packet Header: {1}; Payload Type: {2}; Tag: {3}", header.SequenceNumber.ToString(), encryptedBuffer.Subset(0, 12).ToHexString(),
                                        header.PayloadType.ToString(), sourceTag.Read32(0).ToString()));
                                    return new PacketPair(header, payloadBuffer);
                                }
                                else
                                {
                                    // adopt the incremented rollover counter and
                                    // decrypt with the recomputed packet index
                                    _RtpDecryptionRoc++;
                                    // Example: stored ROC 0, highest 100 and sequence 200 first
                                    // give index 200. After the increment, the recomputed ROC is 1
                                    // and the index is 65736.
                                    packetIndex = GetRtpDecryptionPacketIndex(header.SequenceNumber, out decryptionRoc);
                                    var payloadBuffer = _RtpDecryptionCounter.Decrypt(payloadSubset, header.SynchronizationSource, packetIndex, true);
                                    return new PacketPair(header, payloadBuffer);
                                }                                    
                            }
                            else
                            {
                                // fail hard
                                _log.Error(LogContext, string.Format("Could not decrypt RTP. Auth check failed for sequence number {0}. Packet Header: {1}; Payload Type: {2}; Tag: {3}; Packet: {4}", header.SequenceNumber.ToString(), encryptedBuffer.Subset(0, 12).ToHexString(),
                                    header.PayloadType.ToString(), sourceTag.Read32(0).ToString(), encryptedBuffer.ToHexString()));
                                _RtpDecryptionRoc = savedRoc;
                                _RtpDecryptionHighestSequenceNumber = savedHighest;
                                return null;
                            }
                        }
                    }
                }
                finally
                {
                    sourceTag.Free();
                }
            }
            catch (Exception e)
            {
                _log.Error(LogContext, "Could not decrypt RTP packet.", e);
            }
            finally
            {
                _DecryptingRtp = false;
            }

            return null;
        }

        // returns if the tagCheck is checked against the hmac correctly
        // note: the rollover count is written into the packet buffer over the
        // start of the tag, so the source tag must be copied beforehand
        private bool RtpDecryptionTagCheck(DataBuffer sourceTag, DataBuffer hmacInput, long decryptionRoc, int tagLength, int rtpLength)
        {
            // rtpLength is the tag start, so the ROC goes into the four bytes that hmacInput
            // reaches past it. Only the first tagLength bytes of the HMAC output are compared.
            hmacInput.Write32(decryptionRoc, rtpLength);

            var authTag = _RtpDecryptionMacContext.Compute(hmacInput);
            // A null MAC result counts as a failed check.
            if (authTag == null)
            {
                return false;
            }

            try
            {
                var hmac = authTag.Subset(0, tagLength);
                return BitAssistant.SequencesAreEqual(sourceTag.Data, sourceTag.Index, hmac.Data, hmac.Index, tagLength);
            }
            finally
            {
                authTag.Free();
            }
        }

        /// <summary>
        /// Joins the packets into the first packet's buffer, which is resized to hold all of them
        /// plus a 4-byte SRTCP index and the tag, then returned. The first 8 bytes (header and
        /// sender SSRC) stay clear, and the rest of the packet data is encrypted under that SSRC
        /// and the index. Example: packets of 28 and 12 bytes give 40 bytes of data, with bytes 8
        /// to 39 encrypted, the index at 40 to 43 and the 10-byte tag at 44 to 53, 54 bytes in all.
        /// </summary>
        public DataBuffer EncryptRtcp(Packet[] packets)
        {
            if (Disabled)
            {
                var unencryptedLength = 0;
                foreach (var packet in packets)
                {
                    unencryptedLength += packet.Buffer.Length;
                }
                
                // Disabled: the same concatenation into packets[0].Buffer, without index or tag.
                var unencryptedBuffer = packets[0].Buffer;
                var unencryptedIndex = unencryptedBuffer.Length;
                
                unencryptedBuffer.Resize(unencryptedLength);

                for (var i = 1; i < packets.Length; i++)
                {
                    unencryptedBuffer.Write(packets[i].Buffer, unencryptedIndex);
                    unencryptedIndex += packets[i].Buffer.Length;
                }

                return unencryptedBuffer;
            }

            if (_Clearing)
            {
                return null;
            }

            _EncryptingRtcp = true;
            DataBuffer hmac = null;
            try {
                if (_Clearing)
                {
                    return null;
                }

                if (packets == null)
                {
                    return null;
                }

                if (packets.Length == 0)
                {
                    // An empty array yields an empty buffer rather than null.
                    return DataBuffer.Empty;
                }

                var indexLength = 4;
                var hmacLength = _RtcpIntegritySize;
                var encryptedLength = 0;
                foreach (var packet in packets)
                {
                    encryptedLength += packet.Buffer.Length;
                }
                var packetLength = encryptedLength + indexLength;

                // take the existing RTCP packet and add space for the ID and hmac
                var encryptedBuffer = packets[0].Buffer;
                var encryptedIndex = encryptedBuffer.Length;
                encryptedBuffer.Resize(packetLength + hmacLength);

                // copy the rest of the packets to the encryptedBuffer
                for (var i = 1; i < packets.Length; i++)
                {
                    encryptedBuffer.Write(packets[i].Buffer, encryptedIndex);
                    encryptedIndex += packets[i].Buffer.Length;
                }

                var index = GetRtcpEncryptionPacketIndex();

                // The SSRC of the first packet, read from bytes 4 to 7, is used for the whole
                // compound packet.
                var ssrc = encryptedBuffer.Read32(4);

                var encrypted = encryptedBuffer.Subset(8, encryptedLength - 8);

                if (_RtcpEncryption != null)
                {
                    encrypted = _RtcpEncryption.Encrypt(encrypted, ssrc, index, true);
                    try
                    {
                        encryptedBuffer.Write(encrypted, 8);
                    }
                    finally
                    {
                        encrypted.Free();
                    }
                }

                // write the packetIndex at the end of the encrypted packet
                // write the marker bit to indicate the packet index is written
                encryptedBuffer.Write32(index, encryptedLength);
                // DecryptRtcp clears this bit again before it reads the index back.
                encryptedBuffer.Write1(true, encryptedLength, 0);

                // The tag covers the clear header, the encrypted data and the index word with its
                // flag bit.
                var hmacInput = encryptedBuffer.Subset(0, packetLength);
                hmac = _RtcpEncryptionMacContext.Compute(hmacInput);

                var tag = hmac.Subset(0, hmacLength);
                encryptedBuffer.Write(tag, packetLength);
                return encryptedBuffer;
            }
            catch (Exception e)
            {
                _log.Error(LogContext, "Could not encrypt RTCP packet.", e);
            }
            finally
            {
                _EncryptingRtcp = false;
                if (hmac != null)
                {
                    hmac.Free();
                }
            }

            return null;
        }

        /// <summary>
        /// Expects the layout EncryptRtcp produces: packet data, a 4-byte index whose top bit is a
        /// flag, then the 10-byte tag. The tag is checked over everything before it; then the data
        /// after the first 8 bytes is decrypted in place, and only the data part is parsed into
        /// packets. Example: a 54-byte buffer gives 40 bytes of data, the index at byte 40 and the
        /// tag at byte 44.
        /// </summary>
        public Packet[] DecryptRtcp(DataBuffer buffer)
        {
            if (Disabled)
            {
                return Packet.Parse(buffer);
            }

            if (_Clearing)
            {
                return null;
            }

            _DecryptingRtcp = true;
            DataBuffer hmac = null;
            try {
                if (_Clearing)
                {
                    return null;
                }

                // The 12 bytes cover the 8-byte header and SSRC plus the index word, so at least
                // these and the tag must be present.
                if (buffer.Length < 12 + _RtcpIntegritySize)
                {
                    return null;
                }

                var indexLength = 4;
                var hmacLength = _RtcpIntegritySize;
                var encryptedLength = buffer.Length - indexLength - hmacLength;
                var hmacStart = encryptedLength + indexLength;
                var sourceTag = buffer.Subset(hmacStart);
                var hmacInput = buffer.Subset(0, hmacStart);

                hmac = _RtcpDecryptionMacContext.Compute(hmacInput);
                var tag = hmac.Subset(0, hmacLength);

                if (!BitAssistant.SequencesAreEqual(sourceTag.Data, sourceTag.Index, tag.Data, tag.Index, hmacLength))
                {
                    _log.Error(LogContext, string.Format("Could not decrypt RTCP. Auth check failed. Packet Header: {0}; Packet: {1}", buffer.Subset(0, 8).ToHexString(), buffer.ToHexString()));
                    return null;
                }

                var ssrc = buffer.Read32(4);
                // Clears the flag bit in the buffer so that the index reads back without it.
                buffer.Write1(false, encryptedLength, 0);

                var index = buffer.Read32(encryptedLength);

                var encrypted = buffer.Subset(8, encryptedLength - 8);

                if (_RtcpDecryption != null)
                {
                    var decrypted = _RtcpDecryption.Decrypt(encrypted, ssrc, index, true);
                    try
                    {
                        buffer.Write(decrypted, 8);
                    }
                    finally
                    {
                        decrypted.Free();
                    }
                }

                // Index and tag are cut off before parsing, so Packet.Parse sees only the
                // decrypted RTCP packets.
                return Packet.Parse(buffer.Subset(0, encryptedLength));
            }
            catch (Exception e)
            {
                _log.Error(LogContext, "Could not decrypt RTCP packet.", e);
            }
            finally
            {
                _DecryptingRtcp = false;
                if (hmac != null)
                {
                    hmac.Free();
                }
            }

            return null;
        }

        /// <summary>
        /// Sets _Clearing first so new calls return null, then polls every 10 ms until no busy flag
        /// is set before clearing and dropping the four AES counters. _Clearing is not reset here,
        /// so protected calls keep returning null afterwards. A disabled context is left as it is.
        /// </summary>
        public void Destroy()
        {
            if (!Disabled)
            {
                _Clearing = true;

                while (_EncryptingRtp || _EncryptingRtcp || _DecryptingRtp || _DecryptingRtcp)
                {
                    ManagedThread.Sleep(10);
                }

                if (_RtpEncryptionCounter != null)
                {
                    _RtpEncryptionCounter.Clear();
                    _RtpEncryptionCounter = null;
                }
                if (_RtcpEncryption != null)
                {
                    _RtcpEncryption.Clear();
                    _RtcpEncryption = null;
                }
                if (_RtpDecryptionCounter != null)
                {
                    _RtpDecryptionCounter.Clear();
                    _RtpDecryptionCounter = null;
                }
                if (_RtcpDecryption != null)
                {
                    _RtcpDecryption.Clear();
                    _RtcpDecryption = null;
                }
            }
        }
    }

    /// <summary>
    /// Holds a profile in both forms, and each constructor fills in the other form. An unknown name
    /// gives code 0, and an unknown code gives a null name.
    /// </summary>
    internal class ProtectionParameters
    {
        public string ProtectionProfileString { get; private set; }
        public int ProtectionProfileCode { get; private set; }
        public DataBuffer Key { get; private set; }
        public DataBuffer Salt { get; private set; }

        public ProtectionParameters(string protectionProfileString, DataBuffer key, DataBuffer salt)
        {
            ProtectionProfileString = protectionProfileString;
            ProtectionProfileCode = ProtectionProfile.ProtectionProfileCodeFromString(protectionProfileString);
            Key = key;
            Salt = salt;
        }

        public ProtectionParameters(int protectionProfileCode, DataBuffer key, DataBuffer salt)
        {
            ProtectionProfileCode = protectionProfileCode;
            ProtectionProfileString = ProtectionProfile.ProtectionProfileStringFromCode(protectionProfileCode);
            Key = key;
            Salt = salt;
        }
    }

    /// <summary>
    /// Maps between profile names, numeric codes and EncryptionMode values. A lookup with no match
    /// returns 0, or null for names.
    /// </summary>
    internal class ProtectionProfile
    {
        public static string Aes128CmHmacSha180ProtectionProfileString { get { return "SRTP_AES128_CM_HMAC_SHA1_80"; } }
        public static string Aes128CmHmacSha132ProtectionProfileString { get { return "SRTP_AES128_CM_HMAC_SHA1_32"; } }
        public static string NullHmacSha180ProtectionProfileString { get { return "SRTP_NULL_HMAC_SHA1_80"; } }
        public static string NullHmacSha132ProtectionProfileString { get { return "SRTP_NULL_HMAC_SHA1_32"; } }

        public static int Aes128CmHmacSha180ProtectionProfileCode { get { return 0x01; } }
        public static int Aes128CmHmacSha132ProtectionProfileCode { get { return 0x02; } }
        public static int NullHmacSha180ProtectionProfileCode { get { return 0x05; } }
        public static int NullHmacSha132ProtectionProfileCode { get { return 0x06; } }

        /// <summary>
        /// Strong modes map to the *_80 profiles, which Context gives a 10-byte RTP tag. Weak modes
        /// map to the *_32 profiles, which get a 4-byte tag.
        /// </summary>
        public static int EncryptionModeToProtectionProfileCode(EncryptionMode encryptionMode)
        {
            if (encryptionMode == EncryptionMode.Aes128Strong)
            {
                return Aes128CmHmacSha180ProtectionProfileCode;
            }
            else if (encryptionMode == EncryptionMode.Aes128Weak)
            {
                return Aes128CmHmacSha132ProtectionProfileCode;
            }
            else if (encryptionMode == EncryptionMode.NullStrong)
            {
                return NullHmacSha180ProtectionProfileCode;
            }
            else if (encryptionMode == EncryptionMode.NullWeak)
            {
                return NullHmacSha132ProtectionProfileCode;
            }
            else
            {
                return 0;
            }
        }

        public static int ProtectionProfileCodeFromString(string profileString)
        {
            if (profileString == Aes128CmHmacSha180ProtectionProfileString)
            {
                return Aes128CmHmacSha180ProtectionProfileCode;
            }
            else if (profileString == Aes128CmHmacSha132ProtectionProfileString)
            {
                return Aes128CmHmacSha132ProtectionProfileCode;
            }
            else if (profileString == NullHmacSha180ProtectionProfileString)
            {
                return NullHmacSha180ProtectionProfileCode;
            }
            else if (profileString == NullHmacSha132ProtectionProfileString)
            {
                return NullHmacSha132ProtectionProfileCode;
            }
            else
            {
                return 0;
            }
        }

        public static string ProtectionProfileStringFromCode(int profileCode)
        {
            if (profileCode == Aes128CmHmacSha180ProtectionProfileCode)
            {
                return Aes128CmHmacSha180ProtectionProfileString;
            }
            else if (profileCode == Aes128CmHmacSha132ProtectionProfileCode)
            {
                return Aes128CmHmacSha132ProtectionProfileString;
            }
            else if (profileCode == NullHmacSha180ProtectionProfileCode)
            {
                return NullHmacSha180ProtectionProfileString;
            }
            else if (profileCode == NullHmacSha132ProtectionProfileCode)
            {
                return NullHmacSha132ProtectionProfileString;
            }
            else
            {
                return null;
            }
        }
    }
}
