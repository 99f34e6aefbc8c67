using System.Windows.Input;

namespace HyperDeck.UserControls
{
    /// <summary>
    /// A button of the main window: its name and the command it runs
    /// </summary>
    public interface IInputButton
    {
        string Name { get; }
        ICommand Command { get; }
    }

    public class InputButton : IInputButton
    {
        public InputButton(string name, ICommand command)
        {
            Name = name;
            Command = command;
        }

        public string Name { get; private set; }
        public ICommand Command { get; private set; }
    }
}
