/*
 * Loopback helpers shared by the tests: they find a free port, open and write to a client
 * connection, and poll for a condition that is set on another thread.
 */
using System;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace KAT500_Remote.Tests
{
    static class Net
    {
        public static int FreePort()
        {
            // Port 0 lets the system pick an unused port. The listener is stopped at once so the
            // caller can bind that number itself.
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        public static TcpClient Connect(int port)
        {
            TcpClient client = new TcpClient();
            client.Connect(IPAddress.Loopback, port);
            return client;
        }

        public static void Send(TcpClient client, string data)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(data);
            client.GetStream().Write(bytes, 0, bytes.Length);
        }

        /// <summary>
        /// Polls every 10 ms until the condition holds or the timeout passes.
        /// </summary>
        public static bool WaitFor(Func<bool> condition, int msecTimeout = 5000)
        {
            Stopwatch stopwatch = Stopwatch.StartNew();
            // The condition is checked before any sleep, so one that already holds returns true at
            // once. The timeout is only checked after a false result, so a success can come up to
            // one 10 ms sleep past the limit.
            while (!condition())
            {
                if (stopwatch.ElapsedMilliseconds > msecTimeout) return false;
                Thread.Sleep(10);
            }
            return true;
        }
    }
}
