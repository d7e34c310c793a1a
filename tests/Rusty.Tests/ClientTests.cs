using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using RconServer;
using Rusty.Domain;
using Xunit;

namespace Rusty.Tests
{
    public class ClientTests
    {
        [Fact]
        public void CommandIsAnsweredAndConsoleLinesArrive()
        {
            // Port 0 lets the system pick a free port, which Port reads back after Start. Each
            // player is given as steamid:name:ping.
            var server = new StandInServer(0, "secret", new[] { "76561198000000001:Bob:45" });
            server.Start();
            var console = new ConcurrentQueue<string>();
            // The third callback is the one the fatal-error tests wait on; here only console lines
            // are collected.
            var client = new Client(response => console.Enqueue(response.Content), error => { }, error => { });
            try
            {
                Assert.True(client.Connect("127.0.0.1", server.Port, "secret"));

                string reply = null;
                var replied = new ManualResetEventSlim();
                client.Send("status", response => { reply = response.Content; replied.Set(); });

                Assert.True(replied.Wait(5000));
                // The line runs steam id, quoted name, ping, then the seconds since connecting,
                // which vary, so the check stops at the space after the ping.
                Assert.Contains("76561198000000001 \"Bob\" 45 ", reply);
                // The END markers are answered too, so nothing is left waiting.
                Assert.True(SpinWait.SpinUntil(() => client.Requests.IsEmpty, 5000));

                server.Broadcast("Bob: hello");
                Assert.True(SpinWait.SpinUntil(() => console.Contains("Bob: hello"), 5000));
                Assert.Contains(console, line => line.StartsWith("hostname:"));
                // The end-marker traffic must never surface as a console line.
                Assert.DoesNotContain("END", console);
            }
            finally
            {
                client.Dispose();
                server.Stop();
            }
        }

        [Fact]
        public void ConnectToAClosedPortReturnsFalse()
        {
            // Binding and then stopping gives a port that is very likely closed when Connect runs.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();

            // A refused connection must come back as false, not as an exception.
            Assert.False(new Client(null, null, null).Connect("127.0.0.1", port, "secret"));
        }

        [Fact]
        public void ConnectionClosedInsideAPacketEndsInFatalError()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var fatal = new ManualResetEventSlim();
            var client = new Client(response => { }, error => { }, error => fatal.Set());
            try
            {
                Assert.True(client.Connect("127.0.0.1", ((IPEndPoint)listener.LocalEndpoint).Port, "secret"));
                using (var peer = listener.AcceptTcpClient())
                {
                    var stream = peer.GetStream();
                    // 4 size + 4 id + 4 type + 6 bytes of "secret" + 2 NULs = 20.
                    var authPacket = new byte[20];
                    for (var read = 0; read < authPacket.Length;)
                    {
                        read += stream.Read(authPacket, read, authPacket.Length - read);
                    }
                    // A packet that says it holds 20 bytes, then two of them and the end of the stream.
                    stream.Write(BitConverter.GetBytes(20).Concat(new byte[2]).ToArray(), 0, 6);
                }

                // Connect has already returned true, so the broken packet can only show up through
                // the fatal callback.
                Assert.True(fatal.Wait(10000));
            }
            finally
            {
                client.Dispose();
                listener.Stop();
            }
        }

        [Fact]
        public void WrongPasswordEndsInFatalError()
        {
            var server = new StandInServer(0, "secret", Enumerable.Empty<string>());
            server.Start();
            var fatal = new ManualResetEventSlim();
            var client = new Client(response => { }, error => { }, error => fatal.Set());
            try
            {
                Assert.True(client.Connect("127.0.0.1", server.Port, "wrong"));
                client.Send("status", response => { });

                Assert.True(fatal.Wait(10000));
            }
            finally
            {
                client.Dispose();
                server.Stop();
            }
        }
    }
}
