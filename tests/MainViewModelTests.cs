/*
 * Runs the whole chain end to end: a Deck server on a free port, the shipped HyperDeck driver in
 * ProductLua, and Networking. A MainViewModel joins them, and its posts go to a single-thread
 * queue. The test checks that connecting sends the driver's start-up commands and fills its
 * messages. It also checks that a play sent from the product changes the transport status through
 * the deck's notification, and that closing the model sends the end command.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using Bncs.Comms;
using DeckStandIn;
using HyperDeck.Model.Device;
using HyperDeck.ViewModel;
using Neo.IronLua;
using Xunit;

namespace HyperDeck.Tests
{
    public class MainViewModelTests
    {
        /// <summary>
        /// Runs what is posted to it on one thread, in order, as the window's thread does
        /// </summary>
        private class QueueContext : SynchronizationContext
        {
            private readonly BlockingCollection<Action> queue = new BlockingCollection<Action>();

            public QueueContext()
            {
                new Thread(() => { foreach (Action a in queue.GetConsumingEnumerable()) a(); }) { IsBackground = true }.Start();
            }

            public override void Post(SendOrPostCallback d, object state)
            {
                queue.Add(() => d(state));
            }
        }

        /// <summary>
        /// Polls every 50 ms for up to 5 seconds, then checks once more, so a condition that turns
        /// true at the last moment still passes.
        /// </summary>
        private static bool WaitFor(Func<bool> condition)
        {
            Stopwatch watch = Stopwatch.StartNew();
            while (!condition() && watch.ElapsedMilliseconds < 5000)
                Thread.Sleep(50);
            return condition();
        }

        [Fact]
        public void JoinsTheDeckToTheDriver()
        {
            // Port 0 lets the system pick a free port, which is read back through deck.Port for
            // the connection settings.
            Deck deck = new Deck(0);
            deck.Start();
            MessageObject comms = new MessageObject("Comms", Access.Read);
            ProductLua product = new ProductLua("HyperDeck", "1.6", new Lua(), comms);
            Networking networking = new Networking(new CommsSettings("127.0.0.1", deck.Port));
            MainViewModel model = new MainViewModel(networking, product, comms, new QueueContext());
            networking.Connect();
            try
            {
                Func<string, string> value = name => product.Messages.Single(m => m.Name == name).Value;
                Assert.True(WaitFor(() => value("Transport Status") == "stopped"));
                Assert.Equal(ConnectionStatus.Connected.ToString(), comms.Value);
                Assert.Equal("1.6", value("Protocol"));
                // Only the first two lines are compared, because the pings the driver sends may
                // follow them.
                Assert.Equal(new[] { "notify: transport: true", "transport info" }, deck.Received.Take(2));

                product.SendCommand("play");
                Assert.True(WaitFor(() => value("Transport Status") == "play"));

                model.Close();
                Assert.True(WaitFor(() => deck.Received.Last() == "notify: transport: false"));
            }
            finally
            {
                networking.Dispose();
                deck.Stop();
            }
        }
    }
}
