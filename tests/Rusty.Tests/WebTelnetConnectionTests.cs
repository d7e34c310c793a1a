/*
 * One test runs WebTelnetConnection against a loopback TcpListener that plays the server. It
 * checks that the password is the first line written, that Send writes a line, that server lines
 * reach the first callback and that Kill sends "Disconnected" to the second. It then calls Connect
 * twice in a row and checks that the second connection still works both ways.
 */
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Rusty.Domain;
using Xunit;

namespace Rusty.Tests
{
    public class WebTelnetConnectionTests
    {
        [Fact]
        public void SendsPasswordAndLinesAndReportsWhatArrives()
        {
            // Port 0 lets the system choose a free port, which is read back from LocalEndpoint.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var received = new ConcurrentQueue<string>();
            var errors = new ConcurrentQueue<string>();
            // The callbacks run off the test thread, so thread-safe queues collect their content.
            var connection = new WebTelnetConnection(r => received.Enqueue(r.Content), r => errors.Enqueue(r.Content), r => { });
            try
            {
                Assert.True(connection.Connect("127.0.0.1", ((IPEndPoint)listener.LocalEndpoint).Port, "secret"));
                // Connect returns before this accept, since the listener's backlog holds the
                // pending socket.
                using (var peer = listener.AcceptTcpClient())
                {
                    var reader = new StreamReader(peer.GetStream());
                    // Without AutoFlush, WriteLine could stay buffered and the SpinUntil checks
                    // below would time out.
                    var writer = new StreamWriter(peer.GetStream()) { AutoFlush = true };

                    Assert.Equal("secret", reader.ReadLine());
                    connection.Send("version");
                    Assert.Equal("version", reader.ReadLine());

                    writer.WriteLine("Game version 1");
                    // This polls for up to 5000 ms because delivery to the callback is
                    // asynchronous.
                    Assert.True(SpinWait.SpinUntil(() => received.Contains("Game version 1"), 5000));

                    connection.Kill();
                    Assert.True(SpinWait.SpinUntil(() => errors.Contains("Disconnected"), 5000));
                }

                // Connecting again while connected leaves the new connection working.
                var port = ((IPEndPoint)listener.LocalEndpoint).Port;
                Assert.True(connection.Connect("127.0.0.1", port, "secret"));
                // This first peer is accepted and held open but never read; the second Connect
                // must replace it.
                using (listener.AcceptTcpClient())
                {
                    Assert.True(connection.Connect("127.0.0.1", port, "secret"));
                    using (var peer = listener.AcceptTcpClient())
                    {
                        var reader = new StreamReader(peer.GetStream());
                        var writer = new StreamWriter(peer.GetStream()) { AutoFlush = true };

                        Assert.Equal("secret", reader.ReadLine());
                        Thread.Sleep(500);
                        writer.WriteLine("Game version 2");
                        Assert.True(SpinWait.SpinUntil(() => received.Contains("Game version 2"), 5000));
                        connection.Send("version");
                        Assert.Equal("version", reader.ReadLine());
                    }
                }
            }
            finally
            {
                // Stopping the listener in finally frees the port even when an assertion fails.
                listener.Stop();
            }
        }
    }
}
