namespace VALMEBEX.BelneLio.Sdp
{
    /// <summary>
    /// Specifies the network type.
    /// </summary>
    public static class NetworkType
    {
        /// <summary>
        /// Internet network type.
        /// </summary>
        public static string Internet
        {
            // Origin uses this token for every origin it builds.
            get { return "IN"; }
        }
    }
}
