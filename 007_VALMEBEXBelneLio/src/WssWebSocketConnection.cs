/*
 * Adapts the WebSocket connection base to concrete stream types. It fills in the members the base
 * leaves abstract: a manager factory that hands WssManager a WebSocket constructor, send and
 * receive capability read from the first audio or video stream, copies of the per-type stream
 * lists, and an asynchronous stats snapshot. GetStats walks Streams and fills sender, receiver and
 * transport stats for each media stream through the base helpers. It resolves only after every
 * receiver lookup has finished.
 */
using System;

namespace VALMEBEX.BelneLio
{
    internal class WssWebSocketConnection : WssWebSocketConnectionBase<WssWebSocketConnection, Stream, AudioStream, VideoStream, DataStream, DataChannel>
    {
        public WssWebSocketConnection(string id, LocalMedia localMediaForAudio, LocalMedia localMediaForVideo, RemoteMedia remoteMedia, Stream[] streams) : base(id, localMediaForAudio, localMediaForVideo, remoteMedia, streams) { }

        protected internal override WssManager CreateWssManager(WssServiceOpenArgs openArgs)
        {
            // CreateWebSocket is passed to the manager as a delegate, together with this
            // connection. The base class calls this method from AddToWebSocketConnection.
            return new WssManager(openArgs, this, CreateWebSocket);
        }

        protected internal WebSocket CreateWebSocket(string url)
        {
            return new WebSocket(url);
        }

        protected internal override bool IsCapableOfSending()
        {
            // Only the first audio stream and the first video stream are consulted, because the
            // base getters return element 0 or null. Either one being able to send is enough.
            AudioStream audioStream = AudioStream;
            VideoStream videoStream = VideoStream;
            return (audioStream != null && audioStream.IsCapableOfSending) || (videoStream != null && videoStream.IsCapableOfSending);
        }

        protected internal override bool IsCapableOfReceiving()
        {
            AudioStream audioStream = AudioStream;
            VideoStream videoStream = VideoStream;
            return (audioStream != null && audioStream.IsCapableOfReceiving) || (videoStream != null && videoStream.IsCapableOfReceiving);
        }

        public override AudioStream[] AudioStreams
        {
            get
            {
                // ToArray returns a new array, so callers cannot add or remove streams through the
                // result.
                return _audioStreams.ToArray();
            }
        }

        public override DataStream[] DataStreams
        {
            get
            {
                return _dataStreams.ToArray();
            }
        }

        public override VideoStream[] VideoStreams
        {
            get
            {
                return _videoStreams.ToArray();
            }
        }

        public override Stream[] Streams
        {
            get
            {
                // The order is all audio streams, then all video streams, then data streams. With
                // 1 audio, 1 video and 0 data streams the array has length 2, with audio at index
                // 0.
                Stream[] streamsArray = new Stream[_audioStreams.Count + _videoStreams.Count + _dataStreams.Count];
                int i = 0;
                foreach (AudioStream stream in _audioStreams)
                {
                    streamsArray[i] = stream;
                    i++;
                }
                foreach (VideoStream stream in _videoStreams)
                {
                    streamsArray[i] = stream;
                    i++;
                }
                foreach (DataStream stream in _dataStreams)
                {
                    streamsArray[i] = stream;
                    i++;
                }
                return streamsArray;
            }
        }

        public override Future<ConnectionStats> GetStats()
        {
            Promise<ConnectionStats> promise = new Promise<ConnectionStats>();
            try
            {
                ConnectionStats stats = new ConnectionStats
                {
                    Id = Id,
                    State = State,
                    Timestamp = DateTime.UtcNow
                };

                var bundledStreamReceiveStatsPromises = new System.Collections.Generic.List<Promise<object>>();
                System.Collections.Generic.List<MediaStreamStats> mediaStreams = new System.Collections.Generic.List<MediaStreamStats>();

                foreach (Stream stream in Streams)
                {
                    // Data streams match neither branch, so this stays null and they get no entry
                    // in MediaStreams.
                    MediaStreamStats mediaStreamStats = null;
                    if (stream.Type == StreamType.Audio)
                    {
                        mediaStreamStats = ((AudioStream)stream).GetStats();
                        mediaStreams.Add(mediaStreamStats);
                    }
                    else if (stream.Type == StreamType.Video)
                    {
                        mediaStreamStats = ((VideoStream)stream).GetStats();
                        mediaStreams.Add(mediaStreamStats);
                    }

                    if (mediaStreamStats != null)
                    {
                        // A SendReceive stream passes both direction checks, so it gets one sender
                        // entry and one receiver entry.
                        if (stream.Direction == StreamDirection.SendOnly || stream.Direction == StreamDirection.SendReceive)
                        {
                            System.Collections.Generic.List<MediaSenderStats> senderStats = new System.Collections.Generic.List<MediaSenderStats>();
                            senderStats.Add(GetSenderStats(stream.Type));
                            mediaStreamStats.Senders = senderStats.ToArray();
                        }

                        if (stream.Direction == StreamDirection.ReceiveOnly || stream.Direction == StreamDirection.SendReceive)
                        {
                            // Receiver stats arrive asynchronously, so each lookup is tracked as a
                            // Promise<object> and joined below.
                            bundledStreamReceiveStatsPromises.Add(SetReceiverStats(stream, mediaStreamStats, new Promise<object>()));
                        }

                        // Set TransportStats on MediaStreamStats.
                        mediaStreamStats.Transport = GetTransportStats();
                    }
                }

                Future<object>[] futureMediaStatsActions = bundledStreamReceiveStatsPromises.ToArray();
                // The join delays resolution until every Receivers array has been filled.
                // mediaStreams is copied into stats only inside the continuation.
                var allReceiverMediaStatsPromise = PromiseBase<object>.All<object>(futureMediaStatsActions);

                allReceiverMediaStatsPromise.Then(_ =>
                {
                    stats.MediaStreams = mediaStreams.ToArray();
                    promise.Resolve(stats);
                });
            }
            catch (Exception ex)
            {
                // Only exceptions thrown during the synchronous collection reach this handler. The
                // promise is otherwise resolved later, from the continuation.
                promise.Reject(ex);
            }

            return promise;
        }

        /// <summary>
        /// Turns the typed receiver future into the caller-supplied Promise&lt;object&gt; so it can
        /// take part in the All join. That promise is returned, and it resolves with null once the
        /// stats object has its single receiver entry.
        /// </summary>
        private Promise<object> SetReceiverStats(Stream stream, MediaStreamStats mediaStreamStats, Promise<object> receiverStatsPromise)
        {
            GetReceiverStats(stream.Type).Then(receiveStats =>
            {
                mediaStreamStats.Receivers = new MediaReceiverStats[] { receiveStats };
                receiverStatsPromise.Resolve(null);
            });

            return receiverStatsPromise;
        }
    }
}
