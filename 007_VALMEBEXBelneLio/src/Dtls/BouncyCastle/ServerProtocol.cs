/*
 * Extends BouncyCastle's DtlsServerProtocol so that each handshake message this server processes
 * or generates first gets a debug line in the session's log context. Every override then passes
 * the same arguments to the base implementation and returns its result, so handshake behaviour and
 * any exceptions are unchanged. Server.Open creates one instance per Accept call.
 */
using System;

using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Prng;
using Org.BouncyCastle.Crypto.Tls;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.X509;

using VALMEBEX.BelneLio;

namespace VALMEBEX.BelneLio.Dtls.BouncyCastle
{
    /// <summary>
    /// Only adds logging around the base steps, so the protocol itself is left to the base class.
    /// </summary>
    class ServerProtocol : DtlsServerProtocol
    {
        private readonly LogContext _logContext;

        /// <summary>
        /// The base uses this fresh SecureRandom for handshake randomness such as the server
        /// random.
        /// </summary>
        public ServerProtocol(LogContext logContext) : base(new SecureRandom())
        {
            _logContext = logContext;
        }

        protected override void ProcessCertificateVerify(DtlsServerProtocol.ServerHandshakeState state, Byte[] body, TlsHandshakeHash prepareFinishHash)
        {
            Log.Debug(_logContext, "Processing DTLS 'certificate verify' message.");
            base.ProcessCertificateVerify(state, body, prepareFinishHash);
        }

        protected override void ProcessClientCertificate(DtlsServerProtocol.ServerHandshakeState state, Byte[] body)
        {
            Log.Debug(_logContext, "Processing DTLS 'client certificate' message.");
            base.ProcessClientCertificate(state, body);
        }

        protected override void ProcessClientHello(DtlsServerProtocol.ServerHandshakeState state, Byte[] body)
        {
            Log.Debug(_logContext, "Processing DTLS 'client hello' message.");
            base.ProcessClientHello(state, body);
        }

        protected override void ProcessClientKeyExchange(DtlsServerProtocol.ServerHandshakeState state, Byte[] body)
        {
            Log.Debug(_logContext, "Processing DTLS 'client key exchange' message.");
            base.ProcessClientKeyExchange(state, body);
        }

        /// <summary>
        /// Any failure of the Finished check comes from the base, after the debug line has already
        /// been written.
        /// </summary>
        protected override void ProcessFinished(Byte[] body, Byte[] expected_verify_data)
        {
            Log.Debug(_logContext, "Processing DTLS 'finished' message.");
            base.ProcessFinished(body, expected_verify_data);
        }

        /// <summary>
        /// The generate overrides return the base's encoded message bytes unchanged, after logging.
        /// </summary>
        protected override byte[] GenerateCertificateRequest(DtlsServerProtocol.ServerHandshakeState state, CertificateRequest certificateRequest)
        {
            Log.Debug(_logContext, "Generating DTLS 'certificate request' message.");
            return base.GenerateCertificateRequest(state, certificateRequest);
        }

        protected override byte[] GenerateCertificateStatus(DtlsServerProtocol.ServerHandshakeState state, CertificateStatus certificateStatus)
        {
            Log.Debug(_logContext, "Generating DTLS 'certificate status' message.");
            return base.GenerateCertificateStatus(state, certificateStatus);
        }

        protected override byte[] GenerateNewSessionTicket(DtlsServerProtocol.ServerHandshakeState state, NewSessionTicket newSessionTicket)
        {
            Log.Debug(_logContext, "Generating DTLS 'new session ticket' message.");
            return base.GenerateNewSessionTicket(state, newSessionTicket);
        }

        protected override byte[] GenerateServerHello(DtlsServerProtocol.ServerHandshakeState state)
        {
            Log.Debug(_logContext, "Generating DTLS 'server hello' message.");
            return base.GenerateServerHello(state);
        }
    }
}
