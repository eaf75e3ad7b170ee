/*
 * Wraps an inner transport in a DTLS session that encrypts application data and yields SRTP keying
 * material for one connection. The caller sets local and remote parameters, then calls Start.
 * Start builds a DTLS server or client from the negotiated role and runs the handshake on its own
 * thread. Outgoing records pass through SendEncryptedData to the inner transport, and incoming
 * records reach the engine through ProcessReceive. Data given to Send before the handshake ends is
 * queued and flushed once the state becomes Connected. State, the queue and certificates are
 * guarded by a caller-supplied lock, and Closed and Failed are final states.
 */
namespace VALMEBEX.BelneLio.Dtls
{
    using System;
    using System.Collections.Generic;

    /// <summary>
    /// Incoming data enters only through the internal ProcessReceive, because nothing here
    /// subscribes to the inner transport; decrypted plaintext leaves through the OnReceive event.
    /// </summary>
    class Transport : BelneLio.Transport
    {

        private static readonly ILog _log = Log.GetLogger(typeof(Transport));
        /// <summary>
        /// Built lazily by the LogContext getter or replaced by UpdateLogContext; either way it
        /// carries this transport's Id.
        /// </summary>
        private LogContext _logContext;

        protected internal LogContext LogContext
        {
            get
            {
                // Created on first use, which is after the constructor has assigned Id, so the
                // stamp is never empty for a constructed transport.
                if (_logContext == null)
                {
                    _logContext = new LogContext() { DtlsTransportId = Id };
                }
                return _logContext;
            }
        }

        /// <summary>
        /// Keeps a clone of the given context, or a fresh one when null, and then restamps
        /// DtlsTransportId so log lines stay tagged with this transport's own Id.
        /// </summary>
        internal void UpdateLogContext(LogContext context)
        {
            if (context != null)
            {
                _logContext = context.Clone();
            }
            else
            {
                _logContext = new LogContext();
            }

            _logContext.DtlsTransportId = Id;
        }

        // Inputs
        private DataBuffer _KeyingMaterial;
        /// <summary>
        /// Copied from the engine on the handshake thread after Open succeeds; it stays 0 until
        /// then.
        /// </summary>
        private int _SelectedSrtpProtectionProfile;
        private DtlsCertificate[] _LocalCertificates;
        /// <summary>
        /// Filled by ProcessRemoteCertificate under _Lock as peer certificates are parsed; the
        /// first entry is the one RemoteCertificate and the stats report.
        /// </summary>
        private readonly List<DtlsCertificate> _remoteCertificates = new List<DtlsCertificate>();
        private DtlsParameters _LocalParameters;
        private DtlsParameters _RemoteParameters;
        /// <summary>
        /// Caller-supplied monitor that serializes state changes, queueing and certificate
        /// additions, so the same monitor can also be held by code outside this class.
        /// </summary>
        private object _Lock;
        private string _ConnectionId;
        /// <summary>
        /// Start creates one of these two according to the local role. Many members test
        /// _DtlsServer first to decide which role applies, and both are null until Start runs.
        /// </summary>
        private IClient _DtlsClient;
        private IServer _DtlsServer;
        /// <summary>
        /// Plaintext handed to Send while New or Connecting; flushed by ProcessDtlsFinished and
        /// cleared on entering Closed or Failed.
        /// </summary>
        private List<DataBuffer> _SendQueue = new List<DataBuffer>();
        private DtlsProtocolVersion _ClientVersion;
        private DtlsProtocolVersion _ServerMinVersion;
        private DtlsProtocolVersion _ServerMaxVersion;
        private DtlsCipherSuite[] _CipherSuites;
        private DtlsRole _PreferredRole;
        /// <summary>
        /// Counter behind NextTransportSequenceNumber; each read increments it atomically.
        /// </summary>
        private AtomicInteger _TransportSequenceNumber = new AtomicInteger();
        /// <summary>
        /// Tick stamp of the last state change, read only to report how long Connecting lasted.
        /// </summary>
        private long _LastStateChangeSystemTimestamp;
        private ManagedThread _DtlsHandshakeThread;

        public bool StopOnConnected { get; set; }

        // The error that occurred (if any).
        public Error Error { get; private set; }
        public string Id { get; private set; }

        public void DisableInnerTransport()
        {
            // With the reference null, SendEncryptedData and the server's flight resend in
            // ProcessReceive skip sending rather than use the inner transport.
            InnerTransport = null;
        }

        // Key used to encrypt data to be sent to peer.
        public DataBuffer LocalKey
        {
            // Keying material is read as four parts: bytes 0–15 are the client key, 16–31 the
            // server key, 32–45 the client salt and 46–59 the server salt, 60 bytes in all. With a
            // server engine the local key starts at 16 and the remote key at 0; a client gets the
            // reverse. Every getter returns null until ProcessKeyingMaterial has run.
            get
            {
                if (_KeyingMaterial == null)
                {
                    return null;
                }
                
                if (_DtlsServer != null)
                {
                    return _KeyingMaterial.Subset(16, 16);
                }
                else
                {
                    return _KeyingMaterial.Subset(0, 16);
                }
            }
        }

        public DataBuffer RemoteKey
        {
            get
            {
                if (_KeyingMaterial == null)
                {
                    return null;
                }
                if (_DtlsServer != null)
                {
                    return _KeyingMaterial.Subset(0, 16);
                }
                else
                {
                    return _KeyingMaterial.Subset(16, 16);
                }
            }
        }
        /// <summary>
        /// Salts are 14 bytes each and follow the two 16-byte keys, so a server's local salt starts
        /// at 46 (32 + 14) and a client's starts at 32.
        /// </summary>
        public DataBuffer LocalSalt
        {
            get
            {
                if (_KeyingMaterial == null)
                {
                    return null;
                }
                if (_DtlsServer != null)
                {
                    return _KeyingMaterial.Subset(46, 14);
                }
                else
                {
                    return _KeyingMaterial.Subset(32, 14);
                }
            }
        }
        public DataBuffer RemoteSalt
        {
            get
            {
                if (_KeyingMaterial == null)
                {
                    return null;
                }

                if (_DtlsServer != null)
                {
                    return _KeyingMaterial.Subset(32, 14);
                }
                else
                {
                    return _KeyingMaterial.Subset(46, 14);
                }
            }
        }

        public int SelectedSrtpProtectionProfile
        {
            get
            {
                return _SelectedSrtpProtectionProfile;
            }
        }
        public BelneLio.Transport InnerTransport { get; private set; }

        /// <summary>
        /// First local certificate, or null for an empty array. It supplies the handshake identity,
        /// and its key type drives FilterCipherSuites.
        /// </summary>
        private DtlsCertificate _LocalCertificate
        {
            get { return Utility.FirstOrDefault<DtlsCertificate>(_LocalCertificates); }
        }

        public DtlsCertificate[] LocalCertificates
        {
            get { return _LocalCertificates; }
        }

        internal DtlsCertificate RemoteCertificate
        {
            get { return Utility.FirstOrDefault<DtlsCertificate>(_remoteCertificates); }
        }

        internal DtlsCertificate[] RemoteCertificates
        {
            // ToArray returns a copy, so callers cannot add to or remove from the internal list.
            get { return _remoteCertificates.ToArray(); }
        }

        public DtlsParameters LocalParameters
        {
            get
            {
                if (_LocalParameters == null)
                {
                    // Computed once on first read: one SHA-256 fingerprint per local certificate,
                    // in array order, together with role Auto and the preferred role. The internal
                    // setter can replace the value, or null it so that it is rebuilt on the next
                    // read.
                    var fingerprints = new DtlsFingerprint[_LocalCertificates.Length];
                    for (var i = 0; i < _LocalCertificates.Length; i++)
                    {
                        fingerprints[i] = _LocalCertificates[i].CalculateFingerprint(Fingerprint.Sha256Algorithm);
                    }
                    _LocalParameters = new DtlsParameters(DtlsRole.Auto, fingerprints, _PreferredRole);
                }
                return _LocalParameters;
            }
            internal set { _LocalParameters = value; }
        }

        public DtlsParameters RemoteParameters
        {
            get
            {
                return _RemoteParameters;
            }
            internal set
            {
                if (LocalParameters == null)
                {
                    throw new Exception(string.Format("Cannot set remote DTLS parameters for transport {0}. Local DTLS parameters are not set.", Id));
                }
                // The value is stored before the role check. A remote role that equals a non-Auto
                // local role is rejected, while two Auto roles pass. Negotiate's result is then
                // written back into the remote object's Role, so the caller's object is modified.
                _RemoteParameters = value;
                if (LocalParameters.Role == RemoteParameters.Role && RemoteParameters.Role != DtlsRole.Auto)
                {
                    throw new Exception(string.Format("Cannot set remote DTLS parameters for transport {0}. Remote DTLS role matches local DTLS role: {1}", Id, LocalParameters.Role.ToString()));
                }
                RemoteParameters.Role = LocalParameters.Negotiate(RemoteParameters.Role);
            }
        }

        /// <summary>
        /// Start maps each mode to an SRTP protection profile code; when this is null, the engine
        /// receives no profile list.
        /// </summary>
        public EncryptionMode[] EncryptionModes { get; internal set; }

        /// <summary>
        /// Id is generated before validation so that each exception message can name the transport.
        /// A null inner transport or certificate array throws; cipher suites and versions are
        /// stored without checks.
        /// </summary>
        public Transport(object lockObject, string connectionId, BelneLio.Transport innerTransport, DtlsCertificate[] localCertificates, DtlsCipherSuite[] cipherSuites, DtlsProtocolVersion serverMinVersion, DtlsProtocolVersion serverMaxVersion, DtlsProtocolVersion clientVersion, DtlsRole preferredRole)
        {
            // Inputs
            _Lock = lockObject;
            _ConnectionId = connectionId;
            Id = Utility.GenerateId();

            if (innerTransport == null)
            {
                throw new Exception("Inner transport cannot be null for DTLS Transport " + Id);
            }

            if (localCertificates == null)
            {
                throw new Exception("Local certificates cannot be null for DTLS Transport " + Id);
            }

            // Assigned to the field, not the property, so no lock is taken and OnStateChange does
            // not fire during construction.
            _State = TransportState.New;

            InnerTransport = innerTransport;
            _LocalCertificates = localCertificates;
            _ClientVersion = clientVersion;
            _ServerMinVersion = serverMinVersion;
            _ServerMaxVersion = serverMaxVersion;

            _CipherSuites = cipherSuites;

            _PreferredRole = preferredRole;
        }

        /*
         * Filters the cipher suites based on the type of key in the local certificate. This is needed
         * as the implementation does not do proper negotiation with remote peer.
         */
        private DtlsCipherSuite[] FilterCipherSuites(DtlsCipherSuite[] cipherSuites)
        {
            // Keeps the input order and drops suites that do not match the first certificate's key
            // type. For example, an ECDSA key with input {RsaAes128Sha, EcdheEcdsaAes128GcmSha256}
            // gives {EcdheEcdsaAes128GcmSha256}. A key that is neither RSA nor ECDSA yields an
            // empty array. Only the server path calls this.
            var localKey = _LocalCertificate.Key;
            var useRsa = localKey.Type == AsymmetricKeyType.Rsa;
            var useEcdsa = localKey.Type == AsymmetricKeyType.Ecdsa;
            var cipherSuitesToUse = new List<DtlsCipherSuite>();

            foreach (var cipherSuite in cipherSuites)
            {
                if (useRsa && IsCompatible(cipherSuite, AsymmetricKeyType.Rsa))
                {
                    cipherSuitesToUse.Add(cipherSuite);
                }
                if (useEcdsa && IsCompatible(cipherSuite, AsymmetricKeyType.Ecdsa))
                {
                    cipherSuitesToUse.Add(cipherSuite);
                }
            }

            return cipherSuitesToUse.ToArray();
        }

        private static bool IsCompatible(DtlsCipherSuite cipherSuite, AsymmetricKeyType keyType)
        {
            // Any key type other than RSA or ECDSA leaves this empty table in place, so the answer
            // is false.
            var keyTypeCipherSuites = new DtlsCipherSuite[] { };

            if (keyType == AsymmetricKeyType.Rsa)
            {
                keyTypeCipherSuites = _RsaCipherSuites;
            }
            else if (keyType == AsymmetricKeyType.Ecdsa)
            {
                keyTypeCipherSuites = _EcdsaCipherSuites;
            }

            foreach (var keyTypeCipherSuite in keyTypeCipherSuites)
            {
                if (keyTypeCipherSuite == cipherSuite)
                {
                    return true;
                }
            }

            return false;
        }

        public bool ClosingShouldNotTriggerGlobalNonGracefulShutdown { get; set; }

        // Is this transport closed?
        override public bool IsClosed
        {
            get { return State == TransportState.Closed; }
        }

        /// <summary>
        /// Raised inside the lock after the new state is stored and references are released, so
        /// handlers see the final values and run while _Lock is held.
        /// </summary>
        public event Action1<Transport> OnStateChange;
        private TransportState _State;
        public TransportState State
        {
            get { return _State; }
            set
            {
                // Setting the same value again does nothing. Once the state is Closed or Failed,
                // every later value is dropped, so both states are terminal. The lock is
                // reentrant, which lets Start, DoDtls and the other callers set State while
                // already holding _Lock.
                lock (_Lock)
                {
                    if (value != _State)
                    {
                        if (_State == TransportState.Closed || _State == TransportState.Failed)
                        {
                            return;
                        }

                        if (_log.IsDebugEnabled)
                        {
                            if (value == TransportState.Failed && Error != null)
                            {
                                _log.Debug(LogContext, string.Format("Setting DTLS transport state to {0}. ({1})", value.ToString().ToLower(), Error.Code.ToString()), Error.Exception);
                            }
                            else if (_State == TransportState.Connecting && value == TransportState.Connected)
                            {
                                // The last change stamp was taken on entering Connecting, so the
                                // difference is the handshake time. For example, a difference of
                                // 500 times TicksPerMillisecond logs 500 ms.
                                long timestamp = ManagedStopwatch.GetTimestamp();
                                long connectTime = timestamp - _LastStateChangeSystemTimestamp;
                                int connectTimeMs = (int)(connectTime / Constants.TicksPerMillisecond);
                                _log.Debug(LogContext, string.Format("Setting DTLS transport state to {0}. DTLS transport took {1} ms to secure connection.", value.ToString().ToLower(), connectTimeMs.ToString()));
                            }
                            else
                            {
                                _log.Debug(LogContext, string.Format("Setting DTLS transport state to {0}.", value.ToString().ToLower()));
                            }
                        }

                        if (value == TransportState.Failed || value == TransportState.Closed)
                        {
                            // closed before the state changes, while the close alert can still go out to the peer
                            _SendQueue.Clear();
                            // Only one engine exists, and the server is checked first, so exactly
                            // one Close runs.
                            if (_DtlsServer != null)
                            {
                                _log.Debug(LogContext, "Closing DTLS server.");
                                _DtlsServer.Close();
                            }
                            else if (_DtlsClient != null)
                            {
                                _log.Debug(LogContext, "Closing DTLS client.");
                                _DtlsClient.Close();
                            }
                        }

                        _State = value;
                        _LastStateChangeSystemTimestamp = ManagedStopwatch.GetTimestamp();

                        if (value == TransportState.Failed || value == TransportState.Closed)
                        {
                            // The references are dropped only after the engine was closed above;
                            // afterwards the remote half of UpdateStats and UpdateInfo is skipped
                            // because RemoteParameters is null.
                            InnerTransport = null;
                            _RemoteParameters = null;
                        }

                        var onStateChange = OnStateChange;
                        if (onStateChange != null)
                        {
                            onStateChange(this);
                        }
                    }
                }
            }
        }

        public bool Start()
        {
            lock (_Lock)
            {
                // Any state other than New returns false with no effect, so a repeated call is
                // harmless.
                if (!(_State == TransportState.New))
                {
                    return false;
                }

                if (LocalParameters == null)
                {
                    throw new Exception(string.Format("Cannot start DTLS transport {0}. Local DTLS parameters are not set.", Id));
                }
                if (RemoteParameters == null)
                {
                    throw new Exception(string.Format("Cannot start DTLS transport {0}. Remote DTLS parameters are not set.", Id));
                }

                // Entering Connecting also stamps the start time used by the connect-time log.
                State = TransportState.Connecting;

                int[] srtpProtectionProfiles = null;
                var encryptionModes = EncryptionModes;
                if (encryptionModes != null)
                {
                    // The codes follow the modes' order. For example, {Aes128Strong, NullWeak}
                    // yields the codes for the AES-128 HMAC-SHA1-80 profile and then the NULL
                    // HMAC-SHA1-32 profile.
                    srtpProtectionProfiles = new int[encryptionModes.Length];
                    for (var i = 0; i < encryptionModes.Length; i++)
                    {
                        srtpProtectionProfiles[i] = GetSrtpProtectionProfile(encryptionModes[i]);
                    }
                }

                if (LocalParameters.Role == DtlsRole.Server)
                {
                    // The server role gets the filtered suites and a minimum and maximum version,
                    // while the client role below gets the full suite list and a single version.
                    _DtlsServer = Factory.Server(LogContext, _LocalCertificate, FilterCipherSuites(_CipherSuites), _ServerMinVersion, _ServerMaxVersion, RemoteParameters.Fingerprint, srtpProtectionProfiles,
                        cert =>
                        {
                            ProcessRemoteCertificate(cert);
                        }, SendEncryptedData);
                    // Callbacks are attached before the handshake thread starts, so they are in
                    // place when Open runs.
                    _DtlsServer.OnKeyingMaterialAvailable = ProcessKeyingMaterial;
                    _DtlsServer.OnError = ProcessCoreDtlsError;
                    _DtlsServer.OnRemoteClose = ProcessRemoteClose;
                }
                else if (LocalParameters.Role == DtlsRole.Client)
                {
                    _DtlsClient = Factory.Client(LogContext, _LocalCertificate, _CipherSuites, _ClientVersion, RemoteParameters.Fingerprint, srtpProtectionProfiles,
                        cert =>
                        {
                            ProcessRemoteCertificate(cert);
                        }, SendEncryptedData);
                    _DtlsClient.OnKeyingMaterialAvailable = ProcessKeyingMaterial;
                    _DtlsClient.OnError = ProcessCoreDtlsError;
                    _DtlsClient.OnRemoteClose = ProcessRemoteClose;
                }
                else
                {
                    throw new Exception("Local DTLS role has not been set prior to DTLS handshake.");
                }

                // start a thread to perform the key exchange
                _DtlsHandshakeThread = new ManagedThread(DoDtls);
                // The thread starts while _Lock is still held; DoDtls takes the lock only around
                // state changes.
                _DtlsHandshakeThread.Start();

                return true;
            }
        }

        /// <summary>
        /// Runs on the handshake thread. A null error from Open means success: the chosen SRTP
        /// profile is copied and ProcessDtlsFinished moves to Connected. DtlsKeyCancelledManually
        /// closes the transport instead of failing it, and any other error is stored in Error
        /// before the state becomes Failed.
        /// </summary>
        private void DoDtls(ManagedThread thread)
        {
            try
            {
                Error error = null;

                if (_DtlsServer != null)
                {
                    _log.Debug(LogContext, "Starting DTLS key exchange. Accepting DTLS client connection.");
                    // The decrypted-data callback is attached only here, just before Open, unlike
                    // the callbacks set in Start.
                    _DtlsServer.OnDataDecrypted = ProcessDataDecrypted;
                    error = _DtlsServer.Open();
                    if (error == null)
                    {
                        _log.Debug(LogContext, "Accepted DTLS client connection.");
                        _SelectedSrtpProtectionProfile = _DtlsServer.SelectedSrtpProtectionProfile;
                    }
                    else
                    {
                        if (error.Code == ErrorCode.DtlsKeyCancelledManually)
                        {
                            lock (_Lock)
                            {
                                State = TransportState.Closed;
                            }
                        }
                        else
                        {
                            lock (_Lock)
                            {
                                Error = error;
                                State = TransportState.Failed;
                            }
                        }
                    }
                }
                else
                {
                    _log.Debug(LogContext, "Starting DTLS key exchange. Connecting to DTLS server.");
                    _DtlsClient.OnDataDecrypted = ProcessDataDecrypted;
                    error = _DtlsClient.Open();
                    if (error == null)
                    {
                        _log.Debug(LogContext, "Connected to DTLS server.");
                        _SelectedSrtpProtectionProfile = _DtlsClient.SelectedSrtpProtectionProfile;
                    }
                    else
                    {
                        if (error.Code == ErrorCode.DtlsKeyCancelledManually)
                        {
                            lock (_Lock)
                            {
                                State = TransportState.Closed;
                            }
                        }
                        else
                        {
                            lock (_Lock)
                            {
                                Error = error;
                                State = TransportState.Failed;
                            }
                        }
                    }
                }

                if (error == null)
                {
                    _log.Debug(LogContext, "Completed DTLS key exchange.");
                    // Indicate to the parent that DTLS Key exchange has been completed
                    ProcessDtlsFinished();
                }
            }
            catch (Exception exception)
            {
                // Any exception escaping the handshake is wrapped as DtlsKeyExchangeFailed and
                // fails the transport.
                lock (_Lock)
                {
                    Error = new Error(ErrorCode.DtlsKeyExchangeFailed, exception);
                    State = TransportState.Failed;
                }
            }
        }

        private void ProcessKeyingMaterial(DataBuffer keyingMaterial)
        {
            // Stored as given without locking; LocalKey, RemoteKey and the salt getters slice this
            // buffer on each read.
            _KeyingMaterial = keyingMaterial;
        }

        private void ProcessRemoteCertificate(byte[] certificate)
        {
            // Bytes that fail to parse are logged and skipped, so the list only ever holds parsed
            // certificates; each addition is made under _Lock.
            DtlsCertificate cert = null;
            try
            {
                cert = DtlsCertificate.ParseBytes(certificate);
            }
            catch (Exception ex)
            {
                _log.Error(LogContext, "Could not parse remote DTLS certificate.", ex);
            }

            if (cert != null)
            {
                lock (_Lock)
                {
                    _remoteCertificates.Add(cert);
                }
            }
            _log.Debug(LogContext, "Successfully parsed and added remote DTLS certificate.");
        }

        private static int GetSrtpProtectionProfile(EncryptionMode encryptionMode)
        {
            var profileName = String.Empty;

            // Each of the four modes selects one profile name, which is converted to its numeric
            // code at the end.
            if (encryptionMode == EncryptionMode.Aes128Strong)
            {
                profileName = Srtp.ProtectionProfile.Aes128CmHmacSha180ProtectionProfileString;
            }

            if (encryptionMode == EncryptionMode.Aes128Weak)
            {
                profileName = Srtp.ProtectionProfile.Aes128CmHmacSha132ProtectionProfileString;
            }

            if (encryptionMode == EncryptionMode.NullStrong)
            {
                profileName = Srtp.ProtectionProfile.NullHmacSha180ProtectionProfileString;
            }

            if (encryptionMode == EncryptionMode.NullWeak)
            {
                profileName = Srtp.ProtectionProfile.NullHmacSha132ProtectionProfileString;
            }

            return Srtp.ProtectionProfile.ProtectionProfileCodeFromString(profileName);
        }


        /// <summary>
        /// Called after a successful Open. A Closed state means Stop ran during the handshake, so
        /// nothing is flushed. The queue is walked after the state is Connected, so each Send goes
        /// straight to the encryptor and never re-enters the queue, which leaves the list unchanged
        /// during the loop.
        /// </summary>
        private void ProcessDtlsFinished()
        {
            lock (_Lock)
            {
                if (State == TransportState.Closed)
                {
                    // Cancel manually
                    return;
                }

                State = TransportState.Connected;

                // Send all queued up messages
                _log.Info(LogContext, string.Format("DTLS connected, processing {0} queued messages.", _SendQueue.Count.ToString()));
                foreach (var buffer in _SendQueue)
                {
                    Send(buffer);
                }
                _SendQueue.Clear();
            }
        }

        // Stops/Closes this transport.
        public bool Stop()
        {
            // A Closed or Failed state returns false. Otherwise the setter's Closed transition
            // clears the queue and closes the engine; if this happens mid-handshake,
            // ProcessDtlsFinished then skips Connected.
            lock (_Lock)
            {
                if (State == TransportState.Closed || State == TransportState.Failed)
                {
                    return false;
                }

                _log.Info(LogContext, "Stopping DTLS transport...");
                State = TransportState.Closed;
                _log.Info(LogContext, "Stopped DTLS transport.");
            }

            return true;
        }

        public bool ConnectionShouldStayAliveWhenClosed { get; set; }

        public override int NextTransportSequenceNumber
        {
            // Every read advances the counter, so reading the property twice consumes two numbers.
            get { return _TransportSequenceNumber.Increment(); }
        }

        /// <summary>
        /// Server-side record of its last outgoing ChangeCipherSpec and the handshake record right
        /// after it, joined into LastDtlsFinishedFlight so that ProcessReceive can send the pair
        /// again.
        /// </summary>
        bool NextMessageDtlsFinished = false;
        private DataBuffer LastDtlsChangeCipherSpec = null;
        private DataBuffer LastDtlsFinishedFlight = null;
        /// <summary>
        /// Receives every outgoing record from the engine. On the server, a ChangeCipherSpec record
        /// arms NextMessageDtlsFinished, and if the next record is a handshake, the two raw records
        /// are concatenated. For example, records of 14 and 61 bytes give a 75-byte flight. Any
        /// other record disarms the flag, so only adjacent records are paired, and the flag carries
        /// over from the end of one call to the start of the next.
        /// </summary>
        private void SendEncryptedData(DataBuffer data)
        {
            if (_DtlsServer != null)
            {
                var messages = Message.ParseMultiple(data);
                foreach (var message in messages)
                {
                    if (NextMessageDtlsFinished)
                    {
                        var handshakeMessage = message.ContentType == ContentType.Handshake ? message.Raw : null;
                        if (handshakeMessage != null)
                        {
                            var handshake = DataBuffer.Allocate(LastDtlsChangeCipherSpec.Length + handshakeMessage.Length);
                            BitAssistant.Copy(LastDtlsChangeCipherSpec.Data, LastDtlsChangeCipherSpec.Index, handshake.Data, handshake.Index, LastDtlsChangeCipherSpec.Length);
                            BitAssistant.Copy(handshakeMessage.Data, handshakeMessage.Index, handshake.Data, handshake.Index + LastDtlsChangeCipherSpec.Length, handshakeMessage.Length);
                            LastDtlsFinishedFlight = handshake;
                        }
                        NextMessageDtlsFinished = false;
                    }

                    var ccsMessage = message.ContentType == ContentType.ChangeCipherSpec ? message.Raw : null;

                    if (ccsMessage != null)
                    {
                        NextMessageDtlsFinished = true;
                        if (messages.Length > 2)
                        {
                            _log.Warn(LogContext, "Outgoing DTLS flight with a Change Cipher Spec message contains more than two messages.");
                        }
                        LastDtlsChangeCipherSpec = ccsMessage;
                    }
                    else
                    {
                        NextMessageDtlsFinished = false;
                    }
                }
            }

            // Records are dropped once the state is Closed or Failed, or when the inner transport
            // is gone or closed. The local copy keeps a concurrent reset to null from landing
            // between the check and the send.
            if (State == TransportState.Closed || State == TransportState.Failed)
            {
                return;
            }

            var innerTransport = InnerTransport;
            if (innerTransport != null && !innerTransport.IsClosed)
            {
                innerTransport.Send(data);
            }
        }

        override public void Send(DataBuffer buffer)
        {
            // Null buffers are ignored, and buffers sent while Closed or Failed are dropped
            // without notice.
            if (buffer == null)
            {
                return;
            }

            if (State == TransportState.Connected)
            {
                SendToEncryptor(buffer);
            }
            else if (State == TransportState.Connecting ||
                State == TransportState.New)
            {
                // The unlocked check is repeated under _Lock because ProcessDtlsFinished may
                // switch to Connected in between. Since the flush also runs under this lock, a
                // buffer is either queued before the flush or sent directly, and is never left in
                // the queue afterwards.
                lock (_Lock)
                {
                    if (State == TransportState.Connecting ||
                            State == TransportState.New)
                    {
                        _log.Debug(LogContext, string.Format("Queued message of {0} bytes while in {1} state", buffer.Length.ToString(), State.ToString()));
                        _SendQueue.Add(buffer);
                    }
                    else if (State == TransportState.Connected)
                    {
                        // Just Do-It
                        SendToEncryptor(buffer);
                    }
                }
            }
        }

        private bool SendToEncryptor(DataBuffer buffer)
        {
            // The server is preferred when present. The result is false only when neither engine
            // exists, that is before Start; callers here ignore it.
            if (_DtlsServer != null)
            {
                _DtlsServer.Send(buffer);
                return true;
            }
            if (_DtlsClient != null)
            {
                _DtlsClient.Send(buffer);
                return true;
            }
            _log.Warn(LogContext, "Unable to send data - no DTLS encryptor (server or client) is available.");
            return false;
        }

        /// <summary>
        /// Classifies by the first byte alone: a value from 20 to 63 inclusive counts as DTLS. For
        /// example, 22 passes while 0 or 128 do not. An empty buffer is rejected before Read8 is
        /// reached.
        /// </summary>
        public static bool IsDtls(DataBuffer data)
        {
            if (data.Length == 0)
            {
                return false;
            }
            int firstByte = data.Read8(0);
            if (firstByte < 20 || firstByte > 63)
            {
                return false;
            }
            return true;
        }

        public override event Action1<DataBuffer> OnReceive;

        internal void ProcessReceive(DataBuffer buffer)
        {
            // Non-DTLS packets are logged and dropped before any engine sees them.
            if (!IsDtls(buffer))
            {
                _log.Debug(LogContext, string.Format("Ignoring non-DTLS packet, first byte: {0}", buffer.Length > 0 ? (buffer.Read8(0).ToString()) : "N/A"));
                return;
            }

            if (_DtlsServer != null)
            {
                // Once a finished flight is stored, each incoming ChangeCipherSpec record makes
                // the server resend it through the inner transport before the engine processes the
                // data; the buffer is always passed to the engine whole.
                var messages = Message.ParseMultiple(buffer);

                foreach (var message in messages)
                {
                    var lastDtlsFinishedFlight = LastDtlsFinishedFlight;
                    var innerTransport = InnerTransport;
                    if (message.ContentType == ContentType.ChangeCipherSpec && lastDtlsFinishedFlight != null && innerTransport != null)
                    {
                        innerTransport.Send(lastDtlsFinishedFlight);
                    }
                }
                _DtlsServer.Receive(buffer);
            }
            else if (_DtlsClient != null)
            {
                _DtlsClient.Receive(buffer);
            }
            else
            {
                // Without an engine, the call only records DtlsNotReady in Error and leaves the
                // state unchanged.
                lock (_Lock)
                {
                    Error = new Error(ErrorCode.DtlsNotReady, new Exception("Neither DTLS server nor client have been prepared."));
                    _log.Debug(LogContext, Error.GetDescription());
                }
            }
        }

        private void ProcessDataDecrypted(DataBuffer buffer)
        {
            RaiseReceive(buffer);
        }

        private void RaiseReceive(DataBuffer buffer)
        {
            // The handler is copied to a local first, so that an unsubscribe between the check and
            // the call cannot cause a null invocation.
            var onReceive = OnReceive;
            if (onReceive != null)
            {
                onReceive(buffer);
            }
        }

        // the peer ended the DTLS session (close_notify): the transport closes, outside the receive call it came in
        private volatile bool _RemoteClosed;

        private void ProcessRemoteClose()
        {
            // The flag is set before dispatching, so engine errors reported in the meantime are
            // ignored by ProcessCoreDtlsError. The dispatched change closes only a Connected
            // transport; a transport still Connecting is left as it is.
            _RemoteClosed = true;
            ManagedThread.Dispatch(() =>
            {
                lock (_Lock)
                {
                    if (State == TransportState.Connected)
                    {
                        State = TransportState.Closed;
                    }
                }
            });
        }

        /// <summary>
        /// Any engine error that arrives before a remote close fails the transport with
        /// DtlsInternalError wrapping the exception.
        /// </summary>
        private void ProcessCoreDtlsError(Exception ex)
        {
            if (_RemoteClosed)
            {
                // reading on after the peer's close_notify finds the session closed: the transport closes, it does not fail
                return;
            }
            lock (_Lock)
            {
                Error = new Error(ErrorCode.DtlsInternalError, ex);
                State = TransportState.Failed;
            }
        }

        /// <summary>
        /// Each side is filled only when the certificate, the parameters and the fingerprint are
        /// all present. The fingerprint comes from the parameters rather than from the certificate,
        /// and the remote certificate is the first one parsed. Reading LocalParameters here may
        /// compute it for the first time.
        /// </summary>
        public void UpdateStats(TransportStats stats)
        {
            var localCertificate = _LocalCertificate;
            if (localCertificate != null)
            {
                var localParameters = LocalParameters;
                if (localParameters != null)
                {
                    var localFingerprint = localParameters.Fingerprint;
                    if (localFingerprint != null)
                    {
                        stats.LocalCertificate = new CertificateStats()
                        {
                            Id = localCertificate.Id,
                            Timestamp = DateTime.UtcNow,
                            Fingerprint = localFingerprint.Value,
                            FingerprintAlgorithm = localFingerprint.Algorithm,
                            CertificateBase64 = Base64.Encode(localCertificate.GetBytes())
                        };
                    }
                }
            }

            var remoteCertificate = RemoteCertificate;
            if (remoteCertificate != null)
            {
                var remoteParameters = RemoteParameters;
                if (remoteParameters != null)
                {
                    var remoteFingerprint = remoteParameters.Fingerprint;
                    if (remoteFingerprint != null)
                    {
                        stats.RemoteCertificate = new CertificateStats()
                        {
                            Id = remoteCertificate.Id,
                            Timestamp = DateTime.UtcNow,
                            Fingerprint = remoteFingerprint.Value,
                            FingerprintAlgorithm = remoteFingerprint.Algorithm,
                            CertificateBase64 = Base64.Encode(remoteCertificate.GetBytes())
                        };
                    }
                }
            }
        }

        /// <summary>
        /// Same selection rules as UpdateStats, but without a timestamp or the certificate bytes.
        /// </summary>
        public void UpdateInfo(TransportInfo info)
        {
            var localCertificate = _LocalCertificate;
            if (localCertificate != null)
            {
                var localParameters = LocalParameters;
                if (localParameters != null)
                {
                    var localFingerprint = localParameters.Fingerprint;
                    if (localFingerprint != null)
                    {
                        info.LocalCertificate = new CertificateInfo()
                        {
                            Id = localCertificate.Id,
                            Fingerprint = localFingerprint.Value,
                            FingerprintAlgorithm = localFingerprint.Algorithm
                        };
                    }
                }
            }

            var remoteCertificate = RemoteCertificate;
            if (remoteCertificate != null)
            {
                var remoteParameters = RemoteParameters;
                if (remoteParameters != null)
                {
                    var remoteFingerprint = remoteParameters.Fingerprint;
                    if (remoteFingerprint != null)
                    {
                        info.RemoteCertificate = new CertificateInfo()
                        {
                            Id = remoteCertificate.Id,
                            Fingerprint = remoteFingerprint.Value,
                            FingerprintAlgorithm = remoteFingerprint.Algorithm
                        };
                    }
                }
            }
        }

        /// <summary>
        /// Suites that FilterCipherSuites keeps for an RSA certificate key.
        /// </summary>
        private static DtlsCipherSuite[] _RsaCipherSuites = new DtlsCipherSuite[] {
            DtlsCipherSuite.RsaAes128Sha,
            DtlsCipherSuite.EcdheRsaAes128Sha,
            DtlsCipherSuite.RsaAes128GcmSha256,
            DtlsCipherSuite.EcdheRsaAes128GcmSha256,
            DtlsCipherSuite.RsaAes128CbcSha256,
            DtlsCipherSuite.EcdheRsaAes128CbcSha256
        };

        /// <summary>
        /// Suites that FilterCipherSuites keeps for an ECDSA certificate key; all three are ECDHE
        /// suites.
        /// </summary>
        private static DtlsCipherSuite[] _EcdsaCipherSuites = new DtlsCipherSuite[] {
            DtlsCipherSuite.EcdheEcdsaAes128Sha,
            DtlsCipherSuite.EcdheEcdsaAes128GcmSha256,
            DtlsCipherSuite.EcdheEcdsaAes128CbcSha256
        };
    }
}
