/*
 * Sets up the client side of a DTLS peer by forwarding everything to Peer.
 */
using VALMEBEX.BelneLio.OpenSsl;

namespace VALMEBEX.BelneLio.Dtls.OpenSsl {
	internal class Client : Peer, IClient {

		/// <summary>
		/// Passes false and repeats version three times into Peer's constructor; every other
		/// argument goes through unchanged.
		/// </summary>
		public Client(string logScope, DtlsCertificate certificate, DtlsCipherSuite[] cipherSuites, DtlsProtocolVersion version, DtlsFingerprint remoteFingerprint, int[] protectionProfiles, Action1<byte[]> onRemoteCertificate, Action1<DataBuffer> sendCallback)
			: base(logScope, certificate, cipherSuites, false, version, version, version, remoteFingerprint, protectionProfiles, onRemoteCertificate, sendCallback) {}
	}
}
