/*
 * Runs the server side of a DTLS handshake and the encrypted channel that follows, on
 * BouncyCastle, with datagrams passed in and out through callbacks instead of a socket. Open gives
 * this object, as the TLS server policy, and a UdpTransport to ServerProtocol.Accept, which blocks
 * while Receive pushes incoming packets into that transport. Outgoing handshake records are held
 * in HandshakeFlight and sent as whole flights; after the handshake, each record goes straight to
 * SendCallback. The overridden BouncyCastle hooks pick cipher suites, versions, credentials and
 * the SRTP profile, check the client certificate against the expected fingerprint, and report
 * alerts. When the handshake completes, keying material for SRTP is exported, and decrypted data
 * is drained to OnDataDecrypted under ConnectionLock.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Crypto.Tls;
using VALMEBEX.BelneLio;

namespace VALMEBEX.BelneLio.Dtls.BouncyCastle
{
    using Org.BouncyCastle.Crypto;

    /// <summary>
    /// Acts both as the BouncyCastle server policy, through its overrides, and as the packet-level
    /// endpoint the rest of the program drives through IServer.
    /// </summary>
    class Server : DefaultTlsServer, IServer
    {
        private static readonly ILog _log = Log.GetLogger(typeof(Server));

        /// <summary>
        /// Sized to the transport's receive limit in Open. It stays null until then, which makes
        /// ProcessReceived do nothing.
        /// </summary>
        private byte[] receiveBuffer;
        /// <summary>
        /// Outgoing handshake messages waiting for the end of their flight. This list is used only
        /// while Connection is null.
        /// </summary>
        private List<Message> HandshakeFlight = new List<Message>();

        /// <summary>
        /// Local SRTP profiles in preference order. SelectSrtpProtectionProfile walks this list in
        /// its outer loop, so the earliest local match wins.
        /// </summary>
        public int[] SupportedSrtpProtectionProfiles { get; private set; }
        public int[] ClientSrtpProtectionProfiles { get; private set; }
        /// <summary>
        /// Is -1 until a profile is chosen. GetServerExtensions adds use_srtp only when this is 0
        /// or more.
        /// </summary>
        public int SelectedSrtpProtectionProfile { get; private set; }

        /// <summary>
        /// Set only by Close. Once it is true, outgoing packets from the transport are dropped and
        /// alert notifications are ignored.
        /// </summary>
        public bool Closed { get; private set; }

        public string RemoteFingerprintAlgorithm { get; private set; }

        public DtlsCertificate Certificate { get; private set; }
        public DtlsCipherSuite[] PreferredCipherSuites { get; private set; }
        public DtlsProtocolVersion MinVersion { get; private set; }
        public DtlsProtocolVersion MaxVersion { get; private set; }

        public Action1<DataBuffer> OnKeyingMaterialAvailable { get; set; }
        /// <summary>
        /// Compared in NotifyClientCertificate after colons are stripped and both sides are
        /// lowercased.
        /// </summary>
        public string RemoteFingerprint { get; private set; }
        public Action1<DataBuffer> OnDataDecrypted { get; set; }
        public Action1<Exception> OnError { get; set; }
        public Action0 OnRemoteClose { get; set; }

        private UdpTransport Transport;
        private ServerProtocol Protocol;
        /// <summary>
        /// Stays null for the whole handshake. TransportCallback, ProcessReceived and Send all
        /// branch on it.
        /// </summary>
        private DtlsTransport Connection;
        /// <summary>
        /// Keeps the drain in Open and the drain in Receive from running ProcessReceived at the
        /// same time.
        /// </summary>
        private object ConnectionLock;
        private Action1<DataBuffer> SendCallback;
        public Action1<byte[]> OnRemoteCertificate { get; private set; }

        private readonly LogContext _logContext;

        /// <summary>
        /// remoteFingerprint must be non-null because it is dereferenced here. The transport is
        /// created now so that Receive can queue packets before Open is called.
        /// </summary>
        public Server(LogContext logContext, DtlsCertificate certificate, DtlsCipherSuite[] cipherSuites, DtlsProtocolVersion minVersion, DtlsProtocolVersion maxVersion, DtlsFingerprint remoteFingerprint, int[] protectionProfiles, Action1<byte[]> onRemoteCertificate, Action1<DataBuffer> sendCallback)
        {
            this._logContext = logContext;
            Certificate = certificate;
            PreferredCipherSuites = cipherSuites;
            MinVersion = minVersion;
            MaxVersion = maxVersion;
            RemoteFingerprintAlgorithm = remoteFingerprint.Algorithm;
            RemoteFingerprint = remoteFingerprint.Value;
            SupportedSrtpProtectionProfiles = protectionProfiles;
            SelectedSrtpProtectionProfile = -1;

            OnRemoteCertificate = onRemoteCertificate;

            ConnectionLock = new object();
            SendCallback = sendCallback;
            // Every datagram that BouncyCastle writes, handshake or application, passes through
            // TransportCallback.
            Transport = new UdpTransport(TransportCallback);
        }

        /// <summary>
        /// Returns null on success, or an Error with DtlsKeyExchangeFailed if the handshake throws
        /// or Close ran during it. Accept blocks until the handshake ends, reading the packets that
        /// Receive pushes from another thread.
        /// </summary>
        public Error Open()
        {
            try
            {
                Protocol = new ServerProtocol(_logContext);
                // Connection is assigned only after Accept returns, so every handshake record
                // before this point is batched into flights, and Receive cannot decrypt anything
                // yet.
                Connection = Protocol.Accept(this, Transport);
                lock (ConnectionLock)
                {
                    receiveBuffer = new byte[Connection.GetReceiveLimit()];
                    // Packets that arrived after the handshake finished but before Connection was
                    // set are still queued in the transport, so they are decrypted here instead of
                    // waiting for the next Receive.
                    ProcessReceived();
                }

                // Close on another thread ends a pending handshake by closing the transport, and
                // that is reported as a failed key exchange.
                if (Closed)
                {
                    return new Error(ErrorCode.DtlsKeyExchangeFailed, new Exception("Could not accept DTLS client connection."));
                }
                return null;
            }
            catch (Exception ex)
            {
                return new Error(ErrorCode.DtlsKeyExchangeFailed, ex);
            }
        }

        /// <summary>
        /// During the handshake, parsed records pile up until the last one ends a server flight,
        /// and then the whole flight goes out in one packet. For example, ServerHello, Certificate,
        /// ServerKeyExchange, CertificateRequest and ServerHelloDone arrive one at a time, and only
        /// ServerHelloDone triggers the send.
        /// </summary>
        private void TransportCallback(byte[] packet)
        {
            if (!Closed)
            {
                if (Connection == null)
                {
                    if (_log.IsDebugEnabled)
                    {
                        _log.Debug(_logContext, string.Format("Sending DTLS packet ({0} bytes).", packet.Length.ToString()));
                    }

                    // One datagram can carry several records. A null result adds nothing, and the
                    // checks below then look at the messages already collected.
                    var messages = Message.ParseMultiple(DataBuffer.Wrap(packet));
                    if(messages!=null)
                    {
                        foreach (var m in messages) HandshakeFlight.Add(m);
                    }

                    if (HandshakeFlight.Count >= 1)
                    {
                        Message lastMessage = HandshakeFlight[HandshakeFlight.Count - 1];
                        if(lastMessage.ContentType == ContentType.Handshake)
                        {
                            // These handshake types close a flight. HelloRequest and
                            // HelloVerifyRequest are sent on their own, and ServerHelloDone ends
                            // the server's first full flight.
                            if(lastMessage.HandshakeType == HandshakeType.ServerHelloDone
                                || lastMessage.HandshakeType == HandshakeType.HelloRequest
                                || lastMessage.HandshakeType == HandshakeType.HelloVerifyRequest)
                            {
                                SendHandshakeFlight();
                            }
                        }
                        // A handshake record that directly follows ChangeCipherSpec is the
                        // Finished message, which ends the server's final flight.
                        if(HandshakeFlight.Count >= 2)
                        {
                            if(HandshakeFlight[HandshakeFlight.Count - 2].ContentType == ContentType.ChangeCipherSpec
                                && lastMessage.ContentType == ContentType.Handshake)
                            {
                                SendHandshakeFlight();
                            }
                        }
                    }
                }
                else
                {
                    // After the handshake, each record is forwarded on its own with no batching.
                    SendCallback(DataBuffer.Wrap(packet));
                }
            }
        }

        /// <summary>
        /// Needs at least one message in HandshakeFlight. It appends the raw bytes of the later
        /// messages after the first one, so the records keep their order. It clears the list before
        /// sending so that the next flight starts empty.
        /// </summary>
        private void SendHandshakeFlight()
        {
            DataBuffer message = HandshakeFlight[0].Raw;
            for(var i=1;i<HandshakeFlight.Count;i++)
            {
                message.Append(HandshakeFlight[i].Raw);
            }
            HandshakeFlight.Clear();
            SendCallback(message);
        }

        /// <summary>
        /// Any exception from queuing or decrypting is discarded here; ProcessReceived reports its
        /// own failures through OnError. After Close, Transport is null, so the packet is dropped
        /// and the drain finds no connection.
        /// </summary>
        public void Receive(DataBuffer packet)
        {
            if (Connection == null)
            {
                if (_log.IsDebugEnabled)
                {
                    _log.Debug(_logContext, string.Format("Received DTLS packet ({0} bytes).", packet.Length.ToString()));
                }
            }
            try
            {
                lock (ConnectionLock)
                {
                    if (Transport != null)
                    {
                        Transport.Push(packet);
                    }
                    ProcessReceived();
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Decrypts every record already queued and hands each non-empty plaintext to
        /// OnDataDecrypted. Does nothing before Open has set both Connection and the buffer.
        /// </summary>
        private void ProcessReceived()
        {
            // The fields are read once, so a concurrent Close that nulls them cannot change them
            // partway through the loop.
            var connection = Connection;
            var receiveBuffer = this.receiveBuffer;
            if(connection != null && receiveBuffer != null)
            {
                try
                {
                    Int32 count = 0;
                    // Ends when the transport reports -1, meaning nothing arrived within the wait.
                    // A count of 0 means a record was used up without producing data, so the loop
                    // keeps reading.
                    while (count != -1)
                    {
                        // BouncyCastle 1.9 waits forever when asked to wait 0 ms: wait the least it can to drain what has arrived
                        count = connection.Receive(receiveBuffer, 0, receiveBuffer.Length, 1);
                        if(count > 0)
                        {
                            // OnDataDecrypted must be set before application data arrives. Only
                            // the first count bytes of the shared buffer are passed on, and the
                            // next pass reuses that buffer.
                            OnDataDecrypted(DataBuffer.Wrap(receiveBuffer, 0, count));
                        }
                    }
                }
                catch (Exception ex)
                {
                    if(OnError != null)
                    {
                        OnError(new Exception(string.Format("DTLS server could not process incoming message.", ex.Message)));
                    }
                }
            }
        }

        /// <summary>
        /// Encrypts and sends application data. Before Open has completed, Connection is null and
        /// the packet is dropped silently.
        /// </summary>
        public void Send(DataBuffer packet)
        {
            var connection = Connection;
            if (connection != null)
            {
                try
                {
                    connection.Send(packet.Data, packet.Index, packet.Length);
                }
                catch (Exception ex)
                {
                    if(OnError != null)
                    {
                        OnError(new Exception(string.Format("DTLS server could not process outgoing message.", ex.Message)));
                    }
                }
            }
        }

        /// <summary>
        /// Tears down the connection, the protocol and the transport in that order. Each step
        /// swallows its exceptions and nulls its field in finally, so Close can be called again
        /// safely.
        /// </summary>
        public void Close()
        {
            if (Connection != null)
            {
                try
                {
                    Connection.Close();
                }
                catch (Exception)
                {
                }
                finally
                {
                    Connection = null;
                }
            }
            if (Protocol != null)
            {
                try
                {
                    Transport?.Close(); // no Cancel() in BouncyCastle 1.9.0: closing the transport ends a pending handshake
                }
                catch (Exception)
                {
                }
                finally
                {
                    Protocol = null;
                }
            }
            if (Transport != null)
            {
                try
                {
                    Transport.Close();
                }
                catch (Exception)
                {
                }
                finally
                {
                    Transport = null;
                }
            }
            // Set last, so TransportCallback keeps forwarding any close_notify that
            // Connection.Close writes above.
            Closed = true;
        }

        /// <summary>
        /// Uses the DTLS-SRTP exporter label with no context. The 60 bytes cover two 16-byte master
        /// keys and two 14-byte master salts for the AES-128 SRTP profiles. This needs mContext, so
        /// it only works once the handshake has finished.
        /// </summary>
        public byte[] GetKeyingMaterial()
        {
            return mContext.ExportKeyingMaterial("EXTRACTOR-dtls_srtp", null, 60);
        }

        /// <summary>
        /// Handles alerts this side sends. A warning close_notify is logged at debug and a warning
        /// is logged at warn. A fatal alert is not logged; it goes only to OnError. Any other level
        /// is logged at debug.
        /// </summary>
        public override void NotifyAlertRaised(byte alertLevel, byte alertDescription, string message, Exception cause)
        {
            if (!Closed)
            {
                bool raiseError = false;

                string innerException = cause == null ? string.Empty : string.Format(", Inner exception: {0}", cause.Message);
                string msg = string.Format("DTLS server raised alert. (Level: {0}, Description: {1}, Message: '{2}'{3})", alertLevel.ToString(), alertDescription.ToString(), message, innerException);

                // Close notification.
                if (alertLevel == AlertLevel.warning && alertDescription == AlertDescription.close_notify)
                {
                    msg = "Local DTLS server closed connection.";
                    if (cause == null)
                    {
                        _log.Debug(_logContext, msg);
                    }
                    else
                    {
                        _log.Debug(_logContext, msg, cause);
                    }
                    raiseError = false;
                }
                else if (alertLevel == AlertLevel.warning)
                {
                    if (cause == null)
                    {
                        _log.Warn(_logContext, msg);
                    }
                    else
                    {
                        _log.Warn(_logContext, msg, cause);
                    }
                }
                else if (alertLevel == AlertLevel.fatal)
                {
                    raiseError = true;
                }
                else
                {
                    if (cause == null)
                    {
                        _log.Debug(_logContext, msg);
                    }
                    else
                    {
                        _log.Debug(_logContext, msg, cause);
                    }
                }

                // Raise error if necessary.
                if (raiseError)
                {
                    if(OnError != null)
                    {
                        OnError(new Exception(msg));
                    }
                }
            }
        }

        /// <summary>
        /// Handles alerts received from the client. A close_notify is logged and raises
        /// OnRemoteClose. Other warnings are logged at warn, and fatal alerts go to OnError.
        /// </summary>
        public override void NotifyAlertReceived(byte alertLevel, byte alertDescription)
        {
            if (!Closed)
            {
                bool raiseError = false;

                string message = string.Format("DTLS server received alert. (Level: {0}, Description: {1})", alertLevel.ToString(), alertDescription.ToString());

                // Close notification.
                if (alertLevel == AlertLevel.warning && alertDescription == AlertDescription.close_notify)
                {
                    message = "Remote DTLS client closed connection.";
                    _log.Debug(_logContext, message);
                    raiseError = false;
                    OnRemoteClose?.Invoke();
                }
                else if (alertLevel == AlertLevel.warning)
                {
                    _log.Warn(_logContext, message);
                }
                else if (alertLevel == AlertLevel.fatal)
                {
                    raiseError = true;
                }
                else
                {
                    _log.Debug(_logContext, message);
                }

                // Raise error if necessary.
                if (raiseError)
                {
                    if(OnError != null)
                    {
                        OnError(new Exception(message));
                    }
                }
            }
        }

        /// <summary>
        /// Keeps the caller's order as the server's preference list. A suite that Utility cannot
        /// map comes through as -1.
        /// </summary>
        protected override int[] GetCipherSuites()
        {
            int suiteCount = PreferredCipherSuites.Length;
            int[] suites = new int[suiteCount];
            for (int i = 0; i < suiteCount; i++)
            {
                suites[i] = Utility.ConvertCipherSuite(PreferredCipherSuites[i]);
            }
            return suites;
        }

        /// <summary>
        /// Always asks for a client certificate and accepts RSA or ECDSA signing types. The
        /// signature-algorithms list is included only for versions that allow that extension. No CA
        /// names are sent, so the certificate's identity is checked only by fingerprint in
        /// NotifyClientCertificate.
        /// </summary>
        public override CertificateRequest GetCertificateRequest()
        {
            byte[] certificateTypes = new byte[]
            {
                ClientCertificateType.rsa_sign,
                ClientCertificateType.ecdsa_sign,
            };

            IList serverSigAlgs = null;
            if (TlsUtilities.IsSignatureAlgorithmsExtensionAllowed(mServerVersion))
            {
                serverSigAlgs = TlsUtilities.GetDefaultSupportedSignatureAlgorithms();
            }
            return new CertificateRequest(certificateTypes, serverSigAlgs, null);
        }

        /// <summary>
        /// Rejects a missing or empty chain with bad_certificate. It then hashes the DER of the
        /// leaf certificate using the algorithm named in the constructor. An unknown algorithm name
        /// or a hash that does not match aborts with access_denied.
        /// </summary>
        public override void NotifyClientCertificate(Certificate clientCertificate)
        {
            if (clientCertificate == null)
            {
                throw new TlsFatalAlert(AlertDescription.bad_certificate);
            }

            X509CertificateStructure[] chain = clientCertificate.GetCertificateList();
            if ((chain == null) || (chain.Length == 0))
            {
                throw new TlsFatalAlert(AlertDescription.bad_certificate);
            }

            X509CertificateStructure remoteCertificate = chain[0];
            string remoteFingerprintValue = null;
            // RemoteFingerprintAlgorithm must be non-null. Matching ignores case, so "SHA-256" and
            // "sha256" pick the same branch.
            switch (RemoteFingerprintAlgorithm.ToLower())
            {
                case "sha2":
                case "sha256":
                case "sha-256":
                    remoteFingerprintValue = HashContextBase.Compute(HashType.Sha256, DataBuffer.Wrap(remoteCertificate.GetEncoded())).ToHexString();
                    break;
                case "sha":
                case "sha1":
                case "sha-1":
                    remoteFingerprintValue = HashContextBase.Compute(HashType.Sha1, DataBuffer.Wrap(remoteCertificate.GetEncoded())).ToHexString();
                    break;
                default:
                    throw new TlsFatalAlert(AlertDescription.access_denied);
            }

            // For example, an expected value of "AB:CD:EF" becomes "abcdef" and is compared with
            // the lowercased hex digest.
            if (remoteFingerprintValue.ToLower() != RemoteFingerprint.Replace(":", "").ToLower())
            {
                throw new TlsFatalAlert(AlertDescription.access_denied);
            }

            // Notify of remote certificate.
            byte[] remoteCertificateBytes = null;
            // Encoded again for the callback. A failure here is only logged, and
            // OnRemoteCertificate is then skipped without failing the handshake.
            try
            {
                remoteCertificateBytes = remoteCertificate.GetEncoded();
            }
            catch (Exception ex)
            {
                Log.Error("Could not process remote DTLS certificate.", ex);
            }
            if (remoteCertificateBytes != null)
            {
                var onRemoteCertificate = OnRemoteCertificate;
                if (onRemoteCertificate != null)
                {
                    onRemoteCertificate(remoteCertificateBytes);
                }
            }
        }

        /// <summary>
        /// Any setting other than Dtls10 allows up to DTLS 1.2.
        /// </summary>
        protected override ProtocolVersion MaximumVersion
        {
            get
            {
                if (MaxVersion == DtlsProtocolVersion.Dtls10)
                {
                    return ProtocolVersion.DTLSv10;
                }
                else
                {
                    return ProtocolVersion.DTLSv12;
                }
            }
        }

        /// <summary>
        /// Any setting other than Dtls12 allows down to DTLS 1.0.
        /// </summary>
        protected override ProtocolVersion MinimumVersion
        {
            get
            {
                if (MinVersion == DtlsProtocolVersion.Dtls12)
                {
                    return ProtocolVersion.DTLSv12;
                }
                else
                {
                    return ProtocolVersion.DTLSv10;
                }
            }
        }

        /// <summary>
        /// Runs the base processing first, then picks an SRTP profile only when the client offered
        /// use_srtp with at least one profile and local profiles are configured. If none match,
        /// OnError is raised but the handshake goes on without use_srtp, because the selection
        /// stays -1.
        /// </summary>
        public override void ProcessClientExtensions(IDictionary clientExtensions)
        {
            base.ProcessClientExtensions(clientExtensions);

            if (clientExtensions != null && SupportedSrtpProtectionProfiles != null)
            {
                UseSrtpData useSrtpData = TlsSRTPUtils.GetUseSrtpExtension(clientExtensions);
                if (useSrtpData != null)
                {
                    int[] protectionProfiles = useSrtpData.ProtectionProfiles;
                    if (protectionProfiles != null && protectionProfiles.Length > 0)
                    {
                        ClientSrtpProtectionProfiles = protectionProfiles;
                        if (!SelectSrtpProtectionProfile())
                        {
                            if(OnError != null)
                            {
                                OnError(new Exception(string.Format("DTLS server could not select an SRTP protection profile.")));
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Loops over local profiles in the outer loop, so local preference decides. For example,
        /// supported {1, 2} and client {2, 1} selects 1.
        /// </summary>
        private bool SelectSrtpProtectionProfile()
        {
            for (int i = 0; i < SupportedSrtpProtectionProfiles.Length; i++)
            {
                for (int j = 0; j < ClientSrtpProtectionProfiles.Length; j++)
                {
                    if (ClientSrtpProtectionProfiles[j] == SupportedSrtpProtectionProfiles[i])
                    {
                        SelectedSrtpProtectionProfile = ClientSrtpProtectionProfiles[j];
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Echoes only the chosen profile, with an empty MKI, and adds nothing when no profile was
        /// selected.
        /// </summary>
        public override IDictionary GetServerExtensions()
        {
            IDictionary serverExtensions = TlsExtensionsUtilities.EnsureExtensionsInitialised(base.GetServerExtensions());
            if (SelectedSrtpProtectionProfile >= 0 && SupportedSrtpProtectionProfiles != null)
            {
                TlsSRTPUtils.AddUseSrtpExtension(serverExtensions, new UseSrtpData(new int[]{ SelectedSrtpProtectionProfile }, new byte[0]));
            }
            return serverExtensions;
        }

        /// <summary>
        /// Returns null when the certificate key is not ECDSA. If the client sent signature
        /// algorithms, the first ECDSA entry is used, and a list without one also gives null. With
        /// no list, the library default applies.
        /// </summary>
        protected override TlsSignerCredentials GetECDsaSignerCredentials()
        {
            var privateKey = Utility.GetEcdsaPrivateKey(Certificate);
            if (privateKey != null)
            {
                if (this.mSupportedSignatureAlgorithms != null)
                {
                    SignatureAndHashAlgorithm signatureAndHashAlgorithm = Utility.GetSignatureAndHashAlgorithm(mSupportedSignatureAlgorithms, SignatureAlgorithm.ecdsa);
                    if (signatureAndHashAlgorithm != null)
                    {
                        return new DefaultTlsSignerCredentials(mContext, Utility.GetCertificate(Certificate), privateKey, signatureAndHashAlgorithm);
                    }
                }
                else
                {
                    return new DefaultTlsSignerCredentials(mContext, Utility.GetCertificate(Certificate), privateKey);
                }
            }
            return null;
        }

        /// <summary>
        /// Follows the same rules as the ECDSA variant, but for an RSA key and RSA signatures.
        /// </summary>
        protected override TlsSignerCredentials GetRsaSignerCredentials()
        {
            var privateKey = Utility.GetRsaPrivateKey(Certificate);
            if (privateKey != null)
            {
                if (this.mSupportedSignatureAlgorithms != null)
                {
                    SignatureAndHashAlgorithm signatureAndHashAlgorithm = Utility.GetSignatureAndHashAlgorithm(mSupportedSignatureAlgorithms, SignatureAlgorithm.rsa);
                    if (signatureAndHashAlgorithm != null)
                    {
                        return new DefaultTlsSignerCredentials(mContext, Utility.GetCertificate(Certificate), privateKey, signatureAndHashAlgorithm);
                    }
                }
                else
                {
                    return new DefaultTlsSignerCredentials(mContext, Utility.GetCertificate(Certificate), privateKey);
                }
            }
            return null;
        }

        /// <summary>
        /// Used for plain RSA key exchange, where the client encrypts the premaster secret to this
        /// key. Returns null for a non-RSA certificate.
        /// </summary>
        protected override TlsEncryptionCredentials GetRsaEncryptionCredentials()
        {
            var privateKey = Utility.GetRsaPrivateKey(Certificate);
            if (privateKey != null)
            {
                return new DefaultTlsEncryptionCredentials(mContext, Utility.GetCertificate(Certificate), privateKey);
            }
            return null;
        }

        /// <summary>
        /// The base is called first. Keying material is exported only if a handler is set, since
        /// GetKeyingMaterial needs the finished handshake.
        /// </summary>
        public override void NotifyHandshakeComplete()
        {
            base.NotifyHandshakeComplete();
            var onKeyingMaterialAvailable = OnKeyingMaterialAvailable;
            if (onKeyingMaterialAvailable != null)
            {
                var keyingMaterialBytes = GetKeyingMaterial();
                var keyingMaterialBuffer = DataBuffer.Wrap(keyingMaterialBytes);
                onKeyingMaterialAvailable(keyingMaterialBuffer);
            }
        }
    }
}
