namespace VALMEBEX.BelneLio
{
    /// <summary>
    /// A sink output (a device or target a sink can render to).
    /// </summary>
    public class SinkOutput
    {
        /// <summary>
        /// Gets the identifier.
        /// </summary>
        public string Id { get; private set; }

        /// <summary>
        /// Gets the display name.
        /// </summary>
        public string Name { get; private set; }

        /// <summary>
        /// Creates a new instance.
        /// </summary>
        /// <param name="id">The identifier.</param>
        /// <param name="name">The display name.</param>
        public SinkOutput(string id, string name)
        {
            Id = id;
            Name = name;
        }

        /// <summary>
        /// Returns the name (or the identifier when there is no name).
        /// </summary>
        public override string ToString()
        {
            // Falls back to the ID only when Name is null. An empty name is not null, so it is
            // returned as it is.
            return Name ?? Id;
        }
    }
}
