/*
 * Defines a fingerprint type that adds nothing to Fingerprint: it stores an algorithm name and
 * value through the base constructor.
 */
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
    /// Represents a DTLS fingerprint.
    /// </summary>
    [CLSCompliant(false)]
    public class DtlsFingerprint : Fingerprint
    {
        /// <summary>
        /// Forwards both strings unchanged to the base constructor, which sets Algorithm and Value
        /// without any validation.
        /// </summary>
        public DtlsFingerprint(string algorithm, string value) : base(algorithm, value) {
        }
    }
}
