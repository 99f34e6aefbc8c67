namespace HyperDeck.Model.Protocol
{
    /// <summary>
    /// A parameter and its value, as in a "parameter: value" pair of the protocol
    /// </summary>
    public interface IArgument
    {
        string Parameter { get; }
        string Value { get; }
    }

    internal class Argument : IArgument
    {
        public Argument(string parameter, string value)
        {
            Parameter = parameter;
            Value = value;
        }

        public string Parameter { get; private set; }
        public string Value { get; private set; }
    }
}
