/*
 * Holds frames back for a playout window of Length milliseconds (100 by default) and releases them
 * in sequence-number order through OnFrame. Push keeps a frame, queues it in a priority queue
 * ordered by sequence number, and immediately releases whatever is due. A frame is due once its
 * media time since the first pushed frame is no later than the wall-clock time since that first
 * push minus Length. Flush releases everything at once, Destroy drains without raising, and each
 * released frame's data buffers are freed after the callback. Frames timestamped earlier than the
 * last raised frame are refused.
 */
using System;
using System.Collections.Generic;

namespace VALMEBEX.BelneLio.Jitter {
    internal class Buffer<TFrame, TBuffer, TBufferCollection, TFormat> where TFrame : MediaFrame<TBuffer, TBufferCollection, TFormat, TFrame> where TBuffer : MediaBuffer<TFormat, TBuffer> where TBufferCollection : MediaBufferCollection<TBuffer, TBufferCollection, TFormat> where TFormat : MediaFormat<TFormat> {

        private static ILog _log = Log.GetLogger(typeof(Buffer<,,,>));

        private PriorityQueue<TFrame> _FrameQueue;
        private object _FrameQueueLock;

        private long _StartSystemTimestamp;
        private long _StartTimestamp;

        public int ClockRate { get; private set; }
        public Action1<TFrame> OnFrame { get; private set; }

        private long _LastRaisedTimestamp;
        private long _LastRaisedSequenceNumber;

        // Setable properties
        public int Length { get; set; }

        // Internal properties for unit tests.
        internal Function0<long> GetSystemTimestamp { get; set; }

        /// <summary>
        /// Every released frame is handed to onFrame without a null check, so a null callback is
        /// rejected up front.
        /// </summary>
        public Buffer(int clockRate, Action1<TFrame> onFrame) {
            if (onFrame == null) {
                throw new Exception("Frame callback cannot be null.");
            }

            ClockRate = clockRate;
            OnFrame = onFrame;
            Length = 100;

            GetSystemTimestamp = ManagedStopwatch.GetTimestamp;

            _FrameQueue = new PriorityQueue<TFrame>(CompareBySeqeunceNumber);
            _FrameQueueLock = new object();
            _StartSystemTimestamp = -1;
            _StartTimestamp = -1;       // First frame's timestamp.
            _LastRaisedTimestamp = -1;
            _LastRaisedSequenceNumber = -1;
        }
        
        public bool Push(TFrame frame) {

            // if the last raised frame has a timestamp that is greater
            // than this frame's timestamp, don't add it because it's already too late.
            if (_LastRaisedTimestamp != -1 && frame.Timestamp < _LastRaisedTimestamp) {
                return false;
            }
            // Only accepted frames are kept. ProcessFrames frees their data buffers once they
            // leave the queue.
            frame.Keep();

            lock (_FrameQueueLock) {
                // The first pushed frame anchors both clocks: its arrival time and its media
                // timestamp are the zero points used by ProcessFrames.
                if (_StartSystemTimestamp == -1) {
                    _StartSystemTimestamp = GetSystemTimestamp();
                    _StartTimestamp = frame.Timestamp;
                }
                _FrameQueue.Enqueue(frame);
            }

            RaiseFrames();

            return true;
        }

        private void RaiseFrames() {
            ProcessFrames(false, true);
        }

        public void Flush() {
            ProcessFrames(true, true);
        }

        public void Destroy() {
            ProcessFrames(true, false);
        }

        private void ProcessFrames(bool flush, bool raise) {
            // raiseTimestamp is the milliseconds elapsed since the first push, minus Length. For
            // example, at a 90000 clock, 250 ms after the first push with Length 100, it is 150. A
            // frame 9000 units after the first (100 ms) is released, and one 18000 units after
            // (200 ms) waits.
            var raiseTimestamp = (GetSystemTimestamp() - _StartSystemTimestamp) / Constants.TicksPerMillisecond - Length;
            var framesToRaise = new List<TFrame>();
            lock (_FrameQueueLock) {
                // Frames leave only from the head, so a lowest sequence number that is not yet due
                // holds back later frames even when their timestamps are due.
                while (_FrameQueue.Count > 0) {
                    TFrame frame = _FrameQueue.Peek();
                    if (flush || (frame.Timestamp - _StartTimestamp) * Constants.MillisecondsPerSecond / ClockRate <= raiseTimestamp) {
                        framesToRaise.Add(_FrameQueue.Dequeue());
                    }
                    else {
                        break;
                    }
                }
            }

            // The callbacks and frees run outside the lock, so a Push on another thread is not
            // blocked by OnFrame.
            foreach (var frame in framesToRaise) {

                // Get all data buffers to process.
                var dataBuffers = new List<DataBuffer>();
                foreach (var buffer in frame.Buffers) {
                    foreach (var dataBuffer in buffer.DataBuffers) {
                        dataBuffers.Add(dataBuffer);
                    }
                }

                if (raise) {
                    // Raise frame if the sequence number is greater than the last raised sequence number.
                    var sequenceNumber = frame.SequenceNumber;
                    // A frame with sequence number -1 uses its last buffer's number, the same rule
                    // CompareBySeqeunceNumber applies when ordering.
                    if (sequenceNumber == -1) {
                        sequenceNumber = frame.LastBuffer.SequenceNumber;
                    }
                    // Frames at or below the last raised sequence number are skipped but still
                    // freed. For example, after raising 10, frames 10 and 9 are dropped.
                    if (sequenceNumber > _LastRaisedSequenceNumber) {
                        _LastRaisedTimestamp = frame.Timestamp;
                        _LastRaisedSequenceNumber = sequenceNumber;
                        OnFrame(frame);
                    }                
                }

                // Free all data buffers.
                foreach (var buffer in dataBuffers) {
                    buffer.Free();
                }
            }
        }

        /// <summary>
        /// Orders frames by sequence number, using the last buffer's number when the frame has -1,
        /// and reduces the difference to Positive, Negative or Equal.
        /// </summary>
        private CompareResult CompareBySeqeunceNumber(TFrame frame1, TFrame frame2) {
            var sequenceNumber1 = frame1.SequenceNumber;
            if (sequenceNumber1 == -1) {
                sequenceNumber1 = frame1.LastBuffer.SequenceNumber;
            }
            var sequenceNumber2 = frame2.SequenceNumber;
            if (sequenceNumber2 == -1) {
                sequenceNumber2 = frame2.LastBuffer.SequenceNumber;
            }
            var result = sequenceNumber1 - sequenceNumber2;
            if (result > 0)
                return CompareResult.Positive;
            else if (result < 0)
                return CompareResult.Negative;
            else
                return CompareResult.Equal;
        }
    }
}
