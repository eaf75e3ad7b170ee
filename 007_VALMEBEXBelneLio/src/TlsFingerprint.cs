namespace VALMEBEX.BelneLio
{
    /// <summary>
    /// Represents a TLS fingerprint.
    /// </summary>
    public class TlsFingerprint : Fingerprint
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="TlsFingerprint"/> class.
        /// </summary>
        /// <param name="algorithm">The algorithm.</param>
        /// <param name="value">The value.</param>
        public TlsFingerprint(string algorithm, string value)
            : base(algorithm, value)
        {
        }
    }
}
