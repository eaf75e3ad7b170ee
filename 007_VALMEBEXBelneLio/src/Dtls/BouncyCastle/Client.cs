/*
 * Runs the client side of a DTLS handshake over packets that the caller moves, using
 * BouncyCastle's DTLS client protocol. Open calls Connect, which blocks until the handshake ends.
 * Meanwhile, Receive pushes incoming packets into the UdpTransport. Outgoing handshake records
 * reach TransportCallback, which buffers them into whole flights before passing them to the send
 * callback. After the handshake, Send encrypts application data and ProcessReceived drains
 * decrypted data to OnDataDecrypted. The BouncyCastle callbacks set the use_srtp and curve
 * extensions, check the server's chosen SRTP profile, and export SRTP keying material when the
 * handshake completes.
 */
using Org.BouncyCastle.Crypto.Tls;
using System;
using System.Collections;
using System.Collections.Generic;

namespace VALMEBEX.BelneLio.Dtls.BouncyCastle
{
    class Client : DefaultTlsClient, IClient
    {
        private static readonly ILog _log = Log.GetLogger(typeof(Client));

        /// <summary>
        /// Session saved by NotifyHandshakeComplete and offered again by GetSessionToResume if this
        /// instance handshakes again.
        /// </summary>
        private TlsSession mSession;
        /// <summary>
        /// Sized from the connection's receive limit only once Connect has returned; until then it
        /// is null and ProcessReceived does nothing.
        /// </summary>
        private byte[] receiveBuffer;
        private UdpTransport Transport;
        private ClientProtocol Protocol;
        /// <summary>
        /// Null during the handshake and after Close; TransportCallback and Receive use this to
        /// tell the handshake apart from the connected state.
        /// </summary>
        private DtlsTransport Connection;
        /// <summary>
        /// Serializes pushing a packet into the transport with draining decrypted data, so Open's
        /// first drain and later Receive calls never read at the same time.
        /// </summary>
        private object ConnectionLock;
        /// <summary>
        /// Handshake records collected until a complete flight can be sent as one datagram.
        /// </summary>
        private List<Message> HandshakeFlight = new List<Message>();
        private Action1<DataBuffer> SendCallback;
        private readonly LogContext _logContext;

        public int[] SupportedSrtpProtectionProfiles { get; private set; }
        public int SelectedSrtpProtectionProfile { get; private set; }
        public bool Closed { get; private set; }
        public string RemoteFingerprintAlgorithm { get; private set; }
        public string RemoteFingerprint { get; private set; }
        public DtlsCertificate Certificate { get; private set; }
        public DtlsCipherSuite[] PreferredCipherSuites { get; private set; }
        public DtlsProtocolVersion Version { get; private set; }
        public Action1<DataBuffer> OnDataDecrypted { get; set; }
        public Action1<DataBuffer> OnKeyingMaterialAvailable { get; set; }
        public Action1<Exception> OnError { get; set; }
        public Action0 OnRemoteClose { get; set; }
        public Action1<byte[]> OnRemoteCertificate { get; private set; }

        /// <summary>
        /// The remote fingerprint is split into algorithm and value here, so remoteFingerprint must
        /// not be null. The transport routes every outgoing record through TransportCallback.
        /// </summary>
        public Client(LogContext logContext, DtlsCertificate certificate, DtlsCipherSuite[] cipherSuites, DtlsProtocolVersion version, DtlsFingerprint remoteFingerprint, int[] protectionProfiles, Action1<byte[]> onRemoteCertificate, Action1<DataBuffer> sendCallback)
        {
            _logContext = logContext;

            mSession = null;
            this.Certificate = certificate;
            this.PreferredCipherSuites = cipherSuites;
            this.Version = version;
            this.RemoteFingerprintAlgorithm = remoteFingerprint.Algorithm;
            this.RemoteFingerprint = remoteFingerprint.Value;
            this.SupportedSrtpProtectionProfiles = protectionProfiles;
            this.OnRemoteCertificate = onRemoteCertificate;
            this.ConnectionLock = new object();
            this.SendCallback = sendCallback;

            this.Transport = new UdpTransport(TransportCallback);
        }

        /// <summary>
        /// Returns null on success, or a DtlsKeyExchangeFailed error if the handshake throws or
        /// Close ran while it was in progress.
        /// </summary>
        public Error Open()
        {
            try
            {
                Protocol = new ClientProtocol(_logContext);
                // Blocks while the handshake runs; the packets it needs arrive through Receive on
                // another thread and are pushed into Transport.
                Connection = Protocol.Connect(this, this.Transport);

                lock (ConnectionLock)
                {
                    receiveBuffer = new byte[Connection.GetReceiveLimit()];
                    // Drains application data that arrived while Connect was finishing, before any
                    // later Receive call does.
                    ProcessReceived();
                }

                if (Closed)
                {
                    return new Error(ErrorCode.DtlsKeyExchangeFailed, new Exception("Could not connect to DTLS server."));
                }

                return null;
            }
            catch (Exception ex)
            {
                return new Error(ErrorCode.DtlsKeyExchangeFailed, ex);
            }
        }

        /// <summary>
        /// Connection stays null until Connect returns, so every record written during the
        /// handshake lands in the first branch.
        /// </summary>
        private void TransportCallback(byte[] packet)
        {
            if (Closed)
            {
                return;
            }

            // if connection is null, we're handshaking
            if (Connection == null)
            {
                if (_log.IsDebugEnabled)
                {
                    _log.Debug(_logContext, string.Format("Sending DTLS packet ({0} bytes).", packet.Length.ToString()));
                }

                // If parsing yields null, nothing is added, but the last buffered message is still
                // checked below.
                var messages = Message.ParseMultiple(DataBuffer.Wrap(packet));
                if (null != messages)
                {
                    foreach (var message in messages)
                    {
                        HandshakeFlight.Add(message);
                    }
                }
                // A flight is complete either when a ClientHello was just written, or when a
                // handshake message follows a ChangeCipherSpec. For example, Certificate,
                // ClientKeyExchange, ChangeCipherSpec and Finished collect one by one, and only
                // the arrival of Finished releases all four.
                if (1 <= HandshakeFlight.Count)
                {
                    // send if we finished a complete flight
                    var lastMessage = HandshakeFlight[HandshakeFlight.Count - 1];
                    if (ContentType.Handshake == lastMessage.ContentType && HandshakeType.ClientHello == lastMessage.HandshakeType)
                    {
                        SendHandshakeFlight();
                    }
                    else if (2 <= HandshakeFlight.Count && ContentType.ChangeCipherSpec == HandshakeFlight[HandshakeFlight.Count - 2].ContentType && ContentType.Handshake == lastMessage.ContentType)
                    {
                        SendHandshakeFlight();
                    }
                }
            }
            // otherwise, just send
            else
            {
                SendCallback(DataBuffer.Wrap(packet));
            }
        }

        /// <summary>
        /// Only called when the list holds at least one message.
        /// </summary>
        private void SendHandshakeFlight()
        {
            // merge handshake flight and send
            var data = HandshakeFlight[0].Raw;
            for (var i = 1; i < HandshakeFlight.Count; i++)
            {
                data.Append(HandshakeFlight[i].Raw);
            }
            // Cleared before the callback runs, so the next flight starts empty even if sending
            // throws.
            HandshakeFlight.Clear();
            SendCallback(data);
        }

        /// <summary>
        /// Does nothing before the handshake completes or after Close; encryption failures go to
        /// OnError instead of being thrown.
        /// </summary>
        public void Send(DataBuffer packet)
        {
            if (Connection != null)
            {
                try
                {
                    Connection.Send(packet.Data, packet.Index, packet.Length);
                }
                catch (Exception ex)
                {
                    var callback = OnError;
                    if (callback != null)
                    {
                        callback(new Exception(string.Format("DTLS client could not process outgoing message: {0}.", ex.Message)));
                    }
                }
            }
        }

        /// <summary>
        /// During the handshake the pushed packet is consumed by the blocked Connect; afterwards
        /// ProcessReceived decrypts it. Exceptions here are swallowed.
        /// </summary>
        public void Receive(DataBuffer packet)
        {
            if ((this.Connection == null)
                    && _log.IsDebugEnabled)
            {
                _log.Debug(_logContext, string.Format("Received DTLS packet ({0} bytes).", packet.Length.ToString()));
            }

            try
            {
                lock (ConnectionLock)
                {
                    if (this.Transport != null)
                    {
                        this.Transport.Push(packet);
                    }
                    ProcessReceived();
                }
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Loops until Receive returns -1, which means nothing more arrived within the wait. A
        /// count of 0 loops again without a callback. Each delivered buffer wraps receiveBuffer,
        /// which the next pass overwrites.
        /// </summary>
        private void ProcessReceived()
        {
            var connection = Connection;
            if (connection != null && receiveBuffer != null)
            {
                try
                {
                    var count = 0;
                    while (count != -1)
                    {
                        // BouncyCastle 1.9 waits forever when asked to wait 0 ms: wait the least it can to drain what has arrived
                        count = connection.Receive(receiveBuffer, 0, receiveBuffer.Length, 1);
                        if (count > 0)
                        {
                            OnDataDecrypted(DataBuffer.Wrap(receiveBuffer, 0, count));
                        }
                    }
                }
                catch (Exception ex)
                {
                    var callback = OnError;
                    if (callback != null)
                    {
                        callback(new Exception(string.Format("DTLS client could not process incoming message: {0}.", ex.Message)));
                    }
                }
            }
        }

        /// <summary>
        /// Closes the connection first so its close alert can still go out through the transport.
        /// Closed is set last, so the alert that closing raises still reaches NotifyAlertRaised.
        /// Safe to call more than once, because each step checks for null.
        /// </summary>
        public void Close()
        {
            if (Connection != null)
            {
                try
                {
                    Connection.Close();
                }
                catch (Exception) { }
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
                catch (Exception) { }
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
                catch (Exception) { }
                finally
                {
                    Transport = null;
                }
            }

            this.Closed = true;
        }

        /// <summary>
        /// Exports 60 bytes with the DTLS-SRTP label: two 16-byte master keys plus two 14-byte
        /// master salts. It is only valid once the handshake has set up the context.
        /// </summary>
        public byte[] GetKeyingMaterial()
        {
            return mContext.ExportKeyingMaterial("EXTRACTOR-dtls_srtp", null, 16 * 2 + 14 * 2);
        }

        public override TlsSession GetSessionToResume()
        {
            return mSession;
        }

        /// <summary>
        /// Level 1 with description 0 is the close alert raised locally and is logged at debug.
        /// Other warnings are logged at warn. Any other level is logged at debug. Only level 2
        /// (fatal) reaches OnError, with the full formatted description. Alerts are ignored once
        /// Closed is set.
        /// </summary>
        public override void NotifyAlertRaised(byte alertLevel, byte alertDescription, string message, Exception cause)
        {
            if (this.Closed)
            {
                return;
            }

            bool reportErrorState = false;

            var detail = cause == null ? string.Empty : string.Format(", Inner exception: {0}", cause.Message);
            var description = string.Format("DTLS client raised alert. (Level: {0}, Description: {1}, Message: '{2}'{3})", alertLevel.ToString(), alertDescription.ToString(), message, detail);

            if (alertLevel == 1) // warning
            {
                if (alertDescription == 0) // closed
                {
                    description = "Local DTLS client closed connection.";

                    if (cause == null)
                    {
                        _log.Debug(_logContext, description);
                    }
                    else
                    {
                        _log.Debug(_logContext, description, cause);
                    }

                    reportErrorState = false;
                }
                else
                {
                    if (cause == null)
                    {
                        _log.Warn(_logContext, description);
                    }
                    else
                    {
                        _log.Warn(_logContext, description, cause);
                    }
                }
            }
            else if (alertLevel == 2) // fatal
            {
                reportErrorState = true;
            }
            else
            {
                if (cause == null)
                {
                    _log.Debug(_logContext, description);
                }
                else
                {
                    _log.Debug(_logContext, description, cause);
                }
            }

            if (reportErrorState)
            {
                var callback = this.OnError;
                if (callback != null)
                {
                    callback(new Exception(description));
                }
            }
        }

        /// <summary>
        /// Handles alerts the server sends, with the same split by level. A remote close
        /// additionally fires OnRemoteClose and is not reported as an error.
        /// </summary>
        public override void NotifyAlertReceived(byte alertLevel, byte alertDescription)
        {
            if (this.Closed)
            {
                return;
            }

            bool reportErrorState = false;

            var description = string.Format("DTLS client received alert. (Level: {0}, Description: {1})", alertLevel.ToString(), alertDescription.ToString());

            if (alertLevel == 1) // warning
            {
                if (alertDescription == 0) // closed
                {
                    description = "Remote DTLS server closed connection.";

                    _log.Debug(_logContext, description);

                    reportErrorState = false;
                    OnRemoteClose?.Invoke();
                }
                else
                {
                    _log.Warn(_logContext, description);
                }
            }
            else if (alertLevel == 2) // fatal
            {
                reportErrorState = true;
            }
            else
            {
                _log.Debug(_logContext, description);
            }

            if (reportErrorState)
            {
                var callback = this.OnError;
                if (callback != null)
                {
                    callback(new Exception(description));
                }
            }
        }

        /// <summary>
        /// Adds use_srtp with the configured profiles and an empty MKI. When ECC suites are offered
        /// and the certificate key is ECDSA, it narrows the supported curves to that key's curve.
        /// Other curves leave mNamedCurves unchanged.
        /// </summary>
        public override IDictionary GetClientExtensions()
        {
            IDictionary clientExtensions = base.GetClientExtensions();
            clientExtensions = TlsExtensionsUtilities.EnsureExtensionsInitialised(clientExtensions);

            if (this.SupportedSrtpProtectionProfiles != null)
            {
                TlsSRTPUtils.AddUseSrtpExtension(clientExtensions, new UseSrtpData(this.SupportedSrtpProtectionProfiles, new byte[0]));
            }

            if (TlsEccUtilities.ContainsEccCipherSuites(GetCipherSuites()))
            {
                var key = this.Certificate.Key;
                if (key.Type == AsymmetricKeyType.Ecdsa)
                {
                    var ecdsaKey = (EcdsaKey)key;
                    if (ecdsaKey.NamedCurve == EcdsaNamedCurve.P256)
                    {
                        this.mNamedCurves = new int[] { NamedCurve.secp256r1 };
                    }
                    else if (ecdsaKey.NamedCurve == EcdsaNamedCurve.P384)
                    {
                        this.mNamedCurves = new int[] { NamedCurve.secp384r1 };
                    }
                    else if (ecdsaKey.NamedCurve == EcdsaNamedCurve.P521)
                    {
                        this.mNamedCurves = new int[] { NamedCurve.secp521r1 };
                    }

                    // A single zero byte, which lists only the uncompressed point format.
                    this.mClientECPointFormats = new byte[1];

                    TlsEccUtilities.AddSupportedEllipticCurvesExtension(clientExtensions, this.mNamedCurves);
                    TlsEccUtilities.AddSupportedPointFormatsExtension(clientExtensions, this.mClientECPointFormats);
                }
            }

            return clientExtensions;
        }

        /// <summary>
        /// If the server returns no use_srtp extension, SelectedSrtpProtectionProfile keeps its
        /// default of 0 and no error is raised.
        /// </summary>
        public override void ProcessServerExtensions(IDictionary serverExtensions)
        {
            base.ProcessServerExtensions(serverExtensions);

            if (serverExtensions != null)
            {
                if (this.SupportedSrtpProtectionProfiles != null)
                {
                    var utilizeSrtpData = TlsSRTPUtils.GetUseSrtpExtension(serverExtensions);
                    if (utilizeSrtpData != null && utilizeSrtpData.ProtectionProfiles != null && utilizeSrtpData.ProtectionProfiles.Length > 0)
                    {
                        // The server must echo exactly one of the profiles the client offered. A
                        // profile outside the client's list aborts the handshake with
                        // illegal_parameter.
                        this.SelectedSrtpProtectionProfile = utilizeSrtpData.ProtectionProfiles[0];
                        if (!this.ValidateSelectedSrtpProtectionProfile())
                        {
                            throw new TlsFatalAlert(AlertDescription.illegal_parameter);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Linear search of the offered profiles; only reached when SupportedSrtpProtectionProfiles
        /// is not null.
        /// </summary>
        private bool ValidateSelectedSrtpProtectionProfile()
        {
            foreach (var profile in SupportedSrtpProtectionProfiles)
            {
                if (this.SelectedSrtpProtectionProfile == profile)
                {
                    return true;
                }
            }

            return false;
        }

        public override ProtocolVersion ClientVersion
        {
            get
            {
                // Dtls12 makes both the offered and the minimum version 1.2; any other value pins
                // both to 1.0.
                if (Version == DtlsProtocolVersion.Dtls12)
                {
                    return ProtocolVersion.DTLSv12;
                }
                else
                {
                    return ProtocolVersion.DTLSv10;
                }
            }
        }

        public override ProtocolVersion MinimumVersion
        {
            get
            {
                if (Version == DtlsProtocolVersion.Dtls12)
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
        /// Keeps the order of PreferredCipherSuites, so the first entry is offered as most
        /// preferred.
        /// </summary>
        public override int[] GetCipherSuites()
        {
            var count = PreferredCipherSuites.Length;
            var cipherSuites = new int[count];

            for (var i = 0; i < count; i++)
            {
                cipherSuites[i] = Utility.ConvertCipherSuite(PreferredCipherSuites[i]);
            }

            return cipherSuites;
        }

        /// <summary>
        /// A new authentication object is built for each handshake, carrying the expected
        /// fingerprint and the certificate callback.
        /// </summary>
        public override TlsAuthentication GetAuthentication()
        {
            return new ClientAuthentication(mContext, this.Certificate, RemoteFingerprintAlgorithm, RemoteFingerprint, OnRemoteCertificate);
        }

        /// <summary>
        /// Saves the resumable session, then exports SRTP keying material. The export happens only
        /// if a handler is set, because the context is ready only at this point.
        /// </summary>
        public override void NotifyHandshakeComplete()
        {
            base.NotifyHandshakeComplete();

            TlsSession resumable = mContext.ResumableSession;
            if (resumable != null)
            {
                mSession = resumable;
            }

            var callback = OnKeyingMaterialAvailable;
            if (callback != null)
            {
                var data = DataBuffer.Wrap(GetKeyingMaterial());
                callback(data);
            }
        }
    }
}
