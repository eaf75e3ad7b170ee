namespace VALMEBEX.BelneLio
{
    /// <summary>
    /// The kind of an asymmetric key.
    /// </summary>
    public enum AsymmetricKeyType
    {
        /// <summary>
        /// Values start at 1, so default(AsymmetricKeyType) is 0 and matches no member.
        /// </summary>
        Rsa = 1,
        Ecdsa = 2
    }
}
