/*
 * Runs the managed media pipeline through its main paths: G.711 and L16 round trips, DTMF sending
 * and detection, sample-rate and channel conversion, mixing, layout presets, RTCP compound parsing
 * and FEC recovery. Most tests wire pipes with AddInput, push frames into the head with
 * ProcessFrame and collect what a NullAudioSink or an event raises. Samples turns any PCM buffer
 * back into 16-bit values for comparison. Several tests read their results as soon as ProcessFrame
 * returns, so they expect the chain to run inside that call; the mixer test instead waits on an
 * event.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Xunit;

namespace VALMEBEX.BelneLio.Tests
{
    public class MediaTests
    {
        /// <summary>
        /// Reads the buffer as consecutive signed 16-bit samples; with an odd byte count the last
        /// byte is left out by the integer division.
        /// </summary>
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

        static short[] RoundTrip(AudioEncoder encoder, AudioDecoder decoder, DataBuffer pcm)
        {
            // Wiring order is encoder → decoder → sink, with the handler attached before the
            // single 20 ms frame is pushed. The array is returned right after ProcessFrame, so the
            // whole chain must deliver within that call.
            decoder.AddInput(encoder);
            var sink = new NullAudioSink(decoder.OutputFormat);
            sink.AddInput(decoder);
            var decoded = new List<short>();
            sink.OnProcessFrame += frame => decoded.AddRange(Samples(frame.LastBuffer));
            encoder.ProcessFrame(new AudioFrame(20, new AudioBuffer(pcm, encoder.InputFormat)));
            return decoded.ToArray();
        }

        [Fact]
        public void ToneSurvivesG711AndL16()
        {
            var narrow = new AudioConfig(8000, 1);
            var wide = new AudioConfig(48000, 2);
            var codecs = new[]
            {
                // G.711 keeps 4 bits of mantissa: at most half a 512 step off for samples under 16384
                Tuple.Create("PCMU", (AudioEncoder)new Pcmu.Encoder(narrow), (AudioDecoder)new Pcmu.Decoder(narrow), narrow, 256),
                Tuple.Create("PCMA", (AudioEncoder)new Pcma.Encoder(narrow), (AudioDecoder)new Pcma.Decoder(narrow), narrow, 256),
                Tuple.Create("L16", (AudioEncoder)new L16.Encoder(wide), (AudioDecoder)new L16.Decoder(wide), wide, 0),
            };
            foreach (var codec in codecs)
            {
                // An amplitude of 10000 keeps every sample under 16384, the range for which the
                // 256 tolerance above (half a 512 step) is stated.
                var pcm = new ToneGenerator(codec.Item4, 440, 10000).CreateBuffer(20);
                var input = Samples(new AudioBuffer(pcm, new Pcm.Format(codec.Item4)));
                var output = RoundTrip(codec.Item2, codec.Item3, pcm);

                // Equal lengths show the codec pair neither drops nor pads samples.
                Assert.Equal(input.Length, output.Length);
                for (var i = 0; i < input.Length; i++)
                {
                    // L16's tolerance of 0 requires a bit-exact round trip.
                    Assert.True(Math.Abs(input[i] - output[i]) <= codec.Item5, codec.Item1 + " sample " + i + ": " + input[i] + " became " + output[i]);
                }
            }
        }

        [Fact]
        public void DtmfToneSentIsReceivedAsItsDigit()
        {
            var sender = new Dtmf.Sender(8000);
            var receiver = new Dtmf.Receiver(8000);
            // Receiver follows sender, and the sink after the receiver closes the chain.
            receiver.AddInput(sender);
            new NullAudioSink(receiver.OutputFormat).AddInput(receiver);
            var received = new List<string>();
            receiver.OnToneChange += tone => received.Add(tone.Value);

            // Queues the tones for the digits 7 and 3.
            sender.InsertTones(Dtmf.Tone.FromToneString("73", 100, 40));
            var timestamp = 1000L;
            // Each call raises 20 ms: 160 ticks at 8000 Hz is 8000 × 0.02. The loop ends once the
            // sender has no tone left, and the cap of 30 calls (600 ms) stops it if that never
            // happens.
            for (var i = 0; i < 30 && sender.HasTone(); i++)
            {
                timestamp += 160;
                sender.RaiseTone(20, timestamp, 1234);
            }

            Assert.False(sender.HasTone());
            // Each digit is reported when it starts and again as the empty value when it ends,
            // giving four changes for two digits.
            Assert.Equal(new[] { "7", Dtmf.Tone.EmptyValue, "3", Dtmf.Tone.EmptyValue }, received);
        }

        [Fact]
        public void SoundConverterTurns48kStereoInto16kMonoTone()
        {
            var input = new AudioConfig(48000, 2);
            var output = new AudioConfig(16000, 1);
            var converter = new SoundConverter(input, output);
            var sink = new NullAudioSink(new Pcm.Format(output));
            sink.AddInput(converter);
            var frames = new List<short[]>();
            var timestamps = new List<long>();
            sink.OnProcessFrame += frame => { frames.Add(Samples(frame.LastBuffer)); timestamps.Add(frame.Timestamp); };

            var tone = new ToneGenerator(input, 500, 10000);
            for (var i = 0; i < 10; i++)
            {
                // A 20 ms frame at 48 kHz is 960 samples per channel, so input timestamps step by
                // 960.
                converter.ProcessFrame(new AudioFrame(20, new AudioBuffer(tone.CreateBuffer(20), new Pcm.Format(input))) { Timestamp = i * 960 });
            }

            Assert.Equal(10, frames.Count);
            // timestamps move to the output clock rate once: 960 at 48 kHz is 320 at 16 kHz
            Assert.Equal(Enumerable.Range(0, 10).Select(i => i * 320L), timestamps);
            // 320 samples is 20 ms of mono at 16 kHz: 16000 × 0.02.
            Assert.All(frames, samples => Assert.Equal(320, samples.Length));
            // the last 100 ms still hold a 500 Hz tone of the same amplitude: 100 zero crossings
            var last = new List<short>();
            // Only frames 5 to 9 are checked: 5 × 320 = 1600 samples, 100 ms at 16 kHz.
            for (var i = 5; i < 10; i++) last.AddRange(frames[i]);
            var crossings = 0;
            for (var i = 1; i < last.Count; i++)
            {
                if ((last[i - 1] < 0) != (last[i] < 0)) crossings++;
            }
            // A 500 Hz sine crosses zero twice a cycle: 0.1 s × 500 × 2 = 100. The range of 98 to
            // 102 allows for where the window cuts the wave.
            Assert.InRange(crossings, 98, 102);
            // The larger of the highest peak and the deepest trough must be within 10% of the
            // generated amplitude of 10000.
            Assert.InRange(Math.Max(last.Max(), -last.Min()), 9000, 11000);
        }

        [Fact]
        public void AudioMixerSumsTwoSources()
        {
            var config = new AudioConfig(8000, 1);
            var mixer = new AudioMixer(config, 100, 10);
            try
            {
                var sink = new NullAudioSink(new Pcm.Format(config));
                sink.AddInput(mixer);
                var mixed = new System.Threading.ManualResetEventSlim();
                // The event is set once every sample of a frame is within 1 of 3000, which is
                // source 1's 1000 plus source 2's 2000. The test waits on it instead of checking
                // straight after the loop.
                sink.OnProcessFrame += frame =>
                {
                    if (Samples(frame.LastBuffer).All(sample => Math.Abs(sample - 3000) <= 1)) mixed.Set();
                };

                for (var i = 0; i < 5; i++)
                {
                    foreach (var source in new[] { 1, 2 })
                    {
                        // 160 bytes hold 80 samples: 10 ms of mono at 8 kHz, matching the frame
                        // duration of 10.
                        var data = DataBuffer.Allocate(160, true);
                        for (var j = 0; j < 80; j++) data.Write16(source * 1000, j * 2);
                        // The synchronization source tells the mixer which of the two inputs a
                        // frame belongs to.
                        mixer.ProcessFrame(new AudioFrame(10, new AudioBuffer(data, new Pcm.Format(config))) { SynchronizationSource = source });
                    }
                }

                Assert.True(mixed.Wait(2000), "no frame of 1000 + 2000");
            }
            finally
            {
                mixer.Destroy();
            }
        }

        /// <summary>
        /// Flattens a frame into X, Y, Width and Height so it can be compared with an array
        /// literal.
        /// </summary>
        static int[] Box(LayoutFrame frame)
        {
            return new[] { frame.X, frame.Y, frame.Width, frame.Height };
        }

        [Fact]
        public void LayoutPresetsLayOutALocalAndThreeRemoteViews()
        {
            // FaceTime: the local view floats bottom right, a quarter of the size, 10 from the edges; the remotes tile the rest
            var facetime = LayoutPreset.Facetime.CalculateLayout(1280, 720, 3, LayoutOrigin.TopLeft);
            // 320 × 180 is a quarter of each side of 1280 × 720; 950 = 1280 − 320 − 10 and 530 =
            // 720 − 180 − 10.
            Assert.Equal(new[] { 950, 530, 320, 180 }, Box(facetime.LocalFrame));
            Assert.Equal(3, facetime.RemoteFrames.Length);
            Assert.Equal(1280, facetime.RemoteFrames.Sum(frame => frame.Width));
            for (var i = 0; i < 3; i++)
            {
                // Each remote starts where the previous one ends. Together with widths summing to
                // 1280, this means the remotes tile the full width without gaps or overlap.
                Assert.Equal(i == 0 ? 0 : facetime.RemoteFrames[i - 1].X + facetime.RemoteFrames[i - 1].Width, facetime.RemoteFrames[i].X);
                Assert.Equal(720, facetime.RemoteFrames[i].Height);
            }
            // from a bottom-left origin the same view sits 10 from the bottom
            Assert.Equal(new[] { 950, 10, 320, 180 }, Box(LayoutPreset.Facetime.CalculateLayout(1280, 720, 3, LayoutOrigin.BottomLeft).LocalFrame));

            // Skype: a third-size local block at the bottom centre, the remotes in a row above it
            var skype = LayoutPreset.Skype.CalculateLayout(1280, 720, 3, LayoutOrigin.TopLeft);
            // 1280 / 3 gives widths of 426 and 427: the block is 426 wide at X 427, leaving 427 on
            // each side. 240 is 720 / 3, and 480 = 720 − 240 puts it on the bottom edge.
            Assert.Equal(new[] { 427, 480, 426, 240 }, Box(skype.LocalFrame));
            Assert.Equal(3, skype.RemoteFrames.Length);
            // Every remote ends at least 10 above the local block and inside the width.
            Assert.All(skype.RemoteFrames, frame => Assert.True(frame.Y + frame.Height <= skype.LocalFrame.Y - 10 && frame.X + frame.Width <= 1280));
            // Every remote has its own X, so none are stacked in one column.
            Assert.Equal(skype.RemoteFrames.Length, skype.RemoteFrames.Select(frame => frame.X).Distinct().Count());
        }

        // a feedback frame the SDK only parses: common header, sender and media SSRCs, then the given FCI
        static DataBuffer FeedbackBuffer(int payloadType, int format, params byte[] fci)
        {
            // The 12-byte header is byte 0 = version 2 (0x80) with the format in the low bits,
            // byte 1 = payload type, bytes 2–3 = length in 32-bit words minus one, then sender
            // SSRC 1111 and media SSRC 2222. A 12-byte FCI gives 24 bytes and a length field of 5.
            var buffer = DataBuffer.Allocate(12 + fci.Length);
            buffer.Write8(0x80 | format, 0);
            buffer.Write8(payloadType, 1);
            buffer.Write16((12 + fci.Length) / 4 - 1, 2);
            buffer.Write32(1111, 4);
            buffer.Write32(2222, 8);
            for (var i = 0; i < fci.Length; i++) buffer.Write8(fci[i], 12 + i);
            return buffer;
        }

        [Fact]
        public void RtcpCompoundPacketWithSenderReportSdesAndFeedbackRoundTrips()
        {
            // Per RFC 4585, bitmask 0x0005 sets bits 0 and 2, marking packets 501 and 503 lost
            // besides 500.
            var nack = new GenericNack();
            nack.PacketId = 500;
            nack.BitmaskOfLostPackets = 0x0005;
            var frames = new MediaControlFrame[]
            {
                new SRControlFrame(1111, 0x0102030405060708L, 90000, 10, 1200),
                new SdesControlFrame(new SdesChunk(1111, new[] { new SdesItem(1, "cname@test") })),
                new GenericNackControlFrame(nack),
                new TmmbrControlFrame(300000, 2222),
                new TmmbnControlFrame(300000, 2222),
                new TransportCCControlFrame(FeedbackBuffer(205, 15, 0, 1, 0, 1, 0, 0, 0, 1, 0x20, 0x01, 0x04, 0)),
                new PliControlFrame(),
                new FirControlFrame(new FirEntry(7)),
                new LrrControlFrame(new LrrEntry(9, 1, 2)),
                new SliControlFrame(FeedbackBuffer(206, 2, 0x00, 0x40, 0x10, 0x05)),
                new RembControlFrame(500000, new long[] { 2222 }),
                // a BYE made with the parameterless constructor is read back as a BYE (payload type 203)
                new ByeControlFrame(),
            };
            // The frames' bytes are laid end to end in one buffer, the form of a compound RTCP
            // packet.
            var length = frames.Sum(frame => frame.DataBuffer.Length);
            var compound = DataBuffer.Allocate(length);
            var offset = 0;
            foreach (var frame in frames)
            {
                compound.Write(frame.DataBuffer, offset);
                offset += frame.DataBuffer.Length;
            }

            var parsed = MediaControlFrame.Parse(compound);

            // Parse must find every frame in order, as the same type and with the same bytes.
            Assert.Equal(frames.Select(frame => frame.GetType()), parsed.Select(frame => frame.GetType()));
            for (var i = 0; i < frames.Length; i++)
            {
                Assert.Equal(frames[i].DataBuffer.ToArray(), parsed[i].DataBuffer.ToArray());
            }
            var sr = (SRControlFrame)parsed[0];
            Assert.Equal(new long[] { 1111, 0x0102030405060708L, 90000, 10, 1200 }, new[] { sr.SynchronizationSource, sr.NtpTimestamp, sr.RtpTimestamp, sr.PacketCount, sr.OctetCount });
            var item = ((SdesControlFrame)parsed[1]).Chunks.Single().Items.Single();
            Assert.Equal("cname@test", item.Text);
            Assert.Equal(new[] { 500, 5 }, new[] { ((GenericNackControlFrame)parsed[2]).GenericNack.PacketId, ((GenericNackControlFrame)parsed[2]).GenericNack.BitmaskOfLostPackets });
            Assert.Equal(300000, ((TmmbrControlFrame)parsed[3]).Entry.MaximumBitrate);
            Assert.Equal(300000, ((TmmbnControlFrame)parsed[4]).Entry.MaximumBitrate);
            Assert.Equal(7, ((FirControlFrame)parsed[7]).Entry.SequenceNumber);
            Assert.Equal(9, ((LrrControlFrame)parsed[8]).Entry.SequenceNumber);
            Assert.Equal(new long[] { 2222 }, ((RembControlFrame)parsed[10]).SsrcEntries);
        }

        [Fact]
        public void FecRecoversALostPacket()
        {
            // one FEC packet recovers one loss, whichever mask; two losses it must leave alone
            foreach (var run in new[] { Tuple.Create(FecMaskType.Random, new[] { 1 }), Tuple.Create(FecMaskType.Bursty, new[] { 3 }), Tuple.Create(FecMaskType.Random, new[] { 0, 2 }) })
            {
                // one frame of four RTP packets of different lengths, the last with the marker
                var media = new List<byte[]>();
                for (var i = 0; i < 4; i++)
                {
                    // Packet i is a 12-byte RTP header plus 20 + 7i payload bytes, so the lengths
                    // are 32, 39, 46 and 53.
                    var packet = new byte[12 + 20 + i * 7];
                    packet[0] = 0x80;
                    // Payload type 96, with the marker bit on the fourth packet only.
                    packet[1] = (byte)((i == 3 ? 0x80 : 0) | 96);
                    // Sequence numbers 100 to 103, followed by the same timestamp and SSRC for all
                    // four.
                    packet[2] = 0; packet[3] = (byte)(100 + i);
                    packet[4] = 0; packet[5] = 1; packet[6] = 2; packet[7] = 3;
                    packet[8] = 0; packet[9] = 0; packet[10] = 0x04; packet[11] = 0xD2;
                    // The payload pattern differs per packet, so a wrongly rebuilt packet fails
                    // the comparison.
                    for (var j = 12; j < packet.Length; j++) packet[j] = (byte)(i * 31 + j);
                    media.Add(packet);
                }

                var producer = new Fec.Producer(new Fec.Context());
                producer.SetFecParameters(new FecProtectionParameters { MaskType = run.Item1 }, 0);
                var sent = new List<Fec.RawPacket>();
                foreach (var packet in media)
                {
                    // Each media packet is sent wrapped as RED with payload type 116 and also fed
                    // to the FEC generator; payload length and the 12-byte header length are
                    // passed for both.
                    sent.Add(producer.BuildRedPacket(packet, packet.Length - 12, 12, 116));
                    Assert.True(producer.AddRtpPacketAndGenerateFec(packet, packet.Length - 12, 12));
                }
                Assert.True(producer.FecAvailable);
                // 104 follows the media sequence numbers 100–103, and 117 is the FEC payload type
                // the receiver is given below.
                sent.Add(producer.GetFecPacket(116, 117, 104, 12));
                // Taking the packet clears availability, so the four media packets produce exactly
                // one FEC packet.
                Assert.False(producer.FecAvailable);

                var received = new Dictionary<int, byte[]>();
                var recovered = new List<int>();
                // Packets are keyed by the RTP sequence number in bytes 2–3, and rebuilt ones are
                // noted separately.
                var receiver = new Fec.Receiver((raw, isRecovered) =>
                {
                    var sequenceNumber = (raw.Data[2] << 8) | raw.Data[3];
                    received[sequenceNumber] = raw.Data.Take(raw.Length).ToArray();
                    if (isRecovered) recovered.Add(sequenceNumber);
                });
                for (var i = 0; i < sent.Count; i++)
                {
                    // Loss indices are positions in the sent list, so only media packets (0–3) are
                    // dropped, never the FEC packet at 4.
                    if (run.Item2.Contains(i)) continue; // lost
                    // 100 + i matches each packet's own sequence number, including 104 for the FEC
                    // packet.
                    Assert.True(receiver.AddReceivedRedPacket(12, 100 + i, sent[i].Data, sent[i].Length, 117));
                    Assert.True(receiver.ProcessReceivedFec());
                }

                // A single loss must be rebuilt; with two losses nothing may be recovered.
                Assert.Equal(run.Item2.Length == 1 ? new[] { 100 + run.Item2[0] } : new int[0], recovered);
                for (var i = 0; i < 4; i++)
                {
                    // With one loss, all four packets, including the rebuilt one and its exact
                    // length, must match byte for byte. With two losses, only the survivors are
                    // compared.
                    if (run.Item2.Length == 1 || !run.Item2.Contains(i)) Assert.Equal(media[i], received[100 + i]);
                }
                Assert.Equal(4 - (run.Item2.Length == 1 ? 0 : 2), received.Count);
            }
        }
    }
}
