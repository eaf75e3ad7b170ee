using System.Collections.Generic;

namespace VALMEBEX.BelneLio
{
    /// <summary>
    /// Tracker to ensure that old messages are not processed. 
    /// 
    /// For instance, if two answers come in quickly and the first one takes longer to process,
    /// the first answer will be discarded.
    /// </summary>
    internal class LateDiscardContext
    {
        private readonly Dictionary<string, long> _LastMessageTimestamps = new Dictionary<string, long>();
        private readonly object _Lock = new object();

        /// <summary>
        /// Returns whether the message should be processed or ignored.
        /// </summary>
        /// <param name="key">The message key to check.</param>
        /// <param name="timestamp">The timestamp to test against the message key.</param>
        /// <returns>Whether the message should be processed or ignored.</returns>
        public bool ShouldDiscardMessage(string key, long timestamp)
        {
            lock (_Lock)
            {
                // Only strictly older timestamps are discarded. For example, after 200 has been
                // seen, 150 is discarded, while 200 and 250 are processed and stored.
                if (_LastMessageTimestamps.ContainsKey(key) && _LastMessageTimestamps[key] > timestamp)
                {
                    return true;
                }

                _LastMessageTimestamps[key] = timestamp;
                return false;
            }
        }
    }
}
