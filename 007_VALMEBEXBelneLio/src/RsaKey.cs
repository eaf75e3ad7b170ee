/*
 * Holds an RSA key as byte-array components and routes signing, verifying and key creation to
 * RsaCrypto. HasPublic and HasPrivate decide which operations the key may do: Sign needs
 * HasPrivate and Verify needs HasPublic, and each throws before reaching RsaCrypto if the check
 * fails.
 */
using System;
using VALMEBEX.BelneLio.BouncyCastle;
using VALMEBEX.BelneLio.X509;

namespace VALMEBEX.BelneLio
{
    /// <summary>
    /// An RSA key: the public modulus and exponent and, for a private key, the CRT components (big-endian unsigned bytes).
    /// </summary>
    public class RsaKey : AsymmetricKey
    {
        public byte[] Modulus { get; set; }

        public byte[] PublicExponent { get; set; }

        public byte[] PrivateExponent { get; set; }

        public byte[] Prime1 { get; set; }

        public byte[] Prime2 { get; set; }

        public byte[] Exponent1 { get; set; }

        public byte[] Exponent2 { get; set; }

        public byte[] Coefficient { get; set; }

        public override AsymmetricKeyType Type
        {
            get { return AsymmetricKeyType.Rsa; }
        }

        public override bool HasPublic()
        {
            return Modulus != null && PublicExponent != null;
        }

        public override bool HasPrivate()
        {
            // HasPrivate also requires the public half, so a key with all six private parts but no
            // modulus still counts as not private.
            return HasPublic() && PrivateExponent != null && Prime1 != null && Prime2 != null && Exponent1 != null && Exponent2 != null && Coefficient != null;
        }

        internal override AsymmetricKey Regenerate()
        {
            // This key's own values are ignored; the result is a new key from RsaCrypto.CreateKey.
            return RsaCrypto.CreateKey();
        }

        internal override AlgorithmIdentifier GetPreferredSignatureAlgorithm()
        {
            return AlgorithmIdentifier.Sha256WithRsaEncryption;
        }

        internal override byte[] Sign(byte[] data, AlgorithmIdentifier algorithm)
        {
            if (!HasPrivate())
            {
                throw new Exception("Key is missing private information.");
            }
            return RsaCrypto.Sign(this, data, algorithm);
        }

        internal override bool Verify(byte[] data, byte[] signature, AlgorithmIdentifier algorithm)
        {
            if (!HasPublic())
            {
                throw new Exception("Key is missing public information.");
            }
            return RsaCrypto.Verify(this, data, signature, algorithm);
        }

        internal override SubjectPublicKeyInfo ToSubjectPublicKeyInfo()
        {
            // Only Modulus and PublicExponent are encoded, as an RsaPublicKey, so no private
            // component reaches the SubjectPublicKeyInfo.
            return new SubjectPublicKeyInfo
            {
                Algorithm = AlgorithmIdentifier.GetRsa(),
                SubjectPublicKey = new RsaPublicKey(Modulus, PublicExponent).ToAsn1().GetBytes()
            };
        }
    }
}
