/*
 * Runs two in-process peers against each other over loopback. Each Peer wires fake audio and video
 * sources through PCMU and VP8 pipelines to null sinks, and adds one data channel, all inside one
 * Connection. Negotiate does the offer/answer exchange, relays ICE candidates directly between the
 * peers, and lets a test change the answer before the offerer sees it. One test checks that media,
 * data and stats flow and that closing one side closes both; the other changes the answer's
 * fingerprint and expects the offerer to fail.
 */
using System;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using Xunit;

namespace VALMEBEX.BelneLio.Tests
{
    public class ConnectionTests
    {
        private const int Timeout = 20000;

        /// <summary>
        /// Holds one side's pipelines and connection, plus the events the tests block on; those
        /// events are set from callbacks on other threads.
        /// </summary>
        private class Peer
        {
            public Connection Connection;
            public FakeAudioSource AudioSource;
            public FakeVideoSource VideoSource;
            public NullAudioSink AudioSink;
            public NullVideoSink VideoSink;
            public DataChannel Channel;
            public readonly ManualResetEventSlim Connected = new ManualResetEventSlim();
            public readonly ManualResetEventSlim Ended = new ManualResetEventSlim();
            public string ReceivedString;
            public byte[] ReceivedBytes;
            public readonly ManualResetEventSlim ReceivedBoth = new ManualResetEventSlim();

            public Peer()
            {
                // The audio source takes the PCMU format's own config, matching the encoder
                // chained after it.
                AudioSource = new FakeAudioSource(new Pcmu.Format().Config);
                AudioSink = new NullAudioSink();
                // Local tracks run source, encoder, packetizer; remote tracks run the reverse:
                // depacketizer, decoder, sink.
                var localAudio = new AudioTrack(AudioSource).Next(new Pcmu.Encoder()).Next(new Pcmu.Packetizer());
                var remoteAudio = new AudioTrack(new Pcmu.Depacketizer()).Next(new Pcmu.Decoder()).Next(AudioSink);

                VideoSource = new FakeVideoSource(new VideoConfig(160, 120, 15));
                VideoSink = new NullVideoSink();
                // BGR frames from the fake source are converted to I420 before VP8 encoding.
                var localVideo = new VideoTrack(VideoSource).Next(new Yuv.ImageConverter(VideoFormat.Bgr, VideoFormat.I420))
                    .Next(new Vp8.Encoder()).Next(new Vp8.Packetizer());
                var remoteVideo = new VideoTrack(new Vp8.Depacketizer()).Next(new Vp8.Decoder()).Next(VideoSink);

                Channel = new DataChannel("data");
                // ReceivedBoth is set once a string and a byte message have both arrived, in
                // either order; the bytes are copied out with ToArray.
                Channel.OnReceive = e =>
                {
                    if (e.DataString != null) ReceivedString = e.DataString;
                    if (e.DataBytes != null) ReceivedBytes = e.DataBytes.ToArray();
                    if (ReceivedString != null && ReceivedBytes != null) ReceivedBoth.Set();
                };

                Connection = new Connection(null, null, new Stream[]
                {
                    new AudioStream(localAudio, remoteAudio),
                    new VideoStream(localVideo, remoteVideo),
                    new DataStream(Channel)
                }, false);
                // Sets the local address to loopback so both peers gather candidates on this
                // machine.
                Connection.PrivateIPAddress = "127.0.0.1";
                // Closed and Failed both set Ended, so tests tell them apart by reading State
                // afterwards.
                Connection.OnStateChange += c =>
                {
                    if (c.State == ConnectionState.Connected) Connected.Set();
                    if (c.State == ConnectionState.Closed || c.State == ConnectionState.Failed) Ended.Set();
                };
            }
        }

        /// <summary>
        /// Then's callbacks may run on another thread; the event hands back either the result or
        /// the rejection, and a rejection is rethrown wrapped so the test fails with the cause.
        /// </summary>
        private static T Wait<T>(Future<T> future, string what = "") where T : class
        {
            var done = new ManualResetEventSlim();
            T result = null;
            Exception error = null;
            future.Then(r => { result = r; done.Set(); }, ex => { error = ex; done.Set(); });
            Assert.True(done.Wait(Timeout), "timed out: " + what);
            if (error != null) throw new Exception("future rejected", error);
            return result;
        }

        private static void Negotiate(Peer offerer, Peer answerer, Function1<SessionDescription, SessionDescription> alterAnswer)
        {
            // Candidate handlers are attached before any local description is set, so candidates
            // raised during negotiation are forwarded in both directions.
            offerer.Connection.OnLocalCandidate += (c, candidate) => answerer.Connection.AddRemoteCandidate(candidate);
            answerer.Connection.OnLocalCandidate += (c, candidate) => offerer.Connection.AddRemoteCandidate(candidate);
            // Order matters: the offer is created and set locally, applied on the answerer, the
            // answer is created and set, and then the possibly altered answer is set on the
            // offerer.
            var offer = Wait(offerer.Connection.SetLocalDescription(Wait(offerer.Connection.CreateOffer())));
            Wait(answerer.Connection.SetRemoteDescription(offer));
            var answer = Wait(answerer.Connection.SetLocalDescription(Wait(answerer.Connection.CreateAnswer())));
            Wait(offerer.Connection.SetRemoteDescription(alterAnswer(answer)));
        }

        [Fact]
        public void PeersConnectAndExchangeMediaAndData()
        {
            // the local preference the checks recover from a candidate priority is the one it was made from (RFC 8445 5.1.2.1)
            Assert.Equal(65535, Ice.Candidate.CalculateLocalPreference(CandidateType.Host, 2130706431, Ice.Component.Rtp, ProtocolType.Udp));
            // Round trip for a relayed RTCP candidate: a priority computed from local preference
            // 100 must give back 100.
            var relayPriority = Ice.Candidate.CalculatePriority(CandidateType.Relayed, 100, Ice.Component.Rtcp, ProtocolType.Udp);
            Assert.Equal(100, Ice.Candidate.CalculateLocalPreference(CandidateType.Relayed, relayPriority, Ice.Component.Rtcp, ProtocolType.Udp));

            var a = new Peer();
            var b = new Peer();
            try
            {
                // media runs before the peers connect, as in an app: the first video key frames are lost and the
                // receivers must ask for new ones
                Wait(a.AudioSource.Start()); Wait(a.VideoSource.Start());
                Wait(b.AudioSource.Start()); Wait(b.VideoSource.Start());
                // The identity alteration passes the answer to the offerer unchanged.
                Negotiate(a, b, answer => answer);
                // The failure messages include state and error, to show where the connection
                // stopped.
                Assert.True(a.Connected.Wait(Timeout), "a: " + a.Connection.State + " " + a.Connection.Error);
                Assert.True(b.Connected.Wait(Timeout), "b: " + b.Connection.State + " " + b.Connection.Error);

                // Both sides must process at least 5 audio and 3 video frames, so every direction
                // of each track is shown to decode.
                Wait(a.AudioSink.ProcessedFrames(5), "audio a"); Wait(b.AudioSink.ProcessedFrames(5), "audio b");
                Wait(a.VideoSink.ProcessedFrames(3), "video a"); Wait(b.VideoSink.ProcessedFrames(3), "video b");

                Wait(a.Channel.SendDataString("hello"), "send string");
                Wait(a.Channel.SendDataBytes(DataBuffer.Wrap(new byte[] { 1, 2, 3 })), "send bytes");
                Assert.True(b.ReceivedBoth.Wait(Timeout), "data did not arrive");
                Assert.Equal("hello", b.ReceivedString);
                Assert.Equal(new byte[] { 1, 2, 3 }, b.ReceivedBytes);

                // Stats are checked as JSON text; a first digit of 1-9 means each counter is at
                // least 1.
                var json = Wait(a.Connection.GetStats(), "stats").ToJson();
                Assert.Matches("\"packetsSent\":[1-9]", json);
                Assert.Matches("\"packetsReceived\":[1-9]", json);
                Assert.Matches("\"responsesReceived\":[1-9]", json);

                // Only a closes; b reaching Closed shows that the close reaches the remote peer.
                a.Connection.Close();
                Assert.True(a.Ended.Wait(Timeout) && b.Ended.Wait(Timeout), "not closed");
                Assert.Equal(ConnectionState.Closed, a.Connection.State);
                Assert.Equal(ConnectionState.Closed, b.Connection.State);
            }
            finally
            {
                // Cleanup runs even after a failed assert, so Close is also called on connections
                // that are already closed.
                a.AudioSource.Stop(); a.VideoSource.Stop();
                b.AudioSource.Stop(); b.VideoSource.Stop();
                a.Connection.Close(); b.Connection.Close();
            }
        }

        [Fact]
        public void WrongRemoteFingerprintFails()
        {
            var a = new Peer();
            var b = new Peer();
            try
            {
                // Replaces the sha-256 fingerprint in the answer's SDP with a different value of
                // the same 32-byte, colon-joined form, so the offerer checks the answerer's
                // certificate against a digest it does not have.
                Negotiate(a, b, answer => new SessionDescription
                {
                    Type = answer.Type,
                    SdpMessage = Sdp.Message.Parse(Regex.Replace(answer.SdpMessage.ToString(),
                        "a=fingerprint:sha-256 \\S+", "a=fingerprint:sha-256 " + string.Join(":", Enumerable.Repeat("00", 32))))
                });
                // The offerer must end Failed rather than Closed, and without ever reaching
                // Connected.
                Assert.True(a.Ended.Wait(Timeout), "a: " + a.Connection.State);
                Assert.Equal(ConnectionState.Failed, a.Connection.State);
                Assert.False(a.Connected.IsSet);
            }
            finally
            {
                a.Connection.Close(); b.Connection.Close();
            }
        }
    }
}
