using System;
using System.Collections.Generic;
using Xunit;

namespace VALMEBEX.BelneLio.Tests
{
    public class MediaTests
    {
        static short[] Samples(AudioBuffer buffer)
        {
            var data = buffer.DataBuffer;
            var samples = new short[data.Length / 2];
            for (var i = 0; i < samples.Length; i++)
            {
                samples[i] = (short)data.Read16Signed(i * 2);
            }
            return samples;
        }

        static short[] RoundTrip(AudioEncoder encoder, AudioDecoder decoder, DataBuffer pcm, int duration)
        {
            decoder.AddInput(encoder);
            var sink = new NullAudioSink(decoder.OutputFormat);
            sink.AddInput(decoder);
            var decoded = new List<short>();
            sink.OnProcessFrame += frame => decoded.AddRange(Samples(frame.Buffer));
            encoder.ProcessFrame(new AudioFrame(duration, new AudioBuffer(pcm, (AudioFormat)encoder.InputFormat)));

            return decoded.ToArray();
        }

        [Fact]
        public void ToneSurvivesG711AndL16()
        {
            foreach (var codec in new[] { "PCMU", "PCMA", "L16" })
            {
                var config = codec == "L16" ? new AudioConfig(48000, 2) : new AudioConfig(8000, 1);
                var pcm = new ToneGenerator(config, 440, 10000).CreateBuffer(20);
                var input = Samples(new AudioBuffer(pcm, new Pcm.Format(config)));
                short[] output;
                int error;
                if (codec == "PCMU") { output = RoundTrip(new Pcmu.Encoder(config), new Pcmu.Decoder(config), pcm, 20); error = 320; }
                else if (codec == "PCMA") { output = RoundTrip(new Pcma.Encoder(config), new Pcma.Decoder(config), pcm, 20); error = 320; }
                else { output = RoundTrip(new L16.Encoder(config), new L16.Decoder(config), pcm, 20); error = 0; }

                Assert.Equal(input.Length, output.Length);
                for (var i = 0; i < input.Length; i++)
                {
                    Assert.True(Math.Abs(input[i] - output[i]) <= error, codec + " sample " + i + ": " + input[i] + " became " + output[i]);
                }
            }
        }

        [Fact]
        public void DtmfToneSentIsReceivedAsItsDigit()
        {
            var sender = new Dtmf.Sender(8000);
            var receiver = new Dtmf.Receiver(8000);
            receiver.AddInput(sender);
            new NullAudioSink(receiver.OutputFormat).AddInput(receiver);
            var received = new List<string>();
            receiver.OnToneChange += tone => received.Add(tone.Value);

            sender.InsertTones(Dtmf.Tone.FromToneString("73", 100, 40));
            var timestamp = 1000L;
            for (var i = 0; i < 30 && sender.HasTone(); i++)
            {
                timestamp += 160;
                sender.RaiseTone(20, timestamp, 1234);
            }

            Assert.False(sender.HasTone());
            Assert.Equal(new[] { "7", Dtmf.Tone.EmptyValue, "3", Dtmf.Tone.EmptyValue }, received);
        }
    }
}
