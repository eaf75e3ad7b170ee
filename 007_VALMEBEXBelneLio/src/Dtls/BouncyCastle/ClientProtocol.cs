/*
 * Wraps BouncyCastle's DTLS client protocol so that each handshake message the client processes or
 * generates is logged with the connection's log context. Every override writes one debug line and
 * then delegates to the base implementation unchanged, passing along any return value. This leaves
 * the handshake behaviour and message order entirely to the base class. Client.Open creates one
 * instance and calls Connect on it.
 */
using Org.BouncyCastle.Security;
using Org.BouncyCastle.Crypto.Tls;

namespace VALMEBEX.BelneLio.Dtls.BouncyCastle
{
    class ClientProtocol : DtlsClientProtocol
    {
        private readonly LogContext _logContext;

        /// <summary>
        /// A fresh SecureRandom per instance supplies the randomness the base protocol uses for the
        /// handshake.
        /// </summary>
        public ClientProtocol(LogContext logContext) : base(new SecureRandom())
        {
            _logContext = logContext;
        }

        protected override void ProcessCertificateRequest(DtlsClientProtocol.ClientHandshakeState state, byte[] body)
        {
            Log.Debug(_logContext, "Processing DTLS 'certificate request' message.");
            base.ProcessCertificateRequest(state, body);
        }

        protected override void ProcessCertificateStatus(DtlsClientProtocol.ClientHandshakeState state, byte[] body)
        {
            Log.Debug(_logContext, "Processing DTLS 'certificate status' message.");
            base.ProcessCertificateStatus(state, body);
        }

        protected override void ProcessFinished(byte[] body, byte[] expected_verify_data)
        {
            Log.Debug(_logContext, "Processing DTLS 'finished' message.");
            base.ProcessFinished(body, expected_verify_data);
        }

        protected override byte[] ProcessHelloVerifyRequest(DtlsClientProtocol.ClientHandshakeState state, byte[] body)
        {
            Log.Debug(_logContext, "Processing DTLS 'hello verify request' message.");
            // The returned bytes come straight from the base parse of the server's verify request.
            return base.ProcessHelloVerifyRequest(state, body);
        }

        protected override void ProcessNewSessionTicket(DtlsClientProtocol.ClientHandshakeState state, byte[] body)
        {
            Log.Debug(_logContext, "Processing DTLS 'new session ticket' message.");
            base.ProcessNewSessionTicket(state, body);
        }

        protected override Certificate ProcessServerCertificate(DtlsClientProtocol.ClientHandshakeState state, byte[] body)
        {
            Log.Debug(_logContext, "Processing DTLS 'server certificate' message.");
            // The base call parses the server certificate and passes it to the client's
            // authentication, where the fingerprint check can abort the handshake.
            return base.ProcessServerCertificate(state, body);
        }

        protected override void ProcessServerHello(DtlsClientProtocol.ClientHandshakeState state, byte[] body)
        {
            Log.Debug(_logContext, "Processing DTLS 'server hello' message.");
            base.ProcessServerHello(state, body);
        }

        protected override void ProcessServerKeyExchange(DtlsClientProtocol.ClientHandshakeState state, byte[] body)
        {
            Log.Debug(_logContext, "Processing DTLS 'server key exchange' message.");
            base.ProcessServerKeyExchange(state, body);
        }

        protected override byte[] GenerateCertificateVerify(DtlsClientProtocol.ClientHandshakeState state, DigitallySigned certificateVerify)
        {
            Log.Debug(_logContext, "Generating DTLS 'certificate verify' message.");
            return base.GenerateCertificateVerify(state, certificateVerify);
        }

        protected override byte[] GenerateClientHello(DtlsClientProtocol.ClientHandshakeState state, TlsClient client)
        {
            Log.Debug(_logContext, "Generating DTLS 'client hello' message.");
            // The base reads the client's version, cipher suites and extensions, including the
            // use_srtp extension added by Client.GetClientExtensions.
            return base.GenerateClientHello(state, client);
        }

        protected override byte[] GenerateClientKeyExchange(DtlsClientProtocol.ClientHandshakeState state)
        {
            Log.Debug(_logContext, "Generating DTLS 'client key exchange' message.");
            return base.GenerateClientKeyExchange(state);
        }
    }
}
