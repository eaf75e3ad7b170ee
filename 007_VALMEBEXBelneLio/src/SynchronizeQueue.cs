using System.Collections.Generic;

namespace VALMEBEX.BelneLio
{
    /// <summary>
    /// Holds frames so that streams play in sync (lip sync). A master queue raises frames at once and
    /// publishes the system timestamp now playing to its slaves; a slave queue raises a frame once the
    /// master has reached its system timestamp, or once it has waited <see cref="MaxDelay"/> ms, or when
    /// more than <see cref="MaxData"/> bytes are queued. An inactive queue passes frames straight through.
    /// </summary>
    public abstract class SynchronizeQueue<TBuffer, TBufferCollection, TFormat, TFrame>
        where TBuffer : MediaBuffer<TFormat, TBuffer>
        where TBufferCollection : MediaBufferCollection<TBuffer, TBufferCollection, TFormat>
        where TFormat : MediaFormat<TFormat>
        where TFrame : MediaFrame<TBuffer, TBufferCollection, TFormat, TFrame>
    {
        /// <summary>
        /// PlaySystemTimestamp is compared with the master's timestamp, and QueuedSystemTimestamp
        /// is used for MaxDelay. Footprint is stored at queue time so the same amount is subtracted
        /// on release.
        /// </summary>
        private class Entry
        {
            public TFrame Frame;
            public long PlaySystemTimestamp;
            public long QueuedSystemTimestamp;
            public int Footprint;
        }

        private readonly object _Lock = new object();
        /// <summary>
        /// Lock order is _RaiseLock, then _Lock. _RaiseLock serializes Release so the timer,
        /// ProcessFrame and master updates raise frames in queue order.
        /// </summary>
        private readonly object _RaiseLock = new object();
        private readonly LinkedList<Entry> _Entries = new LinkedList<Entry>();
        private readonly Action1<TFrame> _RaiseFrame;
        private ManagedTimer _Timer;
        private long _QueuedData;
        /// <summary>
        /// Read and written through Interlocked because the master sets it from its own thread. -1
        /// means unknown.
        /// </summary>
        private long _MasterSystemTimestamp = -1;
        private bool _Destroyed;

        /// <summary>
        /// Gets the stream type.
        /// </summary>
        public StreamType Type { get; private set; }

        /// <summary>
        /// Gets or sets the longest time in ms a frame is held.
        /// </summary>
        public int MaxDelay { get; set; }

        /// <summary>
        /// Gets or sets the most bytes held (-1: no limit).
        /// </summary>
        public long MaxData { get; set; }

        /// <summary>
        /// Gets whether synchronization is active.
        /// </summary>
        public bool Active { get; private set; }

        /// <summary>
        /// Gets whether this queue is the master.
        /// </summary>
        public bool Master { get; private set; }

        /// <summary>
        /// Gets the slaves of a master queue.
        /// </summary>
        public ISynchronizer[] Slaves { get; private set; }

        /// <summary>
        /// Gets the number of frames held.
        /// </summary>
        public int Count
        {
            get
            {
                lock (_Lock)
                {
                    return _Entries.Count;
                }
            }
        }

        /// <summary>
        /// Gets the system timestamp of the first frame held (-1 if none).
        /// </summary>
        public long HeadSystemTimestamp
        {
            get
            {
                lock (_Lock)
                {
                    return _Entries.Count == 0 ? -1 : _Entries.First.Value.Frame.SystemTimestamp;
                }
            }
        }

        /// <summary>
        /// Gets or sets the system timestamp the master is playing now (-1 if unknown).
        /// Setting it on a slave releases the frames that are due.
        /// </summary>
        public long MasterSystemTimestamp
        {
            get { return System.Threading.Interlocked.Read(ref _MasterSystemTimestamp); }
            set
            {
                System.Threading.Interlocked.Exchange(ref _MasterSystemTimestamp, value);
                if (Active && !Master)
                {
                    Release(false);
                }
            }
        }

        /// <summary>
        /// Creates a queue.
        /// </summary>
        /// <param name="type">The stream type.</param>
        /// <param name="raiseFrame">Called with each frame released.</param>
        protected SynchronizeQueue(StreamType type, Action1<TFrame> raiseFrame)
        {
            Type = type;
            _RaiseFrame = raiseFrame;
            MaxDelay = 1000;
            MaxData = -1;
            Slaves = new ISynchronizer[0];
        }

        /// <summary>
        /// Activates synchronization as master (with slaves) or as slave.
        /// </summary>
        /// <param name="master">Whether this queue is the master.</param>
        /// <param name="slaves">The slaves of a master.</param>
        public void Activate(bool master, ISynchronizer[] slaves)
        {
            lock (_Lock)
            {
                if (_Destroyed)
                {
                    return;
                }
                Master = master;
                Slaves = slaves ?? new ISynchronizer[0];
                Active = true;
                // Only a slave holds frames, so only a slave needs the timer. The 20 ms tick means
                // a frame can be held up to about MaxDelay + 20 ms.
                if (!master && _Timer == null)
                {
                    // release frames that waited too long even when nothing else happens
                    _Timer = new ManagedTimer(20, OnTimer);
                    _Timer.Start();
                }
            }
        }

        /// <summary>
        /// Processes a frame.
        /// </summary>
        /// <param name="frame">The frame.</param>
        /// <param name="pipelineSystemDelay">The delay (ticks) from here to playout.</param>
        public void ProcessFrame(TFrame frame, long pipelineSystemDelay)
        {
            if (_Destroyed)
            {
                return;
            }

            // Frames without a system timestamp (-1) cannot be placed, so they pass straight
            // through.
            if (!Active || frame.SystemTimestamp == -1)
            {
                _RaiseFrame(frame);
                return;
            }

            if (Master)
            {
                _RaiseFrame(frame);

                // what plays now is what was raised a pipeline delay ago
                var playing = frame.SystemTimestamp - pipelineSystemDelay;
                // Example: SystemTimestamp 5,000,000 with a delay of 400,000 ticks gives playing =
                // 4,600,000.
                System.Threading.Interlocked.Exchange(ref _MasterSystemTimestamp, playing);
                foreach (var slave in Slaves)
                {
                    // Each slave then releases its frames whose play time is at or before this
                    // value.
                    slave.MasterSystemTimestamp = playing;
                }
                return;
            }

            lock (_Lock)
            {
                // Keep holds the frame while it is queued. It is balanced by Free in Release or
                // Destroy.
                frame.Keep();
                var footprint = frame.Footprint;
                _Entries.AddLast(new Entry
                {
                    Frame = frame,
                    PlaySystemTimestamp = frame.SystemTimestamp - pipelineSystemDelay,
                    QueuedSystemTimestamp = ManagedStopwatch.GetTimestamp(),
                    Footprint = footprint
                });
                _QueuedData += footprint;
            }
            Release(false);
        }

        private void OnTimer()
        {
            Release(false);
        }

        private void Release(bool all)
        {
            lock (_RaiseLock)
            {
                var ready = new List<TFrame>();
                lock (_Lock)
                {
                    var now = ManagedStopwatch.GetTimestamp();
                    // The cast to long comes first, so MaxDelay × TicksPerMillisecond cannot
                    // overflow int.
                    var maxDelayTicks = (long)MaxDelay * Constants.TicksPerMillisecond;
                    var master = MasterSystemTimestamp;
                    // Only the head is tested, so frames leave strictly in order and a due frame
                    // never overtakes an earlier one. Over MaxData, the oldest frames go until the
                    // total is at or under the limit. A negative MaxDelay or MaxData disables that
                    // rule.
                    while (_Entries.Count > 0)
                    {
                        var entry = _Entries.First.Value;
                        var due = all
                            || (master != -1 && entry.PlaySystemTimestamp <= master)
                            || (MaxDelay >= 0 && now - entry.QueuedSystemTimestamp >= maxDelayTicks)
                            || (MaxData >= 0 && _QueuedData > MaxData);
                        if (!due)
                        {
                            break;
                        }
                        _Entries.RemoveFirst();
                        _QueuedData -= entry.Footprint;
                        ready.Add(entry.Frame);
                    }
                }
                // Frames are raised outside _Lock, so a slow callback does not block ProcessFrame
                // from queueing.
                foreach (var frame in ready)
                {
                    try
                    {
                        // After Destroy, frames that were already taken are freed without being
                        // raised.
                        if (!_Destroyed)
                        {
                            _RaiseFrame(frame);
                        }
                    }
                    finally
                    {
                        // Free sits in finally so the Keep is balanced even when the callback
                        // throws.
                        frame.Free();
                    }
                }
            }
        }

        /// <summary>
        /// Stops the queue and drops the frames held.
        /// </summary>
        public void Destroy()
        {
            ManagedTimer timer;
            var dropped = new List<TFrame>();
            lock (_Lock)
            {
                _Destroyed = true;
                Active = false;
                timer = _Timer;
                _Timer = null;
                foreach (var entry in _Entries)
                {
                    dropped.Add(entry.Frame);
                }
                _Entries.Clear();
                _QueuedData = 0;
            }
            // The timer is stopped outside _Lock. Dropped frames are freed, never raised.
            if (timer != null)
            {
                timer.Stop();
            }
            foreach (var frame in dropped)
            {
                frame.Free();
            }
        }
    }
}
