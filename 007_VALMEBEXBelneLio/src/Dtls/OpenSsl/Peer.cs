/*
 * Wraps a native DTLS engine for one endpoint, turning the certificate, cipher suites, versions,
 * remote fingerprint and SRTP profiles into the strings and buffers the engine takes. Open
 * initializes the engine and then blocks on a shared condition until the handshake finishes or
 * Close cancels it, resending the last outgoing handshake flight with a doubling timeout. Receive
 * feeds incoming packets to the engine, records outgoing handshake bytes for that retransmit loop,
 * and pulses the condition when the handshake completes. Every engine call runs under the same
 * lock, and once Close sets the cancel flag, Send and Receive do nothing and GetKeyingMaterial
 * returns null.
 */
using System;
using VALMEBEX.BelneLio;

namespace VALMEBEX.BelneLio.Dtls.OpenSsl
{
    internal class Peer
    {
        private Native _Native;
        private DtlsProtocolVersion _Version;
        private DtlsProtocolVersion _MinVersion;
        private DtlsProtocolVersion _MaxVersion;
        private DtlsCertificate _Certificate;
        private DtlsCipherSuite[] _CipherSuites;
        private bool _IsServer;
        private DtlsFingerprint _RemoteFingerprint;
        private int[] _ProtectionProfiles;
        private Action1<byte[]> _OnRemoteCertificate;
        private Action1<DataBuffer> _SendCallback;
        private string _LogScope;

        public int SelectedSrtpProtectionProfile { get; private set; }
        public Action1<DataBuffer> OnDataDecrypted { get; set; }
        public Action1<DataBuffer> OnKeyingMaterialAvailable { get; set; }
        public Action1<Exception> OnError { get; set; }

        /// <summary>
        /// Copies the settings and hands the engine only the key form it uses: curve name plus raw
        /// public and private keys for ECDSA, or an ASN.1-encoded private key for RSA. Any other
        /// key type leaves all three key buffers null.
        /// </summary>
        public Peer(string logScope, DtlsCertificate certificate, DtlsCipherSuite[] cipherSuites, bool isServer, DtlsProtocolVersion version, DtlsProtocolVersion minVersion, DtlsProtocolVersion maxVersion, DtlsFingerprint remoteFingerprint, int[] protectionProfiles, Action1<byte[]> onRemoteCertificate, Action1<DataBuffer> sendCallback)
        {
            _LogScope = logScope;
            _Certificate = certificate;
            _CipherSuites = cipherSuites;
            _IsServer = isServer;
            _Version = version;
            _MinVersion = minVersion;
            _MaxVersion = maxVersion;
            _RemoteFingerprint = remoteFingerprint;
            _ProtectionProfiles = protectionProfiles;
            _OnRemoteCertificate = onRemoteCertificate;
            _SendCallback = sendCallback;

            string namedCurve = null;
            DataBuffer publicKeyBuffer = null;
            DataBuffer privateKeyBuffer = null;
            if (certificate.Key.Type == AsymmetricKeyType.Ecdsa)
            {
                var ecdsaKey = (EcdsaKey)certificate.Key;
                // The curve enum name is lowercased, so the engine receives lowercase text.
                namedCurve = ecdsaKey.NamedCurve.ToString().ToLower();
                publicKeyBuffer = DataBuffer.Wrap(ecdsaKey.PublicKey);
                privateKeyBuffer = DataBuffer.Wrap(ecdsaKey.PrivateKey);
            }

            DataBuffer keyBuffer = null;
            if (certificate.Key.Type == AsymmetricKeyType.Rsa)
            {
                var rsaKey = (RsaKey)certificate.Key;
                keyBuffer = new BelneLio.X509.RsaPrivateKey(
                    rsaKey.Modulus,
                    rsaKey.PublicExponent,
                    rsaKey.PrivateExponent,
                    rsaKey.Prime1,
                    rsaKey.Prime2,
                    rsaKey.Exponent1,
                    rsaKey.Exponent2,
                    rsaKey.Coefficient
                ).ToAsn1().GetBuffer();
            }

            _Native = new Native(
                logScope,
                certificate.ToAsn1().GetBuffer(),
                namedCurve,
                publicKeyBuffer,
                privateKeyBuffer,
                keyBuffer,
                GetCiphers(cipherSuites),
                isServer,
                GetVersion(_Version),
                GetVersion(_MinVersion),
                GetVersion(_MaxVersion),
                remoteFingerprint.Algorithm.ToLower().Replace("-", ""),
                remoteFingerprint.Value.ToLower().Replace(":", ""),
                GetProfiles(protectionProfiles)
            );
        }

        /// <summary>
        /// Runs the engine's setup under the lock and wraps any error text it returns as an
        /// internal DTLS error. It returns null both on success and when Close has already
        /// cancelled, in which case the engine is not initialized at all.
        /// </summary>
        internal Error Init()
        {
            lock (_Condition)
            { 
                if (!_Cancel)
                {
                    var error = _Native.Initialize();
                    if (error != null)
                    {
                        return new Error(ErrorCode.DtlsInternalError, error);
                    }
                }
            }
            return null;
        }

        public Error Open()
        {
            var error = Init();
            if (error != null)
            {
                return error;
            }

            // The client sends the first flight, so it starts the exchange by feeding no input
            // through Receive. Any output that call yields is stored for retransmission and sent.
            // The server waits for a packet instead.
            if (!_IsServer)
            {
                Receive(null);
            }
            lock (_Condition)
            {
                while (!_Cancel && _Native.Handshaking)
                {
                    // Snapshot the stored flight so we can tell, after waking, whether Receive
                    // recorded a new one in the meantime.
                    var lastSendHandshakeData = _LastSendHandshakeData;
                    // Wakes on timeout, on a pulse from Receive when the handshake completes, or
                    // on a pulse from Close.
                    _Condition.Halt(_RetransmitHandshakeTimeout);
                    // A resend happens only on a true timeout: no newer flight was stored (same
                    // array reference), the handshake was not cancelled and is still running.
                    if (lastSendHandshakeData != null && lastSendHandshakeData == _LastSendHandshakeData && !_Cancel && _Native.Handshaking)
                    {
                        // Exponential backoff capped at the maximum: waits of 200, 400, 800 and
                        // 1600 ms, then 1600 ms thereafter.
                        _RetransmitHandshakeTimeout = MathAssistant.Min(MAX_RETRANSMIT_HANDSHAKE_TIMEOUT, _RetransmitHandshakeTimeout * 2);
                        _log.Debug(_LogScope, $"Re-sending DTLS packet ({lastSendHandshakeData.Length} bytes).");
                        var SendCallback = _SendCallback;
                        if (SendCallback != null)
                        {
                            SendCallback(DataBuffer.Wrap(lastSendHandshakeData));
                        }
                    }
                }
                if (_Cancel)
                {
                    return new Error(ErrorCode.DtlsKeyExchangeFailed, "DTLS handshake cancelled.");
                }

                // Reached only once the engine reports the handshake is over, so the negotiated
                // profile and keying material are read here.
                SelectedSrtpProtectionProfile = _Native.GetSelectedSrtpProtectionProfile();

                var OnKeyingMaterialAvailable = this.OnKeyingMaterialAvailable;
                if (OnKeyingMaterialAvailable != null)
                {
                    OnKeyingMaterialAvailable(_Native.GetKeyingMaterial());
                }
            }
            return null;
        }

        /// <summary>
        /// Guards every engine call and serves as the wait or pulse point between Open, Receive and
        /// Close.
        /// </summary>
        private ManagedCondition _Condition = new ManagedCondition();
        private bool _Cancel;
        private int _RetransmitHandshakeTimeout = INITIAL_RETRANSMIT_HANDSHAKE_TIMEOUT;
        /// <summary>
        /// A managed copy of the last outgoing handshake flight, kept because the engine's buffer
        /// is freed right after sending.
        /// </summary>
        private byte[] _LastSendHandshakeData;

        private const int INITIAL_RETRANSMIT_HANDSHAKE_TIMEOUT = 200;
        private const int MAX_RETRANSMIT_HANDSHAKE_TIMEOUT = 1600;

        /// <summary>
        /// Sets the cancel flag first and pulses, so a blocked Open exits its loop and returns the
        /// cancelled error. Calls that come later skip the engine, which is shut down and destroyed
        /// here.
        /// </summary>
        public void Close()
        {
            lock (_Condition)
            { 
                _Cancel = true;
                _Condition.Pulse();
                _Native.Shutdown();
                _Native.Destroy();
            }
        }

        /// <summary>
        /// Encrypts under the lock but sends outside it, so the send callback never runs while the
        /// lock is held. The encrypted buffer is freed after the callback returns, so the callback
        /// must not keep it.
        /// </summary>
        public void Send(DataBuffer unencryptedData)
        {
            DataBuffer encryptedData = null;
            lock (_Condition)
            { 
                if (!_Cancel)
                {
                    encryptedData = _Native.Send(unencryptedData);
                }
            }
            if (encryptedData != null)
            {
                try
                {
                    var SendCallback = _SendCallback;
                    if (SendCallback != null)
                    {
                        SendCallback(encryptedData);
                    }
                }
                finally
                {
                    encryptedData.Free();
                }
            }
        }

        /// <summary>
        /// The engine returns one output buffer, and the handshaking flag decides its meaning.
        /// While handshaking, it holds outgoing handshake bytes to send to the remote side.
        /// Otherwise it holds decrypted application data for OnDataDecrypted.
        /// </summary>
        public void Receive(DataBuffer dataBuffer)
        {
            DataBuffer encryptedData = null;
            DataBuffer data = null;
            bool handshaking = false;
            bool handshakeComplete = false;
            lock (_Condition)
            {
                if (!_Cancel)
                {
                    var decrypted = _Native.Receive(dataBuffer, out handshaking, out handshakeComplete);
                    if (decrypted != null)
                    {
                        if (handshaking)
                        {
                            encryptedData = decrypted;
                        }
                        else
                        {
                            data = decrypted;
                        }
                    }
                    if (encryptedData != null)
                    {
                        // A fresh outgoing flight restarts the backoff at 200 ms and replaces the
                        // copy that Open may retransmit.
                        _RetransmitHandshakeTimeout = INITIAL_RETRANSMIT_HANDSHAKE_TIMEOUT;
                        _LastSendHandshakeData = encryptedData.ToArray();
                    }
                    if (handshakeComplete)
                    {
                        _Condition.Pulse();
                    }
                }
            }
            // Callbacks run after the lock is released. Either buffer is freed once its callback
            // returns, even if the callback throws.
            if (data != null)
            {
                try
                {
                    var OnDataDecrypted = this.OnDataDecrypted;
                    if (OnDataDecrypted != null)
                    {
                        OnDataDecrypted(data);
                    }
                }
                finally
                {
                    data.Free();
                }
            }
            else if (encryptedData != null)
            {
                try
                {
                    var SendCallback = _SendCallback;
                    if (SendCallback != null)
                    {
                        SendCallback(encryptedData);
                    }
                }
                finally
                {
                    encryptedData.Free();
                }
            }
        }

        /// <summary>
        /// Returns a managed copy of the keying material and frees the engine buffer. Returns null
        /// after Close.
        /// </summary>
        public byte[] GetKeyingMaterial()
        {
            lock (_Condition)
            {
                if (!_Cancel)
                {
                    var keyingMaterial = _Native.GetKeyingMaterial();
                    try
                    {
                        return keyingMaterial.ToArray();
                    }
                    finally
                    {
                        keyingMaterial.Free();
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Builds the engine's colon-separated cipher list in the caller's order. For example,
        /// EcdheEcdsaAes128GcmSha256 followed by RsaAes128Sha gives
        /// "ECDHE-ECDSA-AES128-GCM-SHA256:AES128-SHA".
        /// </summary>
        private string GetCiphers(DtlsCipherSuite[] cipherSuites)
        {
            var strs = new string[cipherSuites.Length];
            for (var i = 0; i < cipherSuites.Length; i++)
            {
                switch (cipherSuites[i])
                {
                    case DtlsCipherSuite.RsaAes128Sha:
                        strs[i] = "AES128-SHA";
                        break;
                    case DtlsCipherSuite.EcdheRsaAes128Sha:
                        strs[i] = "ECDHE-RSA-AES128-SHA";
                        break;
                    case DtlsCipherSuite.EcdheEcdsaAes128Sha:
                        strs[i] = "ECDHE-ECDSA-AES128-SHA";
                        break;
                    case DtlsCipherSuite.RsaAes128GcmSha256:
                        strs[i] = "AES128-GCM-SHA256";
                        break;
                    case DtlsCipherSuite.EcdheRsaAes128GcmSha256:
                        strs[i] = "ECDHE-RSA-AES128-GCM-SHA256";
                        break;
                    case DtlsCipherSuite.EcdheEcdsaAes128GcmSha256:
                        strs[i] = "ECDHE-ECDSA-AES128-GCM-SHA256";
                        break;
                    case DtlsCipherSuite.RsaAes128CbcSha256:
                        strs[i] = "AES128-SHA256";
                        break;
                    case DtlsCipherSuite.EcdheRsaAes128CbcSha256:
                        strs[i] = "ECDHE-RSA-AES128-SHA256";
                        break;
                    case DtlsCipherSuite.EcdheEcdsaAes128CbcSha256:
                        strs[i] = "ECDHE-ECDSA-AES128-SHA256";
                        break;
                }
            }
            return string.Join(":", strs);
        }

        /// <summary>
        /// Maps SRTP profile codes to engine names in the caller's order. For example, the 80-bit
        /// and 32-bit AES codes give "SRTP_AES128_CM_SHA1_80:SRTP_AES128_CM_SHA1_32".
        /// </summary>
        private string GetProfiles(int[] protectionProfiles)
        {
            var strs = new string[protectionProfiles.Length];
            for (var i = 0; i < protectionProfiles.Length; i++)
            {
                if (protectionProfiles[i] == BelneLio.Srtp.ProtectionProfile.Aes128CmHmacSha132ProtectionProfileCode)
                {
                    strs[i] = "SRTP_AES128_CM_SHA1_32";
                }
                else if (protectionProfiles[i] == BelneLio.Srtp.ProtectionProfile.Aes128CmHmacSha180ProtectionProfileCode)
                {
                    strs[i] = "SRTP_AES128_CM_SHA1_80";
                }
                else if (protectionProfiles[i] == BelneLio.Srtp.ProtectionProfile.NullHmacSha132ProtectionProfileCode)
                {
                    strs[i] = "SRTP_NULL_SHA1_32";
                }
                else if (protectionProfiles[i] == BelneLio.Srtp.ProtectionProfile.NullHmacSha180ProtectionProfileCode)
                {
                    strs[i] = "SRTP_NULL_SHA1_80";
                }
            }
            return string.Join(":", strs);
        }

        /// <summary>
        /// Converts the version to the engine's number: DTLS 1.0 gives 10 and DTLS 1.2 gives 12.
        /// Any other value throws, which makes the constructor fail.
        /// </summary>
        private int GetVersion(DtlsProtocolVersion protocolVersion)
        {
            switch (protocolVersion)
            {
                case DtlsProtocolVersion.Dtls10:
                    return 10;
                case DtlsProtocolVersion.Dtls12:
                    return 12;
                default:
                    throw new Exception("Unrecognized DTLS protocol version.");
            }
        }

        private static ILog _log = Log.GetLogger(typeof(Peer));
    }
}
