namespace VALMEBEX.BelneLio
{
    /// <summary>
    /// Whether a codec encodes (sends) or decodes (receives).
    /// </summary>
    public enum CodecType
    {
        /// <summary>An encoder.</summary>
        Encode = 1,
        /// <summary>A decoder.</summary>
        Decode = 2
    }
}
