/*
 * Tests Networking against a TcpListener on a free loopback port, which each test reads and writes
 * by hand in the deck's place. xUnit builds a fresh instance per test: the constructor starts the
 * listener and connects, and Dispose tears both down. Status changes and parsed replies land in
 * blocking collections that the helpers wait on with timeouts. Connected accepts the connection,
 * sends the 500 greeting, then drains the Connected status and the greeting's reply, so a test
 * starts connected with nothing queued.
 */
using System.Collections.Concurrent;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Bncs.Comms;
using HyperDeck.Model.Device;
using HyperDeck.Model.Protocol;
using Xunit;

namespace HyperDeck.Tests
{
    /// <summary>
    /// Networking against a listener on loopback that plays the deck's side by hand
    /// </summary>
    public class NetworkingTests : System.IDisposable
    {
        private const string ConnectionInfo = "500 connection info:\r\nprotocol version: 1.6\r\n\r\n";
        private readonly TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
        private readonly Networking networking;
        /// <summary>
        /// Filled by event handlers that may run on other threads; TryTake with a timeout lets the
        /// test thread wait for them.
        /// </summary>
        private readonly BlockingCollection<ConnectionStatus> statuses = new BlockingCollection<ConnectionStatus>();
        private readonly BlockingCollection<IResponse> replies = new BlockingCollection<IResponse>();

        public NetworkingTests()
        {
            listener.Start();
            networking = new Networking(new CommsSettings("127.0.0.1", ((IPEndPoint)listener.LocalEndpoint).Port));
            networking.CommsChange += (n, s) => statuses.Add(s);
            networking.Receive += (n, r) => replies.Add(r);
            networking.Connect();
        }

        public void Dispose()
        {
            networking.Dispose();
            listener.Stop();
        }

        private TcpClient Accept()
        {
            // Poll takes microseconds, so this waits up to 6 seconds for a pending connection and
            // fails the test instead of blocking in AcceptTcpClient.
            Assert.True(listener.Server.Poll(6000000, SelectMode.SelectRead), "no connection");
            TcpClient deck = listener.AcceptTcpClient();
            // A line that never comes then makes ReadLine throw after 3 seconds instead of
            // hanging.
            deck.GetStream().ReadTimeout = 3000;
            return deck;
        }

        private static void Write(TcpClient deck, string text)
        {
            byte[] data = Encoding.ASCII.GetBytes(text);
            deck.GetStream().Write(data, 0, data.Length);
        }

        private static string ReadLine(TcpClient deck)
        {
            StringBuilder line = new StringBuilder();
            int b;
            // Reads one byte at a time up to '\n', so nothing of the next line is consumed; the
            // '\n' is dropped and a '\r' would be kept.
            while ((b = deck.GetStream().ReadByte()) != '\n')
                line.Append((char)b);
            return line.ToString();
        }

        private bool Heard(ConnectionStatus status, int ms)
        {
            ConnectionStatus s;
            // Skips any other status until the wanted one. Each take waits up to ms, so the total
            // wait can exceed ms while other statuses keep arriving.
            while (statuses.TryTake(out s, ms))
                if (s == status)
                    return true;
            return false;
        }

        private TcpClient Connected()
        {
            TcpClient deck = Accept();
            Write(deck, ConnectionInfo);
            Assert.True(Heard(ConnectionStatus.Connected, 3000));
            IResponse info;
            Assert.True(replies.TryTake(out info, 3000));
            return deck;
        }

        [Fact]
        public void ConnectedIsHeardOnlyAfterTheFirstReply()
        {
            TcpClient deck = Accept();
            // An open socket alone must not raise Connected; only the greeting does.
            Assert.False(Heard(ConnectionStatus.Connected, 500));
            Write(deck, ConnectionInfo);
            Assert.True(Heard(ConnectionStatus.Connected, 3000));
        }

        [Fact]
        public void RepliesArriveWithNoCommsWatcher()
        {
            // A separate Networking with no CommsChange handler shows that replies are raised even
            // when nobody watches the status.
            TcpListener own = new TcpListener(IPAddress.Loopback, 0);
            own.Start();
            Networking quiet = new Networking(new CommsSettings("127.0.0.1", ((IPEndPoint)own.LocalEndpoint).Port));
            quiet.Receive += (n, r) => replies.Add(r);
            quiet.Connect();
            Write(own.AcceptTcpClient(), ConnectionInfo);
            IResponse info;
            Assert.True(replies.TryTake(out info, 3000));
            quiet.Dispose();
            own.Stop();
        }

        [Fact]
        public void RejectedFirstReplyReconnects()
        {
            Write(Accept(), "120 connection rejected\r\n");
            // A 120 first reply must not count as connected, and the second Accept shows the
            // client connects again.
            Assert.False(Heard(ConnectionStatus.Connected, 300));
            Write(Accept(), ConnectionInfo);
            Assert.True(Heard(ConnectionStatus.Connected, 3000));
        }

        [Fact]
        public void CommandWaitsForThePendingReplyAndAsyncRepliesDoNotRelease()
        {
            TcpClient deck = Connected();
            networking.Send(new Command("ping"));
            networking.Send(new Command("stop"));
            Assert.Equal("ping", ReadLine(deck));
            // Gives the client time to send stop as well. Nothing waiting shows stop is held until
            // ping is answered.
            Thread.Sleep(200);
            Assert.Equal(0, deck.Available);

            Write(deck, "508 transport info:\r\nstatus: play\r\n\r\n");
            Thread.Sleep(200);
            Assert.Equal(0, deck.Available);

            Write(deck, "200 ok\r\n");
            Assert.Equal("stop", ReadLine(deck));
            Assert.Contains("ping", networking.MessageHistory);
            Assert.Contains("200 ok\r\n", networking.MessageHistory);
        }

        [Fact]
        public void SplitAndBundledRepliesComeOutWhole()
        {
            TcpClient deck = Connected();
            IResponse r;
            Write(deck, "208 transport info:\r\nstatus: play\r\n");
            Thread.Sleep(200);
            Write(deck, "speed: 100\r\n\r\n");
            Assert.True(replies.TryTake(out r, 3000));
            Assert.Equal(ResponseCodes.Success_TransportInfo, r.ResponseCode);
            Assert.Equal(new[] { "status=play", "speed=100" }, r.ResponseArguments.Select(a => a.Parameter + "=" + a.Value));

            Write(deck, "200 ok\r\n508 transport info:\r\nstatus: stopped\r\n\r\n");
            Assert.True(replies.TryTake(out r, 3000));
            Assert.Equal(ResponseCodes.Success_OK, r.ResponseCode);
            Assert.True(replies.TryTake(out r, 3000));
            Assert.Equal(ResponseCodes.Async_TransportInfo, r.ResponseCode);
            Assert.Equal("stopped", r.ResponseArguments.Single().Value);
        }

        [Fact]
        public void FourthTimeoutInARowReconnects()
        {
            TcpClient deck = Connected();
            // None of the pings is answered. Since a command waits for the pending reply, each
            // ping is written only after the one before it times out. After the fourth timeout in
            // a row, Networking disconnects and connects again, which Accept takes.
            for (int i = 0; i < 4; i++)
                networking.Send(new Command("ping " + i));
            for (int i = 0; i < 4; i++)
                Assert.Equal("ping " + i, ReadLine(deck));
            Assert.True(Heard(ConnectionStatus.Disconnected, 3000));
            Accept();
        }

        [Fact]
        public void CommandIsWrittenInTheDecksForm()
        {
            Command play = new Command("play");
            play.AddArgument(new Argument("speed", "200"));
            string message;
            // The bytes end with '\n' alone, while the out message carries no line ending.
            Assert.Equal("play: speed: 200\n", Encoding.ASCII.GetString(MessageHandling.Send(play, out message)));
            Assert.Equal("play: speed: 200", message);
        }
    }
}
