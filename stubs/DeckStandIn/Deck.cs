// Stand-in for the deck (a device is not rebuilt): a small TCP server on 127.0.0.1 speaking the
// deck's text protocol, with the transport state kept and every reply computed from it. One client
// at a time; a second one gets "120 connection rejected" and is closed.
// Start: mono DeckStandIn.exe [port], port 9993 unless given. Tests start it in-process.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace DeckStandIn
{
    public class Deck
    {
        private const string Model = "Deck Stand-in";
        private const string Ok = "200 ok\r\n";
        private const string SyntaxError = "100 syntax error\r\n";
        private static readonly Regex Pair = new Regex(@"(\w[\w ]*?): (\S+)");

        private readonly TcpListener listener;
        private TcpClient current;
        private string status = "stopped";
        private int speed = 0;
        private bool notifyTransport = false;

        public Deck(int port)
        {
            listener = new TcpListener(IPAddress.Loopback, port);
            Received = new List<string>();
        }

        /// <summary>
        /// Each command line received, in order
        /// </summary>
        public List<string> Received { get; private set; }

        public int Port
        {
            get { return ((IPEndPoint)listener.LocalEndpoint).Port; }
        }

        public static void Main(string[] args)
        {
            Deck deck = new Deck(args.Length > 0 ? int.Parse(args[0]) : 9993);
            deck.Start();
            Console.WriteLine("Deck stand-in listening on 127.0.0.1:" + deck.Port);
            Thread.Sleep(Timeout.Infinite);
        }

        public void Start()
        {
            listener.Start();
            new Thread(Accept) { IsBackground = true }.Start();
        }

        public void Stop()
        {
            listener.Stop();
            lock (this)
            {
                if (current != null)
                    current.Close();
            }
        }

        private void Accept()
        {
            try
            {
                while (true)
                {
                    TcpClient client = listener.AcceptTcpClient();
                    lock (this)
                    {
                        if (current != null)
                        {
                            Write(client, "120 connection rejected\r\n");
                            client.Close();
                            continue;
                        }
                        current = client;
                    }
                    new Thread(() => Serve(client)) { IsBackground = true }.Start();
                }
            }
            catch (SocketException) { }
            catch (ObjectDisposedException) { }
        }

        private void Serve(TcpClient client)
        {
            try
            {
                Write(client, "500 connection info:\r\nprotocol version: 1.6\r\nmodel: " + Model + "\r\n\r\n");
                StreamReader reader = new StreamReader(client.GetStream(), Encoding.UTF8);
                string line;
                while ((line = reader.ReadLine()) != null)
                {
                    Console.WriteLine("< " + line);
                    lock (this)
                    {
                        Received.Add(line);
                        Write(client, Answer(line.Trim()));
                    }
                }
            }
            catch (IOException) { }
            catch (ObjectDisposedException) { }
            lock (this)
            {
                if (current == client)
                    current = null;
            }
            client.Close();
        }

        private static void Write(TcpClient client, string text)
        {
            byte[] data = Encoding.UTF8.GetBytes(text);
            client.GetStream().Write(data, 0, data.Length);
        }

        /// <summary>
        /// The reply to one command: its name, then "parameter: value" pairs after the first colon
        /// </summary>
        private string Answer(string command)
        {
            int colon = command.IndexOf(':');
            string name = colon < 0 ? command : command.Substring(0, colon);
            Dictionary<string, string> args = new Dictionary<string, string>();
            if (colon >= 0)
            {
                foreach (Match m in Pair.Matches(command.Substring(colon + 1)))
                    args[m.Groups[1].Value] = m.Groups[2].Value;
            }
            string value;
            switch (name)
            {
                case "ping":
                    return Ok;
                case "device info":
                    return "204 device info:\r\nprotocol version: 1.6\r\nmodel: " + Model + "\r\n\r\n";
                case "transport info":
                    return "208 transport info:\r\n" + Transport() + "\r\n";
                case "play":
                    int playSpeed = 100;
                    if (args.TryGetValue("speed", out value) && !int.TryParse(value, out playSpeed))
                        return SyntaxError;
                    return SetTransport("play", playSpeed);
                case "stop":
                    return SetTransport("stopped", 0);
                case "record":
                    return SetTransport("record", 0);
                case "notify":
                    bool on;
                    // Only a notify with the single parameter transport is accepted here; the deck
                    // also takes other notify parameters, alone or together on one line, which
                    // give 100 syntax error here.
                    if (args.Count == 1 && args.TryGetValue("transport", out value) && bool.TryParse(value, out on))
                    {
                        notifyTransport = on;
                        return Ok;
                    }
                    return SyntaxError;
            }
            // Only the commands above are answered; any other, such as slot info, gets 100 syntax
            // error here, unlike the deck, which answers its whole command set.
            return SyntaxError;
        }

        /// <summary>
        /// Sets the transport; with notify on, a change of status is also sent as a 508
        /// </summary>
        private string SetTransport(string newStatus, int newSpeed)
        {
            bool changed = newStatus != status;
            status = newStatus;
            speed = newSpeed;
            if (changed && notifyTransport)
                return Ok + "508 transport info:\r\n" + Transport() + "\r\n";
            return Ok;
        }

        private string Transport()
        {
            return "status: " + status + "\r\nspeed: " + speed + "\r\n";
        }
    }
}
