/*
 * Gives TLS certificates the base Certificate<TlsCertificate, TlsFingerprint> helpers with
 * TLS-typed results. Each static factory is declared with new so it hides the base static of the
 * same name and returns TlsCertificate. The overloads chain: one with no key picks DefaultKeyType,
 * the key-type overloads build a key with AsymmetricKey.CreateKey, and the overloads that take a
 * key call the generic base method, passing a new empty TlsCertificate. The two protected
 * overrides supply the base class with TLS-specific instances and fingerprints.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Security.Cryptography.X509Certificates;
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Asn1.X500;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Operators;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.X509;

namespace VALMEBEX.BelneLio
{
    /// <summary>
    /// Represents a TLS certificate (including an associated private key) and contains basic utility methods.
    /// </summary>
    public class TlsCertificate : Certificate<TlsCertificate, TlsFingerprint>
    {
        /// <summary>
        /// Gets or sets the default key type used when generating a TLS certificate.
        /// </summary>
        /// <value>
        /// The default key type used when generating a TLS certificate.
        /// </value>
        public static AsymmetricKeyType DefaultKeyType
        {
            get { return _DefaultKeyType; }
            set { _DefaultKeyType = value; }
        }

        /// <summary>
        /// This is static and shared by the whole process, so changing DefaultKeyType changes every
        /// later GenerateCertificate call that has no key or key type, such as the parameterless,
        /// name-only and issuer/subject overloads.
        /// </summary>
        private static AsymmetricKeyType _DefaultKeyType = AsymmetricKeyType.Rsa;

        /// <summary>
        /// Creates a fingerprint.
        /// </summary>
        /// <param name="algorithm">The algorithm.</param>
        /// <param name="value">The value.</param>
        /// <returns>The fingerprint.</returns>
        protected override TlsFingerprint CreateFingerprint(string algorithm, string value)
        {
            // Checking IsDebugEnabled first skips building the interpolated string when debug
            // logging is off.
            if (Log.IsDebugEnabled)
            {
                Log.Debug($"Calculated TLS certificate fingerprint {value.ToString()} for algorithm {algorithm}.");
            }
            // value is a string, so ToString() gives the same text but throws if value is null.
            return new TlsFingerprint(algorithm, value.ToString());
        }

        /// <summary>
        /// Creates a certificate.
        /// </summary>
        /// <returns>The certificate.</returns>
        protected override TlsCertificate CreateCertificate()
        {
            // Overrides the base factory so that it creates the concrete type.
            return new TlsCertificate();
        }

        public TlsCertificate()
        { }

        public new static TlsCertificate ParseBytes(byte[] bytes)
        {
            // The new TlsCertificate passed as the last argument fixes the result type for the
            // generic base method.
            return Certificate<TlsCertificate, TlsFingerprint>.ParseBytes<TlsCertificate, TlsFingerprint>(bytes, new TlsCertificate());
        }

        public new static TlsCertificate GenerateCertificateFromOldCertificate(TlsCertificate oldCertificate)
        {
            return Certificate<TlsCertificate, TlsFingerprint>.GenerateCertificateFromOldCertificate<TlsCertificate, TlsFingerprint>(
                oldCertificate, new TlsCertificate());
        }

        /// <summary>
        /// Same as the overload above, but also passes an explicit expirationDate to the base
        /// method.
        /// </summary>
        public new static TlsCertificate GenerateCertificateFromOldCertificate(TlsCertificate oldCertificate, DateTime expirationDate)
        {
            return Certificate<TlsCertificate, TlsFingerprint>.GenerateCertificateFromOldCertificate<TlsCertificate, TlsFingerprint>(
                oldCertificate, expirationDate, new TlsCertificate());
        }

        public new static TlsCertificate GenerateCertificate()
        {
            // Trace: GenerateCertificate() calls GenerateCertificate(Rsa) while the default is
            // unchanged, which calls CreateKey(Rsa), which calls GenerateCertificate(key), which
            // calls the base method.
            return GenerateCertificate(DefaultKeyType);
        }

        public new static TlsCertificate GenerateCertificate(AsymmetricKeyType keyType)
        {
            return GenerateCertificate(AsymmetricKey.CreateKey(keyType));
        }

        public new static TlsCertificate GenerateCertificate(AsymmetricKey key)
        {
            return Certificate<TlsCertificate, TlsFingerprint>.GenerateCertificate<TlsCertificate, TlsFingerprint>(key, new TlsCertificate());
        }

        public new static TlsCertificate GenerateCertificate(string name)
        {
            // The name-only overloads follow the same chain as the parameterless ones, with the
            // name added to every call.
            return GenerateCertificate(name, DefaultKeyType);
        }

        public new static TlsCertificate GenerateCertificate(string name, AsymmetricKeyType keyType)
        {
            return GenerateCertificate(name, AsymmetricKey.CreateKey(keyType));
        }

        public new static TlsCertificate GenerateCertificate(string name, AsymmetricKey key)
        {
            return Certificate<TlsCertificate, TlsFingerprint>.GenerateCertificate<TlsCertificate, TlsFingerprint>(name, key, new TlsCertificate());
        }

        public new static TlsCertificate GenerateCertificate(string issuerName, string subjectName)
        {
            // The issuer/subject overloads follow the same chain and forward both names unchanged.
            return GenerateCertificate(issuerName, subjectName, DefaultKeyType);
        }

        public new static TlsCertificate GenerateCertificate(string issuerName, string subjectName, AsymmetricKeyType keyType)
        {
            return GenerateCertificate(issuerName, subjectName, AsymmetricKey.CreateKey(keyType));
        }

        public new static TlsCertificate GenerateCertificate(string issuerName, string subjectName, AsymmetricKey key)
        {
            return Certificate<TlsCertificate, TlsFingerprint>.GenerateCertificate<TlsCertificate, TlsFingerprint>(issuerName, subjectName, key, new TlsCertificate());
        }

        public new static TlsCertificate GenerateCertificate(string issuerName, string subjectName, DateTime expirationDate)
        {
            // expirationDate is carried through every step of the chain down to the base call.
            return GenerateCertificate(issuerName, subjectName, expirationDate, DefaultKeyType);
        }

        public new static TlsCertificate GenerateCertificate(string issuerName, string subjectName, DateTime expirationDate, AsymmetricKeyType keyType)
        {
            return GenerateCertificate(issuerName, subjectName, expirationDate, AsymmetricKey.CreateKey(keyType));
        }

        public new static TlsCertificate GenerateCertificate(string issuerName, string subjectName, DateTime expirationDate, AsymmetricKey key)
        {
            return Certificate<TlsCertificate, TlsFingerprint>.GenerateCertificate<TlsCertificate, TlsFingerprint>(issuerName, subjectName, expirationDate, key, new TlsCertificate());
        }

        /// <summary>
        /// x509Certificate2 must not be null: its RawData is parsed through ParseBytes before the
        /// base method runs, and that parsed certificate is passed in as the target.
        /// </summary>
        [SuppressMessage("Microsoft.Design", "CA1062:Validate arguments of public methods", Justification = "Highly cachable value.")]
        public new static TlsCertificate FromX509Certificate2(X509Certificate2 x509Certificate2)
        {
            return Certificate<TlsCertificate, TlsFingerprint>.FromX509Certificate2<TlsCertificate, TlsFingerprint>(x509Certificate2, ParseBytes(x509Certificate2.RawData));
        }
    }
}
