/*
 * Generates ECDSA keys on P-256, P-384 or P-521 and signs and verifies with them through
 * BouncyCastle. Keys are held as raw bytes: the public key is the uncompressed point without its
 * prefix byte, and the private key is the scalar as unsigned bytes padded to the field size. Each
 * operation rebuilds the BouncyCastle parameters from those bytes and the curve OID. Sign and
 * Verify pick the hash from the signature algorithm identifier, and signatures travel as a DER
 * sequence of the two integers r and s.
 */
using System;
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Asn1.Sec;
using Org.BouncyCastle.Asn1.X9;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Digests;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.Utilities;
using VALMEBEX.BelneLio.X509;

namespace VALMEBEX.BelneLio.BouncyCastle
{
    /// <summary>
    /// ECDSA key generation and signatures on the NIST named curves through BouncyCastle.
    /// </summary>
    public static class EcdsaCrypto
    {
        /// <summary>
        /// Generates a key on P-256.
        /// </summary>
        public static EcdsaKey CreateKey()
        {
            return CreateKey(EcdsaNamedCurve.P256);
        }

        /// <summary>
        /// Generates a key on the given curve.
        /// </summary>
        public static EcdsaKey CreateKey(EcdsaNamedCurve namedCurve)
        {
            var oid = GetCurveOid(namedCurve);
            var generator = new ECKeyPairGenerator("ECDSA");
            generator.Init(new ECKeyGenerationParameters(oid, new SecureRandom()));
            var pair = generator.GenerateKeyPair();
            var privateKey = (ECPrivateKeyParameters)pair.Private;
            var publicKey = (ECPublicKeyParameters)pair.Public;

            // uncompressed point without its 0x04 prefix
            var encoded = publicKey.Q.GetEncoded(false);
            // On P-256 the encoding is 65 bytes (0x04, then 32 bytes of X and 32 of Y), so the
            // stored point is 64 bytes.
            var point = new byte[encoded.Length - 1];
            System.Array.Copy(encoded, 1, point, 0, point.Length);

            // The private scalar is left-padded to the field size, so a small D still gives a
            // fixed length, for example 66 bytes on P-521.
            return new EcdsaKey
            {
                NamedCurve = namedCurve,
                PublicKey = point,
                PrivateKey = BigIntegers.AsUnsignedByteArray(GetFieldSize(privateKey.Parameters), privateKey.D)
            };
        }

        /// <summary>
        /// Gets the BouncyCastle private key parameters of a key (used by the DTLS adapters).
        /// </summary>
        public static ECPrivateKeyParameters GetPrivateKeyParameters(EcdsaKey key)
        {
            // The sign argument of 1 reads the stored bytes as a positive magnitude, so a first
            // byte of 0x80 or above does not make the scalar negative.
            return new ECPrivateKeyParameters("EC", new BigInteger(1, key.PrivateKey), GetCurveOid(key.NamedCurve));
        }

        internal static byte[] Sign(EcdsaKey key, byte[] data, AlgorithmIdentifier algorithm)
        {
            var digest = GetDigest(algorithm);
            // The k calculator gets its own digest instance because it runs HMAC internally to
            // derive a deterministic nonce, and sharing the hashing digest would mix their states.
            var signer = new ECDsaSigner(new HMacDsaKCalculator(GetDigest(algorithm)));
            signer.Init(true, GetPrivateKeyParameters(key));
            // The signer takes the message hash, not the message, and returns r and s in that
            // order.
            var rs = signer.GenerateSignature(Hash(digest, data));
            return new DerSequence(new DerInteger(rs[0]), new DerInteger(rs[1])).GetDerEncoded();
        }

        internal static bool Verify(EcdsaKey key, byte[] data, byte[] signature, AlgorithmIdentifier algorithm)
        {
            var oid = GetCurveOid(key.NamedCurve);
            var curve = SecNamedCurves.GetByOid(oid);
            var encoded = new byte[key.PublicKey.Length + 1];
            // Restores the 0x04 uncompressed-point prefix that CreateKey removed, so DecodePoint
            // can parse the stored X and Y.
            encoded[0] = 0x04;
            System.Array.Copy(key.PublicKey, 0, encoded, 1, key.PublicKey.Length);
            var publicKey = new ECPublicKeyParameters("EC", curve.Curve.DecodePoint(encoded), oid);

            Asn1Sequence sequence;
            try
            {
                sequence = Asn1Sequence.GetInstance(signature);
            }
            catch (Exception)
            {
                // Malformed DER counts as a failed check instead of throwing.
                return false;
            }
            // Only a sequence of exactly two elements, r and s, is accepted.
            if (sequence == null || sequence.Count != 2)
            {
                return false;
            }

            var digest = GetDigest(algorithm);
            var signer = new ECDsaSigner();
            signer.Init(false, publicKey);
            // PositiveValue reads r and s as unsigned values.
            return signer.VerifySignature(Hash(digest, data), DerInteger.GetInstance(sequence[0]).PositiveValue, DerInteger.GetInstance(sequence[1]).PositiveValue);
        }

        private static DerObjectIdentifier GetCurveOid(EcdsaNamedCurve namedCurve)
        {
            switch (namedCurve)
            {
                case EcdsaNamedCurve.P256:
                    return SecObjectIdentifiers.SecP256r1;
                case EcdsaNamedCurve.P384:
                    return SecObjectIdentifiers.SecP384r1;
                case EcdsaNamedCurve.P521:
                    return SecObjectIdentifiers.SecP521r1;
            }
            // A curve value outside the three cases throws, which makes CreateKey, Sign and Verify
            // throw for it too.
            throw new Exception("Unsupported named curve.");
        }

        private static int GetFieldSize(ECDomainParameters parameters)
        {
            // Rounds the field size in bits up to whole bytes: 256 gives 32, 384 gives 48 and 521
            // gives 66.
            return (parameters.Curve.FieldSize + 7) / 8;
        }

        private static byte[] Hash(IDigest digest, byte[] data)
        {
            var hash = new byte[digest.GetDigestSize()];
            digest.BlockUpdate(data, 0, data.Length);
            digest.DoFinal(hash, 0);
            return hash;
        }

        private static IDigest GetDigest(AlgorithmIdentifier algorithm)
        {
            var oid = algorithm == null ? null : algorithm.Algorithm;
            if (Asn1.ObjectIdentifier.AreEqual(oid, SignatureAlgorithm.EcdsaWithSha256))
            {
                return new Sha256Digest();
            }
            if (Asn1.ObjectIdentifier.AreEqual(oid, SignatureAlgorithm.EcdsaWithSha384))
            {
                return new Sha384Digest();
            }
            if (Asn1.ObjectIdentifier.AreEqual(oid, SignatureAlgorithm.EcdsaWithSha512))
            {
                return new Sha512Digest();
            }
            if (Asn1.ObjectIdentifier.AreEqual(oid, SignatureAlgorithm.EcdsaWithSha224))
            {
                return new Sha224Digest();
            }
            if (Asn1.ObjectIdentifier.AreEqual(oid, SignatureAlgorithm.EcdsaWithSha1))
            {
                return new Sha1Digest();
            }
            // An algorithm outside the five ECDSA hashes throws, so Verify throws rather than
            // returning false for it.
            throw new Exception("Signature algorithm is not supported for ECDSA.");
        }
    }
}
