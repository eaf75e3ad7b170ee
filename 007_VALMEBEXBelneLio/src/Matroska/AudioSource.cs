/*
 * Plays back one audio track of a Matroska file as a live PCM source. The constructor loads the
 * whole file into memory and parses it into a segment with tracks and clusters. GetInputs lists
 * the audio tracks, and DoStart picks one, builds a decoder for its codec and starts a thread
 * running CaptureLoop. That thread walks every block of every cluster, sleeps until each block's
 * time is reached, stamps the block and feeds it to the decoder. Decoded frames are converted to
 * the 48 kHz stereo output format when needed. Passes over the file repeat until DoStop clears
 * _ThreadActive or StopCaptureOnEnd ends capture after one pass.
 */
using System;
using System.IO;
using System.Collections.Generic;

namespace VALMEBEX.BelneLio.Matroska
{
    public abstract class AudioSource : VALMEBEX.BelneLio.AudioSource
    {
        private static ILog _log = Log.GetLogger(typeof(AudioSource));

        private byte[] _Data;
        private File _File;
        private Segment _Segment;
        private SegmentInfo _SegmentInfo;
        private Track[] _Tracks;
        private Cluster[] _Clusters;
        private long _TrackNumber;
        private long _TimecodeScale;
        private TrackEntry _TrackEntry;
        private AudioDecoder _Decoder;
        private SoundConverter _SoundConverter;
        private int _ClockRate;
        private int _ChannelCount;
        private ManagedThread _Thread;
        /// <summary>
        /// _ThreadActive is cleared by DoStop, or by the loop itself, to end capture. _ThreadExited
        /// is set by the capture thread once it leaves its loop, and DoStop polls it. Both are
        /// volatile because the caller and the capture thread share them.
        /// </summary>
        private volatile bool _ThreadActive;
        private volatile bool _ThreadExited;
        /// <summary>
        /// -1 marks that no block has been stamped yet. Together with _LastTimestampChange, it
        /// carries the timeline forward from one pass over the file to the next.
        /// </summary>
        private long _LastTimestamp = -1;
        private long _LastTimestampChange = -1;
        /// <summary>
        /// Offset added to every timestamp in the current pass. It is 0 on the first pass, then the
        /// last timestamp plus the last step, so a replay continues the timeline instead of
        /// restarting it.
        /// </summary>
        private long __BaseTimestamp;

        public string Path
        {
            get;
            private set;
        }

        public override string Label => "Matroska Audio Source";

        public event Action0 OnEnded;

        public bool StopCaptureOnEnd
        {
            get;
            set;
        }

        /// <summary>
        /// Loads and parses the file synchronously, so a missing or malformed file fails here with
        /// an exception rather than at start. The output format is fixed at 48000 Hz with two
        /// channels.
        /// </summary>
        public AudioSource(string path) : base(new Pcm.Format(48000, 2))
        {
            Path = path;
            StopCaptureOnEnd = false;
            OutputSynchronizable = true;
            ReadFile();
            ParseFile();
        }

        /// <summary>
        /// Opus has no built-in factory here, so each concrete subclass must supply one. The PCMU
        /// and PCMA factories below can be overridden.
        /// </summary>
        protected abstract AudioDecoder CreateOpusDecoder(AudioConfig config);

        protected virtual AudioDecoder CreatePcmuDecoder(AudioConfig config)
        {
            return new Pcmu.Decoder(config);
        }

        protected virtual AudioDecoder CreatePcmaDecoder(AudioConfig config)
        {
            return new Pcma.Decoder(config);
        }

        /// <summary>
        /// Reads the whole file into _Data in chunks of at most 8192 bytes, advancing by what each
        /// Read call returns.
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
        /// Requires a segment, tracks and clusters and throws if any is absent. Segment info is
        /// optional, and without it the default timecode scale is used.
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
        /// Flattens the entries of all track elements into one array of audio entries only, in file
        /// order. An empty array means the file has no audio.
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
                        if (trackEntry.TrackType == TrackType.Audio)
                        {
                            trackEntriesList.Add(trackEntry);
                        }
                    }
                }
            }
            return trackEntriesList.ToArray();
        }

        /// <summary>
        /// Each input's Id is the track UID as a decimal string, which is the value DoStart
        /// compares against the selected input.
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
        /// Track choice: the entry whose UID string equals Input.Id (the last one, if several
        /// match), otherwise the first audio entry. Any failure rejects the returned promise
        /// instead of throwing.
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
                    throw new Exception("Matroska file has no matching audio tracks.");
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
                    throw new Exception("Matroska audio track has no codec ID.");
                }
                // Starts from the container defaults, then takes sampling frequency and channels
                // from the track's Audio element when present. Codec-private data may override
                // both below.
                _ClockRate = (int)Audio.DefaultSamplingFrequency;
                _ChannelCount = (int)Audio.DefaultChannels;
                var audio = _TrackEntry.Audio;
                if (audio != null)
                {
                    _ClockRate = (int)audio.SamplingFrequency;
                    _ChannelCount = (int)audio.Channels;
                }
                if (codecId == TrackEntry.OpusCodecId)
                {
                    var codecPrivate = _TrackEntry.CodecPrivate;
                    if (codecPrivate == null)
                    {
                        throw new Exception("Matroska audio track has no codec-private data.");
                    }
                    // https://wiki.xiph.org/OggOpus#ID_Header
                    if (codecPrivate.Length >= 9 && codecPrivate[8] == 0x01)
                    {
                        // In a version-1 OpusHead, byte 9 holds the channel count and bytes 12 to
                        // 15 hold the 32-bit input sample rate. Each value is taken only when the
                        // buffer reaches that far, so a 9-byte header changes nothing.
                        if (codecPrivate.Length >= 10)
                        {
                            _ChannelCount = codecPrivate[9];
                        }
                        if (codecPrivate.Length >= 16)
                        {
                            _ClockRate = (int)Binary.FromBytes32(codecPrivate, 12, true);
                        }
                    }
                    _Decoder = CreateOpusDecoder(new AudioConfig(_ClockRate, _ChannelCount));
                }
                else if (codecId == TrackEntry.PcmCodecId)
                {
                    var codecPrivate = _TrackEntry.CodecPrivate;
                    if (codecPrivate == null)
                    {
                        throw new Exception("Matroska audio track has no codec-private data.");
                    }
                    // https://exiftool.org/TagNames/RIFF.html#fmt
                    if (codecPrivate.Length >= 4)
                    {
                        // RIFF fmt layout: the format tag is at offset 0, the channel count at
                        // offset 2 and the sample rate from offset 4. Shorter buffers keep the
                        // earlier channel and rate values.
                        _ChannelCount = Binary.FromBytes16(codecPrivate, 2, true);
                    }
                    if (codecPrivate.Length >= 8)
                    {
                        _ClockRate = Binary.FromBytes16(codecPrivate, 4, true);
                    }
                    // With fewer than 2 bytes there is no format tag, and the track is rejected
                    // just like an unknown tag.
                    if (codecPrivate.Length >= 2)
                    {
                        var formatTag = Binary.FromBytes16(codecPrivate, 0, true);
                        // Only the PCMU and PCMA tags are accepted; any other tag throws.
                        if (formatTag == TrackEntry.PcmuFormatTag)
                        {
                            _Decoder = CreatePcmuDecoder(new AudioConfig(_ClockRate, _ChannelCount));
                        }
                        else if (formatTag == TrackEntry.PcmaFormatTag)
                        {
                            _Decoder = CreatePcmaDecoder(new AudioConfig(_ClockRate, _ChannelCount));
                        }
                        else
                        {
                            throw new Exception("Matroska audio track has unrecognized PCM codec.");
                        }
                    }
                    else
                    {
                        throw new Exception("Matroska audio track has unrecognized PCM codec.");
                    }
                }
                else
                {
                    throw new Exception($"Matroska audio track has unrecognized codec ({codecId}).");
                }
                // The converter is created once, on the first decoded frame whose format differs
                // from OutputFormat. From then on every frame goes through it, compatible or not;
                // until then, frames are raised unchanged.
                _Decoder.OnRaiseFrame += frame =>
                {
                    if (!frame.LastBuffer.Format.IsCompatible(OutputFormat) &&
                        _SoundConverter == null)
                    {
                        _SoundConverter = new SoundConverter(OutputFormat.Config);
                        _SoundConverter.OnProcessedFrame += convertedFrame =>
                        {
                            RaiseFrame(convertedFrame);
                        };
                    }
                    if (_SoundConverter == null)
                    {
                        RaiseFrame(frame);
                    }
                    else
                    {
                        _SoundConverter.ProcessFrame(frame);
                    }
                };
                // The flags are set before the thread starts, so CaptureLoop sees an active,
                // not-yet-exited state from its first check.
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
        /// Blocks the caller, polling every 10 ms, until the capture thread reports that it has
        /// left its loop. A sleep already running inside ProcessBlock can delay this by up to that
        /// block's wait.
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
        /// Runs on the capture thread. Each pass restarts the stopwatch, so block times are
        /// measured from the start of that pass, then replays every cluster in order. A cluster's
        /// block groups are read only when it has no simple blocks.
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
                    // Example: if the last pass ended at timestamp 96000 with a step of 960, this
                    // pass starts its offset at 96960, one step after the last frame.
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
                    // A failure ends only the current pass. The loop still raises OnEnded and,
                    // unless StopCaptureOnEnd is set, starts another pass.
                    _log.Error("Exception in matroska audio capture loop while capturing from " + Path, ex);
                }
                // OnEnded fires after every pass, so with StopCaptureOnEnd false it fires once per
                // loop of the file.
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
        /// Only blocks of the selected track are used. The block time is compared with the
        /// stopwatch ticks to pace playback in real time.
        /// </summary>
        private void ProcessBlock(Block block, long clusterTimecode, long elapsedTicks)
        {
            if (block.TrackNumber == _TrackNumber)
            {
                // Cluster plus block timecode, times _TimecodeScale, divided by 100; with a
                // nanosecond scale this gives 100-ns units. Example: cluster 1000, block 20 and
                // scale 1,000,000 give 1020 × 1,000,000 / 100 = 10,200,000.
                var millisecond = (clusterTimecode + block.Timecode) * _TimecodeScale / 100;
                if (millisecond > elapsedTicks)
                {
                    // Sleeps only when the block is ahead of the clock. Late blocks go straight to
                    // the decoder with no skipping to catch up.
                    ManagedThread.Sleep((int)((millisecond - elapsedTicks) / Constants.TicksPerMillisecond));
                }
                // Rechecked after the sleep, so a stop during the wait does not feed one more
                // block.
                if (_ThreadActive)
                {
                    // Converts the block time to units of the track's clock rate and adds the pass
                    // offset. With ten million ticks per second, 10,200,000 at 48000 Hz gives
                    // 48,960.
                    var timestamp = __BaseTimestamp + (_ClockRate * millisecond / Constants.TicksPerSecond);
                    var frame = new AudioFrame(
                        -1,
                        new AudioBuffer(
                            DataBuffer.Wrap(block.Data),
                            _Decoder.InputFormat))
                    {
                        Timestamp = timestamp
                    };
                    _Decoder.ProcessFrame(frame);
                    // The step between the last two timestamps is kept, so the next pass can
                    // continue one step past the final frame.
                    if (_LastTimestamp != -1)
                    {
                        _LastTimestampChange = (int)(timestamp - _LastTimestamp);
                    }
                    _LastTimestamp = timestamp;
                }
            }
        }

        /// <summary>
        /// Releases the decoder and the sound converter, each only if it was created.
        /// </summary>
        protected override void DoDestroy()
        {
            _Decoder?.Destroy();
            _SoundConverter?.Destroy();
        }
    }
}
