namespace VALMEBEX.BelneLio
{
    /// <summary>
    /// A source input (a device or track a source can capture from).
    /// </summary>
    public class SourceInput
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
        public SourceInput(string id, string name)
        {
            Id = id;
            Name = name;
        }

        /// <summary>
        /// Returns the name (or the identifier when there is no name).
        /// </summary>
        public override string ToString()
        {
            // Only a null Name falls back to Id; an empty Name is returned as it is.
            return Name ?? Id;
        }
    }
}
