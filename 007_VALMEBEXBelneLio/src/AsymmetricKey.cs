using System;
using VALMEBEX.BelneLio.Asn1;
using VALMEBEX.BelneLio.X509;
using VALMEBEX.BelneLio.BouncyCastle;

namespace VALMEBEX.BelneLio
{
    /// <summary>
    /// Represents an asymmetric key.
    /// </summary>
    public abstract class AsymmetricKey
    {
        /// <summary>
        /// Regenerates this key.
        /// </summary>
        /// <returns>Regenerated key.</returns>
        internal abstract AsymmetricKey Regenerate();

        /// <summary>
        /// Gets whether the key includes a public component.
        /// </summary>
        /// <returns><c>True</c> if the key includes a public component; otherwise, <c>false</c>.</returns>
        public abstract bool HasPublic();

        /// <summary>
        /// Gets whether the key includes a private component.
        /// </summary>
        /// <returns><c>True</c> if the key includes a private component; otherwise, <c>false</c>.</returns>
        public abstract bool HasPrivate();

        /// <summary>
        /// Gets the key type.
        /// </summary>
        /// <returns>Key type.</returns>
        public abstract AsymmetricKeyType Type { get; }

        internal abstract AlgorithmIdentifier GetPreferredSignatureAlgorithm();

        internal abstract byte[] Sign(byte[] data, AlgorithmIdentifier algorithm);

        internal abstract bool Verify(byte[] data, byte[] signature, AlgorithmIdentifier algorithm);

        internal abstract SubjectPublicKeyInfo ToSubjectPublicKeyInfo();

        /// <summary>
        /// Maps an X.509 SubjectPublicKeyInfo to a key with only the public part. Returns null when
        /// the key bits or curve parameters cannot be parsed, and throws for any algorithm other
        /// than RSA or EC.
        /// </summary>
        internal static AsymmetricKey FromSubjectPublicKeyInfo(SubjectPublicKeyInfo subjectPublicKeyInfo)
        {
            if (ObjectIdentifier.AreEqual(subjectPublicKeyInfo.Algorithm.Algorithm, PublicKeyAlgorithm.RsaEncryption))
            {
                // For RSA the bit string holds a DER-encoded RSAPublicKey (modulus and exponent),
                // so it is parsed as ASN.1 first.
                var rsaPublicKey = RsaPublicKey.FromAsn1(Any.ParseBytes(subjectPublicKeyInfo.SubjectPublicKey));
                if (rsaPublicKey == null)
                {
                    return null;
                }

                return new RsaKey
                {
                    Modulus = rsaPublicKey.Modulus,
                    PublicExponent = rsaPublicKey.Exponent
                };
            }
            else if (ObjectIdentifier.AreEqual(subjectPublicKeyInfo.Algorithm.Algorithm, PublicKeyAlgorithm.EcPublicKey))
            {
                // For EC the bit string is the raw point encoding, not DER, so it is wrapped in an
                // OctetString instead of being parsed.
                var ecPoint = ECPoint.FromAsn1(new OctetString(subjectPublicKeyInfo.SubjectPublicKey));
                if (ecPoint == null)
                {
                    return null;
                }

                // The curve comes from the algorithm parameters. Only a named curve is accepted,
                // so explicit or absent parameters give null.
                var ecParameters = ECParameters.FromAsn1(Any.ParseBytes(subjectPublicKeyInfo.Algorithm.Parameters));
                if (ecParameters == null || ecParameters.NamedCurve == null)
                {
                    return null;
                }

                return new EcdsaKey
                {
                    NamedCurve = ECNamedCurve.ToEnum(ecParameters.NamedCurve),
                    PublicKey = ecPoint.Value
                };
            }
            else
            {
                throw new Exception("Public key algorithm is not supported.");
            }
        }

        /// <summary>
        /// Creates a new key of the specified type.
        /// </summary>
        /// <param name="keyType">Key type.</param>
        /// <returns>Key.</returns>
        public static AsymmetricKey CreateKey(AsymmetricKeyType keyType)
        {
            switch (keyType)
            {
                case AsymmetricKeyType.Rsa:
                    return RsaCrypto.CreateKey();
                case AsymmetricKeyType.Ecdsa:
                    return EcdsaCrypto.CreateKey();
                // Any other value, including 0 (which is not a member), creates an RSA key.
                default:
                    return RsaCrypto.CreateKey();
            }
        }
    }
}
