/*
 * Exposes the sinks of a remote client's audio and video tracks, and delegates sink-output queries
 * and changes to the current AudioTrack or VideoTrack. When that track is missing, the getters
 * return null, the setters do nothing, the list queries resolve to an empty array, and the change
 * calls return a rejected promise. The sink properties collect the sinks of every track in the
 * AudioTracks and VideoTracks collections. The collection factory overrides supply plain lists for
 * the base Media class.
 */
using System;
using System.Collections.Generic;

namespace VALMEBEX.BelneLio
{
    /// <summary>
    /// Represents the media of a remote client.
    /// </summary>
    public class RemoteMedia :
        Media<AudioTrack, VideoTrack>,
        IRemoteMedia<AudioTrack, VideoTrack>
    {
        #region IRemoteMedia

        /// <summary>
        /// Asynchronously gets the available audio sink outputs.
        /// </summary>
        /// <returns>An array of sink outputs.</returns>
        public Future<SinkOutput[]> GetAudioSinkOutputs()
        {
            // Reads AudioTrack once into a local, so the null check and the call use the same
            // track even if the property changes in between.
            var audioTrack = AudioTrack;
            if (audioTrack != null)
            {
                return audioTrack.GetSinkOutputs();
            }
            // Without an audio track, the result is a promise already resolved with an empty
            // array, not a rejection.
            Promise<SinkOutput[]> ret = new Promise<SinkOutput[]>();
            ret.Resolve(new SinkOutput[] { });
            return ret;
        }

        /// <summary>
        /// Asynchronously gets the available video sink outputs.
        /// </summary>
        /// <returns>An array of sink options.</returns>
        public Future<SinkOutput[]> GetVideoSinkOutputs()
        {
            var videoTrack = VideoTrack;
            if (videoTrack != null)
            {
                return videoTrack.GetSinkOutputs();
            }
            Promise<SinkOutput[]> ret = new Promise<SinkOutput[]>();
            ret.Resolve(new SinkOutput[] { });
            return ret;
        }

        /// <summary>
        /// The audio sink output.
        /// </summary>
        public SinkOutput AudioSinkOutput
        {
            get
            {
                var audioTrack = AudioTrack;
                return audioTrack != null ? audioTrack.SinkOutput : null;
            }
            // Setting the output with no audio track is silently ignored.
            set
            {
                var audioTrack = AudioTrack;
                if (audioTrack != null)
                {
                    audioTrack.SinkOutput = value;
                }
            }
        }

        /// <summary>
        /// The video sink output.
        /// </summary>
        public SinkOutput VideoSinkOutput
        {
            get
            {
                var videoTrack = VideoTrack;
                return videoTrack != null ? videoTrack.SinkOutput : null;
            }
            set
            {
                var videoTrack = VideoTrack;
                if (videoTrack != null)
                {
                    videoTrack.SinkOutput = value;
                }
            }
        }

        /// <summary>
        /// Asynchronously changes the audio sink output.
        /// </summary>
        /// <param name="audioSinkOutput">The audio sink output.</param>
        /// <returns>A result that resolves when complete.</returns>
        public Future<object> ChangeAudioSinkOutput(SinkOutput audioSinkOutput)
        {
            var audioTrack = AudioTrack;
            if (audioTrack != null)
            {
                return audioTrack.ChangeSinkOutput(audioSinkOutput);
            }
            // Unlike the list queries, a change without a track is reported as a rejected promise
            // with an exception.
            Promise<object> pensponse = new Promise<object>();
            pensponse.Reject(new Exception("No audio track."));
            return pensponse;
        }

        /// <summary>
        /// Asynchronously changes the video sink output.
        /// </summary>
        /// <param name="videoSinkOutput">The video sink output.</param>
        /// <returns>A result that resolves when complete.</returns>
        public Future<object> ChangeVideoSinkOutput(SinkOutput videoSinkOutput)
        {
            var videoTrack = VideoTrack;
            if (videoTrack != null)
            {
                return videoTrack.ChangeSinkOutput(videoSinkOutput);
            }
            Promise<object> pensponse = new Promise<object>();
            pensponse.Reject(new Exception("No video track."));
            return pensponse;
        }

        #endregion

        /// <summary>
        /// The audio sink.
        /// </summary>
        public AudioSink AudioSink
        {
            get
            {
                var sinks = AudioSinks;
                // Returns the first sink gathered across all audio tracks, or null when there is
                // none. Each read rebuilds the full array.
                return sinks != null && sinks.Length > 0 ? sinks[0] : null;
            }
        }

        /// <summary>
        /// The video sink.
        /// </summary>
        public VideoSink VideoSink
        {
            get
            {
                var sinks = VideoSinks;
                return sinks != null && sinks.Length > 0 ? sinks[0] : null;
            }
        }

        /// <summary>
        /// The sinks of all audio tracks.
        /// </summary>
        public AudioSink[] AudioSinks
        {
            get
            {
                // Flattens the sinks of every audio track in track order. Tracks whose Sinks is
                // null are skipped, so the result is never null.
                var ret = new List<AudioSink>();
                foreach (var audioTrack in AudioTracks)
                {
                    var sinks = audioTrack.Sinks;
                    if (sinks != null)
                    {
                        ret.AddRange(sinks);
                    }
                }
                return ret.ToArray();
            }
        }

        /// <summary>
        /// The sinks of all video tracks.
        /// </summary>
        public VideoSink[] VideoSinks
        {
            get
            {
                // Same flattening as AudioSinks, but over the video tracks.
                var ret = new List<VideoSink>();
                foreach (var videoTrack in VideoTracks)
                {
                    var sinks = videoTrack.Sinks;
                    if (sinks != null)
                    {
                        ret.AddRange(sinks);
                    }
                }
                return ret.ToArray();
            }
        }

        public MediaSinkBase[] MediaSinks
        {
            get
            {
                // Audio sinks come first, followed by video sinks.
                var ret = new List<MediaSinkBase>();
                ret.AddRange(AudioSinks);
                ret.AddRange(VideoSinks);
                return ret.ToArray();
            }
        }

        /// <summary>
        /// Supplies the base class with a plain, empty list to hold audio tracks.
        /// </summary>
        protected override List<AudioTrack> CreateAudioTrackCollection()
        {
            return new List<AudioTrack>();
        }

        protected override List<VideoTrack> CreateVideoTrackCollection()
        {
            return new List<VideoTrack>();
        }

        /// <summary>
        /// ToArray copies the list, so changing the returned array leaves the track list unchanged.
        /// </summary>
        protected override AudioTrack[] ArrayFromAudioTracks(List<AudioTrack> tracks)
        {
            return tracks.ToArray();
        }

        /// <summary>
        /// Converts the video track list the same way, into a separate array copy.
        /// </summary>
        protected override VideoTrack[] ArrayFromVideoTracks(List<VideoTrack> tracks)
        {
            return tracks.ToArray();
        }
    }
}
