/*
 * Public facade that forwards calls to the shared CLSClientWrapper instance and turns its
 * callbacks into .NET events. Initialize must run first: it fetches the instance, sets audio-only
 * mode and wires the log, status, ICE status, connection status and stats callbacks to the private
 * Fire methods. Until then every other method dereferences a null field. Start and unregister
 * calls return promises whose failures are reported through LogEvent instead of being thrown to
 * the caller.
 */
using System;

namespace LSWrapperLibrary
{
    public class CLSWrapper
    {
        /// <summary>
        /// Null until Initialize assigns it.
        /// </summary>
        private CLSClientWrapper _LSClientWrapper;

        public CLSWrapper()
        {
        }

        public  void Initialize(bool audioOnly = false)
        {
            _LSClientWrapper = CLSClientWrapper.Instance;
            _LSClientWrapper.setAudioOnly(audioOnly);
            _LSClientWrapper.setLoggerHandler(FireLogEvent);
            _LSClientWrapper.setStatusChangeHandler(FireStatusChangeEvent);
            _LSClientWrapper.setIceStatusChangeHandler(FireIceStatusChangeEvent);
            _LSClientWrapper.setConnStatusChangeHandler(FireConnStatusChangeEvent);
            _LSClientWrapper.setStatsCollectedHandler(FireStatsCollectedEvent);

            // Raised after the handlers are attached, so subscribers already attached to LogEvent
            // receive it.
            FireLogEvent(2, "initialize done");
        }

        public void InitClient(string appId, string userId, string userName, bool reactiveMode, bool websocketFallback, bool forcedWebsocketFallback)
        {
            _LSClientWrapper.InitClient(appId, userId, userName, reactiveMode, websocketFallback, forcedWebsocketFallback);
        }

        public void RegisterClient(string gatewayUrl, string deviceId, string clientId, string token)
        {
                // The promise result is discarded and no failure handler is attached, so
                // registration errors never reach LogEvent.
                _LSClientWrapper.RegisterClient(gatewayUrl, deviceId, clientId, token)
            .Then(q =>
            {
            });
                    
        }

        public void StartAudioStream(int sampleRate, int channelCount, int width, int height, int fps)
        {
            // The second Then argument logs a fixed message when starting fails, and Fail logs the
            // full exception text, both at severity 4. The video settings are forwarded here as
            // well.
            _LSClientWrapper.StartLocalMediaAudio(sampleRate, channelCount, width, height, fps)
                .Then(o =>
                {
                }, ex =>
                {
                    FireLogEvent(4, "fail to start Audio stream");

                })
                .Fail(ex =>
                {
                    FireLogEvent(4, ex.ToString());
                });
        }

        public void StartVideoStream(int sampleRate, int channelCount, int width, int height, int fps)
        {
            // Same promise handling as StartAudioStream, for the camera video track.
            _LSClientWrapper.StartLocalMediaVideo(sampleRate, channelCount, width, height, fps)
                 .Then(o =>
                 {
                }, ex =>
                 {
                     FireLogEvent(4, "fail to start Video stream");

                 })
                 .Fail(ex =>
                 {
                     FireLogEvent(4, ex.ToString());
                 });
        }

        public void StartScreenShareStream(int sampleRate, int channelCount, int width, int height, int fps)
        {
            // Same promise handling, for the screen-share video track.
            _LSClientWrapper.StartLocalMediaSSVideo(sampleRate, channelCount, width, height, fps)
                  .Then(o =>
                  {
                 }, ex =>
                  {
                      FireLogEvent(4, "fail to Start Screeshare Stream");

                  })
                  .Fail(ex =>
                  {
                      FireLogEvent(4, ex.ToString());
                  });
        }

        public void StartScreenShareAudioStream(int sampleRate, int channelCount, int width, int height, int fps)
        {
            // Same promise handling, for the screen-share audio track.
            _LSClientWrapper.StartLocalMediaSSAudio(sampleRate, channelCount, width, height, fps)
                  .Then(o =>
                 {
                 }, ex =>
                 {
                     FireLogEvent(4, "fail to Start Screeshare audio Stream");

                 })
                 .Fail(ex =>
                 {
                     FireLogEvent(4, ex.ToString());
                 });
        }
        
        // Data:
        // int severity
        // string message
        public event EventHandler LogEvent;

        /// <summary>
        /// Declared as plain EventHandler, so subscribers cast the EventArgs to CustomStatusArgs to
        /// read Status; IceStatusChangeEvent and ConnStatusChangeEvent work the same way, while
        /// StatsCollectedEvent carries CustomStatsArgs.
        /// </summary>
        public event EventHandler StatusChangeEvent;

        public event EventHandler IceStatusChangeEvent;

        public event EventHandler ConnStatusChangeEvent;
        public event EventHandler StatsCollectedEvent;

        private void FireLogEvent(int severity, string message)
        {
            // With no subscribers the null-conditional invoke drops the message silently; the same
            // holds for the other Fire methods.
            LogEvent?.Invoke(this, new CustomArgs(severity, message));
        }

        private void FireStatusChangeEvent(int status)
        {
            StatusChangeEvent?.Invoke(this, new CustomStatusArgs(status));
        }

        private void FireIceStatusChangeEvent(int status)
        {
            IceStatusChangeEvent?.Invoke(this, new CustomStatusArgs(status));
        }

        private void FireConnStatusChangeEvent(int status)
        {
            ConnStatusChangeEvent?.Invoke(this, new CustomStatusArgs(status));
        }

        private void FireStatsCollectedEvent(int type, string stats)
        {
            StatsCollectedEvent?.Invoke(this, new CustomStatsArgs(type, stats));
        }

        /// <summary>
        /// Forwarded unchanged; size counts the valid bytes at the start of buffer and may be
        /// smaller than the array length.
        /// </summary>
        public void ConsumeAudioBuffer(byte[] buffer, int size)
        {
            _LSClientWrapper.ConsumeAudioFrame(buffer, size);
        }

        /// <summary>
        /// weight is forwarded in the width position.
        /// </summary>
        public void ConsumeBitmapBuffer(byte[] buffer, int weight, int height)
        {
            _LSClientWrapper.ConsumeVideoFrame(buffer, weight, height);
        }

        public void ConsumeSSAudioBuffer(byte[] buffer, int size)
        {
            _LSClientWrapper.ConsumeSSAudioFrame(buffer, size);
        }

        public void ConsumeSSBitmapBuffer(byte[] buffer, int weight, int height)
        {
            _LSClientWrapper.ConsumeSSVideoFrame(buffer, weight, height);
        }
        
        public void UnRegisterClient()
        {
            // The null-conditional skips attaching the failure handler when no promise comes back.
            _LSClientWrapper.UnRegisterClient()?
                .Fail(ex =>
                {
                    FireLogEvent(4, "Failed to unregister client.");
                });
        }

        /// <summary>
        /// The stop methods forward synchronously and report no result or error here.
        /// </summary>
        public void StopAudioStream() {
            _LSClientWrapper.StopLocalMediaAudio();
        }
        public void StopVideoStream() {
            _LSClientWrapper.StopLocalMediaVideo();
        }
        public void StopSSAudioStream() {
            _LSClientWrapper.StopLocalMediaSSAudio();
        }
        public void StopScreenShareStream() 
        {
            _LSClientWrapper.StopLocalMediaSSVideo();
        }
        public void setPublishedVideoMaxBitRate(int maxBitRate)
        {
            _LSClientWrapper.setPublishedVideoMaxBitRate(maxBitRate);
        }
    }
}
