namespace VALMEBEX.BelneLio.Sdp
{
    /// <summary>
    /// Specifies allowed values of orientation.
    /// </summary>
    public static class Orientation
    {
        /// <summary>
        /// Gets the portrait value.
        /// </summary>
        public static string Portrait
        {
            // Tokens for OrientationAttribute; that attribute accepts any string, so nothing
            // restricts it to these three.
            get { return "portrait"; }
        }

        /// <summary>
        /// Gets the landscape value.
        /// </summary>
        public static string Landscape
        {
            get { return "landscape"; }
        }

        /// <summary>
        /// Gets the seascape value.
        /// </summary>
        public static string Seascape
        {
            get { return "seascape"; }
        }
    }
}
