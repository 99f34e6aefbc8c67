// Stand-in for the BNCS comms library (outside code, not served here): a small TCP client with
// only the members that the program calls. It connects in the background, hands on each read as
// one Receive event and connects again whenever the link drops, until Disconnect is called.
using System;
using System.IO;
using System.Net.Sockets;
using System.Threading;

namespace Bncs.Comms
{
    public enum ConnectionStatus
    {
        Disconnected,
        Connecting,
        Connected
    }

    public enum DebugContent
    {
        Status
    }

    /// <summary>
    /// The address and port of the server that the client connects to.
    /// </summary>
    public class CommsSettings
    {
        public CommsSettings(string address, int port)
        {
            Address = address;
            Port = port;
        }

        public string Address { get; private set; }
        public int Port { get; private set; }
    }

    /// <summary>
    /// Debug output settings. The stand-in keeps them and writes nothing.
    /// </summary>
    public class CommsClientDebugger
    {
        public CommsClientDebugger(string file, DebugContent content, bool enabled)
        {
            File = file;
            Content = content;
            Enabled = enabled;
        }

        public string File { get; private set; }
        public DebugContent Content { get; private set; }
        public bool Enabled { get; private set; }
    }

    public class OnConnectionStatusChangedEventArgs : EventArgs
    {
        public OnConnectionStatusChangedEventArgs(ConnectionStatus status) { Status = status; }
        public ConnectionStatus Status { get; private set; }
    }

    public class OnReceiveEventArgs : EventArgs
    {
        public OnReceiveEventArgs(byte[] buffer) { Buffer = buffer; }
        public byte[] Buffer { get; private set; }
    }

    public class CommsClient
    {
        /// <summary>
        /// Time between a lost or failed connection and the next attempt
        /// </summary>
        private const int RetryInterval = 1000;

        private readonly CommsSettings settings;
        private readonly object sendLock = new object();
        private TcpClient client;
        private bool running;

        public CommsClient(CommsSettings settings)
        {
            this.settings = settings;
            Status = ConnectionStatus.Disconnected;
        }

        public CommsClientDebugger Debugger { get; set; }
        public ConnectionStatus Status { get; private set; }

        public event EventHandler<OnConnectionStatusChangedEventArgs> OnConnectionStateChanged;
        public event EventHandler<OnReceiveEventArgs> Receive;

        /// <summary>
        /// Starts connecting on a background thread, which connects again after each loss.
        /// </summary>
        /// <param name="blocking">True waits until the first attempt has ended</param>
        public void Connect(bool blocking)
        {
            if (running)
                return;
            running = true;
            ManualResetEvent firstAttempt = new ManualResetEvent(false);
            Thread thread = new Thread(() => Run(firstAttempt)) { IsBackground = true, Name = "CommsClient" };
            thread.Start();
            if (blocking)
                firstAttempt.WaitOne();
        }

        public void Disconnect()
        {
            running = false;
            Drop();
        }

        /// <summary>
        /// Drops the link as if the server had closed it; the client then connects again.
        /// </summary>
        public void AssumeServerDisconnect()
        {
            Drop();
        }

        public void Send(byte[] data)
        {
            try
            {
                lock (sendLock)
                {
                    TcpClient c = client;
                    if (c != null && Status == ConnectionStatus.Connected)
                        c.GetStream().Write(data, 0, data.Length);
                }
            }
            catch (Exception e) when (e is IOException || e is ObjectDisposedException || e is InvalidOperationException)
            {
                Drop();
            }
        }

        private void Drop()
        {
            TcpClient c = client;
            if (c != null)
                c.Close();
        }

        private void Run(ManualResetEvent firstAttempt)
        {
            byte[] buffer = new byte[4096];
            while (running)
            {
                SetStatus(ConnectionStatus.Connecting);
                TcpClient c = new TcpClient();
                client = c;
                try
                {
                    c.Connect(settings.Address, settings.Port);
                    NetworkStream stream = c.GetStream();
                    SetStatus(ConnectionStatus.Connected);
                    firstAttempt.Set();
                    int n;
                    while ((n = stream.Read(buffer, 0, buffer.Length)) > 0)
                    {
                        byte[] data = new byte[n];
                        Array.Copy(buffer, data, n);
                        if (Receive != null)
                            Receive(this, new OnReceiveEventArgs(data));
                    }
                }
                catch (Exception e) when (e is IOException || e is SocketException || e is ObjectDisposedException || e is InvalidOperationException)
                {
                }
                c.Close();
                SetStatus(ConnectionStatus.Disconnected);
                firstAttempt.Set();
                if (running)
                    Thread.Sleep(RetryInterval);
            }
        }

        private void SetStatus(ConnectionStatus status)
        {
            Status = status;
            if (OnConnectionStateChanged != null)
                OnConnectionStateChanged(this, new OnConnectionStatusChangedEventArgs(status));
        }
    }
}
