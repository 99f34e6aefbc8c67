using System.Collections.Generic;
using HyperDeck.Model.Protocol;

namespace HyperDeck.ViewModel
{
    /// <summary>
    /// Whether a message is read from the device, written to it, or both
    /// </summary>
    public enum Access
    {
        Read,
        Write,
        ReadWrite
    }

    /// <summary>
    /// A named value kept up to date from the device's replies: from the reply parameter
    /// (Parameter) when the reply's code is one of ResponseCodes, or any code when that set is empty
    /// </summary>
    public class MessageObject : StatusParam
    {
        public MessageObject(string name, Access access)
            : this(name, access, null, new HashSet<ResponseCodes>())
        {
        }

        public MessageObject(string name, Access access, string protocolName, HashSet<ResponseCodes> responseCodes)
            : base(name, protocolName)
        {
            Access = access;
            ResponseCodes = responseCodes;
        }

        public Access Access { get; private set; }
        public HashSet<ResponseCodes> ResponseCodes { get; private set; }
    }
}
