using System.Collections.Generic;
using System.Linq;

namespace HyperDeck.Model.Protocol
{
    /// <summary>
    /// Command implements ICommandWithArguments and is a simple class for storing a command with a name
    /// This command must be initalised before referencing
    /// </summary>
    internal class Command : ICommandWithArguments
    {
        /// <summary>
        /// Holds the command name
        /// </summary>
        private string name;

        /// <summary>
        /// Arguments of the command
        /// </summary>
        private Dictionary<string, IArgument> arguments = new Dictionary<string, IArgument>();

        /// <summary>
        /// Constructor stores the command name
        /// </summary>
        /// <param name="name">Command Name</param>
        public Command(string name)
        {
            this.name = name;
        }

        #region ICommandWithArguments Members

        /// <summary>
        /// Adds an argument, updates if argument already in the collection
        /// </summary>
        /// <param name="parameter">Parameter</param>
        public void AddArgument(IArgument parameter)
        {
            // Arguments are keyed by Parameter, so a repeated parameter replaces the earlier
            // argument instead of making Add throw. A null Parameter throws from the dictionary.
            if (arguments.ContainsKey(parameter.Parameter))
            {
                arguments[parameter.Parameter] = parameter;
                return;
            }
            arguments.Add(parameter.Parameter, parameter);
        }
       
        /// <summary>
        /// Gets the command name
        /// </summary>
        public string CommandName
        {
            get { return name; }
        }
      
        /// <summary>
        /// Gets the arguments as a list
        /// </summary>
        public List<IArgument> Arguments
        {
            // Builds a new list on each call, so changing it does not change the command. The
            // order follows dictionary enumeration, which is not defined.
            get { return arguments.Values.ToList(); }
        }

        #endregion
    }
}
