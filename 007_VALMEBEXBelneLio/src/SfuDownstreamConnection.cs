/*
 * Receiving side of an SFU connection. The media to receive is identified either by the remote
 * connection's info or by a remote media id, and that choice decides which offer message is built.
 * Shared initialization strips the send half from each stream's local direction. The WebSocket
 * request asks to receive only Opus and VP8. Video toggling from the metric monitor sets
 * RemoteVideoDisabled in the config.
 */
using System;

namespace VALMEBEX.BelneLio
{
    public class SfuDownstreamConnection : SfuConnection
    {
        private static readonly ILog _Log = Log.GetLogger(typeof(SfuDownstreamConnection));

        #region Properties

        public ConnectionInfo RemoteConnectionInfo { get; private set; }

        #endregion

        #region Constructors

        internal SfuDownstreamConnection(
            object sharedLock,
            string applicationId,
            string channelId,
            string userId,
            string deviceId,
            string clientId,
            Function1<Message, Future<Message>> send,
            ConnectionInfo remoteConnectionInfo,
            AudioStream audioStream,
            VideoStream videoStream,
            DataStream dataStream,
            bool useWebSocketsForMedia,
            string connectionId)
            : base(sharedLock, connectionId, applicationId, channelId, userId, deviceId, clientId, send, audioStream, videoStream, dataStream, null, useWebSocketsForMedia)
        {
            RemoteConnectionInfo = remoteConnectionInfo;

            // Copies the remote connection id and the remote side's mute states onto the local
            // streams. With null info, none of these are set.
            if (remoteConnectionInfo != null)
            {
                RemoteConnectionId = remoteConnectionInfo.Id;
                if (audioStream != null)
                {
                    audioStream.RemoteMuted = remoteConnectionInfo.LocalAudioMuted;
                }
                if (videoStream != null)
                {
                    videoStream.RemoteMuted = remoteConnectionInfo.LocalVideoMuted;
                }
            }

            Initialize(audioStream, videoStream, dataStream);
        }

        internal SfuDownstreamConnection(
            object sharedLock,
            string applicationId,
            string channelId,
            string userId,
            string deviceId,
            string clientId,
            Function1<Message, Future<Message>> send,
            string remoteMediaId,
            AudioStream audioStream,
            VideoStream videoStream,
            DataStream dataStream,
            bool useWebSocketsForMedia,
            string connectionId)
            : base(sharedLock, connectionId, applicationId, channelId, userId, deviceId, clientId, send, audioStream, videoStream, dataStream, null, useWebSocketsForMedia)
        {
            RemoteMediaId = remoteMediaId;

            Initialize(audioStream, videoStream, dataStream);
        }

        private void Initialize(
            AudioStream audioStream,
            VideoStream videoStream,
            DataStream dataStream)
        {
            // A downstream connection publishes no media of its own, so MediaId is cleared.
            MediaId = null;

            if (audioStream != null)
            {
                // Only the send half is removed: SendReceive becomes ReceiveOnly and SendOnly
                // becomes Inactive. ReceiveOnly and Inactive stay as they are.
                if (audioStream.LocalDirection == StreamDirection.SendReceive)
                {
                    audioStream.LocalDirection = StreamDirection.ReceiveOnly;
                }
                else if (audioStream.LocalDirection == StreamDirection.SendOnly)
                {
                    audioStream.LocalDirection = StreamDirection.Inactive;
                }
            }
            if (videoStream != null)
            {
                if (videoStream.LocalDirection == StreamDirection.SendReceive)
                {
                    videoStream.LocalDirection = StreamDirection.ReceiveOnly;
                }
                else if (videoStream.LocalDirection == StreamDirection.SendOnly)
                {
                    videoStream.LocalDirection = StreamDirection.Inactive;
                }
            }
        }

        #endregion

        #region Methods

        protected override Message DoCreateOfferMessage(SessionDescription offer)
        {
            // Connection info takes precedence over the media id. With neither, null is returned.
            if (RemoteConnectionInfo != null)
            {
                return Message.CreateSfuOfferMessage(Tag, offer.ToJson(), RemoteConnectionInfo.UserId, RemoteConnectionInfo.DeviceId, RemoteConnectionInfo.ClientId, RemoteConnectionInfo.Id);
            }
            else if (RemoteMediaId != null)
            {
                return Message.CreateSfuOfferMessage(Tag, offer.ToJson(), RemoteMediaId);
            }
            return null;
        }

        protected override Message DoCreateUseWebSocketServiceMessage()
        {
            var info = RemoteConnectionInfo;
            // Without remote info, a fresh info object is built with an empty entry for each media
            // kind this connection has.
            if (info == null)
            {
                info = new ConnectionInfo();
                if (HasAudio)
                {
                    info.AudioStream = new MediaStreamInfo();
                }
                if (HasVideo)
                {
                    info.VideoStream = new MediaStreamInfo();
                }
            }
            if (info.AudioStream != null)
            {
                // Audio is received as Opus at 48000 Hz with 2 channels. Send formats are cleared
                // because this side does not send.
                var codecs = new[] { new FormatInfo(AudioFormat.OpusName, 48000, 2) };
                info.AudioStream.SendFormats = null;
                info.AudioStream.ReceiveFormats = codecs;
            }
            if (info.VideoStream != null)
            {
                // Video is received as VP8 with a 90000 Hz clock.
                var codecs = new[] { new FormatInfo(VideoFormat.Vp8Name, 90000) };
                info.VideoStream.SendFormats = null;
                info.VideoStream.ReceiveFormats = codecs;
            }
            return Message.CreateUseWebSocketForSfuDownstreamMessage(Id, ApplicationId, UserId, DeviceId, ClientId, ChannelId, HasAudio, HasVideo, info, RemoteMediaId);
        }

        protected override bool IsMediaDirectionAllowed(string direction)
        {
            // A direction is allowed only if sending is disabled in it.
            return StreamDirectionHelper.IsSendDisabled(direction);
        }

        protected override void DisableVideo(ConnectionConfig config)
        {
            // Turns off the video received from the server.
            config.RemoteVideoDisabled = true;
        }

        protected override void EnableVideo(ConnectionConfig config)
        {
            config.RemoteVideoDisabled = false;
        }
        #endregion
    }
}
