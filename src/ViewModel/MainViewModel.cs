using System.Collections.Generic;
using System.Threading;
using System.Timers;
using Bncs.Comms;
using HyperDeck.Model.Device;
using HyperDeck.Model.Protocol;

namespace HyperDeck.ViewModel
{
    /// <summary>
    /// Joins the device comms to the product driver. Networking raises its events on its own
    /// threads, so they are posted to the given context (the window's thread): the messages and the
    /// Lua engine are only touched from there.
    /// </summary>
    internal class MainViewModel
    {
        private readonly Networking networking;
        private readonly ProductLua product;
        private readonly MessageObject comms;
        private readonly System.Timers.Timer pingTimer = new System.Timers.Timer();

        public MainViewModel(Networking networking, ProductLua product, MessageObject comms, SynchronizationContext context)
        {
            this.networking = networking;
            this.product = product;
            this.comms = comms;

            product.OnSendCommand += (sender, ic) => networking.Send(ic);
            product.OnSetPingLength += product_OnSetPingLength;
            networking.Receive += (n, r) => context.Post(x => product.Update(r), null);
            networking.CommsChange += (n, s) => context.Post(x => CommsChanged(s), null);
            pingTimer.Elapsed += (sender, e) => context.Post(x => SendAll(product.PingCommand()), null);
        }

        private void product_OnSetPingLength(object sender, int pingLength)
        {
            if (pingLength > 0)
            {
                pingTimer.Interval = pingLength;
                pingTimer.Start();
            }
            else
                pingTimer.Stop();
        }

        private void CommsChanged(ConnectionStatus status)
        {
            comms.Value = status.ToString();
            if (status == ConnectionStatus.Connected)
                SendAll(product.StartUpCommands());
        }

        private void SendAll(List<ICommandWithArguments> commands)
        {
            if (commands != null)
            {
                foreach (ICommandWithArguments ic in commands)
                    networking.Send(ic);
            }
        }

        /// <summary>
        /// Sends the driver's end commands, then disconnects
        /// </summary>
        public void Close()
        {
            pingTimer.Stop();
            SendAll(product.EndCommands());
            networking.Dispose();
        }
    }
}
