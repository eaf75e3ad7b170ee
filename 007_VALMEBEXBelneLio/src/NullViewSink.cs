/*
 * Discards rendered video while counting frames, so callers can wait for a given number of frames
 * to arrive. RenderBuffer increments the count under _FrameCountLock and checks the single pending
 * RenderedFrames promise. Once the count reaches its target, the promise is cleared and resolved
 * on a dispatched thread. A new RenderedFrames call rejects any earlier pending promise.
 */
using System;

namespace VALMEBEX.BelneLio {

    public class NullViewSink<T> : ViewSink<T> {

        private T _View;

        private long _FrameCount;

        private object _FrameCountLock = new object();

        /// <summary>
        /// At most one waiter exists, and it and its target count are read and written only under
        /// _FrameCountLock.
        /// </summary>
        private Promise<object> _RenderedFramesPromise;

        private long _RenderedFramesPromiseResolveCount;

        public override T View {
            get { return this._View; }
        }

        public override LayoutScale ViewScale {
            get; set;
        }

        public override bool ViewMirror {
            get; set;
        }

        public override string Label {
            get { return @"Null View Sink"; }
        }

        public void UpdateMinInputBitrate(int minInputBitrate) {
            this.MinInputBitrate = minInputBitrate;
        }

        public void UpdateMaxInputBitrate(int maxInputBitrate) {
            this.MaxInputBitrate = maxInputBitrate;
        }

        public long FrameCount {
            get { return _FrameCount; }
        }

        public NullViewSink() : base() { }
        public NullViewSink(VideoFormat inputFormat) : base(inputFormat) { }

        protected override void RenderBuffer(VideoBuffer inputBuffer) {
            lock (_FrameCountLock) {
                _FrameCount++;
                this.RenderBufferWrapper(_RenderedFramesPromise);
            }
        }

        /// <summary>
        /// Clearing the field before dispatching makes the promise resolve once: with a target of
        /// 5, the fifth frame resolves it and later frames find no promise.
        /// </summary>
        private void RenderBufferWrapper(Promise<object> promise) {
            if (promise != null && _FrameCount >= _RenderedFramesPromiseResolveCount) {
                _RenderedFramesPromise = null;
                ManagedThread.Dispatch(() => {
                    promise.Resolve(null);
                });
            }
        }

        public Future<object> RenderedFrames(long count) {
            var promise = new Promise<object>();
            try {
                lock (_FrameCountLock) {
                    var prev = _RenderedFramesPromise;
                    if (prev != null) {
                        _RenderedFramesPromise = null;
                        prev.Reject(new Exception("Another call to RenderedFrames has superceded this one."));
                    }
                    // A target already reached resolves at once: with 7 frames counted,
                    // RenderedFrames(5) resolves immediately, while RenderedFrames(10) waits for
                    // three more frames.
                    if (_FrameCount >= count) {                        
                        promise.Resolve(null);                        
                    }
                    else {                        
                        _RenderedFramesPromiseResolveCount = count;                        
                        _RenderedFramesPromise = promise;
                    }
                }
            }
            catch (Exception ex) {
                promise.Reject(ex);
            }
            return promise;
        }
    }
}
