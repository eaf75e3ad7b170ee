/*
 * Sending side of an SFU connection. It strips the receive half from each stream's direction and
 * builds the offer message, including layout zone and priority when either is set. The WebSocket
 * request advertises Opus and VP8 as the send formats. Video toggling from the metric monitor sets
 * LocalVideoDisabled in the config.
 */
using System;

namespace VALMEBEX.BelneLio
{
    public class SfuUpstreamConnection : SfuConnection
    {
        #region Constructors

        internal SfuUpstreamConnection(
            object sharedLock,
            string applicationId,
            string channelId,
            string userId,
            string deviceId,
            string clientId,
            Function1<Message, Future<Message>> send,
            AudioStream audioStream,
            VideoStream videoStream,
            DataStream dataStream,
            string mediaId,
            bool useWebSocketsForMedia,
            string connectionId)
            : base(sharedLock, connectionId, applicationId, channelId, userId, deviceId, clientId, send, audioStream, videoStream, dataStream, mediaId, useWebSocketsForMedia)
        {
            if (audioStream != null)
            {
                // Only the receive half is removed: SendReceive becomes SendOnly and ReceiveOnly
                // becomes Inactive. SendOnly and Inactive stay as they are.
                if (audioStream.LocalDirection == StreamDirection.SendReceive)
                {
                    audioStream.LocalDirection = StreamDirection.SendOnly;
                }
                else if (audioStream.LocalDirection == StreamDirection.ReceiveOnly)
                {
                    audioStream.LocalDirection = StreamDirection.Inactive;
                }
            }
            if (videoStream != null)
            {
                if (videoStream.LocalDirection == StreamDirection.SendReceive)
                {
                    videoStream.LocalDirection = StreamDirection.SendOnly;
                }
                else if (videoStream.LocalDirection == StreamDirection.ReceiveOnly)
                {
                    videoStream.LocalDirection = StreamDirection.Inactive;
                }
            }
        }

        #endregion

        #region Methods

        protected override Message DoCreateOfferMessage(SessionDescription offer)
        {
            // The layout form is used if either the zone or the priority is set, even when the
            // other is null.
            if (LayoutZone != null || LayoutPriority != null)
            {
                return Message.CreateSfuOfferMessage(LayoutZone, LayoutPriority, Tag, offer.ToJson());
            }
            else
            {
                return Message.CreateSfuOfferMessage(Tag, offer.ToJson());
            }
        }

        protected override Message DoCreateUseWebSocketServiceMessage()
        {
            var info = this.Info;
            // Only the send formats are set (Opus 48000 Hz stereo, VP8 with a 90000 Hz clock).
            // Receive formats in the info are left as they are.
            if (info.AudioStream != null)
            {
                var codecs = new[] { new FormatInfo(AudioFormat.OpusName, 48000, 2) };
                info.AudioStream.SendFormats = codecs;
            }
            if (info.VideoStream != null)
            {
                var codecs = new[] { new FormatInfo(VideoFormat.Vp8Name, 90000) };
                info.VideoStream.SendFormats = codecs;
            }
            return Message.CreateUseWebSocketForSfuUpstreamMessage(Id, ApplicationId, UserId, DeviceId, ClientId, ChannelId, HasAudio, HasVideo, info, MediaId);
        }

        protected override bool IsMediaDirectionAllowed(string direction)
        {
            // A direction is allowed only if receiving is disabled in it.
            return StreamDirectionHelper.IsReceiveDisabled(direction);
        }     
      
        protected override void DisableVideo(ConnectionConfig config)
        {
            // Turns off the video this connection sends.
            config.LocalVideoDisabled = true;
        }

        protected override void EnableVideo(ConnectionConfig config)
        {
            config.LocalVideoDisabled = false;
        }
        #endregion
    }
}
