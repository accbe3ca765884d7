/*
 * Runs TunerServer with an attached RCF.Tuner against real TunerClient connections over loopback,
 * plus one client fed by a raw listener. The server's join and leave counts live in instance
 * fields, updated with Interlocked from server threads. Heard collects each client's events as
 * text so tests can wait for a given line. Tests connect, wait until the server has counted the
 * joins, send logins, act, then close the clients before stopping the server.
 */
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Xunit;

namespace KAT500_Remote.Tests
{
    /// <summary>
    /// TunerServer, TunerClient and the stand-in tuner, joined as Program joins them.
    /// </summary>
    public class TunerTests
    {
        /// <summary>
        /// These start at zero for each test because xUnit creates a new instance of the class for
        /// every test.
        /// </summary>
        private int _userIns = 0;
        private int _userOuts = 0;

        private TunerServer StartServer(out int port)
        {
            TunerServer server = new TunerServer();
            server.SetLogin("admin", "secret");
            server.AttachTuner(new RCF.Tuner());
            server.UserIn += (object sender, UserInOutEventArgs e) => Interlocked.Increment(ref this._userIns);
            server.UserOut += (object sender, UserInOutEventArgs e) => Interlocked.Increment(ref this._userOuts);
            port = Net.FreePort();
            Assert.True(server.Start(port));
            return server;
        }

        /// <summary>
        /// Records each event of a client as "Name Item Data".
        /// </summary>
        private class Heard
        {
            /// <summary>
            /// Filled from the client's event threads, so every read and write takes the lock on
            /// this list.
            /// </summary>
            private List<string> _lines = new List<string>();

            public Heard(TunerClient client)
            {
                client.InvalidLogin += this.Record("InvalidLogin");
                client.Bug += this.Record("Bug");
                client.Info += this.Record("Info");
                client.FirmwareVer += this.Record("FirmwareVer");
                client.SerialNum += this.Record("SerialNum");
                client.Fault += this.Record("Fault");
                client.Button += this.Record("Button");
                client.Dropdown += this.Record("Dropdown");
                client.List += this.Record("List");
                client.Message += this.Record("Message");
                client.Meter += this.Record("Meter");
                client.Slider += this.Record("Slider");
                client.Range += this.Record("Range");
                client.Status += this.Record("Status");
            }

            private RCF.ItemDataEventHandler Record(string name)
            {
                // Makes lines such as "Button tune 1", the exact form that WaitFor and Count match
                // against.
                return (object sender, RCF.ItemDataEventArgs e) => { lock (this._lines) { this._lines.Add(name + " " + e.Item + " " + e.Data); } };
            }

            public int Count(string prefix)
            {
                // Matches by prefix, so Count("Button") counts every Button line whatever its item
                // and data.
                lock (this._lines) { return this._lines.FindAll((string line) => line.StartsWith(prefix)).Count; }
            }

            public bool WaitFor(string line)
            {
                // Returns false after the default 5 s timeout of Net.WaitFor if the exact line
                // never shows up.
                return Net.WaitFor(() => { lock (this._lines) { return this._lines.Contains(line); } });
            }
        }

        [Fact]
        public void ButtonAndDropdownOfOneClientReachEveryClient()
        {
            int port;
            TunerServer server = this.StartServer(out port);
            TunerClient a = new TunerClient();
            TunerClient b = new TunerClient();
            Heard[] heard = { new Heard(a), new Heard(b) };
            try
            {
                Assert.True(a.ConnectAndRun("localhost", port, 5));
                Assert.True(b.ConnectAndRun("localhost", port, 5));
                // Waits until the server has raised UserIn for both connections before any login
                // is sent.
                Assert.True(Net.WaitFor(() => this._userIns == 2));
                a.SetLogin("admin", "secret");
                b.SetLogin("admin", "secret");
                // Only client a acts. The RCF.Tuner reports each change back through its Button or
                // Dropdown event. The test expects the server to pass that report to both clients,
                // including a.
                a.SetButton("tune", "1");
                a.SetDropdown("antenna", "2");

                foreach (Heard h in heard)
                {
                    Assert.True(h.WaitFor("Button tune 1"));
                    Assert.True(h.WaitFor("Dropdown antenna 2"));
                }
            }
            finally
            {
                a.Close();
                b.Close();
                server.Stop();
            }
        }

        [Fact]
        public void RefusedLoginGivesTheReasonAndControlsNothing()
        {
            int port;
            TunerServer server = this.StartServer(out port);
            TunerClient intruder = new TunerClient();
            TunerClient user = new TunerClient();
            Heard heardIntruder = new Heard(intruder);
            Heard heardUser = new Heard(user);
            try
            {
                Assert.True(intruder.ConnectAndRun("localhost", port, 5));
                Assert.True(user.ConnectAndRun("localhost", port, 5));
                Assert.True(Net.WaitFor(() => this._userIns == 2));
                // The user logs in correctly first, so a logged-in client is present to show
                // whether the intruder's button gets through.
                user.SetLogin("admin", "secret");

                string password = "Invalid password provided. Remote control will not be allowed.";
                intruder.SetLogin("admin", "wrong");
                // The reason text arrives as both item and data, as the InvalidLogin row in
                // ClientRaisesTheEventOfEachLineItHears shows.
                Assert.True(heardIntruder.WaitFor("InvalidLogin " + password + " " + password));
                intruder.SetButton("tune", "1");
                string username = "Invalid username provided. Remote control will not be allowed.";
                // A second refusal, this time for the user name, puts the intruder's earlier
                // button line behind a reply the test waits for.
                intruder.SetLogin("nobody", "secret");
                Assert.True(heardIntruder.WaitFor("InvalidLogin " + username + " " + username));

                // The intruder's button line was handled before its second login; anything it
                // had sent to the tuner would reach the user before this dropdown.
                user.SetDropdown("antenna", "2");
                Assert.True(heardUser.WaitFor("Dropdown antenna 2"));
                // Zero Button lines at the user means the intruder's request never reached the
                // tuner.
                Assert.Equal(0, heardUser.Count("Button"));
            }
            finally
            {
                intruder.Close();
                user.Close();
                server.Stop();
            }
        }

        [Fact]
        public void ClientRaisesTheEventOfEachLineItHears()
        {
            // Each row pairs a line as sent on the wire with the text Heard should record. A line
            // with one value after its kind gives that value as both item and data, e.g.
            // "tuner::firmware::2.1" gives "FirmwareVer 2.1 2.1". With two values, the first is
            // the item and the second the data.
            string[,] lines =
            {
                { "tuner::firmware::2.1", "FirmwareVer 2.1 2.1" },
                { "tuner::serial::1234", "SerialNum 1234 1234" },
                { "tuner::bug::oops", "Bug oops oops" },
                { "tuner::info::ready", "Info ready ready" },
                { "tuner::fault::3", "Fault 3 3" },
                { "tuner::button::tune::1", "Button tune 1" },
                { "tuner::status::mode::auto", "Status mode auto" },
                { "tuner::message::text::hello", "Message text hello" },
                { "tuner::meter::SWR::1.5", "Meter SWR 1.5" },
                { "tuner::list::antenna::1", "List antenna 1" },
                { "tuner::dropdown::antenna::2", "Dropdown antenna 2" },
                { "tuner::range::power::100", "Range power 100" },
                { "tuner::slider::gain::7", "Slider gain 7" },
                { "server::login::invalid::REASON", "InvalidLogin REASON REASON" },
            };
            TcpListener peer = new TcpListener(IPAddress.Loopback, 0);
            peer.Start();
            TunerClient client = new TunerClient();
            Heard heard = new Heard(client);
            try
            {
                // ConnectAndRun is called before AcceptTcpClient. The connection completes in the
                // listener's backlog, and accepting afterwards picks it up.
                Assert.True(client.ConnectAndRun("127.0.0.1", ((IPEndPoint)peer.LocalEndpoint).Port, 5));
                using (TcpClient accepted = peer.AcceptTcpClient())
                {
                    for (int i = 0; i < lines.GetLength(0); i++)
                    {
                        // All lines are sent before any is checked, so the client must separate
                        // several lines that arrive together.
                        Net.Send(accepted, lines[i, 0] + "\n");
                    }

                    for (int i = 0; i < lines.GetLength(0); i++)
                    {
                        // The expected text doubles as the assertion message, naming the row that
                        // failed.
                        Assert.True(heard.WaitFor(lines[i, 1]), lines[i, 1]);
                    }
                }
            }
            finally
            {
                client.Close();
                peer.Stop();
            }
        }

        [Fact]
        public void ConnectAndRunFailsWhereNothingListens()
        {
            TunerClient client = new TunerClient();
            // FreePort has already stopped its listener, so nothing listens on that port and the
            // connection is refused. Close is still called on the client that never connected.
            Assert.False(client.ConnectAndRun("127.0.0.1", Net.FreePort(), 5));
            client.Close();
        }

        [Fact]
        public void ClientThatGoesAwayRaisesUserOut()
        {
            int port;
            TunerServer server = this.StartServer(out port);
            TunerClient client = new TunerClient();
            try
            {
                Assert.True(client.ConnectAndRun("localhost", port, 5));
                Assert.True(Net.WaitFor(() => this._userIns == 1));
                // Stop and then Close end the client side. The server must notice the closed
                // connection and raise UserOut, and is given up to 10 s to do so.
                client.Stop();
                client.Close();
                Assert.True(Net.WaitFor(() => this._userOuts == 1, 10000));
            }
            finally
            {
                server.Stop();
            }
        }
    }
}
