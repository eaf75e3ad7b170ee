/*
 * Creates the MCU, peer, and SFU upstream and downstream connection objects, passing the shared
 * lock, identifiers, send function and media streams straight to their constructors. Every method
 * is virtual, so a subclass can return other instances. Shorter overloads fill the remaining
 * constructor arguments with defaults: false for WebSocket media and null for the connection id.
 */
namespace VALMEBEX.BelneLio
{
    /// <summary>
    /// Holds no state: each call returns a new object and nothing is cached.
    /// </summary>
    internal class ConnectionFactory
    {
        /// <summary>
        /// The MCU connection gets the given media id and no WebSocket or connection id arguments.
        /// </summary>
        public virtual McuConnection CreateMcuConnection(object sharedLock, string applicationId, string channelId, string userId, string deviceId, string clientId, Function1<Message, Future<Message>> send, AudioStream audioStream, VideoStream videoStream, DataStream dataStream, string mediaId)
        {
            return new McuConnection(sharedLock, applicationId, channelId, userId, deviceId, clientId, send, audioStream, videoStream, dataStream, mediaId);
        }

        /// <summary>
        /// Builds a peer connection toward a remote client described by its ClientInfo.
        /// </summary>
        public virtual PeerConnection CreatePeerConnection(object sharedLock, string applicationId, string channelId, string userId, string deviceId, string clientId, Function1<Message, Future<Message>> send, ClientInfo remoteClientInfo, AudioStream audioStream, VideoStream videoStream, DataStream dataStream)
        {
            return new PeerConnection(sharedLock, applicationId, channelId, userId, deviceId, clientId, send, remoteClientInfo, audioStream, videoStream, dataStream);
        }

        /// <summary>
        /// Builds a peer connection from a received offer instead of remote client info; the two
        /// overloads differ only in that argument.
        /// </summary>
        public virtual PeerConnection CreatePeerConnection(object sharedLock, string applicationId, string channelId, string userId, string deviceId, string clientId, Function1<Message, Future<Message>> send, PeerConnectionOffer peerConnectionOffer, AudioStream audioStream, VideoStream videoStream, DataStream dataStream)
        {
            return new PeerConnection(sharedLock, applicationId, channelId, userId, deviceId, clientId, send, peerConnectionOffer, audioStream, videoStream, dataStream);
        }

        /// <summary>
        /// Passes false for WebSocket media and null for the connection id.
        /// </summary>
        public virtual SfuUpstreamConnection CreateSfuUpstreamConnection(object sharedLock, string applicationId, string channelId, string userId, string deviceId, string clientId, Function1<Message, Future<Message>> send, AudioStream audioStream, VideoStream videoStream, DataStream dataStream, string mediaId)
        {
            return new SfuUpstreamConnection(sharedLock, applicationId, channelId, userId, deviceId, clientId, send, audioStream, videoStream, dataStream, mediaId, false, null);
        }

        /// <summary>
        /// Uses the caller's WebSocket choice, but the connection id is still null.
        /// </summary>
        public virtual SfuUpstreamConnection CreateSfuUpstreamConnection(object sharedLock, string applicationId, string channelId, string userId, string deviceId, string clientId, Function1<Message, Future<Message>> send, AudioStream audioStream, VideoStream videoStream, DataStream dataStream, string mediaId, bool useWebSocketsForMedia)
        {
            return new SfuUpstreamConnection(sharedLock, applicationId, channelId, userId, deviceId, clientId, send, audioStream, videoStream, dataStream, mediaId, useWebSocketsForMedia, null);
        }

        /// <summary>
        /// This is the full form: every argument reaches the constructor unchanged.
        /// </summary>
        public virtual SfuUpstreamConnection CreateSfuUpstreamConnection(object sharedLock, string applicationId, string channelId, string userId, string deviceId, string clientId, Function1<Message, Future<Message>> send, AudioStream audioStream, VideoStream videoStream, DataStream dataStream, string mediaId, bool useWebSocketsForMedia, string connectionId)
        {
            return new SfuUpstreamConnection(sharedLock, applicationId, channelId, userId, deviceId, clientId, send, audioStream, videoStream, dataStream, mediaId, useWebSocketsForMedia, connectionId);
        }

        /// <summary>
        /// Targets the remote side through its ConnectionInfo, with the connection id left null.
        /// </summary>
        public virtual SfuDownstreamConnection CreateSfuDownstreamConnection(object sharedLock, string applicationId, string channelId, string userId, string deviceId, string clientId, Function1<Message, Future<Message>> send, ConnectionInfo remoteConnectionInfo, AudioStream audioStream, VideoStream videoStream, DataStream dataStream, bool useWebSocketsForMedia)
        {
            // The cast gives the null a string type, so the call binds to the same constructor
            // that the connection-id overload below uses.
            return new SfuDownstreamConnection(sharedLock, applicationId, channelId, userId, deviceId, clientId, send, remoteConnectionInfo, audioStream, videoStream, dataStream, useWebSocketsForMedia, (string)null);
        }

        public virtual SfuDownstreamConnection CreateSfuDownstreamConnection(object sharedLock, string applicationId, string channelId, string userId, string deviceId, string clientId, Function1<Message, Future<Message>> send, ConnectionInfo remoteConnectionInfo, AudioStream audioStream, VideoStream videoStream, DataStream dataStream, bool useWebSocketsForMedia, string connectionId)
        {
            return new SfuDownstreamConnection(sharedLock, applicationId, channelId, userId, deviceId, clientId, send, remoteConnectionInfo, audioStream, videoStream, dataStream, useWebSocketsForMedia, connectionId);
        }

        /// <summary>
        /// Targets the remote side by its media id string rather than by a ConnectionInfo.
        /// </summary>
        public virtual SfuDownstreamConnection CreateSfuDownstreamConnection(object sharedLock, string applicationId, string channelId, string userId, string deviceId, string clientId, Function1<Message, Future<Message>> send, string remoteMediaId, AudioStream audioStream, VideoStream videoStream, DataStream dataStream, bool useWebSocketsForMedia)
        {
            // The same null cast binds this call to the media-id constructor that takes a
            // connection id.
            return new SfuDownstreamConnection(sharedLock, applicationId, channelId, userId, deviceId, clientId, send, remoteMediaId, audioStream, videoStream, dataStream, useWebSocketsForMedia, (string)null);
        }

        /// <summary>
        /// This is the full media-id form with an explicit connection id.
        /// </summary>
        public virtual SfuDownstreamConnection CreateSfuDownstreamConnection(object sharedLock, string applicationId, string channelId, string userId, string deviceId, string clientId, Function1<Message, Future<Message>> send, string remoteMediaId, AudioStream audioStream, VideoStream videoStream, DataStream dataStream, bool useWebSocketsForMedia, string connectionId)
        {
            return new SfuDownstreamConnection(sharedLock, applicationId, channelId, userId, deviceId, clientId, send, remoteMediaId, audioStream, videoStream, dataStream, useWebSocketsForMedia, connectionId);
        }
    }
}
