namespace VALMEBEX.BelneLio
{
    /// <summary>
    /// Represents a region within a video layout.
    /// </summary>
    public class VideoLayoutRegion
    {
        public VideoLayoutRegion(LayoutFrame frame, LayoutFrame bounds, string userId, string userAlias, string deviceId, string deviceAlias, string clientId, string clientTag, string[] clientRoles, string clientProtocol, string connectionId, string connectionTag, string connectionType)
        {
            Frame = frame;
            Bounds = bounds;
            UserId = userId;
            UserAlias = userAlias;
            DeviceId = deviceId;
            DeviceAlias = deviceAlias;
            ClientId = clientId;
            ClientTag = clientTag;
            ClientRoles = clientRoles;
            ClientProtocol = clientProtocol;
            ConnectionId = connectionId;
            ConnectionTag = connectionTag;
            ConnectionType = connectionType;
        }

        /// <summary>
        /// Gets the layout frame.
        /// </summary>
        public LayoutFrame Frame { get; private set; }

        /// <summary>
        /// Gets the layout frame bounds.
        /// </summary>
        public LayoutFrame Bounds { get; private set; }

        /// <summary>
        /// Gets the user ID.
        /// </summary>
        public string UserId { get; private set; }

        /// <summary>
        /// Gets the user alias.
        /// </summary>
        public string UserAlias { get; private set; }

        /// <summary>
        /// Gets the device ID.
        /// </summary>
        public string DeviceId { get; private set; }

        /// <summary>
        /// Gets the device alias.
        /// </summary>
        public string DeviceAlias { get; private set; }

        /// <summary>
        /// Gets the client ID.
        /// </summary>
        public string ClientId { get; private set; }

        /// <summary>
        /// Gets the client tag.
        /// </summary>
        public string ClientTag { get; private set; }

        /// <summary>
        /// Gets the client roles.
        /// </summary>
        public string[] ClientRoles { get; private set; }

        /// <summary>
        /// Gets the client protocol.
        /// </summary>
        public string ClientProtocol { get; private set; }

        /// <summary>
        /// Gets the connection ID.
        /// </summary>
        public string ConnectionId { get; private set; }

        /// <summary>
        /// Gets the connection tag.
        /// </summary>
        public string ConnectionTag { get; private set; }

        /// <summary>
        /// Gets the connection type.
        /// </summary>
        public string ConnectionType { get; private set; }
    }
}
