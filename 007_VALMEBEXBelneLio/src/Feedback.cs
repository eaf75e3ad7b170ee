namespace VALMEBEX.BelneLio
{
    /// <summary>
    /// A feedback on a media description.
    /// </summary>
    public class Feedback
    {
        private string _Type;
        private string _Parameter;

        /// <summary>
        /// The feedback type.
        /// </summary>
        public string Type => _Type;

        /// <summary>
        /// The feedback parameter.
        /// </summary>
        public string Parameter => _Parameter;

        /// <summary>
        /// Constructs an instance-based feedback.
        /// </summary>
        public Feedback(string type, string parameter)
        {
            _Type = type;
            _Parameter = parameter;
        }
    }
}
