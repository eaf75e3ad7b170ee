/*
 * Runs a Client against GatewayStandIn on a local port. The tests cover register, join, messaging,
 * SFU upstream and downstream media, leave, unregister and the reports kept per client, plus an
 * upstream over WebSocket media and a token signed with the wrong secret. xUnit builds a new
 * instance for each test, so each test gets its own server and fake sources, and Dispose stops
 * them. Tokens are signed with Secret, the same value the server starts with. Wait and WaitFor
 * give every step a 20 s limit.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using VALMEBEX.BelneLio.StandIn;
using Xunit;

namespace VALMEBEX.BelneLio.Tests
{
    public class GatewayTests : IDisposable
    {
        private const string Secret = "stand-in secret";
        private const int Timeout = 20000;

        private readonly GatewayStandIn _StandIn = new GatewayStandIn();
        private readonly FakeAudioSource _AudioSource = new FakeAudioSource(Opus.Format.DefaultConfig);
        private readonly FakeVideoSource _VideoSource = new FakeVideoSource(new VideoConfig(160, 120, 15));

        public GatewayTests()
        {
            // Binds port 0 to get a free port from the OS, then releases it so the server can bind
            // it.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            _StandIn.LongPollTimeout = 2000;
            _StandIn.Start(port, Secret);
        }

        public void Dispose()
        {
            // The sources are only started by the stream helpers, so Dispose stops only the ones a
            // test actually started.
            if (_AudioSource.State == MediaSourceState.Started)
            {
                Wait(_AudioSource.Stop());
            }
            if (_VideoSource.State == MediaSourceState.Started)
            {
                Wait(_VideoSource.Stop());
            }
            _StandIn.Stop();
        }

        // Opus audio and VP8 video from running fake sources, as the wrapper publishes them
        private AudioStream CreateAudioStream()
        {
            // Starts the source before the stream is built; Dispose stops it.
            Wait(_AudioSource.Start());
            return new AudioStream(new AudioTrack(_AudioSource).Next(new Opus.Encoder()).Next(new Opus.Packetizer()));
        }

        private VideoStream CreateVideoStream()
        {
            Wait(_VideoSource.Start());
            return new VideoStream(new VideoTrack(_VideoSource).Next(new Yuv.ImageConverter(VideoFormat.Bgr, VideoFormat.I420)).Next(new Vp8.Encoder()).Next(new Vp8.Packetizer()));
        }

        /// <summary>
        /// Blocks on the future with an event that is disposed after the wait; a rejection is
        /// rethrown with the original message in the text.
        /// </summary>
        private static T Wait<T>(Future<T> future) where T : class
        {
            var result = default(T);
            Exception error = null;
            using (var done = new ManualResetEvent(false))
            {
                future.Then(r => { result = r; done.Set(); }, ex => { error = ex; done.Set(); });
                Assert.True(done.WaitOne(Timeout), "timed out");
            }
            if (error != null)
            {
                throw new Exception("rejected: " + error.Message, error);
            }
            return result;
        }

        private Client NewClient(string userId)
        {
            return new Client(_StandIn.Url, "app", userId, userId + "-device");
        }

        /// <summary>
        /// With "lobby", Register returns that one channel; with null, as for bob, the client
        /// registers without a channel and joins later.
        /// </summary>
        private static string RegisterToken(Client client, string channelId, string secret)
        {
            return Token.GenerateClientRegisterToken("app", client.UserId, client.DeviceId, client.Id, null, channelId, secret);
        }

        /// <summary>
        /// Polls every 50 ms until the condition holds, and fails once 20 s have passed.
        /// </summary>
        private static void WaitFor(Func<bool> condition, string what)
        {
            var deadline = DateTime.UtcNow.AddMilliseconds(Timeout);
            while (!condition())
            {
                Assert.True(DateTime.UtcNow < deadline, "timed out waiting for " + what);
                Thread.Sleep(50);
            }
        }

        [Fact]
        public void ClientRegistersJoinsMessagesPublishesLeavesAndUnregisters()
        {
            var alice = NewClient("alice");
            // A register token that names a channel joins it at registration, so exactly one
            // channel comes back.
            var channels = Wait(alice.Register(RegisterToken(alice, "lobby", Secret)));
            Assert.Equal("lobby", Assert.Single(channels).Id);

            var bob = NewClient("bob");
            Wait(bob.Register(RegisterToken(bob, null, Secret)));
            // Bob joins separately, with a join token whose claim names the channel.
            var joinToken = Token.GenerateClientJoinToken("app", bob.UserId, bob.DeviceId, bob.Id, new ChannelClaim("lobby"), Secret);
            var bobLobby = Wait(bob.Join("lobby", joinToken));
            Assert.Equal("lobby", bobLobby.Id);

            string received = null;
            using (var messaged = new ManualResetEvent(false))
            {
                // The handler is attached before alice sends, so the message cannot arrive unseen.
                bobLobby.OnMessage += (sender, message) => { received = sender.UserId + ": " + message; messaged.Set(); };
                Wait(channels[0].SendMessage("hello"));
                Assert.True(messaged.WaitOne(Timeout), "message not received");
            }
            Assert.Equal("alice: hello", received);

            // Alice publishes through the SFU; the server-side connection with the same id must
            // count both audio and video frames.
            var upstream = channels[0].CreateSfuUpstreamConnection(CreateAudioStream(), CreateVideoStream());
            Wait(upstream.Open());
            WaitFor(() => upstream.State == ConnectionState.Connected, "upstream connected");
            var server = _StandIn.GetConnection(upstream.Id);
            WaitFor(() => server.AudioFramesReceived > 0 && server.VideoFramesReceived > 0, "frames at the media server");

            // bob subscribes mid-stream: alice's audio and video reach his sinks decoded (video starts on a key frame he asks for)
            WaitFor(() => bobLobby.RemoteUpstreamConnectionInfos.Length == 1, "alice's upstream at bob");
            var bobAudio = new NullAudioSink();
            var bobVideo = new NullVideoSink();
            // Streams with a null local track only receive; the remote pipelines decode Opus and
            // VP8 into null sinks.
            var downstream = bobLobby.CreateSfuDownstreamConnection(bobLobby.RemoteUpstreamConnectionInfos[0],
                new AudioStream(null, new AudioTrack(new Opus.Depacketizer()).Next(new Opus.Decoder()).Next(bobAudio)),
                new VideoStream(null, new VideoTrack(new Vp8.Depacketizer()).Next(new Vp8.Decoder()).Next(bobVideo)));
            Wait(downstream.Open());
            Wait(bobAudio.ProcessedFrames(5));
            Wait(bobVideo.ProcessedFrames(3));

            // Once Leave resolves, the channel is already gone from bob's Channels.
            Wait(bob.Leave("lobby"));
            Assert.Empty(bob.Channels);
            // Looked up before unregistering because the server then drops alice from Clients, as
            // the later Empty assertion shows; this reference still reads her reports.
            var aliceAtGateway = Array.Find(_StandIn.Clients, c => c.Id == alice.Id);
            Wait(alice.Unregister());
            Wait(bob.Unregister());
            Assert.Equal(ClientState.Unregistered, alice.State);
            Assert.Empty(_StandIn.Clients);
            Assert.Equal(alice.Id, Assert.Single(aliceAtGateway.ClientReports).Id);
            var lobbyReport = Assert.Single(aliceAtGateway.ChannelReports);
            Assert.Equal("lobby", lobbyReport.Id);
            // The one message is the hello alice sent in lobby.
            Assert.Equal(1, lobbyReport.MessagesSent);
        }

        [Fact]
        public void UpstreamWithWebSocketsForMediaStreamsToTheWebSocketMediaServer()
        {
            var client = NewClient("alice");
            var channel = Wait(client.Register(RegisterToken(client, "lobby", Secret)))[0];
            // The trailing true goes with the WebSocket media address and token, which are set
            // from the server's WebSocket media endpoint before Open.
            var upstream = channel.CreateSfuUpstreamConnection(CreateAudioStream(), CreateVideoStream(), null, null, true);
            upstream.WmsAddress = _StandIn.WebSocketMediaServer.Url;
            upstream.WmsConnectionToken = _StandIn.WebSocketMediaServer.AccessToken;
            Wait(upstream.Open());
            WaitFor(() => upstream.State == ConnectionState.Connected, "upstream connected");
            WaitFor(() => _StandIn.GetAudioFramesReceived(upstream.Id) > 0 && _StandIn.GetVideoFramesReceived(upstream.Id) > 0, "frames at the WebSocket media server");
            Wait(upstream.Close());
            // Closing on the client side must show up as Closed at the WebSocket media server.
            WaitFor(() => _StandIn.WebSocketMediaServer.GetConnection(upstream.Id).State == ConnectionState.Closed, "WebSocket media closed");
            Wait(client.Unregister());
        }

        [Fact]
        public void TokenSignedWithAnotherSecretIsRefused()
        {
            var client = NewClient("mallory");
            // A registration signed with a different secret must be rejected, and no client may be
            // left at the server.
            Assert.ThrowsAny<Exception>(() => Wait(client.Register(RegisterToken(client, "lobby", "another secret"))));
            Assert.Empty(_StandIn.Clients);
        }
    }
}
