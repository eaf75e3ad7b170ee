using System;

namespace VALMEBEX.BelneLio
{
    /// <summary>
    /// Just a wrapper around Message. We could literally return the message itself, but for the time being we will
    /// go this route to allow ourselves to add other relevant members to the arguments class in the future if necessary.
    /// </summary>
    public class DataChannelReceiveArgs
    {
        /// <summary>
        /// The string.
        /// </summary>
        public String DataString { get; set; }

        /// <summary>
        /// The bytes.
        /// </summary>
        public DataBuffer DataBytes { get; set; }
        
        private object _RemoteConnectionInfo;

        internal void SetRemoteConnectionInfo(object remoteConnectionInfo)
        {
            _RemoteConnectionInfo = remoteConnectionInfo;
        }

        internal DataMessage DataMessage { get; set; }

        /// <summary>
        /// Information about the remote connection.
        /// </summary>
        public ConnectionInfo RemoteConnectionInfo
        {
            get
            {
                return (ConnectionInfo)_RemoteConnectionInfo;
            }
        }
    }
}
