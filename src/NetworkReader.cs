/*
 * Wraps a connected TcpClient's socket in a NetworkStream with two non-blocking read helpers. Both
 * poll DataAvailable one byte at a time. They treat a disposed stream, a socket error or an I/O
 * error the same as having no data, so they return whatever they have read so far instead of
 * throwing. On return, each replaces the caller's buffer with a new array holding exactly the
 * bytes read, and returns its length. ReadTo can also wait in 10 ms sleeps for a delimiter byte.
 */
using System;
using System.Collections.Generic;
using System.Net.Sockets;
using System.Windows.Forms;

namespace KAT500_Remote
{
    public class NetworkReader : NetworkStream
    {
        private TcpClient _client;

        /// <summary>
        /// The base stream is built on the client's underlying Socket, and the TcpClient itself is
        /// held in _client.
        /// </summary>
        public NetworkReader(TcpClient client) : base(client.Client)
        {
            _client = client;
        }

        /// <summary>
        /// Reads only bytes that are already waiting, and never waits for more. It stops at the
        /// first empty poll or error, or once the count reaches the length of the buffer passed in.
        /// The incoming buffer is used only for that length and is then replaced.
        /// </summary>
        public int ReadExistingBytes(ref byte[] buffer)
        {
            List<byte> bytes = new List<byte>();
            int bytesRead = 0;

            bool keepReading = true;
            int readChar = -1;
            while (keepReading)
            {
                try
                {
                    if (DataAvailable)
                    {
                        readChar = ReadByte();
                    }
                    else
                    {
                        readChar = -1;
                    }
                }
                catch (ObjectDisposedException)
                {
                    readChar = -1;
                }
                catch (System.Net.Sockets.SocketException)
                {
                    readChar = -1;
                }
                catch (System.IO.IOException)
                {
                    readChar = -1;
                }

                if (readChar >= 0 && readChar <= 255)
                {
                    bytes.Add((byte)readChar);
                    bytesRead++;

                    // A zero-length buffer never matches the count, because the count is at least
                    // 1 here, so reading then continues until no data is waiting.
                    if (bytesRead == buffer.Length)
                    {
                        keepReading = false;
                    }
                }
                else
                {
                    keepReading = false;
                }
            }

            buffer = bytes.ToArray();

            return bytes.Count;
        }

        /// <summary>
        /// The char is cast to a byte, which keeps only its low 8 bits.
        /// </summary>
        public int ReadTo(ref byte[] buffer, char readTo, int msecTimeout)
        {
            return ReadTo(ref buffer, (byte)readTo, msecTimeout);
        }

        /// <summary>
        /// Reads until the delimiter byte arrives or the idle allowance runs out. The delimiter,
        /// when found, is the last byte of the result.
        /// </summary>
        public int ReadTo(ref byte[] buffer, byte readTo, int msecTimeout)
        {
            List<byte> bytes = new List<byte>();
            // Counts empty polls across the whole call and is never reset when data arrives, so
            // the timeout bounds total idle time rather than the gap between bytes.
            int idlePasses = 0;

            bool keepReading = true;
            int readChar = -1;
            while (keepReading)
            {
                try
                {
                    if (DataAvailable)
                    {
                        readChar = ReadByte();
                    }
                    else
                    {
                        readChar = -1;
                    }
                }
                catch (ObjectDisposedException)
                {
                    readChar = -1;
                }
                catch (System.Net.Sockets.SocketException)
                {
                    readChar = -1;
                }
                catch (System.IO.IOException)
                {
                    readChar = -1;
                }

                if (readChar >= 0 && readChar <= 255)
                {
                    bytes.Add((byte)readChar);
                    
                    if (((byte)readChar) == readTo)
                    {
                        keepReading = false;
                    }
                }
                else
                {
                    // With no timeout, ReadTo behaves like ReadExistingBytes but also stops at the
                    // delimiter.
                    if (msecTimeout <= 0)
                    {
                        keepReading = false;
                    }
                    else
                    {
                        System.Threading.Thread.Sleep(10);

                        // With msecTimeout 100, reading stops on the 11th empty pass, after about
                        // 110 ms of sleeping.
                        if (idlePasses >= (msecTimeout / 10))
                        {
                            keepReading = false;
                        }

                        idlePasses++;
                    }
                }
            }

            buffer = bytes.ToArray();

            return bytes.Count;
        }        
    }
}
