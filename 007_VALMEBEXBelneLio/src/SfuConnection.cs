/*
 * Base for SFU connections. It fixes the connection type to Sfu and reacts to metric monitor state
 * changes. When the monitor reports Unstable, the subclass hook turns video off in the current
 * config; when it reports any other state, the other hook turns it back on. In both cases the
 * config is then pushed with Update.
 */
using System;

namespace VALMEBEX.BelneLio
{
    public abstract class SfuConnection : ServerConnection
    {
        private static readonly ILog _Log = Log.GetLogger(typeof(SfuConnection));

        #region Constructors

        internal SfuConnection(
            object sharedLock,
            string connectionId,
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
            bool useWebSocketsForMedia)
            : base(sharedLock, connectionId, applicationId, channelId, userId, deviceId, clientId, send, ConnectionType.Sfu, audioStream, videoStream, dataStream, mediaId, useWebSocketsForMedia)
        {
        }
        #endregion

        #region Methods
        protected abstract void DisableVideo(ConnectionConfig config);

        protected override void MetricMonitorOnStateChange(MetricMonitorStateChangeEventArgs eventArgs)
        {
            // Nothing happens when there is no video or no current config.
            if (HasVideo)
            {
                var config = Config;
                if (config != null)
                {
                    // Any state other than Unstable re-enables video.
                    if (eventArgs.State == MetricMonitorState.Unstable)
                    {
                        _Log.Warn(
                            Id,
                            string.Format(
                                "Disabling Video. The latest round trip time {0} exceeded the threshhold of {1} with a trend slope of {2}",
                                    eventArgs.Value,
                                    eventArgs.Threshold,
                                    eventArgs.Trend));

                        DisableVideo(config);
                    }
                    else
                    {
                        _Log.Info(
                            Id,
                            string.Format(
                                "Re-enabling Video. The latest round trip time {0} exceeded the threshhold of {1} with a trend slope of {2}",
                                    eventArgs.Value,
                                    eventArgs.Threshold,
                                    eventArgs.Trend));

                        EnableVideo(config);
                    }

                    // No success handler is passed; only a failed update is logged.
                    Action1<object> onSuccess = null;
                    Update(config)
                        .Then(
                            onSuccess,
                            new Action1<Exception>((Exception exception) =>
                                {
                                    _Log.Error("An error occured when updating video", exception);
                                }));
                }
            }
        }

        protected abstract void EnableVideo(ConnectionConfig config);
        #endregion
    }
}
