/*
 * Plays back one video track of a Matroska file as a live I420 source. The constructor loads and
 * parses the whole file. DoStart picks a video track, chooses a decoder from its codec ID and
 * starts a thread running CaptureLoop. That loop paces blocks by their timecodes against a
 * stopwatch, stamps them on a 90 kHz clock and feeds them to the decoder. Decoded frames not
 * already in the output format get a converted buffer added before they are raised. The file is
 * replayed pass after pass until DoStop or StopCaptureOnEnd ends the loop.
 */
using System;
using System.IO;
using System.Collections.Generic;

namespace VALMEBEX.BelneLio.Matroska
{
    public abstract class VideoSource : VALMEBEX.BelneLio.VideoSource
    {
        private static ILog _log = Log.GetLogger(typeof(VideoSource));

        private byte[] _Data;
        private File _File;
        private Segment _Segment;
        private SegmentInfo _SegmentInfo;
        private Track[] _Tracks;
        private Cluster[] _Clusters;
        private long _TrackNumber;
        private long _TimecodeScale;
        private TrackEntry _TrackEntry;
        private VideoDecoder _Decoder;
        private ManagedThread _Thread;
        /// <summary>
        /// Shared between the caller and the capture thread: DoStop clears _ThreadActive and then
        /// waits for the thread to set _ThreadExited.
        /// </summary>
        private volatile bool _ThreadActive;
        private volatile bool _ThreadExited;
        /// <summary>
        /// -1 until the first block is stamped. Together with _LastTimestampChange, it lets each
        /// replay continue the timeline from where the previous pass ended.
        /// </summary>
        private long _LastTimestamp = -1;
        private long _LastTimestampChange = -1;
        /// <summary>
        /// Offset added to every timestamp of the current pass; it is 0 until a full step between
        /// two frames is known.
        /// </summary>
        private long __BaseTimestamp;

        public string Path
        {
            get;
            private set;
        }

        public override string Label => "Matroska Video Source";

        public event Action0 OnEnded;

        public bool StopCaptureOnEnd
        {
            get;
            set;
        }

        /// <summary>
        /// Parsing happens here, so a bad file throws from the constructor.
        /// </summary>
        public VideoSource(string path) : base(VideoFormat.I420)
        {
            Path = path;
            StopCaptureOnEnd = false;
            ReadFile();
            ParseFile();
        }

        /// <summary>
        /// VP8, VP9 and H.264 decoders must come from subclasses.
        /// </summary>
        protected abstract VideoDecoder CreateVp8Decoder();

        protected abstract VideoDecoder CreateVp9Decoder();

        protected abstract VideoDecoder CreateH264Decoder();

        /// <summary>
        /// Returns null by default, and DoStart turns that into an exception, so H.265 tracks play
        /// only when a subclass overrides this.
        /// </summary>
        protected virtual VideoDecoder CreateH265Decoder()
        {
            return null;
        }

        /// <summary>
        /// Loads the entire file into memory, asking for at most 8192 bytes per Read call.
        /// </summary>
        private void ReadFile()
        {
            var fileStream = new FileStream(Path);
            fileStream.Open(FileStreamAccess.Read);
            _Data = new byte[(int)fileStream.Length];
            var index = 0;
            while (index < _Data.Length)
            {
                index += fileStream.Read(_Data, index, BelneLio.MathAssistant.Min(_Data.Length - index, 8192));
            }
            fileStream.Close();
        }

        /// <summary>
        /// Throws when the segment, tracks or clusters are missing. Without segment info, the
        /// default timecode scale is used.
        /// </summary>
        private void ParseFile()
        {
            _File = new File(_Data);
            _Segment = _File.Segment;
            if (_Segment == null)
            {
                throw new Exception("Matroska file has no segment.");
            }
            _SegmentInfo = _Segment.SegmentInfo;
            if (_SegmentInfo == null)
            {
                _TimecodeScale = SegmentInfo.DefaultTimecodeScale;
            }
            else
            {
                _TimecodeScale = _SegmentInfo.TimecodeScale;
            }
            _Tracks = _Segment.Tracks;
            if (_Tracks == null)
            {
                throw new Exception("Matroska file has no tracks.");
            }
            _Clusters = _Segment.Clusters;
            if (_Clusters == null)
            {
                throw new Exception("Matroska file has no clusters.");
            }
        }

        /// <summary>
        /// Collects only video entries across all track elements, in file order.
        /// </summary>
        private static TrackEntry[] GetTrackEntries(Track[] tracks)
        {
            var trackEntriesList = new List<TrackEntry>();
            foreach (var track in tracks)
            {
                var trackEntries = track.TrackEntries;
                if (trackEntries != null)
                {
                    foreach (var trackEntry in trackEntries)
                    {
                        if (trackEntry.TrackType == TrackType.Video)
                        {
                            trackEntriesList.Add(trackEntry);
                        }
                    }
                }
            }
            return trackEntriesList.ToArray();
        }

        /// <summary>
        /// Input IDs are track UIDs as decimal strings, matched again in DoStart.
        /// </summary>
        public override Future<SourceInput[]> GetInputs()
        {
            var promise = new Promise<SourceInput[]>();
            try
            {
                var sourceInputsList = new List<SourceInput>();
                var trackEntries = GetTrackEntries(_Tracks);
                foreach (var trackEntry in trackEntries)
                {
                    sourceInputsList.Add(new SourceInput(trackEntry.TrackUid.ToString(), trackEntry.Name));
                }
                promise.Resolve(sourceInputsList.ToArray());
            }
            catch (Exception ex)
            {
                promise.Reject(ex);
            }
            return promise;
        }

        /// <summary>
        /// Selects the entry whose UID equals Input.Id, keeping the last match, or the first video
        /// entry when there is no input or no match. Any failure, including an unknown codec,
        /// rejects the promise instead of throwing.
        /// </summary>
        protected override Future<object> DoStart()
        {
            var promise = new Promise<object>();
            try
            {
                _TrackEntry = null;
                var input = Input;
                var trackEntries = GetTrackEntries(_Tracks);
                if (trackEntries.Length == 0)
                {
                    throw new Exception("Matroska file has no matching video tracks.");
                }
                if (input != null)
                {
                    foreach (var trackEntry in trackEntries)
                    {
                        if (trackEntry.TrackUid.ToString() == input.Id)
                        {
                            _TrackEntry = trackEntry;
                        }
                    }
                }
                if (_TrackEntry == null)
                {
                    _TrackEntry = trackEntries[0];
                }
                _TrackNumber = _TrackEntry.TrackNumber;
                var codecId = _TrackEntry.CodecId;
                if (codecId == null)
                {
                    throw new Exception("Matroska video track has no codec ID.");
                }
                if (codecId == TrackEntry.Vp8CodecId)
                {
                    _Decoder = CreateVp8Decoder();
                }
                else if (codecId == TrackEntry.Vp9CodecId)
                {
                    _Decoder = CreateVp9Decoder();
                }
                else if (codecId == TrackEntry.H264CodecId)
                {
                    _Decoder = CreateH264Decoder();
                }
                else if (codecId == TrackEntry.H265CodecId)
                {
                    _Decoder = CreateH265Decoder();
                    if (_Decoder == null)
                    {
                        throw new Exception($"Matroska video track has H.265 codec, but no H.265 decoder.");
                    }
                }
                else
                {
                    throw new Exception($"Matroska video track has unrecognized codec ({codecId}).");
                }
                // Conversion appends a buffer in OutputFormat to the frame rather than replacing
                // the decoded one, so the frame's last buffer is the converted one.
                _Decoder.OnRaiseFrame += frame =>
                {
                    if (!frame.LastBuffer.Format.IsCompatible(OutputFormat))
                    {
                        frame.AddBuffer(frame.LastBuffer.Convert(OutputFormat));
                    }
                    RaiseFrame(frame);
                };
                // The flags are set before the thread starts, so its first checks see capture as
                // active.
                _ThreadActive = true;
                _ThreadExited = false;
                _Thread = new ManagedThread(CaptureLoop);
                _Thread.Start();
                promise.Resolve(null);
            }
            catch (Exception ex)
            {
                promise.Reject(ex);
            }
            return promise;
        }

        /// <summary>
        /// Waits in 10 ms steps for CaptureLoop to finish, which can take as long as any block
        /// sleep in progress.
        /// </summary>
        protected override Future<object> DoStop()
        {
            var promise = new Promise<object>();
            try
            {
                _ThreadActive = false;
                while (!_ThreadExited)
                {
                    ManagedThread.Sleep(10);
                }
                promise.Resolve(null);
            }
            catch (Exception ex)
            {
                promise.Reject(ex);
            }
            return promise;
        }

        /// <summary>
        /// Each pass restarts the stopwatch and walks every cluster; a cluster with simple blocks
        /// never has its block groups read. An exception ends the pass and is logged, and the loop
        /// continues unless it is stopped.
        /// </summary>
        private void CaptureLoop(ManagedThread thread)
        {
            // frames raised before Start completes are dropped: wait for it
            while (_ThreadActive && State == MediaSourceState.Starting)
            {
                ManagedThread.Sleep(1);
            }
            while (_ThreadActive)
            {
                try
                {
                    var watch = new ManagedStopwatch();
                    watch.Start();
                    // Example: a previous pass ending at 900,000 with a 3,000 step starts this
                    // pass at 903,000.
                    if (_LastTimestamp == -1 || _LastTimestampChange == -1)
                    {
                        __BaseTimestamp = 0;
                    }
                    else
                    {
                        __BaseTimestamp = (_LastTimestamp + _LastTimestampChange);
                    }
                    foreach (var cluster in _Clusters)
                    {
                        if (cluster.SimpleBlocks != null)
                        {
                            foreach (var block in cluster.SimpleBlocks)
                            {
                                if (_ThreadActive)
                                {
                                    ProcessBlock(block, cluster.Timecode, watch.ElapsedTicks);
                                }
                            }
                        }
                        else if (cluster.BlockGroups != null)
                        {
                            foreach (var blockGroup in cluster.BlockGroups)
                            {
                                if (_ThreadActive)
                                {
                                    ProcessBlock(blockGroup.Block, cluster.Timecode, watch.ElapsedTicks);
                                }
                            }
                        }
                    }
                    watch.Stop();
                }
                catch (Exception ex)
                {
                    _log.Error("Exception in matroska video capture loop while capturing from " + Path, ex);
                }
                // OnEnded is raised at the end of each pass, whether or not the pass failed.
                if (OnEnded != null)
                {
                    OnEnded();
                }
                if (StopCaptureOnEnd)
                {
                    _ThreadActive = false;
                }
            }
            _ThreadExited = true;
        }

        /// <summary>
        /// Skips blocks of other tracks. The block time is cluster plus block timecode, times
        /// _TimecodeScale, over 100, and the thread sleeps until the stopwatch reaches it.
        /// </summary>
        private void ProcessBlock(Block block, long clusterTimecode, long elapsedTicks)
        {
            if (block.TrackNumber == _TrackNumber)
            {
                var millisecond = (clusterTimecode + block.Timecode) * _TimecodeScale / 100;
                if (millisecond > elapsedTicks)
                {
                    ManagedThread.Sleep((int)((millisecond - elapsedTicks) / Constants.TicksPerMillisecond));
                }
                // Rechecked after sleeping, so a stop during the wait feeds no further block.
                if (_ThreadActive)
                {
                    // Video uses a fixed 90,000 Hz clock rather than a track rate. With ten
                    // million ticks per second, a block at 10,200,000 ticks gives 91,800 plus the
                    // pass offset.
                    var timestamp = __BaseTimestamp + (90_000L * millisecond / Constants.TicksPerSecond);
                    var frame = new VideoFrame(
                        new VideoBuffer(
                            -1,
                            -1,
                            DataBuffer.Wrap(block.Data),
                            _Decoder.InputFormat))
                    {
                        Timestamp = timestamp
                    };
                    _Decoder.ProcessFrame(frame);
                    // Keeps the last step, so the next pass starts one step after this frame.
                    if (_LastTimestamp != -1)
                    {
                        _LastTimestampChange = (int)(timestamp - _LastTimestamp);
                    }
                    _LastTimestamp = timestamp;
                }
            }
        }

        /// <summary>
        /// Lets the base class clean up first, then releases the decoder if one was created.
        /// </summary>
        protected override void DoDestroy()
        {
            base.DoDestroy();
            if (_Decoder != null)
            {
                _Decoder.Destroy();
            }
        }
    }
}
