using Bncs.Comms;
using HyperDeck.Model.Extensions;
using HyperDeck.Model.Protocol;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Timers;

namespace HyperDeck.Model.Device
{
    /// <summary>
    /// Maintains State in the device from passing commands in and out of the protocol parser
    /// Also holds all up to data variables
    /// </summary>
    internal class Networking : IDisposable
    {
        /// <summary>
        /// How many times will a timeout be tried
        /// </summary>
        public int TimeoutsBeforeCommsLoss { get; set; }

        #region Frameworks
        /// <summary>
        /// The device comms
        /// </summary>
        private CommsClient comms;
        /// <summary>
        /// Mirrors the last state reported by the comms client. Send only queues commands while
        /// this is Connected.
        /// </summary>
        private ConnectionStatus commsStatus = ConnectionStatus.Disconnected;

        /// <summary>
        /// Recieved messages go in here
        /// </summary>
        private ConcurrentQueue<ICommandWithArguments> messageQueue = new ConcurrentQueue<ICommandWithArguments>();

        /// <summary>
        /// Determines if currently waiting for a response from a command sent
        /// </summary>
        private bool waitingForResponse = false;
        /// <summary>
        /// When the command now awaiting its reply was sent
        /// </summary>
        private DateTime sentAt;

        /// <summary>
        /// Response message system
        /// </summary>
        private Timer messageTimeout = new Timer();
        /// <summary>
        /// False until the first reply after connecting that is not a connection rejection. It is
        /// reset on Disconnected.
        /// </summary>
        private bool commsAccepted = false;

        /// <summary>
        /// Holds all message history between server and device
        /// </summary>
        private LimitedObservableCollection<String> messageHistory = new LimitedObservableCollection<string>(500);

        /// <summary>
        /// Bytes received without an end-of-message marker, kept until a packet that ends the
        /// message arrives. Null when nothing is pending.
        /// </summary>
        private byte[] partMessage = null;
        #endregion

        #region Detail
        /// <summary>
        /// How many times has a timout occurred
        /// </summary>
        private int timeoutCount;
        #endregion

        /// <summary>
        /// Creates the networking object
        /// </summary>
        /// <param name="commsSetting">Bncs Comms settings</param>
        public Networking(CommsSettings commsSetting)
        {
            comms = new CommsClient(commsSetting);
            comms.Debugger = new CommsClientDebugger(@"C:\Users\jdoe\debug.txt",DebugContent.Status,true);
            comms.OnConnectionStateChanged += comms_OnConnectionStateChanged;
            comms.Receive += comms_Receive;

            // Each sent command gets one second for its reply. Any reply whose code is not async
            // stops the timer.
            messageTimeout.Interval = 1000;
            messageTimeout.Elapsed += messageTimeout_Elapsed;

            //How many times should a command timeout before attempting a comms loss
            TimeoutsBeforeCommsLoss = 3;
        }

        /// <summary>
        /// Gets the state of the comms connection to the server
        /// </summary>
        public ConnectionStatus CommsStatus
        {
            get { return this.commsStatus; }
        }

        /// <summary>
        /// Called when the comms change state
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void comms_OnConnectionStateChanged(object sender, OnConnectionStatusChangedEventArgs e)
        {
            //Tie Status
            commsStatus = e.Status;

            //Call any handlers
            switch (commsStatus)
            {
                // Watchers are not told of Connected here. CommsChange fires only once the
                // device's first reply is accepted in comms_Receive.
                case ConnectionStatus.Connected:
                    timeoutCount = 0;
                    return;
                // Clearing acceptance means the next connection must be accepted again before
                // watchers hear of it.
                case ConnectionStatus.Disconnected:
                    commsAccepted = false;
                    break;
            }

            // Every state other than Connected goes straight to watchers.
            if (CommsChange != null)
                CommsChange(this, commsStatus);
        }

        /// <summary>
        /// Occurs when the device does not give a response it was a command has been issued
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void messageTimeout_Elapsed(object sender, ElapsedEventArgs e)
        {
            // The same lock as comms_Receive and SendNext, so a reply and the command it releases
            // are never split by a timeout.
            lock (this)
            {
                // A timeout raised before the reply that released the pending command, or before
                // the command now pending was sent, belongs to neither.
                if (!waitingForResponse || e.SignalTime <= sentAt)
                    return;
                messageHistory.Add("Response Message Timeout");
                timeoutCount++;
                // The timed-out command is not resent. Clearing the flag lets SendNext move on to the
                // next queued command.
                waitingForResponse = false;
                messageTimeout.Stop();

                //comms loss once the timeout limit has been exceeded
                if (timeoutCount <= TimeoutsBeforeCommsLoss)
                {
                    // With the default of 3, the 1st to 3rd consecutive timeouts move on to the next
                    // command and the 4th forces a reconnect. Any reply or a new connection resets the
                    // count.
                    SendNext();
                }
                else
                    Reconnect();
            }
        }

        /// <summary>
        /// Gets the message history
        /// </summary>
        public ReadOnlyObservableCollection<string> MessageHistory { get { return messageHistory.Items; } }
        
        /// <summary>
        /// Request to connect to the socket to the HyperDeck
        /// </summary>
        public void Connect()
        {
            // Once Dispose has cleared comms, Connect, Disconnect and Reconnect do nothing.
            if (comms != null)
                comms.Connect(false);
        }

        /// <summary>
        /// Request to disconnect from the socket to the HyperDeck
        /// </summary>
        public void Disconnect()
        {
            if (comms != null)
                comms.Disconnect();
        }

        /// <summary>
        /// Request to reconnect to the socket to the HyperDeck
        /// </summary>
        public void Reconnect()
        {
            if (comms != null)
                comms.AssumeServerDisconnect();
        }

        /// <summary>
        /// Combines 2 collections of 8 bit unsigned integers
        /// </summary>
        /// <param name="one"></param>
        /// <param name="two"></param>
        /// <returns></returns>
        private byte[] Combine(byte[] one, byte[] two)
        {
            // Both arrays must be non-null. For example, 3 bytes then 5 bytes give an 8-byte array
            // with the first array in front.
            byte[] c = new byte[one.Length + two.Length];
            Buffer.BlockCopy(one, 0, c, 0, one.Length);
            Buffer.BlockCopy(two, 0, c, one.Length, two.Length);
            return c;
        }
        /// <summary>
        /// Receive data from the socket to the HyperDeck several messages may be bundled here
        /// Split them down
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        void comms_Receive(object sender, OnReceiveEventArgs e)
        {
            // SendNext takes the same lock, so receiving and sending never interleave. Because the
            // lock is reentrant, calling SendNext from inside here works.
            lock (this)
            {
                //Get the buffer
                byte[] Data = e.Buffer;

                // A packet with no end-of-message marker is only appended to the pending bytes.
                // Nothing is parsed until a packet that ends the message arrives.
                if (!MessageHandling.EndOfMessage(Data))
                {
                    if (partMessage == null)
                        partMessage = Data;
                    else
                    {
                        partMessage = Combine(partMessage, Data);
                    }
                }
                else
                {
                    // Pending bytes go in front to keep arrival order. The buffer is then cleared
                    // so the next reply starts fresh, even if parsing returns null.
                    if (partMessage != null)
                        Data = Combine(partMessage, Data);

                    partMessage = null;

                    String raw;
                    //Get a commands list split out of the messages passed
                    List<IResponse> rlist = MessageHandling.Receive(Data, out raw);

                    if (rlist != null)
                    {
                        // The whole raw text is logged once for each response parsed from it.
                        foreach (IResponse r in rlist)
                        {
                            //Display the message received
                            messageHistory.Add(raw);

                            // The first reply after connecting decides acceptance. A rejection
                            // forces a reconnect. Anything else marks comms as accepted and only
                            // then tells watchers the status.
                            if (!commsAccepted)
                            {
                                if (r.ResponseCode == ResponseCodes.Fail_ConnectionRejected)
                                {
                                    Reconnect();
                                }
                                else
                                {
                                    commsAccepted = true;
                                    if (CommsChange != null)
                                        CommsChange(this, commsStatus);
                                }
                            }

                            // Any reply, async ones included, shows the device is alive and ends
                            // the run of timeouts.
                            timeoutCount = 0;

                            // A reply with an async code does not answer the pending command. So
                            // it neither stops the timer nor releases the next command.
                            if (!r.ResponseCode.IsAsync())
                                messageTimeout.Stop();

                            //Action the Command
                            OnRecieve(r);

                            //Send the Next command
                            if (!r.ResponseCode.IsAsync())
                            {
                                // Clearing the flag before SendNext is what lets the next queued
                                // command go out.
                                waitingForResponse = false;
                                SendNext();
                            }
                        }
                    }
                }
            }
        }
        #region Messages
        /// <summary>
        /// Sends a command to the HyperDeck Device
        /// Checks if there is a response being waited
        /// </summary>
        /// <param name="ic">Input command</param>
        public void Send(ICommandWithArguments ic)
        {
            // Commands given while not Connected, and null commands, are dropped rather than
            // queued.
            if (commsStatus == ConnectionStatus.Connected)
            {
                if (ic != null)
                {
                    messageQueue.Enqueue(ic);
                    // The command goes out now only if no reply is pending. Otherwise it waits
                    // until a reply or a timeout calls SendNext.
                    SendNext();
                }
            }
        }


        private void SendNext()
        {
            lock (this)
            {
                // Only one command is in flight at a time.
                if (!waitingForResponse)
                {
                    if (!messageQueue.IsEmpty)
                    {
                        ICommandWithArguments ic;
                        if (messageQueue.TryDequeue(out ic))
                        {
                            //Send to the socket
                            if (comms != null)
                            {
                                String message;
                                comms.Send(MessageHandling.Send(ic, out message));
                                //Display the message sent
                                messageHistory.Add(message);
                                // The flag and timer are set after sending. Both are cleared by
                                // the matching reply or by the timeout.
                                waitingForResponse = true;
                                sentAt = DateTime.Now;
                                messageTimeout.Start();
                            }
                        }
                    }
                }
            }
        }
        #endregion

        #region Events
        /// <summary>
        /// Delegate holder for the command Recieve
        /// </summary>
        /// <param name="n">The current Networking State</param>
        public delegate void ResponseHandler(Networking n,IResponse r);
        /// <summary>
        /// Delegate holder for the comms change
        /// </summary>
        /// <param name="n">The current Networking State</param>
        /// <param name="s">The Current Comms Status</param>
        public delegate void CommsStatusHandler(Networking n,ConnectionStatus s);

        /// <summary>
        /// Recieve Event Holder - when a command is accepted from the device
        /// </summary>
        public event ResponseHandler Receive;
        private void OnRecieve(IResponse r)
        {
            if (Receive != null)
            {
                Receive(this, r);
            }
        }

        /// <summary>
        /// Change Status Event Holder - called when the comms change
        /// </summary>
        public event CommsStatusHandler CommsChange;


        #endregion


        #region IDisposable Members

        /// <summary>
        /// Disconnects only when connected, then stops the reply timer and detaches from the comms.
        /// Clearing comms afterwards turns later Connect, Disconnect, Reconnect and sends into no-ops.
        /// </summary>
        public void Dispose()
        {
            if ((comms != null) && (comms.Status == ConnectionStatus.Connected))
            {
                Disconnect();
            }

            messageTimeout.Stop();
            if (comms != null)
            {
                comms.OnConnectionStateChanged -= comms_OnConnectionStateChanged;
                comms.Receive -= comms_Receive;
            }
            comms = null;
        }

        #endregion
    }
}
