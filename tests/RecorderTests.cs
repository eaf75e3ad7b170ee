using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;

namespace VALMEBEX.BelneLio.Tests
{
    public class RecorderTests : IDisposable
    {
        readonly string _Directory = Path.Combine(Path.GetTempPath(), "belnelio-recorder-" + Guid.NewGuid().ToString("N"));

        public RecorderTests()
        {
            Directory.CreateDirectory(_Directory);
        }

        public void Dispose()
        {
            Directory.Delete(_Directory, true);
        }

        // ten 20 ms frames of a 440 Hz tone, 8 kHz mono, PCM and PCMU
        static List<AudioBuffer> ToneFrames(AudioFormat format)
        {
            var config = new AudioConfig(8000, 1);
            var tone = new ToneGenerator(config, 440, 10000);
            var buffers = new List<AudioBuffer>();
            for (var i = 0; i < 10; i++)
            {
                var pcm = tone.CreateBuffer(20);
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
            recorder.Open();
            Assert.True(recorder.Opened);
            var timestamp = 0L;
            foreach (var buffer in ToneFrames(format))
            {
                Assert.True(recorder.Write(buffer, timestamp));
                timestamp += 160;
            }
            var path = recorder.OpenPath;
            recorder.Close();
            return path;
        }

        static int Le32(byte[] bytes, int index)
        {
            return BitConverter.ToInt32(bytes, index);
        }

        static int Le16(byte[] bytes, int index)
        {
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
            Assert.Equal(16000, Le32(wave, 28));   // byte rate
            Assert.Equal(16, Le16(wave, 34));      // bits per sample
            Assert.Equal("data", System.Text.Encoding.ASCII.GetString(wave, 36, 4));
            Assert.Equal(3200, Le32(wave, 40));
            Assert.Equal(wave.Length - 8, Le32(wave, 4));
            Assert.Equal(44 + 3200, wave.Length);

            var ogg = File.ReadAllBytes(Record(new Ogg.AudioRecorder(Path.Combine(_Directory, "a.ogg"), pcmu), pcmu));
            var pages = new List<Tuple<int, long, byte[]>>(); // header type, granule position, payload
            for (var index = 0; index < ogg.Length;)
            {
                Assert.Equal("OggS", System.Text.Encoding.ASCII.GetString(ogg, index, 4));
                var segments = ogg[index + 26];
                var length = 0;
                for (var i = 0; i < segments; i++) length += ogg[index + 27 + i];
                var payload = new byte[length];
                Array.Copy(ogg, index + 27 + segments, payload, 0, length);
                pages.Add(Tuple.Create((int)ogg[index + 5], BitConverter.ToInt64(ogg, index + 6), payload));
                index += 27 + segments + length;
            }
            Assert.Equal(2 + 10, pages.Count);
            Assert.Equal(2, pages[0].Item1 & 2); // beginning of stream
            Assert.Equal("PCM     ", System.Text.Encoding.ASCII.GetString(pages[0].Item3, 0, 8));
            Assert.All(pages.Skip(2), page => Assert.Equal(160, page.Item3.Length));
            Assert.Equal(1600, pages.Last().Item2);

            var mkv = File.ReadAllBytes(Record(new Matroska.AudioRecorder(Path.Combine(_Directory, "a.mkv"), pcmu), pcmu));
            Assert.Equal(new byte[] { 0x1A, 0x45, 0xDF, 0xA3 }, mkv.Take(4).ToArray());
            var segment = new Matroska.File(mkv).Segment;
            var track = segment.Tracks.SelectMany(t => t.TrackEntries).Single();
            Assert.Equal(Matroska.TrackEntry.PcmCodecId, track.CodecId);
            Assert.Equal(Matroska.TrackEntry.PcmuFormatTag, Le16(track.CodecPrivate, 0));
            Assert.Equal(10, segment.Clusters.Sum(cluster => cluster.SimpleBlocks.Length));
        }
    }
}
