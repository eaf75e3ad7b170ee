/*
 * Exercises the TURN server, ICE candidate gathering and a DTLS client/server handshake, all over
 * loopback sockets. Port helpers bind to port 0 to get a number from the OS, then release it so
 * the server under test can bind it. Gathering goes through a small UDP relay (Nat), so the server
 * reports an address that differs from the client's own socket. Run turns the library's Then
 * callbacks into a blocking wait with a 20-second bound. The DTLS tests pair two DtlsPeer objects
 * through StartHandshake, which links each side's sends to the other's socket and then runs both
 * Open calls on worker threads.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace VALMEBEX.BelneLio.Tests
{
    public class NetworkTests
    {
        /// <summary>
        /// Binding to port 0 makes the OS pick an unused UDP port. The probe is disposed on return,
        /// so the TURN server can bind the same number.
        /// </summary>
        private static int FreeUdpPort()
        {
            using (var probe = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0)))
            {
                return ((IPEndPoint)probe.Client.LocalEndPoint).Port;
            }
        }

        /// <summary>
        /// TCP counterpart of FreeUdpPort. The listener is stopped before returning, so the port is
        /// free when the server starts on it.
        /// </summary>
        private static int FreeTcpPort()
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            var port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }

        // A one-client NAT on 127.0.0.1: the server sees the NAT's port, not the client's, as on the internet.
        private sealed class Nat : IDisposable
        {
            /// <summary>
            /// _Inside faces the ICE client, and its port is what Gather puts in the server URL.
            /// _Outside talks to the real server, so the server only ever sees _Outside's port.
            /// </summary>
            private readonly UdpClient _Inside = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
            private readonly UdpClient _Outside = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
            /// <summary>
            /// Volatile because the inside-forwarding thread writes it and the outside-forwarding
            /// thread reads it. It stays null until the client sends its first packet.
            /// </summary>
            private volatile IPEndPoint _Client;
            public int Port { get { return ((IPEndPoint)_Inside.Client.LocalEndPoint).Port; } }

            public Nat(int serverPort)
            {
                var server = new IPEndPoint(IPAddress.Loopback, serverPort);
                // Each packet that reaches the inside socket records its sender as the client,
                // then leaves through _Outside toward the server.
                Forward(_Inside, from => { _Client = from; return server; }, _Outside);
                // Replies from the server go back through _Inside to the last recorded client. If
                // no client has sent yet, the target is null and the reply is dropped.
                Forward(_Outside, from => _Client, _Inside);
            }

            /// <summary>
            /// Starts one background thread per direction: it receives on from, maps the sender to
            /// a target and sends through via. The loop only ends when a socket is closed and
            /// Receive throws, which the empty catch absorbs.
            /// </summary>
            private static void Forward(UdpClient from, Func<IPEndPoint, IPEndPoint> to, UdpClient via)
            {
                new Thread(() =>
                {
                    try
                    {
                        while (true)
                        {
                            // Receive overwrites this endpoint with the actual sender of each
                            // datagram.
                            var sender = new IPEndPoint(IPAddress.Any, 0);
                            var data = from.Receive(ref sender);
                            var target = to(sender);
                            if (target != null) via.Send(data, data.Length, target);
                        }
                    }
                    catch (Exception) { } // closed
                }) { IsBackground = true }.Start();
            }

            /// <summary>
            /// Closing both sockets makes each forwarding thread's Receive throw, so both threads
            /// exit.
            /// </summary>
            public void Dispose()
            {
                _Inside.Close();
                _Outside.Close();
            }
        }

        private static IceServerTestResult Gather(int serverPort, Func<string, IceServer> server)
        {
            using (var nat = new Nat(serverPort))
            {
                return Run(new IceServerTest(server("127.0.0.1:" + nat.Port), null, new[] { AddressType.IPv4 }));
            }
        }

        /// <summary>
        /// A failed run surfaces as an AggregateException from Result. A run that never completes
        /// fails the assertion after 20 seconds instead of hanging the test.
        /// </summary>
        private static IceServerTestResult Run(IceServerTest test)
        {
            var done = new TaskCompletionSource<IceServerTestResult>();
            // TrySet calls complete the task once and ignore any later callback.
            test.Run().Then(r => done.TrySetResult(r), ex => done.TrySetException(ex));
            Assert.True(done.Task.Wait(TimeSpan.FromSeconds(20)), "gathering did not complete");
            return done.Task.Result;
        }

        [Fact]
        public void TurnServerAnswersBindingAndGrantsAllocationsOnlyForTheRightPassword()
        {
            var port = FreeUdpPort();
            // The auth callback returns a password result only for username "user"; any other
            // username gets null.
            var server = new TurnServer(args => args.Username == "user" ? TurnAuthResult.FromPassword("secret") : null);
            Assert.True(server.Start(new[] { new ServerAddress("127.0.0.1", port) }));
            try
            {
                // A plain stun: URL has no credentials, so only host and server-reflexive
                // candidates are checked.
                var stun = Gather(port, address => new IceServer("stun:" + address));
                Assert.NotEmpty(stun.HostCandidates);
                Assert.NotEmpty(stun.ServerReflexiveCandidates);

                var turn = Gather(port, address => new IceServer("turn:" + address, "user", "secret"));
                Assert.NotEmpty(turn.HostCandidates);
                Assert.NotEmpty(turn.ServerReflexiveCandidates);
                Assert.NotEmpty(turn.RelayedCandidates);

                // Correct username but wrong password: host candidates still come from local
                // interfaces, but the server must refuse the relay.
                var refused = Gather(port, address => new IceServer("turn:" + address, "user", "wrong"));
                Assert.NotEmpty(refused.HostCandidates);
                Assert.Empty(refused.RelayedCandidates);
            }
            finally
            {
                // Stopping in finally releases the port even when an assertion fails.
                server.Stop();
            }
        }

        [Fact]
        public void TurnServerGrantsAllocationsOverTcp()
        {
            var port = FreeTcpPort();
            var server = new TurnServer(args => TurnAuthResult.FromPassword("secret"));
            // The first argument is null and the loopback address with the free TCP port goes in
            // the second argument.
            Assert.True(server.Start(null, new[] { new ServerAddress("127.0.0.1", port) }));
            try
            {
                // ?transport=tcp makes the client reach the TURN server over TCP. No NAT is used
                // here, so only relayed candidates are asserted.
                var test = new IceServerTest(new IceServer("turn:127.0.0.1:" + port + "?transport=tcp", "user", "secret"), null, new[] { AddressType.IPv4 });
                Assert.NotEmpty(Run(test).RelayedCandidates);
                Assert.NotEmpty(Run(test).RelayedCandidates); // a finished test runs again
            }
            finally
            {
                server.Stop();
            }
        }

        // A DTLS endpoint (client or server) on its own loopback UDP socket.
        private sealed class DtlsPeer : IDisposable
        {
            /// <summary>
            /// One loopback socket per peer, used both to send DTLS records and to receive them.
            /// </summary>
            public readonly UdpClient Socket = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
            public readonly DtlsCertificate Certificate = DtlsCertificate.GenerateCertificate();
            /// <summary>
            /// StartHandshake sets this to the other peer's socket address, and Send uses it as the
            /// destination.
            /// </summary>
            public IPEndPoint Remote;
            /// <summary>
            /// Only one of Client and Server is set per peer, and Listen routes incoming packets to
            /// whichever one is set.
            /// </summary>
            public Dtls.IClient Client;
            public Dtls.IServer Server;
            /// <summary>
            /// A copy of the exported keying material. It stays null if the handshake never
            /// produces keys, which the failure test checks.
            /// </summary>
            public byte[] Keys;
            /// <summary>
            /// Completes with the first decrypted message as UTF-8. Later messages are ignored
            /// because TrySetResult only succeeds once.
            /// </summary>
            public readonly TaskCompletionSource<string> Decrypted = new TaskCompletionSource<string>();

            /// <summary>
            /// SHA-256 fingerprint of this peer's certificate; StartHandshake passes it to the
            /// other side as the expected fingerprint.
            /// </summary>
            public DtlsFingerprint Fingerprint { get { return Certificate.CalculateFingerprint(VALMEBEX.BelneLio.Fingerprint.Sha256Algorithm); } }

            /// <summary>
            /// Passed to the DTLS factory as the outgoing-record callback.
            /// </summary>
            public void Send(DataBuffer buffer)
            {
                var bytes = buffer.ToArray();
                Socket.Send(bytes, bytes.Length, Remote);
            }

            /// <summary>
            /// Must run after Client or Server is assigned. Otherwise the first packet calls
            /// Receive on null, the catch swallows the exception and the thread ends.
            /// </summary>
            public void Listen()
            {
                new Thread(() =>
                {
                    try
                    {
                        while (true)
                        {
                            var sender = new IPEndPoint(IPAddress.Any, 0);
                            var packet = DataBuffer.Wrap(Socket.Receive(ref sender));
                            if (Client != null) Client.Receive(packet); else Server.Receive(packet);
                        }
                    }
                    catch (Exception) { } // closed
                }) { IsBackground = true }.Start();
            }

            /// <summary>
            /// Closes only the DTLS side and leaves the socket open. The failure test uses this to
            /// end the other side's pending Open.
            /// </summary>
            public void Close()
            {
                if (Client != null) Client.Close();
                if (Server != null) Server.Close();
            }

            /// <summary>
            /// The socket is closed first, so the Listen thread stops before the DTLS objects are
            /// closed.
            /// </summary>
            public void Dispose()
            {
                Socket.Close();
                Close();
            }
        }

        /// <summary>
        /// Both sides offer this same pair of suites.
        /// </summary>
        private static readonly DtlsCipherSuite[] EcdsaSuites = { DtlsCipherSuite.EcdheEcdsaAes128GcmSha256, DtlsCipherSuite.EcdheEcdsaAes128Sha };

        // Starts a handshake between a client and a server that expect the given fingerprints of each other; the tasks give the errors of Open.
        private static Task<Error>[] StartHandshake(DtlsPeer client, DtlsPeer server, DtlsFingerprint clientExpects, DtlsFingerprint serverExpects)
        {
            client.Remote = (IPEndPoint)server.Socket.Client.LocalEndPoint;
            server.Remote = (IPEndPoint)client.Socket.Client.LocalEndPoint;
            // The client offers only DTLS 1.2. Its profile list {2, 1} and the server's {1} have
            // only 1 in common, which the success test expects as the selected SRTP profile.
            client.Client = Dtls.Factory.Client(new LogContext(), client.Certificate, EcdsaSuites, DtlsProtocolVersion.Dtls12, clientExpects, new[] { 2, 1 }, null, client.Send);
            // The server accepts the range DTLS 1.0 to 1.2, which includes the client's version.
            server.Server = Dtls.Factory.Server(new LogContext(), server.Certificate, EcdsaSuites, DtlsProtocolVersion.Dtls10, DtlsProtocolVersion.Dtls12, serverExpects, new[] { 1 }, null, server.Send);
            // Callbacks are attached before Listen and Open, so no event raised during the
            // handshake is missed.
            client.Client.OnKeyingMaterialAvailable = keys => client.Keys = keys.ToArray();
            server.Server.OnKeyingMaterialAvailable = keys => server.Keys = keys.ToArray();
            client.Client.OnDataDecrypted = data => client.Decrypted.TrySetResult(Encoding.UTF8.GetString(data.ToArray()));
            server.Server.OnDataDecrypted = data => server.Decrypted.TrySetResult(Encoding.UTF8.GetString(data.ToArray()));
            client.Listen();
            server.Listen();
            // Each Open runs on a pool thread so both sides can progress at once. Each task yields
            // an Error, and a null Error means success.
            return new[] { Task.Run(() => client.Client.Open()), Task.Run(() => server.Server.Open()) };
        }

        /// <summary>
        /// Bounds the wait on Open to 10 seconds and returns its Error, which is null on success.
        /// </summary>
        private static Error Result(Task<Error> open)
        {
            Assert.True(open.Wait(TimeSpan.FromSeconds(10)), "DTLS open did not end");
            return open.Result;
        }

        [Fact]
        public void DtlsClientAndServerAgreeOnSrtpProfileAndKeys()
        {
            using (var client = new DtlsPeer())
            using (var server = new DtlsPeer())
            {
                var open = StartHandshake(client, server, server.Fingerprint, client.Fingerprint);
                Assert.Null(Result(open[0]));
                Assert.Null(Result(open[1]));
                Assert.Equal(1, client.Client.SelectedSrtpProtectionProfile);
                Assert.Equal(1, server.Server.SelectedSrtpProtectionProfile);
                Assert.Equal(60, client.Keys.Length);
                // Both ends must derive identical keying material.
                Assert.Equal(client.Keys, server.Keys);

                // Application data sent after the handshake must arrive decrypted on the other
                // side.
                client.Client.Send(DataBuffer.Wrap(Encoding.UTF8.GetBytes("to server")));
                server.Server.Send(DataBuffer.Wrap(Encoding.UTF8.GetBytes("to client")));
                Assert.True(server.Decrypted.Task.Wait(TimeSpan.FromSeconds(5)));
                Assert.True(client.Decrypted.Task.Wait(TimeSpan.FromSeconds(5)));
                Assert.Equal("to server", server.Decrypted.Task.Result);
                Assert.Equal("to client", client.Decrypted.Task.Result);
            }
        }

        [Fact]
        public void DtlsHandshakeFailsOnAMismatchedFingerprintOnEitherSide()
        {
            using (var stranger = new DtlsPeer())
            {
                // the side that checks fails at once; the other side's pending handshake ends with an error when closed
                using (var client = new DtlsPeer())
                using (var server = new DtlsPeer())
                {
                    // The client expects the stranger's fingerprint, so the client's Open fails.
                    // The server, which trusts the client, keeps waiting.
                    var open = StartHandshake(client, server, stranger.Fingerprint, client.Fingerprint);
                    Assert.NotNull(Result(open[0]));
                    // Closing the server ends its pending Open, which must then return an error.
                    server.Close();
                    Assert.NotNull(Result(open[1]));
                    Assert.Null(client.Keys);
                    Assert.Null(server.Keys);
                }
                using (var client = new DtlsPeer())
                using (var server = new DtlsPeer())
                {
                    // Mirror case: the server expects the stranger's fingerprint, so the server
                    // fails first and closing the client ends the client's Open.
                    var open = StartHandshake(client, server, server.Fingerprint, stranger.Fingerprint);
                    Assert.NotNull(Result(open[1]));
                    client.Close();
                    Assert.NotNull(Result(open[0]));
                    Assert.Null(client.Keys);
                    Assert.Null(server.Keys);
                }
            }
        }
    }
}
