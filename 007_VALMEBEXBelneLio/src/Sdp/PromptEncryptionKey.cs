namespace VALMEBEX.BelneLio.Sdp
{
    /// <summary>
    /// Indicates a prompt for encryption method.
    /// </summary>
    public class PromptEncryptionKey : EncryptionKey
    {
        /// <summary>
        /// Gets the method and value as a string for the encryption key.
        /// </summary>
        /// <returns>The string method and value.</returns>
        internal override string GetMethodAndValue()
        {
            // The prompt method carries no key value, so only the method name is emitted.
            return "prompt";
        }
    }
}
