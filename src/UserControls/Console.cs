using System.Windows.Forms;

namespace HyperDeck.UserControls
{
    /// <summary>
    /// Dialog for typing commands to the device and reading its replies
    /// </summary>
    public class Console : Form
    {
        private readonly ConsoleContent content = new ConsoleContent();
        private readonly TextBox output = new TextBox { Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical, Dock = DockStyle.Fill };
        private readonly TextBox input = new TextBox { Dock = DockStyle.Bottom };

        /// <summary>
        /// Raised with the typed command when the user presses Enter
        /// </summary>
        public event ConsoleContent.CommandInputHandler InputChanged;

        public Console()
        {
            Text = "Console";
            Width = 600;
            Height = 400;
            Controls.Add(output);
            Controls.Add(input);
            input.KeyDown += input_KeyDown;
        }

        private void input_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.KeyCode != Keys.Enter || input.Text.Trim().Length == 0)
                return;
            e.SuppressKeyPress = true;
            content.CommandLine = input.Text;
            input.Clear();
            string command = content.Enter();
            ShowOutput();
            if (InputChanged != null)
                InputChanged(command);
        }

        /// <summary>
        /// Shows a reply below the commands typed so far
        /// </summary>
        public void OutputUpdate(string text)
        {
            content.Append(text);
            ShowOutput();
        }

        private void ShowOutput()
        {
            output.Text = content.Output;
            output.SelectionStart = output.TextLength;
            output.ScrollToCaret();
        }
    }
}
