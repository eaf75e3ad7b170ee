using System.Collections.Generic;

namespace VALMEBEX.BelneLio
{
    /// <summary>
    /// A strongly-typed collection of data channels.
    /// </summary>
    public class DataChannelCollection : Collection<DataChannel, DataChannelCollection>
    {
        /// <summary>
        /// Constructs a strongly-typed array of data channels from a list of data channels.
        /// </summary>
        /// <param name="list">The list of data channels.</param>
        /// <returns></returns>
        protected override DataChannel[] ArrayFromList(List<DataChannel> list)
        {
            return list.ToArray();
        }

        protected override DataChannelCollection CreateCollection()
        {
            return new DataChannelCollection();
        }
    }
}
