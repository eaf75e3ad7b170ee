using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Asn1.X9;
using Org.BouncyCastle.Asn1.Sec;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.OpenSsl;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Encodings;
using Org.BouncyCastle.Crypto.Engines;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.X509;
using Org.BouncyCastle.X509.Store;
using System;

namespace VALMEBEX.BelneLio
{
    /// <summary>
    /// Represents a DTLS certificate.
    /// </summary>
    [CLSCompliant(false)]
    public class DtlsCertificate : Certificate<DtlsCertificate, DtlsFingerprint>
    {
        /// <summary>
        /// Shared by every caller in the process. The overloads without a key or key type read it
        /// at call time.
        /// </summary>
        private static AsymmetricKeyType _DefaultKeyType = AsymmetricKeyType.Ecdsa;

        /// <summary>
        /// Gets or sets the default key type.
        /// </summary>
        public static AsymmetricKeyType DefaultKeyType {
            get { return DtlsCertificate._DefaultKeyType; }
            set { DtlsCertificate._DefaultKeyType = value; }
        }

        /// <summary>
        /// The debug check skips building the message when debug logging is off.
        /// </summary>
        protected override DtlsFingerprint CreateFingerprint(string algorithm, string value) {
            if (Log.IsDebugEnabled)
            {
                Log.Debug(string.Format("Calculated DTLS certificate fingerprint {0} for algorithm {1}.", value.ToString(), algorithm));
            }
            return new DtlsFingerprint(algorithm, value.ToString());
        }

        /// <summary>
        /// Lets the generic base create instances of this type.
        /// </summary>
        protected override DtlsCertificate CreateCertificate() {
            return new DtlsCertificate();
        }

        /// <summary>
        /// Parses the provided bytes as a DTLS certificate.
        /// </summary>
        /// <param name="bytes">The bytes.</param>
        public new static DtlsCertificate ParseBytes(byte[] bytes) {
            // Hides the base member via new. Calls made through the base type reach the base
            // version, not this one. A fresh instance is passed for the base to fill.
            return Certificate<DtlsCertificate, DtlsFingerprint>.ParseBytes<DtlsCertificate, DtlsFingerprint>(bytes, new DtlsCertificate());
        }

        /// <summary>
        /// Generates a new certificate from the old certificate.
        /// </summary>
        /// <param name="oldCertificate">The old certificate.</param>
        public new static DtlsCertificate GenerateCertificateFromOldCertificate(DtlsCertificate oldCertificate) {
            return Certificate<DtlsCertificate, DtlsFingerprint>.GenerateCertificateFromOldCertificate<DtlsCertificate, DtlsFingerprint>(oldCertificate, new DtlsCertificate());
        }

        /// <summary>
        /// Generates a new certificate from the old certificate.
        /// </summary>
        /// <param name="oldCertificate">The old certificate.</param>
        /// <param name="expirationDate">The expiration date.</param>
        public new static DtlsCertificate GenerateCertificateFromOldCertificate(DtlsCertificate oldCertificate, DateTime expirationDate) {
            return Certificate<DtlsCertificate, DtlsFingerprint>.GenerateCertificateFromOldCertificate<DtlsCertificate, DtlsFingerprint>(oldCertificate, expirationDate, new DtlsCertificate());
        }

        /// <summary>
        /// Generates a DTLS certificate.
        /// </summary>
        public new static DtlsCertificate GenerateCertificate() {
            // Changing DefaultKeyType affects only certificates generated after the change.
            return GenerateCertificate(DtlsCertificate.DefaultKeyType);
        }

        /// <summary>
        /// Generates a DTLS certificate.
        /// </summary>
        /// <param name="keyType">The key type.</param>
        public new static DtlsCertificate GenerateCertificate(AsymmetricKeyType keyType) {
            // Creates a new key on every call.
            return GenerateCertificate(AsymmetricKey.CreateKey(keyType));
        }

        /// <summary>
        /// Generates a DTLS certificate.
        /// </summary>
        /// <param name="key">The key.</param>
        public new static DtlsCertificate GenerateCertificate(AsymmetricKey key) {
            // The given key is used as is, so certificates generated from one key share it.
            return Certificate<DtlsCertificate, DtlsFingerprint>.GenerateCertificate<DtlsCertificate, DtlsFingerprint>(key, new DtlsCertificate());
        }

        /// <summary>
        /// Generates a DTLS certificate.
        /// </summary>
        /// <param name="name">The name.</param>
        public new static DtlsCertificate GenerateCertificate(string name) {
            return GenerateCertificate(name, DtlsCertificate.DefaultKeyType);
        }

        /// <summary>
        /// Generates a DTLS certificate.
        /// </summary>
        /// <param name="name">The name.</param>
        /// <param name="keyType">The key type.</param>
        public new static DtlsCertificate GenerateCertificate(string name, AsymmetricKeyType keyType) {
            return GenerateCertificate(name, AsymmetricKey.CreateKey(keyType));
        }

        /// <summary>
        /// Generates a DTLS certificate.
        /// </summary>
        /// <param name="name">The name.</param>
        /// <param name="key">The key.</param>
        public new static DtlsCertificate GenerateCertificate(string name, AsymmetricKey key) {
            return Certificate<DtlsCertificate, DtlsFingerprint>.GenerateCertificate<DtlsCertificate, DtlsFingerprint>(name, key, new DtlsCertificate());
        }

        /// <summary>
        /// Generates a DTLS certificate.
        /// </summary>
        /// <param name="issuerName">The issuer name.</param>
        /// <param name="subjectName">The subject name.</param>
        public new static DtlsCertificate GenerateCertificate(string issuerName, string subjectName) {
            return GenerateCertificate(issuerName, subjectName, DtlsCertificate.DefaultKeyType);
        }

        /// <summary>
        /// Generates a DTLS certificate.
        /// </summary>
        /// <param name="issuerName">The issuer name.</param>
        /// <param name="subjectName">The subject name.</param>
        /// <param name="keyType">The key type.</param>
        public new static DtlsCertificate GenerateCertificate(string issuerName, string subjectName, AsymmetricKeyType keyType) {
            return GenerateCertificate(issuerName, subjectName, AsymmetricKey.CreateKey(keyType));
        }

        /// <summary>
        /// Generates a DTLS certificate.
        /// </summary>
        /// <param name="issuerName">The issuer name.</param>
        /// <param name="subjectName">The subject name.</param>
        /// <param name="key">The key.</param>
        public new static DtlsCertificate GenerateCertificate(string issuerName, string subjectName, AsymmetricKey key) {
            return Certificate<DtlsCertificate, DtlsFingerprint>.GenerateCertificate<DtlsCertificate, DtlsFingerprint>(issuerName, subjectName, key, new DtlsCertificate());
        }

        /// <summary>
        /// Generates a DTLS certificate.
        /// </summary>
        /// <param name="issuerName">The issuer name.</param>
        /// <param name="subjectName">The subject name.</param>
        /// <param name="expirationDate">The expiration date.</param>
        public new static DtlsCertificate GenerateCertificate(string issuerName, string subjectName, DateTime expirationDate) {
            return GenerateCertificate(issuerName, subjectName, expirationDate, DtlsCertificate.DefaultKeyType);
        }

        /// <summary>
        /// Generates a DTLS certificate.
        /// </summary>
        /// <param name="issuerName">The issuer name.</param>
        /// <param name="subjectName">The subject name.</param>
        /// <param name="expirationDate">The expiration date.</param>
        /// <param name="keyType">The key type.</param>
        public new static DtlsCertificate GenerateCertificate(string issuerName, string subjectName, DateTime expirationDate, AsymmetricKeyType keyType) {
            return GenerateCertificate(issuerName, subjectName, expirationDate, AsymmetricKey.CreateKey(keyType));
        }

        /// <summary>
        /// Generates a DTLS certificate.
        /// </summary>
        /// <param name="issuerName">The issuer name.</param>
        /// <param name="subjectName">The subject name.</param>
        /// <param name="expirationDate">The expiration date.</param>
        /// <param name="key">The key.</param>
        public new static DtlsCertificate GenerateCertificate(string issuerName, string subjectName, DateTime expirationDate, AsymmetricKey key) {
            return Certificate<DtlsCertificate, DtlsFingerprint>.GenerateCertificate<DtlsCertificate, DtlsFingerprint>(issuerName, subjectName, expirationDate, key, new DtlsCertificate());
        }

        /// <summary>
        /// Creates a DTLS certificate from an X.509 v2 certificate.
        /// </summary>
        /// <param name="x509Certificate2">The X.509 v2 certificate.</param>
        public new static DtlsCertificate FromX509Certificate2(System.Security.Cryptography.X509Certificates.X509Certificate2 x509Certificate2) {
            // The raw certificate bytes are parsed before the base conversion runs. A null
            // argument fails at RawData.
            return Certificate<DtlsCertificate, DtlsFingerprint>.FromX509Certificate2<DtlsCertificate, DtlsFingerprint>(x509Certificate2, DtlsCertificate.ParseBytes(x509Certificate2.RawData));
        }

        /// <summary>
        /// Needed by CreateCertificate and by the static generators, which pass new instances to
        /// the base.
        /// </summary>
        public DtlsCertificate() : base() {
        }
    }
}
