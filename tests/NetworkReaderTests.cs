/*
 * Checks how NetworkReader reads from a real loopback connection. ReadTo reads up to and including
 * a delimiter, and ReadExistingBytes is limited by the buffer it is given. Both resize the
 * caller's buffer to the number of bytes read.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Text;
using Xunit;

namespace KAT500_Remote.Tests
{
    public class NetworkReaderTests
    {
        private static void WithReader(string sent, Action<NetworkReader> test)
        {
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            try
            {
                using (TcpClient sender = Net.Connect(((IPEndPoint)listener.LocalEndpoint).Port))
                using (TcpClient accepted = listener.AcceptTcpClient())
                {
                    Net.Send(sender, sent);
                    // Waits until every sent byte has arrived so the reader sees all of it.
                    // Comparing with sent.Length holds because these texts are ASCII, one byte per
                    // character.
                    Assert.True(Net.WaitFor(() => accepted.Available == sent.Length));
                    test(new NetworkReader(accepted));
                }
            }
            finally
            {
                listener.Stop();
            }
        }

        [Fact]
        public void ReadToReturnsOneLineWithItsNewlineAndLeavesTheNext()
        {
            WithReader("one\ntwo\n", (NetworkReader reader) =>
            {
                byte[] buffer = new byte[64];
                Assert.Equal(4, reader.ReadTo(ref buffer, '\n', 1000));
                // Decoding the whole buffer equals "one\n" only because ReadTo cut the 64-byte
                // buffer down to the 4 bytes read.
                Assert.Equal("one\n", Encoding.ASCII.GetString(buffer));
                Assert.Equal(4, reader.ReadTo(ref buffer, '\n', 1000));
                Assert.Equal("two\n", Encoding.ASCII.GetString(buffer));
            });
        }

        [Fact]
        public void ReadExistingBytesStopsAtTheBufferLengthAndSizesTheBuffer()
        {
            WithReader("abcdefghij", (NetworkReader reader) =>
            {
                byte[] buffer = new byte[4];
                // Ten bytes are waiting, but the 4-byte buffer caps the read at 4. The next call
                // with 64 bytes gets the remaining 6, and the buffer is cut to 6.
                Assert.Equal(4, reader.ReadExistingBytes(ref buffer));
                Assert.Equal("abcd", Encoding.ASCII.GetString(buffer));
                buffer = new byte[64];
                Assert.Equal(6, reader.ReadExistingBytes(ref buffer));
                Assert.Equal("efghij", Encoding.ASCII.GetString(buffer));
            });
        }
    }
}
