using System;
using System.Threading;
using System.Windows.Forms;
using Bncs.Comms;
using HyperDeck.Model.Device;
using HyperDeck.Properties;
using HyperDeck.ViewModel;
using Neo.IronLua;

namespace HyperDeck
{
    internal static class Program
    {
        /// <summary>
        /// Loads the driver named in the settings, connects to the device and shows the window.
        /// Closing the window sends the driver's end commands, then disconnects.
        /// </summary>
        [STAThread]
        private static void Main()
        {
            Settings settings = Settings.Default;
            Application.EnableVisualStyles();
            MessageObject comms = new MessageObject("Comms", Access.Read);
            ProductLua product = new ProductLua(settings.Product, settings.ProtocolVersion, new Lua(), comms);
            Networking networking = new Networking(new CommsSettings(settings.Address, settings.Port));
            MainWindow window = new MainWindow(product, networking.MessageHistory);
            MainViewModel model = new MainViewModel(networking, product, comms, SynchronizationContext.Current);
            window.FormClosing += (sender, e) => model.Close();
            networking.Connect();
            Application.Run(window);
        }
    }
}
