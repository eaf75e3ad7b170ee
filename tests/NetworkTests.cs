using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace VALMEBEX.BelneLio.Tests
{
    public class NetworkTests
    {
        private static int FreeUdpPort()
        {
            using (var probe = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0)))
            {
                return ((IPEndPoint)probe.Client.LocalEndPoint).Port;
            }
        }

        // A one-client NAT on 127.0.0.1: the server sees the NAT's port, not the client's, as on the internet.
        private sealed class Nat : IDisposable
        {
            private readonly UdpClient _Inside = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
            private readonly UdpClient _Outside = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
            private volatile IPEndPoint _Client;
            public int Port { get { return ((IPEndPoint)_Inside.Client.LocalEndPoint).Port; } }

            public Nat(int serverPort)
            {
                var server = new IPEndPoint(IPAddress.Loopback, serverPort);
                Forward(_Inside, from => { _Client = from; return server; }, _Outside);
                Forward(_Outside, from => _Client, _Inside);
            }

            private static void Forward(UdpClient from, Func<IPEndPoint, IPEndPoint> to, UdpClient via)
            {
                new Thread(() =>
                {
                    try
                    {
                        while (true)
                        {
                            var sender = new IPEndPoint(IPAddress.Any, 0);
                            var data = from.Receive(ref sender);
                            var target = to(sender);
                            if (target != null) via.Send(data, data.Length, target);
                        }
                    }
                    catch (Exception) { } // closed
                }) { IsBackground = true }.Start();
            }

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
                var test = new IceServerTest(server("127.0.0.1:" + nat.Port), null, new[] { AddressType.IPv4 });
                var done = new TaskCompletionSource<IceServerTestResult>();
                test.Run().Then(r => done.TrySetResult(r), ex => done.TrySetException(ex));
                Assert.True(done.Task.Wait(TimeSpan.FromSeconds(20)), "gathering did not complete");
                return done.Task.Result;
            }
        }

        [Fact]
        public void TurnServerAnswersBindingAndGrantsAllocationsOnlyForTheRightPassword()
        {
            var port = FreeUdpPort();
            var server = new TurnServer(args => args.Username == "user" ? TurnAuthResult.FromPassword("secret") : null);
            Assert.True(server.Start(new[] { new ServerAddress("127.0.0.1", port) }));
            try
            {
                var stun = Gather(port, address => new IceServer("stun:" + address));
                Assert.NotEmpty(stun.HostCandidates);
                Assert.NotEmpty(stun.ServerReflexiveCandidates);

                var turn = Gather(port, address => new IceServer("turn:" + address, "user", "secret"));
                Assert.NotEmpty(turn.HostCandidates);
                Assert.NotEmpty(turn.ServerReflexiveCandidates);
                Assert.NotEmpty(turn.RelayedCandidates);

                var refused = Gather(port, address => new IceServer("turn:" + address, "user", "wrong"));
                Assert.NotEmpty(refused.HostCandidates);
                Assert.Empty(refused.RelayedCandidates);
            }
            finally
            {
                server.Stop();
            }
        }
    }
}
