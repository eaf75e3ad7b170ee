/*
 * Static helpers that convert this library's certificate, key and cipher-suite types into
 * BouncyCastle TLS types, and look up the first signature-and-hash entry for a given signature
 * algorithm. Server uses them to build its cipher-suite list and its signing and encryption
 * credentials.
 */
using System.Collections;
using System.IO;

using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Tls;
using Org.BouncyCastle.Math;

using VALMEBEX.BelneLio;

namespace VALMEBEX.BelneLio.Dtls.BouncyCastle
{
    using Org.BouncyCastle.Crypto;

    class Utility
    {
        /// <summary>
        /// Returns the first entry in list order whose signature byte matches. A null list or no
        /// match gives null.
        /// </summary>
        internal static SignatureAndHashAlgorithm GetSignatureAndHashAlgorithm(IList supportedSignatureAndHashAlgorithms, byte signatureAlgorithm)
        {
            if (supportedSignatureAndHashAlgorithms != null)
            {
                foreach (SignatureAndHashAlgorithm signatureAndHashAlgorithm in supportedSignatureAndHashAlgorithms)
                {
                    if (signatureAndHashAlgorithm.Signature == signatureAlgorithm)
                    {
                        return signatureAndHashAlgorithm;
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Builds a TLS Certificate message body with one certificate and parses it. The body is a
        /// 3-byte length for the list, then a 3-byte length for the certificate, then its DER
        /// bytes. For an 800-byte certificate, that writes 803, then 800, then the bytes.
        /// </summary>
        internal static Certificate GetCertificate(DtlsCertificate certificate)
        {
            var certificateBytes = certificate.GetBytes();
            using (var ms = new MemoryStream())
            {
                var certificateLength = certificateBytes.Length;
                TlsUtilities.WriteUint24(certificateLength + 3, ms);
                TlsUtilities.WriteUint24(certificateLength, ms);
                ms.Write(certificateBytes, 0, certificateBytes.Length);
                ms.Seek(0, SeekOrigin.Begin);
                return Certificate.Parse(ms);
            }
        }

        /// <summary>
        /// Returns null for a non-RSA key. Each CRT component is read as an unsigned big-endian
        /// number (sign 1), so a leading high bit does not make it negative.
        /// </summary>
        internal static AsymmetricKeyParameter GetRsaPrivateKey(DtlsCertificate certificate)
        {
            var key = certificate.Key;
            if (key.Type == AsymmetricKeyType.Rsa)
            {
                RsaKey rsaKey = (RsaKey)key;
                return new RsaPrivateCrtKeyParameters(
                    new BigInteger(1, rsaKey.Modulus),
                    new BigInteger(1, rsaKey.PublicExponent),
                    new BigInteger(1, rsaKey.PrivateExponent),
                    new BigInteger(1, rsaKey.Prime1),
                    new BigInteger(1, rsaKey.Prime2),
                    new BigInteger(1, rsaKey.Exponent1),
                    new BigInteger(1, rsaKey.Exponent2),
                    new BigInteger(1, rsaKey.Coefficient));
            }
            return null;
        }

        /// <summary>
        /// Returns null for a non-ECDSA key, so the ECDSA credentials in Server are skipped.
        /// </summary>
        internal static AsymmetricKeyParameter GetEcdsaPrivateKey(DtlsCertificate certificate)
        {
            var key = certificate.Key;
            if (key.Type == AsymmetricKeyType.Ecdsa)
            {
                return VALMEBEX.BelneLio.BouncyCastle.EcdsaCrypto.GetPrivateKeyParameters((EcdsaKey)key);
            }
            return null;
        }

        /// <summary>
        /// Maps each of the nine supported suites to its TLS cipher-suite code. Any other value
        /// gives -1, which GetCipherSuites passes on unchanged.
        /// </summary>
        internal static int ConvertCipherSuite(DtlsCipherSuite cipherSuite)
        {
            if (cipherSuite == DtlsCipherSuite.RsaAes128Sha)
            {
                return CipherSuite.TLS_RSA_WITH_AES_128_CBC_SHA;
            }
            else if (cipherSuite == DtlsCipherSuite.EcdheRsaAes128Sha)
            {
                return CipherSuite.TLS_ECDHE_RSA_WITH_AES_128_CBC_SHA;
            }
            else if (cipherSuite == DtlsCipherSuite.EcdheEcdsaAes128Sha)
            {
                return CipherSuite.TLS_ECDHE_ECDSA_WITH_AES_128_CBC_SHA;
            }
            else if (cipherSuite == DtlsCipherSuite.RsaAes128GcmSha256)
            {
                return CipherSuite.TLS_RSA_WITH_AES_128_GCM_SHA256;
            }
            else if (cipherSuite == DtlsCipherSuite.EcdheRsaAes128GcmSha256)
            {
                return CipherSuite.TLS_ECDHE_RSA_WITH_AES_128_GCM_SHA256;
            }
            else if (cipherSuite == DtlsCipherSuite.EcdheEcdsaAes128GcmSha256)
            {
                return CipherSuite.TLS_ECDHE_ECDSA_WITH_AES_128_GCM_SHA256;
            }
            else if (cipherSuite == DtlsCipherSuite.RsaAes128CbcSha256)
            {
                return CipherSuite.TLS_RSA_WITH_AES_128_CBC_SHA256;
            }
            else if (cipherSuite == DtlsCipherSuite.EcdheRsaAes128CbcSha256)
            {
                return CipherSuite.TLS_ECDHE_RSA_WITH_AES_128_CBC_SHA256;
            }
            else if (cipherSuite == DtlsCipherSuite.EcdheEcdsaAes128CbcSha256)
            {
                return CipherSuite.TLS_ECDHE_ECDSA_WITH_AES_128_CBC_SHA256;
            }
            return -1;
        }
    }
}
