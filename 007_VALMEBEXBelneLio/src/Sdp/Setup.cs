namespace VALMEBEX.BelneLio.Sdp
{
    /// <summary>
    /// Specifies the setup attribute values.
    /// </summary>
    public static class Setup
    {
        /// <summary>
        /// ActPass value.
        /// </summary>
        public static string ActPass
        {
            // Role tokens for SetupAttribute, which stores any string and does not restrict itself
            // to these three.
            get { return "actpass"; }
        }

        /// <summary>
        /// Active value.
        /// </summary>
        public static string Active
        {
            get { return "active"; }
        }

        /// <summary>
        /// Passive value.
        /// </summary>
        public static string Passive
        {
            get { return "passive"; }
        }
    }
}
