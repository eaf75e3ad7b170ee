/*
 * Creates RSA key pairs with BouncyCastle and makes or checks PKCS #1 v1.5 digest signatures. Keys
 * travel as an RsaKey made of unsigned big-endian byte arrays. CreateKey exports every CRT
 * component of a generated key. Sign rebuilds a private CRT key from those arrays, while Verify
 * builds a public key from only the modulus and the public exponent. Both choose the hash from the
 * OID of the given algorithm identifier through GetDigest, so signing and verifying must be given
 * the same algorithm.
 */
using System;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Digests;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.Security;
using VALMEBEX.BelneLio.X509;

namespace VALMEBEX.BelneLio.BouncyCastle
{
    /// <summary>
    /// RSA key generation and PKCS #1 v1.5 signatures through BouncyCastle.
    /// </summary>
    public static class RsaCrypto
    {
        private const int DefaultKeySize = 2048;

        /// <summary>
        /// Generates a 2048-bit RSA key with public exponent 65537.
        /// </summary>
        public static RsaKey CreateKey()
        {
            var generator = new RsaKeyPairGenerator();
            // The last argument, 100, is the certainty used by the primality tests when searching
            // for p and q. The public exponent is always 65537.
            generator.Init(new RsaKeyGenerationParameters(BigInteger.ValueOf(65537), new SecureRandom(), DefaultKeySize, 100));
            var pair = generator.GenerateKeyPair();
            // The cast holds because the BouncyCastle RSA generator returns a private key with CRT
            // parameters. CreateKey needs that form to fill every RsaKey field.
            var key = (RsaPrivateCrtKeyParameters)pair.Private;
            return new RsaKey
            {
                Modulus = key.Modulus.ToByteArrayUnsigned(),
                PublicExponent = key.PublicExponent.ToByteArrayUnsigned(),
                PrivateExponent = key.Exponent.ToByteArrayUnsigned(),
                Prime1 = key.P.ToByteArrayUnsigned(),
                Prime2 = key.Q.ToByteArrayUnsigned(),
                Exponent1 = key.DP.ToByteArrayUnsigned(),
                Exponent2 = key.DQ.ToByteArrayUnsigned(),
                Coefficient = key.QInv.ToByteArrayUnsigned()
            };
        }

        internal static byte[] Sign(RsaKey key, byte[] data, AlgorithmIdentifier algorithm)
        {
            // RsaDigestSigner hashes the data and wraps the hash in a DigestInfo carrying the
            // digest's OID before the RSA operation. The result is a PKCS #1 v1.5 signature as
            // long as the modulus.
            var signer = new RsaDigestSigner(GetDigest(algorithm));
            signer.Init(true, GetPrivateKeyParameters(key));
            // The whole array is hashed in one pass. An empty array is signed as the empty
            // message.
            signer.BlockUpdate(data, 0, data.Length);
            return signer.GenerateSignature();
        }

        internal static bool Verify(RsaKey key, byte[] data, byte[] signature, AlgorithmIdentifier algorithm)
        {
            var signer = new RsaDigestSigner(GetDigest(algorithm));
            // Only the public parts of the key are read here, so an RsaKey with just Modulus and
            // PublicExponent set is enough to verify.
            signer.Init(false, new RsaKeyParameters(false, new BigInteger(1, key.Modulus), new BigInteger(1, key.PublicExponent)));
            signer.BlockUpdate(data, 0, data.Length);
            return signer.VerifySignature(signature);
        }

        private static RsaPrivateCrtKeyParameters GetPrivateKeyParameters(RsaKey key)
        {
            // BigInteger(1, bytes) reads each array as a positive big-endian number, which
            // reverses ToByteArrayUnsigned in CreateKey. Every one of the eight fields must be set
            // for signing.
            return new RsaPrivateCrtKeyParameters(
                new BigInteger(1, key.Modulus),
                new BigInteger(1, key.PublicExponent),
                new BigInteger(1, key.PrivateExponent),
                new BigInteger(1, key.Prime1),
                new BigInteger(1, key.Prime2),
                new BigInteger(1, key.Exponent1),
                new BigInteger(1, key.Exponent2),
                new BigInteger(1, key.Coefficient));
        }

        private static IDigest GetDigest(AlgorithmIdentifier algorithm)
        {
            // A null identifier becomes a null OID here instead of being dereferenced.
            var oid = algorithm == null ? null : algorithm.Algorithm;
            if (Asn1.ObjectIdentifier.AreEqual(oid, SignatureAlgorithm.Sha256WithRsaEncryption))
            {
                return new Sha256Digest();
            }
            if (Asn1.ObjectIdentifier.AreEqual(oid, SignatureAlgorithm.Sha384WithRsaEncryption))
            {
                return new Sha384Digest();
            }
            if (Asn1.ObjectIdentifier.AreEqual(oid, SignatureAlgorithm.Sha512WithRsaEncryption))
            {
                return new Sha512Digest();
            }
            if (Asn1.ObjectIdentifier.AreEqual(oid, SignatureAlgorithm.Sha1WithRsaEncryption))
            {
                return new Sha1Digest();
            }
            if (Asn1.ObjectIdentifier.AreEqual(oid, SignatureAlgorithm.Md5WithRsaEncryption))
            {
                return new MD5Digest();
            }
            // Any OID not listed above ends here, so callers get an exception instead of a
            // signature made with an unexpected hash.
            throw new Exception("Signature algorithm is not supported for RSA.");
        }
    }
}
