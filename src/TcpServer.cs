/*
 * Runs a multi-client TCP server on a port on every interface. A background thread polls the
 * listener every 10 ms and starts one background thread per accepted client, up to MaxConnections.
 * Each client thread adds its client to the shared _clients list, raises UserIn, then loops. It
 * raises DataAvailable whenever bytes are waiting, and otherwise sleeps 10 ms. It also sends
 * optional probe packets and enforces MaxConnectionTime. The isRunning flag stops both kinds of
 * loop. The send methods work on the same list under _clientsLock. Events fire on client threads
 * and are serialised by their own locks.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.IO;

namespace KAT500_Remote
{
    public delegate void UserInOutEventHandler(object sender, UserInOutEventArgs e);
    public delegate void DataAvailableEventHandler(object sender, DataAvailableEventArgs e);

    internal class TcpServer
    {
        public event UserInOutEventHandler UserIn;
        public event UserInOutEventHandler UserOut;
        public event DataAvailableEventHandler DataAvailable;

        /// <summary>
        /// When true, an idle client is sent LostConnectionDetectionPacket about every
        /// DetectLostClientConnectionsInterval milliseconds. A failed write ends that client's
        /// session.
        /// </summary>
        public bool DetectLostClientConnections { get; set; }
        public byte[] LostConnectionDetectionPacket { get; set; }
        public int DetectLostClientConnectionsInterval { get; set; }
        public int MaxConnections { get; set; }
        /// <summary>
        /// TimeSpan.Zero means no limit. Any other value closes a client once its ConnectedTime
        /// exceeds it, checked about once a second while idle.
        /// </summary>
        public TimeSpan MaxConnectionTime { get; set; }
        /// <summary>
        /// Counts registered clients. A client is registered by its own thread after it starts, not
        /// at accept time.
        /// </summary>
        public int Connected { get { lock (_clientsLock) { return _clients.Count; } }}

        private TcpListener _listener = null;
        private bool isRunning = false;
        private System.Threading.Thread _listenThread = null;
        private List<TcpServerClient> _clients = new List<TcpServerClient> ();
        private object _clientsLock = new object();
        private object _userInOutLock = new object();
        private object _dataAvailableLock = new object();

        /// <summary>
        /// Defaults: probing off, a one-byte probe every 1000 ms, at most 10 clients, and no time
        /// limit.
        /// </summary>
        public TcpServer()
        {
            this.DetectLostClientConnections = false;
            this.LostConnectionDetectionPacket = new byte[] { 10 };
            this.DetectLostClientConnectionsInterval = 1000;
            this.MaxConnections = 10;
            this.MaxConnectionTime = TimeSpan.Zero;
        }

        /// <summary>
        /// Handlers run on the client's thread. The lock means no two clients' UserIn or UserOut
        /// handlers run at once.
        /// </summary>
        public virtual void OnUserIn(TcpServerClient client)
        {
            lock (this._userInOutLock)
            {
                if (this.UserIn != null)
                {
                    this.UserIn(this, new UserInOutEventArgs(client));
                }
            }
        }

        public virtual void OnUserOut(TcpServerClient client)
        {
            lock (this._userInOutLock)
            {
                if (this.UserOut != null)
                {
                    this.UserOut(this, new UserInOutEventArgs(client));
                }
            }
        }

        /// <summary>
        /// The handler receives that client's reader and is expected to consume the waiting bytes.
        /// Otherwise Available stays above zero and the event fires again straight away. While the
        /// handler runs, that client's loop is blocked, and so is every other client's
        /// DataAvailable.
        /// </summary>
        public virtual void OnDataAvailable(TcpServerClient client, NetworkReader stream)
        {
            lock (this._dataAvailableLock)
            {
                if (this.DataAvailable != null)
                {
                    this.DataAvailable(this, new DataAvailableEventArgs(client, stream));
                }
            }
        }

        /// <summary>
        /// Returns false if a listener or listen thread already exists, or if the port cannot be
        /// bound. A listener that fails to start is stopped and cleared.
        /// </summary>
        public bool Start(int tcpPort)
        {
            if (this._listener == null && this._listenThread == null)
            {
                try
                {
                    this._listener = new TcpListener(IPAddress.Any, tcpPort);
                }
                catch (Exception)
                {
                    return false;
                }

                try
                {
                    this._listener.Start();
                }
                catch (Exception)
                {
                    this._listener.Stop();
                    this._listener = null;
                    return false;
                }

                this.isRunning = true;
                this._listenThread = new System.Threading.Thread(new System.Threading.ThreadStart(ListenForConnectionThread));
                this._listenThread.Priority = System.Threading.ThreadPriority.BelowNormal;
                this._listenThread.IsBackground = true;
                this._listenThread.Start();
                return true;
            }
            else
            {
                return false;
            }
        }

        private void ListenForConnectionThread()
        {
            TcpClient client;
            TcpServerClient serverClient;
            System.Threading.Thread clientThread;

            bool keepRunning = true;
            while (keepRunning)
            {
                // Pending is polled rather than blocking in AcceptTcpClient, so the loop can see
                // isRunning turn false within about 10 ms.
                if (_listener.Pending())
                {
                    client = null;
                    try
                    {
                        client = this._listener.AcceptTcpClient();
                    }
                    catch (Exception)
                    {
                        // A failed accept skips straight to the next pass, without re-checking
                        // isRunning at the bottom of the loop.
                        continue;
                    }

                    if (client != null)
                    {
                        // Connections over the limit are accepted and then closed at once.
                        if (this.Connected >= this.MaxConnections)
                        {
                            client.Close();
                        }
                        else
                        {
                            serverClient = new TcpServerClient(client);

                            clientThread = new System.Threading.Thread(new System.Threading.ParameterizedThreadStart(ProcessClientThread));
                            clientThread.Priority = System.Threading.ThreadPriority.Normal;
                            clientThread.IsBackground = true;
                            clientThread.Start(serverClient);
                        }
                    }
                    else
                    {
                        Console.WriteLine("Client is null!");
                    }
                }
                else
                {
                    System.Threading.Thread.Sleep(10);
                }

                keepRunning = this.isRunning;
            }
        }

        private void ProcessClientThread(object obj)
        {
            TcpServerClient client = obj as TcpServerClient;

            if (client != null)
            {
                // One NetworkReader per client, reused for every DataAvailable event and closed
                // when the session ends.
                NetworkReader netStream = new NetworkReader(client.TcpClient);

                lock (this._clientsLock)
                {
                    this._clients.Add(client);
                }

                this.OnUserIn(client);

                int idleCounter = 0;
                int msecCounter = 0;
                bool keepReading = true;
                while (keepReading)
                {
                    if (client.TcpClient.Available > 0)
                    {
                        this.OnDataAvailable(client, netStream);
                    }
                    else
                    {
                        // Checked only when no bytes are waiting, so pending data is always
                        // delivered before a disconnect ends the loop. TcpClient.Connected
                        // reflects only the last I/O operation, which is why the probe write below
                        // exists.
                        if (!client.TcpClient.Connected)
                        {
                            keepReading = false;
                            continue;
                        }

                        if (this.DetectLostClientConnections)
                        {
                            // With the default interval of 1000, a probe is sent once the counter
                            // passes 100, which is about 1 s of idle polls. Idle passes are never
                            // reset by incoming data, so they add up over the whole session.
                            if (idleCounter > (this.DetectLostClientConnectionsInterval / 10))
                            {
                                idleCounter = 0;
                                try
                                {
                                    client.TcpClient.GetStream().Write(this.LostConnectionDetectionPacket, 0, this.LostConnectionDetectionPacket.Length);
                                }
                                catch (System.IO.IOException)
                                {
                                    keepReading = false;
                                }
                                catch (InvalidOperationException)
                                {
                                    keepReading = false;
                                }
                            }

                            idleCounter++;
                        }
                        
                        // A counter above 100 means about 1 s of idle 10 ms sleeps, so the
                        // connection-time check runs roughly once a second.
                        if (msecCounter > 100)
                        {
                            msecCounter = 0;
                            if (client.TcpClient != null && this.MaxConnectionTime != TimeSpan.Zero && client.ConnectedTime > this.MaxConnectionTime)
                            {
                                keepReading = false;
                                client.TcpClient.Close();
                                // The break leaves the loop without the isRunning check. Cleanup
                                // below still runs.
                                break;
                            }
                        }

                        msecCounter++;

                        System.Threading.Thread.Sleep(10);
                    }

                    if (keepReading)
                    {
                        keepReading = this.isRunning;
                    }
                }

                // Cleanup order: remove the client from the list first so sends no longer reach
                // it, then raise UserOut, then close the reader and the client.
                lock (this._clientsLock)
                {
                    if (this._clients.Contains(client))
                    {
                        this._clients.Remove(client);
                    }
                }

                this.OnUserOut(client);
                netStream.Close();
                client.TcpClient.Close();
            }
        }

        /// <summary>
        /// Stops the listen thread, giving it 100 ms to exit before aborting it. Client threads are
        /// not joined; each ends on its next pass after seeing isRunning turn false. Only _listener
        /// is cleared here.
        /// </summary>
        public void Stop()
        {
            this.isRunning = false;

            if (this._listenThread != null)
            {
                if (this._listenThread.IsAlive)
                {
                    if (!this._listenThread.Join(100))
                    {
                        this._listenThread.Abort();
                    }
                }
            }

            if (this._listener != null)
            {
                this._listener.Stop();
            }

            this._listener = null;
        }

        /// <summary>
        /// GetByteCount gives the full length of the encoded array, so the whole UTF-8 string is
        /// sent.
        /// </summary>
        public bool SendTo(TcpClient client, string data)
        {
            return this.SendTo(client, Encoding.UTF8.GetBytes(data), 0, Encoding.UTF8.GetByteCount(data));
        }

        public int SendToAll(string data)
        {
            return this.SendToAll(Encoding.UTF8.GetBytes(data), 0, Encoding.UTF8.GetByteCount(data));
        }

        public int SendToAllExcept(TcpServerClient except, string data)
        {
            return this.SendToAllExcept(except, Encoding.UTF8.GetBytes(data), 0, Encoding.UTF8.GetByteCount(data));
        }

        /// <summary>
        /// BeginWrite is called with no callback and is never ended. A true result means the write
        /// was started, not that it completed.
        /// </summary>
        public bool SendTo(TcpClient client, byte[] data, int offset, int size)
        {
            NetworkStream netStream = null;
            
            try
            {
                netStream = client.GetStream();
            }
            catch (Exception)
            {
                return false;
            }

            if (netStream != null)
            {
                try
                {
                    netStream.BeginWrite(data, offset, size, null, null);
                }
                catch (Exception)
                {
                    return false;
                }
                return true;
            }
            else
            {
                return false;
            }
        }

        /// <summary>
        /// Holding _clientsLock stops clients from being added or removed during the loop. The
        /// result counts the clients whose write could be started.
        /// </summary>
        public int SendToAll(byte[] data, int offset, int size)
        {
            int numSent = 0;

            lock (this._clientsLock)
            {
                foreach (TcpServerClient client in this._clients)
                {
                    if (this.SendTo(client.TcpClient, data, offset, size))
                    {
                        numSent++;
                    }
                }
            }

            return numSent;
        }

        public int SendToAllExcept(TcpServerClient except, byte[] data, int offset, int size)
        {
            int numSent = 0;

            lock (this._clientsLock)
            {
                foreach (TcpServerClient client in this._clients)
                {
                    // Clients are compared by reference, so only that exact instance is skipped.
                    if (client != except)
                    {
                        if (this.SendTo(client.TcpClient, data, offset, size))
                        {
                            numSent++;
                        }
                    }
                }
            }

            return numSent;
        }
    }

    /// <summary>
    /// Per-connection state handed to event handlers. ConnectedAt is set when the object is built,
    /// which is right after the connection is accepted.
    /// </summary>
    public class TcpServerClient
    {
        public bool IsLoggedIn { get; set; }
        public DateTime ConnectedAt { get; set; }
        public TimeSpan ConnectedTime
        {
            get
            {
                // Uses the local clock, so a change to the system time shifts the result.
                return DateTime.Now - this.ConnectedAt;
            }
        }
        public string Username { get; set; }
        public TcpClient TcpClient { get; set; }

        public TcpServerClient(TcpClient client)
        {
            this.TcpClient = client;
            this.IsLoggedIn = false;
            this.Username = "";
            this.ConnectedAt = DateTime.Now;
        }
    }

    public class UserInOutEventArgs
    {
        private TcpServerClient _client;

        public UserInOutEventArgs(TcpServerClient client)
        {
            this._client = client;
        }

        public TcpServerClient TcpServerClient
        {
            get
            {
                return this._client;
            }
        }
    }

    /// <summary>
    /// Carries the client and its per-client NetworkReader. The reader is closed after the client's
    /// UserOut event.
    /// </summary>
    public class DataAvailableEventArgs
    {
        private TcpServerClient _client;
        private NetworkReader _stream;

        public DataAvailableEventArgs(TcpServerClient client, NetworkReader stream)
        {
            this._client = client;
            this._stream = stream;
        }

        public TcpServerClient TcpServerClient
        {
            get
            {
                return this._client;
            }
        }

        public NetworkReader Stream
        {
            get
            {
                return this._stream;
            }
        }
    }
}
