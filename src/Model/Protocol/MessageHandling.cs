using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace HyperDeck.Model.Protocol
{
    /// <summary>
    /// Writes commands in the device's text form and parses the device's replies
    /// </summary>
    internal static class MessageHandling
    {
        /// <summary>
        /// A reply's status line: a 3-digit code, a space, then text. Text ending in ':' means
        /// "parameter: value" lines follow up to an empty line.
        /// </summary>
        private static readonly Regex StatusLine = new Regex(@"^(\d{3}) (.*)$");

        private static readonly string[] LineBreak = { "\r\n" };

        /// <summary>
        /// Whether a packet ends a reply: it ends in a line break after either the empty line that
        /// closes a reply with parameters or a status line that has none.
        /// </summary>
        public static bool EndOfMessage(byte[] packet)
        {
            string text = Encoding.UTF8.GetString(packet);
            if (!text.EndsWith("\r\n"))
                return false;
            string[] lines = text.Split(LineBreak, StringSplitOptions.None);
            string last = lines[lines.Length - 2];
            if (last.Length == 0)
                return true;
            Match m = StatusLine.Match(last);
            return m.Success && !m.Groups[2].Value.EndsWith(":");
        }

        /// <summary>
        /// Parses the replies held in the data, in order
        /// </summary>
        /// <param name="data">Bytes of one or more whole replies</param>
        /// <param name="raw">The data as text</param>
        /// <returns>The replies, null when there are none</returns>
        public static List<IResponse> Receive(byte[] data, out string raw)
        {
            raw = Encoding.UTF8.GetString(data);
            List<IResponse> responses = new List<IResponse>();
            string[] lines = raw.Split(LineBreak, StringSplitOptions.None);
            for (int i = 0; i < lines.Length; i++)
            {
                Match m = StatusLine.Match(lines[i]);
                if (!m.Success)
                    continue;
                List<string> text = new List<string> { lines[i] };
                List<IArgument> arguments = new List<IArgument>();
                if (m.Groups[2].Value.EndsWith(":"))
                {
                    for (i++; i < lines.Length && lines[i].Length > 0; i++)
                    {
                        text.Add(lines[i]);
                        int colon = lines[i].IndexOf(':');
                        if (colon > 0)
                            arguments.Add(new Argument(lines[i].Substring(0, colon), lines[i].Substring(colon + 1).Trim()));
                    }
                }
                responses.Add(new Response(ResponseCodes.Unknown.GetEnum(int.Parse(m.Groups[1].Value)), arguments, string.Join("\r\n", text)));
            }
            return responses.Count > 0 ? responses : null;
        }

        /// <summary>
        /// Writes a command as one line: "name" or "name: parameter: value parameter: value"
        /// </summary>
        /// <param name="ic">The command</param>
        /// <param name="message">The line's text, for the history</param>
        /// <returns>The line as bytes</returns>
        public static byte[] Send(ICommandWithArguments ic, out string message)
        {
            message = ic.CommandName;
            List<IArgument> arguments = ic.Arguments;
            if (arguments.Count > 0)
                message += ": " + string.Join(" ", arguments.Select(a => a.Parameter + ": " + a.Value));
            return Encoding.UTF8.GetBytes(message + "\n");
        }
    }
}
