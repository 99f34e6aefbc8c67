/*
 * Connects a product-specific Lua driver script to the HyperDeck view model. The constructor
 * creates a Lua environment and exposes C# callbacks to it for sending commands, setting the ping
 * length, creating and looking up MessageObjects, and tracing. It then registers the built-in
 * messages and runs the script chosen by product name and protocol version. Afterwards, callers
 * ask the script for its ping, startup and end command lists, and pass each response to Update.
 * Update sets matching MessageObject values, forwards the response to the script and echoes the
 * response text to an open console. Outgoing commands leave only through the OnSendCommand event.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Windows.Input;
using BNCS;
using HyperDeck.Model.Protocol;
using HyperDeck.UserControls;
using Neo.IronLua;

namespace HyperDeck.ViewModel
{
    public class ProductLua
    {
        
        #region Public Variables
        /// <summary>
        /// Set once, at the end of the constructor, and checked before every call into a
        /// script-defined function.
        /// </summary>
        public bool LuaLoadFail { get; protected set; }
        public string ErrorMessage { get; protected set; }
        #endregion

        #region Lua Buttons
        protected HyperDeck.UserControls.Console consoleCommand;
        /// <summary>
        /// Marks the next response as belonging to the console, so Update shows that response's
        /// text in the console window.
        /// </summary>
        private void consoleCommand_InputChanged(string InputCommand)
        {
            waitingForResponse = true;
            SendCommand(new Command(InputCommand));
        }

        /// <summary>
        /// Cleared by the first response that arrives after a console command, whichever response
        /// that happens to be.
        /// </summary>
        bool waitingForResponse = false;

        protected IInputButton console;

        /// <summary>
        /// Each read builds a new RelayCommand and InputButton and overwrites the console field.
        /// Each execution opens a new modal console window and replaces consoleCommand.
        /// </summary>
        protected virtual IInputButton Console
        {
            get
            {
                ICommand command = new RelayCommand(new Action<object>((x) =>
                {
                    consoleCommand = new HyperDeck.UserControls.Console();
                    consoleCommand.InputChanged += new ConsoleContent.CommandInputHandler(consoleCommand_InputChanged);
                    consoleCommand.ShowDialog();
                }));
                InputButton button = new InputButton("Console", command);
                console = button;
                return console;
            }
        }

        public Dictionary<string, IInputButton> ButtonCommands { get { return buttonCommands; } }

        #endregion

        #region Variables
        public string ProtocolVersion { get; protected set; }
        public string Product { get; protected set; }
        public ObservableCollection<MessageObject> Messages { get { return messages; } }

        private LuaGlobal lua;
        /// <summary>
        /// Refers to the same object as lua, typed as dynamic so that members assigned by name
        /// become Lua globals.
        /// </summary>
        private dynamic dlua;

        private Dictionary<string, IInputButton> buttonCommands = new Dictionary<string, IInputButton>();
        private ObservableCollection<MessageObject> messages = new ObservableCollection<MessageObject>();
        /// <summary>
        /// Keyed by each message's Parameter, and several messages may share one key. Only messages
        /// created with a protocol name are added here, so only those receive values from
        /// responses.
        /// </summary>
        private Dictionary<string, List<MessageObject>> paramToMessage = new Dictionary<string, List<MessageObject>>();
        /// <summary>
        /// Names must be unique, because Dictionary.Add throws on a duplicate name, including names
        /// created later from Lua.
        /// </summary>
        private Dictionary<string, MessageObject> nameToMessage = new Dictionary<string, MessageObject>();
        #endregion
        #region Constructor
        public ProductLua(string Product, string ProtocolVersion, Neo.IronLua.Lua Lua, MessageObject comms)
        {
            this.Product = Product;
            this.ProtocolVersion = ProtocolVersion;
            buttonCommands.Add("Console", Console);
            // Create Lua environment
            lua = Lua.CreateEnvironment();
            // Create a generic object so that naming convention can be called
            dlua = lua;
            // These assignments become global functions in the script. Each CreateMessage overload
            // gets its own Lua name so the script can choose which one to call.
            dlua.SendCommand = new Action<string>(SendCommand);
            dlua.PingLength = new Action<int>(PingLength);
            dlua.debug = new Action<object[]>(debug);
            dlua.GetMessage = new Func<string, MessageObject>(GetMessage);
            dlua.CreateMessageProtocolParams = new Func<string, string, string, int[], MessageObject>(CreateMessage);
            dlua.CreateMessageProtcol = new Func<string, string, string, MessageObject>(CreateMessage);
            dlua.CreateMessage = new Func<string, string, MessageObject>(CreateMessage);
            dlua.messages = messages;
            // comms goes in first, so it heads Messages. Its name must not be "Protocol" or
            // "Model", or a later Add throws.
            messages.Add(comms);
            nameToMessage.Add(comms.Name, comms);
            // Registered before the script runs, so the script can fetch these messages with
            // GetMessage. They have no response-code filter, so any response code updates them.
            CreateMessage("Protocol", "ReadWrite", "protocol version");
            CreateMessage("Model", "Read", "model");
            // Runs last, so every global and built-in message already exists while the chunk
            // executes.
            LuaLoadFail = !LoadLua(Product, ProtocolVersion);
        }
        #endregion
        /// <summary>
        /// Converts raw integers to ResponseCodes with GetEnum, and duplicate codes collapse into
        /// one entry. A null or empty array yields an empty set, which Update treats as accepting
        /// any code.
        /// </summary>
        private HashSet<ResponseCodes> CreateHashTable(params int[] args)
        {
            HashSet<ResponseCodes> codes = new HashSet<ResponseCodes>();
            // add the args as ResponseCodes for filtering of messages that need to be updated by Lua
            if (args != null)
            {
                for (int i = 0; i < args.Length; i++)
                {
                    codes.Add(ResponseCodes.Unknown.GetEnum(args[i]));
                }
            }
            return codes;
        }



        /// <summary>
        /// Returns null for an unknown name, which reaches Lua as nil.
        /// </summary>
        private MessageObject GetMessage(string name)
        {
            MessageObject m;
            nameToMessage.TryGetValue(name, out m);
            return m;
        }

        private MessageObject CreateMessage(string name, string access)
        {
            Access a;
            // If parsing fails, the result is ignored and the message gets default(Access).
            Enum.TryParse(access, out a);
            // Not added to paramToMessage, so responses never update this message directly.
            MessageObject m = new MessageObject(name, a);
            messages.Add(m);
            nameToMessage.Add(m.Name, m);
            return m;
        }

        /// <summary>
        /// Lua function to Create messages with a specified protocol name for filtering by Lua code
        /// </summary>
        /// <param name="name">Name that will be shown in the Logger</param>
        /// <param name="access">Whether this is a Read/Write/ReadWrite variable</param>
        /// <param name="protocolName">The name to filter messages with in Lua code</param>
        /// <returns></returns>
        private MessageObject CreateMessage(string name, string access, string protocolName)
        {
            // Passing null gives an empty code set, so any response code may update this message.
            return CreateMessage(name, access, protocolName, null);
        }

        /// <summary>
        /// Lua function to Create messages with a specified protocol name for filtering by Lua code
        /// </summary>
        /// <param name="name">Name that will be shown in the Logger</param>
        /// <param name="access">Whether this is a Read/Write/ReadWrite variable</param>
        /// <param name="protocolName">The name to filter messages with in Lua code</param>
        /// <param name="responseCodes">(Optional) If specified, this parameter will only be filtered to be updated if one of these response codes is given</param>
        /// <returns></returns>
        private MessageObject CreateMessage(string name, string access, string protocolName, params int[] responseCodes)
        {
            Access a;
            Enum.TryParse(access, out a);
            MessageObject m = new MessageObject(name, a, protocolName, CreateHashTable(responseCodes));
            messages.Add(m);
            SetParamToMessage(m);
            nameToMessage.Add(m.Name, m);
            return m;
        }

        /// <summary>
        /// Creates the list the first time a parameter is seen, then appends to it.
        /// </summary>
        private void SetParamToMessage(MessageObject m)
        {
            List<MessageObject> l;
            if (!paramToMessage.TryGetValue(m.Parameter, out l))
            {
                l = new List<MessageObject>();
                paramToMessage.Add(m.Parameter, l);
            }
            l.Add(m);
        }

        private bool LoadLua(string Product, string ProtocolVersion)
        {
            BNCSFilePaths filePath = BNCSUtilities.GetBNCSFilePaths();
            try
            {
                // For example, Product "A" with version "2" gives BinaryPath\drivers\A_2.lua.
                string fullPath = string.Format("{0}\\drivers\\{1}_{2}.lua", filePath.BinaryPath, Product, ProtocolVersion);
                // DoChunk with a string runs the file at that path. Exceptions other than the two
                // caught below propagate out of the constructor.
                lua.DoChunk(fullPath);
            }
            catch (FileNotFoundException e)
            {
                ErrorMessage = string.Format("Exception Failed to find {0}_{1}.lua Exception:{2}", Product, ProtocolVersion, e.Message);
                return false;
            }
            catch (LuaParseException e)
            {
                ErrorMessage = string.Format("Exception whilst loading {0}_{1}.lua there is an issue with the lua code. Exception:{2}", Product, ProtocolVersion, e.Message);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Returns null when the script failed to load, and an empty list when the script's first
        /// return value is not a table. Each table value becomes one command string, in the order
        /// table.Values enumerates them.
        /// </summary>
        public List<ICommandWithArguments> PingCommand()
        {
            if (LuaLoadFail)
            {
                return null;
            }
            List<ICommandWithArguments> Commands = new List<ICommandWithArguments>();
            LuaResult result = dlua.PingCommand();
            LuaTable table = result[0] as LuaTable;
            if (table != null)
            {
                foreach (KeyValuePair<object, object> kvp in table.Values)
                {
                    Commands.Add(new Command(kvp.Value.ToString()));
                }
            }
            return Commands;
        }

        /// <summary>
        /// Same pattern as PingCommand, but calls the script's StartUpCommands function.
        /// </summary>
        public List<ICommandWithArguments> StartUpCommands()
        {
            if (LuaLoadFail)
            {
                return null;
            }
            List<ICommandWithArguments> Commands = new List<ICommandWithArguments>();
            LuaResult result = dlua.StartUpCommands();
            LuaTable table = result[0] as LuaTable;
            if (table != null)
            {
                foreach (KeyValuePair<object, object> kvp in table.Values)
                {
                    Commands.Add(new Command(kvp.Value.ToString()));
                }
            }
            return Commands;
        }

        /// <summary>
        /// Same pattern as PingCommand, but calls the script's EndCommands function.
        /// </summary>
        public List<ICommandWithArguments> EndCommands()
        {
            if (LuaLoadFail)
            {
                return null;
            }
            List<ICommandWithArguments> Commands = new List<ICommandWithArguments>();
            LuaResult result = dlua.EndCommands();
            LuaTable table = result[0] as LuaTable;
            if (table != null)
            {
                foreach (KeyValuePair<object, object> kvp in table.Values)
                {
                    Commands.Add(new Command(kvp.Value.ToString()));
                }
            }
            return Commands;
        }

        #region Events
        public delegate void ChangePingLengthHandler(object sender, int pingLength);
        public delegate void SendCommandHandler(object sender, ICommandWithArguments ic);

        public event ChangePingLengthHandler OnSetPingLength;
        public event SendCommandHandler OnSendCommand;

        /// <summary>
        /// With no subscriber, the command is dropped without notice.
        /// </summary>
        public void SendCommand(ICommandWithArguments ic)
        {
            if (OnSendCommand != null)
            {
                OnSendCommand(this, ic);
            }
        }

        public void SendCommand(string s)
        {
            SendCommand(new Command(s));
        }

        /// <summary>
        /// Forwards the ping length requested by the script to subscribers, unchanged.
        /// </summary>
        public void PingLength(int i)
        {
            if (OnSetPingLength != null)
            {
                OnSetPingLength(this, i);
            }
        }
        #endregion

        /// <summary>
        /// Messages are updated first, so the script's Update already sees the new values. Console
        /// output comes last.
        /// </summary>
        public void Update(IResponse ir)
        {
            if (ir.ResponseArguments != null)
            {
                foreach (IArgument arg in ir.ResponseArguments)
                {
                    Update(arg.Parameter, ir.ResponseCode, arg.Value);
                }
            }
            if (!LuaLoadFail)
            {
                dlua.Update(ir);
            }
            // consoleCommand still refers to the last console created, even after that window has
            // closed.
            if (waitingForResponse && consoleCommand != null)
            {
                waitingForResponse = false;
                consoleCommand.OutputUpdate(ir.ResponseText);
            }
        }

        /// <summary>
        /// Returns true whenever the parameter is known, even if no message accepted the code. For
        /// example, a message filtered on {x} that receives code y keeps its old value, yet the
        /// method returns true.
        /// </summary>
        protected bool Update(string parameter, ResponseCodes rc, string value)
        {
            List<MessageObject> l;
            if (paramToMessage.TryGetValue(parameter, out l))
            {
                foreach (MessageObject m in l)
                {
                    if (m.ResponseCodes.Count == 0 || m.ResponseCodes.Contains(rc))
                    {
                        m.Value = value;
                    }
                }
                return true;
            }
            return false;
        }

        /// <summary>
        /// Each element passed from Lua is written as its own trace line.
        /// </summary>
        public void debug(object[] texts)
        {
            foreach (object text in texts)
            {
                System.Diagnostics.Trace.WriteLine(text);
            }
        }

        private ICommandWithArguments LuaResultToCommandWithArgs(LuaTable l)
        {
            if (l != null)
            {
                // The table needs a "command" entry, because ToString is called on whatever that
                // key holds.
                Command c = new Command(l["command"].ToString());
                LuaTable t = l["arguments"] as LuaTable;
                if (t != null)
                {
                    // Each entry of the optional "arguments" table becomes one argument, with the
                    // key as its name and the value as its value.
                    foreach (KeyValuePair<object, object> kvp in t.Values)
                    {
                        c.AddArgument(new Argument(kvp.Key.ToString(), kvp.Value.ToString()));
                    }
                }
                return c;
            }
            return null;
        }

        private ICommandWithArguments LuaResultToCommandWithArgs(LuaResult l)
        {
            if (l != null)
            {
                // Only the first return value is used, and a non-table value becomes a null
                // command.
                LuaTable t = l[0] as LuaTable;
                return LuaResultToCommandWithArgs(t);
            }
            return null;
        }
    }
}
