/*
 * Tests ProductLua with real Lua scripts read from the drivers folder beside the test binaries.
 * These are the shipped HyperDeck 1.6 driver and small drivers that the tests write there first.
 * Replies are built by hand through Reply and fed to Update, and message values are then read back
 * by name.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using HyperDeck.Model.Protocol;
using HyperDeck.ViewModel;
using Neo.IronLua;
using Xunit;

namespace HyperDeck.Tests
{
    /// <summary>
    /// ProductLua on the shipped driver, and on small drivers written here
    /// </summary>
    public class ProductLuaTests
    {
        private static ProductLua Load(string product = "HyperDeck", string version = "1.6")
        {
            return new ProductLua(product, version, new Lua(), new MessageObject("Comms", Access.Read));
        }

        private static ProductLua LoadScript(string name, string script)
        {
            // The file name is product, underscore, version and .lua, the name the missing-driver
            // error also shows. The file is overwritten on every run.
            File.WriteAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "drivers", name + "_1.0.lua"), script);
            return Load(name, "1.0");
        }

        private static Response Reply(ResponseCodes code, params string[] pairs)
        {
            // Each pair is split at '=' into parameter and value, so "status=play" gives parameter
            // status with value play.
            List<IArgument> args = pairs.Select(p => p.Split('=')).Select(p => (IArgument)new Argument(p[0], p[1])).ToList();
            // The reply text is the number followed by " reply", for example "100 reply", which
            // the Last Error check expects.
            return new Response(code, args, ((int)code).ToString() + " reply");
        }

        private static string Value(ProductLua p, string name)
        {
            return p.Messages.Single(m => m.Name == name).Value;
        }

        [Fact]
        public void ShippedDriverKeepsItsMessagesFromReplies()
        {
            ProductLua p = Load();
            Assert.False(p.LuaLoadFail, p.ErrorMessage);
            // Comms, the name given to the MessageObject passed to the constructor, comes first,
            // ahead of the driver's own messages.
            Assert.Equal(new[] { "Comms", "Protocol", "Model", "Transport Status", "Transport Speed", "Last Error" }, p.Messages.Select(m => m.Name));

            p.Update(Reply(ResponseCodes.Async_ConnectionInfo, "protocol version=1.6", "model=Deck"));
            Assert.Equal("1.6", Value(p, "Protocol"));
            Assert.Equal("Deck", Value(p, "Model"));

            p.Update(Reply(ResponseCodes.Async_TransportInfo, "status=play", "speed=100"));
            // Slot info also has a status, which the transport status does not follow
            p.Update(Reply(ResponseCodes.Success_SlotInfo, "status=mounted"));
            Assert.Equal("play", Value(p, "Transport Status"));
            Assert.Equal("100", Value(p, "Transport Speed"));

            // A 1xx reply puts the whole reply text into Last Error.
            p.Update(Reply(ResponseCodes.Fail_SyntaxError));
            Assert.Equal("100 reply", Value(p, "Last Error"));
        }

        [Fact]
        public void ShippedDriverGivesItsCommands()
        {
            ProductLua p = Load();
            int pingLength = 0;
            // The value is checked only after the calls below, so one of them raises this event
            // with 10000.
            p.OnSetPingLength += (sender, ms) => pingLength = ms;
            Assert.Equal(new[] { "ping" }, p.PingCommand().Select(c => c.CommandName));
            Assert.Equal(new[] { "notify: transport: true", "transport info" }, p.StartUpCommands().Select(c => c.CommandName));
            Assert.Equal(new[] { "notify: transport: false" }, p.EndCommands().Select(c => c.CommandName));
            Assert.Equal(10000, pingLength);
        }

        [Fact]
        public void ScriptFunctionsReachTheProgram()
        {
            // The script declares a message bound to the clip id parameter. Its StartUpCommands
            // calls SendCommand, debug and GetMessage, which the program gives to the script.
            ProductLua p = LoadScript("Calls",
                "CreateMessageProtcol('Clip', 'Read', 'clip id')\n" +
                "function StartUpCommands()\n" +
                "  SendCommand('stop')\n" +
                "  debug('started', messages.Count)\n" +
                "  GetMessage('Model').Value = 'from script'\n" +
                "  return {}\n" +
                "end\n" +
                "function Update(ir) end\n");
            Assert.False(p.LuaLoadFail, p.ErrorMessage);
            List<string> sent = new List<string>();
            p.OnSendCommand += (sender, ic) => sent.Add(ic.CommandName);
            Assert.Empty(p.StartUpCommands());
            Assert.Equal(new[] { "stop" }, sent);
            Assert.Equal("from script", Value(p, "Model"));
            p.Update(Reply(ResponseCodes.Success_TransportInfo, "clip id=3"));
            Assert.Equal("3", Value(p, "Clip"));
        }

        [Fact]
        public void MissingOrBrokenDriverFailsToLoad()
        {
            ProductLua missing = Load("Missing", "1.0");
            Assert.True(missing.LuaLoadFail);
            Assert.Contains("Missing_1.0.lua", missing.ErrorMessage);
            // With no driver loaded, StartUpCommands gives null rather than an empty list.
            Assert.Null(missing.StartUpCommands());

            ProductLua broken = LoadScript("Broken", "function StartUpCommands(\n");
            Assert.True(broken.LuaLoadFail);
            Assert.Contains("issue with the lua code", broken.ErrorMessage);
        }
    }
}
