using System.Collections.Generic;

namespace HyperDeck.Model.Protocol
{
    /// <summary>
    /// A command for the device, with its name and the arguments written after it
    /// </summary>
    public interface ICommandWithArguments
    {
        string CommandName { get; }
        List<IArgument> Arguments { get; }
        void AddArgument(IArgument parameter);
    }
}
