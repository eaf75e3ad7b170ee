using System;
using System.Collections.Generic;

namespace VALMEBEX.BelneLio
{
    /// <summary>
    /// A video track: a chain of video elements (source, pipes, sinks or a branch of tracks).
    /// Reports the size of the frames passing through it and can grab a frame.
    /// </summary>
    public class VideoTrack : MediaTrack<IVideoOutput, IVideoOutputCollection, IVideoInput, IVideoInputCollection, IVideoElement, VideoSource, VideoSink, VideoPipe, VideoTrack, VideoBranch, VideoFrame, VideoBuffer, VideoBufferCollection, VideoFormat>, IVideoTrack
    {
        private readonly object _GrabLock = new object();
        private readonly List<IVideoElement> _Elements = new List<IVideoElement>();
        /// <summary>
        /// Pending grabs are swapped out under the lock rather than cleared. This lets promises be
        /// resolved outside the lock, and grabs added meanwhile wait for the next frame.
        /// </summary>
        private List<Promise<VideoBuffer>> _GrabPromises = new List<Promise<VideoBuffer>>();

        /// <summary>
        /// At most one of _FrameOutput and _FrameInput is set at a time, because Unwatch clears
        /// both before either is assigned.
        /// </summary>
        private IVideoOutput _FrameOutput;
        private IVideoInput _FrameInput;
        private Size _Size;

        /// <summary>
        /// Raised with the size of each frame.
        /// </summary>
        public event Action1<Size> OnSize;

        /// <summary>
        /// Raised when the size of the frames changes.
        /// </summary>
        public event Action1<Size> OnSizeChange;

        /// <summary>
        /// Gets the size of the last frame (null before the first frame).
        /// </summary>
        public Size Size
        {
            get { return _Size; }
        }

        /// <summary>
        /// Gets the label.
        /// </summary>
        public override string Label
        {
            get { return "Video Track"; }
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="VideoTrack"/> class.
        /// </summary>
        public VideoTrack()
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="VideoTrack"/> class with a branch of tracks.
        /// </summary>
        /// <param name="tracks">The tracks.</param>
        public VideoTrack(VideoTrack[] tracks)
        {
            if (tracks != null)
            {
                AddElement(new VideoBranch(tracks));
            }
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="VideoTrack"/> class.
        /// </summary>
        /// <param name="element">The element.</param>
        public VideoTrack(IVideoElement element)
        {
            if (element != null)
            {
                AddElement(element);
            }
        }

        /// <summary>
        /// Gets the elements.
        /// </summary>
        public override IVideoElement[] Elements
        {
            get { return _Elements.ToArray(); }
        }

        /// <summary>
        /// Grabs the next frame passing through the track.
        /// </summary>
        /// <returns>A future resolved with a copy of the next frame's buffer.</returns>
        public Future<VideoBuffer> GrabFrame()
        {
            var promise = new Promise<VideoBuffer>();
            lock (_GrabLock)
            {
                // Every grab pending when a frame arrives is resolved by that same frame, each
                // with its own clone.
                _GrabPromises.Add(promise);
            }
            return promise;
        }

        /// <summary>
        /// Adds an element; the last element that outputs (or, failing that, takes) frames is watched.
        /// </summary>
        protected override void AddElement(IVideoElement element)
        {
            var branch = element as VideoBranch;
            if (branch != null)
            {
                // A branch has no single output to watch, so sizes come from each branch track's
                // OnSize instead of from frames.
                foreach (var track in branch.Tracks)
                {
                    track.OnSize += BranchTrackOnSize;
                }
            }
            else
            {
                var output = element as IVideoOutput;
                var input = element as IVideoInput;
                // An output always takes over watching. An input is watched only while no output
                // has been seen, so a sink added after a pipe does not replace the pipe.
                if (output != null)
                {
                    // Unwatch first, so the previously watched element's handler is detached and
                    // frames are not processed twice.
                    Unwatch();
                    _FrameOutput = output;
                    _FrameOutput.OnRaiseFrame += ProcessVideoFrame;
                }
                else if (input != null && _FrameOutput == null)
                {
                    Unwatch();
                    _FrameInput = input;
                    _FrameInput.OnProcessFrame += ProcessVideoFrame;
                }
            }

            var source = element as VideoSource;
            // This runs before the Add, so Count == 0 means only a source that is the first
            // element forwards mute and state events.
            if (_Elements.Count == 0 && source != null)
            {
                source.OnMuted += SourceOnMuted;
                source.OnUnmuted += SourceOnUnmuted;
                source.OnStateChange += SourceOnStateChange;
            }
            _Elements.Add(element);
        }

        private void Unwatch()
        {
            if (_FrameOutput != null)
            {
                _FrameOutput.OnRaiseFrame -= ProcessVideoFrame;
                _FrameOutput = null;
            }
            if (_FrameInput != null)
            {
                _FrameInput.OnProcessFrame -= ProcessVideoFrame;
                _FrameInput = null;
            }
        }

        private void SourceOnMuted()
        {
            RaiseOnMuted();
        }

        private void SourceOnUnmuted()
        {
            RaiseOnUnmuted();
        }

        private void SourceOnStateChange(VideoSource source)
        {
            switch (source.State)
            {
                case MediaSourceState.Started:
                    RaiseOnStarted();
                    break;
                case MediaSourceState.Stopped:
                    RaiseOnStopped();
                    break;
            }
        }

        private void BranchTrackOnSize(Size size)
        {
            ProcessSize(size);
        }

        private void ProcessVideoFrame(VideoFrame frame)
        {
            var buffer = frame.LastBuffer;
            // Frames without a buffer are ignored entirely: grabs stay pending and the size is not
            // updated.
            if (buffer == null)
            {
                return;
            }

            List<Promise<VideoBuffer>> grabPromises = null;
            lock (_GrabLock)
            {
                // The list is swapped only when grabs are pending, which avoids allocating a list
                // on every frame.
                if (_GrabPromises.Count > 0)
                {
                    grabPromises = _GrabPromises;
                    _GrabPromises = new List<Promise<VideoBuffer>>();
                }
            }
            if (grabPromises != null)
            {
                foreach (var promise in grabPromises)
                {
                    // Each caller gets a separate clone, so one consumer cannot disturb another's
                    // copy or the frame's buffer.
                    promise.Resolve(buffer.Clone());
                }
            }

            // Zero or negative dimensions are not reported, so Size keeps the last positive size.
            if (buffer.Width > 0 && buffer.Height > 0)
            {
                ProcessSize(new Size(buffer.Width, buffer.Height));
            }
        }

        private void ProcessSize(Size size)
        {
            var lastSize = _Size;
            _Size = size;

            // The delegate is copied to a local so an unsubscribe between the null check and the
            // call cannot make it null.
            var onSize = OnSize;
            if (onSize != null)
            {
                onSize(size);
            }
            // OnSize fires on every frame, and OnSizeChange only on the first size or a different
            // one. For example, 640x480, 640x480, 1280x720 raises OnSize three times and
            // OnSizeChange twice.
            if (lastSize == null || lastSize.Width != size.Width || lastSize.Height != size.Height)
            {
                var onSizeChange = OnSizeChange;
                if (onSizeChange != null)
                {
                    onSizeChange(size);
                }
            }
        }

        /// <summary>
        /// Converts a list of outputs to an array.
        /// </summary>
        protected override IVideoOutput[] ArrayFromOutputs(List<IVideoOutput> outputs)
        {
            return outputs.ToArray();
        }

        /// <summary>
        /// Converts a list of inputs to an array.
        /// </summary>
        protected override IVideoInput[] ArrayFromInputs(List<IVideoInput> inputs)
        {
            return inputs.ToArray();
        }

        /// <summary>
        /// Converts a list of sinks to an array.
        /// </summary>
        protected override VideoSink[] ArrayFromSinks(List<VideoSink> sinks)
        {
            return sinks.ToArray();
        }

        /// <summary>
        /// Creates a branch from tracks.
        /// </summary>
        protected override VideoBranch BranchFromTracks(VideoTrack[] tracks)
        {
            return new VideoBranch(tracks);
        }

        /// <summary>Whether the element is a branch.</summary>
        protected override bool IsBranch(IVideoElement element)
        {
            return element is VideoBranch;
        }

        /// <summary>Whether the element is a source.</summary>
        protected override bool IsSource(IVideoElement element)
        {
            return element is VideoSource;
        }

        /// <summary>Whether the element is a pipe.</summary>
        protected override bool IsPipe(IVideoElement element)
        {
            return element is VideoPipe;
        }

        /// <summary>Whether the element is a sink.</summary>
        protected override bool IsSink(IVideoElement element)
        {
            return element is VideoSink;
        }

        /// <summary>Whether the element is a stream.</summary>
        protected override bool IsStream(IVideoElement element)
        {
            return element is VideoStream;
        }

        /// <summary>Whether the element is an input.</summary>
        protected override bool IsInput(IVideoElement element)
        {
            return element is IVideoInput;
        }

        /// <summary>Whether the element is an output.</summary>
        protected override bool IsOutput(IVideoElement element)
        {
            return element is IVideoOutput;
        }

        /// <summary>
        /// Destroys the track.
        /// </summary>
        public override bool Destroy()
        {
            Unwatch();
            foreach (var element in _Elements)
            {
                var branch = element as VideoBranch;
                if (branch != null)
                {
                    foreach (var track in branch.Tracks)
                    {
                        track.OnSize -= BranchTrackOnSize;
                    }
                }
                var source = element as VideoSource;
                // Handlers are removed from every source, though only the first was subscribed;
                // removing a handler that was never added has no effect.
                if (source != null)
                {
                    source.OnMuted -= SourceOnMuted;
                    source.OnUnmuted -= SourceOnUnmuted;
                    source.OnStateChange -= SourceOnStateChange;
                }
            }

            List<Promise<VideoBuffer>> grabPromises;
            // Pending grabs are rejected so callers awaiting them get an error instead of waiting
            // forever.
            lock (_GrabLock)
            {
                grabPromises = _GrabPromises;
                _GrabPromises = new List<Promise<VideoBuffer>>();
            }
            foreach (var promise in grabPromises)
            {
                promise.Reject(new Exception("Video track destroyed."));
            }

            // base.Destroy runs while _Elements still holds the elements; the list is cleared
            // afterwards.
            var destroyed = base.Destroy();
            _Elements.Clear();
            return destroyed;
        }
    }
}
