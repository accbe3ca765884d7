/*
 * Exercises TcpServer over loopback. Its DataAvailable event hands the handler the sending client
 * and a readable stream. SendToAllExcept writes to every connected client but one and returns how
 * many it wrote to. MaxConnections closes extra connections without raising UserIn.
 */
using System.Collections.Generic;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Xunit;

namespace KAT500_Remote.Tests
{
    public class TcpServerTests
    {
        [Fact]
        public void DataAvailableHandlerGetsTheClientAndReadsTheLine()
        {
            TcpServer server = new TcpServer();
            TcpServerClient from = null;
            string line = null;
            // The handler runs on a server thread and sets from before line. Once the test sees
            // line set, from has already been filled in.
            server.DataAvailable += (object sender, DataAvailableEventArgs e) =>
            {
                byte[] buffer = new byte[64];
                int count = e.Stream.ReadTo(ref buffer, '\n', 1000);
                from = e.TcpServerClient;
                line = Encoding.UTF8.GetString(buffer, 0, count);
            };
            int port = Net.FreePort();
            Assert.True(server.Start(port));
            try
            {
                using (TcpClient client = Net.Connect(port))
                {
                    Net.Send(client, "hello\n");
                    Assert.True(Net.WaitFor(() => line != null));
                    Assert.Equal("hello\n", line);
                    // The client's local endpoint matches the server-side remote endpoint, which
                    // shows the event carries the connection that sent the line.
                    Assert.Equal(client.Client.LocalEndPoint, from.TcpClient.Client.RemoteEndPoint);
                }
            }
            finally
            {
                server.Stop();
            }
        }

        [Fact]
        public void SendToAllExceptSkipsOnlyTheNamedClient()
        {
            TcpServer server = new TcpServer();
            List<TcpServerClient> joined = new List<TcpServerClient>();
            server.UserIn += (object sender, UserInOutEventArgs e) => { lock (joined) { joined.Add(e.TcpServerClient); } };
            int port = Net.FreePort();
            Assert.True(server.Start(port));
            List<TcpClient> clients = new List<TcpClient>();
            try
            {
                // Clients connect one at a time, and each waits for its UserIn. So joined[i] is
                // the server's view of clients[i], and joined[0] is clients[0].
                for (int i = 0; i < 3; i++)
                {
                    clients.Add(Net.Connect(port));
                    Assert.True(Net.WaitFor(() => { lock (joined) { return joined.Count == clients.Count; } }));
                }

                // Three clients minus the excluded one gives a return of 2. "x\n" is 2 bytes,
                // which is what each of the other two clients then has waiting.
                Assert.Equal(2, server.SendToAllExcept(joined[0], "x\n"));
                Assert.True(Net.WaitFor(() => clients[1].Available == 2 && clients[2].Available == 2));
                // This is checked only after the other two have received their data, so the
                // skipped client has had at least as long to get any.
                Assert.Equal(0, clients[0].Available);
            }
            finally
            {
                clients.ForEach((TcpClient c) => c.Close());
                server.Stop();
            }
        }

        [Fact]
        public void ClientOverMaxConnectionsIsClosedWithoutUserIn()
        {
            TcpServer server = new TcpServer();
            server.MaxConnections = 1;
            int userIns = 0;
            server.UserIn += (object sender, UserInOutEventArgs e) => Interlocked.Increment(ref userIns);
            int port = Net.FreePort();
            Assert.True(server.Start(port));
            try
            {
                using (TcpClient first = Net.Connect(port))
                {
                    Assert.True(Net.WaitFor(() => userIns == 1));
                    using (TcpClient second = Net.Connect(port))
                    {
                        // The timeout keeps the read from blocking forever if the server kept the
                        // second connection open.
                        second.ReceiveTimeout = 5000;
                        // A read returning 0 means the server closed the connection. userIns still
                        // at 1 shows no UserIn was raised for it.
                        Assert.Equal(0, second.GetStream().Read(new byte[1], 0, 1));
                        Assert.Equal(1, userIns);
                    }
                }
            }
            finally
            {
                server.Stop();
            }
        }
    }
}
