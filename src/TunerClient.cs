/*
 * Maintains one TCP connection to a remote tuner server, reads newline-terminated text lines on a
 * background thread and turns each line into a typed event. ConnectAndRun resolves the host,
 * starts an asynchronous connect, and blocks on a ManualResetEvent that the connect callback
 * signals. On success it starts the read thread and raises Connected. The read thread parses
 * "tuner::" and "server::" lines, sends a single newline after 5 seconds without incoming data,
 * and raises Disconnected when it ends. The Set* methods write command lines in the same
 * "::"-separated format without waiting for the write to finish.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using System.Net;
using System.Net.Sockets;
using System.Diagnostics;

namespace KAT500_Remote
{
    class TunerClient : TcpClient
    {
        /// <summary>
        /// Shared between the read thread and Stop/Dispose; clearing it makes the read loop exit on
        /// its next pass.
        /// </summary>
        private bool _isRunning = false;
        /// <summary>
        /// Written by the connect callback and read by ConnectAndRun only after the wait handle has
        /// been signalled.
        /// </summary>
        private bool _isConnectionSuccessful = false;
        private Thread _runThread;
        /// <summary>
        /// Non-null while a connect attempt is in progress, so ConnectAndRun uses it as a guard and
        /// returns false on a second concurrent call.
        /// </summary>
        private ManualResetEvent _timeoutObject;
        /// <summary>
        /// Scratch buffer that receives and discards unparsed bytes left in the stream.
        /// </summary>
        private byte[] _clearBuffer = new byte[1024];

        public event EventHandler Connected;
        public event EventHandler Disconnected;
        public event RCF.ItemDataEventHandler Error;
        public event RCF.ItemDataEventHandler InvalidLogin;
        public event RCF.ItemDataEventHandler Bug;
        public event RCF.ItemDataEventHandler Info;
        public event RCF.ItemDataEventHandler FirmwareVer;
        public event RCF.ItemDataEventHandler SerialNum;
        public event RCF.ItemDataEventHandler Fault;
        public event RCF.ItemDataEventHandler Button;
        public event RCF.ItemDataEventHandler Dropdown;
        public event RCF.ItemDataEventHandler List;
        public event RCF.ItemDataEventHandler Message;
        public event RCF.ItemDataEventHandler Meter;
        public event RCF.ItemDataEventHandler Slider;
        public event RCF.ItemDataEventHandler Range;
        public event RCF.ItemDataEventHandler Status;

        public TunerClient()
            : base()
        {
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                // Only the managed path stops the read loop; the thread then raises Disconnected
                // on its own.
                _isRunning = false;
            }
            
            base.Dispose(disposing);
        }
        /// <summary>
        /// Returns true only after the socket has connected within timeoutSeconds and the read
        /// thread has been started. A failure to start the connect is reported through the Error
        /// event, and a failed connect returns false.
        /// </summary>
        public bool ConnectAndRun(string host, int port, int timeoutSeconds)
        {
            if (_timeoutObject == null)
            {
                _timeoutObject = new ManualResetEvent(false);

                try
                {
                    // Passes this as the async state so the callback can call EndConnect on the
                    // same client.
                    this.BeginConnect(GetIPv4FromString(host), port, new AsyncCallback(AsyncCallbackConnect), this);
                }
                catch (System.Exception ex)
                {
                    // Reached when resolving the host or starting the connect throws; the event is
                    // released so a later call can try again.
                    _timeoutObject.Close();
                    _timeoutObject = null;
                    OnError(ex.Message);
                    return false;
                }

                // WaitOne returns true once the callback signals, whether it succeeded or not, and
                // false when the timeout elapses first.
                if (_timeoutObject.WaitOne(TimeSpan.FromSeconds(timeoutSeconds), false))
                {
                    if (!_isConnectionSuccessful)
                    {
                        _timeoutObject.Close();
                        _timeoutObject = null;
                        return false;
                    }
                }
                else
                {
                    return false;
                }

                // The read thread is started before Connected is raised, so handlers may already
                // receive data events.
                this.Run();

                _timeoutObject.Close();
                _timeoutObject = null;
                if (this.Connected != null) this.Connected(this, EventArgs.Empty);
                return true;
            }
            else return false;
        }
        /// <summary>
        /// Prefers the first IPv4 address, falls back to the first address of any family, and
        /// returns loopback if DNS returned none.
        /// </summary>
        private IPAddress GetIPv4FromString(string host)
        {
            IPAddress[] addresses = Dns.GetHostAddresses(host);
            foreach (IPAddress a in addresses)
            {
                if (a.AddressFamily == AddressFamily.InterNetwork) return a;
            }

            if (addresses.Length > 0) return addresses[0];
            return IPAddress.Loopback;
        }
        private void AsyncCallbackConnect(IAsyncResult asyncresult)
        {
            try
            {
                _isConnectionSuccessful = false;
                TcpClient tcpclient = asyncresult.AsyncState as TcpClient;

                // A null socket means the client was closed before the callback ran, so the
                // success flag stays false.
                if (tcpclient.Client != null)
                {
                    tcpclient.EndConnect(asyncresult);
                    _isConnectionSuccessful = true;
                }
            }
            catch (System.Exception)
            {
                _isConnectionSuccessful = false;
            }
            finally
            {
                // Signalled in finally so the thread blocked in ConnectAndRun is always woken,
                // even when EndConnect throws.
                _timeoutObject.Set();
            }
        }
        public void Run()
        {
            // Guards against a second thread; Run has no effect once a thread has been created.
            if (_runThread == null)
            {
                _runThread = new Thread(new ThreadStart(RunThread));
                _runThread.IsBackground = true;
                _runThread.Start();
            }
        }
        private void RunThread()
        {
            // If the socket is not connected when the thread starts, the loop is skipped and
            // Disconnected is raised at once.
            if (base.Connected)
            {
            _isRunning = true;
            bool clientIsConnected = _isRunning;
            NetworkReader stream = new NetworkReader(this);
            byte[] buffer = new byte[2048];
            int index = 0;
            // Measures the time since the last received line or the last sent newline, and drives
            // the idle newline below.
            System.Diagnostics.Stopwatch stopwatch = new System.Diagnostics.Stopwatch();

            stopwatch.Start();

            //get data
            while (clientIsConnected && _isRunning)
            {
                if (!base.Connected || !_isRunning)
                {
                    clientIsConnected = false;
                }
                else
                {
                    if (this.Available > 0)
                    {
                        // Reads until a newline or the 5000 timeout; only a positive count is
                        // parsed.
                        index = stream.ReadTo(ref buffer, '\n', 5000);
                        if (index > 0)
                        {
                            stopwatch.Restart();
                            // Trims the trailing newline first and then a carriage return, so both
                            // LF and CRLF lines arrive without terminators.
                            ProcessReadData(this, stream, System.Text.Encoding.UTF8.GetString(buffer, 0, index).TrimEnd('\n').TrimEnd('\r'));
                        }
                    }
                    else
                    {
                        // After 5 idle seconds a lone newline is written; if the write throws, the
                        // connection is treated as lost and the loop ends.
                        if (stopwatch.Elapsed.TotalSeconds > 5)
                        {
                            stopwatch.Restart();
                            try
                            {
                                byte[] newLine = { 0x0A };
                                this.GetStream().BeginWrite(newLine, 0, newLine.Length, null, this);
                            }
                            catch (System.Exception)
                            {
                                clientIsConnected = false;
                            }
                        }

                        System.Threading.Thread.Sleep(10);   //then causes cpu to idle
                    }
                }
            }
        }
        // Raised once when the thread exits, on the read thread rather than the caller's thread.
        if (this.Disconnected != null) this.Disconnected(this, EventArgs.Empty);
        }
        public void Stop()
        {
            // Only clears the flag; the loop notices it on its next pass, within one read or one
            // 10 ms sleep.
            _isRunning = false;
        }
        /// <summary>
        /// Dispatches on the first five characters. A line with any other prefix, or with 1 to 5
        /// characters, makes the reader discard whatever bytes are already buffered. Empty lines,
        /// such as the server's newline probes, are ignored.
        /// </summary>
        private void ProcessReadData(TcpClient client, NetworkReader stream, string data)
        {
            if (data.Length > 5)
            {
                switch (data.Substring(0, 5))
                {
                    case "tuner":
                        // For "tuner::button::Tune::1", Substring(5) gives "::button::Tune::1",
                        // which is why ProcessTunerData reads its kind at offset 2.
                        if (data.Length > 8) ProcessTunerData(client, data.Substring(5));
                        break;
                    case "serve":
                        // Substring(8) skips "server::", so "server::login::valid" becomes
                        // "login::valid".
                        if (data.Length > 8) ProcessServerData(client, data.Substring(8));
                        break;
                    default:
                        stream.ReadExistingBytes(ref _clearBuffer);
                        break;
                }
            }
            else if(data.Length > 0)
            {
                stream.ReadExistingBytes(ref _clearBuffer);
            }
        }
        private void ProcessTunerData(TcpClient client, string data)
        {
            if (data.Length > 5)
            {
                // Matches only the first three letters of the kind, so "button" and "but" both
                // select the Button case.
                switch (data.Substring(2,3))
                {
                    case "fir":
                        // Single-value kinds (firmware, serial, bug, info, fault) put item 1 of
                        // the line into both the Item and Data arguments.
                        if (this.FirmwareVer != null) this.FirmwareVer(this, new RCF.ItemDataEventArgs(Protocol.GetItemByKey(data, 1), Protocol.GetItemByKey(data, 1)));
                        break;
                    case "ser":
                        if (this.SerialNum != null) this.SerialNum(this, new RCF.ItemDataEventArgs(Protocol.GetItemByKey(data, 1), Protocol.GetItemByKey(data, 1)));
                        break;
                    case "bug":
                        if (this.Bug != null) this.Bug(this, new RCF.ItemDataEventArgs(Protocol.GetItemByKey(data, 1), Protocol.GetItemByKey(data, 1)));
                        break;
                    case "inf":
                        if (this.Info != null) this.Info(this, new RCF.ItemDataEventArgs(Protocol.GetItemByKey(data, 1), Protocol.GetItemByKey(data, 1)));
                        break;
                    case "fau":
                        if (this.Fault != null) this.Fault(this, new RCF.ItemDataEventArgs(Protocol.GetItemByKey(data, 1), Protocol.GetItemByKey(data, 1)));
                        break;
                    case "but":
                        // Named-value kinds pass item 1 as the control name and item 2 as its
                        // value, matching "tuner::kind::name::value".
                        if (this.Button != null) this.Button(this, new RCF.ItemDataEventArgs(Protocol.GetItemByKey(data, 1), Protocol.GetItemByKey(data, 2)));
                        break;
                    case "sta":
                        if (this.Status != null) this.Status(this, new RCF.ItemDataEventArgs(Protocol.GetItemByKey(data, 1), Protocol.GetItemByKey(data, 2)));
                        break;
                    case "mes":
                        if (this.Message != null) this.Message(this, new RCF.ItemDataEventArgs(Protocol.GetItemByKey(data, 1), Protocol.GetItemByKey(data, 2)));
                        break;
                    case "met":
                        if (this.Meter != null) this.Meter(this, new RCF.ItemDataEventArgs(Protocol.GetItemByKey(data, 1), Protocol.GetItemByKey(data, 2)));
                        break;
                    case "lis":
                        if (this.List != null) this.List(this, new RCF.ItemDataEventArgs(Protocol.GetItemByKey(data, 1), Protocol.GetItemByKey(data, 2)));
                        break;
                    case "dro":
                        if (this.Dropdown != null) this.Dropdown(this, new RCF.ItemDataEventArgs(Protocol.GetItemByKey(data, 1), Protocol.GetItemByKey(data, 2)));
                        break;
                    case "ran":
                        if (this.Range != null) this.Range(this, new RCF.ItemDataEventArgs(Protocol.GetItemByKey(data, 1), Protocol.GetItemByKey(data, 2)));
                        break;
                    case "sli":
                        if (this.Slider != null) this.Slider(this, new RCF.ItemDataEventArgs(Protocol.GetItemByKey(data, 1), Protocol.GetItemByKey(data, 2)));
                        break;
                    default:
                        // Unrecognised kinds are only written to the console; no event is raised.
                        Console.WriteLine("Unknown:"+data);
                        break;
                }
            }
        }
        private void ProcessServerData(TcpClient client, string data)
        {
            if (data.Length > 5)
            {
                switch (data.Substring(0, 5))
                {
                    case "login":
                        if (data.Contains("invalid"))   //Check the context of the login, not server::login::user::pass
                        {
                            if (data.Length > 16)
                            {
                                // "login::invalid::" is exactly 16 characters, so Substring(16)
                                // leaves the server's human-readable reason, e.g. "Invalid
                                // password provided. ...".
                                if (this.InvalidLogin != null) this.InvalidLogin(this, new RCF.ItemDataEventArgs(data.Substring(16), data.Substring(16)));
                            }
                        }
                        break;
                }
            }
        }
        /// <summary>
        /// Each Set* method frames a "::"-separated line ending in a newline and starts an
        /// asynchronous write. True means only that the write was started; any exception, including
        /// one thrown when no stream is available, yields false.
        /// </summary>
        public bool SetLogin(string user, string pass)
        {
            byte[] Buf = Encoding.UTF8.GetBytes("server::login::" + user + "::" + pass + "\n");

            try
            {
                GetStream().BeginWrite(Buf, 0, Buf.Length, null, this);
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }
        public bool SetButton(string name, string value)
        {
            byte[] Buf = Encoding.UTF8.GetBytes("tuner::button::" + name + "::" + value + "\n");

            try
            {
                GetStream().BeginWrite(Buf, 0, Buf.Length, null, this);
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }
        public bool SetDropdown(string name, string value)
        {
            byte[] Buf = Encoding.UTF8.GetBytes("tuner::dropdown::" + name + "::" + value + "\n");

            try
            {
                GetStream().BeginWrite(Buf, 0, Buf.Length, null, this);
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }
        public bool SetSlider(string name, string value)
        {
            byte[] Buf = Encoding.UTF8.GetBytes("tuner::slider::" + name + "::" + value + "\n");

            try
            {
                GetStream().BeginWrite(Buf, 0, Buf.Length, null, this);
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }
        private void OnError(string data)
        {
            // Both event arguments carry the same message text.
            if (this.Error != null) this.Error(this, new RCF.ItemDataEventArgs(data, data));
        }
    }
}
