/*
 * Accepts up to ten remote clients over TCP and relays an attached tuner's events to all of them
 * as newline-terminated "tuner::kind::..." lines. It also accepts login and control lines from
 * those clients. A client must first send "server::login::user::pass" matching the stored
 * credentials. Only then are its "tuner::button" and "tuner::dropdown" lines forwarded to the
 * tuner's SetButton and SetDropdown. Incoming data is read line by line under a lock, because all
 * clients share one receive buffer.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Net.Sockets;
using KAT500_Remote;

namespace KAT500_Remote
{
    class TunerServer : TcpServer
    {
        private RCF.Tuner _tuner = null;
        /// <summary>
        /// Credentials checked by ProcessServerData; SetLogin replaces them.
        /// </summary>
        private string _user = "admin";
        private string _pass = "admin";
        /// <summary>
        /// Serialises OnDataAvailable across clients, since _buffer is a single shared field.
        /// </summary>
        private object _dataAvailableLock = new object();
        private byte[] _buffer = new byte[2048];

        public TunerServer() : base()
        {
            // The base server sends a single newline to detect dropped clients, and TunerClient
            // ignores empty lines, so these probes never reach its events.
            this.DetectLostClientConnections = true;
            this.DetectLostClientConnectionsInterval = 1000;
            this.LostConnectionDetectionPacket = new byte[] { 0x0A };
            this.MaxConnections = 10;
        }
        public void SetLogin(string user, string pass)
        {
            _user = user;
            _pass = pass;
        }
        /// <summary>
        /// Subscribes six of the handlers below and records the tuner used for incoming commands;
        /// returns false and changes nothing for null.
        /// </summary>
        public bool AttachTuner(RCF.Tuner tuner)
        {
            if (tuner != null)
            {
                tuner.FirmwareVer += tuner_FirmwareVer;
                tuner.Fault += tuner_Fault;
                tuner.Button += tuner_Button;
                tuner.List += tuner_List;
                tuner.Dropdown += tuner_Dropdown;
                tuner.Meter += tuner_Meter;
                _tuner = tuner;
                return true;
            }

            return false;
        }
        /// <summary>
        /// Unsubscribes the same six handlers and clears the stored tuner.
        /// </summary>
        public void RemoveTuner(RCF.Tuner tuner)
        {
            if (tuner != null)
            {
                tuner.FirmwareVer -= tuner_FirmwareVer;
                tuner.Fault -= tuner_Fault;
                tuner.Button -= tuner_Button;
                tuner.List -= tuner_List;
                tuner.Dropdown -= tuner_Dropdown;
                tuner.Meter -= tuner_Meter;
                _tuner = null;
            }
        }
        #region Tuner Event Handlers
        void tuner_Info(object sender, RCF.ItemDataEventArgs e)
        {
            // Each handler re-frames the tuner event in the wire format TunerClient parses, adding
            // e.Item only for named-value kinds, and broadcasts it to every client.
            this.SendToAll("tuner::info::" + e.Data + "\n");
        }
        void tuner_FirmwareVer(object sender, RCF.ItemDataEventArgs e)
        {
            this.SendToAll("tuner::firmware::" + e.Data + "\n");
        }
        void tuner_Fault(object sender, RCF.ItemDataEventArgs e)
        {
            this.SendToAll("tuner::fault::" + e.Data + "\n");
        }
        void tuner_SerialNum(object sender, RCF.ItemDataEventArgs e)
        {
            this.SendToAll("tuner::serial::" + e.Data + "\n");
        }
        void tuner_Status(object sender, RCF.ItemDataEventArgs e)
        {
            this.SendToAll("tuner::status::" + e.Item + "::" + e.Data + "\n");
        }
        void tuner_Slider(object sender, RCF.ItemDataEventArgs e)
        {
            this.SendToAll("tuner::slider::" + e.Item + "::" + e.Data + "\n");
        }
        void tuner_Range(object sender, RCF.ItemDataEventArgs e)
        {
            this.SendToAll("tuner::range::" + e.Item + "::" + e.Data + "\n");
        }
        void tuner_Meter(object sender, RCF.ItemDataEventArgs e)
        {
            this.SendToAll("tuner::meter::" + e.Item + "::" + e.Data + "\n");
        }
        void tuner_Message(object sender, RCF.ItemDataEventArgs e)
        {
            this.SendToAll("tuner::message::" + e.Item + "::" + e.Data + "\n");
        }
        void tuner_List(object sender, RCF.ItemDataEventArgs e)
        {
            this.SendToAll("tuner::list::" + e.Item + "::" + e.Data + "\n");
        }
        void tuner_Dropdown(object sender, RCF.ItemDataEventArgs e)
        {
            this.SendToAll("tuner::dropdown::" + e.Item + "::" + e.Data + "\n");
        }
        void tuner_Button(object sender, RCF.ItemDataEventArgs e)
        {
            this.SendToAll("tuner::button::" + e.Item + "::" + e.Data + "\n");
        }
        void tuner_Bug(object sender, RCF.ItemDataEventArgs e)
        {
            this.SendToAll("tuner::bug::" + e.Data + "\n");
        }
        #endregion

        /// <summary>
        /// Drains every complete line currently available from one client, using a 1000 read
        /// timeout per line. Bytes are decoded as ASCII and trailing LF/CR are trimmed before
        /// dispatch.
        /// </summary>
        public override void OnDataAvailable(TcpServerClient client, NetworkReader stream)
        {
            lock(_dataAvailableLock)
            {
                while (client.TcpClient.Available > 0)
                {
                    int index = stream.ReadTo(ref _buffer, '\n', 1000);
                    this.ProcessClientData(client, System.Text.Encoding.ASCII.GetString(_buffer, 0, index).TrimEnd('\n').TrimEnd('\r'));
                }
            }
        }
        private void ProcessClientData(TcpServerClient client, string data)
        {
            if (data.Length > 5)
            {
                // Lines for amp, com, radio and rotator are accepted but ignored, as are unknown
                // prefixes and lines of five characters or fewer.
                switch (data.Substring(0, 5))
                {
                    case "amp::":
                        return;
                    case "com::":
                        return;
                    case "radio":
                        return;
                    case "rotat":
                        return;
                    case "tuner":
                        // Substring(7) skips "tuner::", so "tuner::button::Tune::1" becomes
                        // "button::Tune::1".
                        if (data.Length > 7) ProcessTunerData(client, data.Substring(7));
                        return;
                    case "serve":
                        // Substring(8) skips "server::", leaving "login::user::pass" for the
                        // credential check.
                        if (data.Length > 8) ProcessServerData(client, data.Substring(8));
                        return;
                }
            }
        }
        private void ProcessTunerData(TcpServerClient client, string data)
        {
            if (_tuner == null) return;
            // Control commands are dropped silently until this client has logged in successfully.
            if (!client.IsLoggedIn) return;

            if (data.Length > 5)
            {
                // Only button and dropdown commands are forwarded to the tuner; any other kind is
                // dropped.
                switch (data.Substring(0, 5))
                {
                    case "butto": //button
                        // Item 1 is the control name and item 2 its value.
                        _tuner.SetButton(Protocol.GetItemByKey(data, 1), Protocol.GetItemByKey(data, 2));
                        break;
                    case "dropd":
                        _tuner.SetDropdown(Protocol.GetItemByKey(data, 1), Protocol.GetItemByKey(data, 2));
                        break;
                }
            }
        }
        private void ProcessServerData(TcpServerClient client, string data)
        {
            if (data.Length > 5)
            {
                switch (data.Substring(0, 5))
                {
                    case "login":
                        // Username and password are compared case-sensitively with ordinary string
                        // equality. Every failed attempt clears IsLoggedIn, so a bad login after a
                        // good one removes control rights.
                        if (Protocol.GetItemByKey(data, 1) == _user)
                        {
                            if (Protocol.GetItemByKey(data, 2) == _pass)
                            {
                                client.IsLoggedIn = true;
                                this.SendTo(client.TcpClient, "server::login::valid\n");
                            }
                            else
                            {
                                client.IsLoggedIn = false;
                                // The "server::login::invalid::" prefix lets TunerClient strip
                                // everything before the reason text.
                                this.SendTo(client.TcpClient, "server::login::invalid::Invalid password provided. Remote control will not be allowed.\n");
                            }
                        }
                        else
                        {
                            client.IsLoggedIn = false;
                            this.SendTo(client.TcpClient, "server::login::invalid::Invalid username provided. Remote control will not be allowed.\n");
                        }
                        break;
                }
            }
        }
    }
}
