/*
 * Integration tests that drive CLSWrapper against a GatewayStandIn started for each test on a free
 * port. The constructor subscribes to the wrapper's events and stores each one in a concurrent
 * queue. Tests poll those queues with WaitFor. Each test calls Initialize, InitClient and
 * Register, then feeds generated audio and BGR frames through Publish until a condition holds or
 * time runs out. Dispose unregisters any registration still open before stopping the gateway.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using LSWrapperLibrary;
using VALMEBEX.BelneLio.StandIn;
using Xunit;

namespace VALMEBEX.BelneLio.Tests
{
    // CLSClientWrapper.Instance is one per process: these tests share it, one at a time (one class), each
    // registering with its own stand-in and unregistering before it stops.
    public class WrapperTests : IDisposable
    {
        /// <summary>
        /// The gateway is started with this secret, so only tokens signed with it are accepted.
        /// </summary>
        const string Secret = "wrapper-test-secret";
        const int Width = 160, Height = 120, Fps = 15, SampleRate = 48000, Channels = 2;

        readonly GatewayStandIn _standIn = new GatewayStandIn();
        readonly CLSWrapper _wrapper = new CLSWrapper();
        /// <summary>
        /// Events are raised on wrapper threads, while the tests enumerate these queues from the
        /// test thread; ConcurrentQueue allows both at once.
        /// </summary>
        readonly ConcurrentQueue<StreamClientEvent> _statuses = new ConcurrentQueue<StreamClientEvent>();
        readonly ConcurrentQueue<CustomArgs> _logs = new ConcurrentQueue<CustomArgs>();
        readonly ConcurrentQueue<int> _iceStates = new ConcurrentQueue<int>();
        readonly ConcurrentQueue<int> _connStates = new ConcurrentQueue<int>();
        readonly ConcurrentQueue<CustomStatsArgs> _stats = new ConcurrentQueue<CustomStatsArgs>();

        public WrapperTests()
        {
            // The free port comes from a TCP probe, and _standIn.Url is used later to build the
            // register URL.
            _standIn.Start(FreePort(), Secret);
            _wrapper.LogEvent += (s, e) => _logs.Enqueue((CustomArgs)e);
            _wrapper.StatusChangeEvent += (s, e) => _statuses.Enqueue((StreamClientEvent)((CustomStatusArgs)e).Status);
            _wrapper.IceStatusChangeEvent += (s, e) => _iceStates.Enqueue(((CustomStatusArgs)e).Status);
            _wrapper.ConnStatusChangeEvent += (s, e) => _connStates.Enqueue(((CustomStatusArgs)e).Status);
            _wrapper.StatsCollectedEvent += (s, e) => _stats.Enqueue((CustomStatsArgs)e);
        }

        public void Dispose()
        {
            // Unregisters only when a Registered status was seen without a matching UnRegistered,
            // then waits up to 10 seconds for it.
            if (_statuses.Contains(StreamClientEvent.StreamClientEvent_Client_Registered) && !_statuses.Contains(StreamClientEvent.StreamClientEvent_Client_UnRegistered))
            {
                _wrapper.UnRegisterClient();
                WaitFor(() => _statuses.Contains(StreamClientEvent.StreamClientEvent_Client_UnRegistered), 10);
            }
            _standIn.Stop();
        }

        [Fact]
        public void RegistersAndUnregistersAndLogsARefusedToken()
        {
            _wrapper.Initialize();
            _wrapper.InitClient("app", "user", "User", false, false, false);

            // A token signed with another secret must produce an error log containing "Could not
            // register" and no Registered status.
            _wrapper.RegisterClient(_standIn.Url + "sync", "device", "client", RegisterToken("wrong secret"));
            Assert.True(WaitFor(() => _logs.Any(l => l.Severity == (int)SeverityLevel.SeverityLevel_Error && l.Message.Contains("Could not register")), 15));
            Assert.DoesNotContain(StreamClientEvent.StreamClientEvent_Client_Registered, _statuses);

            Register();
            // After a successful registration, the gateway holds exactly one client.
            Assert.Single(_standIn.Clients);
            _wrapper.UnRegisterClient();
            Assert.True(WaitFor(() => _statuses.Contains(StreamClientEvent.StreamClientEvent_Client_UnRegistered), 10));
            Assert.True(WaitFor(() => _standIn.Clients.Length == 0, 10));
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)] // forcedWebsocketFallback: to the WebSocket media server the gateway names
        public void PublishesAudioAndVideoToTheMediaServer(bool webSockets)
        {
            _wrapper.Initialize();
            _wrapper.InitClient("app", "user", "User", false, false, webSockets);
            Register();

            _wrapper.StartAudioStream(SampleRate, Channels, Width, Height, Fps);
            _wrapper.StartVideoStream(SampleRate, Channels, Width, Height, Fps);
            // Takes connection ids from the WebSocket media server or from the gateway's own
            // connections, depending on the mode.
            Func<string[]> served = () => webSockets ? _standIn.WebSocketMediaServer.Connections.Select(c => c.Id).ToArray() : _standIn.Connections.Select(c => c.Id).ToArray();
            Func<string, bool> framed = id => _standIn.GetAudioFramesReceived(id) > 0 && _standIn.GetVideoFramesReceived(id) > 0;
            // Publishing stops early on the Failed status, so a failed upstream does not take the
            // full 20 seconds. The assertions below then report it.
            Publish(false, () => _statuses.Contains(StreamClientEvent.StreamClientEvent_AV_UpStream_Failed)
                || _statuses.Contains(StreamClientEvent.StreamClientEvent_AV_UpStream_Connected) && served().Any(framed), 20);
            Assert.Contains(StreamClientEvent.StreamClientEvent_AV_UpStream_Connected, _statuses);
            // Assert.Single returns the only connection id, which must have received both audio
            // and video frames.
            Assert.True(framed(Assert.Single(served())));

            _wrapper.StopAudioStream();
            _wrapper.StopVideoStream();
            Assert.True(WaitFor(() => _statuses.Contains(StreamClientEvent.StreamClientEvent_AV_UpStream_Disconnected), 10));
        }

        [Fact]
        public void PublishesAScreenShareWithItsAudio()
        {
            _wrapper.Initialize();
            _wrapper.InitClient("app", "user", "User", false, false, false);
            Register();

            _wrapper.StartScreenShareStream(SampleRate, Channels, Width, Height, Fps);
            _wrapper.StartScreenShareAudioStream(SampleRate, Channels, Width, Height, Fps);
            Publish(true, () => _statuses.Contains(StreamClientEvent.StreamClientEvent_SS_UpStream_Failed)
                || _statuses.Contains(StreamClientEvent.StreamClientEvent_SS_UpStream_Connected) && _standIn.Connections.Any(c => c.AudioFramesReceived > 0 && c.VideoFramesReceived > 0), 20);
            Assert.Contains(StreamClientEvent.StreamClientEvent_SS_UpStream_Connected, _statuses);
            var connection = Assert.Single(_standIn.Connections);
            Assert.True(connection.AudioFramesReceived > 0 && connection.VideoFramesReceived > 0);

            _wrapper.StopSSAudioStream();
            _wrapper.StopScreenShareStream();
            Assert.True(WaitFor(() => _statuses.Contains(StreamClientEvent.StreamClientEvent_SS_UpStream_Disconnected), 10));
        }

        [Fact]
        public void MaxBitrateReachesTheVideoEncoder()
        {
            _wrapper.Initialize();
            _wrapper.InitClient("app", "user", "User", false, false, false);
            Register();

            _wrapper.setPublishedVideoMaxBitRate(300); // before the stream: kept for it
            _wrapper.StartVideoStream(SampleRate, Channels, Width, Height, Fps);
            // Reads the private fields _av and then _videoEncoder by reflection. Renaming either
            // field breaks this test.
            var encoder = (VideoEncoder)Field(Field(CLSClientWrapper.Instance, "_av"), "_videoEncoder");
            Publish(false, () => encoder.Bitrate == 300, 10); // libvpx gets it with the next frame
            Assert.Equal(300, encoder.Bitrate);
            _wrapper.setPublishedVideoMaxBitRate(200); // while it runs
            Publish(false, () => encoder.Bitrate == 200, 10);
            Assert.Equal(200, encoder.Bitrate);
            _wrapper.setPublishedVideoMaxBitRate(0); // no cap: the encoder's own target
            Publish(false, () => encoder.Bitrate == 768, 10);
            Assert.Equal(768, encoder.Bitrate);
            _wrapper.StopVideoStream();
        }

        [Fact]
        public void RaisesEachEventKindWhilePublishingAudioOnly()
        {
            // With audioOnly set, StartVideoStream must fail and log "fail to start Video stream".
            _wrapper.Initialize(audioOnly: true);
            _wrapper.InitClient("app", "user", "User", false, false, false);
            Register();

            _wrapper.StartVideoStream(SampleRate, Channels, Width, Height, Fps);
            Assert.True(WaitFor(() => _logs.Any(l => l.Message == "fail to start Video stream"), 5));
            _wrapper.StartAudioStream(SampleRate, Channels, Width, Height, Fps);
            // Publishes until the first statistics arrive or the upstream fails.
            Publish(false, () => !_stats.IsEmpty || _statuses.Contains(StreamClientEvent.StreamClientEvent_AV_UpStream_Failed), 20);

            var connection = Assert.Single(_standIn.Connections);
            Assert.True(connection.HasAudio && !connection.HasVideo);
            Assert.Contains(StreamClientEvent.StreamClientEvent_Initialized, _statuses);
            Assert.Contains(_logs, l => l.Severity == (int)SeverityLevel.SeverityLevel_Info && l.Message.StartsWith("BelneLio: "));
            Assert.Contains((int)ConnectionState.Connecting, _connStates);
            Assert.Contains((int)IceConnectionState.Checking, _iceStates);
            Assert.Contains(StreamClientEvent.StreamClientEvent_AV_UpStream_Connected, _statuses);
            Assert.Contains((int)IceConnectionState.Connected, _iceStates);
            // TryPeek reads the first statistics event without removing it from the queue.
            Assert.True(_stats.TryPeek(out var stats));
            Assert.Equal(CLSClientWrapper.StatsTypeAV, stats.Type);
            Assert.NotNull(ConnectionStats.FromJson(stats.Stats));
            _wrapper.StopAudioStream();
        }

        [Fact]
        public void AecContextCancelsAKnownEcho()
        {
            var config = new AudioConfig(48000, 1);
            var context = new LSWrapperLibrary.AecContext(config);
            try
            {
                Assert.IsType<AudioProcessing.AecProcessor>(context.Processor); // no Windows DMO here
                Assert.IsType<NAudio.Sink>(context.OutputMixerSink);

                // the microphone hears the speaker's noise, 5 ms later at half its level
                var random = new Random(1);
                // 48000 * 10 / 1000 = 480 samples per 10 ms block.
                var samples = 48000 * 10 / 1000;
                // 240 samples is 5 ms at 48 kHz.
                var delay = 240;
                // Room for 400 blocks plus the delay. The first 240 entries stay zero.
                var played = new short[samples * 400 + delay];
                for (var i = delay; i < played.Length; i++)
                {
                    played[i] = (short)random.Next(-8000, 8000);
                }
                double micEnergy = 0, outEnergy = 0;
                context.Processor.OnRaiseFrame += frame =>
                {
                    // 300 * 480 = 144000, the timestamp of block 300, the same block at which
                    // micEnergy starts counting.
                    if (frame.Timestamp >= 300 * samples) // once the filter has adapted
                    {
                        outEnergy += Energy(frame.LastBuffer.DataBuffer);
                    }
                };
                for (var block = 0; block < 400; block++)
                {
                    var speaker = new short[samples];
                    var mic = new short[samples];
                    for (var i = 0; i < samples; i++)
                    {
                        // At time t the speaker plays played[t + 240], while the mic hears
                        // played[t] / 2. So the mic hears what the speaker played 240 samples
                        // earlier, at half the level.
                        speaker[i] = played[block * samples + i + delay];
                        mic[i] = (short)(played[block * samples + i] / 2);
                    }
                    // The speaker frame is fed before the mic frame of the same block, so the
                    // processor has the far-end reference first.
                    context.OutputMixerSink.ProcessFrame(Frame(speaker, config, block * samples));
                    var micFrame = Frame(mic, config, block * samples);
                    if (block >= 300)
                    {
                        // Energy is measured before processing, over the same blocks as outEnergy.
                        micEnergy += Energy(micFrame.LastBuffer.DataBuffer);
                    }
                    context.Processor.ProcessFrame(micFrame);
                }
                // Passes only if cancellation removes at least nine tenths of the echo energy.
                Assert.True(outEnergy < micEnergy / 10, String.Format("echo {0}, left after cancelling {1}", micEnergy, outEnergy));
            }
            finally
            {
                // Destroy runs in finally, so the context is released even when an assertion
                // fails.
                context.Destroy();
            }
        }

        void Register()
        {
            // A new random client id for each registration, formatted as 32 hex digits.
            _wrapper.RegisterClient(_standIn.Url + "sync", "device", Guid.NewGuid().ToString("N"), RegisterToken(Secret));
            Assert.True(WaitFor(() => _statuses.Contains(StreamClientEvent.StreamClientEvent_Client_Registered), 15));
        }

        static string RegisterToken(string secret)
        {
            // The token names no client id and no roles, and claims the fixed channel
            // "wrapper-channel".
            return Token.GenerateClientRegisterToken("app", "user", "device", null, (string[])null, "wrapper-channel", secret);
        }

        // feeds 20 ms of audio and BGR frames to the AV or screen-share stream until done() or the time is up
        void Publish(bool screenShare, Func<bool> done, int seconds)
        {
            // 48000 * 20 / 1000 * 2 channels * 2 bytes = 3840 bytes, which is 20 ms of 16-bit
            // stereo.
            var audio = new byte[SampleRate * 20 / 1000 * Channels * 2];
            var clock = Stopwatch.StartNew();
            for (var n = 0; !done() && clock.Elapsed.TotalSeconds < seconds; n++)
            {
                for (var i = 0; i < audio.Length; i += 2)
                {
                    // Adding n * audio.Length to the phase continues the sine wave across calls.
                    // Each sample is written low byte first.
                    var sample = (short)(Math.Sin((n * audio.Length + i) / 40.0) * 8000);
                    audio[i] = (byte)sample;
                    audio[i + 1] = (byte)(sample >> 8);
                }
                // 160 * 120 * 3 = 57600 bytes. The n * 7 offset changes the picture on every call.
                var video = new byte[Width * Height * 3];
                for (var i = 0; i < video.Length; i++)
                {
                    video[i] = (byte)(i + n * 7);
                }
                if (screenShare)
                {
                    _wrapper.ConsumeSSAudioBuffer(audio, audio.Length);
                    _wrapper.ConsumeSSBitmapBuffer(video, Width, Height);
                }
                else
                {
                    _wrapper.ConsumeAudioBuffer(audio, audio.Length);
                    _wrapper.ConsumeBitmapBuffer(video, Width, Height);
                }
                // Sleeping 20 ms paces the feed at about the rate of the audio it sends.
                Thread.Sleep(20);
            }
        }

        static AudioFrame Frame(short[] samples, AudioConfig config, long timestamp)
        {
            // Two bytes per 16-bit sample.
            var data = DataBuffer.Allocate(samples.Length * 2, true);
            for (var i = 0; i < samples.Length; i++)
            {
                SoundUtility.WritePcmShort(samples[i], data.Data, data.Index + i * 2);
            }
            return new AudioFrame(10, new AudioBuffer(data, new Pcm.Format(config))) { Timestamp = timestamp };
        }

        /// <summary>
        /// Sum of squares of the 16-bit samples, read two bytes at a time from the buffer's Index.
        /// </summary>
        static double Energy(DataBuffer data)
        {
            double energy = 0;
            for (var i = 0; i < data.Length; i += 2)
            {
                double sample = SoundUtility.ReadPcmShort(data.Data, data.Index + i);
                energy += sample * sample;
            }
            return energy;
        }

        /// <summary>
        /// GetField returns null for a missing name, so a wrong field name ends in a
        /// NullReferenceException here.
        /// </summary>
        static object Field(object target, string name)
        {
            return target.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(target);
        }

        /// <summary>
        /// Checks the condition before the first sleep, so a condition that already holds returns
        /// true at once. Otherwise it polls every 50 ms and returns false once the seconds have
        /// passed.
        /// </summary>
        static bool WaitFor(Func<bool> condition, int seconds)
        {
            var clock = Stopwatch.StartNew();
            while (!condition())
            {
                if (clock.Elapsed.TotalSeconds > seconds)
                {
                    return false;
                }
                Thread.Sleep(50);
            }
            return true;
        }

        /// <summary>
        /// Same port probe as in NetworkTests; the gateway binds the number after the listener
        /// stops.
        /// </summary>
        static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }
    }
}
