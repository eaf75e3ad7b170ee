/*
 * Records generated audio and video through the file recorders and plays some of the files back
 * through the matching sources, checking header fields and frame counts in the written bytes.
 * Audio comes from ToneFrames, ten 20 ms frames, and Record opens a recorder, writes each frame
 * with a sample-clock timestamp and returns the path it takes before Close. Video comes from
 * FakeVideoFrames, which copies frames raised by a fake source, and one test encodes them to VP8
 * first. Each test works in a fresh temporary folder that the constructor creates and Dispose
 * removes, and playback is awaited through an end event with a five-second limit.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;

namespace VALMEBEX.BelneLio.Tests
{
    /// <summary>
    /// xUnit creates a new instance for each test and calls Dispose after it, so every test gets
    /// its own folder.
    /// </summary>
    public class RecorderTests : IDisposable
    {
        /// <summary>
        /// A random GUID in the name keeps concurrent runs from sharing a folder.
        /// </summary>
        readonly string _Directory = Path.Combine(Path.GetTempPath(), "belnelio-recorder-" + Guid.NewGuid().ToString("N"));

        public RecorderTests()
        {
            Directory.CreateDirectory(_Directory);
        }

        public void Dispose()
        {
            // Deletes recursively, together with every file the test wrote.
            Directory.Delete(_Directory, true);
        }

        // ten 20 ms frames of a 440 Hz tone, 8 kHz mono, PCM and PCMU
        static List<AudioBuffer> ToneFrames(AudioFormat format)
        {
            // At 8 kHz each 20 ms frame is 160 samples: 320 bytes of 16-bit PCM, or 160 bytes once
            // encoded to PCMU.
            var config = new AudioConfig(8000, 1);
            var tone = new ToneGenerator(config, 440, 10000);
            var buffers = new List<AudioBuffer>();
            for (var i = 0; i < 10; i++)
            {
                var pcm = tone.CreateBuffer(20);
                // For PCMU each signed 16-bit sample is compressed to one byte, which halves the
                // buffer; PCM frames pass through as generated.
                if (format.IsPcmu)
                {
                    var encoded = DataBuffer.Allocate(pcm.Length / 2);
                    for (var j = 0; j < encoded.Length; j++) encoded.Write8(Pcmu.Codec.Compress(pcm.Read16Signed(j * 2)), j);
                    pcm = encoded;
                }
                buffers.Add(new AudioBuffer(pcm, format));
            }
            return buffers;
        }

        string Record(MediaRecorder<AudioBuffer, AudioFormat> recorder, AudioFormat format)
        {
            // Opened is asserted before any write because Open is not expected to throw when it
            // fails.
            recorder.Open();
            Assert.True(recorder.Opened);
            var timestamp = 0L;
            foreach (var buffer in ToneFrames(format))
            {
                Assert.True(recorder.Write(buffer, timestamp));
                // Timestamps advance by 160, one frame of samples at 8 kHz, so ten frames end at
                // 1600.
                timestamp += 160;
            }
            // The path is read before Close.
            var path = recorder.OpenPath;
            recorder.Close();
            return path;
        }

        static int Le32(byte[] bytes, int index)
        {
            // BitConverter follows machine byte order and the file fields are little-endian, so
            // these helpers read them correctly on little-endian machines.
            return BitConverter.ToInt32(bytes, index);
        }

        static int Le16(byte[] bytes, int index)
        {
            // Returns the 16-bit field sign-extended to int.
            return BitConverter.ToInt16(bytes, index);
        }

        [Fact]
        public void WaveOggAndMatroskaRecordersWriteHeadersAndEveryFrame()
        {
            var pcm = new Pcm.Format(8000, 1);
            var pcmu = new Pcmu.Format(8000, 1);

            var wave = File.ReadAllBytes(Record(new Wave.AudioRecorder(Path.Combine(_Directory, "a.wav"), pcm), pcm));
            Assert.Equal("RIFF", System.Text.Encoding.ASCII.GetString(wave, 0, 4));
            Assert.Equal("WAVEfmt ", System.Text.Encoding.ASCII.GetString(wave, 8, 8));
            Assert.Equal(1, Le16(wave, 20));       // PCM
            Assert.Equal(1, Le16(wave, 22));       // channels
            Assert.Equal(8000, Le32(wave, 24));    // sample rate
            // Byte rate is 8000 samples × 1 channel × 2 bytes = 16000.
            Assert.Equal(16000, Le32(wave, 28));   // byte rate
            Assert.Equal(16, Le16(wave, 34));      // bits per sample
            Assert.Equal("data", System.Text.Encoding.ASCII.GetString(wave, 36, 4));
            // Data size is 10 frames × 320 bytes = 3200.
            Assert.Equal(3200, Le32(wave, 40));
            // The RIFF size field excludes its own 8-byte chunk header.
            Assert.Equal(wave.Length - 8, Le32(wave, 4));
            Assert.Equal(44 + 3200, wave.Length);

            // a path whose folder is a plain file can't be opened: writes are refused and closing is harmless
            File.WriteAllText(Path.Combine(_Directory, "plain"), "");
            // The folder in this path is a plain file, so Open cannot create the recording.
            var unopened = new Wave.AudioRecorder(Path.Combine(_Directory, "plain", "a.wav"), pcm);
            unopened.Open();
            Assert.False(unopened.Opened);
            // A write to a recorder that did not open returns false instead of throwing.
            Assert.False(unopened.Write(ToneFrames(pcm)[0], 0));
            unopened.Close();

            var ogg = File.ReadAllBytes(Record(new Ogg.AudioRecorder(Path.Combine(_Directory, "a.ogg"), pcmu), pcmu));
            var pages = new List<Tuple<int, long, byte[]>>(); // header type, granule position, payload
            // Walks the pages: 27 fixed header bytes, with byte 26 the segment count, then that
            // many lacing values whose sum is the payload length.
            for (var index = 0; index < ogg.Length;)
            {
                Assert.Equal("OggS", System.Text.Encoding.ASCII.GetString(ogg, index, 4));
                var segments = ogg[index + 26];
                var length = 0;
                for (var i = 0; i < segments; i++) length += ogg[index + 27 + i];
                var payload = new byte[length];
                Array.Copy(ogg, index + 27 + segments, payload, 0, length);
                // Byte 5 is the header type flag and bytes 6 to 13 the granule position.
                pages.Add(Tuple.Create((int)ogg[index + 5], BitConverter.ToInt64(ogg, index + 6), payload));
                index += 27 + segments + length;
            }
            // Two header pages come first, then one page per frame.
            Assert.Equal(2 + 10, pages.Count);
            // Flag bit 2 marks the beginning of the stream on the first page.
            Assert.Equal(2, pages[0].Item1 & 2); // beginning of stream
            Assert.Equal("PCM     ", System.Text.Encoding.ASCII.GetString(pages[0].Item3, 0, 8));
            // Each audio page holds one 160-byte PCMU frame.
            Assert.All(pages.Skip(2), page => Assert.Equal(160, page.Item3.Length));
            // The last granule position equals the sample count, 10 × 160 = 1600.
            Assert.Equal(1600, pages.Last().Item2);

            var mkv = File.ReadAllBytes(Record(new Matroska.AudioRecorder(Path.Combine(_Directory, "a.mkv"), pcmu), pcmu));
            // The file starts with the four-byte EBML header ID.
            Assert.Equal(new byte[] { 0x1A, 0x45, 0xDF, 0xA3 }, mkv.Take(4).ToArray());
            var segment = new Matroska.File(mkv).Segment;
            var track = segment.Tracks.SelectMany(t => t.TrackEntries).Single();
            Assert.Equal(Matroska.TrackEntry.PcmCodecId, track.CodecId);
            // CodecPrivate begins with a 16-bit format tag, which must name PCMU.
            Assert.Equal(Matroska.TrackEntry.PcmuFormatTag, Le16(track.CodecPrivate, 0));
            // Blocks are counted across all clusters, however the recorder splits them.
            Assert.Equal(10, segment.Clusters.Sum(cluster => cluster.SimpleBlocks.Length));
        }

        /// <summary>
        /// The recorded track is PCMU, so the Opus decoder factory is not expected to run.
        /// </summary>
        class PcmMatroskaAudioSource : Matroska.AudioSource
        {
            public PcmMatroskaAudioSource(string path) : base(path) { }
            protected override AudioDecoder CreateOpusDecoder(AudioConfig config) { throw new NotSupportedException(); }
        }

        /// <summary>
        /// Only the VP8 factory returns a decoder; the other codecs throw.
        /// </summary>
        class Vp8MatroskaVideoSource : Matroska.VideoSource
        {
            public Vp8MatroskaVideoSource(string path) : base(path) { }
            protected override VideoDecoder CreateVp8Decoder() { return new Vp8.Decoder(); }
            protected override VideoDecoder CreateVp9Decoder() { throw new NotSupportedException(); }
            protected override VideoDecoder CreateH264Decoder() { throw new NotSupportedException(); }
        }

        [Fact]
        public void MatroskaAudioSourcePlaysRecordedTone()
        {
            var pcmu = new Pcmu.Format(8000, 1);
            var path = Record(new Matroska.AudioRecorder(Path.Combine(_Directory, "tone.mkv"), pcmu), pcmu);

            // With StopCaptureOnEnd set, the test waits for OnEnded instead of stopping playback
            // itself.
            var source = new PcmMatroskaAudioSource(path) { StopCaptureOnEnd = true };
            var samples = new List<short>();
            var ended = new ManualResetEventSlim();
            source.OnRaiseFrame += frame =>
            {
                var data = frame.LastBuffer.DataBuffer;
                // Frames are read as signed 16-bit samples, two bytes each.
                for (var i = 0; i < data.Length; i += 2) samples.Add((short)data.Read16Signed(i));
            };
            source.OnEnded += () => ended.Set();
            source.Start().WaitForResult();
            try
            {
                // The wait is bounded at five seconds; the finally block stops and destroys the
                // source even if the wait fails.
                Assert.True(ended.Wait(5000), "the source did not reach the end");
            }
            finally
            {
                source.Stop().WaitForResult();
                source.Destroy();
            }

            // 200 ms of 440 Hz played as 48 kHz stereo
            Assert.InRange(samples.Count, 2 * 9600 - 2 * 480, 2 * 9600);
            // The count above allows 200 ms at 48 kHz stereo (2 × 9600 values) less up to 2 × 480
            // values, 10 ms; the peak must lie near the 10000 passed to ToneGenerator.
            Assert.InRange(samples.Max(), 8000, 11000);
        }

        static List<VideoBuffer> FakeVideoFrames(int count)
        {
            // 160 × 120 I420 frames at 30 frames per second.
            var source = new FakeVideoSource(new VideoConfig(160, 120, 30), VideoFormat.I420);
            var buffers = new List<VideoBuffer>();
            var done = new ManualResetEventSlim();
            source.OnRaiseFrame += frame =>
            {
                // The list is read by the test thread after done is set; the lock keeps the count
                // check and the add together.
                lock (buffers)
                {
                    var buffer = frame.LastBuffer;
                    if (buffers.Count < count)
                    {
                        // The data is copied into a new array, so a kept frame does not share the
                        // buffer the source raised.
                        buffers.Add(new VideoBuffer(buffer.Width, buffer.Height, DataBuffer.Wrap(buffer.DataBuffer.ToArray()), buffer.Format));
                    }
                    // Frames beyond the count are dropped; done is set once the count is reached.
                    if (buffers.Count == count) done.Set();
                }
            };
            source.Start().WaitForResult();
            Assert.True(done.Wait(5000), "the fake video source raised too few frames");
            source.Stop().WaitForResult();
            return buffers;
        }

        [Fact]
        public void Y4mRecorderAndSourceRoundTripFakeVideo()
        {
            var frames = FakeVideoFrames(10);
            var recorder = new Yuv4Mpeg.VideoRecorder(Path.Combine(_Directory, "v.y4m"));
            recorder.Open();
            // Timestamps step by 3000, one frame at 30 fps on a 90 kHz clock.
            for (var i = 0; i < frames.Count; i++) Assert.True(recorder.Write(frames[i], i * 3000));
            var path = recorder.OpenPath;
            recorder.Close();

            var bytes = File.ReadAllBytes(path);
            var header = System.Text.Encoding.ASCII.GetString(bytes, 0, Array.IndexOf(bytes, (byte)'\n'));
            // The header gives zero-padded width and height, a 30:1 frame rate, progressive
            // frames, 1:1 pixel aspect and 4:2:0 colour.
            Assert.Matches(@"^YUV4MPEG2 W0160 H0120 F30:1 Ip A1:1 C420$", header);
            // Each frame is a FRAME line followed by an I420 picture of 160 × 120 × 3/2 = 28800
            // bytes.
            var frameLength = "FRAME\n".Length + 160 * 120 * 3 / 2;
            // The file holds the header line, its newline and ten frames.
            Assert.Equal(header.Length + 1 + 10 * frameLength, bytes.Length);

            var source = new Yuv4Mpeg.VideoSource(path);
            var played = new List<VideoBuffer>();
            var ended = new ManualResetEventSlim();
            // Frames raised after the end event are not counted.
            source.OnRaiseFrame += frame => { if (!ended.IsSet) played.Add(frame.LastBuffer); };
            source.OnEnded += () => ended.Set();
            source.Start().WaitForResult();
            try
            {
                Assert.True(ended.Wait(5000), "the source did not reach the end");
            }
            finally
            {
                source.Stop().WaitForResult();
            }
            Assert.Equal(10, played.Count);
            Assert.All(played, buffer => Assert.Equal(new[] { 160, 120 }, new[] { buffer.Width, buffer.Height }));
        }

        [Fact]
        public void IvfAndMatroskaRecordVp8AndMatroskaSourcePlaysItBack()
        {
            var encoder = new Vp8.Encoder();
            // A sink is attached to the encoder's output before any frame is processed.
            new NullVideoSink(encoder.OutputFormat).AddInput(encoder);
            var encoded = new List<VideoBuffer>();
            // Each encoded frame's bytes are copied before the frame is kept.
            encoder.OnRaiseFrame += frame => encoded.Add(new VideoBuffer(frame.LastBuffer.Width, frame.LastBuffer.Height, DataBuffer.Wrap(frame.LastBuffer.DataBuffer.ToArray()), frame.LastBuffer.Format));
            var timestamp = 0L;
            foreach (var buffer in FakeVideoFrames(10))
            {
                encoder.ProcessFrame(new VideoFrame(buffer) { Timestamp = timestamp });
                timestamp += 3000;
            }
            encoder.Destroy();
            Assert.Equal(10, encoded.Count);

            var ivf = new Ivf.VideoRecorder(Path.Combine(_Directory, "v.ivf"));
            ivf.Open();
            for (var i = 0; i < encoded.Count; i++) Assert.True(ivf.Write(encoded[i], i * 3000));
            var ivfPath = ivf.OpenPath;
            ivf.Close();
            var bytes = File.ReadAllBytes(ivfPath);
            // IVF has its signature at byte 0 and the four-character codec code at byte 8.
            Assert.Equal("DKIFVP80", System.Text.Encoding.ASCII.GetString(bytes, 0, 4) + System.Text.Encoding.ASCII.GetString(bytes, 8, 4));
            // Header length 32 at byte 6, width and height at bytes 12 and 14, and the frame count
            // at byte 24.
            Assert.Equal(new[] { 32, 160, 120, 10 }, new[] { Le16(bytes, 6), Le16(bytes, 12), Le16(bytes, 14), Le32(bytes, 24) });
            // Each frame follows with its own 12-byte frame header.
            Assert.Equal(32 + encoded.Sum(buffer => 12 + buffer.DataBuffer.Length), bytes.Length);
            // scale codes 1 and 3 upscale a key frame's width by 5/4 and its height by 2 (RFC 6386 9.1)
            var scaled = encoded[0].DataBuffer.ToArray();
            // Bytes 7 and 9 are the high bytes of width and height in the key frame header, and
            // their top two bits hold the scale. 0x40 sets scale 1, giving width 160 × 5 / 4 =
            // 200; 0xC0 sets scale 3, giving height 120 × 2 = 240.
            scaled[7] |= 0x40;
            scaled[9] |= 0xC0;
            Assert.Equal(new[] { 200, 240 }, new[] { Vp8.Utility.DeriveWidth(DataBuffer.Wrap(scaled)), Vp8.Utility.DeriveHeight(DataBuffer.Wrap(scaled)) });

            // The recorder gets the encoded frames' format, so the track must name VP8.
            var mkv = new Matroska.VideoRecorder(Path.Combine(_Directory, "v.mkv"), encoded[0].Format);
            mkv.Open();
            for (var i = 0; i < encoded.Count; i++) Assert.True(mkv.Write(encoded[i], i * 3000));
            var mkvPath = mkv.OpenPath;
            mkv.Close();
            var segment = new Matroska.File(File.ReadAllBytes(mkvPath)).Segment;
            var track = segment.Tracks.SelectMany(t => t.TrackEntries).Single();
            Assert.Equal(Matroska.TrackEntry.Vp8CodecId, track.CodecId);
            Assert.Equal(10, segment.Clusters.Sum(cluster => cluster.SimpleBlocks.Length));

            var source = new Vp8MatroskaVideoSource(mkvPath) { StopCaptureOnEnd = true };
            var played = new List<VideoBuffer>();
            var ended = new ManualResetEventSlim();
            source.OnRaiseFrame += frame => played.Add(frame.LastBuffer);
            source.OnEnded += () => ended.Set();
            source.Start().WaitForResult();
            try
            {
                Assert.True(ended.Wait(5000), "the source did not reach the end");
            }
            finally
            {
                source.Stop().WaitForResult();
                source.Destroy();
            }
            // All ten frames must decode back at the fake source's 160 × 120 size.
            Assert.Equal(10, played.Count);
            Assert.All(played, buffer => Assert.Equal(new[] { 160, 120 }, new[] { buffer.Width, buffer.Height }));
        }
    }
}
