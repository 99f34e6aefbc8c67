using System.Text;

namespace HyperDeck.UserControls
{
    /// <summary>
    /// The console's content: the command line being typed and the output shown above it
    /// </summary>
    public class ConsoleContent
    {
        public delegate void CommandInputHandler(string command);

        private readonly StringBuilder output = new StringBuilder();

        public string CommandLine { get; set; }

        public string Output
        {
            get { return output.ToString(); }
        }

        /// <summary>
        /// Takes the command line as a command: echoes it to the output and clears the line
        /// </summary>
        public string Enter()
        {
            string command = CommandLine.Trim();
            output.AppendLine("> " + command);
            CommandLine = "";
            return command;
        }

        public void Append(string text)
        {
            output.AppendLine(text);
        }
    }
}
