/*
 * Exercises the native codec and image wrappers: VPX start-up, an Opus round trip with one lost
 * frame, VP8/VP9 colour round trips and forced key frames, VP8 key-frame requests and size
 * changes, VP8 rate control, libyuv conversion and scaling, RTP packetization for VP8, VP9 and
 * H.264, a chained video pipeline watched for over-freed pooled buffers, and bitmap conversion.
 * Helpers build synthetic input (a continuous sine, random noise, a moving pattern) and measure
 * output (mid-picture colour, RMS, best correlation over delays). Native objects and registered
 * log providers are released in finally blocks.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Xunit;

namespace VALMEBEX.BelneLio.Tests
{
    public class NativeCodecTests
    {
        [Fact]
        public void VpxInitializePassesItsRoundTripCheck()
        {
            Assert.True(Vpx.Utility.Initialize());
        }

        // 20 ms of a 440 Hz stereo sine at 48 kHz, frame n of a continuous tone
        static short[] Tone(int frame)
        {
            // Phase comes from the absolute sample index frame × 960 + i, so consecutive frames
            // join without a jump. Left and right get identical values, 1920 interleaved samples
            // in all.
            var samples = new short[960 * 2];
            for (var i = 0; i < 960; i++)
            {
                var value = (short)(8000 * Math.Sin(2 * Math.PI * 440 * (frame * 960 + i) / 48000.0));
                samples[2 * i] = value;
                samples[2 * i + 1] = value;
            }
            return samples;
        }

        static AudioFrame PcmFrame(short[] samples, int frameNumber)
        {
            var bytes = new byte[samples.Length * 2];
            // The shorts' in-memory bytes are copied as they are; the Samples helper below
            // reverses this with the same kind of copy.
            Buffer.BlockCopy(samples, 0, bytes, 0, bytes.Length);
            var buffer = new AudioBuffer(DataBuffer.Wrap(bytes, true), new Pcm.Format(Opus.Format.DefaultConfig));
            // Timestamps count 48 kHz ticks, 960 per 20 ms frame.
            return new AudioFrame(20, buffer) { Timestamp = frameNumber * 960L };
        }

        static short[] Samples(AudioBuffer buffer)
        {
            var data = buffer.DataBuffer;
            var samples = new short[data.Length / 2];
            // Copying starts at the buffer's Index in its backing array, so a buffer that does not
            // start at offset zero is still read correctly.
            Buffer.BlockCopy(data.Data, data.Index, samples, 0, data.Length);
            return samples;
        }

        [Fact]
        public void OpusFramesEncodeAndDecodeCloseToTheInputAndALostFrameIsConcealed()
        {
            var encoder = new Opus.Encoder();
            var decoder = new Opus.Decoder();
            var packets = new List<Tuple<long, byte[]>>();
            // One packet per input frame is expected, each kept with its timestamp.
            encoder.OnRaiseFrame += (frame) => packets.Add(Tuple.Create(frame.Timestamp, frame.LastBuffer.DataBuffer.ToArray()));
            var decoded = new List<Tuple<bool, short[]>>();
            // Item1 marks frames produced by concealment or FEC rather than decoded from a packet.
            decoder.OnRaiseFrame += (frame) => decoded.Add(Tuple.Create(frame.LastBuffer.GeneratedByPlc || frame.LastBuffer.RecoveredByFec, Samples(frame.LastBuffer)));

            // settings made before the first frame, when there is no native encoder yet, still hold after it is encoded; DisableFec keeps FEC off though the remote asks for it
            encoder.Quality = 0.5;
            // Together with Quality 0.5 above, this is checked after encoding as Complexity 5 and
            // a 5 percent loss threshold.
            encoder.PercentLossToTriggerFEC = 5;
            encoder.DisableFec = true;
            encoder.ProcessSdpMediaDescriptionFromInput(Sdp.MediaDescription.Parse("m=audio 9 UDP/TLS/RTP/SAVPF 111\r\na=rtpmap:111 opus/48000/2\r\na=fmtp:111 useinbandfec=1\r\n"), false, false);

            const int frames = 10;
            var input = new List<short>();
            for (var n = 0; n < frames; n++)
            {
                var tone = Tone(n);
                input.AddRange(tone);
                encoder.ProcessFrame(PcmFrame(tone, n));
            }
            // Every one of the ten frames must yield a packet of 10 to 400 bytes.
            Assert.Equal(frames, packets.Count);
            Assert.All(packets, p => Assert.InRange(p.Item2.Length, 10, 400));
            Assert.Equal(new[] { 5, 5 }, new[] { encoder.CodecConfig.Complexity, encoder.PercentLossToTriggerFEC });
            Assert.False(encoder.CodecConfig.ForwardErrorCorrection);

            // Skipping packet 6 leaves a gap in timestamps: packet 5 is at 4800 and packet 7 at
            // 6720, 1920 ticks apart instead of 960.
            const int lost = 6;
            foreach (var packet in packets.Where((p, i) => i != lost))
            {
                var buffer = new AudioBuffer(DataBuffer.Wrap(packet.Item2), new Opus.Format());
                decoder.ProcessFrame(new AudioFrame(20, buffer) { Timestamp = packet.Item1 });
            }
            // Both are destroyed before the checks, since the handlers have already collected
            // everything.
            encoder.Destroy();
            decoder.Destroy();

            // Ten frames from nine packets means the decoder filled the gap.
            Assert.Equal(frames, decoded.Count);
            Assert.Equal(new[] { lost }, Enumerable.Range(0, frames).Where(i => decoded[i].Item1));
            Assert.All(decoded, d => Assert.Equal(960 * 2, d.Item2.Length));
            // The tone's RMS is 8000 / √2 ≈ 5657, so 1000 rules out a silent or near-silent
            // concealed frame.
            Assert.True(Rms(decoded[lost].Item2) > 1000, "the concealed frame carries on the tone");

            // the frames before the loss match the input, allowing for the codec's delay
            var output = decoded.Take(lost).SelectMany(d => d.Item2).ToArray();
            // Compares the six frames before the loss (11520 samples) at delays of up to 960
            // samples, 480 stereo pairs or 10 ms.
            Assert.True(BestCorrelation(input.ToArray(), output, 960) > 0.9);
        }

        // a mid-picture pixel's Y, U, V (or R, G, B)
        static int[] Colour(VideoBuffer buffer)
        {
            // Luma index is row Height / 2, column Width / 2; chroma halves both for the
            // quarter-size U and V planes. At 160 × 120 that is 160 × 60 + 80 = 9680 and 80 × 30 +
            // 40 = 2440.
            var index = buffer.Width * (buffer.Height / 2) + buffer.Width / 2;
            var chroma = (buffer.Width / 2) * (buffer.Height / 4) + buffer.Width / 4;
            return buffer.Format.IsYuvType
                ? new[] { buffer.GetYValue(index), buffer.GetUValue(chroma), buffer.GetVValue(chroma) }
                : new[] { buffer.GetRValue(index), buffer.GetGValue(index), buffer.GetBValue(index) };
        }

        static void AssertColour(int[] expected, int[] actual, int tolerance)
        {
            for (var i = 0; i < 3; i++)
            {
                // A failure on any component prints all three of both colours.
                Assert.True(Math.Abs(expected[i] - actual[i]) <= tolerance, string.Format("expected {0}, got {1}", string.Join(",", expected), string.Join(",", actual)));
            }
        }

        public static IEnumerable<object[]> VpxCodecs()
        {
            yield return new object[] { "VP8" };
            yield return new object[] { "VP9" };
        }

        [Theory]
        [MemberData(nameof(VpxCodecs))]
        public void VpxFrameOfAKnownColourEncodesAndDecodesBackAndAForcedKeyFrameIsAKeyFrame(string codec)
        {
            Vpx.Encoder encoder = codec == "VP8" ? (Vpx.Encoder)new Vp8.Encoder() : new Vp9.Encoder();
            Vpx.Decoder decoder = codec == "VP8" ? (Vpx.Decoder)new Vp8.Decoder() : new Vp9.Decoder();
            Func<DataBuffer, bool> isKeyFrame = codec == "VP8" ? (Func<DataBuffer, bool>)Vp8.Utility.IsKeyFrame : Vp9.Utility.IsKeyFrame;
            // One uniform colour, so the mid-picture sample stands for the whole frame after a
            // lossy round trip.
            var input = VideoBuffer.CreateCustom(160, 120, 200, 40, 90, VideoFormat.I420Name);
            try
            {
                var keyFrames = new List<bool>();
                VideoBuffer decoded = null;
                for (var n = 0; n < 4; n++)
                {
                    // Only the fourth encode is forced; the first is expected to be a key frame as
                    // the encoder's first output.
                    encoder.ForceKeyFrame = n == 3;
                    var encoded = encoder.ProcessBuffer(input).WaitForResult();
                    keyFrames.Add(isKeyFrame(encoded.DataBuffer));
                    decoded = decoder.ProcessBuffer(encoded).WaitForResult();
                }
                // The middle two frames must be delta frames, so the fourth is a key frame only
                // because it was forced.
                Assert.Equal(new[] { true, false, false, true }, keyFrames);
                Assert.Equal(160, decoded.Width);
                Assert.Equal(120, decoded.Height);
                AssertColour(Colour(input), Colour(decoded), 8);
            }
            finally
            {
                encoder.Destroy();
                decoder.Destroy();
            }
        }

        [Fact]
        public void Vp8DecoderAsksForAKeyFrameBeforeItHasOneAndFollowsTheEncoderToANewSize()
        {
            var encoder = new Vp8.Encoder();
            var decoder = new Vp8.Decoder();
            var requests = new List<MediaControlFrame>();
            // Only PLI and FIR frames, the key-frame requests, are kept.
            decoder.OnRaiseControlFrames += (frames) => requests.AddRange(frames.Where(f => f is PliControlFrame || f is FirControlFrame));
            var decoded = new List<VideoBuffer>();
            decoder.OnRaiseFrame += (frame) => decoded.Add(frame.LastBuffer);
            try
            {
                // Different seeds give different pictures, so the second frame is a real delta of
                // the first.
                var key = encoder.ProcessBuffer(Noise(160, 120, 1)).WaitForResult();
                var delta = encoder.ProcessBuffer(Noise(160, 120, 2)).WaitForResult();
                Assert.False(Vp8.Utility.IsKeyFrame(delta.DataBuffer));

                // joined mid-stream: a delta frame can't be decoded
                decoder.ProcessFrame(new VideoFrame(delta));
                Assert.Empty(decoded);
                // Besides raising nothing, the decoder must have asked for a key frame.
                Assert.NotEmpty(requests);

                decoder.ProcessFrame(new VideoFrame(key));
                // Decoding now works from the key frame, at its 160 × 120 size.
                Assert.Equal(new[] { 160, 120 }, new[] { decoded.Last().Width, decoded.Last().Height });

                // the camera changes size: the encoder starts again with a key frame
                var larger = encoder.ProcessBuffer(Noise(320, 240, 3)).WaitForResult();
                Assert.True(Vp8.Utility.IsKeyFrame(larger.DataBuffer));
                decoder.ProcessFrame(new VideoFrame(larger));
                Assert.Equal(new[] { 320, 240 }, new[] { decoded.Last().Width, decoded.Last().Height });
            }
            finally
            {
                encoder.Destroy();
                decoder.Destroy();
            }
        }

        [Fact]
        public void Vp8EncoderFollowsALowerTargetBitrate()
        {
            var encoder = new Vp8.Encoder();
            try
            {
                // kbps over the last 10 of 20 frames at about 30 fps, once the rate control has settled
                Func<int, double> kbps = (seed) =>
                {
                    var bytes = 0;
                    var clock = new System.Diagnostics.Stopwatch();
                    for (var n = 0; n < 20; n++)
                    {
                        if (n == 10)
                        {
                            clock.Start();
                        }
                        var length = encoder.ProcessBuffer(Pattern(320, 240, seed + n)).WaitForResult().DataBuffer.Length;
                        System.Threading.Thread.Sleep(33);
                        bytes += n >= 10 ? length : 0;
                    }
                    return bytes * 8 / clock.Elapsed.TotalMilliseconds;
                };
                var high = kbps(0);
                // Seeds 100 to 119 continue the moving pattern past where the first run ended.
                encoder.TargetBitrate = 100;
                var low = kbps(100);
                Assert.True(low < high / 2, string.Format("{0:F0} kbps at a 768 kbps target, {1:F0} at 100", high, low));
            }
            finally
            {
                encoder.Destroy();
            }
        }

        [Fact]
        public void ImageConverterTurnsBgrIntoI420AndBackAndImageScalerScalesIt()
        {
            var bgr = VideoBuffer.CreateCustom(160, 120, 200, 40, 90, VideoFormat.BgrName);
            var toI420 = new Yuv.ImageConverter(VideoFormat.Bgr, VideoFormat.I420);
            var toBgr = new Yuv.ImageConverter(VideoFormat.I420, VideoFormat.Bgr);
            var scaler = new Yuv.ImageScaler(0.5);
            try
            {
                var i420 = toI420.ProcessBuffer(bgr).WaitForResult();
                Assert.True(i420.IsI420);
                // libyuv's BT.601 coefficients differ a little from the SDK's own
                AssertColour(Colour(VideoBuffer.CreateCustom(160, 120, 200, 40, 90, VideoFormat.I420Name)), Colour(i420), 10);

                var back = toBgr.ProcessBuffer(i420).WaitForResult();
                // Converting back must restore BGR at the original size, within 4 per channel.
                Assert.True(back.IsBgr);
                Assert.Equal(new[] { 160, 120 }, new[] { back.Width, back.Height });
                AssertColour(Colour(bgr), Colour(back), 4);

                var scaled = scaler.ProcessBuffer(i420).WaitForResult();
                // A factor of 0.5 halves both sides: 160 × 120 becomes 80 × 60.
                Assert.Equal(new[] { 80, 60 }, new[] { scaled.Width, scaled.Height });
                // The picture is one colour, so scaling should barely change the sampled pixel.
                AssertColour(Colour(i420), Colour(scaled), 2);

                // a deactivated pipe refuses the buffer instead of leaving its future pending for good
                scaler.Deactivated = true;
                Assert.Equal(FutureState.Rejected, scaler.ProcessBuffer(i420).State);
            }
            finally
            {
                toI420.Destroy();
                toBgr.Destroy();
                scaler.Destroy();
            }
        }

        // sends a packetized frame through a depacketizer one RTP packet at a time, as the receiver does;
        // returns what it raises (H.264 parameter sets come out ahead of the picture)
        static byte[] Depacketize(VideoPipe depacketizer, VideoBuffer packetized, long timestamp, ref long sequenceNumber)
        {
            var result = new List<byte>();
            // Gathers the bytes of every frame the depacketizer raises during the loop; the
            // handler is removed at the end so later calls don't add to this result.
            Action1<VideoFrame> onFrame = (frame) => result.AddRange(frame.LastBuffer.DataBuffer.ToArray());
            depacketizer.OnRaiseFrame += onFrame;
            for (var i = 0; i < packetized.DataBuffers.Length; i++)
            {
                var header = packetized.RtpHeaders[i];
                // Each packet gets the next number in both its RTP header and its buffer. The
                // counter is passed by ref, so a second frame continues where the first stopped.
                header.SequenceNumber = (int)sequenceNumber;
                // The packet's bytes are copied, so the depacketizer does not share the
                // packetizer's buffers.
                var packet = new PacketizedVideoBuffer(packetized.Width, packetized.Height, DataBuffer.Wrap(packetized.DataBuffers[i].ToArray()), depacketizer.InputFormat, header) { SequenceNumber = sequenceNumber++ };
                depacketizer.ProcessFrame(new VideoFrame(packet) { Timestamp = timestamp });
            }
            depacketizer.OnRaiseFrame -= onFrame;
            return result.ToArray();
        }

        static VideoBuffer Noise(int width, int height, int seed)
        {
            var random = new Random(seed);
            // Width × height × 3 / 2 bytes is one I420 frame: a full-size Y plane plus
            // quarter-size U and V. Random bytes compress poorly, which makes encoded frames
            // large.
            var bytes = new byte[width * height * 3 / 2];
            random.NextBytes(bytes);
            return new VideoBuffer(width, height, DataBuffer.Wrap(bytes), VideoFormat.I420);
        }

        // a detailed picture moving a pixel a frame
        static VideoBuffer Pattern(int width, int height, int frame)
        {
            var bytes = new byte[width * height * 3 / 2];
            for (var y = 0; y < height; y++)
            {
                for (var x = 0; x < width; x++)
                {
                    // Luma forms 3 × 3 blocks whose value is the XOR of block coordinates × 7,
                    // wrapping in a byte. At frame 0, x 3 and y 0 give (1 ^ 0) × 7 = 7. Adding the
                    // frame number to x shifts the picture one pixel per frame.
                    bytes[y * width + x] = (byte)((((x + frame) / 3) ^ (y / 3)) * 7);
                }
            }
            for (var i = width * height; i < bytes.Length; i++)
            {
                // Chroma is set to 128, the middle of the range, for a picture without colour.
                bytes[i] = 128;
            }
            return new VideoBuffer(width, height, DataBuffer.Wrap(bytes), VideoFormat.I420);
        }

        [Fact]
        public void Vp8Vp9AndH264FramesPacketizeIntoRtpPacketsAndDepacketizeWhole()
        {
            var pipes = new List<VideoPipe>();
            try
            {
                foreach (var codec in new[] { "VP8", "VP9" })
                {
                    Vpx.Encoder encoder = codec == "VP8" ? (Vpx.Encoder)new Vp8.Encoder() : new Vp9.Encoder();
                    VideoPipe packetizer = codec == "VP8" ? (VideoPipe)new Vp8.Packetizer() : new Vp9.Packetizer();
                    VideoPipe depacketizer = codec == "VP8" ? (VideoPipe)new Vp8.Depacketizer() : new Vp9.Depacketizer();
                    pipes.AddRange(new VideoPipe[] { encoder, packetizer, depacketizer });
                    // Numbering starts at 100 and runs on across both frames of a codec.
                    long sequenceNumber = 100;
                    for (var n = 0; n < 2; n++)
                    {
                        var encoded = encoder.ProcessBuffer(Noise(320, 240, n)).WaitForResult();
                        var frame = encoded.DataBuffer.ToArray();
                        var packetized = packetizer.ProcessBuffer(encoded).WaitForResult();
                        // The noisy key frame must be split across more than one packet.
                        Assert.True(n > 0 || packetized.DataBuffers.Length > 1, codec + " key frame spans several packets");
                        // Every packet must be between 1 and 1070 bytes.
                        Assert.All(packetized.DataBuffers, d => Assert.InRange(d.Length, 1, 1050 + 20));
                        // The depacketized frame must equal the encoded frame byte for byte; 3000
                        // × n gives each frame its own timestamp.
                        Assert.Equal(frame, Depacketize(depacketizer, packetized, 3000L * n, ref sequenceNumber));
                    }
                }

                var h264Packetizer = new H264.Packetizer(H264.PacketizationMode.NonInterleaved);
                var h264Depacketizer = new H264.Depacketizer(H264.PacketizationMode.NonInterleaved);
                pipes.AddRange(new VideoPipe[] { h264Packetizer, h264Depacketizer });
                var nals = new List<byte>();
                var random = new Random(1);
                // A sequence parameter set (type 7), a picture parameter set (type 8) and a
                // 3000-byte slice.
                foreach (var nal in new[] { new byte[] { 0x67, 0x42, 0xc0, 0x1f, 0x8c }, new byte[] { 0x68, 0xce, 0x3c, 0x80 }, new byte[3000] })
                {
                    if (nal.Length == 3000)
                    {
                        random.NextBytes(nal);
                        nal[0] = 0x65; // IDR slice
                    }
                    // Each NAL unit is preceded by a four-byte Annex B start code.
                    nals.AddRange(new byte[] { 0, 0, 0, 1 });
                    nals.AddRange(nal);
                }
                // the access unit begins with a delimiter, which the packetizer leaves out
                var h264 = new VideoBuffer(320, 240, DataBuffer.Wrap(new byte[] { 0, 0, 0, 1, 0x09, 0xf0 }.Concat(nals).ToArray()), h264Packetizer.InputFormat);
                var h264Packets = h264Packetizer.ProcessBuffer(h264).WaitForResult();
                // The 3000-byte slice cannot fit in one packet, so at least three packets result.
                Assert.True(h264Packets.DataBuffers.Length >= 3);
                Assert.All(h264Packets.DataBuffers, d => Assert.InRange(d.Length, 1, H264.Packet.MaxPacketSize));
                long h264Sequence = 7;
                // The expected bytes leave out the delimiter but keep the start codes in front of
                // each NAL unit.
                Assert.Equal(nals.ToArray(), Depacketize(h264Depacketizer, h264Packets, 0, ref h264Sequence));
            }
            finally
            {
                foreach (var pipe in pipes)
                {
                    pipe.Destroy();
                }
            }
        }

        // a converted frame's buffers must go back to the pool exactly once
        class PoolWarnings : LogProvider
        {
            public readonly List<string> Messages = new List<string>();

            public PoolWarnings()
            {
                Level = LogLevel.Warn;
            }

            /// <summary>
            /// Only the pool's over-free warning is recorded. The list is locked because it is also
            /// read by the test.
            /// </summary>
            protected override void DoLog(LogEvent logEvent)
            {
                if (logEvent.Message != null && logEvent.Message.Contains("from Native freed more times than kept"))
                {
                    lock (Messages)
                    {
                        Messages.Add(logEvent.Message);
                    }
                }
            }
        }

        [Fact]
        public void ABgrFrameOfAnUnalignedWidthGoesThroughTheConverterVp8AndTheScaler()
        {
            // the app's BGR frames, converted (16-byte aligned I420 rows), encoded, decoded, scaled and shown
            var bgr = VideoBuffer.CreateCustom(100, 60, 200, 40, 90, VideoFormat.BgrName);
            // Each pipe is built on the one before: converter → encoder → decoder → scaler → toBgr
            // → sink.
            var converter = new Yuv.ImageConverter(VideoFormat.Bgr, VideoFormat.I420);
            var encoder = new Vp8.Encoder(converter);
            var decoder = new Vp8.Decoder(encoder);
            var scaler = new Yuv.ImageScaler(0.5, decoder);
            var toBgr = new Yuv.ImageConverter(scaler, VideoFormat.Bgr);
            var sink = new NullVideoSink(VideoFormat.Bgr);
            sink.AddInput(toBgr);
            int[] result = null;
            sink.OnProcessFrame += (frame) => result = new[] { frame.LastBuffer.Width, frame.LastBuffer.Height }.Concat(Colour(frame.LastBuffer)).ToArray();
            var pool = new PoolWarnings();
            Log.RegisterProvider(pool);
            try
            {
                // One push at the head drives the whole chain, and the result is checked as soon
                // as it returns.
                converter.ProcessFrame(new VideoFrame(bgr));
                Assert.NotNull(result);
                // The 100 × 60 frame halved by the scaler gives 50 × 30.
                Assert.Equal(new[] { 50, 30 }, result.Take(2));
                AssertColour(Colour(bgr), result.Skip(2).ToArray(), 8);
                // Flushed first so any pool warning has reached the provider before the list is
                // checked.
                Log.Flush();
                Assert.Empty(pool.Messages);
            }
            finally
            {
                Log.UnregisterProvider(pool);
                foreach (var pipe in new VideoPipe[] { converter, encoder, decoder, scaler, toBgr })
                {
                    pipe.Destroy();
                }
                sink.Destroy();
            }
        }

        [Fact]
        public void ImageUtilityTurnsABitmapIntoABgrBufferAndBack()
        {
            // 34 pixels: the bitmap pads its 102-byte rows to 104, the buffer does not
            foreach (var pixelFormat in new[] { System.Drawing.Imaging.PixelFormat.Format24bppRgb, System.Drawing.Imaging.PixelFormat.Format32bppArgb })
            {
                using (var bitmap = new System.Drawing.Bitmap(34, 10, pixelFormat))
                {
                    for (var y = 0; y < 10; y++)
                    {
                        for (var x = 0; x < 34; x++)
                        {
                            // Green and blue vary with x and y, so a pixel landing in the wrong
                            // place changes its value.
                            bitmap.SetPixel(x, y, System.Drawing.Color.FromArgb(255, 200, 40 + x, 90 + y));
                        }
                    }

                    var buffer = ImageUtility.BitmapToBuffer(bitmap);
                    Assert.True(buffer.IsBgr);
                    // Pixel (32, 9) is at 9 × 34 + 32 = 338 and should read R 200, G 72, B 99.
                    Assert.Equal(new[] { 200, 40 + 32, 90 + 9 }, new[] { buffer.GetRValue(9 * 34 + 32), buffer.GetGValue(9 * 34 + 32), buffer.GetBValue(9 * 34 + 32) });
                    // and a buffer at a non-zero index whose stride is wider than the row
                    var wide = new VideoBuffer(34, 10, 128, DataBuffer.Wrap(new byte[5 + 128 * 10], 5), VideoFormat.Bgr);
                    ImageUtility.BitmapToBuffer(bitmap, wide);

                    foreach (var each in new[] { buffer, wide })
                    using (var back = ImageUtility.BufferToBitmap(each))
                    {
                        // Whatever the source format, the bitmap comes back 24-bit RGB.
                        Assert.Equal(System.Drawing.Imaging.PixelFormat.Format24bppRgb, back.PixelFormat);
                        for (var y = 0; y < 10; y++)
                        {
                            for (var x = 0; x < 34; x++)
                            {
                                Assert.Equal(bitmap.GetPixel(x, y).ToArgb(), back.GetPixel(x, y).ToArgb());
                            }
                        }
                    }
                    // Only the buffer made by BitmapToBuffer is freed here; wide wraps a managed
                    // array.
                    buffer.Free();
                }
            }

            // a BGRA buffer without a stride has rows of four bytes a pixel: its blue row over a red row comes back so
            var bytes = new byte[4 * 2 * 4];
            for (var i = 0; i < 8; i++)
            {
                // Pixels 0–3 (row 0) set byte 0, blue; pixels 4–7 (row 1) set byte 2, red; byte 3,
                // alpha, is 255 for all.
                bytes[4 * i + (i < 4 ? 0 : 2)] = 255;
                bytes[4 * i + 3] = 255;
            }
            using (var bgra = ImageUtility.BufferToBitmap(new VideoBuffer(4, 2, 0, DataBuffer.Wrap(bytes), VideoFormat.Bgra)))
            {
                // Reads the last pixel of row 0 and the first of row 1.
                Assert.Equal(new[] { System.Drawing.Color.Blue.ToArgb(), System.Drawing.Color.Red.ToArgb() }, new[] { bgra.GetPixel(3, 0).ToArgb(), bgra.GetPixel(0, 1).ToArgb() });
            }
        }

        static double Rms(short[] samples)
        {
            // Root of the mean square; an empty array would have no average.
            return Math.Sqrt(samples.Select(s => (double)s * s).Average());
        }

        static double BestCorrelation(short[] input, short[] output, int maxDelay)
        {
            var best = 0.0;
            // Shortens the window by 2 × maxDelay so output[i + delay] stays in range. At 11520
            // samples and a maxDelay of 960, 9600 samples are compared.
            var length = output.Length - 2 * maxDelay;
            // Steps of 2 keep left and right channels aligned, trying 481 delays from 0 to 960.
            for (var delay = 0; delay <= maxDelay; delay += 2)
            {
                double sum = 0, inputEnergy = 0, outputEnergy = 0;
                for (var i = 0; i < length; i++)
                {
                    double a = input[i], b = output[i + delay];
                    sum += a * b; inputEnergy += a * a; outputEnergy += b * b;
                }
                // Normalized cross-correlation; the + 1 keeps silence from dividing by zero.
                best = Math.Max(best, sum / Math.Sqrt(inputEnergy * outputEnergy + 1));
            }
            return best;
        }
    }
}
