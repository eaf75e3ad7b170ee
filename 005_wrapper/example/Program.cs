/*
 * Runs one publish cycle through the wrapper. It reads settings from the environment, builds a
 * register token, wires console handlers for the log, status, ICE, connection and stats events,
 * then initializes, registers and waits up to 15 seconds for the registered status. It starts four
 * streams, lets Publish push a generated tone and drawn frames for the configured seconds, then
 * stops the streams and unregisters, waiting up to 10 seconds. Two reset events carry the statuses
 * from the handlers to Main, and the exit code is 1 when either wait times out.
 */
using System;
using System.Diagnostics;
using System.Threading;
using LSWrapperLibrary;
using VALMEBEX.BelneLio;

namespace LSWrapperExample
{
    /// <summary>
    /// Registers with the gateway, publishes a generated tone and moving BGR frames on the audio/video and
    /// screen-share streams for a few seconds, prints the events it gets, stops and unregisters.
    /// Settings come from the environment: LS_GATEWAY_URL, LS_APPLICATION_ID, LS_SHARED_SECRET, LS_CHANNEL_ID, LS_SECONDS.
    /// </summary>
    class Program
    {
        /// <summary>
        /// These constants are shared by the stream starts, Tone and DrawFrame: 48000 Hz stereo
        /// 16-bit PCM in 20 ms frames gives 3840 bytes per audio frame.
        /// </summary>
        const int SampleRate = 48000;
        const int ChannelCount = 2;
        const int Width = 320;
        const int Height = 240;
        const int Fps = 15;
        const int AudioFrameMs = 20;

        static int Main(string[] args)
        {
            var gatewayUrl = Setting("LS_GATEWAY_URL", "http://127.0.0.1:8080/sync");
            var applicationId = Setting("LS_APPLICATION_ID", "my-app-id");
            var sharedSecret = Setting("LS_SHARED_SECRET", "--replaceThisWithYourOwnSharedSecret--");
            var channelId = Setting("LS_CHANNEL_ID", "wrapper-example");
            // int.Parse throws on a non-numeric LS_SECONDS, which ends the program before any
            // connection is made.
            var seconds = int.Parse(Setting("LS_SECONDS", "5"));

            var userId = "example-user";
            var deviceId = "example-device";
            var clientId = Guid.NewGuid().ToString("N");
            var token = Token.GenerateClientRegisterToken(applicationId, userId, deviceId, null, (string[])null, channelId, sharedSecret);

            // Set from the status handler and waited on in Main, these events turn the
            // event-driven statuses into a sequential flow.
            var registered = new ManualResetEventSlim();
            var unregistered = new ManualResetEventSlim();

            var wrapper = new CLSWrapper();
            wrapper.LogEvent += (sender, e) =>
            {
                var log = (CustomArgs)e;
                // Only messages at Info severity or above are printed.
                if (log.Severity >= (int)SeverityLevel.SeverityLevel_Info)
                {
                    Console.WriteLine("log    {0}: {1}", (SeverityLevel)log.Severity, log.Message);
                }
            };
            wrapper.StatusChangeEvent += (sender, e) =>
            {
                var status = (StreamClientEvent)((CustomStatusArgs)e).Status;
                Console.WriteLine("status {0}", status);
                if (status == StreamClientEvent.StreamClientEvent_Client_Registered)
                {
                    registered.Set();
                }
                else if (status == StreamClientEvent.StreamClientEvent_Client_UnRegistered)
                {
                    unregistered.Set();
                }
            };
            wrapper.IceStatusChangeEvent += (sender, e) => Console.WriteLine("ice    {0}", (IceConnectionState)((CustomStatusArgs)e).Status);
            wrapper.ConnStatusChangeEvent += (sender, e) => Console.WriteLine("conn   {0}", ((CustomStatusArgs)e).Status);
            wrapper.StatsCollectedEvent += (sender, e) =>
            {
                var stats = (CustomStatsArgs)e;
                var json = stats.Stats ?? "";
                // Stats JSON is cut to its first 160 characters, and a null payload prints as
                // empty.
                Console.WriteLine("stats  {0} {1}", stats.Type == CLSClientWrapper.StatsTypeSS ? "SS" : "AV", json.Length > 160 ? json.Substring(0, 160) + "..." : json);
            };

            wrapper.Initialize();
            wrapper.InitClient(applicationId, userId, "Example User", false, false, false);
            wrapper.RegisterClient(gatewayUrl, deviceId, clientId, token);
            // The registered status arrives only through the event, so Main blocks here until the
            // handler sets it or 15 seconds pass.
            if (!registered.Wait(TimeSpan.FromSeconds(15)))
            {
                Console.WriteLine("Not registered with {0}.", gatewayUrl);
                return 1;
            }

            wrapper.setPublishedVideoMaxBitRate(500);
            // Every start call gets the same full set of audio and video parameters, whatever kind
            // of stream it starts.
            wrapper.StartAudioStream(SampleRate, ChannelCount, Width, Height, Fps);
            wrapper.StartVideoStream(SampleRate, ChannelCount, Width, Height, Fps);
            wrapper.StartScreenShareStream(SampleRate, ChannelCount, Width, Height, Fps);
            wrapper.StartScreenShareAudioStream(SampleRate, ChannelCount, Width, Height, Fps);

            Publish(wrapper, seconds);

            wrapper.StopAudioStream();
            wrapper.StopVideoStream();
            wrapper.StopSSAudioStream();
            wrapper.StopScreenShareStream();

            wrapper.UnRegisterClient();
            // Returns 1 if the unregistered status does not arrive within 10 seconds.
            if (!unregistered.Wait(TimeSpan.FromSeconds(10)))
            {
                Console.WriteLine("Not unregistered.");
                return 1;
            }
            return 0;
        }

        /// <summary>
        /// Paces output by comparing counts with a stopwatch rather than by counting sleeps. Each
        /// pass sends every audio frame whose start time has passed, then at most one video frame,
        /// then sleeps 5 ms. At exactly 1000 ms, audioCount reaches 51 (frames due at 0, 20, ...
        /// 1000 ms). frameCount can reach 16, since frame n is due at n*1000/15 ms.
        /// </summary>
        static void Publish(CLSWrapper wrapper, int seconds)
        {
            var avTone = new Tone(440);
            var ssTone = new Tone(660);
            // 960 samples per channel in 20 ms, times 2 channels, times 2 bytes, gives 3840.
            var audioBytes = SampleRate * AudioFrameMs / 1000 * ChannelCount * 2;
            var frameCount = 0;
            var audioCount = 0;

            var clock = Stopwatch.StartNew();
            while (clock.ElapsedMilliseconds < seconds * 1000L)
            {
                // This loop catches up: if the sleep overran, several audio frames go out at once
                // so that audio time does not fall behind the clock.
                while ((long)audioCount * AudioFrameMs <= clock.ElapsedMilliseconds)
                {
                    wrapper.ConsumeAudioBuffer(avTone.Next(audioBytes), audioBytes);
                    wrapper.ConsumeSSAudioBuffer(ssTone.Next(audioBytes), audioBytes);
                    audioCount++;
                }
                // Only one video frame is sent per pass, so a late loop spreads its catch-up over
                // the following passes; the long cast keeps the product from overflowing int.
                if ((long)frameCount * 1000 / Fps <= clock.ElapsedMilliseconds)
                {
                    var frame = DrawFrame(frameCount); // a new array each time: the sources wrap it without copying
                    wrapper.ConsumeBitmapBuffer(frame, Width, Height);
                    wrapper.ConsumeSSBitmapBuffer(frame, Width, Height);
                    frameCount++;
                }
                Thread.Sleep(5);
            }
            Console.WriteLine("Published {0} audio frames and {1} video frames per stream.", audioCount, frameCount);
        }

        // a colour gradient with a white bar moving across it (BGR, top row first)
        static byte[] DrawFrame(int index)
        {
            var frame = new byte[Width * Height * 3];
            // The bar moves 4 pixels per frame and wraps, so frame 85 puts it at 340 % 320 = 20;
            // near the right edge the 16-pixel bar is clipped, not wrapped.
            var bar = index * 4 % Width;
            for (var y = 0; y < Height; y++)
            {
                for (var x = 0; x < Width; x++)
                {
                    var i = (y * Width + x) * 3;
                    var white = x >= bar && x < bar + 16;
                    // Blue rises with x, green with y and red with the frame index; the byte cast
                    // makes red wrap every 32 frames, so frame 33 gives 264, which becomes 8.
                    frame[i] = white ? (byte)255 : (byte)(x * 255 / Width);
                    frame[i + 1] = white ? (byte)255 : (byte)(y * 255 / Height);
                    frame[i + 2] = white ? (byte)255 : (byte)(index * 8);
                }
            }
            return frame;
        }

        static string Setting(string name, string defaultValue)
        {
            var value = Environment.GetEnvironmentVariable(name);
            // An empty variable counts as unset and falls back to the default.
            return String.IsNullOrEmpty(value) ? defaultValue : value;
        }

        // a sine tone as 16-bit little-endian interleaved PCM
        class Tone
        {
            /// <summary>
            /// _step is the phase advance per sample: 440 Hz gives 2π·440/48000 ≈ 0.0576 rad.
            /// </summary>
            readonly double _step;
            /// <summary>
            /// The phase carries over between Next calls, so successive 20 ms buffers join without
            /// a jump in the waveform.
            /// </summary>
            double _phase;

            public Tone(double frequency)
            {
                _step = 2 * Math.PI * frequency / SampleRate;
            }

            public byte[] Next(int bytes)
            {
                var data = new byte[bytes];
                // Each step fills one sample frame with the same value in every channel, 2 bytes
                // per channel, low byte first.
                for (var i = 0; i < bytes; i += 2 * ChannelCount)
                {
                    // An amplitude of 8000 stays well below the 16-bit limit of 32767.
                    var sample = (short)(Math.Sin(_phase) * 8000);
                    _phase += _step;
                    for (var c = 0; c < ChannelCount; c++)
                    {
                        data[i + 2 * c] = (byte)sample;
                        data[i + 2 * c + 1] = (byte)(sample >> 8);
                    }
                }
                return data;
            }
        }
    }
}
