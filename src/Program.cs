/*
 * Runs either as a server that holds a tuner and accepts remote clients, or as a console client
 * that prints every event it hears and forwards typed commands. The first argument chooses which.
 * The server path sets the login, attaches an RCF.Tuner and reports joins and leaves until Enter
 * is pressed. The client path connects, then sends its login, then turns each stdin line into a
 * button, dropdown or slider request until input ends.
 */
using System;

namespace KAT500_Remote
{
    static class Program
    {
        static int Main(string[] args)
        {
            int port;

            // Exactly four arguments with a numeric port select the server, e.g. "server 4000
            // admin secret". The port is the second argument here but the third for the client.
            // Any other shape, or a port that does not parse, falls through to the usage text and
            // exit code 1.
            if (args.Length == 4 && args[0] == "server" && int.TryParse(args[1], out port))
            {
                return RunServer(port, args[2], args[3]);
            }

            if (args.Length == 5 && args[0] == "client" && int.TryParse(args[2], out port))
            {
                return RunClient(args[1], port, args[3], args[4]);
            }

            Console.WriteLine("Usage: KAT500_Remote.exe server PORT USER PASS");
            Console.WriteLine("       KAT500_Remote.exe client HOST PORT USER PASS");
            return 1;
        }

        private static int RunServer(int port, string user, string pass)
        {
            TunerServer server = new TunerServer();
            server.SetLogin(user, pass);
            server.AttachTuner(new RCF.Tuner());
            // Logs the remote address of the joining connection as the server side sees it.
            server.UserIn += (object sender, UserInOutEventArgs e) => Console.WriteLine("Client in: " + e.TcpServerClient.TcpClient.Client.RemoteEndPoint);
            server.UserOut += (object sender, UserInOutEventArgs e) => Console.WriteLine("Client out");

            // A false Start is reported as a listen failure and ends the run with exit code 1
            // without waiting for Enter.
            if (!server.Start(port))
            {
                Console.WriteLine("Could not listen on port " + port);
                return 1;
            }

            Console.WriteLine("Listening on port " + port + ", press Enter to stop");
            Console.ReadLine();
            server.Stop();
            return 0;
        }

        private static int RunClient(string host, int port, string user, string pass)
        {
            TunerClient client = new TunerClient();
            client.Connected += (object sender, EventArgs e) => Console.WriteLine("Connected");
            client.Disconnected += (object sender, EventArgs e) => Console.WriteLine("Disconnected");
            client.Error += Print("Error");
            client.InvalidLogin += Print("InvalidLogin");
            client.Bug += Print("Bug");
            client.Info += Print("Info");
            client.FirmwareVer += Print("FirmwareVer");
            client.SerialNum += Print("SerialNum");
            client.Fault += Print("Fault");
            client.Button += Print("Button");
            client.Dropdown += Print("Dropdown");
            client.List += Print("List");
            client.Message += Print("Message");
            client.Meter += Print("Meter");
            client.Slider += Print("Slider");
            client.Range += Print("Range");
            client.Status += Print("Status");

            // The login is sent only after ConnectAndRun succeeds, because before that there is no
            // connection to carry it. A failed connect returns 1 with no login attempt.
            if (!client.ConnectAndRun(host, port, 5))
            {
                Console.WriteLine("Could not connect to " + host + ":" + port);
                return 1;
            }

            client.SetLogin(user, pass);

            string line;
            // Loops until ReadLine returns null at end of input. Splitting drops empty entries, so
            // "slider  gain 7" with extra spaces still gives three parts and calls
            // SetSlider("gain", "7"). A blank line, or any other word count, prints the help text.
            while ((line = Console.ReadLine()) != null)
            {
                string[] parts = line.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);

                if (parts.Length == 3 && parts[0] == "button")
                {
                    client.SetButton(parts[1], parts[2]);
                }
                else if (parts.Length == 3 && parts[0] == "dropdown")
                {
                    client.SetDropdown(parts[1], parts[2]);
                }
                else if (parts.Length == 3 && parts[0] == "slider")
                {
                    client.SetSlider(parts[1], parts[2]);
                }
                else
                {
                    Console.WriteLine("Commands: button NAME VALUE, dropdown NAME VALUE, slider NAME VALUE");
                }
            }

            // Stop is called before Close, the same order the tests use when a client leaves.
            client.Stop();
            client.Close();
            return 0;
        }

        /// <summary>
        /// Builds one handler per event that prefixes the captured name, so a Meter event with item
        /// SWR and data 1.5 prints "Meter: SWR 1.5".
        /// </summary>
        private static RCF.ItemDataEventHandler Print(string name)
        {
            return (object sender, RCF.ItemDataEventArgs e) => Console.WriteLine(name + ": " + e.Item + " " + e.Data);
        }
    }
}
