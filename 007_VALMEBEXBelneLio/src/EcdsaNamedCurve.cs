namespace VALMEBEX.BelneLio
{
    /// <summary>
    /// The NIST curves an ECDSA key can be on (secp256r1, secp384r1, secp521r1).
    /// </summary>
    public enum EcdsaNamedCurve
    {
        /// <summary>
        /// Values start at 1; GetPreferredSignatureAlgorithm treats any unlisted value like P256.
        /// </summary>
        P256 = 1,
        P384 = 2,
        P521 = 3
    }
}
