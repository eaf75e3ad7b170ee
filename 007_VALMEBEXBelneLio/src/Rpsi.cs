namespace VALMEBEX.BelneLio
{
    /// <summary>
    /// This class holds no state, so instances carry no data of their own.
    /// </summary>
    public class Rpsi
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="Rpsi"/> class.
        /// </summary>
        public Rpsi()
        {
        }
    }
}
