/*
 * Server-side endpoint: reuses the shared peer logic with the server flag set, passing the minimum
 * version as the preferred version too.
 */
namespace VALMEBEX.BelneLio.Dtls.OpenSsl
{
    internal class Server : Peer, IServer
    {
        public Server(string logScope, DtlsCertificate certificate, DtlsCipherSuite[] cipherSuites, DtlsProtocolVersion minVersion, DtlsProtocolVersion maxVersion, DtlsFingerprint remoteFingerprint, int[] protectionProfiles, Action1<byte[]> onRemoteCertificate, Action1<DataBuffer> sendCallback) : base(logScope, certificate, cipherSuites, true, minVersion, minVersion, maxVersion, remoteFingerprint, protectionProfiles, onRemoteCertificate, sendCallback)
        {
        }
    }
}
