/*
 * Verifies the server's DTLS certificate during the handshake and chooses the client's signing
 * credentials. NotifyServerCertificate hashes the leaf certificate's DER bytes with the named
 * algorithm and compares the result with the expected fingerprint; any mismatch aborts the
 * handshake with a fatal alert. The raw certificate is then handed to a callback.
 * GetClientCredentials answers a certificate request with the local certificate, signing with its
 * ECDSA key if one fits, otherwise its RSA key.
 */
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Crypto.Tls;
using System;

namespace VALMEBEX.BelneLio.Dtls.BouncyCastle
{
    class ClientAuthentication : TlsAuthentication
    {
        private TlsContext mContext;

        public string RemoteFingerprintAlgorithm { get; private set; }
        public string RemoteFingerprint { get; private set; }
        public DtlsCertificate Certificate { get; private set; }
        public Action1<byte[]> OnRemoteCertificate { get; private set; }

        public ClientAuthentication(TlsContext context, DtlsCertificate certificate, string remoteFingerprintAlgorithm, string remoteFingerprint, Action1<byte[]> onRemoteCertificate)
        {
            this.mContext = context;
            this.Certificate = certificate;
            this.RemoteFingerprintAlgorithm = remoteFingerprintAlgorithm;
            this.RemoteFingerprint = remoteFingerprint;
            this.OnRemoteCertificate = onRemoteCertificate;
        }

        public virtual void NotifyServerCertificate(Certificate serverCertificate)
        {
            if (null == serverCertificate)
            {
                throw new TlsFatalAlert(AlertDescription.bad_certificate);
            }

            X509CertificateStructure[] chain = serverCertificate.GetCertificateList();
            if (null == chain || chain.Length == 0)
            {
                throw new TlsFatalAlert(AlertDescription.bad_certificate);
            }

            // Only the leaf certificate is checked; the rest of the chain is ignored.
            var remoteCertificate = chain[0];

            string fingerprint = null;
            // Algorithm names match case-insensitively; any name other than these SHA-256 and
            // SHA-1 spellings aborts with access_denied.
            switch (RemoteFingerprintAlgorithm.ToLower())
            {
                case "sha2":
                case "sha256":
                case "sha-256":
                    {
                        fingerprint = HashContextBase.Compute(HashType.Sha256, DataBuffer.Wrap(remoteCertificate.GetEncoded())).ToHexString();
                        break;
                    }
                case "sha":
                case "sha1":
                case "sha-1":
                    {
                        fingerprint = HashContextBase.Compute(HashType.Sha1, DataBuffer.Wrap(remoteCertificate.GetEncoded())).ToHexString();
                        break;
                    }
                default:
                    {
                        throw new TlsFatalAlert(AlertDescription.access_denied);
                    }
            }

            // The expected value is compared without colons and case, so "AB:CD:EF" matches a
            // computed "abcdef".
            if (fingerprint.ToLower() != RemoteFingerprint.Replace(":", "").ToLower())
            {
                throw new TlsFatalAlert(AlertDescription.access_denied);
            }

            byte[] derCertificate = null;
            try
            {
                derCertificate = remoteCertificate.GetEncoded();
            }
            catch (Exception ex)
            {
                Log.Error("Could not process remote DTLS certificate.", ex);
            }

            if (null != derCertificate)
            {
                var callback = OnRemoteCertificate;
                if (null != callback)
                {
                    callback(derCertificate);
                }
            }
        }

        /// <summary>
        /// Returns null, meaning no client certificate is sent, when the request lists no
        /// certificate types or no key fits.
        /// </summary>
        public virtual TlsCredentials GetClientCredentials(CertificateRequest certificateRequest)
        {
            Log.Debug("Generating DTLS 'client certificate' message.");

            if (certificateRequest.CertificateTypes == null)
            {
                return null;
            }

            var ecdsaKey = Utility.GetEcdsaPrivateKey(Certificate);
            if (ecdsaKey != null)
            {
                // A null list means the request named no signature algorithms, as in DTLS 1.0, so
                // the default algorithm for the key is used.
                if (certificateRequest.SupportedSignatureAlgorithms == null)
                {
                    return new DefaultTlsSignerCredentials(mContext, Utility.GetCertificate(Certificate), ecdsaKey);
                }
                else
                {
                    var algorithm = Utility.GetSignatureAndHashAlgorithm(certificateRequest.SupportedSignatureAlgorithms, SignatureAlgorithm.ecdsa);
                    // If no ECDSA algorithm is acceptable, this falls through and tries the RSA
                    // key.
                    if (algorithm != null)
                    {
                        return new DefaultTlsSignerCredentials(mContext, Utility.GetCertificate(Certificate), ecdsaKey, algorithm);
                    }
                }
            }

            var rsaKey = Utility.GetRsaPrivateKey(Certificate);
            if (rsaKey != null)
            {
                if (certificateRequest.SupportedSignatureAlgorithms == null)
                {
                    return new DefaultTlsSignerCredentials(mContext, Utility.GetCertificate(Certificate), rsaKey);
                }
                else
                {
                    var algorithm = Utility.GetSignatureAndHashAlgorithm(certificateRequest.SupportedSignatureAlgorithms, SignatureAlgorithm.rsa);
                    if (algorithm != null)
                    {
                        return new DefaultTlsSignerCredentials(mContext, Utility.GetCertificate(Certificate), rsaKey, algorithm);
                    }
                }
            }

            return null;
        }
    }
}
