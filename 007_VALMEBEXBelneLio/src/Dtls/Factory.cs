namespace VALMEBEX.BelneLio.Dtls
{
	/// <summary>
	/// Creates the DTLS client and server endpoints (BouncyCastle implementation).
	/// </summary>
	internal static class Factory
	{
		/// <summary>
		/// Creates a DTLS client.
		/// </summary>
		public static IClient Client(LogContext logContext, DtlsCertificate certificate, DtlsCipherSuite[] cipherSuites, DtlsProtocolVersion version, DtlsFingerprint remoteFingerprint, int[] protectionProfiles, Action1<byte[]> onRemoteCertificate, Action1<DataBuffer> sendCallback)
		{
			// The client takes one protocol version, while the server accepts a range from
			// minVersion to maxVersion.
			return new BouncyCastle.Client(logContext, certificate, cipherSuites, version, remoteFingerprint, protectionProfiles, onRemoteCertificate, sendCallback);
		}

		/// <summary>
		/// Creates a DTLS server.
		/// </summary>
		public static IServer Server(LogContext logContext, DtlsCertificate certificate, DtlsCipherSuite[] cipherSuites, DtlsProtocolVersion minVersion, DtlsProtocolVersion maxVersion, DtlsFingerprint remoteFingerprint, int[] protectionProfiles, Action1<byte[]> onRemoteCertificate, Action1<DataBuffer> sendCallback)
		{
			// Arguments reach the BouncyCastle server unchanged; the caller does any cipher suite
			// filtering beforehand.
			return new BouncyCastle.Server(logContext, certificate, cipherSuites, minVersion, maxVersion, remoteFingerprint, protectionProfiles, onRemoteCertificate, sendCallback);
		}
	}
}
