/*
 * Holds an ECDSA key on a named curve as raw byte arrays and passes the asymmetric-key operations
 * to EcdsaCrypto. Signing needs the private scalar and verifying needs the public point, and each
 * throws when its half is missing. The curve also sets the default signature hash and, together
 * with the public point, builds the SubjectPublicKeyInfo.
 */
using System;
using VALMEBEX.BelneLio.BouncyCastle;
using VALMEBEX.BelneLio.X509;

namespace VALMEBEX.BelneLio
{
    /// <summary>
    /// An ECDSA key on a named curve: the public point (X then Y, without the 0x04 prefix) and, for a private key, the scalar.
    /// </summary>
    public class EcdsaKey : AsymmetricKey
    {
        public EcdsaNamedCurve NamedCurve { get; set; }

        public byte[] PublicKey { get; set; }

        public byte[] PrivateKey { get; set; }

        public override AsymmetricKeyType Type
        {
            get { return AsymmetricKeyType.Ecdsa; }
        }

        /// <summary>
        /// Presence is only a null check, so an empty array still counts as present. The same holds
        /// for HasPrivate.
        /// </summary>
        public override bool HasPublic()
        {
            return PublicKey != null;
        }

        public override bool HasPrivate()
        {
            return PrivateKey != null;
        }

        /// <summary>
        /// Makes a new key on the same curve and does not reuse this key's bytes.
        /// </summary>
        internal override AsymmetricKey Regenerate()
        {
            return EcdsaCrypto.CreateKey(NamedCurve);
        }

        internal override AlgorithmIdentifier GetPreferredSignatureAlgorithm()
        {
            // The hash size follows the curve size: P384 gives SHA-384 and P521 gives SHA-512.
            // P256, or any other value, falls back to SHA-256.
            switch (NamedCurve)
            {
                case EcdsaNamedCurve.P384:
                    return AlgorithmIdentifier.EcdsaWithSha384;
                case EcdsaNamedCurve.P521:
                    return AlgorithmIdentifier.EcdsaWithSha512;
                default:
                    return AlgorithmIdentifier.EcdsaWithSha256;
            }
        }

        internal override byte[] Sign(byte[] data, AlgorithmIdentifier algorithm)
        {
            if (!HasPrivate())
            {
                throw new Exception("Key is missing private information.");
            }
            return EcdsaCrypto.Sign(this, data, algorithm);
        }

        internal override bool Verify(byte[] data, byte[] signature, AlgorithmIdentifier algorithm)
        {
            if (!HasPublic())
            {
                throw new Exception("Key is missing public information.");
            }
            return EcdsaCrypto.Verify(this, data, signature, algorithm);
        }

        internal override SubjectPublicKeyInfo ToSubjectPublicKeyInfo()
        {
            // The curve is written as EC parameters naming the curve, and the public point is
            // stored in the compressed form that ECPoint.Compress returns.
            return new SubjectPublicKeyInfo
            {
                Algorithm = AlgorithmIdentifier.GetEcdsa(new ECParameters(ECNamedCurve.FromEnum(NamedCurve))),
                SubjectPublicKey = new ECPoint(PublicKey).Compress()
            };
        }
    }
}
