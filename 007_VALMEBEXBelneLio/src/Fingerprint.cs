using Org.BouncyCastle.Asn1.X509;
using System;

namespace VALMEBEX.BelneLio
{
    /// <summary>
    /// Represents a certificate fingerprint.
    /// </summary>
    [CLSCompliant(false)]
    public abstract class Fingerprint
    {
        /// <summary>
        /// Gets the MD2 algorithm.
        /// </summary>
        public static string Md2Algorithm { get { return "md2"; } }

        /// <summary>
        /// Gets the MD5 algorithm.
        /// </summary>
        public static string Md5Algorithm { get { return "md5"; } }

        /// <summary>
        /// Gets the SHA1 algorithm.
        /// </summary>
        public static string Sha1Algorithm { get { return "sha-1"; } }

        /// <summary>
        /// Gets the SHA224 algorithm.
        /// </summary>
        public static string Sha224Algorithm { get { return "sha-224"; } }

        /// <summary>
        /// Gets the SHA256 algorithm.
        /// </summary>
        public static string Sha256Algorithm { get { return "sha-256"; } }

        /// <summary>
        /// Gets the SHA384 algorithm.
        /// </summary>
        public static string Sha384Algorithm { get { return "sha-384"; } }

        /// <summary>
        /// Gets the SHA512 algorithm.
        /// </summary>
        public static string Sha512Algorithm { get { return "sha-512"; } }

        /// <summary>
        /// Gets the fingerprint algorithm.
        /// </summary>
        public string Algorithm { get; private set; }

        /// <summary>
        /// Gets the fingerprint value.
        /// </summary>
        public string Value { get; private set; }

        /// <summary>
        /// Initializes a new instance of the <see cref="Fingerprint"/> class.
        /// </summary>
        /// <param name="algorithm">The algorithm.</param>
        /// <param name="value">The value.</param>
        public Fingerprint(string algorithm, string value) {
            // Both strings are stored exactly as given. There is no validation, case normalization
            // or null check. The algorithm names above are lowercase, and the SHA names are
            // hyphenated.
            Algorithm = algorithm;
            Value = value;
        }
    }
}
